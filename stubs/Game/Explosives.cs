// Stand-in for the game's explosives (grenades, stun grenades, mines, the explosion): plain replacement so the plug-in can run outside the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ParticleScriptExplosion : MonoBehaviour
{
    public struct Blast
    {
        public Vector3 position;
        public float size, force;
        public int damage, enemyDamage;
        public bool onlyEffect;
    }

    public static int Count;
    public static Blast Last;
    public PlayerAvatar playerCausingHurtOverride;
    public bool playerHitFullRuckusOverride;

    // Reach is size * 2.5 m; everything in it is hit once, whatever number of colliders it has.
    public void Spawn(Vector3 position, float size, int damage, int enemyDamage, float forceMulti = 1f, bool onlyParticleEffect = false,
        bool disableSound = false, float shakeMultiplier = 1f, float particleDelay = 0f)
    {
        Count++;
        Last = new Blast { position = position, size = size, force = forceMulti, damage = damage, enemyDamage = enemyDamage, onlyEffect = onlyParticleEffect };
        if (onlyParticleEffect || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        var enemies = new HashSet<Enemy>();
        var players = new HashSet<PlayerAvatar>();
        var bodies = new HashSet<Rigidbody>();
        foreach (var c in Physics.OverlapSphere(position, size * 2.5f, ~0, QueryTriggerInteraction.Collide))
        {
            var body = c.GetComponentInParent<EnemyRigidbody>();
            var player = c.GetComponentInParent<PlayerAvatar>();
            if (body != null && body.enemy != null) enemies.Add(body.enemy);
            else if (player != null) players.Add(player);
            if (c.attachedRigidbody != null) bodies.Add(c.attachedRigidbody);
        }
        foreach (var e in enemies)
            if (e.HasHealth) e.Health.Hurt(enemyDamage, (e.transform.position - position).normalized);
        foreach (var p in players)
            if (!p.isDisabled && p.playerHealth != null) p.playerHealth.HurtOther(damage, position, false);
        foreach (var rb in bodies)
            rb.AddForce((rb.position - position).normalized * forceMulti * 10f);
    }
}

public class ItemGrenade : MonoBehaviour
{
    public bool isActive;
    public Color blinkColor = Color.red;
    public float tickTime = 3f, grenadeTimer;
    public PlayerAvatar activatorPlayerAvatar;
    ItemToggle toggle;
    PhysGrabObject grab;
    bool lastToggle;

    void Awake()
    {
        toggle = GetComponent<ItemToggle>();
        grab = GetComponent<PhysGrabObject>();
        if (toggle != null) lastToggle = toggle.toggleState;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (toggle != null && toggle.toggleState != lastToggle)
        {
            lastToggle = toggle.toggleState;
            if (!isActive && SemiFunc.IsMasterClientOrSingleplayer())
            {
                var player = SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID);
                SetActivator(player != null ? player : grab != null ? grab.lastPlayerGrabbing : null);
                TickStart();
            }
        }
        if (!isActive) return;
        grenadeTimer += Time.deltaTime;
        if (grenadeTimer >= tickTime) TickEnd();
    }

    public void SetActivator(PlayerAvatar player) => activatorPlayerAvatar = player;

    public void TickStart()
    {
        isActive = true;
        grenadeTimer = 0f;
    }

    public void TickEnd()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        isActive = false;
        var boom = GetComponent<ItemGrenadeExplosive>();
        if (boom != null) boom.Explosion();
        var stun = GetComponent<ItemGrenadeStun>();
        if (stun != null) stun.Explosion();
        if (grab != null) grab.DestroyPhysGrabObject();
        else Destroy(gameObject);
    }
}

public class ItemGrenadeExplosive : MonoBehaviour
{
    public float explosionSize = 1.2f;
    public int explosionDamage = 50, explosionDamageEnemy = 100;
    public float explosionForceMultiplier = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explosion()
    {
        var boom = GetComponent<ParticleScriptExplosion>();
        if (boom == null) return;
        var grenade = GetComponent<ItemGrenade>();
        if (grenade != null) boom.playerCausingHurtOverride = grenade.activatorPlayerAvatar;
        boom.Spawn(transform.position, explosionSize, explosionDamage, explosionDamageEnemy, explosionForceMultiplier);
    }
}

public class ItemGrenadeStun : MonoBehaviour
{
    public float stunRadius = 6f, stunTime = 6f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explosion()
    {
        var hit = new HashSet<Enemy>();
        foreach (var c in Physics.OverlapSphere(transform.position, stunRadius, LayerMask.GetMask("Enemy"), QueryTriggerInteraction.Collide))
        {
            var body = c.GetComponentInParent<EnemyRigidbody>();
            if (body != null && body.enemy != null && hit.Add(body.enemy) && body.enemy.HasStateStunned)
                body.enemy.StateStunned.Set(stunTime);
        }
        var boom = GetComponent<ParticleScriptExplosion>();
        if (boom != null) boom.Spawn(transform.position, 0.8f, 0, 0, 1f, true);
    }
}

public class ItemMine : MonoBehaviour
{
    public PlayerAvatar activatorPlayerAvatar;
    public bool armed, triggered;
    public float armTime = 1f, triggerDelay = 0.2f;
    PhysGrabObject grab;
    float timer;

    void Awake() => grab = GetComponent<PhysGrabObject>();

    // Let go after being held, it arms after armTime; picked up again, it disarms.
    void Update()
    {
        if (triggered)
        {
            timer += Time.deltaTime;
            if (timer < triggerDelay) return;
            triggered = armed = false;
            var boom = GetComponent<ItemMineExplosive>();
            if (boom != null) boom.OnTriggered();
            if (grab != null) grab.DestroyPhysGrabObject();
            else Destroy(gameObject);
            return;
        }
        if (grab == null || grab.grabbed)
        {
            armed = false;
            timer = 0f;
            return;
        }
        if (armed || grab.lastPlayerGrabbing == null) return;
        timer += Time.deltaTime;
        if (timer < armTime) return;
        armed = true;
        activatorPlayerAvatar = grab.lastPlayerGrabbing;
    }

    public void Trigger()
    {
        if (!armed || triggered || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        triggered = true;
        timer = 0f;
    }
}

public class ItemMineExplosive : MonoBehaviour
{
    public float explosionSize = 1f;
    public int explosionDamage = 60, explosionDamageEnemy = 150;
    public float explosionForceMultiplier = 1.5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggered()
    {
        var boom = GetComponent<ParticleScriptExplosion>();
        if (boom == null) return;
        var mine = GetComponent<ItemMine>();
        if (mine != null) boom.playerCausingHurtOverride = mine.activatorPlayerAvatar;
        boom.Spawn(transform.position, explosionSize, explosionDamage, explosionDamageEnemy, explosionForceMultiplier);
    }
}

public class ItemMineTrigger : MonoBehaviour
{
    public enum TargetType { Player, OnlyPhysObjects }
    public ItemMine itemMine;
    public float radius = 0.6f;
    HashSet<Component> present = new HashSet<Component>();
    bool watching;

    // What is already in reach when the mine arms is left alone until it has gone; anything that comes in is a target.
    void Update()
    {
        if (itemMine == null || !itemMine.armed || itemMine.triggered)
        {
            watching = false;
            return;
        }
        var own = itemMine.GetComponent<PhysGrabObject>();
        var now = new HashSet<Component>();
        foreach (var c in Physics.OverlapSphere(transform.position, radius, ~0, QueryTriggerInteraction.Ignore))
        {
            var player = c.GetComponentInParent<PlayerAvatar>();
            var obj = c.GetComponentInParent<PhysGrabObject>();
            if (player != null) { if (!player.isDisabled) now.Add(player); }
            else if (obj != null && obj != own) now.Add(obj);
        }
        if (!watching)
        {
            watching = true;
            present = now;
            return;
        }
        foreach (var target in now)
        {
            if (present.Contains(target) || itemMine.triggered) continue;
            if (target is PlayerAvatar p) LockOnTarget(TargetType.Player, null, p);
            else LockOnTarget(TargetType.OnlyPhysObjects, (PhysGrabObject)target, null);
        }
        present.IntersectWith(now);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LockOnTarget(TargetType type, PhysGrabObject physObj, PlayerAvatar player)
    {
        itemMine.Trigger();
    }
}
