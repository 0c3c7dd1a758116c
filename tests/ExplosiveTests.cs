/*
 * Drives thrown and placed explosives through the scripted world and judges their blasts, fuses,
 * lights, flashes, smoke and fire by what the enemies, the player and the screen end up with. Most
 * tests start from Fresh, queue commands through World.Run and then read health, vision, or the
 * overlay strength that Overlay parses from the status text. ParticleScriptExplosion.Count is
 * static and keeps growing across the run, so each test reads it first and AssertBlast then checks
 * for exactly one new blast carrying the def's values. Two tests call SmokeCloud and ScreenOverlay
 * directly, and tests clear the overlay or destroy their mines so that later tests start clean.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BriteTia.Tests;

public class ExplosiveTests
{
    public ExplosiveTests() => World.Boot();

    // The run's first level with no enemies, no flash on screen and the player at full health.
    static PlayerAvatar Fresh()
    {
        // The overlay is cleared first so that a flash left by an earlier test cannot show in this
        // test's readings.
        ScreenOverlay.Clear();
        World.ToLevel();
        World.ClearEnemies();
        var player = PlayerAvatar.instance;
        // Health is reset to 100 so damage can be asserted as 100 minus a def value.
        player.isDisabled = false;
        player.playerHealth.health = 100;
        return player;
    }

    static Enemy Foe(string name) => World.Enemies.Single(e => e.enemyName == name).enemy;
    static int Hp(string name) => Foe(name).Health.healthCurrent;
    static bool Sees(string name) => Foe(name).Vision.SeesPlayer(PlayerAvatar.instance);
    static GunDef Def(string name) => GunDefs.All.Single(d => d.Name == name);

    static float Overlay()
    {
        var status = World.Run("status");
        // The strength is the text after the last ": " of the status output, parsed with the
        // invariant culture so the decimal point reads the same under any locale.
        return float.Parse(status[(status.LastIndexOf(": ") + 2)..], CultureInfo.InvariantCulture);
    }

    static void AssertBlast(GunDef def, int booms)
    {
        var b = ParticleScriptExplosion.Last;
        // Since booms is the count taken before the blast, booms + 1 means exactly one new
        // explosion; it must be a real blast, not effect only.
        Assert.Equal((booms + 1, def.ExSize, def.ExPlayerDamage, def.ExEnemyDamage, def.ExForce, false),
            (ParticleScriptExplosion.Count, b.size, b.damage, b.enemyDamage, b.force, b.onlyEffect));
    }

    [Fact]
    public void FragM24AndPipeBombBlastWithTheirDefOnTheirFuseTheGamesGrenadeAsItsOwn()
    {
        // Each almost value is just short of that item's fuse, so the count is taken before the
        // blast and the following 0.2 s wait crosses it; the Brute drops from 300, the Stalker
        // keeps 200, and the player's loss is floored at 0.
        foreach (var (name, almost) in new[] { ("Frag Grenade", "2.9"), ("M24 Stick Grenade", "4.9"), ("Pipe Bomb", "3.9") })
        {
            var player = Fresh();
            World.Run("enemy Brute 2 2", "enemy Stalker 8 1", "spawn " + name, "grab " + name, "use", "wait " + almost);
            int booms = ParticleScriptExplosion.Count;
            World.Run("wait 0.2");
            var def = Def(name);
            AssertBlast(def, booms);
            Assert.Equal((300 - def.ExEnemyDamage, 200, Mathf.Max(0, 100 - def.ExPlayerDamage)), (Hp("Brute"), Hp("Stalker"), player.playerHealth.health));
        }
        // The game's own Grenade keeps its own damage: after 3.1 s the Brute is at 200 and the
        // player is at 50.
        var p = Fresh();
        World.Run("enemy Brute 2 2", "spawn Grenade", "grab Grenade", "use", "wait 3.1");
        Assert.Equal((200, 50), (Hp("Brute"), p.playerHealth.health));
    }

    [Fact]
    public void TickingGrenadesBlinkAndThePipeBombBeepsFasterAsItsFuseRunsOut()
    {
        Fresh();
        World.Run("spawn Pipe Bomb", "grab Pipe Bomb", "wait 0.2");
        var grenade = World.Held<ItemGrenade>();
        var emission = grenade.transform.Find("ObriDor Model").GetComponent<MeshRenderer>().material;
        var beep = grenade.GetComponentInChildren<Light>();
        Assert.Equal(Color.black, emission.GetColor("_EmissionColor"));
        World.Run("use");
        var (glow, beeps) = (new HashSet<float>(), new List<float>());
        // Each step records the red part of the emission, and it records a beep whenever the
        // light's intensity rises above its value in the previous step.
        for (float last = 0f; grenade.grenadeTimer < 3.95f; Engine.Step())
        {
            glow.Add(emission.GetColor("_EmissionColor").r);
            if (beep.intensity > last) beeps.Add(Time.time);
            last = beep.intensity;
        }
        // More than ten distinct values, ranging from below 0.1 up to at most 0.6, show a pulsing
        // glow rather than a steady one.
        Assert.True(glow.Count > 10 && glow.Max() <= 0.6f && glow.Min() < 0.1f);
        var gaps = beeps.Zip(beeps.Skip(1), (a, b) => b - a).ToList();
        // The gaps run from about 0.6 s down to about 0.07 s, and none may exceed the one before
        // it by more than 0.02 s.
        Assert.InRange(gaps[0], 0.59f, 0.62f);
        Assert.InRange(gaps[^1], 0.06f, 0.09f);
        Assert.All(gaps.Zip(gaps.Skip(1)), g => Assert.True(g.Second <= g.First + 0.02f));
        Object.DestroyImmediate(grenade.gameObject);
    }

    [Fact]
    public void FlashbangStunsAndFlashesTheScreenWhereTheCameraSeesIt()
    {
        var player = Fresh();
        // After 2.1 s the Crawler 4 m ahead is stunned and the overlay is at full strength; 3 s
        // later it has partly faded, and 2 s after that it is gone.
        World.Run("enemy Crawler 4 0", "spawn Flashbang", "grab Flashbang", "use", "wait 2.1");
        Assert.True(Foe("Crawler").StateStunned.stunned);
        Assert.Equal(1f, Overlay());
        World.Run("wait 3");
        Assert.InRange(Overlay(), 0.2f, 0.8f);
        World.Run("wait 2");
        Assert.Equal(0f, Overlay());
        World.ClearEnemies();
        // Thrown 9 m away, with the player turned away: less.
        World.Run("spawn Flashbang", "grab Flashbang", "use", "throw 6", "turn 180", "wait 2.1");
        Assert.InRange(Overlay(), 0.1f, 0.4f);
        // Behind the inner wall, 11.5 m ahead: none.
        World.Run("wait 5", "turn 180", "spawn Flashbang", "grab Flashbang", "use");
        var bang = World.Held<ItemGrenade>().transform;
        // The flashbang is dropped before it is moved, so it is no longer held once placed.
        World.Run("drop");
        bang.position = player.transform.position + new Vector3(0f, 0.1f, 11.5f);
        World.Run("wait 2.1");
        Assert.Equal(0f, Overlay());
    }

    [Fact]
    public void SmokeHidesThePlayerFromAnEnemyWhoseSightPassesThroughTheCloud()
    {
        Fresh();
        // The Stalker is placed after a quarter turn, off the line to the cloud thrown ahead, so
        // it keeps seeing the player while the Crawler's view is blocked.
        World.Run("enemy Crawler 8 0", "turn 90", "enemy Stalker 5 1", "turn -90", "spawn Smoke Grenade", "grab Smoke Grenade", "use", "throw 3");
        Assert.True(Sees("Crawler"));
        World.Run("wait 3");
        Assert.Equal((false, true), (Sees("Crawler"), Sees("Stalker")));
        // The cloud still hides the player 22 s after the throw, and by 28 s it has thinned enough
        // for the Crawler to see again.
        World.Run("wait 19");
        Assert.False(Sees("Crawler"));
        World.Run("wait 6");
        Assert.True(Sees("Crawler"));
    }

    [Fact]
    public void MolotovBreaksOnImpactAndBurnsWhoStandsInTheFire()
    {
        var player = Fresh();
        World.Run("enemy Brute 1.5 2", "enemy Stalker 5 1", "spawn Molotov", "grab Molotov", "use", "throw 6", "wait 8.5");
        // After 8.5 s the Brute has lost 16 × 10 = 160 and the player 16 × 5 = 80, while the
        // Stalker is untouched.
        Assert.Equal((300 - 16 * 10, 200, 100 - 16 * 5), (Hp("Brute"), Hp("Stalker"), player.playerHealth.health));
    }

    [Fact]
    public void C4ArmedInHandSticksAndGoesOffOnItsActivatorsReloadWithEmptyHands()
    {
        Fresh();
        World.Run("spawn C4", "grab C4");
        var c4 = World.Held<ItemGrenade>();
        int booms = ParticleScriptExplosion.Count;
        // Using the C4 twice arms it in hand with no fuse, so 4 s later it is still active with
        // its timer at 0.
        World.Run("use", "use", "wait 4");
        Assert.Equal((true, 0f), (c4.isActive, c4.grenadeTimer));
        // Reload pressed while holding the Frag Grenade sets nothing off; once the frag is
        // dropped, the thrown C4 is stuck in place (kinematic) and the blast count is unchanged.
        World.Run("throw 4", "enemy Crawler 8 0", "spawn Frag Grenade", "grab Frag Grenade", "press Reload", "drop", "wait 1");
        Assert.True(c4.GetComponent<Rigidbody>().isKinematic);
        Assert.Equal(booms, ParticleScriptExplosion.Count);
        World.Run("press Reload");
        AssertBlast(Def("C4"), booms);
        Assert.True(Foe("Crawler").Health.dead);
    }

    [Fact]
    public void ClaymoreGoesOffWithItsBlastWhenThePlayerOrAnEnemySteps()
    {
        var player = Fresh();
        var def = Def("Claymore");
        World.Run("spawn Claymore", "grab Claymore", "drop");
        // The player steps 2 m back so that nobody is on the mine during the 1.5 s arming wait.
        player.transform.position += Vector3.back * 2f;
        World.Run("wait 1.5");
        int booms = ParticleScriptExplosion.Count;
        player.transform.position += Vector3.forward * 2f;
        World.Run("wait 0.5");
        AssertBlast(def, booms);
        Assert.Equal(10, player.playerHealth.health);
        player.playerHealth.health = 100;
        // A second mine is placed the same way and set off by a Brute spawned 0.8 m away.
        World.Run("spawn Claymore", "grab Claymore", "drop", "wait 1.5", "enemy Brute 0.8 2", "wait 0.5");
        AssertBlast(def, booms + 1);
        Assert.Equal(300 - def.ExEnemyDamage, Hp("Brute"));
    }

    [Fact]
    public void AntiTankMineLetsThePlayerAndSmallEnemiesPassAndNotBigOnes()
    {
        var player = Fresh();
        World.Run("spawn Anti-Tank Mine", "grab Anti-Tank Mine", "drop");
        player.transform.position += Vector3.back * 2f;
        World.Run("wait 1.5");
        int booms = ParticleScriptExplosion.Count;
        player.transform.position += Vector3.forward * 2f;
        // Neither the player stepping back on nor a Crawler at 0.8 m sets the mine off within 1 s.
        World.Run("enemy Crawler 0.8 0", "wait 1");
        Assert.Equal(booms, ParticleScriptExplosion.Count);
        World.Run("enemy Brute 0.8 2", "wait 0.5");
        AssertBlast(Def("Anti-Tank Mine"), booms);
        Assert.True(Foe("Brute").Health.dead);
    }

    [Fact]
    public void EquipTakesAFragButNeitherTheCaseNorTheNuke()
    {
        Fresh();
        int before = PlayerAvatar.instance.inventory.Count;
        // Only the frag is equipped, so the inventory grows by exactly one even though three items
        // were grabbed.
        Assert.EndsWith("\nequipped", World.Run("spawn Frag Grenade", "grab Frag Grenade", "equip"));
        Assert.EndsWith("\nnot equipped", World.Run("spawn ObriDor Case", "grab ObriDor Case", "equip"));
        Assert.EndsWith("\nnot equipped", World.Run("spawn Nuclear Bomb", "grab Nuclear Bomb", "equip"));
        Assert.Equal(before + 1, PlayerAvatar.instance.inventory.Count);
    }

    [Fact]
    public void SmokeBlocksASegmentThroughOrIntoItsGrowingThenShrinkingBall()
    {
        World.ToLevel();
        var c = new Vector3(0f, 1f, 0f);
        // Each segment runs at the height of c, while the cloud's centre lies 0.5 below c.
        bool Blocks(float x0, float z0, float x1, float z1) => SmokeCloud.Blocks(c + new Vector3(x0, 0f, z0), c + new Vector3(x1, 0f, z1));
        SmokeCloud.Spawn(c + Vector3.down * 0.5f);
        var cloud = SmokeCloud.Active.Single();
        // A cloud that has just spawned has no size yet; it grows by 2.25 per second until it
        // reaches 4.5 at 2 s.
        Assert.False(Blocks(-9, 0, 9, 0));
        Engine.Run(1f);
        Assert.Equal(2.25f, cloud.Radius, 2);
        Engine.Run(1f);
        Assert.Equal(4.5f, cloud.Radius, 2);
        // Through, beside, ending inside, ending short.
        Assert.Equal((true, false, true, false), (Blocks(-9, 0, 9, 0), Blocks(-9, 5, 9, 5), Blocks(0, -9, 0, -4), Blocks(0, -9, 0, -5)));
        // At 23 s the ball is back to 2.25, so the end at z = -4 is outside it; 1.8 s later even
        // the line through the middle gets past, and 8.5 s after that the cloud has left Active.
        Engine.Run(21f);
        Assert.Equal(2.25f, cloud.Radius, 2);
        Assert.False(Blocks(0, -9, 0, -4));
        Engine.Run(1.8f);
        Assert.False(Blocks(-9, 0, 9, 0));
        Engine.Run(8.5f);
        Assert.Empty(SmokeCloud.Active);
    }

    [Fact]
    public void AWeakerFlashNeverReplacesAStrongerOne()
    {
        ScreenOverlay.Clear();
        Engine.Step();
        // The first argument is the strength the overlay shows. The 0.5 flash started while the
        // 0.8 flash is still stronger is dropped, so 2 s later the overlay reads the fading first
        // flash at about 0.4, not 0.5.
        ScreenOverlay.Flash(0.8f, 1f, 2f);
        Engine.Step();
        ScreenOverlay.Flash(0.5f, 5f, 5f);
        Engine.Run(2f);
        Assert.InRange(Overlay(), 0.35f, 0.45f);
        ScreenOverlay.Flash(0.5f, 5f, 5f);
        Engine.Step();
        // Once the first flash has faded below 0.5, a new 0.5 flash takes over at once.
        Assert.Equal(0.5f, Overlay());
        ScreenOverlay.Clear();
        Engine.Step();
    }

    [Fact]
    public void MolotovBreaksOnlyOnAHardImpactNotHeldNorOnAPlayer()
    {
        var player = Fresh();
        World.Run("spawn Molotov", "grab Molotov", "use");
        var molotov = World.Held<ItemGrenade>().gameObject;
        Physics.Raycast(player.transform.position + Vector3.up, Vector3.down, out var floor);
        // A hard hit while the bottle is still in hand does not break it.
        Engine.Collide(molotov, floor.collider, Vector3.down * 10f);
        World.Run("throw 2");
        // After the throw, hitting the player at speed 10 does not break it, and neither does the
        // floor at 2.4; the floor at 2.5 does, which destroys the bottle and leaves exactly one
        // FireZone.
        Engine.Collide(molotov, player.GetComponent<BoxCollider>(), Vector3.forward * 10f);
        Engine.Collide(molotov, floor.collider, Vector3.down * 2.4f);
        Engine.Step();
        Assert.True(molotov != null && molotov.GetComponent<ItemGrenade>().isActive);
        Engine.Collide(molotov, floor.collider, Vector3.down * 2.5f);
        Engine.Step();
        Assert.True(molotov == null && Object.FindObjectsByType<FireZone>(FindObjectsSortMode.None).Length == 1);
    }

    [Fact]
    public void AntiTankTriggerPatchLocksOntoEnemiesOfDifficultyOneOrMoreOnly()
    {
        var player = Fresh();
        World.Run("enemy Crawler 3 0", "enemy Stalker 4 1", "spawn Frag Grenade", "spawn Anti-Tank Mine", "spawn Claymore", "spawn Explosive Mine");
        var all = Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None);
        T Of<T>(string name) => all.Single(a => a.item.itemName == name).GetComponentInChildren<T>();
        PhysGrabObject Body(string name) => Foe(name).transform.parent.GetComponentInChildren<PhysGrabObject>();
        var (onPlayer, onObject) = (ItemMineTrigger.TargetType.Player, ItemMineTrigger.TargetType.OnlyPhysObjects);
        var mines = new[] { "Anti-Tank Mine", "Claymore", "Explosive Mine" }.Select(Of<ItemMineTrigger>).ToList();
        mines.ForEach(m => m.itemMine.armed = true);
        // The Anti-Tank Mine ignores the player, a null body, a Frag Grenade's body and the
        // Crawler's body, and triggers only on the Stalker's body.
        mines[0].LockOnTarget(onPlayer, null, player);
        mines[0].LockOnTarget(onObject, null, null);
        mines[0].LockOnTarget(onObject, Of<PhysGrabObject>("Frag Grenade"), null);
        mines[0].LockOnTarget(onObject, Body("Crawler"), null);
        Assert.False(mines[0].itemMine.triggered);
        mines[0].LockOnTarget(onObject, Body("Stalker"), null);
        // Other mines, ours and the game's own, lock onto a player as the game's trigger does.
        mines[1].LockOnTarget(onPlayer, null, player);
        mines[2].LockOnTarget(onPlayer, null, player);
        Assert.All(mines, m => Assert.True(m.itemMine.triggered));
        // The placed mines are destroyed so that they cannot go off in later tests.
        foreach (var mine in Object.FindObjectsByType<ItemMine>(FindObjectsSortMode.None)) Object.DestroyImmediate(mine.gameObject);
    }
}
