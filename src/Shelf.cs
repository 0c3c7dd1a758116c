/*
 * Builds placement slots for each weapon group on top of a shop shelf, and hooks this into the
 * shop's setup. Build clears the old state and runs BuildInner for every group that has items.
 * BuildInner picks shelves under "ITEM STANDS" objects, tries to clone one onto open floor, strips
 * the clone's scripts, fills the group's slot list through the shared Slots field, and adds a lit
 * sign. usedShelves carries across groups within one Build so later groups skip earlier picks. The
 * Harmony prefix runs Build before ShopManager.ShopInitialize, and the postfix then spawns
 * shuffled items onto those slots.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace BriteTia;

// Separate shelves: each group gets its own clone of a shop shelf, placed on
// free floor space away from the original shelf.
internal static class Shelf
{
    /// <summary>
    /// World-space pose where one shop item is spawned.
    /// </summary>
    internal struct Slot
    {
        public Vector3 Position;
        public Quaternion Rotation;
    }

    /// <summary>
    /// One slot list per group; the index is compared with GunFactory.DefOf[item].Shelf, so two
    /// groups, 0 and 1.
    /// </summary>
    internal static readonly List<Slot>[] Groups =
        { new List<Slot>(), new List<Slot>() };
    /// <summary>
    /// Points at the Groups entry being built; MakeTopSlots and TakeSlots write through it, so
    /// Build assigns it before each BuildInner call.
    /// </summary>
    private static List<Slot> Slots;
    /// <summary>
    /// Clones or fallback originals taken by an earlier group in the current Build, so a later
    /// group picks a different shelf.
    /// </summary>
    private static readonly List<Transform> usedShelves = new List<Transform>();

    // ---- build ----

    internal static void Build()
    {
        // Cleared first so a visit that returns early below leaves no slots from the previous
        // visit.
        foreach (List<Slot> g in Groups) g.Clear();
        usedShelves.Clear();
        if (!Plugin.ShelfEnabled.Value || GunFactory.Items.Count == 0) return;

        for (int group = 0; group < Groups.Length; group++)
        {
            // A group with no items keeps an empty slot list and touches no item's shop type.
            if (!GunFactory.Items.Any(i => GunFactory.DefOf[i].Shelf == group))
                continue;                       // this section has no weapons
            Slots = Groups[group];
            // A failure in one group logs, empties only that group's slots, and lets the next
            // group still build.
            try
            {
                BuildInner(group);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"ObriDor-hylla {group} kunde inte byggas: {e}");
                Slots.Clear();
            }
            // Pushes the new clone's transform into physics so the next group's raycasts and
            // CheckBox treat it as an obstacle.
            Physics.SyncTransforms();
            // Without slots the group's items get NONE, which no longer matches ShelfTypeOf in the
            // postfix filter, so none of them are spawned on slots.
            SemiFunc.itemSecretShopType type = Slots.Count > 0
                ? GunFactory.ShelfTypeOf(group)
                : SemiFunc.itemSecretShopType.NONE;
            foreach (Item item in GunFactory.Items)
            {
                if (GunFactory.DefOf[item].Shelf == group)
                    item.itemSecretShopType = type;
            }
        }
    }

    private static void BuildInner(int group)
    {
        // Only shelves literally named "shelf": other stand types must not get
        // weapons on them.
        bool debug = Plugin.DebugShelf.Value && group == 0;
        List<Transform> shelvesList = new List<Transform>();
        // The shop has its own item stands, which the generator knows where
        // to fill.
        foreach (Transform stands in UnityEngine.Object
                     .FindObjectsByType<Transform>(FindObjectsSortMode.None)
                     .Where(t => t.name.Equals("ITEM STANDS",
                         System.StringComparison.OrdinalIgnoreCase))
                     .ToList())
        {
            foreach (Transform child in stands)
            {
                // Lowercased once so the name checks below ignore case.
                string n = child.name.ToLowerInvariant();
                if (debug)
                    Plugin.Log.LogInfo($"  ställ '{child.name}' pos={child.position:F2} "
                        + $"rot={child.eulerAngles:F0} storlek={WorldBounds(child).size:F2}");
                if (!n.Contains("shelf")) continue;
                if (usedShelves.Contains(child)) continue;   // the group before's shelf, sign and all
                if (n.Contains("upgrade") || n.Contains("reroll")) continue;
                // Searches inactive children too, so a hidden UpgradeStand still excludes the
                // shelf.
                if (child.GetComponentInChildren<UpgradeStand>(true) != null) continue;
                Bounds b = LocalBounds(child);
                // Uses the larger horizontal extent in the shelf's own local space.
                if (Mathf.Max(b.size.x, b.size.z) < 1f) continue;   // skip i-marks etc
                shelvesList.Add(child);
            }
        }
        // Largest shelf first; ties are broken by x then z, so the same layout always gives the
        // same order.
        List<Transform> candidates = shelvesList
            .OrderByDescending(s => { Bounds b = LocalBounds(s);
                                      return Mathf.Max(b.size.x, b.size.z); })
            .ThenBy(s => s.position.x)
            .ThenBy(s => s.position.z)
            .ToList();
        if (Plugin.DebugShelf.Value) Plugin.Log.LogInfo($"{candidates.Count} hyllkandidater.");
        if (candidates.Count == 0)
        {
            Plugin.Log.LogWarning("Ingen hylla hittades i shoppen.");
            return;
        }

        // Group 1's items stand upright and group 0's lie flat; see the rotation in MakeTopSlots.
        bool upright = group == 1;
        foreach (Transform shelf in candidates)
        {
            // Only the first candidate that gets a clone is used; the method returns right after
            // it.
            if (!TryPlaceClone(shelf, out Transform clone)) continue;
            // The clone is still inactive here, so its scripts are removed before activation could
            // run Awake or OnEnable on them.
            StripLogic(clone);
            clone.gameObject.SetActive(true);
            MakeTopSlots(clone, upright);
            AddSign(clone);
            usedShelves.Add(clone);
            Plugin.Log.LogInfo($"ObriDor-hylla {group} klonad från '{shelf.name}' till {clone.position:F2} ({Slots.Count} platser).");
            return;
        }

        // No free floor space: an original shelf not used yet by another
        // group gets the slots and the sign instead.
        Transform fallback = candidates.FirstOrDefault(c => !usedShelves.Contains(c));
        // Every candidate is already taken by another group.
        if (fallback == null)
        {
            Plugin.Log.LogWarning($"Ingen hylla kvar för ObriDor-hylla {group}.");
            return;
        }
        // Fallback puts slots and sign on the original shelf itself; nothing is cloned.
        MakeTopSlots(fallback, upright);
        AddSign(fallback);
        usedShelves.Add(fallback);
        Plugin.Log.LogInfo($"Ingen ledig yta: hyllan '{fallback.name}' används för ObriDor-hylla {group} ({Slots.Count} platser).");
    }

    // Just weapon stands: several weapons in a row on top of the shelf.
    private static void MakeTopSlots(Transform shelf, bool upright)
    {
        // Cleared because the same list may already hold slots from an earlier call.
        Slots.Clear();
        Bounds l = LocalBounds(shelf);
        // The row runs along the longer local horizontal axis.
        bool alongX = l.size.x >= l.size.z;
        float len = alongX ? l.size.x : l.size.z;
        // One weapon per 0.5 m of length, at least 1, at most ShelfMaxItems. For example, a 2.3 m
        // shelf gives floor(4.6) = 4.
        int rows = Mathf.Clamp(Mathf.FloorToInt(len / 0.5f), 1, Plugin.ShelfMaxItems.Value);
        Vector3 lenDir = alongX ? Vector3.right : Vector3.forward;
        Vector3 depthDir = alongX ? Vector3.forward : Vector3.right;
        Vector3 worldLenDir = shelf.TransformDirection(lenDir).normalized;
        Vector3 worldDepthDir = shelf.TransformDirection(depthDir).normalized;
        for (int i = 0; i < rows; i++)
        {
            // Evenly spaced offsets around the centre: with rows = 4 they are -0.375, -0.125,
            // 0.125 and 0.375, scaled by 0.92 × len so the end items sit slightly in from the
            // ends.
            float along = (i + 0.5f) / rows - 0.5f;
            Vector3 local = l.center + lenDir * (along * len * 0.92f);
            // Items rest on the top of the local bounds, then 0.03 m higher in world up.
            local.y = l.max.y;
            Vector3 pos = shelf.TransformPoint(local) + Vector3.up * 0.03f;
            // Forward points across the shelf's depth. Upright keeps world up as up; flat uses the
            // length direction as up, so the item lies along the shelf.
            Slots.Add(new Slot {
                Position = pos,
                Rotation = upright
                    ? Quaternion.LookRotation(worldDepthDir, Vector3.up)
                    : Quaternion.LookRotation(worldDepthDir, worldLenDir)
            });
        }
    }

    /// <summary>
    /// Union-find over the volumes. Two are joined when they are under 1.1 m apart horizontally and
    /// less than SignWidth (1.6 m) apart vertically, so a chain of close neighbours becomes one
    /// cluster even if its ends are far apart.
    /// </summary>
    private static List<List<ItemVolume>> Cluster(List<ItemVolume> volumes)
    {
        int n = volumes.Count;
        int[] parent = Enumerable.Range(0, n).ToArray();
        // Find shortens paths by halving as it climbs to the root.
        int Find(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
        for (int a = 0; a < n; a++)
            for (int b = a + 1; b < n; b++)
            {
                Vector3 pa = volumes[a].transform.position, pb = volumes[b].transform.position;
                Vector3 d = pa - pb;
                // Same stand if adjacent horizontally and not far apart vertically.
                if (new Vector2(d.x, d.z).magnitude < 1.1f && Mathf.Abs(d.y) < SignWidth)
                    parent[Find(a)] = Find(b);
            }
        // Groups indices by root; each cluster keeps the volumes in their input order.
        return Enumerable.Range(0, n).GroupBy(Find)
            .Select(g => g.Select(i => volumes[i]).ToList()).ToList();
    }

    // The specific shelf whose area contains all of the stand's markers.
    private static Transform FindShelfObject(List<ItemVolume> vols,
                                             List<MeshRenderer> renderers)
    {
        // Picks the smallest-volume stand-part renderer, 0.3 to 3 m on its largest side, whose
        // bounds grown by 0.3 m hold at least 60 % of the markers, rounded up; 5 markers need
        // ceil(3.0) = 3.
        MeshRenderer best = null;
        float bestVolume = float.MaxValue;
        foreach (MeshRenderer r in renderers)
        {
            if (!IsStandPart(r.transform)) continue;
            Bounds b = r.bounds;
            float size = Mathf.Max(b.size.x, b.size.y, b.size.z);
            if (size > 3f || size < 0.3f) continue;   // cart-sized or tiny
            b.Expand(0.3f);
            if (vols.Count(v => b.Contains(v.transform.position)) < Mathf.CeilToInt(vols.Count * 0.6f))
                continue;
            float v = b.size.x * b.size.y * b.size.z;
            if (v < bestVolume) { bestVolume = v; best = r; }
        }
        if (best == null) return null;
        Transform t = best.transform;
        // The climb compares each parent with this starting size, not with the current t, so
        // growth cannot build up step by step.
        Vector3 size0 = WorldBounds(t).size;
        // Take parents that are still stand parts (e.g. the "LARGE WITH STORE
        // SHELF" mesh plus its "ITEM STAND" container) but no larger than that.
        while (t.parent != null && IsStandPart(t.parent))
        {
            // A parent is taken only if each axis is at most 1.35× the start plus 0.2 m, it holds
            // no ItemVolume, and no side exceeds 3 m; a 1.0 m wide start allows a parent up to
            // 1.55 m wide.
            Vector3 s = WorldBounds(t.parent).size;
            if (s.x > size0.x * 1.35f + 0.2f || s.y > size0.y * 1.35f + 0.2f
                || s.z > size0.z * 1.35f + 0.2f)
                break;
            if (t.parent.GetComponentInChildren<ItemVolume>(true) != null) break;
            if (Mathf.Max(s.x, s.y, s.z) > 3f) break;
            t = t.parent;
        }
        return t;
    }

    private static bool IsStandPart(Transform t)
    {
        // Walks up from t, and the first name that matches decides. On the same name, module/level
        // and wall/floor/ceiling reject before stand/shelf/rack/table accept, so "shelf floor" is
        // rejected.
        for (Transform cur = t; cur != null; cur = cur.parent)
        {
            string n = cur.name.ToLowerInvariant();
            if (n.StartsWith("module") || n == "level") return false;
            if (n.Contains("wall") || n.Contains("floor") || n.Contains("ceiling")) return false;
            if (n.Contains("stand") || n.Contains("shelf") || n.Contains("rack")
                || n.Contains("table"))
                return true;
        }
        return false;
    }

    // ---- clone placement ----

    // Finds an equally large, nearly empty spot on the shop floor and puts a
    // clone of the shelf there.
    private static bool TryPlaceClone(Transform shelf, out Transform clone)
    {
        clone = null;
        Bounds lb = LocalBounds(shelf);
        // With no meshes LocalBounds returns zero size, so such a shelf gets no clone.
        if (lb.size.sqrMagnitude < 0.01f) return false;
        // Players, grabbable objects, enemies, triggers and volumes are left out, so mostly level
        // geometry blocks placement.
        int mask = ~LayerMask.GetMask("Player", "PlayerOnlyCollision", "PhysGrabObject",
            "PhysGrabObjectCart", "PhysGrabObjectHinge", "Enemy", "Ignore Raycast",
            "RoomVolume", "Triggers", "CollisionCheck", "PlayerVisuals");
        // Half extents in world units; Abs handles negative scale. The axes stay local, and the
        // rotations below apply them.
        Vector3 e = Vector3.Scale(lb.extents, shelf.lossyScale);
        e = new Vector3(Mathf.Abs(e.x), Mathf.Abs(e.y), Mathf.Abs(e.z));
        Vector3 origCenter = shelf.TransformPoint(lb.center);
        // Floor height is measured downward only. The bounds' low points also
        // cover legs, vents and other parts hanging off the shelf, which made
        // the clone float or sink.
        float floorY = origCenter.y - e.y;
        // Takes the nearest hit below the centre that is not part of the shelf; if none lies
        // within e.y + 3 m, the bounds' bottom stays the floor.
        foreach (RaycastHit fh in Physics.RaycastAll(origCenter, Vector3.down,
                     e.y + 3f, mask, QueryTriggerInteraction.Ignore)
                     .OrderBy(h => h.distance))
        {
            if (fh.collider.transform.IsChildOf(shelf)) continue;
            floorY = fh.point.y;
            break;
        }
        // Offset from the shelf origin to the middle of its bounds.
        Vector3 localOffset = Quaternion.Inverse(shelf.rotation)
                              * (shelf.position - origCenter);
        // The side with the nearest wall behind the original shelf: the clone
        // must also have a wall on that side, at most 0.35 m further away.
        Vector3 wallDirLocal = Vector3.zero;
        // Gap from the shelf face to the wall on the chosen side, clamped at 0.
        float sideGap = 0f;
        // Checks the shelf's four local horizontal sides.
        foreach (Vector3 dir in new[] { Vector3.forward, Vector3.back,
                                        Vector3.left, Vector3.right })
        {
            Vector3 d = shelf.rotation * dir;
            // Half-extent of the shelf along d: e.z for forward and back, e.x for left and right.
            float half = Mathf.Abs(Vector3.Dot(d, shelf.rotation * Vector3.right)) * e.x
                         + Mathf.Abs(Vector3.Dot(d, shelf.rotation * Vector3.forward)) * e.z;
            foreach (RaycastHit h in Physics.RaycastAll(origCenter, d, half + 1.2f,
                         mask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (h.collider.transform.IsChildOf(shelf)) continue;
                float gap = h.distance - half;
                // Each side uses only its first non-shelf hit within 1.2 m of the face. A later
                // side replaces the choice only with a strictly smaller gap.
                if (wallDirLocal != Vector3.zero && gap >= sideGap)
                    break;
                wallDirLocal = dir;
                sideGap = Mathf.Max(0f, gap);
                break;
            }
        }
        // Climbs to the first ancestor named "module…", or to the scene root; its renderer bounds
        // bound the search area.
        Transform container = shelf;
        while (container.parent != null
               && !container.name.ToLowerInvariant().StartsWith("module"))
            container = container.parent;
        Bounds containerBounds = WorldBounds(container);
        // Intersects that area with a 24 × 24 m square centred on the original shelf at floor
        // height. A module spanning x −5 to 15 with the shelf at x = 0 gives −5 to 12, centre 3.5,
        // width 17.
        Bounds containerFloorOnly = new Bounds(new Vector3(origCenter.x, floorY, origCenter.z),
                                               new Vector3(24f, 1f, 24f));
        containerBounds = new Bounds(
            new Vector3((Mathf.Max(containerBounds.min.x, containerFloorOnly.min.x)
                         + Mathf.Min(containerBounds.max.x, containerFloorOnly.max.x)) / 2f,
                        floorY,
                        (Mathf.Max(containerBounds.min.z, containerFloorOnly.min.z)
                         + Mathf.Min(containerBounds.max.z, containerFloorOnly.max.z)) / 2f),
            new Vector3(Mathf.Min(containerBounds.max.x, containerFloorOnly.max.x)
                        - Mathf.Max(containerBounds.min.x, containerFloorOnly.min.x),
                        1f,
                        Mathf.Min(containerBounds.max.z, containerFloorOnly.max.z)
                        - Mathf.Max(containerBounds.min.z, containerFloorOnly.min.z)));
        List<Vector3> extractionPoints = Object.FindObjectsByType<ExtractionPoint>(
                FindObjectsSortMode.None)
            .Select(e => e.transform.position)
            .ToList();
        // A 0.5 m grid, inset 0.5 m from the edges of the area.
        List<Vector3> cells = new List<Vector3>();
        for (float x = containerBounds.min.x + 0.5f; x <= containerBounds.max.x - 0.5f; x += 0.5f)
            for (float z = containerBounds.min.z + 0.5f; z <= containerBounds.max.z - 0.5f; z += 0.5f)
                cells.Add(new Vector3(x, floorY, z));
        // Nearest cells to the original are tried first, with ties by x then z, so the clone lands
        // as close as possible and deterministically.
        cells = cells
            .OrderBy(p => new Vector2(p.x - origCenter.x, p.z - origCenter.z).sqrMagnitude)
            .ThenBy(p => p.x)
            .ThenBy(p => p.z)
            .ToList();
        float baseYaw = shelf.eulerAngles.y;
        int attempts = 0;
        foreach (Vector3 p in cells)
        {
            // Spots within 3 m horizontally of any extraction point are skipped.
            if (extractionPoints.Any(e => new Vector2(e.x - p.x, e.z - p.z).magnitude
                                          < 3f))
                continue;
            // The radius is twice the larger half-extent; e = (1, _, 0.4) excludes cells within 2
            // m.
            if (new Vector2(p.x - origCenter.x, p.z - origCenter.z).magnitude
                < Mathf.Max(e.x, e.z) * 2f)
                continue;   // the original shelf's own area
            // Tries the original yaw and its three 90° turns.
            for (int rot = 0; rot < 4; rot++)
            {
                attempts++;
                Quaternion atRot = Quaternion.Euler(0f, baseYaw + 90f * rot, 0f);
                // centre at half height above the floor
                Vector3 center = new Vector3(p.x, floorY + e.y, p.z);
                // The box is raised 0.06 m and shortened 0.05 m at half height, so its bottom sits
                // 0.11 m above the floor and touching the floor is not a hit. It is widened 0.15 m
                // each side for clearance.
                if (Physics.CheckBox(center + Vector3.up * 0.06f,
                                     new Vector3(e.x + 0.15f, e.y - 0.05f, e.z + 0.15f),
                                     atRot, mask, QueryTriggerInteraction.Ignore))
                    continue;
                bool floorOk = true;
                // Corner bits: c = 0 is (−x, −z), 1 is (+x, −z), 2 is (−x, +z), 3 is (+x, +z).
                // Each corner needs floor hit from 0.5 m above and within 0.15 m of floorY.
                for (int c = 0; c < 4 && floorOk; c++)
                {
                    Vector3 corner = center + atRot * new Vector3(
                        (c & 1) == 0 ? -e.x : e.x,
                        0f,
                        (c & 2) == 0 ? -e.z : e.z);
                    floorOk = Physics.Raycast(new Vector3(corner.x, floorY + 0.5f, corner.z),
                                              Vector3.down, out RaycastHit h, 1f, mask,
                                              QueryTriggerInteraction.Ignore)
                              && Mathf.Abs(h.point.y - floorY) < 0.15f;
                }
                if (!floorOk) continue;
                // The same local side must hit something within its half-extent plus the original
                // gap plus 0.35 m.
                if (wallDirLocal != Vector3.zero)
                {
                    // Check the gap the shelf actually has on that side at this
                    // location (plus 0.35 m).
                    Vector3 outWorld = atRot * wallDirLocal;
                    float half = Mathf.Abs(wallDirLocal.x) * e.x + Mathf.Abs(wallDirLocal.z) * e.z;
                    if (!Physics.Raycast(center, outWorld, half + sideGap + 0.35f,
                                         mask, QueryTriggerInteraction.Ignore))
                        continue;
                }
                Vector3 bodyY = Vector3.up * 0.2f;
                if (Physics.Linecast(origCenter + bodyY, center + bodyY, out RaycastHit path,
                                     mask, QueryTriggerInteraction.Ignore)
                    && !path.collider.transform.IsChildOf(shelf))
                    continue;     // wall between us and the new spot
                // Deactivating first makes the copy start inactive. The original's own active
                // state is restored right after.
                bool wasActive = shelf.gameObject.activeSelf;
                shelf.gameObject.SetActive(false);
                GameObject obj = Object.Instantiate(shelf.gameObject, shelf.parent);
                shelf.gameObject.SetActive(wasActive);
                // Rotating localOffset places the origin so the clone's bounds centre lands on
                // center.
                obj.transform.SetPositionAndRotation(center + atRot * localOffset, atRot);
                obj.transform.localScale = shelf.localScale;
                // Markers are removed from the clone only; the original keeps its ItemVolumes.
                foreach (ItemVolume v in obj.GetComponentsInChildren<ItemVolume>(true))
                    Object.DestroyImmediate(v);
                // The name contains "shelf", so in later groups' passes only usedShelves keeps
                // this clone out of the candidates.
                obj.name = "ObriDor Shelf";
                clone = obj.transform;
                if (Plugin.DebugShelf.Value)
                    Plugin.Log.LogInfo($"    plats hittad efter {attempts} försök, vägg bakom: {wallDirLocal}");
                return true;
            }
        }
        if (Plugin.DebugShelf.Value)
            Plugin.Log.LogInfo($"    ingen plats för '{shelf.name}' ({attempts} försök, yta {containerBounds.size:F1})");
        return false;
    }

    private static bool LineHitsSelf(Transform shelf, Vector3 a, Vector3 b, int mask)
    {
        // True when every hit on the segment from a to b belongs to the shelf, including when
        // there are no hits.
        RaycastHit[] hits = Physics.RaycastAll(a, (b - a).normalized,
            Vector3.Distance(a, b), mask, QueryTriggerInteraction.Ignore);
        foreach (RaycastHit h in hits)
            if (!h.collider.transform.IsChildOf(shelf))
                return false;
        return true;
    }

    // ---- taking positions over ----

    private static void TakeSlots(Transform original, Transform target,
                                  List<ItemVolume> vols, bool destroyVolumes)
    {
        foreach (ItemVolume v in vols)
        {
            // Each marker's pose relative to the original is carried over unchanged onto target.
            Vector3 localPos = original.InverseTransformPoint(v.transform.position);
            Quaternion localRot = Quaternion.Inverse(original.rotation) * v.transform.rotation;
            Slots.Add(new Slot {
                Position = target.TransformPoint(localPos),
                Rotation = target.rotation * localRot
            });
            // Destroyed only after its pose has been read.
            if (destroyVolumes) Object.DestroyImmediate(v);
        }
        // Top row first, then along x.
        Slots.Sort((a, b) => a.Position.y != b.Position.y
            ? b.Position.y.CompareTo(a.Position.y)
            : a.Position.x.CompareTo(b.Position.x));
    }

    // ---- clone cleanup ----

    // Removes the clone's scripts (they may use photonView/PhysGrabObject even
    // though they are disabled). Scripts that can't be removed in a pass are
    // retried in the next one.
    private static void StripLogic(Transform clone)
    {
        // At most four passes; it stops early after a pass that destroys nothing.
        for (int pass = 0; pass < 4; pass++)
        {
            bool removedAny = false;
            foreach (MonoBehaviour mb in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Components destroyed earlier compare equal to null through Unity's overloaded
                // equality.
                if (mb == null) continue;
                try { Object.DestroyImmediate(mb); removedAny = true; }
                catch { /* needed by another script; tried again */ }
            }
            if (!removedAny) break;
        }
    }

    // ---- shelf sign ----

    // Sprite for the shop sign (embedded shop_sign.png).
    private static Sprite signSprite;

    private static Sprite SignSprite()
    {
        // Cached in a static field, so the resource is decoded once per process.
        if (signSprite != null) return signSprite;
        using Stream s = typeof(Shelf).Assembly
            .GetManifestResourceStream("BriteTia.shop_sign.png");
        // Without the image the sign gets only its light.
        if (s == null)
        {
            Plugin.Log.LogWarning("shop_sign.png saknas i DLL:en.");
            return null;
        }
        MemoryStream ms = new MemoryStream();
        s.CopyTo(ms);
        // The 2 × 2 size is a placeholder; LoadImage resizes the texture to the image.
        Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true)
        {
            name = "ObriDor Shop Sign"
        };
        ImageConversion.LoadImage(tex, ms.ToArray(), false);
        tex.wrapMode = TextureWrapMode.Clamp;
        // Builds mipmaps and drops the CPU-side copy, making the texture no longer readable.
        tex.Apply(true, true);
        // Sign width independent of the image's pixel count.
        signSprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                                   new Vector2(0.5f, 0.5f), tex.width / SignWidth);
        // The pixels-per-unit of tex.width / SignWidth makes the sprite 1.6 m wide; an 800 px
        // image gets 500 px per metre.
        signSprite.name = "ObriDor Shop Sign";
        // keep the texture across scene loads
        Object.DontDestroyOnLoad(tex);
        return signSprite;
    }


    /// <summary>
    /// Turns the sign about the vertical axis only, each frame after movement.
    /// </summary>
    private class FaceCamera : MonoBehaviour
    {
        private void LateUpdate()
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 d = transform.position - cam.transform.position;
            // Zeroing y keeps the sign upright when the camera is higher or lower.
            d.y = 0f;
            // Skips the turn when the camera is almost straight above, so LookRotation never gets
            // a zero vector.
            if (d.sqrMagnitude > 0.001f)
                transform.rotation = Quaternion.LookRotation(d);
        }
    }

    // ---- Shelf sign ----

    private const float SignWidth = 1.6f;       // meters

    // A lit sign above the shelf, seen from all sides.
    private static void AddSign(Transform shelf)
    {
        // The sign root sits 0.25 m above the centre of the shelf's top.
        Bounds lb = LocalBounds(shelf);
        Vector3 pos = shelf.TransformPoint(new Vector3(lb.center.x, lb.max.y, lb.center.z))
                      + Vector3.up * 0.25f;
        GameObject root = new GameObject("ObriDor Sign");
        // Parented so the sign moves and is destroyed with the shelf.
        root.transform.SetParent(shelf, true);
        root.transform.position = pos;
        root.transform.rotation = shelf.rotation;

        Sprite sprite = SignSprite();
        if (sprite != null)
        {
            // Sprite renderer (not text mesh): renders reliably everywhere.
            GameObject imgGo = new GameObject("Image");
            imgGo.transform.SetParent(root.transform, false);
            // Lifted by 0.9 of the half height, so the image's lower edge sits just below the
            // root.
            imgGo.transform.localPosition = Vector3.up * (sprite.bounds.extents.y * 0.9f);
            SpriteRenderer sr = imgGo.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
        }

        // Swivel: faces the player regardless of viewing angle.
        root.AddComponent<FaceCamera>();

        GameObject lightGo = new GameObject("ObriDor Light");
        lightGo.transform.SetParent(root.transform, false);
        // FaceCamera points the root's forward from the camera to the sign, so −0.3 on local z
        // puts the light 0.3 m toward the viewer.
        lightGo.transform.localPosition = new Vector3(0f, 0.4f, -0.3f);
        Light light = lightGo.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(0.85f, 0.35f, 1f);
        light.range = 3.5f;
        light.intensity = SignWidth;
        light.shadows = LightShadows.None;
    }

    // ---- helpers ----

    private static Bounds WorldBounds(Transform t)
    {
        // Includes inactive renderers; with none, returns a zero-size box at the position.
        Renderer[] rs = t.GetComponentsInChildren<Renderer>(true);
        if (rs.Length == 0) return new Bounds(t.position, Vector3.zero);
        Bounds b = rs[0].bounds;
        foreach (Renderer r in rs) b.Encapsulate(r.bounds);
        return b;
    }

    private static Bounds LocalBounds(Transform t)
    {
        // Maps each mesh's 8 bounding-box corners into t's local space, so the result is aligned
        // with t's axes.
        bool any = false;
        Bounds total = default;
        foreach (MeshFilter mf in t.GetComponentsInChildren<MeshFilter>(true))
        {
            if (mf.sharedMesh == null) continue;
            // Mesh space to world to t's local space; child offsets, rotations and scales are
            // included.
            Matrix4x4 m = t.worldToLocalMatrix * mf.transform.localToWorldMatrix;
            Bounds lb = mf.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign of x, y and z, covering all 8 corners.
                Vector3 corner = lb.center + Vector3.Scale(lb.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1,
                                (i & 4) == 0 ? -1 : 1));
                Vector3 mp = m.MultiplyPoint3x4(corner);
                // The first corner seeds the box. With no meshes the default is returned: zero
                // centre and zero size.
                if (!any) { total = new Bounds(mp, Vector3.zero); any = true; }
                else total.Encapsulate(mp);
            }
        }
        return total;
    }

    // Full hierarchy path of a transform, from the scene root down.
    private static string Path(Transform t)
    {
        // Prepends each ancestor, giving "root/…/parent/name".
        string s = t.name;
        for (Transform p = t.parent; p != null; p = p.parent)
            s = p.name + "/" + s;
        return s;
    }

}

/// <summary>
/// Joins the shelves to the game's shop: the shelves are built before the shop places its own items,
/// then each group's items for this visit stand on its slots, and the start money is checked.
/// </summary>
[HarmonyPatch(typeof(ShopManager), "ShopInitialize")]
internal static class ShelfShopPatch
{
    /// <summary>
    /// Runs before the shop places its own items, so the slots and item shop types are ready first.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix()
    {
        // Only the master client or singleplayer builds.
        if (SemiFunc.IsMasterClientOrSingleplayer()) Shelf.Build();
    }

    [HarmonyPostfix]
    private static void Postfix()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        for (int group = 0; group < Shelf.Groups.Length; group++)
        {
            // Each item as often as the shop may hold it, shuffled: the first ones get the slots.
            List<Item> picks = GunFactory.Items
                .Where(i => GunFactory.DefOf[i].Shelf == group && i.itemSecretShopType == GunFactory.ShelfTypeOf(group))
                .SelectMany(i => Enumerable.Repeat(i, i.maxAmountInShop))
                .OrderBy(_ => Random.value).ToList();
            List<Shelf.Slot> slots = Shelf.Groups[group];
            // Spawns min(slots, picks) items. With 4 slots and items allowed 2 and 1 times, there
            // are 3 picks, so one slot stays empty.
            for (int i = 0; i < slots.Count && i < picks.Count; i++)
                PunManager.instance.ItemSpawnApply(new PunManager.ItemSpawn
                {
                    prefab = picks[i].prefab, position = slots[i].Position, rotation = slots[i].Rotation
                });
        }
        // Called once after every group's items have been spawned.
        RunStart.OnShopInitialize();
    }
}
