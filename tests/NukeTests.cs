/*
 * Tests of the nuclear bomb: where level generation places it, its countdown label and blinking
 * light, the overlay that whitens the screen, and the blast that kills every player and enemy.
 * Placed calls ItemsInitialize just as generation does and reports the bomb's spawn position as a
 * string, which the tests compare with the string positions of the valuable volumes from Spots.
 * The plugin's chance and test settings are changed through Settings, and every test puts the
 * chance back in finally so later tests are not affected.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BriteTia.Tests;

public class NukeTests
{
    public NukeTests() => World.Boot();

    private static PrefabRef Bomb => GunFactory.Items.Single(i => i.itemName == "Nuclear Bomb").prefab;

    private static ValuableVolume[] Volumes => Object.FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None);

    /// <summary>
    /// Each volume's position raised by 0.4 m, in Vector3's two-decimal text, which is the form
    /// Placed returns.
    /// </summary>
    private static List<string> Spots(IEnumerable<ValuableVolume> vs) => vs.Select(v => (v.transform.position + Vector3.up * 0.4f).ToString()).ToList();

    /// <summary>
    /// Takes the number after the last ": " in the status text, so the status must end with the
    /// overlay value; the invariant culture keeps the decimal point the same on every machine.
    /// </summary>
    private static float Overlay(string status) => float.Parse(status[(status.LastIndexOf(": ") + 2)..], CultureInfo.InvariantCulture);

    // ItemsInitialize as the level's generation calls it: where the bomb goes, or null.
    private static string Placed()
    {
        var spawns = new List<PunManager.ItemSpawn>();
        ItemManager.instance.ItemsInitialize(spawns);
        // SingleOrDefault gives null when no bomb was placed and throws if more than one was.
        return spawns.SingleOrDefault(s => s.prefab == Bomb)?.position.ToString();
    }

    private static void Settings(float chance, bool test)
    {
        Plugin.NukeChance.Value = chance;
        Plugin.TestAlwaysNuke.Value = test;
    }

    [Fact]
    public void TestBombLiesOnTheLevelCountsDownWhitesOutAndKillsEveryone()
    {
        var chance = Plugin.NukeChance.Value;
        // With TestAlwaysNuke on, the bomb is placed even though the chance is 0.
        Settings(0f, true);
        try
        {
            World.ToLevel();
            Assert.Contains("item: Nuclear Bomb (Item ObriDor Nuclear Bomb) at (6.00, 0.50, -5.00)", World.Run("status"));
            // The shake and explosion counts are taken now, so the blast must add exactly one of
            // each.
            int shakes = GameDirector.instance.CameraShake.count, booms = ParticleScriptExplosion.Count;
            var status = World.Run("grab Nuclear Bomb", "use", "wait 0.5", "status");
            // Half a second after arming, the label shows 1:29, so the countdown runs from 90
            // seconds.
            Assert.Contains("label \"1:29\", held", status);
            Assert.Equal(0f, Overlay(status));
            status = World.Run("wait 89", "status");
            Assert.Contains("label \"0:00\", held", status);
            // At 0:00 the screen is already partly white, between 0.3 and 0.6.
            Assert.InRange(Overlay(status), 0.3f, 0.6f);
            var log = World.LogOf("wait 1");
            status = World.Run("status");
            Assert.Contains("Info: Atombomben detonerade.", log);
            Assert.DoesNotContain("Nuclear Bomb", status);
            Assert.Contains("player: health 0, dead", status);
            // All three enemies in the level are dead as well as the player.
            Assert.Equal(3, status.Split('\n').Count(l => l.StartsWith("enemy:") && l.Contains("health 0, dead")));
            Assert.Equal(1f, Overlay(status));
            Assert.Equal(shakes + 1, GameDirector.instance.CameraShake.count);
            Assert.Equal(booms + 1, ParticleScriptExplosion.Count);
            Assert.Contains(Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None), a => a.clip?.name == "ObriDorNuke");
        }
        finally
        {
            Settings(chance, false);
            ScreenOverlay.Clear();
            // FreshLobby clears the dead level so the next test starts from a lobby.
            World.FreshLobby();
        }
    }

    [Fact]
    public void SpawnChanceDecidesOnLevelsOnlyAndPrefersBigOrLargerVolumes()
    {
        var chance = Plugin.NukeChance.Value;
        try
        {
            World.ToLevel();
            // Big or larger relies on the order of the enum: every type at or after Big counts.
            var big = Spots(Volumes.Where(v => v.VolumeType >= ValuableVolume.Type.Big));
            Settings(0f, false);
            Assert.All(Enumerable.Range(0, 50), _ => Assert.Null(Placed()));
            Settings(1f, false);
            // At chance 1 every one of 50 rolls places the bomb, only in big volumes, and over 50
            // rolls each big volume is picked at least once.
            var spots = Enumerable.Range(0, 50).Select(_ => Placed()).ToList();
            Assert.All(spots, s => Assert.Contains(s, big));
            Assert.Equal(big.Count, spots.Distinct().Count());
            Settings(0.5f, false);
            // At chance 0.5, 200 rolls should place about 100 bombs; 70 to 130 leaves room for
            // chance.
            Assert.InRange(Enumerable.Range(0, 200).Count(_ => Placed() != null), 70, 130);
            Settings(1f, false);
            World.Run("next");
            Assert.True(RunManager.instance.levelIsShop);
            // Neither the shop nor the lobby ever gets a bomb, even at chance 1.
            Assert.Null(Placed());
            World.FreshLobby();
            Assert.Null(Placed());
        }
        finally { Settings(chance, false); }
    }

    [Fact]
    public void WithoutBigVolumesAnyServesAndWithoutVolumesAWarningAndNoBomb()
    {
        var chance = Plugin.NukeChance.Value;
        Settings(1f, false);
        try
        {
            World.ToLevel();
            foreach (var v in Volumes.Where(v => v.VolumeType >= ValuableVolume.Type.Big)) Object.DestroyImmediate(v.gameObject);
            var small = Spots(Volumes);
            // With the big volumes gone, the smaller ones are used instead.
            Assert.All(Enumerable.Range(0, 30), _ => Assert.Contains(Placed(), small));
            foreach (var v in Volumes) Object.DestroyImmediate(v.gameObject);
            int from = World.Log.Count;
            Assert.Null(Placed());
            // With no volumes at all, exactly one warning is logged and no bomb is placed.
            Assert.Equal("Warning: Atombomb: inga platser på nivån.", World.Log.Skip(from).Single());
        }
        finally { Settings(chance, false); }
    }

    [Fact]
    public void TestPlacementTakesTheVolumeNearestTheStartBeyondThreeMetres()
    {
        var chance = Plugin.NukeChance.Value;
        try
        {
            World.ToLevel();
            Settings(0f, true);
            // The start is the middle of the two spawn points, (0, 0, -7.5): the tiny volume 2.2 m off is too near.
            Assert.Equal("(6.00, 0.50, -5.00)", Placed());
            // Two new volumes: the one at z -4.6 is 2.9 m from the start and too near, while the
            // one at -4.4 is 3.1 m away, which beats (6, -5) at about 6.5 m, so the bomb goes to
            // (0, 0.4, -4.4).
            foreach (var z in new[] { -4.6f, -4.4f })
                new GameObject("Valuable Volume Test").AddComponent<ValuableVolume>().transform.position = new Vector3(0f, 0f, z);
            Assert.Equal("(0.00, 0.40, -4.40)", Placed());
        }
        finally { Settings(chance, false); }
    }

    // Counts the light's changes of direction over the given time.
    private static int Turns(Light light, float seconds)
    {
        int turns = 0;
        float last = light.intensity, dir = 0f;
        // Runs seconds × 60 engine steps; a step with no change is skipped, so a pause in the
        // light does not count as a turn.
        for (int i = 0; i < seconds * 60f; i++)
        {
            Engine.Step();
            float d = light.intensity - last;
            last = light.intensity;
            if (d == 0f) continue;
            if (dir != 0f && System.Math.Sign(d) != dir) turns++;
            dir = System.Math.Sign(d);
        }
        return turns;
    }

    [Fact]
    public void CountdownShowsMinutesAndSecondsBlinksFasterUnderTenAndABombDestroyedBeforeZeroClearsTheScreen()
    {
        // The overlay as a new game has it: no flash made yet.
        foreach (var o in Object.FindObjectsByType<ScreenOverlay>(FindObjectsSortMode.None)) Object.DestroyImmediate(o.gameObject);
        World.ToLevel();
        World.Run("spawn Nuclear Bomb", "grab Nuclear Bomb", "wait 0.1");
        var grenade = World.Held<ItemGrenade>();
        var label = grenade.GetComponentInChildren<TMPro.TextMeshPro>();
        var light = grenade.GetComponentInChildren<Light>();
        // The label stays empty until the bomb is armed.
        Assert.Equal("", label.text);
        // After 0.3 s 75.6 s remain, shown as 1:15; after the 2 s of counting turns and 64 s more,
        // about 9.6 s remain, shown as 0:09.
        grenade.tickTime = 75.9f;
        World.Run("use", "wait 0.3");
        Assert.Equal("1:15", label.text);
        // Above ten seconds the light turns only one to three times in two seconds; below ten it
        // turns seven to nine times.
        Assert.InRange(Turns(light, 2f), 1, 3);
        World.Run("wait 64");
        Assert.Equal("0:09", label.text);
        Assert.InRange(Turns(light, 2f), 7, 9);
        Assert.True(Overlay(World.Run("wait 6.9", "status")) > 0.2f);
        grenade.GetComponent<PhysGrabObject>().DestroyPhysGrabObject();
        var status = World.Run("wait 0.1", "status");
        // Destroying the bomb before zero clears the overlay at once, and no one dies.
        Assert.Equal(0f, Overlay(status));
        Assert.DoesNotContain("dead", status);
    }
}
