/*
 * Makes objective progress host-driven. On a client, AddProgress goes through
 * ObjectiveSync.ClientAllowAdd and SetProgress is skipped. On the host, every actual run of either
 * is followed by ObjectiveSync.HostOnProgress. On a client, collection and delivery handlers raise
 * ObjectiveSync.PerPlayerDepth while they run, so code inside them can tell it is under a
 * per-player event. The client also skips its own drop-pod animation while the host reports its
 * pod, and on the host a GameController condition method is forced to return false.
 */
using System;
using DRGSMultiplayer.Game;
using HarmonyLib;

namespace DRGSMultiplayer.Patches
{
    [HarmonyPatch(typeof(ObjectiveProgress), nameof(ObjectiveProgress.AddProgress))]
    internal static class ObjectiveSync_AddProgress
    {
        /// <summary>
        /// Where ClientActive is false the original always runs. On a client, ClientAllowAdd
        /// decides whether it runs and may set the result the caller sees when it doesn't. A throw
        /// falls back to running the original.
        /// </summary>
        static bool Prefix(ObjectiveProgress __instance, int __0, ref bool __result)
        {
            try { return !EnemySync.ClientActive || ObjectiveSync.ClientAllowAdd(__instance, __0, ref __result); }
            catch (Exception e) { Plugin.Log.LogError("[patch] ObjectiveProgress.AddProgress: " + e.Message); return true; }
        }

        /// <summary>
        /// __runOriginal is false when a prefix skipped the original, so the host only reports
        /// progress that actually happened.
        /// </summary>
        static void Postfix(ObjectiveProgress __instance, bool __runOriginal)
        {
            try { if (__runOriginal && EnemySync.HostActive) ObjectiveSync.HostOnProgress(__instance); }
            catch (Exception e) { Plugin.Log.LogError("[patch] ObjectiveProgress.AddProgress postfix: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(ObjectiveProgress), nameof(ObjectiveProgress.SetProgress))]
    internal static class ObjectiveSync_SetProgress
    {
        static bool Prefix(ObjectiveProgress __instance, ref bool __result)
        {
            try
            {
                if (!EnemySync.ClientActive) return true;
                // The client never decides progress.
                __result = __instance.isComplete;
                return false;
            }
            catch { return true; }
        }

        static void Postfix(ObjectiveProgress __instance, bool __runOriginal)
        {
            try { if (__runOriginal && EnemySync.HostActive) ObjectiveSync.HostOnProgress(__instance); }
            catch (Exception e) { Plugin.Log.LogError("[patch] ObjectiveProgress.SetProgress postfix: " + e.Message); }
        }
    }

    internal static class PerPlayerScope
    {
        /// <summary>
        /// entered records whether this call raised the depth, so Exit lowers it only after a
        /// matching Enter, even if ClientActive changes in between. The counter also covers
        /// nesting, for example 2 when one handler runs inside another.
        /// </summary>
        internal static void Enter(out bool entered)
        {
            entered = EnemySync.ClientActive;
            if (entered) ObjectiveSync.PerPlayerDepth++;
        }
        internal static void Exit(bool entered)
        {
            // The > 0 check keeps the counter from going negative.
            if (entered && ObjectiveSync.PerPlayerDepth > 0) ObjectiveSync.PerPlayerDepth--;
        }
    }

    [HarmonyPatch(typeof(LevelObjectiveTracker), nameof(LevelObjectiveTracker.OnCurrencyCollected))]
    internal static class ObjectiveSync_OnCurrencyCollected
    {
        /// <summary>
        /// Each of these pairs wraps one per-player collection or delivery handler; __state carries
        /// Enter's flag from Prefix to Postfix.
        /// </summary>
        static void Prefix(out bool __state) { PerPlayerScope.Enter(out __state); }
        static void Postfix(bool __state) { PerPlayerScope.Exit(__state); }
    }

    [HarmonyPatch(typeof(LevelObjectiveTracker), nameof(LevelObjectiveTracker.OnEggCollected))]
    internal static class ObjectiveSync_OnEggCollected
    {
        static void Prefix(out bool __state) { PerPlayerScope.Enter(out __state); }
        static void Postfix(bool __state) { PerPlayerScope.Exit(__state); }
    }

    [HarmonyPatch(typeof(LevelObjectiveTracker), nameof(LevelObjectiveTracker.OnLevelPickupCollected))]
    internal static class ObjectiveSync_OnLevelPickupCollected
    {
        static void Prefix(out bool __state) { PerPlayerScope.Enter(out __state); }
        static void Postfix(bool __state) { PerPlayerScope.Exit(__state); }
    }

    [HarmonyPatch(typeof(LevelObjectiveTracker), nameof(LevelObjectiveTracker.OnTNTArmed))]
    internal static class ObjectiveSync_OnTNTArmed
    {
        static void Prefix(out bool __state) { PerPlayerScope.Enter(out __state); }
        static void Postfix(bool __state) { PerPlayerScope.Exit(__state); }
    }

    [HarmonyPatch(typeof(PointExtractionHandler), nameof(PointExtractionHandler.OnAquarkDelivered))]
    internal static class ObjectiveSync_OnAquarkDelivered
    {
        static void Prefix(out bool __state) { PerPlayerScope.Enter(out __state); }
        static void Postfix(bool __state) { PerPlayerScope.Exit(__state); }
    }

    [HarmonyPatch(typeof(DropPod), nameof(DropPod.AnimateIn), new Type[] { typeof(float) })]
    internal static class ObjectiveSync_DropPod_AnimateIn
    {
        static bool Prefix()
        {
            try
            {
                // Only a client skips the animation; every other peer runs the float overload of
                // AnimateIn normally, and a throw lets it run too.
                if (!EnemySync.ClientActive) return true;
                // The client waits for the host's pod instead of its own.
                Plugin.Log.LogInfo("[objective] client: own drop pod skipped (waiting for the host's)");
                return false;
            }
            catch { return true; }
        }

        static void Postfix(DropPod __instance, bool __runOriginal)
        {
            // Only on the host, and only when the animation actually ran, is the pod handed to
            // HostOnPodIn.
            try { if (__runOriginal && EnemySync.HostActive) ObjectiveSync.HostOnPodIn(__instance); }
            catch (Exception e) { Plugin.Log.LogError("[patch] DropPod.AnimateIn: " + e); }
        }
    }

    [HarmonyPatch(typeof(GameController), "_OnObjectiveComplete_b__76_1")]
    internal static class ObjectiveSync_PodCancelCondition
    {
        static bool Prefix(ref bool __result)
        {
            try
            {
                // On the host this condition method is skipped and reports false; any peer where
                // HostActive is false runs it normally.
                if (!EnemySync.HostActive) return true;
                __result = false;
                return false;
            }
            catch { return true; }
        }
    }
}
