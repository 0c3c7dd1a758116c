/*
 * Tests of the starter-gun roll and the case. A fresh lobby rolls one prize per run, shows its
 * name after the animation, and the prize lies at the truck's spawn point on the first level;
 * after that the roll is used up and the next fresh lobby rolls again. A case opened on a level
 * runs a reel, spawns its prize above itself, counts it as purchased and then removes itself,
 * while a case toggled in the shop waits. The tests also drive the RollFrame animation directly
 * and check how it stops and when a golden prize gets a reveal.
 */
using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BriteTia.Tests;

public class RollTests
{
    public RollTests() => World.Boot();

    /// <summary>
    /// The first instance of the item lying within 5 cm of the given point, or null.
    /// </summary>
    private static ItemAttributes At(Item item, Vector3 pos) => Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None)
        .FirstOrDefault(a => a.item == item && (a.transform.position - pos).magnitude < 0.05f);

    /// <summary>
    /// The spot 0.4 m above the truck's safety spawn point, where the starter gun is expected to
    /// lie.
    /// </summary>
    private static Vector3 Truck => TruckSafetySpawnPoint.instance.transform.position + Vector3.up * 0.4f;

    [Fact]
    public void TheLobbyRollsAStarterGunThatLiesInTheTruckOnTheFirstLevel()
    {
        try
        {
            World.ToLevel();                            // hands on any roll left from before
            World.FreshLobby();
            // Before the animation ends the label is empty.
            Assert.Contains("ObriDor Starter Roll: label \"\"", World.Run("status"));
            var rolled = World.LogOf("roll").Single(l => l.StartsWith("Info: Startvapen slumpat: "));
            var prize = StarterRoll.LocalRoll;
            // The tier is logged one-based, so tier 0 appears as 1.
            Assert.Equal($"Info: Startvapen slumpat: {prize.Item.itemName} (nivå {prize.Tier + 1})", rolled);
            var label = $"ObriDor Starter Roll: label \"{prize.Item.itemName.ToUpperInvariant()}\"";
            Assert.DoesNotContain(label, World.Run("wait 4.3", "status"));
            // The name shows up in capitals between 4.3 and 5.8 seconds after the roll.
            Assert.Contains(label, World.Run("wait 1.5", "status"));
            // A second roll in the same lobby logs nothing and keeps the first prize.
            Assert.Empty(World.LogOf("roll"));
            Assert.Contains(label, World.Run("lobby", "status"));
            // Going back to the lobby keeps the same prize object and its label.
            Assert.Same(prize, StarterRoll.LocalRoll);

            World.Run("start", "next");
            // After the start and the next level, the prize lies at the truck's spot.
            Assert.NotNull(At(prize.Item, Truck));
            Assert.DoesNotContain("ObriDor Starter Roll", World.Run("lobby", "status"));
            // With StarterGun off, a fresh lobby shows no roll.
            Plugin.StarterGun.Value = false;
            World.FreshLobby();
            Assert.DoesNotContain("ObriDor Starter Roll", World.Run("status"));
        }
        finally { Plugin.StarterGun.Value = true; }
    }

    [Fact]
    public void OneRollPerRunDeliveredOnceOnTheFirstLevelOnly()
    {
        World.ToLevel();
        World.FreshLobby();
        World.Run("roll", "wait 6");
        var item = StarterRoll.LocalRoll.Item;
        World.Run("lobby", "roll", "start");
        Assert.Same(item, StarterRoll.LocalRoll.Item);
        var log = World.LogOf("next", "next", "next");
        // Over three level changes the truck delivery is logged exactly once.
        Assert.Single(log, l => l.StartsWith("Info: Startvapen i lastbilen: "));
        Assert.Contains("Info: Startvapen i lastbilen: " + item.itemName, log);
        Assert.Equal(1, RunManager.instance.levelsCompleted);
        // No copy of the prize is left at the truck spot after these changes.
        Assert.Null(At(item, Truck));
        // The run's roll has been handed on: the next fresh lobby rolls again.
        Assert.Null(StarterRoll.LocalRoll);
        World.FreshLobby();
        Assert.Contains(World.LogOf("roll"), l => l.StartsWith("Info: Startvapen slumpat: "));
    }

    [Fact]
    public void ACaseOnALevelRollsItsPrizeThenGoes()
    {
        // The tier weights are copied and put back in finally, as the test sets them so that a
        // single tier always wins.
        var saved = StarterRoll.Weights.ToArray();
        try
        {
            foreach (bool golden in new[] { false, true })
            {
                // All the weight goes to the first tier, or to the last tier on the golden pass.
                for (int t = 0; t < saved.Length; t++) StarterRoll.Weights[t] = t == (golden ? saved.Length - 1 : 0) ? 1f : 0f;
                World.ToLevel();
                World.ClearEnemies();
                World.Run("spawn ObriDor Case", "grab ObriDor Case");
                var box = World.Held<ItemAttributes>().transform;
                Assert.Single(World.LogOf("use"), l => l.StartsWith("Info: Vapenlåda öppnad: "));
                var status = World.Run("wait 0.1", "status");
                Assert.Contains("ObriDor Case Overlay: label \"\"", status);
                // The reel shows 0.55 m above the box.
                Assert.Contains($"case reel at {box.position + Vector3.up * 0.55f:F2}", status);
                int spawned = PunManager.instance.spawned.Count(g => g != null);
                // No new item exists 4.7 s after opening (5.8 s for golden, whose reveal takes
                // longer), but one does 0.4 s later.
                World.Run($"wait {(golden ? 5.8f : 4.7f)}");
                Assert.Equal(spawned, PunManager.instance.spawned.Count(g => g != null));
                World.Run("wait 0.4");
                var prize = PunManager.instance.spawned.Last().GetComponent<ItemAttributes>();
                // The prize appears 0.6 m above the case.
                Assert.True((box.position + Vector3.up * 0.6f - prize.transform.position).magnitude < 1e-3f);
                // A golden variant comes only from the last tier.
                Assert.Equal(golden, Golden.VariantOf.ContainsValue(prize.item));
                Assert.Contains("purchased: ", World.Run("status"));
                Assert.True(StatsManager.instance.itemsPurchased[prize.item.name] > 0);
                World.Run("wait 2.1");
                // The case is still there 2.1 s after the prize and gone 0.4 s later.
                Assert.True(box != null);
                World.Run("wait 0.4");
                Assert.True(box == null);
            }
        }
        finally { saved.CopyTo(StarterRoll.Weights, 0); }
    }

    [Fact]
    public void ACaseToggledInTheShopOpensAtALaterToggleOutside()
    {
        World.FreshLobby();
        World.Run("start", "spawn ObriDor Case", "grab ObriDor Case");
        var box = World.Held<ItemToggle>();
        Assert.DoesNotContain(World.LogOf("use", "wait 1"), l => l.Contains("Vapenlåda"));
        // In the shop the toggle is turned on, but the case does not open.
        Assert.True(box.toggleState);
        Object.DontDestroyOnLoad(box.gameObject);      // carried along to the level
        World.Run("next", "grab ObriDor Case");
        // On the level, toggling again opens it.
        Assert.Contains(World.LogOf("use"), l => l.StartsWith("Info: Vapenlåda öppnad: "));
        Object.DestroyImmediate(box.gameObject);
    }

    [Fact]
    public void TheCaseIgnoresAnUnknownItemOrTier()
    {
        World.ToLevel();
        World.Run("spawn ObriDor Case", "grab ObriDor Case");
        var view = World.Held<PhotonView>();
        int from = World.Log.Count;
        // One call names an item that does not exist, the other gives tier 9; each must only log a
        // warning.
        view.RPC("ObriDorCaseOpenRPC", RpcTarget.All, "no such item", 0, -1);
        view.RPC("ObriDorCaseOpenRPC", RpcTarget.All, StarterRoll.AllItems.First().name, 9, -1);
        Assert.Equal(new[] { "Warning: Vapenlåda: okänt föremål no such item", "Warning: Vapenlåda: okänd nivå 9" }, World.Log.Skip(from));
        Assert.DoesNotContain("case reel", World.Run("status"));
        // The rejected calls leave the case able to open normally.
        Assert.Contains(World.LogOf("use"), l => l.StartsWith("Info: Vapenlåda öppnad: "));
    }

    [Fact]
    public void RollFrameLandsOnItsTargetAndRevealsAGoldenPrize()
    {
        foreach (bool golden in new[] { false, true })
        {
            var item = golden ? Golden.VariantOf.Values.First() : GunFactory.Items.First();
            var prize = new Prize { Item = item, Tier = golden ? StarterRoll.TierColors.Length - 1 : 2 };
            var frame = RollFrame.Create(HUDCanvas.instance.rect, new Vector2(960f, 540f), 800f, 30f, 40f, null);
            bool done = false;
            frame.OnDone = () => done = true;
            World.Run("wait 0.3");
            frame.Spin(prize);
            // Cell 5 is the middle cell of the viewport, where the spin stops.
            var middle = frame.transform.Find("Viewport/Cell 5");
            var mark = middle.Find("Mark").GetComponent<TextMeshProUGUI>();
            World.Run("wait 4.5");
            // The spin is still running 4.5 s after Spin and has ended by 4.7 s.
            Assert.Equal(RollFrame.State.Spinning, frame.Current);
            World.Run("wait 0.2");
            // A golden prize goes to Reveal with the mark shown, and reaches Done 1.1 s later; any
            // other prize goes straight to Done.
            Assert.Equal(golden ? RollFrame.State.Reveal : RollFrame.State.Done, frame.Current);
            Assert.Equal(golden, mark.enabled);
            if (golden) World.Run("wait 1.1");
            Assert.True(done);
            // When it finishes, the middle cell is centred at x = 0 and shows the prize's icon,
            // the tier's colour and its name in capitals.
            Assert.Equal(0f, ((RectTransform)middle).anchoredPosition.x);
            Assert.False(mark.enabled);
            Assert.Same(GunIcons.Get(item), middle.Find("Icon").GetComponent<RawImage>().texture);
            Assert.Equal(StarterRoll.TierColors[prize.Tier].r, middle.GetComponent<RawImage>().color.r);
            Assert.Equal(item.itemName.ToUpperInvariant(), frame.transform.Find("Label").GetComponent<TextMeshProUGUI>().text);
            Object.DestroyImmediate(frame.gameObject);
        }
    }
}
