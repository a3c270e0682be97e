/*
 * Runs three game entry points (new-cycle setup, cocoon spawning at stage begin and objective
 * completion) with Unity's Random seeded from the shared session seed, then puts the previous
 * generator state back. Each Prefix stores the state to restore in Harmony's __state, and the
 * matching Finalizer gets that value after the original has run, even when the original threw. The
 * first two hand the seeding and restoring to MissionSeed.Enter and Exit with salts 1 and 2. The
 * objective hook reseeds through Session.Reseed and restores the state itself.
 */
using System;
using Assets.Scripts.LevelGeneration;
using DRGSMultiplayer.Game;
using HarmonyLib;
using UnityEngine;

namespace DRGSMultiplayer.Patches
{
    // These entry points run their original code under the shared seed and
    // then put the generator back, also when the original throws.
    [HarmonyPatch(typeof(RunStateManager), nameof(RunStateManager.OnNewCycleSetup))]
    internal static class MissionSeed_OnNewCycleSetup
    {
        /// <summary>
        /// Enter gets salt 1 and fills __state with the state to restore; a throw inside Enter is
        /// only logged, so the game's own setup still runs.
        /// </summary>
        static void Prefix(out UnityEngine.Random.State? __state)
        {
            // Set first so the out parameter is assigned and stays null if Enter throws, which
            // leaves the Finalizer nothing to restore.
            __state = null;
            try
            {
                MissionSeed.Enter(MissionSeed.StageSalt(1), "RunStateManager.OnNewCycleSetup", out __state);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[patch] RunStateManager.OnNewCycleSetup seed: " + e.Message);
            }
        }
        /// <summary>
        /// Harmony calls this after the original even when it throws. Exit gets that exception and
        /// the saved state, and Harmony rethrows whatever Exit returns, with null meaning no
        /// exception.
        /// </summary>
        static Exception Finalizer(Exception __exception, UnityEngine.Random.State? __state)
        {
            return MissionSeed.Exit(__exception, __state, "RunStateManager.OnNewCycleSetup");
        }
    }

    [HarmonyPatch(typeof(MHandlerSpawnCocoons), nameof(MHandlerSpawnCocoons.OnStageBegin))]
    internal static class MissionSeed_SpawnCocoons
    {
        /// <summary>
        /// Same wrapper for the cocoon spawn at stage begin, with salt 2 instead of 1.
        /// </summary>
        static void Prefix(out UnityEngine.Random.State? __state)
        {
            __state = null;
            try
            {
                MissionSeed.Enter(MissionSeed.StageSalt(2), "MHandlerSpawnCocoons.OnStageBegin", out __state);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[patch] MHandlerSpawnCocoons.OnStageBegin seed: " + e.Message);
            }
        }
        static Exception Finalizer(Exception __exception, UnityEngine.Random.State? __state)
        {
            return MissionSeed.Exit(__exception, __state, "MHandlerSpawnCocoons.OnStageBegin");
        }
    }

    [HarmonyPatch(typeof(GameController), nameof(GameController.OnObjectiveComplete))]
    internal static class GameController_OnObjectiveComplete_Seed
    {
        // The Prefix derives a generation seed from the shared seed, the stage
        // and the completing objective's list index, so it matches on every
        // peer; the Finalizer then restores the local thread's RNG.
        static void Prefix(GameController __instance, ObjectiveProgress __0, out UnityEngine.Random.State? __state)
        {
            __state = null;
            try
            {
                // Without an active shared seed nothing is saved, so __state stays null and the
                // Finalizer leaves the generator alone.
                if (!Session.SeedActive) return;
                int idx = -1;
                var list = __instance.objectiveTracker != null ? __instance.objectiveTracker.Objectives : null;
                if (list != null && __0 != null)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        var o = list[i];
                        // Compares native Pointer values, because two managed wrappers can stand
                        // for the same game object; idx stays -1 when the objective is not in the
                        // list.
                        if (o != null && o.Pointer == __0.Pointer) { idx = i; break; }
                    }
                }
                // The state is captured before Reseed replaces it. Example: stage 2 with the
                // objective at index 3 gives 5000 + 32 + 3 = 5035, and an unlisted objective on
                // that stage gives 5031.
                __state = UnityEngine.Random.state;
                Session.Reseed(5000 + GameRefs.StageIndex * 16 + idx, "OnObjectiveComplete #" + idx);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[patch] OnObjectiveComplete seed: " + e.Message);
            }
        }
        static Exception Finalizer(Exception __exception, UnityEngine.Random.State? __state)
        {
            try { if (__state.HasValue) UnityEngine.Random.state = __state.Value; }
            catch (Exception e) { Plugin.Log.LogError("[patch] OnObjectiveComplete seed restore: " + e.Message); }
            // Returning the incoming exception unchanged lets Harmony rethrow it; null means the
            // original completed normally.
            return __exception;
        }
    }
}
