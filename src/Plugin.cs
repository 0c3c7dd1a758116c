/*
 * Registers the plugin with BepInEx, binds its settings and applies every Harmony patch in the
 * assembly. Awake sets the shared logger and config entries first, because the patches read them
 * through these static fields. PatchAll then installs the patches, including NukeSpawnPatch and
 * PoolPatch.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BriteTia;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency("obridor.core", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony instance id passed to PatchAll.
    /// </summary>
    public const string Guid = "obridor.armory";
    public const string Name = "BriteTia";
    public const string Version = "0.1.1";
    internal static BepInEx.Logging.ManualLogSource Log;
    internal static ConfigEntry<bool> ShopFirst;
    internal static ConfigEntry<int> StartMoneyPerPlayer;
    internal static ConfigEntry<bool> ShelfEnabled;
    internal static ConfigEntry<int> ShelfMaxItems;
    internal static ConfigEntry<bool> DebugShelf;
    internal static ConfigEntry<bool> NukeEnabled;
    internal static ConfigEntry<float> NukeChance;
    internal static ConfigEntry<float> NukeCountdown;
    internal static ConfigEntry<bool> TestAlwaysNuke;
    internal static ConfigEntry<bool> StarterGun;

    private void Awake()
    {
        Log = Logger;
        ShopFirst = Config.Bind("Run Start", "ShopFirst", true,
            "Ny run startar i shoppen i stället för i första nivån.");
        StartMoneyPerPlayer = Config.Bind("Run Start", "StartMoneyPerPlayer", 3,
            "Startpengar i K per spelare när en ny run börjar (0 = spelets standard).");
        ShelfEnabled = Config.Bind("Shop", "ObriDorShelf", true,
            "ObriDor-vapnen säljs på en egen hylla. Avstängd: vapnen blandas in bland vanliga shop-items.");
        ShelfMaxItems = Config.Bind("Shop", "ShelfMaxItems", 6,
            "Max antal items per ObriDor-hylla och shopbesök.");
        StarterGun = Config.Bind("Run Start", "StarterGun", true,
            "Varje spelare slumpar ett startvapen i lobbyn (en gång). Vapnet ligger i lastbilen efter första shoppen.");
        NukeEnabled = Config.Bind("Nuke", "Enabled", true, "Atombomben kan hittas på kartan.");
        // NukeSpawnPatch compares this value against Random.value once per level.
        NukeChance = Config.Bind("Nuke", "SpawnChance", 0.05f,
            "Chans (0-1) per nivå att en atombomb finns någonstans på kartan.");
        NukeCountdown = Config.Bind("Nuke", "CountdownSeconds", 90f,
            "Nedräkning från aktivering till detonation.");
        TestAlwaysNuke = Config.Bind("Debug", "TestAlwaysSpawnNuke", false,
            "Test: atombomben finns på varje nivå.");
        DebugShelf = Config.Bind("Debug", "LogShopLayout", true,
            "Loggar shoppens hyllor och vald hyllplats (för felsökning).");
        // Patches are installed only after every entry is bound, so any patched code that runs can
        // read them.
        new Harmony(Guid).PatchAll();
        Log.LogInfo($"{Name} {Version} laddad.");
    }
}

/// <summary>
/// The target method is named by string. Its prefix calls GunFactory.InjectPool each time before
/// the level generator loads prefabs.
/// </summary>
[HarmonyPatch(typeof(LevelGenerator), "PrefabsLoad")]
internal static class PoolPatch
{
    [HarmonyPrefix]
    private static void Prefix() => GunFactory.InjectPool();
}
