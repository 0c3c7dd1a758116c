/*
 * Adds one nuke item to a level's item spawns after the game's item initialization. This happens
 * only on the host or in singleplayer, only when enabled, and only when a per-level chance roll
 * succeeds.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using System.Linq;

namespace BriteTia;

[HarmonyPatch(typeof(ItemManager), nameof(ItemManager.ItemsInitialize))]
[HarmonyPatch(new[] { typeof(List<PunManager.ItemSpawn>) })]
internal static class NukeSpawnPatch
{
    [HarmonyPostfix]
    private static void Postfix(List<PunManager.ItemSpawn> _spawns)
    {
        if (!Plugin.NukeEnabled.Value || !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel())
            return;
        // Random.value lies in 0..1, so a chance of 0.05 passes about one level in twenty; the
        // test flag skips the roll.
        if (!Plugin.TestAlwaysNuke.Value && Random.value >= Plugin.NukeChance.Value)
            return;
        var entry = GunFactory.Items.FirstOrDefault(i => GunFactory.DefOf[i].Kind == Special.Nuke);
        if (entry == null) return;
        var volumes = UnityEngine.Object.FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None).ToList();
        // Volumes of type Big or above are preferred; if there are none, any volume is used.
        var big = volumes.Where(v => v.VolumeType >= ValuableVolume.Type.Big).ToList();
        var volumeList = big.Count > 0 ? big : volumes;
        if (volumes.Count == 0)
        {
            Plugin.Log.LogWarning("Atombomb: inga platser på nivån.");
            return;
        }
        ValuableVolume spot;
        if (Plugin.TestAlwaysNuke.Value)
        {
            // Test: närmaste plats som ligger minst tre meter från startpunkten.
            var starts = UnityEngine.Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None);
            var home = starts.Length > 0
                ? starts.Aggregate(Vector3.zero, (a, p) => a + p.transform.position) / starts.Length
                : TruckSafetySpawnPoint.instance != null ? TruckSafetySpawnPoint.instance.transform.position : Vector3.zero;
            // sqrMagnitude > 9 means more than 3 m from home, the mean of all spawn points. If no
            // volume is that far, the first one is used.
            spot = volumes.Where(v => (v.transform.position - home).sqrMagnitude > 9f)
                .OrderBy(v => (v.transform.position - home).sqrMagnitude).FirstOrDefault() ?? volumes[0];
        }
        else
            spot = volumeList[Random.Range(0, volumeList.Count)];
        var spawn = new PunManager.ItemSpawn
        {
            prefab = entry.prefab,
            position = spot.transform.position + Vector3.up * 0.4f,
            rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)
        };
        // With a spawn list, the nuke joins that batch; otherwise it is spawned directly.
        if (_spawns != null) _spawns.Add(spawn);
        else PunManager.instance.ItemSpawnApply(spawn);
        Plugin.Log.LogInfo($"Atombomb utlagd vid {spawn.position:F1}.");
    }
}
