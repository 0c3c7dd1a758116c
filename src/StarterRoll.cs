using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace BriteTia
{
    /// <summary>
    /// Ett slumpat pris: föremålet och dess nivå (index i <see cref="StarterRoll.TierColors"/>).
    /// </summary>
    internal class Prize
    {
        public Item Item;
        public int Tier;
        // The case's RPC sends only name and tier, so Golden follows from the item itself.
        public bool Golden => BriteTia.Golden.VariantOf.ContainsValue(Item);
    }

    /// <summary>
    /// Startvapnet som varje spelare slumpar i lobbyn, och vapenlådans pris: kandidaterna, deras nivåer och
    /// nivåernas vikter.
    /// </summary>
    internal static class StarterRoll
    {
        // Five plain tiers, cheapest first, then the golden tier.
        internal static readonly Color[] TierColors =
        {
            new Color(0.75f, 0.75f, 0.75f),   // vanlig
            new Color(0.35f, 0.8f, 0.35f),    // ovanlig
            new Color(0.3f, 0.55f, 1f),       // sällsynt
            new Color(0.7f, 0.35f, 1f),       // episk
            new Color(1f, 0.4f, 0.25f),       // legendarisk
            Golden.Gold,                      // guld
        };

        // Chance of each tier, one per colour; each rarer than the one before, golden the rarest.
        internal static readonly float[] Weights = { 0.45f, 0.27f, 0.15f, 0.08f, 0.04f, 0.01f };

        internal static Prize LocalRoll { get; private set; }

        // Våra vapen, spelets vapen och de gyllene kopiorna.
        internal static IEnumerable<Item> AllItems =>
            GunFactory.Items.Where(i => GunFactory.DefOf[i].IsGun)
                .Concat(GunFactory.VanillaWeapons)
                .Concat(Golden.VariantOf.Values);

        internal static bool Available => AllItems.Any();

        internal static Item ItemOf(string name) => AllItems.FirstOrDefault(i => i.name == name);

        internal static Prize RandomPrize() => Pick(Random.value, Random.value);

        /// <summary>
        /// u picks the tier by <see cref="Weights"/>, v the candidate within it. An empty tier gives the next
        /// lower one that has candidates; null when there is nothing at all.
        /// </summary>
        internal static Prize Pick(float u, float v)
        {
            var byTier = Tiers();
            int tier = 0;
            float acc = Weights[0];
            while (tier < Weights.Length - 1 && u >= acc) acc += Weights[++tier];
            while (tier >= 0 && byTier[tier].Count == 0) tier--;
            if (tier < 0) return null;
            var list = byTier[tier];
            return new Prize { Item = list[Mathf.Clamp((int)(v * list.Count), 0, list.Count - 1)], Tier = tier };
        }

        private static List<Item>[] Tiers()
        {
            var tiers = new List<Item>[TierColors.Length];
            for (int t = 0; t < tiers.Length; t++) tiers[t] = new List<Item>();
            int plainTiers = tiers.Length - 1;
            // Price rank among the plain candidates, split evenly over the plain tiers (the sort is stable).
            var plain = AllItems.Where(i => !Golden.VariantOf.ContainsValue(i))
                .OrderBy(i => i.value != null ? i.value.valueMax : 0f).ToList();
            for (int r = 0; r < plain.Count; r++) tiers[r * plainTiers / plain.Count].Add(plain[r]);
            tiers[plainTiers].AddRange(Golden.VariantOf.Values);
            return tiers;
        }

        // The Photon player property that makes a client's roll known to the host.
        private const string RollKey = "obridor.roll";
        // The rolls the host keeps for this run, handed on at the truck on the run's first level.
        internal static readonly List<Item> RunRolls = new List<Item>();

        internal static void SetLocalRoll(Prize prize)
        {
            LocalRoll = prize;
            if (SemiFunc.IsMultiplayer())
                PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [RollKey] = prize?.Item.name });
            if (prize != null) Plugin.Log.LogInfo($"Startvapen slumpat: {prize.Item.itemName} (nivå {prize.Tier + 1})");
        }

        // Anropas av värden när en ny run startar: lobbyns slag gäller den runen och behålls.
        internal static void OnNewRun()
        {
            RunRolls.Clear();
            if (SemiFunc.IsMultiplayer())
                RunRolls.AddRange(PhotonNetwork.PlayerList.Select(p => ItemOf(p.CustomProperties[RollKey] as string)).Where(i => i != null));
            else if (LocalRoll != null) RunRolls.Add(LocalRoll.Item);
            Plugin.Log.LogInfo($"Ny run: {RunRolls.Count} startvapen behålls.");
        }

        // Inbäddad PNG som textur; null när filen saknas eller inte kan läsas.
        internal static Texture2D LoadTexture(string file)
        {
            using var stream = typeof(StarterRoll).Assembly.GetManifestResourceStream("BriteTia." + file);
            if (stream == null) { Plugin.Log.LogWarning("Textur saknas: " + file); return null; }
            using var ms = new System.IO.MemoryStream();
            stream.CopyTo(ms);
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "ObriDor " + file, wrapMode = TextureWrapMode.Clamp };
            if (!ImageConversion.LoadImage(tex, ms.ToArray())) { Plugin.Log.LogWarning("Textur kunde inte läsas: " + file); return null; }
            // Callers keep it in a static field, so it has to survive scene loads.
            Object.DontDestroyOnLoad(tex);
            return tex;
        }
    }

    /// <summary>
    /// The host lays each player's starter weapon at the truck on the run's first level, once.
    /// </summary>
    [HarmonyPatch(typeof(ItemManager), nameof(ItemManager.ItemsInitialize))]
    internal static class StarterDeliveryPatch
    {
        [HarmonyPostfix]
        private static void Postfix(List<PunManager.ItemSpawn> _spawns)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel() || RunManager.instance.levelsCompleted != 0) return;
            var truck = TruckSafetySpawnPoint.instance != null ? TruckSafetySpawnPoint.instance.transform.position : Vector3.zero;
            for (int i = 0; i < StarterRoll.RunRolls.Count; i++)
            {
                _spawns.Add(new PunManager.ItemSpawn
                {
                    prefab = StarterRoll.RunRolls[i].prefab,
                    position = truck + new Vector3(i * 0.6f, 0.4f, 0f),
                    rotation = Quaternion.identity
                });
                Plugin.Log.LogInfo($"Startvapen i lastbilen: {StarterRoll.RunRolls[i].itemName}");
            }
            StarterRoll.RunRolls.Clear();
        }
    }
}
