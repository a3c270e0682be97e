/*
 * In a co-op run, holds back the local actions that end a stage or leave the shop until
 * SessionFlow.BeginGate releases them, turns a local death into a revive chance, and reports the
 * end of the run. Each gate prefix passes BeginGate a gate kind, the stage index and a callback
 * that carries the action out later; when BeginGate returns true the original is skipped. A prefix
 * that throws logs the error and lets the original run.
 */
using System;
using Cysharp.Threading.Tasks;
using DRGSMultiplayer.Game;
using DRS;
using HarmonyLib;

namespace DRGSMultiplayer.Patches
{
    [HarmonyPatch(typeof(GameController), nameof(GameController.OnPlayerDropPodEscape))]
    internal static class SessionFlow_OnPlayerDropPodEscape
    {
        static bool Prefix(GameController __instance)
        {
            try
            {
                if (SessionFlow.BypassGate || !SessionFlow.CoOpRun) return true;
                GameController gc = __instance;
                // If BeginGate returns false the escape runs now. Otherwise the callback repeats
                // this call later, and that repeated call gets past the check above only if
                // BypassGate is set by then.
                return !SessionFlow.BeginGate(GateKind.StageEnd, GameRefs.StageIndex,
                    () => { gc.OnPlayerDropPodEscape(); }, false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[patch] OnPlayerDropPodEscape: " + e);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(GameController), nameof(GameController.OnPlayerMissedDropPod))]
    internal static class SessionFlow_OnPlayerMissedDropPod
    {
        static bool Prefix(GameController __instance)
        {
            try
            {
                if (SessionFlow.BypassGate || !SessionFlow.CoOpRun) return true;
                GameController gc = __instance;
                // Unlike the escape gate, this callback runs SessionFlow.EscapeWithoutPod instead
                // of repeating the missed-pod handler, and the last argument is true.
                return !SessionFlow.BeginGate(GateKind.StageEnd, GameRefs.StageIndex,
                    () => { SessionFlow.EscapeWithoutPod(gc); }, true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[patch] OnPlayerMissedDropPod: " + e);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(DRS.UI.UIShopScreen), nameof(DRS.UI.UIShopScreen.OnPlayButton))]
    internal static class SessionFlow_ShopPlay
    {
        static bool Prefix(DRS.UI.UIShopScreen __instance)
        {
            try
            {
                if (SessionFlow.BypassGate || !SessionFlow.CoOpRun) return true;
                DRS.UI.UIShopScreen shop = __instance;
                // The callback presses the shop's play button again, so it goes through this
                // prefix a second time.
                return !SessionFlow.BeginGate(GateKind.ShopExit, GameRefs.StageIndex, () => { shop.OnPlayButton(); }, false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[patch] UIShopScreen.OnPlayButton: " + e);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(GameController), nameof(GameController.OnPlayerDeath))]
    internal static class SessionFlow_OnPlayerDeath
    {
        static bool Prefix()
        {
            try
            {
                // BypassDeath, or a run that is not co-op, lets the game's own death handling run
                // unchanged.
                if (SessionFlow.BypassDeath || !SessionFlow.CoOpRun) return true;
                return !Revive.OnLocalDeath();   // true: downed instead of run-over
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[patch] OnPlayerDeath: " + e);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(GameController), nameof(GameController.OnCoreRunEnd))]
    internal static class SessionFlow_OnCoreRunEnd
    {
        /// <summary>
        /// As a postfix, the game finishes its own run-end work before SessionFlow is told; a throw
        /// is only logged.
        /// </summary>
        static void Postfix()
        {
            try { SessionFlow.OnLocalRunEnd(); }
            catch (Exception e) { Plugin.Log.LogError("[patch] OnCoreRunEnd (flow): " + e); }
        }
    }
}
