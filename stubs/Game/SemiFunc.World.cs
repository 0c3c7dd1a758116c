// Stand-in for the game's helper functions (SemiFunc), run and UI part: plain replacements.
using UnityEngine;

public static partial class SemiFunc
{
    public static bool RunIsShop() => RunManager.instance != null && RunManager.instance.levelCurrent == RunManager.instance.levelShop;

    public static bool RunIsLevel()
    {
        var rm = RunManager.instance;
        return rm != null && rm.levelCurrent != null && rm.levels.Contains(rm.levelCurrent);
    }

    public static int StatGetRunCurrency() => StatsManager.instance.runStats["currency"];

    public static void StatSetRunCurrency(int value) => StatsManager.instance.runStats["currency"] = value;

    public static Vector2 UIMousePosToUIPos() => MenuCursor.MousePosition;
}
