/*
 * Blocks the mid-run save calls while Session.SeedActive is true, which this code treats as a live
 * co-op run. SaveToCurrentSlot and Save get a finished task carrying true, and TryWriteSaveToDisk
 * gets true, so callers treat the save as done. If the check or the task building fails, the
 * prefix returns true and the game saves as usual.
 */
using Cysharp.Threading.Tasks;
using DRGSMultiplayer.Game;
using HarmonyLib;

namespace DRGSMultiplayer.Patches
{
    // While a co-op run is live, the game's mid-run resume save is not taken.
    internal static class SessionFlowSaveGuard
    {
        private static bool _logged = false;

        internal static bool Active
        {
            // A throw while reading the seed flag counts as inactive, which leaves saving enabled.
            get { try { return Session.SeedActive; } catch { return false; } }
        }

        internal static void Note(string what)
        {
            // Only the first blocked call across the three hooks is logged.
            if (_logged) return;
            _logged = true;
            Plugin.Log.LogInfo("[coopsave] co-op run active: mid-run save blocked (" + what + "); further blocks not logged");
        }

        private static bool TryCompleted(ref UniTask<bool> result)
        {
            // A false return makes the prefix run the real save instead of handing back an empty
            // task.
            try { result = new UniTask<bool>(true); return result != null; }
            catch { return false; }
        }

        [HarmonyPatch(typeof(PCMidRunSaveManager), nameof(PCMidRunSaveManager.SaveToCurrentSlot))]
        internal static class SaveToCurrentSlot
        {
            static bool Prefix(ref UniTask<bool> __result)
            {
                try
                {
                    if (!SessionFlowSaveGuard.Active) return true;
                    SessionFlowSaveGuard.Note("SaveToCurrentSlot");
                    // The original is skipped only when a finished task was placed in __result.
                    return !SessionFlowSaveGuard.TryCompleted(ref __result);
                }
                catch { return true; }
            }
        }

        [HarmonyPatch(typeof(PCMidRunSaveManager), nameof(PCMidRunSaveManager.Save))]
        internal static class Save
        {
            static bool Prefix(ref UniTask<bool> __result)
            {
                try
                {
                    if (!SessionFlowSaveGuard.Active) return true;
                    SessionFlowSaveGuard.Note("Save");
                    return !SessionFlowSaveGuard.TryCompleted(ref __result);
                }
                catch { return true; }
            }
        }

        [HarmonyPatch(typeof(PCMidRunSaveManager), nameof(PCMidRunSaveManager.TryWriteSaveToDisk))]
        internal static class TryWriteSaveToDisk
        {
            /// <summary>
            /// TryWriteSaveToDisk is also hooked in SaveGuard, so both prefixes are attached to the
            /// same method.
            /// </summary>
            static bool Prefix(ref bool __result)
            {
                try
                {
                    if (!SessionFlowSaveGuard.Active) return true;
                    SessionFlowSaveGuard.Note("TryWriteSaveToDisk");
                    __result = true;
                    return false;
                }
                catch { return true; }
            }
        }
    }
}
