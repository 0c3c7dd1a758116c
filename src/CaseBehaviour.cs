using System;
using System.Collections;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace BriteTia
{
    /// <summary>
    /// Vapenlådan. När den slås på slumpar värden ett pris; locket fälls upp och rullbandet
    /// (<see cref="CaseWorldRoll"/>) visas ovanför lådan för alla. Efter rullningen skapas priset ovanför
    /// lådan och lådan försvinner.
    /// </summary>
    internal class CaseBehaviour : MonoBehaviour
    {
        private ItemToggle toggle;
        private PhotonView pv;
        private ItemAttributes attrs;
        private PhysGrabObject pgo;
        private Transform lid;
        private bool lastToggle;
        private bool opened;
        private Prize prize;
        private Prize rolled;     // värdens eget slumpade pris, det som skapas
        private bool finishing;

        // Lockets snitthöjd och gångjärn i modellens koordinater.
        private const float SplitY = 30f;
        private const float HingeZ = -24.7f;       // lockets gångjärn
        private const float LidOpenAngle = -105f;  // öppen vinkel, bakåt

        /// <summary>
        /// Delar modellen i lock (trianglar vars mittpunkt ligger över snitthöjden) och stomme, så att locket
        /// kan fällas upp och ge plats åt priset.
        /// </summary>
        internal static void SplitLid(GameObject go)
        {
            // Expects a child "ObriDor Model" with a mesh. Otherwise the crate stays in one piece
            // and the lid never moves.
            var root = go.transform.Find("ObriDor Model");
            var filter = root != null ? root.GetComponent<MeshFilter>() : null;
            if (filter == null || filter.sharedMesh == null) { Plugin.Log.LogWarning("Vapenlåda: modell saknas, locket delas inte."); return; }
            var src = filter.sharedMesh;
            var v = src.vertices; var n = src.normals; var uv = src.uv; var tri = src.triangles;

            Mesh Part(bool top, Vector3 shift)
            {
                var verts = new System.Collections.Generic.List<Vector3>();
                var norms = new System.Collections.Generic.List<Vector3>();
                var uvs = new System.Collections.Generic.List<Vector2>();
                var idx = new System.Collections.Generic.List<int>();
                // Varje triangel hör i sin helhet till den del där dess mittpunkt ligger; inget delas itu.
                for (int t = 0; t < tri.Length; t += 3)
                {
                    // The triangle's centroid height decides its part; a centroid exactly at
                    // SplitY goes to the body.
                    if (((v[tri[t]].y + v[tri[t + 1]].y + v[tri[t + 2]].y) / 3f > SplitY) != top) continue;
                    for (int k = 0; k < 3; k++)
                    {
                        int i = tri[t + k];
                        // Vertices are not shared between triangles, so vertexCount / 3 in the log
                        // is the triangle count.
                        idx.Add(verts.Count);
                        // Lid vertices are shifted so the hinge is their origin. The lid object is
                        // placed back at the same offset and rotates about the hinge.
                        verts.Add(v[i] - shift);
                        // Missing normals or UVs fall back to up and zero.
                        norms.Add(n.Length > i ? n[i] : Vector3.up);
                        uvs.Add(uv.Length > i ? uv[i] : Vector2.zero);
                    }
                }
                var m = new Mesh { name = src.name + (top ? " Lid" : " Body") };
                // Fler än 65000 vertexar kräver 32-bitars index.
                if (verts.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                m.SetVertices(verts); m.SetNormals(norms); m.SetUVs(0, uvs); m.SetTriangles(idx, 0);
                m.RecalculateBounds();
                return m;
            }
            var shiftV = new Vector3(0f, SplitY, HingeZ);
            var bodyMesh = Part(false, Vector3.zero);
            var lidMesh = Part(true, shiftV);
            filter.sharedMesh = bodyMesh;
            var lidGo = new GameObject("ObriDor Lid") { layer = root.gameObject.layer };
            lidGo.transform.SetParent(root, false);
            lidGo.transform.localPosition = shiftV;
            lidGo.AddComponent<MeshFilter>().sharedMesh = lidMesh;
            // Uses the same layer and materials as the model, so the lid renders like the body.
            lidGo.AddComponent<MeshRenderer>().sharedMaterials = root.GetComponent<MeshRenderer>().sharedMaterials;
            Plugin.Log.LogInfo($"Vapenlåda: lock {lidMesh.vertexCount / 3} trianglar, stomme {bodyMesh.vertexCount / 3}.");
        }

        private void Start()
        {
            toggle = GetComponent<ItemToggle>();
            pv = GetComponent<PhotonView>();
            attrs = GetComponent<ItemAttributes>();
            pgo = GetComponent<PhysGrabObject>();
            // Null when the split did not happen; the lid animation is then skipped.
            lid = transform.Find("ObriDor Model/ObriDor Lid");   // splittningens utbrutna topplocksmesh
            // Seeded with the starting state, so only a later change opens the crate.
            if (toggle != null) lastToggle = toggle.toggleState;
        }

        private float openedAt = -1f; // tidpunkt då locket öppnades, -1 innan dess

        private void Update()
        {
            // A change in either direction opens the crate once. Every client tracks it, but only
            // the host rolls.
            if (!opened && toggle != null && toggle.toggleState != lastToggle)
            {
                lastToggle = toggle.toggleState;
                if (SemiFunc.IsMasterClientOrSingleplayer()) HostOpen(toggle.playerTogglePhotonID);
            }
            // Locket fälls upp med en liten översväng.
            if (lid != null && openedAt >= 0f)
            {
                float t = Mathf.Clamp01((Time.time - openedAt) / 0.7f);
                // The curve gives 0 at t = 0, 1 at t = 1, and about 1.03 at t = 0.8. The lid
                // therefore swings past −105° to about −108° before settling.
                float overshoot = 1f + 2.2f * Mathf.Pow(t - 1f, 3f) + 1.2f * Mathf.Pow(t - 1f, 2f);
                lid.localRotation = Quaternion.Euler(LidOpenAngle * overshoot, 0f, 0f);
            }
        }

        private void HostOpen(int opener)
        {
            // Returns without setting opened, so a later toggle outside the shop can still open
            // the crate.
            if (SemiFunc.RunIsShop() || RunManager.instance.levelIsShop) return; // i butiken öppnas ingen låda
            var prize = StarterRoll.RandomPrize();
            // No prize leaves the crate closed.
            if (prize == null) return;
            opened = true;
            // Only the host holds rolled, so only it spawns the prize.
            rolled = prize;
            if (SemiFunc.IsMultiplayer())
                pv.RPC("ObriDorCaseOpenRPC", RpcTarget.All, prize.Item.name, prize.Tier, opener);
            else
                ObriDorCaseOpenRPC(prize.Item.name, prize.Tier, opener);
        }

        [PunRPC]
        private void ObriDorCaseOpenRPC(string itemName, int tier, int opener)
        {
            var item = StarterRoll.ItemOf(itemName);
            if (item == null) { Plugin.Log.LogWarning($"Vapenlåda: okänt föremål {itemName}"); return; }
            // Tier indexes TierColors, so an out-of-range value is rejected.
            if (tier < 0 || tier >= StarterRoll.TierColors.Length) { Plugin.Log.LogWarning($"Vapenlåda: okänd nivå {tier}"); return; }
            opened = true;
            openedAt = Time.time;
            prize = new Prize { Item = item, Tier = tier };
            // A positive opener is compared with the local avatar's view ID. Otherwise the local
            // grab decides who sees the overlay.
            bool mine = opener > 0
                ? opener == SemiFunc.PhotonViewIDPlayerAvatarLocal()
                : pgo != null && pgo.grabbedLocal;
            if (mine) CaseOverlay.Show(prize);
            // Rullbandet i luften ovanför lådan, sett av alla.
            new GameObject("ObriDor Case Roll").AddComponent<CaseWorldRoll>().Init(transform, prize);
            Plugin.Log.LogInfo($"Vapenlåda öppnad: {item.itemName} (nivå {tier + 1})");
            // finishing keeps a repeated RPC from spawning a second prize.
            if (SemiFunc.IsMasterClientOrSingleplayer() && rolled != null && !finishing)
            {
                finishing = true;
                StartCoroutine(HostFinish());
            }
        }

        private IEnumerator HostFinish()
        {
            // The wait is a 4.6 s roll plus a 1.1 s golden reveal plus 0.4 s: 5.0 s, or 6.1 s for
            // a golden prize. It must stay in step with CaseWorldRoll.
            yield return new WaitForSeconds(RollFrame.SpinSeconds + (rolled.Golden ? RollFrame.RevealSeconds : 0f) + 0.4f);
            var spawn = new PunManager.ItemSpawn
            {
                prefab = rolled.Item.prefab,
                position = transform.position + Vector3.up * 0.6f,
                rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f),
            };
            PunManager.instance.ItemSpawnApply(spawn);
            StatsManager.instance.ItemPurchase(rolled.Item.name);
            // The crate remains for 2.5 s after the prize appears.
            yield return new WaitForSeconds(2.5f);
            // The crate's own entry is removed before it is destroyed.
            if (attrs != null && !string.IsNullOrEmpty(attrs.instanceName))
                StatsManager.instance.ItemRemove(attrs.instanceName);
            // Lådan tas bort hos alla, via impact-detectorn om den finns.
            var detector = GetComponent<PhysGrabObjectImpactDetector>();
            if (detector != null) detector.DestroyObject(true, false);
            else if (pgo != null) pgo.DestroyPhysGrabObject();
        }
    }
}
