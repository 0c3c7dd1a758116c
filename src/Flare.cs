/*
 * Makes a gun carrying FlareLauncher fire a flare projectile after each shot. The flare flies
 * under its own gravity, raycasting each frame's step, and lands on the first hit that is not part
 * of the gun or the shooter. Once it lands it sticks to that collider and burns for 14 seconds.
 * While burning, the master client or singleplayer repeatedly draws enemies to investigate its
 * position, and if it struck an enemy it damages, stuns and then burns that enemy. Light and
 * motion run on every client. One glow material is created once and shared by every flare and
 * trail.
 */
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace BriteTia;

/// <summary>
/// An empty marker: its presence alone makes the shoot postfix spawn flares.
/// </summary>
internal class FlareLauncher : MonoBehaviour
{
}

[HarmonyPatch(typeof(ItemGun), "ShootRPC")]
internal static class FlareShootPatch
{
    [HarmonyPostfix]
    static void Postfix(ItemGun __instance)
    {
        if (__instance.GetComponent<FlareLauncher>() == null || __instance.gunMuzzle == null)
            return;
        var player = __instance.physGrabObject != null ? __instance.physGrabObject.lastPlayerGrabbing : null;
        // The gun's transform is passed as the ignore root so the flare cannot land inside its own
        // gun.
        Flare.Spawn(__instance.gunMuzzle.position, __instance.gunMuzzle.forward, __instance.transform, player);
    }
}

internal class Flare : MonoBehaviour
{
    const float Speed = 22f;
    const float Gravity = 6f;
    const float BurnSeconds = 14f;
    const int ImpactDamage = 20;
    const int BurnDamage = 6;
    const float BurnTick = .5f;
    const float BurnEnemySeconds = 5f;
    const float StunSeconds = 3f;
    const float LureRadius = 18f;
    static readonly Color FlareColor = new Color(1f, .15f, .08f);
    static Material glowMat;
    Vector3 velocity;
    Transform ignore;
    PlayerAvatar shooter;
    bool landed;
    float landedTime, spawnTime, baseIntensity = 3.5f;
    Light flareLight;
    Enemy burning;
    float nextBurn, nextLure;
    int mask;

    internal static void Spawn(Vector3 pos, Vector3 dir, Transform ignore, PlayerAvatar shooter)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        go.name = "ObriDor Flare";
        // The collider is removed because hits are found only by the raycasts in Fly.
        Destroy(go.GetComponent<Collider>());
        go.transform.position = pos;
        go.transform.localScale = Vector3.one * .07f;
        go.GetComponent<MeshRenderer>().sharedMaterial = GlowMaterial();
        var flare = go.AddComponent<Flare>();
        flare.velocity = dir.normalized * Speed;
        flare.ignore = ignore;
        flare.shooter = shooter;
        flare.spawnTime = Time.time;
        var lo = new GameObject("Light");
        lo.transform.SetParent(go.transform, false);
        flare.flareLight = lo.AddComponent<Light>();
        flare.flareLight.type = LightType.Point;
        flare.flareLight.color = FlareColor;
        flare.flareLight.range = 9f;
        flare.flareLight.intensity = flare.baseIntensity;
        flare.flareLight.shadows = LightShadows.None;
        var trail = go.AddComponent<TrailRenderer>();
        trail.time = .35f;
        trail.startWidth = .06f;
        trail.endWidth = 0f;
        trail.material = GlowMaterial();
        trail.startColor = FlareColor;
        trail.endColor = new Color(1f, .5f, .1f, 0f);
    }

    static Material GlowMaterial()
    {
        if (glowMat != null)
            return glowMat;
        // Uses the first shader found in the fallback order; the material is cached in a static
        // field and reused.
        glowMat = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard"));
        glowMat.name = "ObriDor Flare";
        glowMat.color = FlareColor * 2f;
        if (glowMat.HasProperty("_EmissionColor"))
        {
            glowMat.EnableKeyword("_EMISSION");
            glowMat.SetColor("_EmissionColor", FlareColor * 4f);
        }
        return glowMat;
    }

    void Awake()
    {
        // The mask adds the Enemy layer to vision-obstructing layers so flares can hit enemies as
        // well as geometry.
        mask = SemiFunc.LayerMaskGetVisionObstruct() | LayerMask.GetMask("Enemy");
    }

    void Update()
    {
        float now = Time.time;
        if (flareLight != null)
        {
            // In flight the light is at full strength; after landing it fades over the last 2
            // seconds: 13 seconds after landing, (14 - 13) / 2 gives 0.5.
            float fade = landed ? Mathf.Clamp01((BurnSeconds - (now - landedTime)) / 2f) : 1f;
            flareLight.intensity = baseIntensity * fade * (.8f + .35f * Mathf.PerlinNoise(now * 9f, .3f));
        }
        if (!landed)
        {
            Fly(Time.deltaTime);
            // A flare still airborne after 6 seconds lands where it is with no collider, so it
            // neither attaches nor deals damage.
            if (now - spawnTime > 6f)
                Land(null, transform.position);
            return;
        }
        if (now - landedTime > BurnSeconds)
        {
            Destroy(gameObject);
            return;
        }
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;
        // Once a second, enemies within 18 units are sent to investigate the flare.
        if (now >= nextLure && EnemyDirector.instance != null)
        {
            EnemyDirector.instance.SetInvestigate(transform.position, LureRadius);
            nextLure = now + 1f;
        }
        // Burning lasts only for the first 5 seconds after landing at 0.5-second intervals
        // starting 0.5 seconds in, which gives roughly nine hits of 6.
        if (burning != null && now - landedTime < BurnEnemySeconds && now >= nextBurn)
        {
            nextBurn = now + BurnTick;
            if (burning.HasHealth && burning.Health != null)
                burning.Health.Hurt(BurnDamage, Vector3.up);
        }
    }

    void Fly(float dt)
    {
        // Gravity is applied to velocity before the step is computed, so each frame moves along
        // the updated velocity.
        velocity += Vector3.down * Gravity * dt;
        var now = transform.position;
        var delta = velocity * dt;
        // RaycastAll returns hits in no set order, so they are sorted to land on the nearest valid
        // hit; colliders of the gun or the shooter are skipped.
        foreach (var hit in Physics.RaycastAll(now, delta.normalized, delta.magnitude, mask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            if (ignore != null && hit.collider.transform.IsChildOf(ignore))
                continue;
            if (shooter != null && hit.collider.transform.IsChildOf(shooter.transform))
                continue;
            // The flare is offset 0.04 along the surface normal so it rests just outside the
            // surface.
            Land(hit.collider, hit.point + hit.normal * .04f);
            return;
        }
        transform.position = now + delta;
    }

    void Land(Collider col, Vector3 point)
    {
        landed = true;
        landedTime = Time.time;
        transform.position = point;
        var trail = GetComponent<TrailRenderer>();
        if (trail != null)
            trail.emitting = false;
        // The light becomes brighter and wider once landed.
        baseIntensity = 5f;
        if (flareLight != null)
            flareLight.range = 11f;
        if (col == null)
            return;
        // Parenting while keeping the world position lets the flare ride moving objects and
        // enemies; this runs on all clients, but damage follows only on the host.
        transform.SetParent(col.transform, true);
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;
        var erb = col.GetComponentInParent<EnemyRigidbody>();
        // The enemy of an EnemyRigidbody takes priority; otherwise any Enemy in the parents is
        // used.
        var e = erb != null ? erb.enemy : col.GetComponentInParent<Enemy>();
        if (e == null)
            return;
        burning = e;
        nextBurn = Time.time + BurnTick;
        if (e.HasHealth && e.Health != null)
            e.Health.Hurt(ImpactDamage, velocity.normalized);
        if (e.HasStateStunned && e.StateStunned != null)
            e.StateStunned.Set(StunSeconds);
    }
}
