/*
 * Drives the nuke item's countdown label, alarm light, screen whiteout and detonation.
 * NukeBehaviour sits on the grenade object and builds a child light and text label in Start. Each
 * frame it derives the remaining time from the grenade's active flag and tickTime. Detonate sets
 * the detonated flag so OnDestroy leaves the overlay alone, plays effects wherever it is called,
 * and applies lethal damage only on the host or in singleplayer. NukeSound synthesizes its clip
 * once, and FaceCameraYaw turns the label toward the camera.
 */
using System;
using UnityEngine;
using System.Linq;
using TMPro;

namespace BriteTia;

/// <summary>The visible, dangerous part of the nuke: klaxon light and countdown.</summary>
internal class NukeBehaviour : MonoBehaviour
{
    private ItemGrenade grenade;
    private Light alarm;
    private TextMeshPro text;
    /// <summary>
    /// Negative means no countdown is running; it is set to Time.time on the first active frame.
    /// </summary>
    private float activeSince = -1f;
    private bool detonated;
    private const float WhiteoutSeconds = 1.5f;

    private void Start()
    {
        grenade = GetComponent<ItemGrenade>();
        var alarmGo = new GameObject("Nuke Alarm");
        alarmGo.transform.SetParent(transform, false);
        alarmGo.transform.localPosition = Vector3.up * 0.6f;
        alarm = alarmGo.AddComponent<Light>();
        alarm.type = LightType.Point;
        alarm.color = Color.red;
        alarm.range = 14f;
        alarm.intensity = 0f;
        alarm.shadows = LightShadows.None;

        var label = new GameObject("Nuke Countdown");
        label.transform.SetParent(transform, false);
        label.transform.localPosition = Vector3.up * 0.9f;
        text = label.AddComponent<TextMeshPro>();
        // A freshly added TextMeshPro may have no font asset, so the font of any other TMP text
        // already in the scene is borrowed; if none is found, the default stays.
        var font = UnityEngine.Object.FindObjectsByType<TextMeshPro>(FindObjectsSortMode.None)
            .Where(x => x.font != null && x != text).Select(x => x.font).FirstOrDefault();
        if (font != null) text.font = font;
        text.fontSize = 3f;
        text.alignment = TextAlignmentOptions.Center;
        text.color = Color.red;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.text = "";
        label.AddComponent<FaceCameraYaw>();
    }

    private void Update()
    {
        if (grenade == null) return;
        // Deactivation resets the timer, so a later activation restarts the countdown from the
        // full tickTime.
        if (!grenade.isActive)
        {
            activeSince = -1f;
            alarm.intensity = 0f;
            text.text = "";
            return;
        }
        if (activeSince < 0f) activeSince = Time.time;
        float left = Mathf.Max(0f, grenade.tickTime - (Time.time - activeSince));
        // The cast binds to left first. For example, left = 75.4 gives 75 / 60 = 1 and 75 % 60 =
        // 15, shown as 1:15.
        text.text = $"{(int)left / 60}:{(int)left % 60:00}";
        float rate = left < 10f ? 4f : 1.5f;
        alarm.intensity = Mathf.PingPong(Time.time * rate, 1f) * 5f;
        if (left < WhiteoutSeconds)
        {
            // For example, left = 0.75 gives t = 0.5 and level 0.25; at left = 0 the level reaches
            // 1.
            float t = 1f - left / WhiteoutSeconds;
            ScreenOverlay.SetLevel(t * t); // Easing: vit först på slutet
        }
    }

    private void OnDestroy()
    {
        // If the object goes away mid-countdown without detonating, the level set during the
        // countdown is cleared.
        if (activeSince >= 0f && !detonated) ScreenOverlay.Clear();
    }

    internal static void Detonate(Component source, Vector3 pos)
    {
        var beh = source.GetComponent<NukeBehaviour>();
        // Marking the behaviour keeps its OnDestroy from clearing the flash started below.
        if (beh != null) beh.detonated = true;
        ScreenOverlay.Clear();
        ScreenOverlay.Flash(1f, 4f, 4f);
        NukeSound.Play();
        var explosion = source.GetComponent<ParticleScriptExplosion>();
        if (explosion != null) explosion.Spawn(pos, 6f, 0, 0, 12f, true, false, 4f, 0f);
        if (GameDirector.instance != null)
        {
            GameDirector.instance.CameraShake.Shake(8f, 3f);
            GameDirector.instance.CameraImpact.Shake(10f, 0.5f);
        }
        // Kills are applied only by the host or in singleplayer; the light, sound, particles and
        // shake above run wherever Detonate is called.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        foreach (var enemy in UnityEngine.Object.FindObjectsByType<Enemy>(FindObjectsSortMode.None))
            if (enemy.HasHealth && enemy.Health != null) enemy.Health.Hurt(99999, Vector3.up);
        foreach (var player in SemiFunc.PlayerGetAll())
            if (player != null && !player.isDisabled) player.PlayerDeath(-1);
        Plugin.Log.LogInfo("Atombomben detonerade.");
    }
}

/// <summary>Atombomben i egen ton — ingen spelets, bara vår egen.</summary>
internal static class NukeSound
{
    private const int Rate = 44100;
    private static AudioClip clip;

    internal static void Play()
    {
        if (clip == null) clip = Build();
        var go = new GameObject("Nuke Sound");
        // Each play gets its own object, kept across scene loads and destroyed half a second after
        // the clip ends.
        UnityEngine.Object.DontDestroyOnLoad(go);
        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.spatialBlend = 0f; // Överallt, inte bara i kammaren
        src.volume = 1f;
        src.priority = 0;
        src.ignoreListenerPause = true;
        src.Play();
        UnityEngine.Object.Destroy(go, clip.length + 0.5f);
    }

    // Mullrande bas (filtrerat brus och fallande ton) de första fem sekunderna,
    // därefter en hög pipton som tonar in och ut.
    private static AudioClip Build()
    {
        const float rumbleEnd = 5f, ringStart = 1.2f;
        // At Rate 44100 this is 8.2 seconds, where the ring's fade-out below reaches zero.
        int n = 361620;
        var data = new float[n];
        var rnd = new System.Random(1945);
        float low1 = 0f, low2 = 0f, phase = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate, s = 0f;
            if (t < rumbleEnd)
            {
                float noise = (float)(rnd.NextDouble() * 2 - 1);
                // Two cascaded one-pole low-pass stages smooth the white noise into a rumble.
                low1 += (noise - low1) * 0.02f;
                low2 += (low1 - low2) * 0.02f;
                float freq = Mathf.Lerp(55f, 22f, t / rumbleEnd);
                // Phase is accumulated rather than computed as freq times t, so the 55 to 22 Hz
                // glide stays continuous.
                phase += 2f * Mathf.PI * freq / Rate;
                float rumble = Mathf.Sin(phase);
                float fade = Mathf.Clamp01(t / 0.015f) * Mathf.Exp(-t * 0.9f);
                float burst = t < 0.25f ? noise * Mathf.Exp(-t * 18f) * 0.35f : 0f;
                s = (low2 * 9f + rumble * 0.8f) * fade + burst;
                s = (float)Math.Tanh(s * 1.6f) * 0.95f;
            }
            if (t >= ringStart)
            {
                float u = t - ringStart;
                // The ring fades in over 0.8 s and out between u = 4 and 7 s, overlapping the
                // rumble from 1.2 s to 5 s.
                float fin = Mathf.Clamp01(u / 0.8f) * Mathf.Clamp01((7f - u) / 3f);
                s += Mathf.Sin(2 * Mathf.PI * 3600 * t) * fin * 0.12f;
            }
            data[i] = Mathf.Clamp(s, -1f, 1f);
        }
        var clip = AudioClip.Create("ObriDorNuke", n, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }
}

/// <summary>Yaws to face the main camera.</summary>
internal class FaceCameraYaw : MonoBehaviour
{
    private void LateUpdate()
    {
        var cam = Camera.main;
        if (cam == null) return;
        var dir = transform.position - cam.transform.position;
        dir.y = 0f;
        // Height is dropped so only yaw changes. Nearly coincident positions are skipped because
        // LookRotation needs a non-zero direction.
        if (dir.sqrMagnitude > 0.001f) transform.rotation = Quaternion.LookRotation(dir);
    }
}
