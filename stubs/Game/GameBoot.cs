// Stand-in for the game's start-up: creates the managers, items and player, then opens the main menu.
using UnityEngine;

public static class GameBoot
{
    private static T Manager<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        Object.DontDestroyOnLoad(go);
        return go.AddComponent<T>();
    }

    public static void Boot()
    {
        Manager<StatsManager>("Stats Manager");
        Manager<PunManager>("Pun Manager");
        Manager<ItemManager>("Item Manager");
        Manager<ShopManager>("Shop Manager");
        Manager<GameDirector>("Game Director");
        Manager<EnemyDirector>("Enemy Director");
        Manager<MenuManager>("Menu Manager");

        var hud = new GameObject("HUD Canvas", typeof(RectTransform));
        Object.DontDestroyOnLoad(hud);
        hud.AddComponent<Canvas>();
        hud.AddComponent<HUDCanvas>();
        var cursor = new GameObject("Menu Cursor", typeof(RectTransform));
        var rect = (RectTransform)cursor.transform;
        rect.SetParent(hud.transform, false);
        rect.anchorMin = rect.anchorMax = Vector2.zero;
        cursor.AddComponent<MenuCursor>();

        GameItems.CreateAll();
        foreach (var item in Resources.LoadAll<Item>(""))
            StatsManager.instance.itemDictionary.TryAdd(item.name, item);
        PlayerAvatar.Create();
        Object.DontDestroyOnLoad(PlayerAvatar.instance.gameObject);

        Manager<RunManager>("Run Manager");
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.MainMenu);
    }
}
