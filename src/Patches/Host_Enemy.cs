using DRGSMultiplayer.Game;
using DRGSMultiplayer.Net;
using HarmonyLib;
using System;

namespace DRGSMultiplayer.Patches;

// -------------------------------------------------------------------------
// HOST: bracket organic swarm spawns so the batch can be published.
// CLIENT: suppress them; the host authors the whole batch.
// -------------------------------------------------------------------------
[HarmonyPatch(typeof(EnemySpawner), nameof(EnemySpawner.Spawn))]
[HarmonyPatch(new Type[] { typeof(Enemy), typeof(int), typeof(bool), typeof(EnemySpawner.EEnemyScaleMode), typeof(int) })]
internal static class EnemySync_Spawner_SpawnSwarm
{
    // One flag is shared by every call. The prefix sets it only on the host path, and the postfix
    // clears it.
    private static bool _began;

    // CLIENT: returns an empty list rather than null.
    private static bool Prefix(EnemySpawner __instance, ref Il2CppSystem.Collections.Generic.List<Enemy> __result)
    {
        try
        {
            if (EnemySync.ClientActive)
            {
                __result = new Il2CppSystem.Collections.Generic.List<Enemy>();
                return false;
            }
            if (EnemySync.HostActive)
            {
                _began = true; // paired with HostSwarmSpawnEnd in the postfix
                EnemySync.HostSwarmSpawnBegin(__instance);
            }
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("[patch] EnemySpawner.Spawn prefix: " + ex);
            // Because the flag is set before HostSwarmSpawnBegin, the postfix still ends the
            // bracket if Begin throws.
            return true;
        }
    }

    private static void Postfix(EnemySpawner __instance)
    {
        if (!_began) return;
        // Cleared before End runs, so a throwing End cannot leave the flag set for the next spawn.
        _began = false;
        try { EnemySync.HostSwarmSpawnEnd(__instance); }
        catch (Exception ex)
        {
            Plugin.Log.LogError("[patch] EnemySpawner.Spawn postfix: " + ex);
        }
    }
}
