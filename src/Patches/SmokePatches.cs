/*
 * Installs the smoke-test bot's hooks by hand. Player.Move always gets MovePrefix, and
 * Player.TakeDamage gets GodPrefix only if Smoke.God is true when Apply runs. Both prefixes check
 * their flags again on every call, and on failure they only warn through Smoke.Warn.
 */
using System;
using DRGSMultiplayer.Game;
using HarmonyLib;

namespace DRGSMultiplayer.Patches
{
    // Patches used by the smoke-test bot.
    internal static class SmokePatches
    {
        public static void Apply(Harmony harmony)
        {
            try
            {
                var orig = AccessTools.Method(typeof(Player), nameof(Player.Move));
                // The prefixes are found by name as private statics, so renaming one breaks this
                // lookup.
                var movePrefix = typeof(SmokePatches).GetMethod("MovePrefix",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                harmony.Patch(orig, prefix: new HarmonyMethod(movePrefix));
                Plugin.Log.LogInfo("[smoke] patched Player.Move (bot movement)");

                // This is in the same try as the Move hook, so a failure there also leaves god
                // mode unpatched.
                if (Smoke.God)
                {
                    var td = AccessTools.Method(typeof(Player), nameof(Player.TakeDamage));
                    var godPrefix = typeof(SmokePatches).GetMethod("GodPrefix",
                        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                    harmony.Patch(td, prefix: new HarmonyMethod(godPrefix));
                    Plugin.Log.LogInfo("[smoke] god mode: local dwarf takes no damage");
                }
            }
            catch (Exception e) { Plugin.Log.LogError("[patch] SmokePatches.Move failed: " + e.GetBaseException().Message); }
        }

        private static bool GodPrefix(Player __instance)
        {
            // Returning false skips TakeDamage only for the local player; other players take
            // damage normally, and a throw lets the damage through.
            try { return !(Smoke.God && __instance == GameRefs.Player); }
            catch (Exception e) { Smoke.Warn("god prefix", e); return true; }
        }

        private static void MovePrefix(Player __instance)
        {
            // A void prefix, so Move itself always runs after SmokeBot.ApplyMove has had its turn.
            try { if (Smoke.Enabled) SmokeBot.ApplyMove(__instance); }
            catch (Exception e) { Smoke.Warn("move prefix", e); }
        }
    }
}
