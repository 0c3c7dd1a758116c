// Stand-in for the game's menus and HUD (MenuManager, MenuPage, MenuPageLobby, MenuCursor, HUDCanvas).
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class MenuManager : MonoBehaviour
{
    public enum MenuClickEffectType { Action, Confirm, Deny, Dud, Tick }

    public static MenuManager instance;

    public MenuPage currentMenuPage;
    public MenuClickEffectType lastClick;
    public int clicks, hovers;

    private void Awake() => instance = this;

    /// <summary>
    /// Only records the click type and counts it; page, pitch, volume and soundOnly are ignored,
    /// where the game plays the menu click effect.
    /// </summary>
    public void MenuEffectClick(MenuClickEffectType type, MenuPage parentPage = null, float pitch = -1f, float volume = -1f, bool soundOnly = false)
    {
        lastClick = type;
        clicks++;
    }

    /// <summary>
    /// Counts the hover and ignores pitch and volume, where the game plays a hover sound.
    /// </summary>
    public void MenuEffectHover(float pitch = -1f, float volume = -1f) => hovers++;
}

public class MenuPage : MonoBehaviour
{
    public bool isInteractable = true;

    // A page opens as it is created.
    private void Awake() => MenuManager.instance.currentMenuPage = this;
}

public class MenuPageLobby : MenuPage
{
    public static MenuPageLobby instance;

    public TextMeshProUGUI roomNameText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => instance = this;
}

public class MenuCursor : MonoBehaviour
{
    public static MenuCursor instance;

    // The mouse in HUD pixels from the bottom left; the host moves it.
    public static Vector2 MousePosition = new Vector2(960f, 540f);

    private void Awake() => instance = this;

    private void Update() => ((RectTransform)transform).anchoredPosition = MousePosition;
}

public class HUDCanvas : MonoBehaviour
{
    public static HUDCanvas instance;

    public RectTransform rect;

    private void Awake()
    {
        instance = this;
        rect = (RectTransform)transform;
        rect.sizeDelta = new Vector2(1920f, 1080f);
    }
}
