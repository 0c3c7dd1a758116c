// Stand-in for the game's SemiFunc helpers (combat, player, input) and its input state: plain replacement so the plug-in can run outside the game.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public enum InputKey { Interact, Reload, Grab }

// The host plays the player's hands: a press is down during the next frame only; a hold starts with a press.
public static class GameInput
{
    static readonly Dictionary<InputKey, int> downFrame = new Dictionary<InputKey, int>();
    static readonly HashSet<InputKey> held = new HashSet<InputKey>();

    public static void Press(InputKey key) => downFrame[key] = Time.frameCount + 1;

    public static void SetHeld(InputKey key, bool on)
    {
        if (on && held.Add(key)) Press(key);
        if (!on) held.Remove(key);
    }

    internal static bool Down(InputKey key) => downFrame.TryGetValue(key, out var f) && f == Time.frameCount;
    internal static bool Held(InputKey key) => held.Contains(key) || Down(key);
}

public static partial class SemiFunc
{
    public enum itemType { drone, orb, cart, item_upgrade, player_upgrade, power_crystal, grenade, melee, healthPack, gun, tracker, mine, pocket_cart, cart_laser }

    public enum itemSecretShopType { NONE = 0, OnlyAvalibleOnLevelType = 1 }

    public static bool IsMultiplayer() => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    public static int PhotonViewIDPlayerAvatarLocal() =>
        PlayerAvatar.instance != null && PlayerAvatar.instance.photonView != null ? PlayerAvatar.instance.photonView.ViewID : -1;

    // What blocks sight: the level itself, static props and doors; not players, enemies, loose items or triggers.
    public static int LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "StaticGrabObject", "PhysGrabObjectHinge");

    public static bool InputDown(InputKey key) => GameInput.Down(key);

    public static bool InputHold(InputKey key) => GameInput.Held(key);

    public static List<PlayerAvatar> PlayerGetAll() =>
        Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None).ToList();

    internal static PlayerAvatar PlayerAvatarGetFromPhotonID(int id) =>
        PlayerGetAll().FirstOrDefault(p => p.photonView != null && p.photonView.ViewID == id);
}
