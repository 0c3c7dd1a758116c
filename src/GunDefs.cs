/*
 * Defines every weapon the mod offers as a GunDef record in one static list. Each record names a
 * base game item type and an optional special behavior, and sets price, length, handgun tuning or
 * explosive tuning. Fields not set in an entry keep their declared defaults. Several of those
 * defaults are -1, which marks that the value was not given.
 */
using System.Collections.Generic;

namespace BriteTia
{
    // Spelets basföremål som ett vapen byggs på (ett per typ).
    internal enum GunBase { Handgun, Shotgun, GrenadeExplosive, GrenadeStun, MineExplosive }

    // Särskilt beteende utöver basen; None för vanliga vapen och sprängämnen.
    internal enum Special { None, PipeBomb, Flash, Smoke, Molotov, C4, AntiTank, Case, Nuke }

    /// <summary>
    /// Only the fields relevant to an entry's Base are set. Gun entries leave the explosive block
    /// at its defaults, and explosives leave the handgun block at its defaults.
    /// </summary>
    internal class GunDef
    {
        public string Key, Name, Description;
        public GunBase Base; public Special Kind;
        /// <summary>
        /// Guns leave this at 0. Grenades and mines use 1, the case sets 0 explicitly and the nuke
        /// uses -1.
        /// </summary>
        public int Shelf;
        /// <summary>
        /// The case and the nuke leave PriceMul at its default of 0, and the nuke's PriceK is 0.
        /// </summary>
        public int PriceK; public float PriceMul;
        public float Length;
        // Handgun
        public int Ammo; public bool Auto; public bool Flare; public float Cooldown = 0.6f;
        public float DamageMul = 1f;
        /// <summary>
        /// -1 marks Spread and Pellets as unset, which is not the same as 0: the sniper sets Spread
        /// = 0. No entry sets Pellets, StunTime, HitForceMul other than the sniper's 2, or Burst,
        /// so those otherwise keep their defaults.
        /// </summary>
        public float Spread = -1f; public int Pellets = -1; public float Recoil = 1f;
        public float HitForceMul = 1f; public float StunTime = -1f;
        /// <summary>
        /// Only the Molotov lists an extra part, "molotov_fabric".
        /// </summary>
        public string[] ExtraParts;
        public int Burst = 1; public float BurstInterval = 0.09f;
        // Explosiv
        public float TickTime = -1f;   // -1 = default
        /// <summary>
        /// The Frag Grenade uses these defaults unchanged. Larger explosives raise all four values:
        /// the Anti-Tank Mine has size 2.2, 150 player damage, 600 enemy damage and force 8.
        /// </summary>
        public float ExSize = 1.2f; public int ExPlayerDamage = 75; public int ExEnemyDamage = 160; public float ExForce = 4f;
        /// <summary>
        /// Automatic rifles and the sniper also count as guns, because they are built on the
        /// Handgun base with Auto, Spread and DamageMul tuned.
        /// </summary>
        public bool IsGun => Base == GunBase.Handgun || Base == GunBase.Shotgun;
    }

    internal static class GunDefs
    {
        /// <summary>
        /// Entries are grouped as guns, then grenades and mines, then loot and specials. The case
        /// and the nuke are built on GrenadeExplosive and get their behavior only from their
        /// Special kind.
        /// </summary>
        internal static readonly List<GunDef> All = new List<GunDef>
        {
            // ---------------- handgun ----------------
            new GunDef { Key = "luger", Name = "Luger", Description = "Old, reliable, loud.", Base = GunBase.Handgun, PriceK = 3, PriceMul = 1f, Length = 0.27f, Ammo = 8, Cooldown = 0.45f },
            new GunDef { Key = "makarov", Name = "Makarov", Description = "Fast trigger, small bullets.", Base = GunBase.Handgun, PriceK = 4, PriceMul = 1f, Length = 0.25f, Ammo = 10, Cooldown = 0.30f, DamageMul = 0.8f },
            new GunDef { Key = "flaregun", Name = "Flare Gun", Description = "Shoots a burning flare. Lights the room, lures monsters, burns what it hits.", Base = GunBase.Handgun, PriceK = 2, PriceMul = 0.8f, Length = 0.30f, Ammo = 3, Cooldown = 1.2f, Recoil = 2f, Flare = true },
            new GunDef { Key = "greasegun", Name = "Grease Gun", Description = "Full auto. Slow and steady.", Base = GunBase.Handgun, PriceK = 7, PriceMul = 1.6f, Length = 0.60f, Ammo = 30, Auto = true, Cooldown = 0.13f, DamageMul = 0.4f, Spread = 5f },
            new GunDef { Key = "suomi", Name = "Suomi KP", Description = "Full auto drum gun. Hold on tight.", Base = GunBase.Handgun, PriceK = 8, PriceMul = 1.9f, Length = 0.80f, Ammo = 50, Auto = true, Cooldown = 0.075f, DamageMul = 0.3f, Spread = 6f },
            new GunDef { Key = "ak47", Name = "AK-47", Description = "Full auto. Hits hard, kicks harder.", Base = GunBase.Handgun, PriceK = 12, PriceMul = 2.2f, Length = 0.85f, Ammo = 30, Auto = true, Cooldown = 0.10f, DamageMul = 0.5f, Spread = 4f, Recoil = 1.3f },
            new GunDef { Key = "m4a1", Name = "M4A1", Description = "Full auto, very accurate.", Base = GunBase.Handgun, PriceK = 13, PriceMul = 2.3f, Length = 0.85f, Ammo = 30, Auto = true, Cooldown = 0.085f, DamageMul = 0.45f, Spread = 2f, Recoil = 1.1f },
            new GunDef { Key = "shotgun", Name = "Pump Shotgun", Description = "Close range. Very close range.", Base = GunBase.Shotgun, PriceK = 9, PriceMul = 1.15f, Length = 1f, Ammo = 6, Cooldown = 1f, DamageMul = 1.1f },
            new GunDef { Key = "sniper", Name = "Sniper Rifle", Description = "One shot. Make it count.", Base = GunBase.Handgun, PriceK = 15, PriceMul = 2.6f, Length = 1.1f, Ammo = 4, Cooldown = 1.8f, DamageMul = 4f, Spread = 0f, Recoil = 3f, HitForceMul = 2f },

            // ---------------- grenader & mines ----------------
            new GunDef { Key = "frag", Name = "Frag Grenade", Description = "Pull, throw, duck.", Base = GunBase.GrenadeExplosive, Shelf = 1, PriceK = 3, PriceMul = 1f, Length = 0.12f, TickTime = 3f },
            new GunDef { Key = "m24", Name = "M24 Stick Grenade", Description = "Long fuse, big boom.", Base = GunBase.GrenadeExplosive, Shelf = 1, PriceK = 5, PriceMul = 1.3f, Length = 0.36f, TickTime = 5f, ExSize = 1.6f, ExPlayerDamage = 90, ExEnemyDamage = 230, ExForce = 5f },
            new GunDef { Key = "pipebomb", Name = "Pipe Bomb", Description = "Beeps faster and faster. Then it doesn't.", Base = GunBase.GrenadeExplosive, Shelf = 1, PriceK = 6, PriceMul = 1.5f, Length = 0.30f, TickTime = 4f, Kind = Special.PipeBomb, ExSize = 1.8f, ExPlayerDamage = 100, ExEnemyDamage = 260, ExForce = 6f },
            new GunDef { Key = "flashbang", Name = "Flashbang", Description = "Stuns monsters. Blinds everyone who looks at it.", Base = GunBase.GrenadeStun, Shelf = 1, PriceK = 3, PriceMul = 1f, Length = 0.14f, TickTime = 2f, Kind = Special.Flash },
            new GunDef { Key = "smoke", Name = "Smoke Grenade", Description = "Monsters cannot see through the smoke.", Base = GunBase.GrenadeExplosive, Shelf = 1, PriceK = 2, PriceMul = 0.7f, Length = 0.16f, TickTime = 2f, Kind = Special.Smoke },
            new GunDef { Key = "molotov_bottle", Name = "Molotov", Description = "Light it, throw it. Breaks on impact and sets the floor on fire.", Base = GunBase.GrenadeExplosive, Shelf = 1, PriceK = 4, PriceMul = 1.1f, Length = 0.28f, TickTime = 8f, Kind = Special.Molotov, ExtraParts = new[] { "molotov_fabric" } },
            new GunDef { Key = "c4", Name = "C4", Description = "Arm it, stick it, walk away. Press E with empty hands to detonate.", Base = GunBase.GrenadeExplosive, Shelf = 1, PriceK = 8, PriceMul = 2f, Length = 0.28f, Kind = Special.C4, ExSize = 2f, ExPlayerDamage = 120, ExEnemyDamage = 350, ExForce = 7f },
            new GunDef { Key = "claymore", Name = "Claymore", Description = "A mine with a bigger bang.", Base = GunBase.MineExplosive, Shelf = 1, PriceK = 6, PriceMul = 1.2f, Length = 0.25f, ExSize = 1.5f, ExPlayerDamage = 90, ExEnemyDamage = 270, ExForce = 5f },
            new GunDef { Key = "atmine", Name = "Anti-Tank Mine", Description = "Ignores players and small monsters. Big monsters, not so much.", Base = GunBase.MineExplosive, Shelf = 1, PriceK = 7, PriceMul = 1.5f, Length = 0.35f, Kind = Special.AntiTank, ExSize = 2.2f, ExPlayerDamage = 150, ExEnemyDamage = 600, ExForce = 8f },

            // ---------------- loot & specials ----------------
            new GunDef { Key = "chest", Name = "ObriDor Case", Description = "Open it. Get a weapon. Maybe a golden one.", Base = GunBase.GrenadeExplosive, Shelf = 0, PriceK = 15, Length = 0.45f, Kind = Special.Case },
            new GunDef { Key = "nuke", Name = "Nuclear Bomb", Description = "Do not press the button.", Base = GunBase.GrenadeExplosive, Shelf = -1, PriceK = 0, Length = 1.6f, Kind = Special.Nuke },
        };
    }
}
