/*
 * Spawns smoke clouds and hides players from enemies behind them. Spawn configures a particle
 * system, attaches a SmokeCloud stamped with its start time and registers it in the static Active
 * list; OnDestroy removes it again. The Harmony prefix on EnemyVision.VisionTrigger asks Blocks
 * whether any cloud's current sphere crosses the line from the enemy's eye to the player, and
 * skips the original call when one does.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BriteTia
{
    /// <summary>
    /// Röksmäll: ett moln av partiklar som står kvar en stund. Fienders syn bryts när synlinjen går genom
    /// molnets klot, vars radie växer in i början och krymper mot slutet.
    /// </summary>
    internal class SmokeCloud : MonoBehaviour
    {
        internal static readonly List<SmokeCloud> Active = new List<SmokeCloud>();
        private const float Duration = 25f;
        private const float MaxRadius = 4.5f;
        private float start;

        internal float Radius
        {
            get
            {
                float t = Time.time - start;
                float grow = Mathf.Clamp01(t / 2f);
                float fade = Mathf.Clamp01((Duration - t) / 4f);
                // Grows over the first 2 s and shrinks over the last 4 s of 25. At t = 1 the
                // radius is 4.5 × 0.5 = 2.25, at t = 23 it is also 2.25, and from t = 25 it is 0.
                return MaxRadius * grow * fade;
            }
        }

        internal static void Spawn(Vector3 pos)
        {
            var ps = ParticleKit.Create("ObriDor Smoke", pos + Vector3.up * 0.5f, new Color(0.78f, 0.78f, 0.80f, 0.85f));
            var main = ps.main;
            main.duration = 20f;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(5f, 8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(2.5f, MaxRadius);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            main.maxParticles = 220;
            main.gravityModifier = -0.02f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = ps.emission;
            emission.rateOverTime = 18f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 1.5f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0.8f, 0.7f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            ps.Play();
            var cloud = ps.gameObject.AddComponent<SmokeCloud>();
            cloud.start = Time.time;
            Active.Add(cloud);
            // The object lives 33 s, past the 20 s of emission plus the longest 8 s particle
            // lifetime; its sphere is already 0 from 25 s.
            Object.Destroy(ps.gameObject, 8f + Duration);
        }

        private void OnDestroy()
        {
            Active.Remove(this);
        }

        /// <summary>Ligger rökklotet mitt i sikten från <paramref name="a"/> mot <paramref name="b"/>?</summary>
        internal static bool Blocks(Vector3 a, Vector3 b)
        {
            foreach (var cloud in Active)
            {
                if (cloud == null) continue;
                float r = cloud.Radius;
                // Clouds that are still growing in or nearly gone are ignored below a radius of
                // 0.5.
                if (r < 0.5f) continue;
                Vector3 center = cloud.transform.position;
                var line = b - a;
                // Projects the centre onto segment a–b, clamped to its ends; the 1e-4 floor avoids
                // dividing by zero when a equals b.
                float t = Mathf.Clamp01(Vector3.Dot(center - a, line) / Mathf.Max(1e-4f, line.sqrMagnitude));
                if ((a + line * t - center).sqrMagnitude < r * r) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Fienderna ser inte genom röken: synanropet hoppas över när ett rökklot ligger i vägen.
    /// </summary>
    [HarmonyPatch(typeof(EnemyVision), "VisionTrigger")]
    internal static class SmokeVisionPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(EnemyVision __instance, PlayerAvatar player)
        {
            // Returning true runs the original vision check. It runs unchanged when there is no
            // cloud or nothing to measure from.
            if (SmokeCloud.Active.Count == 0 || player == null || __instance.VisionTransform == null) return true;
            Vector3 target = player.PlayerVisionTarget != null
                ? player.PlayerVisionTarget.VisionTransform.position
                : player.transform.position;
            return !SmokeCloud.Blocks(__instance.VisionTransform.position, target);
        }
    }
}
