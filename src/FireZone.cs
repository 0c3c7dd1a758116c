/*
 * Creates a fire patch on the floor: a particle effect, two flickering lights and a component that
 * hurts enemies and players inside a radius every half second. Spawn builds the whole object and
 * sets the start time and lights that Update relies on, so the component only works when created
 * through Spawn. The lights run on every client, while damage is dealt only on the master client
 * or in singleplayer. Damage stops after 8 seconds and the object is destroyed at 10 seconds,
 * after the particles have faded.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace BriteTia;

internal class FireZone : MonoBehaviour
{
    /// <summary>
    /// The damage window of 8 seconds outlasts the 7-second emission, and both end before the
    /// 10-second destroy.
    /// </summary>
    const float Duration = 8f;
    const float Radius = 2.2f;
    const int EnemyDamage = 10;
    const int PlayerDamage = 5;
    float start, nextTick;
    Light[] lights;
    PlayerAvatar owner;

    internal static void Spawn(Vector3 pos, PlayerAvatar owner)
    {
        // The cast starts 0.3 above the point and reaches 4 units down, so fire lands on a floor
        // below a mid-air explosion; with no hit, the original position is kept.
        if (Physics.Raycast(pos + Vector3.up * .3f, Vector3.down, out var floor, 4f, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            pos = floor.point + Vector3.up * .05f;
        var ps = ParticleKit.Create("ObriDor Fire", pos, new Color(1f, .55f, .15f));
        var main = ps.main;
        main.duration = 7f;
        main.loop = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(.5f, 1.1f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(.8f, Radius);
        main.startSize = new ParticleSystem.MinMaxCurve(.4f, 1f);
        main.maxParticles = 400;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        var em = ps.emission;
        em.rateOverTime = 90f;
        var sh = ps.shape;
        sh.shapeType = ParticleSystemShapeType.Circle;
        sh.radius = Radius;
        // Rotating the circle emitter by -90 about X lays it flat on the ground.
        sh.rotation = new Vector3(-90f, 0f, 0f);
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        g.SetKeys(
            new[] { new GradientColorKey(new Color(1f, .9f, .4f), 0f), new GradientColorKey(new Color(1f, .35f, .05f), .5f), new GradientColorKey(new Color(.3f, .3f, .3f), 1f) },
            new[] { new GradientAlphaKey(.9f, 0f), new GradientAlphaKey(.7f, .5f), new GradientAlphaKey(0f, 1f) });
        col.color = g;
        var size = ps.sizeOverLifetime;
        size.enabled = true;
        // Each particle shrinks linearly to 20% of its start size over its lifetime.
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, .2f));
        ps.Play();
        var z = ps.gameObject.AddComponent<FireZone>();
        z.start = Time.time;
        z.owner = owner;
        z.lights = new Light[2];
        for (int i = 0; i < 2; i++)
        {
            var lo = new GameObject("Fire Light");
            lo.transform.SetParent(ps.transform, false);
            lo.transform.localPosition = new Vector3(i == 0 ? .6f : -.6f, .6f, 0f);
            var l = lo.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(1f, .5f, .15f);
            l.range = 6f;
            l.shadows = LightShadows.None;
            z.lights[i] = l;
        }
        // Destroying the particle object also removes this component and both child lights.
        Destroy(ps.gameObject, 10f);
    }

    void Update()
    {
        float age = Time.time - start;
        // Lights stay at full strength until 6.5 seconds, then fade linearly to zero at 8: at age
        // 7.25, (8 - 7.25) / 1.5 gives 0.5.
        float fade = Mathf.Clamp01((Duration - age) / 1.5f);
        for (int i = 0; i < lights.Length; i++)
        {
            if (lights[i] != null)
                lights[i].intensity = fade * (2f + 1.2f * Mathf.PerlinNoise(Time.time * 7f, i * 3.1f));
        }
        // Damage is host-only and throttled to one tick per 0.5 seconds; nextTick starts at zero,
        // so the first tick happens on the first frame.
        if (age > Duration || !SemiFunc.IsMasterClientOrSingleplayer() || Time.time < nextTick)
            return;
        nextTick = Time.time + .5f;
        // Sets make an enemy or player with several colliders take damage only once per tick.
        var hitEnemies = new HashSet<Enemy>();
        var hitPlayers = new HashSet<PlayerAvatar>();
        // The sphere is centred 0.8 above the floor point, tests every layer and includes
        // triggers; a collider under an EnemyRigidbody is always counted as an enemy, never as a
        // player.
        foreach (var c in Physics.OverlapSphere(transform.position + Vector3.up * .8f, Radius, ~0, QueryTriggerInteraction.Collide))
        {
            var erb = c.GetComponentInParent<EnemyRigidbody>();
            if (erb != null && erb.enemy != null)
                hitEnemies.Add(erb.enemy);
            else
            {
                var pa = c.GetComponentInParent<PlayerAvatar>();
                if (pa != null)
                    hitPlayers.Add(pa);
            }
        }
        foreach (var e in hitEnemies)
        {
            if (e.HasHealth && e.Health != null)
                e.Health.Hurt(EnemyDamage, Vector3.up);
        }
        foreach (var pa in hitPlayers)
        {
            // Disabled players are skipped.
            if (pa.playerHealth != null && !pa.isDisabled)
                pa.playerHealth.HurtOther(PlayerDamage, transform.position, false);
        }
    }
}
