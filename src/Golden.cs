/*
 * Builds a golden copy of each gun item passed to BuildAll. Build clones the gun prefab and its
 * Item asset and takes the copy out of the shop. It triples the damage on the gun and on a cloned
 * bullet, stops battery drain, reskins meshes with cached gold materials and adds a small point
 * light. It then registers the copy with REPOLib and records it in GunFactory.PrefabOf and
 * VariantOf. Every gold material shares one lazily generated texture, and GoldenTag refills the
 * battery each frame while the game runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BriteTia
{
    // Guld: samma vapen med guldtextur, tre gånger så hård skada och ett batteri som
    // aldrig töms. Säljs inte i butiken.
    internal static class Golden
    {
        /// <summary>
        /// Applied by Triple to every HurtCollider, so an enemyDamage of 25 becomes 75.
        /// </summary>
        internal const float DamageMul = 3f;

        internal static readonly Color Gold = new Color(1f, 0.78f, 0.25f);
        /// <summary>
        /// Maps each source item to its golden clone. An entry is added only when Build returns a
        /// non-null item, and building the same source again overwrites the old entry.
        /// </summary>
        internal static readonly Dictionary<Item, Item> VariantOf = new Dictionary<Item, Item>();

        /// <summary>
        /// Each source is wrapped in its own try, so one item that throws is logged and skipped
        /// without stopping the rest. The logged count is the whole dictionary, including entries
        /// from any earlier call.
        /// </summary>
        internal static void BuildAll(GameObject holder, IEnumerable<Item> sources)
        {
            foreach (var src in sources)
            {
                try
                {
                    var variant = Build(holder, src);
                    if (variant != null) VariantOf[src] = variant;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Gyllene {src.name} misslyckades: {e}");
                }
            }
            Plugin.Log.LogInfo($"{VariantOf.Count} gyllene vapen registrerade.");
        }

        private static Item Build(GameObject holder, Item src)
        {
            // Prefers the prefab GunFactory has on record for the item and falls back to the
            // item's own prefab reference. The null-conditional keeps a missing reference from
            // throwing.
            var srcGo = GunFactory.PrefabOf.TryGetValue(src, out var g) ? g : src.prefab?.Prefab;
            // Items without an ItemGun, such as grenades and mines, get no golden variant and are
            // left out of VariantOf.
            if (srcGo == null || srcGo.GetComponent<ItemGun>() == null) return null;

            var go = UnityEngine.Object.Instantiate(srcGo, holder.transform);
            // Strips both prefixes before adding them back, so "Item ObriDor Luger" becomes "Item
            // ObriDor Golden Luger" rather than repeating them.
            go.name = "Item ObriDor Golden " + src.name.Replace("Item ", "").Replace("ObriDor ", "");

            // Clones the Item asset so the edits below never change the original item.
            var item = UnityEngine.Object.Instantiate(src);
            item.name = go.name;
            item.itemName = "Golden " + src.itemName;
            item.itemNameLocalized = null; // den lokaliserade texten gäller bara det normala vapnet
            item.description = "Golden version. Infinite ammo, triple damage.";
            item.disabled = false;
            item.maxAmountInShop = 0;
            // Raises the limit to at least 10 and never lowers it: 3 becomes 10, while 20 stays
            // 20.
            item.maxAmount = Mathf.Max(item.maxAmount, 10);
            item.itemSecretShopType = SemiFunc.itemSecretShopType.OnlyAvalibleOnLevelType;

            var att = go.GetComponent<ItemAttributes>();
            // Points the cloned prefab at the new Item; otherwise it would still report the
            // original item.
            att.item = item;

            var gun = go.GetComponent<ItemGun>();
            // The bullet is cloned before tripling so the original bullet prefab, which other guns
            // may share, keeps its damage.
            if (gun.bulletPrefab != null)
            {
                var b = UnityEngine.Object.Instantiate(gun.bulletPrefab, holder.transform);
                b.name = go.name + " Bullet";
                Triple(b);
                gun.bulletPrefab = b;
            }
            // Covers HurtColliders on the gun itself, including inactive children.
            Triple(go);
            // Batteriet töms aldrig; GoldenTag håller det dessutom fullt.
            gun.batteryDrainFullBar = false;
            gun.batteryDrain = 0f;
            go.AddComponent<GoldenTag>();

            // Renderare under ItemVolume hoppas över.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                if (r.GetComponentInParent<ItemVolume>(true) != null) continue;
                // sharedMaterials returns an array that has to be assigned back for the swap to
                // take effect. The originals are replaced by gold copies rather than edited, so
                // other objects using them are unaffected.
                var mats = r.sharedMaterials;
                for (var i = 0; i < mats.Length; i++)
                    if (mats[i] != null) mats[i] = GoldOf(mats[i]);
                r.sharedMaterials = mats;
            }

            var glow = new GameObject("Golden Glow");
            // Passing false keeps the light at the gun's local origin instead of keeping its world
            // position.
            glow.transform.SetParent(go.transform, false);
            var light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Gold;
            light.range = 1.2f;
            light.intensity = 0.6f;
            light.shadows = LightShadows.None;

            REPOLib.Modules.Items.RegisterItem(att);
            // Recording the prefab here lets later lookups, such as the one at the top of Build,
            // find the golden gun by its Item.
            GunFactory.PrefabOf[item] = go;
            return item;
        }

        private static void Triple(GameObject go)
        {
            foreach (var hc in go.GetComponentsInChildren<HurtCollider>(true))
            {
                // Multiplying an integer damage by 3 gives a whole number, so rounding does not
                // change it: 40 becomes 120 and 0 stays 0.
                hc.enemyDamage = Mathf.RoundToInt(hc.enemyDamage * DamageMul);
                hc.playerDamage = Mathf.RoundToInt(hc.playerDamage * DamageMul);
            }
        }

        // Kopia av materialet med guldtextur och metallegenskaper, cachad per originalmaterial.
        private static Texture2D goldTex;
        /// <summary>
        /// Keyed by the original material, so every renderer sharing one material gets the same
        /// gold copy and no duplicates are made.
        /// </summary>
        private static readonly Dictionary<Material, Material> matCache = new Dictionary<Material, Material>();

        private static Material GoldOf(Material src)
        {
            if (matCache.TryGetValue(src, out var m)) return m;
            var copy = new Material(src) { name = src.name + " (Golden)" };
            var tex = GoldTexture();
            // Tries the albedo names used by several shader families and sets only the ones the
            // shader has.
            foreach (var p in new[] { "_MainTex", "_BaseMap", "_BaseColorMap", "_Albedo" })
                if (copy.HasProperty(p)) copy.SetTexture(p, tex);
            foreach (var p in new[] { "_Color", "_BaseColor" })
                if (copy.HasProperty(p)) copy.SetColor(p, Color.white);
            if (copy.HasProperty("_Metallic")) copy.SetFloat("_Metallic", 0.9f);
            if (copy.HasProperty("_Glossiness")) copy.SetFloat("_Glossiness", 0.75f);   // standard
            if (copy.HasProperty("_Smoothness")) copy.SetFloat("_Smoothness", 0.75f);   // URP/HDRP
            if (copy.HasProperty("_EmissionColor"))                                     // svag guldglöd
            {
                // The keyword has to be on for the shader to render emission. Gold times 0.35
                // gives roughly (0.35, 0.27, 0.09).
                copy.EnableKeyword("_EMISSION");
                copy.SetColor("_EmissionColor", Gold * 0.35f);
            }
            matCache[src] = copy;
            return copy;
        }

        // Massiv guld med slumpmässiga nyanser, riktning och mjuka strimmor, så att
        // texturen inte ser ut som en platt ockrafärg. Delad av alla guldvapen.
        private static Texture2D GoldTexture()
        {
            if (goldTex != null) return goldTex;
            var pix = new Color32[128 * 128];
            // A fixed seed gives the same texture on every run.
            var rnd = new System.Random(79);
            // One random value per row produces the horizontal banding.
            var noise = new float[128];
            for (var i = 0; i < noise.Length; i++) noise[i] = (float)rnd.NextDouble();
            for (var y = 0; y < 128; y++)
                for (var x = 0; x < 128; x++)
                {
                    var n = noise[y] * 0.6f + (float)rnd.NextDouble() * 0.4f;      // per rad + brus
                    var streak = 0.5f + 0.5f * Mathf.Sin((x + y * 0.3f) * 0.09f);   // diagonala strimmor
                    // n and streak both lie in 0..1, so t lies in 0..1 and shade in 0.72..1.08. At
                    // t = 1 the red channel becomes 1.08 and is clamped to 1 on the next line.
                    var shade = Mathf.Lerp(0.72f, 1.08f, n * 0.6f + streak * 0.4f);
                    var c = Gold * shade;
                    pix[y * 128 + x] = new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b));
                }
            goldTex = new Texture2D(128, 128, TextureFormat.RGBA32, true) { name = "ObriDor Gold", wrapMode = TextureWrapMode.Repeat };
            goldTex.SetPixels32(pix);
            // Generates mipmaps and then makes the texture non-readable, which frees its CPU-side
            // copy. DontDestroyOnLoad keeps the shared texture alive across scene loads.
            goldTex.Apply(true, true);
            UnityEngine.Object.DontDestroyOnLoad(goldTex);
            return goldTex;
        }
    }

    // Håller batteriet fullt så att guldvapnet aldrig får slut på ammo.
    internal class GoldenTag : MonoBehaviour
    {
        private ItemBattery battery;
        private void Start() => battery = GetComponent<ItemBattery>();
        private void LateUpdate()
        {
            // Runs after every Update, so any drain during the frame is undone before the next
            // frame. An object without an ItemBattery is left untouched.
            if (battery != null && battery.batteryLife < 100f) battery.batteryLife = 100f;
        }
    }
}
