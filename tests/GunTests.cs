/*
 * Tests for the mod's guns, run in a simulated game world that is booted again for every test. The
 * helpers find a gun's prefab, spawn and grab items through World.Run script commands, and return
 * the health of the last enemy spawned, so each test reads shots, health and battery straight from
 * live components. The tests cover how often guns fire, their damage and battery drain, sniper
 * recoil, when guns share a bullet prefab, the fallbacks in BuildGun, automatic fire, the flare
 * and the golden copies.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace BriteTia.Tests;

public class GunTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts after its own World.Boot.
    /// </summary>
    public GunTests() => World.Boot();

    /// <summary>
    /// GunFactory.PrefabOf is searched first; on a miss FirstOrDefault yields a default pair whose
    /// Value is null, so ?? falls through to the game's item dictionary, where Single throws unless
    /// exactly one item has that name.
    /// </summary>
    private static GameObject Prefab(string itemName) =>
        GunFactory.PrefabOf.FirstOrDefault(p => p.Key.itemName == itemName).Value
        ?? StatsManager.instance.itemDictionary.Values.Single(i => i.itemName == itemName).prefab.Prefab;

    /// <summary>
    /// The true argument includes inactive children, so the HurtCollider is found even when it is
    /// inactive on the bullet prefab.
    /// </summary>
    private static HurtCollider Hurt(GameObject gun) =>
        gun.GetComponent<ItemGun>().bulletPrefab.GetComponentInChildren<HurtCollider>(true);

    /// <summary>
    /// Returns the health of whichever enemy was spawned last, so the enemy wanted must be the last
    /// one the lines create.
    /// </summary>
    private static EnemyHealth Enemy(params string[] lines)
    {
        World.Run(lines);
        return World.Enemies.Last().enemy.Health;
    }

    /// <summary>
    /// The item in hand is destroyed rather than dropped, so it does not stay in the level.
    /// </summary>
    private static ItemGun Take(string name)
    {
        var held = PhysGrabber.instance.grabbedPhysGrabObject;
        if (held != null) held.DestroyPhysGrabObject();  // so the grab finds the new one
        World.Run("spawn " + name, "grab " + name);
        return World.Held<ItemGun>();
    }

    [Fact]
    public void LugerFiresEightShotsWithItsCooldownDamageAndSoundsAndTheSniperHitsFourTimesHarder()
    {
        World.ToLevel();
        World.ClearEnemies();
        var health = Enemy("enemy Brute 4 2");
        var luger = Take("Luger");
        World.Run("use", "wait 0.3", "use");  // the second press comes inside the 0.45 s cooldown
        // One shot out of two presses: the Brute drops from 300 to 280, 20 per shot, and the
        // battery from 100 to 87.5, one eighth of its charge per shot.
        Assert.Equal((1, 280, 87.5f), (luger.shotsFired, health.healthCurrent, World.Held<ItemBattery>().batteryLife));
        Assert.StartsWith("ObriDor sfx_luger_", luger.soundShoot.LastPlayed.name);
        // Each of these nine presses is 0.5 s apart, longer than the cooldown, yet only seven
        // fire: after eight shots in all the battery is empty, so health ends at 300 - 8 × 20 =
        // 140.
        for (int i = 0; i < 9; i++) World.Run("wait 0.5", "use");
        Assert.Equal((8, 140, 0f), (luger.shotsFired, health.healthCurrent, World.Held<ItemBattery>().batteryLife));

        var sniper = Take("Sniper Rifle");
        var rb = World.Held<Rigidbody>();
        var before = rb.velocity;
        World.Run("use");
        // One sniper hit is four Handgun hits: with the Handgun's 20 that is 140 - 80 = 60.
        Assert.Equal(140 - 4 * Hurt(Prefab("Handgun")).enemyDamage, health.healthCurrent);
        // The expected recoil is a backward force of 5 × 3 = 15 along the muzzle, applied for one
        // fixed step and divided by the mass to give a change in velocity.
        var kick = -sniper.gunMuzzle.forward * (5f * 3f) * Time.fixedDeltaTime / rb.mass;
        Assert.True(Vector3.Distance(before + kick, rb.velocity) < 1e-4f);
    }

    [Fact]
    public void MakeBulletSharesTheBaseBulletUnlessSomethingChanges()
    {
        var baseBullet = Prefab("Handgun").GetComponent<ItemGun>().bulletPrefab;
        // The Luger has the same bullet object as the Handgun, not a copy, because its bullet has
        // nothing different.
        Assert.Same(baseBullet, Prefab("Luger").GetComponent<ItemGun>().bulletPrefab);
        var sniper = Hurt(Prefab("Sniper Rifle"));
        var makarov = Hurt(Prefab("Makarov"));
        // The sniper and the Makarov change damage or force, so each gets a bullet of its own with
        // 80 and 10 and with 16.
        Assert.Equal((80, 10f, 16), (sniper.enemyDamage, sniper.enemyHitForce, makarov.enemyDamage));
        Assert.Equal((20, 5f), (Hurt(Prefab("Handgun")).enemyDamage, Hurt(Prefab("Handgun")).enemyHitForce));
    }

    [Fact]
    public void SpreadBelowZeroAndPelletsOfZeroKeepTheBaseGuns()
    {
        // BuildGun is private, so it is reached through reflection and invoked with a test
        // definition built on the base shotgun.
        var build = typeof(GunFactory).GetMethod("BuildGun", BindingFlags.NonPublic | BindingFlags.Static);
        // A negative Spread and zero Pellets are the values that should leave the base shotgun's
        // numbers in place.
        var def = new GunDef { Key = "shotgun", Name = "Test Shotgun", Base = GunBase.Shotgun, PriceK = 9, Length = 1f, Ammo = 6, Spread = -0.5f, Pellets = 0 };
        var item = (Item)build.Invoke(null, new object[] { def, StatsManager.instance.itemDictionary["Item Gun Shotgun"] });
        var go = GunFactory.PrefabOf[item];
        try
        {
            var gun = go.GetComponent<ItemGun>();
            // The base shotgun's own values remain: six pellets and a spread of 10.
            Assert.Equal((6, 10f), (gun.numberOfBullets, gun.gunRandomSpread));
            Assert.Equal(0f, Prefab("Sniper Rifle").GetComponent<ItemGun>().gunRandomSpread);
        }
        finally
        {
            // The test gun is removed from every registry it was added to, so later tests see only
            // the real guns.
            GunFactory.PrefabOf.Remove(item);
            StatsManager.instance.itemDictionary.Remove(item.name);
            REPOLib.Modules.Items.RegisteredItems.Remove(item);
            Object.DestroyImmediate(go);
        }
    }

    [Fact]
    public void HoldingInteractFiresOncePerCooldownUntilLetGoOrEmpty()
    {
        World.ToLevel();
        World.ClearEnemies();
        // The first shot on the press, then from 0.15 s one a cooldown (rounded up to frames) plus two frames:
        // AutoFire lets the gun's fresh Idle frame pass, and the gun reads the toggle a frame later.
        foreach (var (name, shots) in new[] { ("Grease Gun", 13), ("Suomi KP", 17), ("M4A1", 15), ("AK-47", 15) })
        {
            var gun = Take(name);
            World.Run("hold 2", "wait 1");
            Assert.Equal((name, shots), (name, gun.shotsFired));
        }
        var ak = Take("AK-47");
        // A 0.1 s hold fires only the shot on the press, since the next one would come only after
        // the cooldown.
        World.Run("hold 0.1");
        Assert.Equal(1, ak.shotsFired);
        // Six more seconds of holding takes the total to 30 shots and drains the battery to zero.
        World.Run("wait 0.5", "hold 6");
        Assert.Equal((30, 0f), (ak.shotsFired, World.Held<ItemBattery>().batteryLife));
    }

    [Fact]
    public void AutoFireDoesNotFireWhileInputIsDisabled()
    {
        World.ToLevel();
        var gun = Take("AK-47");
        try
        {
            // The timer is set far longer than the hold, and finally sets it back to zero so input
            // works again in later tests.
            PlayerController.instance.InputDisableTimer = 10f;
            World.Run("hold 2");
            Assert.Equal(0, gun.shotsFired);
        }
        finally
        {
            PlayerController.instance.InputDisableTimer = 0f;
        }
    }

    [Fact]
    public void FlareLandsOnAnEnemyBurnsLuresHurtsAndStuns()
    {
        World.ToLevel();
        World.ClearEnemies();
        var health = Enemy("enemy Brute 6 2");
        var brute = World.Enemies.Last();
        var near = Enemy("turn 90", "enemy Crawler 10").GetComponent<Enemy>();
        var far = Enemy("turn 90", "enemy Crawler 16", "turn 180").GetComponent<Enemy>();
        var gun = Take("Flare Gun");
        float muzzleY = gun.gunMuzzle.position.y;
        World.Run("use");
        var flare = Object.FindObjectsByType<Flare>(FindObjectsSortMode.None).Single();
        // Up to 60 engine steps, stopping as soon as the flare has a parent, which means it has
        // stuck to something.
        for (int i = 0; i < 60 && flare.transform.parent == null; i++) Engine.Step();
        int lures = EnemyDirector.instance.investigateCount;
        Assert.True(flare.transform.IsChildOf(brute.transform));
        Assert.True(flare.transform.position.y < muzzleY - 0.1f);  // it fell on the way
        Assert.Equal((280, true), (health.healthCurrent, brute.enemy.StateStunned.stunned));  // the flare's 20, no bullet
        World.Run("wait 2.9");
        // At 2.9 s the Brute is still stunned; the Crawler placed at 10 is lured and the one at 16
        // is not.
        Assert.Equal((true, true, false), (brute.enemy.StateStunned.stunned, near.investigating, far.investigating));
        World.Run("wait 0.2");
        Assert.False(brute.enemy.StateStunned.stunned);
        World.Run("wait 1.7");
        // By 4.8 s after the shot the burn has dealt nine hits of 6 on top of the flare's first
        // 20.
        Assert.Equal(280 - 9 * 6, health.healthCurrent);
        World.Run("wait 0.4");
        int burnt = health.healthCurrent;
        World.Run("wait 8.7");
        // The burn has stopped, since health has not moved for 8.7 s while the light still shines,
        // and the flare has lured 14 times in all.
        Assert.Equal((true, burnt, 14), (flare.GetComponentInChildren<Light>().intensity > 0f, health.healthCurrent, EnemyDirector.instance.investigateCount - lures));
        World.Run("wait 0.2");
        // Unity's overloaded == reports a destroyed object as null, so this checks that the flare
        // has removed itself.
        Assert.True(flare == null);
    }

    [Fact]
    public void FlarePassesThroughItsOwnGunAndShooter()
    {
        World.ToLevel();
        World.ClearEnemies();
        var health = Enemy("enemy Brute 4 2");
        var gun = Take("Flare Gun");
        var m = gun.gunMuzzle;
        // Places a 0.3 m box collider on the muzzle line, parented to the gun or to the avatar, so
        // it counts as part of that object.
        GameObject Box(Transform parent, float ahead)
        {
            var box = new GameObject("Box");
            box.transform.SetParent(parent, false);
            box.transform.position = m.position + m.forward * ahead;
            box.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
            return box;
        }
        var own = Box(gun.transform, 0.3f);
        var arm = Box(PlayerAvatar.instance.transform, 1f);
        try
        {
            World.Run("use", "wait 0.5");
            // 280 is the flare's own 20, so the flare went through both boxes and struck the Brute
            // behind them.
            Assert.Equal(280, health.healthCurrent);
            arm.transform.SetParent(null, true);  // the same box, now no part of the shooter
            World.Run("wait 1", "use", "wait 0.5");
            // Once it no longer belongs to the shooter, the same box stops the flare and the flare
            // sticks to it.
            Assert.Contains(Object.FindObjectsByType<Flare>(FindObjectsSortMode.None), f => f.transform.parent == arm.transform);
        }
        finally
        {
            Object.DestroyImmediate(own);
            Object.DestroyImmediate(arm);
        }
    }

    [Fact]
    public void GoldenCopiesTripleTheirSourcesDamageAndNeverDrain()
    {
        World.ToLevel();
        World.ClearEnemies();
        var health = Enemy("enemy Brute 4 2");
        foreach (var name in new[] { "Luger", "AK-47", "Handgun" })
        {
            int start = health.healthCurrent;
            Take(name);
            World.Run("use", "wait 1");
            // The damage of one plain shot is measured first, then the golden copy must take three
            // times as much from the same enemy.
            int plain = start - health.healthCurrent;
            Take("Golden " + name);
            World.Run("use", "wait 1");
            Assert.Equal((name, plain > 0, 3 * plain), (name, true, start - plain - health.healthCurrent));
        }
        var golden = Take("Golden AK-47");
        World.Run("hold 2");
        // The golden AK-47 keeps the plain one's rate, 15 shots in a 2 s hold, but its battery
        // stays full.
        Assert.Equal((15, 100f), (golden.shotsFired, World.Held<ItemBattery>().batteryLife));
    }
}
