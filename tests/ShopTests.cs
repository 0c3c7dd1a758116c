/*
 * Tests of the shop side of the mod: a fresh run goes to the shop first with start money per
 * player, and each shelf group gets a cloned, lit shelf whose slots hold its items. Rebuild starts
 * a run, removes the cloned shelves, applies a change to the scene, then calls ShopInitialize
 * again and returns only the log lines of that second pass. The tests then check how the clone
 * avoids crates, missing floor and extraction points, falls back to unused original shelves or to
 * the shop's item volumes, restores spent start money, and leaves rejoins and failed levels alone.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace BriteTia.Tests;

public class ShopTests
{
    public ShopTests() => World.Boot();

    private static Transform[] Named(string name) =>
        Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name == name).ToArray();

    /// <summary>
    /// The mean position of a group's slots, used to follow where that group's shelf ended up.
    /// </summary>
    private static Vector3 Mid(int group) =>
        Shelf.Groups[group].Aggregate(Vector3.zero, (a, s) => a + s.Position) / Shelf.Groups[group].Count;

    private static List<ItemAttributes> Ours() => Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None)
        .Where(a => GunFactory.Items.Contains(a.item)).ToList();

    // Some of our items stand where the shop's own item volumes are.
    private static bool OursInTheShopsVolumes() => Ours().Any(a => Object.FindObjectsByType<ItemVolume>(FindObjectsSortMode.None)
        .Any(v => (v.transform.position - a.transform.position).sqrMagnitude < 1e-4f));

    // A fresh shop, its clones taken away, the change made, then the game initializes the shop again.
    private static List<string> Rebuild(System.Action change)
    {
        World.FreshLobby();
        World.Run("start");
        // The clones from the first pass are removed so that the second ShopInitialize has to
        // place them again.
        foreach (var t in Named("ObriDor Shelf")) Object.DestroyImmediate(t.gameObject);
        change();
        int from = World.Log.Count;
        ShopManager.instance.ShopInitialize();
        // Only the lines logged from this point on are returned, so asserts do not see the first
        // pass.
        return World.Log.Skip(from).ToList();
    }

    [Fact]
    public void AFreshRunGoesToTheShopWithStartMoney()
    {
        try
        {
            World.FreshLobby();
            var log = World.LogOf("start");
            Assert.Contains("Info: Ny run: första stoppet blir shoppen.", log);
            // The start money is 3K per player: one player gives 3K and two give 6K.
            Assert.Contains("Info: Startpengar: 3K.", log);
            Assert.True(SemiFunc.RunIsShop());
            Assert.Equal(3, SemiFunc.StatGetRunCurrency());

            PhotonNetwork.StubMultiplayer(2);
            World.FreshLobby();
            Assert.Contains("Info: Startpengar: 6K.", World.LogOf("start"));

            PhotonNetwork.StubMultiplayer(0);
            // With ShopFirst off and no start money, the run goes straight to a level and logs
            // neither line.
            Plugin.ShopFirst.Value = false;
            Plugin.StartMoneyPerPlayer.Value = 0;
            World.FreshLobby();
            log = World.LogOf("start");
            Assert.True(SemiFunc.RunIsLevel());
            Assert.Equal(0, SemiFunc.StatGetRunCurrency());
            Assert.DoesNotContain(log, l => l.Contains("Startpengar") || l.Contains("shoppen"));
        }
        finally
        {
            // The stub player count and both settings are set back to their defaults for later
            // tests.
            PhotonNetwork.StubMultiplayer(0);
            Plugin.ShopFirst.Value = true;
            Plugin.StartMoneyPerPlayer.Value = 3;
        }
    }

    [Fact]
    public void EachGroupGetsALitClonedShelfWithItsItemsOnTheSlots()
    {
        World.FreshLobby();
        var log = World.LogOf("start");
        Assert.Contains(log, l => l.StartsWith("Info:   ställ 'Shelf Large' pos=(-3.00, 0.60, 5.60)"));
        // Both groups find a place with the wall behind them facing +z.
        Assert.Equal(2, log.Count(l => l.StartsWith("Info:     plats hittad efter ") && l.Contains("vägg bakom: (0.00, 0.00, 1.00)")));
        var clones = Named("ObriDor Shelf");
        Assert.Equal(2, clones.Length);
        foreach (var clone in clones)
        {
            Assert.Contains(log, l => l.EndsWith($"klonad från 'Shelf Large' till {clone.position:F2} (6 platser)."));
            // The clone's bounds start at y = 0, so it stands on the floor.
            Assert.Equal(0f, clone.GetComponent<MeshRenderer>().bounds.min.y, 3);
            // Its scripts are gone; the one sign is ours.
            Assert.All(clone.GetComponentsInChildren<MonoBehaviour>(true), m => Assert.Equal("ObriDor Sign", m.name));
            Assert.Equal("ObriDor Light", Assert.Single(clone.GetComponentsInChildren<Light>(true)).name);
            Assert.Equal("ObriDor Shop Sign", clone.GetComponentInChildren<SpriteRenderer>().sprite.name);
        }
        for (int group = 0; group < 2; group++)
        {
            var on = Ours().Where(a => Shelf.Groups[group].Any(s => (s.Position - a.transform.position).sqrMagnitude < 1e-4f)).ToList();
            // Each group's slots hold exactly ShelfMaxItems of the mod's items, each from that
            // group, and never more copies of one item than its maxAmountInShop.
            Assert.Equal(Plugin.ShelfMaxItems.Value, on.Count);
            Assert.All(on, a => Assert.Equal(group, GunFactory.DefOf[a.item].Shelf));
            Assert.All(on.GroupBy(a => a.item), g => Assert.True(g.Count() <= g.Key.maxAmountInShop));
        }
    }

    [Fact]
    public void WithoutAShelfOurItemsJoinTheShopsOwnVolumes()
    {
        try
        {
            // The seed makes the shop's random choices the same on every run of this test.
            Random.InitState(5);
            var log = Rebuild(() =>
            {
                // Renaming the stands' children from Shelf to Stand leaves the shop with no shelf
                // to clone from.
                foreach (Transform t in Named("ITEM STANDS")[0]) t.name = t.name.Replace("Shelf", "Stand");
            });
            // The warning is logged once for each of the two groups.
            Assert.Equal(2, log.Count(l => l == "Warning: Ingen hylla hittades i shoppen."));
            // The shelved items keep itemSecretShopType NONE, so the shop puts them in its own
            // volumes.
            Assert.All(GunFactory.Items.Where(i => GunFactory.DefOf[i].Shelf >= 0),
                i => Assert.Equal(SemiFunc.itemSecretShopType.NONE, i.itemSecretShopType));
            Assert.True(OursInTheShopsVolumes());

            // ObriDorShelf off: the items keep NONE, as they are built with it off, and no shelf is cloned.
            Plugin.ShelfEnabled.Value = false;
            Random.InitState(5);
            World.FreshLobby();
            log = World.LogOf("start");
            Assert.Empty(Named("ObriDor Shelf"));
            Assert.DoesNotContain(log, l => l.Contains("ObriDor-hylla"));
            Assert.True(OursInTheShopsVolumes());
        }
        finally
        {
            Plugin.ShelfEnabled.Value = true;
            World.FreshLobby();
            World.Run("start");
        }
    }

    [Fact]
    public void TopSlotsFollowTheShelfLengthUpToShelfMaxItems()
    {
        try
        {
            // The 3 m shelf has room for six, one a 0.5 m, spread over 92 % of its length.
            foreach (var (max, count) in new[] { (8, 6), (4, 4) })
            {
                Plugin.ShelfMaxItems.Value = max;
                World.FreshLobby();
                World.Run("start");
                for (int group = 0; group < 2; group++)
                {
                    var slots = Shelf.Groups[group];
                    Assert.Equal(count, slots.Count);
                    var step = slots[1].Position - slots[0].Position;
                    // The 3 m shelf spreads its slots over 92 % of its length: with six items they
                    // are 0.46 m apart, with four 0.69 m.
                    Assert.Equal(3f * 0.92f / count, step.magnitude, 3);
                    Assert.All(slots, s => Assert.Equal(1.23f, s.Position.y, 3));
                    // Guns and the case lie along the shelf, explosives stand upright.
                    var up = slots[0].Rotation * Vector3.up;
                    // Group 0's items have their up axis along the shelf; the other group's items
                    // point straight up.
                    Assert.Equal(1f, Mathf.Abs(Vector3.Dot(up, group == 0 ? step.normalized : Vector3.up)), 3);
                }
            }
        }
        finally { Plugin.ShelfMaxItems.Value = 6; }
    }

    [Fact]
    public void TheCloneKeepsOffBlockedCellsMissingFloorAndExtractionPoints()
    {
        Rebuild(() => { });
        var first = Mid(0);
        // A crate where the clone stood.
        Collider crate = null;
        Rebuild(() =>
        {
            crate = new GameObject("Crate").AddComponent<BoxCollider>();
            // A crate is placed 0.7 m below where the first clone's slots were, so the new clone
            // must move away from it.
            crate.transform.position = first + Vector3.down * 0.7f;
        });
        var clone = Named("ObriDor Shelf").OrderBy(t => (t.position - Mid(0)).sqrMagnitude).First();
        Assert.False(clone.GetComponent<MeshRenderer>().bounds.Intersects(crate.bounds));
        Assert.NotEqual(first, Mid(0));

        // Floor only east of x = -3.5.
        Rebuild(() =>
        {
            Named("Floor")[0].GetComponent<BoxCollider>().enabled = false;
            var part = new GameObject("Floor Part").AddComponent<BoxCollider>();
            part.transform.position = new Vector3(2.25f, -0.1f, 0f);
            part.size = new Vector3(11.5f, 0.2f, 12f);
        });
        clone = Named("ObriDor Shelf").OrderBy(t => (t.position - Mid(0)).sqrMagnitude).First();
        Assert.True(clone.GetComponent<MeshRenderer>().bounds.min.x >= -3.5f);

        Vector3 exit = default;
        // The extraction point is moved to where the clone first stood; the new slots end up at
        // least 3 m from it on the ground plane.
        Rebuild(() => Named("Extraction Point")[0].position = exit = new Vector3(first.x, 0f, first.z));
        Assert.True(new Vector2(Mid(0).x - exit.x, Mid(0).z - exit.z).magnitude >= 3f);
    }

    [Fact]
    public void WithNoRoomAnUnusedOriginalShelfIsUsed()
    {
        // With the floor disabled there is no room for a clone, so each group takes over an
        // original shelf.
        var log = Rebuild(() => Named("Floor")[0].GetComponent<BoxCollider>().enabled = false);
        Assert.Contains("Info: Ingen ledig yta: hyllan 'Shelf Large' används för ObriDor-hylla 0 (6 platser).", log);
        Assert.Contains(log, l => l.StartsWith("Info: Ingen ledig yta: hyllan 'Shelf Medium' används för ObriDor-hylla 1 ("));
        Assert.Empty(Named("ObriDor Shelf"));
        foreach (var name in new[] { "Shelf Large", "Shelf Medium" })
            Assert.Single(Named(name)[0].GetComponentsInChildren<Light>(true));
    }

    private class Spender : MonoBehaviour
    {
        // Goes with the lobby as the shop loads, after the run start paid.
        private void OnDestroy() => SemiFunc.StatSetRunCurrency(1);
    }

    [Fact]
    public void TheFirstShopRestoresTheStartMoneyItCameUpWithout()
    {
        World.FreshLobby();
        // Its OnDestroy sets the money to 1 after the run start has paid, and the first shop must
        // put it back to 3.
        new GameObject("Spender").AddComponent<Spender>();
        Assert.Contains("Info: Startpengar återställda till 3K.", World.LogOf("start"));
        Assert.Equal(3, SemiFunc.StatGetRunCurrency());
        Assert.Equal(3, ShopManager.instance.totalCurrency);
    }

    [Fact]
    public void ARejoinALaterLevelOrAFailedLevelStartsNoRun()
    {
        static void Nothing(List<string> log) =>
            Assert.DoesNotContain(log, l => l.Contains("Ny run") || l.Contains("Startpengar"));
        // A rejoin: the run already has money.
        World.FreshLobby();
        // Money already on the run looks like a rejoin, so no new run starts and the 7 stays.
        SemiFunc.StatSetRunCurrency(7);
        Nothing(World.LogOf("start"));
        Assert.True(SemiFunc.RunIsLevel());
        Assert.Equal(7, SemiFunc.StatGetRunCurrency());
        // Back in the lobby of a run under way, with its money spent.
        SemiFunc.StatSetRunCurrency(0);
        Nothing(World.LogOf("lobby", "start"));
        Assert.True(SemiFunc.RunIsLevel());
        // A failed level.
        World.FreshLobby();
        int from = World.Log.Count;
        // Fails the level directly, with no lobby start; the money must stay at 0.
        RunManager.instance.ChangeLevel(false, true, RunManager.ChangeLevelType.RunLevel);
        Nothing(World.Log.Skip(from).ToList());
        Assert.Equal(0, SemiFunc.StatGetRunCurrency());
    }
}
