/*
 * Registers gun definitions by key and attaches a tag plus behaviour components to item objects,
 * then uses Harmony patches to reroute the game's grenade, stun, mine and trigger logic for tagged
 * items. Configure must run on an object before the patches can act on it. Each patch resolves the
 * definition through DefOf and lets the game's own method run when it finds none. The Case kind
 * strips the grenade components; other kinds keep ItemGrenade with adjusted timing. Detonation is
 * dispatched by kind to a smoke cloud, a fire zone, the nuke, or a generic blast sized from the
 * definition.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace BriteTia;

internal class ExplosiveTag : MonoBehaviour
{
    public string key;

    /// <summary>
    /// The lookup happens on every access, so a later Configure with the same key changes what
    /// existing tags resolve to; an unregistered key yields null.
    /// </summary>
    internal GunDef Def => Explosives.DefByKey.TryGetValue(key, out var d) ? d : null;
}

internal static class Explosives
{
    /// <summary>
    /// Shared by all tagged objects; assigning by key means the last Configure for a key wins.
    /// </summary>
    internal static readonly Dictionary<string, GunDef> DefByKey = new Dictionary<string, GunDef>();

    internal static void Configure(GameObject go, GunDef def)
    {
        DefByKey[def.Key] = def;
        go.AddComponent<ExplosiveTag>().key = def.Key;
        // The explosive and grenade components are removed immediately rather than at end of
        // frame, so no grenade timer or patched explosion is left on a case object.
        if (def.Kind == Special.Case)
        {
            var boom = go.GetComponent<ItemGrenadeExplosive>();
            if (boom != null) Object.DestroyImmediate(boom);
            var grenade = go.GetComponent<ItemGrenade>();
            if (grenade != null) Object.DestroyImmediate(grenade);
            go.AddComponent<CaseBehaviour>();
            var rb = go.GetComponent<Rigidbody>();
            // Mass is raised to at least 1.5 and heavier bodies keep theirs: 0.8 becomes 1.5, 3
            // stays 3.
            if (rb != null) rb.mass = Mathf.Max(rb.mass, 1.5f);
            return;
        }
        var ig = go.GetComponent<ItemGrenade>();
        if (ig != null)
        {
            if (def.TickTime > 0f) ig.tickTime = def.TickTime;
            // This runs after the TickTime line, so a nuke ignores its definition's tick time; the
            // config countdown is floored at 5 seconds, so a value of 3 gives 5.
            if (def.Kind == Special.Nuke) ig.tickTime = Mathf.Max(5f, Plugin.NukeCountdown.Value);
            // Blinking is only added when an ItemGrenade exists, because GrenadeBlink reads that
            // component's state.
            go.AddComponent<GrenadeBlink>();
        }
        switch (def.Kind)
        {
            case Special.Molotov: go.AddComponent<MolotovImpact>(); break;
            case Special.PipeBomb: go.AddComponent<PipeBombBeep>(); break;
            case Special.C4: go.AddComponent<C4Behaviour>(); break;
            case Special.Nuke:
                go.AddComponent<NukeBehaviour>();
                var rb = go.GetComponent<Rigidbody>();
                if (rb != null) rb.mass = Mathf.Max(rb.mass, 4f);
                break;
        }
    }

    /// <summary>
    /// A null component or a missing tag both give null, which every patch treats as an item to
    /// leave to the game.
    /// </summary>
    internal static GunDef DefOf(Component c)
    {
        var tag = c != null ? c.GetComponent<ExplosiveTag>() : null;
        return tag != null ? tag.Def : null;
    }

    /// <summary>
    /// Without a ParticleScriptExplosion nothing happens. Damage attribution is overridden only
    /// when an activator is known; size and damage values all come from the definition.
    /// </summary>
    internal static void Blast(Component source, GunDef def, PlayerAvatar activator)
    {
        var boom = source.GetComponent<ParticleScriptExplosion>();
        if (boom == null)
            return;
        if (activator != null)
            boom.playerCausingHurtOverride = activator;
        boom.playerHitFullRuckusOverride = true;
        boom.Spawn(source.transform.position, def.ExSize, def.ExPlayerDamage, def.ExEnemyDamage, def.ExForce);
    }
}

[HarmonyPatch(typeof(ItemGrenadeExplosive), "Explosion")]
internal static class GrenadeExplosionPatch
{
    /// <summary>
    /// Returning false skips the game's Explosion for tagged items; untagged grenades explode
    /// normally.
    /// </summary>
    [HarmonyPrefix]
    static bool Prefix(ItemGrenadeExplosive __instance)
    {
        var def = Explosives.DefOf(__instance);
        if (def == null)
            return true;
        var grenade = __instance.GetComponent<ItemGrenade>();
        var activator = grenade != null ? grenade.activatorPlayerAvatar : null;
        var pos = __instance.transform.position;
        switch (def.Kind)
        {
            case Special.Smoke:
                SmokeCloud.Spawn(pos);
                break;
            case Special.Molotov:
                var boom = __instance.GetComponent<ParticleScriptExplosion>();
                if (boom != null)
                    boom.Spawn(pos, 0.5f, 0, 0, 0.5f, true);
                FireZone.Spawn(pos, activator);
                break;
            case Special.Nuke:
                NukeBehaviour.Detonate(__instance, pos);
                break;
            default:
                Explosives.Blast(__instance, def, activator);
                break;
        }
        return false;
    }
}

[HarmonyPatch(typeof(ItemGrenadeStun), "Explosion")]
internal static class StunExplosionPatch
{
    /// <summary>
    /// As a postfix, the game's own stun explosion always runs first, and the blinding is added
    /// only for the Flash kind.
    /// </summary>
    [HarmonyPostfix]
    static void Postfix(ItemGrenadeStun __instance)
    {
        var def = Explosives.DefOf(__instance);
        if (def != null && def.Kind == Special.Flash)
            Flash.Blind(__instance.transform.position);
    }
}

[HarmonyPatch(typeof(ItemMineExplosive), "OnTriggered")]
internal static class MineExplosionPatch
{
    [HarmonyPrefix]
    static bool Prefix(ItemMineExplosive __instance)
    {
        var def = Explosives.DefOf(__instance);
        if (def == null)
            return true;
        var mine = __instance.GetComponent<ItemMine>();
        // The mine's activator, when present, is credited with the blast instead of the game's
        // mine explosion running.
        Explosives.Blast(__instance, def, mine != null ? mine.activatorPlayerAvatar : null);
        return false;
    }
}

[HarmonyPatch(typeof(ItemMineTrigger), "LockOnTarget")]
internal static class AntiTankTriggerPatch
{
    /// <summary>
    /// Only anti-tank mines are changed: returning false cancels the lock-on, so this mine never
    /// targets players or non-physics targets.
    /// </summary>
    [HarmonyPrefix]
    static bool Prefix(ItemMineTrigger __instance, ItemMineTrigger.TargetType type, PhysGrabObject physObj)
    {
        var def = Explosives.DefOf(__instance.itemMine);
        if (def == null || def.Kind != Special.AntiTank)
            return true;
        if (type != ItemMineTrigger.TargetType.OnlyPhysObjects || physObj == null)
            return false;
        var enemy = physObj.GetComponentInParent<EnemyParent>();
        // Locks on only when the physics object belongs to an enemy whose difficulty value is 1 or
        // higher.
        return enemy != null && (int)enemy.difficulty >= 1;
    }
}

[HarmonyPatch(typeof(ItemGrenade), "Update")]
internal static class C4GrenadeUpdatePatch
{
    [HarmonyPrefix]
    static bool Prefix(ItemGrenade __instance)
    {
        // C4 objects never run the grenade's own Update; C4Behaviour starts and ends the tick
        // itself.
        return __instance.GetComponent<C4Behaviour>() == null;
    }
}

[HarmonyPatch(typeof(ItemEquippable), "RequestEquip")]
internal static class NukeNoEquipPatch
{
    [HarmonyPrefix]
    static bool Prefix(ItemEquippable __instance)
    {
        // Equipping is blocked for any object carrying the nuke or case behaviour.
        return __instance.GetComponent<NukeBehaviour>() == null && __instance.GetComponent<CaseBehaviour>() == null;
    }
}
