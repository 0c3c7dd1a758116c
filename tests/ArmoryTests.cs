/*
 * Checks the weapon set that World.Boot builds, the starter roll that picks a prize by tier, and
 * the reading of gun sounds from WAV data. Each test boots the world in the constructor and reads
 * the built items through GunFactory, Golden and StarterRoll. The tier test empties the static
 * Golden.VariantOf for a moment and restores every pair in a finally block, because the other
 * tests read the same dictionary.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace BriteTia.Tests;

public class ArmoryTests
{
    public ArmoryTests() => World.Boot();

    /// <summary>
    /// Single throws unless exactly one built item has that display name, so each lookup also
    /// checks that the name is unique.
    /// </summary>
    private static Item Ours(string name) => GunFactory.Items.Single(i => i.itemName == name);

    /// <summary>
    /// Booting alone must log twenty registered weapons and five base-item lines, and build one
    /// item per GunDefs entry with its prefab, gun stats, price text, model mesh, material and
    /// collider, registered in StatsManager under its asset name.
    /// </summary>
    [Fact]
    public void RunManagerAwakeBuildsRegistersAndPoolsTheArmory()
    {
        Assert.Contains(World.Log, l => l == "Info: 20 ObriDor-vapen registrerade.");
        Assert.Equal(5, World.Log.Count(l => l.StartsWith("Info: Basitem ")));
        Assert.Equal(GunDefs.All.Count, GunFactory.Items.Count);
        var luger = Ours("Luger");
        var go = GunFactory.PrefabOf[luger];
        var gun = go.GetComponent<ItemGun>();
        Assert.Equal(0.45f, gun.shootCooldown);
        Assert.Equal(12.5f, gun.batteryDrain);
        Assert.Equal("15-20K", GunFactory.PriceText(luger));
        var model = go.transform.Find("ObriDor Model");
        Assert.Equal("ObriDor luger", model.GetComponent<MeshFilter>().sharedMesh.name);
        Assert.Equal("ObriDor luger", model.GetComponent<MeshRenderer>().sharedMaterial.name);
        Assert.NotNull(model.Find("ObriDor Collider").GetComponent<BoxCollider>());
        Assert.Same(luger, StatsManager.instance.itemDictionary[luger.name]);
        // Golden copies of our nine guns and the game's three guns (the melee weapon has no gun).
        Assert.Equal(12, Golden.VariantOf.Count);
        Assert.Contains(Ours("Nuclear Bomb").itemSecretShopType, new[] { GunFactory.NeverShopType });

        // Only after the lobby runs does the singleplayer pool hold the built prefab, keyed by the
        // item's resource path.
        World.Run("lobby");
        Assert.Same(go, RunManager.instance.singleplayerPool[luger.prefab.ResourcePath]);
        Assert.StartsWith("spawned Item ObriDor Luger", World.Run("spawn Luger"));
    }

    /// <summary>
    /// 3750 lands exactly on 15K, so both ends print as one number; 3760 goes just past it, so the
    /// upper end is rounded up to 16K while the lower end stays at 15K.
    /// </summary>
    [Fact]
    public void PriceTextRoundsEachEndUp()
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.value = ScriptableObject.CreateInstance<Value>();
        item.value.valueMin = item.value.valueMax = 3750f;
        Assert.Equal("15K", GunFactory.PriceText(item));
        item.value.valueMax = 3760f;
        Assert.Equal("15-16K", GunFactory.PriceText(item));
    }

    /// <summary>
    /// The first Pick argument chooses the tier: 0 gives tier 0, exactly Weights[0] already gives
    /// tier 1, and 0.9999 gives the last tier, which is golden. The second argument chooses within
    /// the tier, from the cheapest at 0 to the dearest at 0.9999.
    /// </summary>
    [Fact]
    public void PickTiersByWeightAndFallsBackToALowerTier()
    {
        int golden = StarterRoll.TierColors.Length - 1;
        Assert.Equal(0, StarterRoll.Pick(0f, 0f).Tier);
        Assert.Equal(1, StarterRoll.Pick(StarterRoll.Weights[0], 0f).Tier);
        var top = StarterRoll.Pick(0.9999f, 0f);
        Assert.Equal(golden, top.Tier);
        Assert.True(top.Golden);
        // The cheapest plain candidate is tier 0, the dearest the last plain tier.
        var plain = StarterRoll.AllItems.Where(i => !Golden.VariantOf.ContainsValue(i)).OrderBy(i => i.value.valueMax).ToList();
        Assert.Same(plain[0], StarterRoll.Pick(0f, 0f).Item);
        Assert.Same(plain[^1], StarterRoll.Pick(0.99f - StarterRoll.Weights[golden], 0.9999f).Item);

        // With no golden variants, the top roll falls to the tier below and is not golden.
        var saved = Golden.VariantOf.ToList();
        Golden.VariantOf.Clear();
        try
        {
            var fallback = StarterRoll.Pick(0.9999f, 0f);
            Assert.Equal(golden - 1, fallback.Tier);
            Assert.False(fallback.Golden);
        }
        finally
        {
            foreach (var pair in saved) Golden.VariantOf[pair.Key] = pair.Value;
        }
    }

    /// <summary>
    /// ItemOf returns null for a built item that is not a roll candidate, such as the Frag Grenade.
    /// </summary>
    [Fact]
    public void ItemOfFindsCandidatesOnly()
    {
        var variant = Golden.VariantOf[Ours("Luger")];
        Assert.Same(variant, StarterRoll.ItemOf(variant.name));
        Assert.True(new Prize { Item = StarterRoll.ItemOf(variant.name) }.Golden);
        Assert.Null(StarterRoll.ItemOf(Ours("Frag Grenade").name));
        Assert.Null(StarterRoll.ItemOf("no such item"));
    }

    [Fact]
    public void GunSoundsReadSixteenBitWavesOnly()
    {
        var sound = GunFactory.PrefabOf[Ours("Luger")].GetComponent<ItemGun>().soundShoot;
        Assert.Equal(new[] { "ObriDor sfx_luger_a", "ObriDor sfx_luger_b" }, sound.Sounds.Select(c => c.name));
        Assert.True(sound.PitchRandom <= 0.05f);

        var fromWav = typeof(GunSounds).GetMethod("FromWav", BindingFlags.NonPublic | BindingFlags.Static);
        byte[] Wave(short bits)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write("RIFF"u8); w.Write(0); w.Write("WAVE"u8);
            w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(22050); w.Write(0); w.Write((short)0); w.Write(bits);
            // At 16 bits and 2 channels, 8 data bytes are 8 / (2 × 2) = 2 sample frames, which is
            // the sample count asserted below; the same header with 8 bits must give null.
            w.Write("data"u8); w.Write(8); w.Write(new byte[] { 0, 64, 0, 192, 0, 0, 0, 0 });
            return ms.ToArray();
        }
        var clip = (AudioClip)fromWav.Invoke(null, new object[] { Wave(16), "test" });
        Assert.Equal((2, 2, 22050), (clip.samples, clip.channels, clip.frequency));
        Assert.Null(fromWav.Invoke(null, new object[] { Wave(8), "test" }));
    }
}
