/*
 * Harmony patches that hook the game's enemy, attack, boss-skill, event, map and player-damage
 * methods and pass each call to EnemySync according to whether host or client mode is active. On
 * the host, postfixes report spawns, hp changes, deaths, removals, attacks and skills so they can
 * be sent. On the client, prefixes decide whether the game's own code runs: hits and knockbacks go
 * through EnemySync first, and attacks, skills and events run only when EnemySync allows them.
 * Each bool prefix that throws returns true, so the game method still runs.
 */
using DRGSMultiplayer.Game;
using HarmonyLib;
using System;
using Assets.Scripts.SkillSystem;
using UnityEngine;

namespace DRGSMultiplayer.Patches;

// -------------------------------------------------------------------------
// HOST: a spawned enemy is shared; hp changes, deaths and removals are sent.
// CLIENT: local hits and knockbacks on puppets go to the host instead.
// -------------------------------------------------------------------------
[HarmonyPatch(typeof(Enemy), nameof(Enemy.OnSpawn))]
internal static class EnemySync_Enemy_OnSpawn
{
    /// <summary>
    /// __0 is the spawn's scale mode, passed straight through to the host's spawn handling.
    /// </summary>
    private static void Postfix(Enemy __instance, EnemySpawner.EEnemyScaleMode __0)
    {
        try { if (EnemySync.HostActive) EnemySync.HostOnSpawn(__instance, __0); }
        catch (Exception ex) { Plugin.Log.LogError("[patch] Enemy.OnSpawn: " + ex); }
    }
}

[HarmonyPatch(typeof(Enemy), nameof(Enemy.TakeDamage))]
internal static class EnemySync_Enemy_TakeDamage
{
    /// <summary>
    /// Arguments are bound by position and forwarded unchanged; position 3 is not taken. With
    /// neither mode active the original runs untouched.
    /// </summary>
    private static bool Prefix(Enemy __instance, long __0, bool __1, EDamageType __2, EDamageSource __4, Entity __5, ref bool __result)
    {
        try
        {
            if (EnemySync.ClientActive)
            {
                if (EnemySync.ClientSuppressAoeHit(__instance))
                {
                    // The caller receives __result in place of the game's return value, so it is
                    // set explicitly before the original is skipped.
                    __result = false;
                    return false;
                }
                // The hit is reported and then still applied locally: returning true lets the
                // game's TakeDamage run on this enemy.
                EnemySync.ClientOnLocalHit(__instance, __0, __1, __2, __4, __5);
            }
            else if (EnemySync.HostActive) EnemySync.HostBeforeDamage(__instance);
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("[patch] Enemy.TakeDamage prefix: " + ex);
            return true;
        }
    }

    /// <summary>
    /// Runs after the game has changed health, so the mark reflects the result; the Heal postfix
    /// below does the same after healing.
    /// </summary>
    private static void Postfix(Enemy __instance)
    {
        try { if (EnemySync.HostActive) EnemySync.HostMarkHp(__instance); }
        catch (Exception ex) { Plugin.Log.LogError("[patch] Enemy.TakeDamage postfix: " + ex); }
    }
}

[HarmonyPatch(typeof(Enemy), nameof(Enemy.Heal))]
internal static class EnemySync_Enemy_Heal
{
    private static void Postfix(Enemy __instance)
    {
        try { if (EnemySync.HostActive) EnemySync.HostMarkHp(__instance); }
        catch (Exception ex) { Plugin.Log.LogError("[patch] Enemy.Heal: " + ex); }
    }
}

[HarmonyPatch(typeof(Enemy), nameof(Enemy.Die))]
internal static class EnemySync_Enemy_Die
{
    /// <summary>
    /// HostBeforeDeath runs before the game's Die; HostOnDeath runs after it, with __0 as the
    /// damage type.
    /// </summary>
    private static void Prefix(Enemy __instance)
    {
        try { if (EnemySync.HostActive) EnemySync.HostBeforeDeath(__instance); }
        catch (Exception ex) { Plugin.Log.LogError("[patch] Enemy.Die prefix: " + ex); }
    }

    private static void Postfix(Enemy __instance, EDamageType __0)
    {
        try
        {
            // A client handles a local death the same way as a despawn.
            if (EnemySync.HostActive) EnemySync.HostOnDeath(__instance, __0);
            else if (EnemySync.ClientActive) EnemySync.ClientOnRemoved(__instance);
        }
        catch (Exception ex) { Plugin.Log.LogError("[patch] Enemy.Die postfix: " + ex); }
    }
}

[HarmonyPatch(typeof(Enemy), nameof(Enemy.DeSpawn))]
internal static class EnemySync_Enemy_DeSpawn
{
    private static void Postfix(Enemy __instance)
    {
        try
        {
            if (EnemySync.HostActive) EnemySync.HostOnRemoved(__instance);
            else if (EnemySync.ClientActive) EnemySync.ClientOnRemoved(__instance);
        }
        catch (Exception ex) { Plugin.Log.LogError("[patch] Enemy.DeSpawn: " + ex); }
    }
}

[HarmonyPatch(typeof(Enemy), nameof(Enemy.Knockback))]
internal static class EnemySync_Enemy_Knockback
{
    /// <summary>
    /// On a client, ClientOnKnockback's answer decides whether the local knockback runs; its four
    /// arguments are forwarded unchanged.
    /// </summary>
    private static bool Prefix(Enemy __instance, Vector3 __0, float __1, float __2, float __3)
    {
        try { return !EnemySync.ClientActive || EnemySync.ClientOnKnockback(__instance, __0, __1, __2, __3); }
        catch (Exception ex)
        {
            Plugin.Log.LogError("[patch] Enemy.Knockback: " + ex);
            return true;
        }
    }
}

// CLIENT: puppets take no damage from other enemies' attacks.
[HarmonyPatch(typeof(Enemy), nameof(Enemy.TakeFriendlyFire))]
internal static class EnemySync_Enemy_TakeFriendlyFire
{
    /// <summary>
    /// A throw here lets the original run, without logging.
    /// </summary>
    private static bool Prefix(Enemy __instance)
    {
        try { return !EnemySync.ClientActive || EnemySync.ClientAllowFriendlyFire(__instance); }
        catch { return true; }
    }
}

// -------------------------------------------------------------------------
// Attacks: the host sends each weapon activation (1 projectile, 2 melee) and
// attack animation; clients fire puppets' weapons only when replaying them.
// -------------------------------------------------------------------------
[HarmonyPatch(typeof(Assets.Scripts.EnemyAnimator), nameof(Assets.Scripts.EnemyAnimator.BeginAttackAnimation))]
internal static class EnemySync_EnemyAnimator_BeginAttackAnimation
{
    private static void Postfix(Assets.Scripts.EnemyAnimator __instance)
    {
        // The animator is identified to EnemySync by its native Pointer.
        try { if (EnemySync.HostActive) EnemySync.HostOnAttackAnim(__instance.Pointer); }
        catch (Exception ex) { Plugin.Log.LogError("[patch] EnemyAnimator.BeginAttackAnimation: " + ex); }
    }
}

internal static class FireGate
{
    /// <summary>
    /// kind is 1 for projectile handlers and 2 for melee. A client returns ClientAllowFire's answer
    /// and reports nothing. The host always runs the original and sets began from HostOnFire, so
    /// the postfix can close the report with HostFireEnd after the weapon fired. With neither mode
    /// active, the original runs and began stays false.
    /// </summary>
    internal static bool Prefix(AIWeaponHandler h, byte kind, out bool began)
    {
        began = false;
        try
        {
            if (EnemySync.ClientActive) return EnemySync.ClientAllowFire(h);
            if (EnemySync.HostActive) began = EnemySync.HostOnFire(h, kind);
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("[patch] ActivateWeapon prefix: " + ex);
            return true;
        }
    }

    /// <summary>
    /// Also runs when a client prefix skipped the original; began is false then, so nothing
    /// happens.
    /// </summary>
    internal static void Postfix(bool began)
    {
        if (began) EnemySync.HostFireEnd();
    }
}

[HarmonyPatch(typeof(AIProjectileHandler), nameof(AIProjectileHandler.ActivateWeapon))]
internal static class EnemySync_AIProjectileHandler_ActivateWeapon
{
    /// <summary>
    /// __state carries began from this call's Prefix to its Postfix.
    /// </summary>
    private static bool Prefix(AIProjectileHandler __instance, out bool __state) => FireGate.Prefix(__instance, 1, out __state);
    private static void Postfix(bool __state) => FireGate.Postfix(__state);
}

[HarmonyPatch(typeof(MeleeWeaponSkillHandler), nameof(MeleeWeaponSkillHandler.ActivateWeapon))]
internal static class EnemySync_MeleeWeaponSkillHandler_ActivateWeapon
{
    private static bool Prefix(MeleeWeaponSkillHandler __instance, out bool __state) => FireGate.Prefix(__instance, 2, out __state);
    private static void Postfix(bool __state) => FireGate.Postfix(__state);
}

[HarmonyPatch(typeof(MeleeWeaponSkillHandler), nameof(MeleeWeaponSkillHandler.AttackFrame))]
internal static class EnemySync_MeleeWeaponSkillHandler_AttackFrame
{
    /// <summary>
    /// On a client, a melee weapon's attack frame runs only if ClientAllowAttackFrame agrees.
    /// </summary>
    private static bool Prefix(MeleeWeaponSkillHandler __instance)
    {
        try { return !EnemySync.ClientActive || EnemySync.ClientAllowAttackFrame(__instance); }
        catch { return true; }
    }
}

// -------------------------------------------------------------------------
// Boss skills (1 fireball fan, 2 ground spike): the host sends each start;
// clients start puppets' skills only when replaying them. The spikes of a
// puppet do not hit other puppets.
// -------------------------------------------------------------------------
internal static class SkillGate
{
    /// <summary>
    /// On a client, a skill's Activate runs only if ClientAllowSkill agrees.
    /// </summary>
    internal static bool Prefix(AISkill s)
    {
        try { return !EnemySync.ClientActive || EnemySync.ClientAllowSkill(s); }
        catch { return true; }
    }

    /// <summary>
    /// run is Harmony's __runOriginal, so the host reports a skill only when Activate actually ran;
    /// kind tags which skill it was.
    /// </summary>
    internal static void Postfix(AISkill s, byte kind, bool run)
    {
        try { if (run && EnemySync.HostActive) EnemySync.HostOnSkill(s, kind); }
        catch (Exception ex) { Plugin.Log.LogError("[patch] AISkill.Activate: " + ex); }
    }
}

[HarmonyPatch(typeof(AIFireballFanSkill), nameof(AIFireballFanSkill.Activate))]
internal static class EnemySync_AIFireballFanSkill_Activate
{
    private static bool Prefix(AIFireballFanSkill __instance) => SkillGate.Prefix(__instance);
    private static void Postfix(AIFireballFanSkill __instance, bool __runOriginal) => SkillGate.Postfix(__instance, EnemySync.SkillFireballFan, __runOriginal);
}

[HarmonyPatch(typeof(AIGroundSpikeSkill), nameof(AIGroundSpikeSkill.Activate))]
internal static class EnemySync_AIGroundSpikeSkill_Activate
{
    private static bool Prefix(AIGroundSpikeSkill __instance) => SkillGate.Prefix(__instance);
    private static void Postfix(AIGroundSpikeSkill __instance, bool __runOriginal) => SkillGate.Postfix(__instance, EnemySync.SkillGroundSpike, __runOriginal);
}

[HarmonyPatch(typeof(AIGroundSpikeSkill), nameof(AIGroundSpikeSkill.Erupt))]
internal static class EnemySync_AIGroundSpikeSkill_Erupt
{
    /// <summary>
    /// Only on a client and only for a puppet's spike: ClientAoeBegin and ClientAoeEnd bracket the
    /// original Erupt. __state records that Begin was called, so End is called only when Begin was.
    /// </summary>
    private static void Prefix(AIGroundSpikeSkill __instance, out bool __state)
    {
        __state = false;
        try
        {
            if (!EnemySync.ClientActive || __instance.owner == null || !EnemySync.IsPuppet(__instance.owner)) return;
            EnemySync.ClientAoeBegin();
            __state = true;
        }
        catch (Exception ex) { Plugin.Log.LogError("[patch] AIGroundSpikeSkill.Erupt: " + ex); }
    }

    private static void Postfix(bool __state)
    {
        if (__state) EnemySync.ClientAoeEnd();
    }
}

// -------------------------------------------------------------------------
// Lootbug and heal-transfer events: the host sends them; clients only
// replay the host's.
// -------------------------------------------------------------------------
[HarmonyPatch(typeof(CoreGameEvents), nameof(CoreGameEvents.TriggerLootBugSpawned))]
internal static class EnemySync_TriggerLootBugSpawned
{
    /// <summary>
    /// A client lets the game raise the lootbug event only when ClientAllowLootBugSpawned agrees;
    /// the host reports the event's arguments after it was raised.
    /// </summary>
    private static bool Prefix()
    {
        try { return !EnemySync.ClientActive || EnemySync.ClientAllowLootBugSpawned(); }
        catch { return true; }
    }

    private static void Postfix(LootBugSpawnArgs __0)
    {
        try { if (EnemySync.HostActive) EnemySync.HostOnLootBugSpawned(__0); }
        catch (Exception ex) { Plugin.Log.LogError("[patch] TriggerLootBugSpawned: " + ex); }
    }
}

[HarmonyPatch(typeof(CoreGameEvents), nameof(CoreGameEvents.TriggerPreHealthTransferEvent))]
internal static class EnemySync_TriggerPreHealthTransferEvent
{
    /// <summary>
    /// Same shape as the lootbug hook: a client gate before the event, a host report after it.
    /// </summary>
    private static bool Prefix()
    {
        try { return !EnemySync.ClientActive || EnemySync.ClientAllowHealTransfer(); }
        catch { return true; }
    }

    private static void Postfix(HealthTransferEventArgs __0)
    {
        try { if (EnemySync.HostActive) EnemySync.HostOnHealTransfer(__0); }
        catch (Exception ex) { Plugin.Log.LogError("[patch] TriggerPreHealthTransferEvent: " + ex); }
    }
}

// A new map: the enemies of the last one are forgotten on both sides.
[HarmonyPatch(typeof(MapGenerator), nameof(MapGenerator.CreateMap))]
internal static class EnemySync_MapGenerator_CreateMap
{
    /// <summary>
    /// A prefix with no role check, so the old enemies are forgotten before the new map is built,
    /// on host and client alike.
    /// </summary>
    private static void Prefix()
    {
        try { EnemySync.OnNewMap(); }
        catch (Exception ex) { Plugin.Log.LogError("[patch] MapGenerator.CreateMap (enemies): " + ex); }
    }
}

// HOST: the target anchors and aim objects enemies attack in place of remote dwarves take no damage.
[HarmonyPatch(typeof(Player), nameof(Player.TakeDamage))]
internal static class EnemySync_Player_TakeDamage
{
    /// <summary>
    /// Any player whose native pointer IsDummy recognizes skips TakeDamage entirely; this check
    /// does not depend on host or client mode.
    /// </summary>
    private static bool Prefix(Player __instance)
    {
        try { return !EnemySync.IsDummy(__instance.Pointer); }
        catch { return true; }
    }
}
