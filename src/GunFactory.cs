/*
 * Runs once after RunManager.Awake and builds the mod's weapons and explosives from the game's own
 * items. It scans every Item resource, keeps the first usable item of each base category as a
 * template and collects the game's guns, melee and cart-laser items into VanillaWeapons. For each
 * GunDefs entry it clones the template prefab and Item asset, scales price, fire behaviour and
 * bullet damage, replaces the visible model and colliders with an embedded mesh and texture, and
 * registers the result through REPOLib. The static lists and maps filled here (Items, DefOf,
 * PrefabOf, PoseOf) are read afterwards by Golden.BuildAll and InjectPool, so both run only after
 * every definition is processed.
 */
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace BriteTia;

// Skapar alla ObriDor-vapen och sprängämnen.
[HarmonyPatch(typeof(RunManager), "Awake")]
internal static class GunFactory
{
    // Egna hylltyper (A och B) samt en dold typ för föremål som aldrig ska synas i någon hylla.
    internal const SemiFunc.itemSecretShopType ShelfType = (SemiFunc.itemSecretShopType)42;
    internal const SemiFunc.itemSecretShopType ShelfType2 = (SemiFunc.itemSecretShopType)44;
    internal const SemiFunc.itemSecretShopType NeverShopType = (SemiFunc.itemSecretShopType)43;

    /// <summary>
    /// Shelf 1 maps to ShelfType2, and every other value, including 0, maps to ShelfType; negative
    /// shelves never reach this call because BuildGun checks them first.
    /// </summary>
    internal static SemiFunc.itemSecretShopType ShelfTypeOf(int shelf) =>
        shelf == 1 ? ShelfType2 : ShelfType;

    /// <summary>
    /// Holds only items that BuildGun returned, in GunDefs order; each one also gets a DefOf entry,
    /// which the lookup in Build's Golden.BuildAll call relies on.
    /// </summary>
    internal static readonly System.Collections.Generic.List<Item> Items = [];
    internal static readonly System.Collections.Generic.Dictionary<Item, GunDef> DefOf = [];
    // Spelets egna vapen.
    internal static readonly System.Collections.Generic.List<Item> VanillaWeapons = [];
    // Prefabben som hör till varje skapat item.
    internal static readonly System.Collections.Generic.Dictionary<Item, GameObject> PrefabOf = [];

    /// <summary>
    /// Filled by ApplyModel for each definition key; every value is in the local space of the
    /// prefab root.
    /// </summary>
    internal struct GunPose
    {
        public Vector3 Center;     // Centrum för basmodellens synliga delar.
        public Quaternion Frame;   // Vapnets rotation.
        public Vector3 Volume;     // ItemVolume-position i prefabbens koordinatsystem.
        public float HalfHeight;   // Modellens halva höjd efter skalningen.
    }

    // Per nyckel -> modellens pose i prefabben.
    internal static readonly System.Collections.Generic.Dictionary<string, GunPose> PoseOf = [];

    /// <summary>
    /// Harmony postfix on RunManager.Awake. The built flag is set before Build runs, so Build is
    /// attempted only once even if Awake runs again or Build throws.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Low)]
    private static void Postfix()
    {
        if (built) return;
        built = true;
        try
        {
            Build();
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("Kunde inte bygga vapnen: " + e);
        }
    }

    private static bool built;
    /// <summary>
    /// Inactive, DontDestroyOnLoad parent for every cloned prefab and bullet, so the clones are
    /// inactive in the hierarchy and survive scene loads.
    /// </summary>
    private static GameObject holder;

    private static void Build()
    {
        // Must exist before any BuildGun or MakeBullet call, because both parent their clones to
        // holder.transform.
        holder = new GameObject("BriteTia Prefabs");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);

        // Hitta de vanliga basföremålen (en per basklass) och logga deras data först.
        System.Collections.Generic.Dictionary<GunBase, Item> bases = [];
        // Loads every Item under Resources; items with a missing or invalid prefab are skipped
        // before either list is touched.
        foreach (var item in Resources.LoadAll<Item>(""))
        {
            if (item == null || item.prefab == null || !item.prefab.IsValid()) continue;
            var go = item.prefab.Prefab;
            if (go == null) continue;
            // An enabled item with ItemAttributes and a gun, melee or cart_laser type counts as a
            // game weapon; the Contains check stops duplicates.
            if (!item.disabled && go.GetComponent<ItemAttributes>() != null
                && !VanillaWeapons.Contains(item)
                && (item.itemType == SemiFunc.itemType.gun
                    || item.itemType == SemiFunc.itemType.melee
                    || item.itemType == SemiFunc.itemType.cart_laser))
                VanillaWeapons.Add(item);
            // Only a plain ItemGun of type gun qualifies (no tranq, laser or revolver component);
            // more than one bullet per shot makes it a Shotgun, so numberOfBullets 6 gives Shotgun
            // and 1 gives Handgun. Grenades and mines need both their specific and their generic
            // component.
            GunBase? category = null;
            var gun = go.GetComponent<ItemGun>();
            if (gun != null && go.GetComponent<ItemGunTranq>() == null
                && go.GetComponent<ItemGunLaser>() == null
                && go.GetComponent<ItemGunRevolver>() == null
                && item.itemType == SemiFunc.itemType.gun)
                category = gun.numberOfBullets > 1 ? GunBase.Shotgun : GunBase.Handgun;
            else if (go.GetComponent<ItemGrenadeExplosive>() != null
                && go.GetComponent<ItemGrenade>() != null) category = GunBase.GrenadeExplosive;
            else if (go.GetComponent<ItemGrenadeStun>() != null
                && go.GetComponent<ItemGrenade>() != null) category = GunBase.GrenadeStun;
            else if (go.GetComponent<ItemMineExplosive>() != null
                && go.GetComponent<ItemMine>() != null) category = GunBase.MineExplosive;
            // The first item found for a category becomes its base; later matches are ignored
            // without logging.
            if (category == null || bases.ContainsKey(category.Value)) continue;
            bases[category.Value] = item;
            Plugin.Log.LogInfo($"Basitem {category.Value}: {item.name}");
        }
        foreach (var entry in bases)
        {
            // Logging failures are caught per base so they cannot stop the build.
            try { LogVanilla(entry.Key.ToString(), entry.Value); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Vanilla-logg: " + e.Message); }
        }
        // Without a handgun base the method returns before any definition is processed, so Items
        // stays empty and InjectPool is not called.
        if (!bases.ContainsKey(GunBase.Handgun))
        {
            Plugin.Log.LogError("Hittade inget basvapen (handgun). Inga ObriDor-vapen läggs till.");
            return;
        }
        // A missing shotgun base falls back to the handgun item, so shotgun definitions still
        // build.
        if (!bases.ContainsKey(GunBase.Shotgun)) bases[GunBase.Shotgun] = bases[GunBase.Handgun];

        // Vapen enligt fördefinierade specifikationer (GunDefs.All).
        foreach (var def in GunDefs.All)
        {
            // The nuke setting is read only here, while Build runs.
            if (!Plugin.NukeEnabled.Value && def.Kind == Special.Nuke) continue;
            if (!bases.TryGetValue(def.Base, out var baseItem))
            {
                Plugin.Log.LogWarning($"Bas saknas för {def.Name} ({def.Base}).");
                continue;
            }
            // Each definition has its own try, so one failing weapon is logged and the rest are
            // still built.
            try
            {
                var item = BuildGun(def, baseItem);
                if (item != null)
                {
                    Items.Add(item);
                    DefOf[item] = def;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Vapnet {def.Name} misslyckades: {e}");
            }
        }
        Plugin.Log.LogInfo($"{Items.Count} ObriDor-vapen registrerade.");
        Plugin.Log.LogInfo($"Spelets vapen ({VanillaWeapons.Count}): {string.Join(", ", VanillaWeapons.Select(i => i.name))}");

        // Only gun definitions are passed, explosives are left out, and the game's weapons are
        // appended after them.
        Golden.BuildAll(holder, Items.Where(i => DefOf[i].IsGun).Concat(VanillaWeapons).ToList());
        InjectPool();
    }

    // Registrerar våra prefabbar i singleplayerPool under respektive resurssökväg.
    internal static void InjectPool()
    {
        // Without a RunManager instance nothing is registered.
        var rm = RunManager.instance;
        if (rm == null) return;
        foreach (var pair in PrefabOf)
        {
            var item = pair.Key;
            if (item.prefab == null || !item.prefab.IsValid() || pair.Value == null) continue;
            // Maps the item's resource path to our prefab, replacing any existing pool entry for
            // that path.
            rm.singleplayerPool[item.prefab.ResourcePath] = pair.Value;
        }
    }

    // Pris som text: "15-25K" eller "15K", med värdet ×4.
    internal static string PriceText(Item item)
    {
        // The value is multiplied by 4 and shown in thousands, rounded up: 3750 and 6250 give 15
        // and 25, so "15-25K"; 3800 gives 15.2, which rounds up to 16.
        int lo = Mathf.CeilToInt(item.value.valueMin * 4f / 1000f);
        int hi = Mathf.CeilToInt(item.value.valueMax * 4f / 1000f);
        return lo != hi ? lo + "-" + hi + "K" : lo + "K";
    }

    // Loggar vanilla-vapnens data: skott per laddning, kulor, nedkylning, skada och pris.
    private static void LogVanilla(string label, Item item)
    {
        // Build only passes items whose prefab was already checked as valid.
        var go = item.prefab.Prefab;
        var g = go.GetComponent<ItemGun>();
        var stats = "";
        if (g != null)
        {
            var battery = go.GetComponent<ItemBattery>();
            // In full-bar mode shots equal battery bars divided by bars per shot (6 bars at 2 per
            // shot gives 3.0, and 6 bars are assumed without an ItemBattery); otherwise 100
            // divided by the percent drained, so a drain of 12.5 gives 8.0. The Max calls guard
            // against division by zero.
            float shots = g.batteryDrainFullBar
                ? (float)(battery != null ? battery.batteryBars : 6) / Mathf.Max(1, g.batteryDrainFullBars)
                : 100f / Mathf.Max(0.01f, g.batteryDrain);
            // Damage is logged as -1 when the bullet has no HurtCollider.
            var hurt = g.bulletPrefab != null ? g.bulletPrefab.GetComponentInChildren<HurtCollider>(true) : null;
            stats = $", {shots:F1} skott/laddning, kulor/skott {g.numberOfBullets}, "
                + $"nedkylning {g.shootCooldown:F2}s, skada fiende {(hurt != null ? hurt.enemyDamage : -1)} "
                + $"spelare {(hurt != null ? hurt.playerDamage : -1)}";
        }
        Plugin.Log.LogInfo($"Vanilla {label}: {item.name} värde {item.value?.valueMin:F0}-{item.value?.valueMax:F0} "
            + $"({(item.value != null ? PriceText(item) : "?")}){stats}");
    }

    private static Item? BuildGun(GunDef def, Item baseItem)
    {
        // The clone is parented under the inactive holder.
        var go = Object.Instantiate(baseItem.prefab.Prefab, holder.transform);
        // Hyphens are dropped from the definition name, so "X-1" becomes "Item ObriDor X1".
        go.name = "Item ObriDor " + def.Name.Replace("-", "");

        // The Item asset is cloned too, so the base item's own data is left unchanged.
        var newItem = Object.Instantiate(baseItem);
        newItem.name = go.name;
        newItem.itemName = def.Name;
        newItem.itemNameLocalized = null;
        newItem.description = def.Description;
        newItem.status = Item.Status.Active;
        newItem.disabled = false;

        var value = ScriptableObject.CreateInstance<Value>();
        var baseValue = baseItem.value;
        // A positive PriceMul scales the base range; otherwise both ends are PriceK × 250, so
        // PriceK 20 gives 5000, which PriceText shows as "20K".
        if (def.PriceMul > 0f && baseValue != null && baseValue.valueMax > 0f)
        {
            value.valueMin = baseValue.valueMin * def.PriceMul;
            value.valueMax = baseValue.valueMax * def.PriceMul;
        }
        else
            value.valueMin = value.valueMax = def.PriceK * 250f;
        newItem.value = value;
        // Guns may be carried up to at least 10 at a time; shops stock at most one of each gun and
        // two of each explosive.
        if (def.IsGun) newItem.maxAmount = Mathf.Max(newItem.maxAmount, 10);
        newItem.maxAmountInShop = def.IsGun ? 1 : 2;

        // A negative shelf uses the hidden type and a shop limit of 0. With shelves switched off,
        // the type becomes 0 instead of a custom shelf.
        newItem.itemSecretShopType = def.Shelf < 0 ? NeverShopType
            : (Plugin.ShelfEnabled.Value ? ShelfTypeOf(def.Shelf) : 0);
        if (def.Shelf < 0) newItem.maxAmountInShop = 0;

        // The cloned ItemAttributes now points at the new Item, and its icon is cleared.
        var att = go.GetComponent<ItemAttributes>();
        att.item = newItem;
        att.icon = null;

        // Explosives return early here, skipping every gun setting below; ApplyModel gets no gun,
        // so the model is not turned toward a muzzle.
        if (!def.IsGun)
        {
            Explosives.Configure(go, def);
            ApplyModel(go, null, def);
            if (def.Kind == Special.Case) CaseBehaviour.SplitLid(go);
            REPOLib.Modules.Items.RegisterItem(att);
            PrefabOf[newItem] = go;
            Plugin.Log.LogInfo($"Sprängämne: {def.Name} ({PriceText(newItem)}, bas {baseItem.name}, prefab {go.name})");
            return newItem;
        }

        var gun = go.GetComponent<ItemGun>();
        // A burst needs time for all its shots plus 0.1 s: Burst 3 at interval 0.1 gives 0.4,
        // which replaces a Cooldown of 0.25.
        gun.shootCooldown = def.Burst > 1
            ? Mathf.Max(def.Cooldown, def.Burst * def.BurstInterval + 0.1f)
            : def.Cooldown;
        gun.gunRecoilForce *= def.Recoil;
        // Camera shake moves only halfway toward the recoil factor, so Recoil 2 doubles the recoil
        // force but gives ×1.5 shake.
        gun.cameraShakeMultiplier *= Mathf.Lerp(1f, def.Recoil, 0.5f);
        // A negative Spread or a Pellets value of 0 keeps the base gun's value.
        if (def.Spread >= 0f) gun.gunRandomSpread = def.Spread;
        if (def.Pellets > 0) gun.numberOfBullets = def.Pellets;
        // 100/Ammo per skott, utan behovet av en ny batterimodell.
        gun.batteryDrainFullBar = false;
        // Ammo 8 drains 12.5 percent per shot; Ammo 0 is treated as 1, so one shot empties the
        // battery.
        gun.batteryDrain = 100f / Mathf.Max(1, def.Ammo);
        // Keeps the base bullet prefab unless damage, force or stun differ.
        gun.bulletPrefab = MakeBullet(gun.bulletPrefab, def, go.name);
        if (!def.Flare) GunSounds.Apply(gun, def.Key);
        if (def.Auto) go.AddComponent<AutoFire>();
        if (def.Flare)
        {
            // This runs after the Pellets assignment, so a flare gun always ends with zero bullets
            // whatever its Pellets value.
            gun.numberOfBullets = 0;  // kulan är en flare, inte en kopia av bulletPrefab
            go.AddComponent<FlareLauncher>();
        }
        if (def.Burst > 1)
        {
            var burst = go.AddComponent<BurstFire>();
            burst.shots = def.Burst;
            burst.interval = def.BurstInterval;
        }

        // Runs after the fire settings and moves gun.gunMuzzle onto the new barrel.
        ApplyModel(go, gun, def);

        REPOLib.Modules.Items.RegisterItem(att);
        PrefabOf[newItem] = go;
        Plugin.Log.LogInfo($"Vapen: {def.Name} ({PriceText(newItem)}, {def.Ammo} skott, skada x{def.DamageMul}, bas {baseItem.name}, prefab {go.name})");
        return newItem;
    }

    /// <summary>
    /// Returns the original bullet unchanged when no multiplier or stun applies, so such guns share
    /// the base bullet; otherwise it works on a clone under holder.
    /// </summary>
    private static GameObject? MakeBullet(GameObject? original, GunDef def, string name)
    {
        if (original == null) return null;
        if (def.DamageMul == 1f && def.HitForceMul == 1f && def.StunTime < 0f) return original;
        var bullet = Object.Instantiate(original, holder.transform);
        bullet.name = name + " Bullet";
        foreach (var hc in bullet.GetComponentsInChildren<HurtCollider>(true))
        {
            // Damage is rounded to whole numbers: 10 × 1.3 gives 13.
            hc.enemyDamage = Mathf.RoundToInt(hc.enemyDamage * def.DamageMul);
            hc.playerDamage = Mathf.RoundToInt(hc.playerDamage * def.DamageMul);
            hc.enemyHitForce *= def.HitForceMul;
            hc.physHitForce *= def.HitForceMul;
            hc.playerTumbleForce *= def.HitForceMul;
            // A negative StunTime leaves the base stun settings as they are.
            if (def.StunTime >= 0f)
            {
                hc.enemyStun = true;
                hc.enemyStunTime = def.StunTime;
            }
        }
        return bullet;
    }

    // Döljer basmodellen, lägger in den egna modellen skalad till def.Length och
    // ersätter kollisionerna med en låda runt den nya modellen.
    private static void ApplyModel(GameObject go, ItemGun? gun, GunDef def)
    {
        var root = go.transform;
        var battery = go.GetComponent<ItemBattery>();
        var batteryRoot = battery != null ? battery.batteryTransform : null;

        Material baseMat = null;
        Bounds baseBounds = default;
        bool haveBounds = false;
        // Only renderers outside the battery display, the muzzle, mine triggers and ItemVolume,
        // and that are enabled and active up to the root, count toward the bounds (measured in
        // root space); each one counted is hidden afterwards.
        foreach (var renderer in go.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (batteryRoot != null && renderer.transform.IsChildOf(batteryRoot)) continue;
            if (gun != null && gun.gunMuzzle != null && renderer.transform.IsChildOf(gun.gunMuzzle)) continue;
            if (renderer.GetComponentInParent<ItemMineTrigger>(true) != null) continue;
            if (renderer.GetComponentInParent<ItemVolume>(true) != null) continue;
            if (!renderer.enabled || !ActiveUnder(renderer.transform, root)) continue;
            var mf = renderer.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) continue;
            var b = LocalBounds(root, renderer.transform, mf.sharedMesh.bounds);
            if (!haveBounds) { baseBounds = b; haveBounds = true; }
            else baseBounds.Encapsulate(b);
            var mat = renderer.sharedMaterial;
            // A material whose name does not start with "Default" replaces an earlier "Default"
            // one; otherwise the first material found is kept.
            if (mat != null && !mat.name.StartsWith("Default"))
            {
                if (baseMat == null || baseMat.name.StartsWith("Default")) baseMat = mat;
            }
            else if (baseMat == null) baseMat = mat;
            // Diagnostik: basrenderarnas material och storlek.
            if (def.Key == "luger" || def.Key == "shotgun")
                Plugin.Log.LogInfo($"  basrenderer '{renderer.name}' material "
                    + $"'{(mat != null ? mat.name : "-")}' shader "
                    + $"'{(mat != null ? mat.shader.name : "-")}' storlek={b.size:F2}");
            renderer.enabled = false;
        }
        // With no visible base renderer, a 0.2 m cube at the root origin is used as the base
        // bounds.
        if (!haveBounds)
            baseBounds = new Bounds(Vector3.zero, Vector3.one * 0.2f);
        var mesh = LoadMesh(def.Key, out float length);
        var hadGun = gun != null;

        // Guns scale by the mesh's z length, while other items scale by their longest axis.
        if (!hadGun)
        {
            float[] dims = [mesh.bounds.size.x, mesh.bounds.size.y, mesh.bounds.size.z];
            length = Mathf.Max(dims);
        }
        // Def.Length 0.5 and a mesh length of 2.0 give scale 0.25; the 0.001 floor stops division
        // by zero.
        float scale = def.Length / Mathf.Max(0.001f, length);

        var model = new GameObject("ObriDor Model");
        model.transform.SetParent(root, false);
        model.layer = go.layer;
        var muzzleDir = hadGun && gun.gunMuzzle != null
            ? root.InverseTransformDirection(gun.gunMuzzle.forward).normalized
            : Vector3.forward;
        // Up is world up made perpendicular to the muzzle; if the muzzle points almost straight up
        // or down, world right is used instead.
        var up = Vector3.ProjectOnPlane(Vector3.up, muzzleDir).normalized;
        if (up.sqrMagnitude < 0.01f)
            up = Vector3.ProjectOnPlane(Vector3.right, muzzleDir).normalized;
        // The model's +z faces away from the muzzle, so the mesh's lowest-z end points out of the
        // muzzle, which is the end MuzzlePoint looks for.
        model.transform.localRotation = hadGun ? Quaternion.LookRotation(-muzzleDir, up) : Quaternion.identity;
        model.transform.localScale = Vector3.one * scale;
        var rotatedCenter = model.transform.localRotation * (mesh.bounds.center * scale);
        // Shifts the model so that the rotated, scaled mesh centre lands on the centre of the
        // hidden base parts.
        model.transform.localPosition = baseBounds.center - rotatedCenter;

        var volume = go.GetComponentInChildren<ItemVolume>(true);
        // Frame faces along the muzzle rather than against it; HalfHeight uses the mesh's x extent
        // for guns and y otherwise, scaled, plus a 0.02 margin.
        PoseOf[def.Key] = new GunPose
        {
            Center = baseBounds.center,
            Frame = hadGun ? Quaternion.LookRotation(muzzleDir, up) : Quaternion.identity,
            Volume = volume != null ? root.InverseTransformPoint(volume.transform.position) : Vector3.zero,
            HalfHeight = (hadGun ? mesh.bounds.extents.x : mesh.bounds.extents.y) * scale + 0.02f,
        };

        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        model.AddComponent<MeshRenderer>().sharedMaterial = MakeMaterial(baseMat, def.Key);

        // Extra parts are children of the model, so they share its scale, rotation and position,
        // and their meshes are placed in the same coordinates as the main mesh.
        if (def.ExtraParts != null)
            foreach (var part in def.ExtraParts)
            {
                var extra = new GameObject("ObriDor Part " + part);
                extra.transform.SetParent(model.transform, false);
                extra.layer = model.layer;
                extra.AddComponent<MeshFilter>().sharedMesh = LoadMesh(part, out _);
                extra.AddComponent<MeshRenderer>().sharedMaterial = MakeMaterial(baseMat, part);
            }
        if (hadGun && gun.gunMuzzle != null)
        {
            // Mynningen flyttas till den nya modellens pipa.
            var muzzlePoint = MuzzlePoint(mesh);
            // The muzzle sits at the barrel tip, pushed 0.03 further along its own forward
            // direction.
            gun.gunMuzzle.position = model.transform.TransformPoint(muzzlePoint) + gun.gunMuzzle.forward * 0.03f;
        }

        // Tar bort basprefabbens kollisioner (utom triggers och ItemVolume) och ersätter dem
        // med en låda runt den nya modellen, med första greppkollisionens material, lager och tagg.
        PhysicsMaterial physMat = null;
        // These layer and tag defaults are used only if no collider carries a
        // PhysGrabObjectCollider.
        int layer = go.layer;
        string tag = "Phys Grab Object";
        // Every non-trigger collider outside ItemVolume is destroyed, grab component first; the
        // first grab collider found supplies the material and layer, and its tag too unless it is
        // Untagged.
        foreach (var col in go.GetComponentsInChildren<Collider>(true))
        {
            if (col.isTrigger || col.GetComponentInParent<ItemVolume>(true) != null) continue;
            if (physMat == null && col.GetComponent<PhysGrabObjectCollider>() != null)
            {
                physMat = col.sharedMaterial;
                layer = col.gameObject.layer;
                if (!col.gameObject.CompareTag("Untagged")) tag = col.gameObject.tag;
            }
            var grab = col.GetComponent<PhysGrabObjectCollider>();
            if (grab != null) Object.DestroyImmediate(grab);
            Object.DestroyImmediate(col);
        }
        // As a child of the model, the box inherits the model's scale and rotation, so its centre
        // and size are given in mesh units.
        var colGo = new GameObject("ObriDor Collider");
        colGo.transform.SetParent(model.transform, false);
        colGo.layer = layer;
        colGo.tag = tag;
        Plugin.Log.LogInfo("  kollision för " + def.Key + ": lager " + LayerMask.LayerToName(layer) + ", tagg " + tag);
        var box = colGo.AddComponent<BoxCollider>();
        box.center = mesh.bounds.center;
        // Guns shrink to 90 % across and 97 % along the barrel; other items shrink to 95 % on
        // every axis.
        box.size = hadGun ? Vector3.Scale(mesh.bounds.size, new(0.9f, 0.9f, 0.97f)) : mesh.bounds.size * 0.95f;
        box.sharedMaterial = physMat;
        colGo.AddComponent<PhysGrabObjectCollider>();
    }

    /// <summary>
    /// Keyed by model key, so a key used by several definitions or parts shares one Mesh instance.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, Mesh> meshCache = [];

    /// <summary>
    /// Walks up the parents to root, but does not check root itself; any inactive object on the way
    /// makes the renderer count as hidden.
    /// </summary>
    private static bool ActiveUnder(Transform t, Transform root)
    {
        for (var tr = t; tr != null && tr != root; tr = tr.parent)
            if (!tr.gameObject.activeSelf) return false;
        return true;
    }

    /// <summary>
    /// Transforms all eight corners of the mesh box into root space and encloses them, giving an
    /// axis-aligned box that still covers a rotated part.
    /// </summary>
    private static Bounds LocalBounds(Transform root, Transform t, Bounds b)
    {
        var m = root.worldToLocalMatrix * t.localToWorldMatrix;
        var res = new Bounds(m.MultiplyPoint3x4(b.center), Vector3.zero);
        for (int i = 0; i < 8; i++)
        {
            var c = b.center + Vector3.Scale(b.extents,
                new((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            res.Encapsulate(m.MultiplyPoint3x4(c));
        }
        return res;
    }

    // Mynningspunkten: medelvärdet av hörnen i det främsta 2 %-bandet längs z.
    private static Vector3 MuzzlePoint(Mesh mesh)
    {
        var v = mesh.vertices;
        float minZ = mesh.bounds.min.z, span = mesh.bounds.size.z;
        var sum = Vector3.zero;
        int n = 0;
        foreach (var p in v)
            if (p.z < minZ + span * 0.02f) { sum += p; n++; }
        return n > 0 ? sum / n : new(mesh.bounds.center.x, mesh.bounds.center.y, minZ);
    }

    // Filformat: magiskt tal, #vertexer, #index, sedan vertexer, normaler, UV och index.
    private static Mesh LoadMesh(string key, out float length)
    {
        // A cache hit skips reading; length is always the z size of the bounds.
        if (!meshCache.TryGetValue(key, out var mesh))
        {
            using var stream = typeof(GunFactory).Assembly.GetManifestResourceStream($"BriteTia.{key}.kmesh");
            using var reader = new System.IO.BinaryReader(stream);
            // A header that does not match throws InvalidDataException, which Build's
            // per-definition catch logs before moving on to the next weapon.
            if (reader.ReadInt32() != 0x4B4D5348) throw new System.IO.InvalidDataException("Fel kmesh-format: " + key);
            int vc = reader.ReadInt32(), ic = reader.ReadInt32();
            var v = new Vector3[vc];
            var n = new Vector3[vc];
            var uv = new Vector2[vc];
            var idx = new int[ic];
            // Data is read in this fixed order: all positions, then all normals, then all UVs,
            // each as vc entries, followed by ic triangle indices.
            for (int i = 0; i < vc; i++) v[i] = new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            for (int i = 0; i < vc; i++) n[i] = new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            for (int i = 0; i < vc; i++) uv[i] = new(reader.ReadSingle(), reader.ReadSingle());
            for (int i = 0; i < ic; i++) idx[i] = reader.ReadInt32();
            mesh = new Mesh { name = "ObriDor " + key };
            // Above 65000 vertices, 32-bit indices are used because 16-bit indices cannot address
            // them all.
            if (vc > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = v;
            mesh.normals = n;
            mesh.uv = uv;
            mesh.triangles = idx;
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            // Passing false keeps the mesh readable on the CPU, which MuzzlePoint needs for
            // mesh.vertices.
            mesh.UploadMeshData(false);
            meshCache[key] = mesh;
        }
        length = mesh.bounds.size.z;
        return mesh;
    }

    // Kopierar basmaterialet (eller Standard) och sätter den inbäddade texturen.
    private static Material MakeMaterial(Material baseMat, string key)
    {
        // Copies the base material so the original keeps its own texture, or starts from Standard
        // when there is no base material.
        var mat = baseMat != null ? new Material(baseMat) : new Material(Shader.Find("Standard"));
        mat.name = "ObriDor " + key;
        // The 2×2 size is replaced when LoadImage loads the embedded PNG.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
        using (var stream = typeof(GunFactory).Assembly.GetManifestResourceStream($"BriteTia.{key}.png"))
        using (var ms = new System.IO.MemoryStream())
        {
            stream.CopyTo(ms);
            tex.LoadImage(ms.ToArray());
        }
        tex.name = "ObriDor " + key;
        tex.wrapMode = TextureWrapMode.Repeat;
        // Builds mipmaps and then makes the texture unreadable, freeing its CPU copy.
        tex.Apply(true, true);
        // If the copied shader has neither main texture slot, a fresh Standard material is used,
        // and the settings below then apply to it.
        if (!mat.HasProperty("_MainTex") && !mat.HasProperty("_BaseMap"))
        {
            var fallback = Shader.Find("Standard");
            if (fallback != null) { mat = new Material(fallback) { name = "ObriDor " + key }; }
        }
        var props = mat.GetTexturePropertyNames();
        Plugin.Log.LogInfo($"  texturegenskaper ({mat.shader.name}): {string.Join(", ", props)}");
        // The texture goes into every known main-texture slot the shader has, and its colours are
        // set to white so the texture is not tinted.
        foreach (var prop in new[] { "_MainTex", "_BaseMap", "_BaseColorMap", "_Albedo" })
            if (mat.HasProperty(prop)) mat.SetTexture(prop, tex);
        foreach (var prop in new[] { "_Color", "_BaseColor" })
            if (mat.HasProperty(prop)) mat.SetColor(prop, Color.white);
        // Emission and normal mapping are switched off so nothing from the base material is drawn
        // over the new texture.
        if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
        mat.DisableKeyword("_EMISSION");
        if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", null);
        mat.DisableKeyword("_NORMALMAP");
        Plugin.Log.LogInfo($"Material för {key}: shader '{mat.shader.name}', bas '{(baseMat != null ? baseMat.name : "-")}'");
        return mat;
    }
}
