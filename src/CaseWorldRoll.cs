/*
 * Draws the prize roll above the weapon case as a camera-facing strip of four sprite slots. Init
 * builds the glow, icon, question-mark and light children once. LateUpdate then follows the case,
 * maps elapsed time to a fractional strip position that eases out onto the target slot, and
 * places, fades and scales the visible slots around it. The glow and light take the tier colour of
 * the middle slot.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BriteTia
{
    /// <summary>
    /// Rullbandet i luften ovanför vapenlådan, sett av alla. Ikonerna rullar förbi och bromsar in mot priset.
    /// Ett guldigt pris visas som ett frågetecken tills det klarnar.
    /// </summary>
    internal class CaseWorldRoll : MonoBehaviour
    {
        private const int Shown = 4;          // antal synliga rutor
        private const float Spacing = 0.42f;  // avstånd mellan rutorna
        private const float IconWidth = 0.38f; // ikonens bredd i världen
        /// <summary>
        /// Strip index of the prize; the roll advances exactly this many slots, so the prize ends
        /// centred.
        /// </summary>
        private const int Target = 33;        // bandets plats där priset ligger
        private static Sprite glowSprite;
        /// <summary>
        /// Shared by all rolls and keyed by item name; items without an icon are cached as null, so
        /// the lookup is not repeated.
        /// </summary>
        private static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
        private readonly SpriteRenderer[] icons = new SpriteRenderer[Shown];
        private Transform chest;
        private Prize prize;
        private float start;
        private SpriteRenderer glow;
        private TMPro.TextMeshPro mark;
        private Light light;

        internal void Init(Transform chestTransform, Prize p)
        {
            chest = chestTransform;
            prize = p;
            start = Time.time;

            var glowGo = new GameObject("Glow");
            glowGo.transform.SetParent(transform, false);
            glowGo.transform.localPosition = new Vector3(0f, 0f, 0.02f);
            glow = glowGo.AddComponent<SpriteRenderer>();
            glow.sprite = GlowSprite();
            glow.sortingOrder = 0;
            for (int i = 0; i < Shown; i++)
            {
                var go = new GameObject("Icon " + i);
                go.transform.SetParent(transform, false);
                icons[i] = go.AddComponent<SpriteRenderer>();
                icons[i].sortingOrder = 1;
            }
            var markGo = new GameObject("Mark");
            markGo.transform.SetParent(transform, false);
            mark = markGo.AddComponent<TMPro.TextMeshPro>();
            foreach (var existing in FindObjectsByType<TMPro.TextMeshPro>(FindObjectsSortMode.None))
            {
                // Takes the font of the first other TextMeshPro that has one; if there is none,
                // the mark keeps its default font.
                if (existing.font != null && existing != mark) { mark.font = existing.font; break; }
            }
            mark.text = "?";
            mark.fontSize = 3f;
            mark.alignment = TMPro.TextAlignmentOptions.Center;
            mark.color = new Color(1f, 0.95f, 0.75f);
            mark.enabled = false;

            var lightGo = new GameObject("Light");
            lightGo.transform.SetParent(transform, false);
            light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 4f;
            light.intensity = 0f;
            light.shadows = LightShadows.None;
        }

        private static Sprite SpriteOf(Item item)
        {
            if (item == null) return null;
            if (sprites.TryGetValue(item.name, out var cached)) return cached;
            var tex = GunIcons.Get(item);
            // Pixels per unit of width / IconWidth make every icon 0.38 world units wide, whatever
            // the texture size.
            cached = tex != null
                ? Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), tex.width / IconWidth)
                : null;
            sprites[item.name] = cached;
            return cached;
        }

        /// <summary>Mjuk gloria, genererad en gång: stark kärna som klingar ut ju längre bort man kommer.</summary>
        private static Sprite GlowSprite()
        {
            if (glowSprite != null) return glowSprite;
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Alpha is (1 − d)², with d the distance from the centre over 32: near 1 at
                    // the centre, 0.25 at d = 0.5 and 0 at the corners.
                    float d = new Vector2(x - 31.5f, y - 31.5f).magnitude / 32f;
                    float a = Mathf.Clamp01(1f - d);
                    px[y * 64 + x] = new Color(1f, 1f, 1f, a * a);
                }
            }
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "ObriDor Glow", wrapMode = TextureWrapMode.Clamp };
            tex.SetPixels32(px);
            tex.Apply(false, true);
            Object.DontDestroyOnLoad(tex);
            glowSprite = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64f / 0.9f);
            return glowSprite;
        }

        private void LateUpdate()
        {
            // The roll ends only once the case is gone; disabling stops updates during the 1.5
            // second delay.
            if (chest == null) { Destroy(gameObject, 1.5f); enabled = false; return; }
            transform.position = chest.position + Vector3.up * 0.55f;
            var cam = Camera.main;
            if (cam != null) transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position, Vector3.up);

            float t = Mathf.Clamp01((Time.time - start) / RollFrame.SpinSeconds);
            // Quartic ease-out: at t = 0.5, f = 33 × (1 − 0.0625) ≈ 30.9, so most slots pass early
            // and the last ones crawl in. At t = 1, f equals Target exactly.
            float f = Target * (1f - Mathf.Pow(1f - t, 4f));
            float gFade = prize.Golden ? Mathf.Clamp01((Time.time - start - RollFrame.SpinSeconds) / RollFrame.RevealSeconds) : 1f;
            bool stopped = t >= 1f;
            bool cleared = !prize.Golden || gFade >= 0.45f;
            // At f = 30.9 the four slots are 29 to 32, at offsets −1.9, −0.9, 0.1 and 1.1.
            int firstSlot = Mathf.FloorToInt(f) - 1;
            Prize center = null;
            mark.enabled = false;
            for (int i = 0; i < Shown; i++)
            {
                int slot = firstSlot + i;
                float off = slot - f;
                var p = slot == Target ? prize : RollFrame.StripPrize(slot);
                var icon = icons[i];
                // A golden slot gets no sprite, only the question mark, unless it is the target
                // and its reveal has reached 0.45.
                bool showGold = p != null && p.Golden && !(slot == Target && cleared);
                icon.sprite = showGold ? null : SpriteOf(p != null ? p.Item : null);
                float near = Mathf.Min(1f, Mathf.Abs(off));
                // While spinning, alpha falls linearly with distance: 0.5 at 0.8 slots and 0 from
                // 1.6. Once stopped, only the target stays visible.
                float a = stopped ? (slot == Target ? 1f : 0f) : Mathf.Lerp(1f, 0f, Mathf.Abs(off) / 1.6f);
                icon.color = new Color(1f, 1f, 1f, a);
                icon.transform.localPosition = new Vector3(off * Spacing, 0f, 0f);
                float pulse = stopped && slot == Target ? 1.25f + Mathf.Sin(Time.time * 3f) * 0.03f : 1f;
                icon.transform.localScale = Vector3.one * Mathf.Lerp(1f, 0.7f, near) * pulse;
                // At most one slot lies within half a slot of the middle; when f sits exactly
                // halfway none does, and the glow turns white.
                if (Mathf.Abs(off) < 0.5f) center = p;
                if (showGold && Mathf.Abs(off) < 0.5f)
                {
                    mark.enabled = true;
                    // Local minus forward points toward the camera, so the mark draws just in
                    // front of the icon, while the glow sits behind at +0.02.
                    mark.transform.localPosition = icon.transform.localPosition - Vector3.forward * 0.01f;
                }
            }
            var color = center != null ? StarterRoll.TierColors[center.Tier] : Color.white;
            // 0.55 while spinning. After the stop, an unrevealed golden prize flickers between 0.3
            // and 0.9; anything else holds at 1.
            float pulseGlow = stopped
                ? (prize.Golden && !cleared ? 0.6f + Mathf.Sin(Time.time * 18f) * 0.3f : 1f)
                : 0.55f;
            glow.color = new Color(color.r, color.g, color.b, 0.75f * pulseGlow);
            glow.transform.localScale = Vector3.one * (stopped ? 1.3f + Mathf.Sin(Time.time * 4f) * 0.08f : 1f);
            light.color = color;
            light.intensity = 2.5f * pulseGlow;
        }
    }
}
