using DRGSMultiplayer.Game;
using DRGSMultiplayer.Net;
using HarmonyLib;
using Il2CppInterop.Runtime;
using System;
using Object = UnityEngine.Object;

namespace DRGSMultiplayer.Patches;

// -------------------------------------------------------------------------
// CLIENT: the spawner's own update is replaced by the replay tick.
// HOST: after the original update, the host tick runs.
// -------------------------------------------------------------------------
[HarmonyPatch(typeof(EnemySpawner), "Update")]
internal static class EnemySync_Spawner_Update
{
    /// <summary>
    /// On clients the original update is skipped and the replay tick runs instead. Otherwise
    /// ClientIdle runs and the game's own update proceeds.
    /// </summary>
    private static bool Prefix(EnemySpawner __instance)
    {
        try
        {
            if (!EnemySync.ClientActive)
            {
                EnemySync.ClientIdle();
                return true;
            }
            EnemySync.EnsureHooked();
            EnemySync.ClientTick(__instance);
            return false;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("[patch] EnemySpawner.Update (client): " + ex);
            return false; // fail closed: the replica must never roll waves
        }
    }

    /// <summary>
    /// Harmony runs this postfix even when the prefix skipped the original, so the IsHost check
    /// keeps clients out of the host tick.
    /// </summary>
    private static void Postfix(EnemySpawner __instance)
    {
        try
        {
            if (!NetManager.Instance.IsHost) return;
            EnemySync.EnsureHooked();
            EnemySync.HostTick(__instance);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("[patch] EnemySpawner.Update (host): " + ex);
        }
    }
}

internal static class SpawnAtGate
{
    /// <summary>
    /// Shared gate for the SpawnAt overloads (enemy id / enemy prefab), which have identical bodies.
    /// </summary>
    internal static bool Prefix(Func<int> type, ref Enemy? result, out bool began)
    {
        // Assigned before any return. It stays false on the client and exception paths, so the
        // postfix never calls HostSpawnAtEnd without a matching begin.
        began = false;
        try
        {
            if (EnemySync.ClientActive)
            {
                // The enemy id is read through a delegate, so it is only computed on the client
                // path. The prefab overload passes -1 for a null prefab.
                if (EnemySync.ClientAllowSpawnAt(type()))
                    return true;
                // When a spawn is suppressed, the caller receives no enemy.
                result = null;
                return false;
            }
            if (EnemySync.HostActive)
            {
                // Set before HostSpawnAtBegin, so if Begin throws, the postfix still calls
                // HostSpawnAtEnd.
                began = true;
                EnemySync.HostSpawnAtBegin();
            }
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("[patch] EnemySpawner.SpawnAt prefix: " + ex);
            // Unlike the Update prefix, a failure here lets the original SpawnAt run.
            return true;
        }
    }

    internal static void Postfix(bool began)
    {
        if (began) EnemySync.HostSpawnAtEnd();
    }
}

[HarmonyPatch(typeof(EnemySpawner), nameof(EnemySpawner.SpawnAt), new Type[] { typeof(EEnemy), typeof(UnityEngine.Vector3), typeof(EnemySpawner.EEnemyScaleMode) })]
internal static class EnemySync_Spawner_SpawnAtId
{
    // __state is kept per invocation, so each call's postfix sees only the flag from its own
    // prefix.
    private static bool Prefix(EEnemy __0, ref Enemy? __result, out bool __state)
        => SpawnAtGate.Prefix(() => (int)__0, ref __result, out __state);

    private static void Postfix(bool __state) => SpawnAtGate.Postfix(__state);
}

[HarmonyPatch(typeof(EnemySpawner), nameof(EnemySpawner.SpawnAt), new Type[] { typeof(Enemy), typeof(UnityEngine.Vector3), typeof(EnemySpawner.EEnemyScaleMode) })]
internal static class EnemySync_Spawner_SpawnAtPrefab
{
    private static bool Prefix(Enemy __0, ref Enemy? __result, out bool __state)
        => SpawnAtGate.Prefix(() => __0 != null ? (int)__0.ID : -1, ref __result, out __state);

    private static void Postfix(bool __state) => SpawnAtGate.Postfix(__state);
}

[HarmonyPatch(typeof(CoreGameEvents), nameof(CoreGameEvents.TriggerStageBossSpawned))]
internal static class EnemySync_TriggerStageBossSpawned
{
    private static bool Prefix()
    {
        // If the check throws, the boss event still fires.
        try { return !EnemySync.ClientActive || EnemySync.ClientAllowBossSpawned(); }
        catch { return true; }
    }

    private static void Postfix(StageBossSpawnArgs __0)
    {
        try
        {
            // Published only after the original event has completed.
            if (EnemySync.HostActive) EnemySync.HostOnBossSpawned(__0);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("[patch] TriggerStageBossSpawned: " + ex);
        }
    }
}

[HarmonyPatch(typeof(
    Assets.Scripts.LevelObjectives.Handlers.EliminationMissionHandler),
    nameof(Assets.Scripts.LevelObjectives.Handlers.EliminationMissionHandler.OnCoreLevelBegin))]
internal static class EnemySync_Elimination_OnCoreLevelBegin
{
    /// <summary>
    /// Clients skip the elimination objective's level-begin setup.
    /// </summary>
    private static bool Prefix() => !EnemySync.ClientActive;
}

[HarmonyPatch(typeof(EggHuntMissionHandler), nameof(EggHuntMissionHandler.SpawnBoss))]
internal static class EnemySync_EggHunt_SpawnBoss
{
    private static bool Prefix() => !EnemySync.ClientActive;
}

// -------------------------------------------------------------------------
// CLIENT: the Huuli spawn is host-authored. The client forwards the request
// and always skips the original Apply.
// -------------------------------------------------------------------------
[HarmonyPatch(typeof(SpawnHuuliArtifactData), nameof(SpawnHuuliArtifactData.Apply))]
internal static class EnemySync_SpawnHuuliArtifactData_Apply
{
    private static bool Prefix(SpawnHuuliArtifactData __instance, RunSettingsManager __1)
    {
        // Outside client mode, Apply runs unchanged.
        if (!EnemySync.ClientActive) return true;
        try { EnemySync.ClientRequestHuuli(__instance, __1); }
        catch (Exception ex)
        {
            Plugin.Log.LogError("[patch] SpawnHuuliArtifactData.Apply: " + ex);
        }
        return false; // ALWAYS (host-authored enemy arrives by snapshot)
    }
}
