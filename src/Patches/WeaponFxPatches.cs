/*
 * Harmony postfixes on the game's projectile launch, explosion, shrapnel and beam methods pass
 * this client's own player weapon activity to Game.WeaponFx while a network connection is up.
 * FxHooks filters out enemy and AI sources so only player weapons are forwarded. Apart from beam
 * stop, each hook also requires Game.WeaponFx.CanSend. Every postfix catches and logs its own
 * exceptions, so a failure never reaches the game method that triggered it.
 */
using HarmonyLib;
using DRGSMultiplayer.Net;
using UnityEngine;

namespace DRGSMultiplayer.Patches
{
    // Helpers for reading a local player's weapon activity via the in-game hooks.
    internal static class FxHooks
    {
        // Only replicate projectiles THIS client spawned as a player: aiWeaponHandler != null is
        // an enemy/AI projectile, and a weaponHandler with an enemyOwner belongs to an enemy.
        internal static bool IsLocalPlayerProjectile(Projectile p)
        {
            // Enemy projectiles and any projectile fired through an AI weapon handler are rejected
            // first.
            if (p.isEnemy || p.aiWeaponHandler != null) return false;
            var wh = p.weaponHandler;
            // A player-type weapon handler can still belong to an enemy, which enemyOwner reveals.
            if (wh != null && wh.enemyOwner != null) return false;
            var owner = p.owner;
            // An owner that is not a Player is rejected. A null owner passes, as does a null
            // weapon handler.
            if (owner != null && owner.TryCast<Player>() == null) return false;
            return true;
        }

        internal static bool IsLocalPlayerWeapon(WeaponHandler wh)
        {
            // Stricter than the projectile check: a handler with no owner at all is rejected here.
            return wh != null && wh.enemyOwner == null && wh.owner != null;
        }
    }

    // Projectile launch (grenades, bullets): Projectile.SetInitialState(position, direction).
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.SetInitialState))]
    internal static class WeaponFx_ProjectileLaunch
    {
        /// <summary>
        /// This is a postfix, so the original has already applied position __0 and direction __1 to
        /// the projectile when OnProjectile reads it.
        /// </summary>
        private static void Postfix(Projectile __instance, Vector3 __0, Vector3 __1)
        {
            try
            {
                if (!NetManager.Instance.IsConnected || !Game.WeaponFx.CanSend) return;
                if (!FxHooks.IsLocalPlayerProjectile(__instance)) return;
                Game.WeaponFx.OnProjectile(__instance, __0, __1);
            }
            catch (System.Exception e) { Plugin.Log.LogError("[patch] WeaponFx SetInitialState: " + e.Message); }
        }
    }

    // Explosions: ExplosionHandler.Explode(...).
    [HarmonyPatch(typeof(ExplosionHandler), nameof(ExplosionHandler.Explode))]
    internal static class WeaponFx_Explode
    {
        /// <summary>
        /// Harmony binds arguments by position: __0 handler, __1 position, __2 float, __3 damage
        /// type, __5 VFX asset, __7 flag. Arguments 4 and 6 are not bound.
        /// </summary>
        private static void Postfix(WeaponHandler __0, Vector3 __1, float __2, EDamageType __3, Assets.Scripts.VFXSystem.VFXAssetGeneric __5, bool __7)
        {
            try
            {
                if (!NetManager.Instance.IsConnected || !Game.WeaponFx.CanSend) return;
                // Explosions whose __7 flag is false are not sent, even when a local weapon caused
                // them.
                if (!__7) return; // IsLocalPlayerTriggered
                if (!FxHooks.IsLocalPlayerWeapon(__0)) return;
                Game.WeaponFx.OnExplosion(__1, __2, __3, __5);
            }
            catch (System.Exception e) { Plugin.Log.LogError("[patch] WeaponFx Explode: " + e.Message); }
        }
    }

    // Shrapnel: ExplosionHandler.ExplodeShrapnel(handler, position, radius, ...).
    [HarmonyPatch(typeof(ExplosionHandler), nameof(ExplosionHandler.ExplodeShrapnel))]
    internal static class WeaponFx_Shrapnel
    {
        private static void Postfix(WeaponHandler __0, Vector3 __1, float __2)
        {
            try
            {
                if (!NetManager.Instance.IsConnected || !Game.WeaponFx.CanSend) return;
                if (!FxHooks.IsLocalPlayerWeapon(__0)) return;
                Game.WeaponFx.OnShrapnel(__1, __2);
            }
            catch (System.Exception e) { Plugin.Log.LogError("[patch] WeaponFx Shrapnel: " + e.Message); }
        }
    }

    // Laser beam per-frame state.
    [HarmonyPatch(typeof(BeamWeaponHandler), nameof(BeamWeaponHandler.BaseLogicTick))]
    internal static class WeaponFx_BeamTick
    {
        private static void Postfix(BeamWeaponHandler __instance)
        {
            try
            {
                // This runs on every beam logic tick, so each forwarded call happens once per tick
                // per local beam.
                if (!NetManager.Instance.IsConnected || !Game.WeaponFx.CanSend) return;
                if (!FxHooks.IsLocalPlayerWeapon(__instance)) return;
                Game.WeaponFx.OnBeamTick(__instance);
            }
            catch (System.Exception e) { Plugin.Log.LogError("[patch] WeaponFx BeamTick: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(BeamWeaponHandler), nameof(BeamWeaponHandler.StopBeaming))]
    internal static class WeaponFx_BeamStop
    {
        private static void Postfix(BeamWeaponHandler __instance)
        {
            try
            {
                // Unlike the other hooks, CanSend and the ownership filter are not checked here.
                // Every beam stop is forwarded while connected.
                if (!NetManager.Instance.IsConnected) return;
                Game.WeaponFx.OnBeamStop(__instance);
            }
            catch (System.Exception e) { Plugin.Log.LogError("[patch] WeaponFx BeamStop: " + e.Message); }
        }
    }
}
