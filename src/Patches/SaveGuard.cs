/*
 * Stops this game instance from writing or deleting saves. Each nested class hooks one save,
 * rotate, delete or preferences method with a prefix that skips the original and records the first
 * block through Note. Where the method returns a value, the prefix hands back success, either true
 * or a task from Completed, so callers go on as if the work had been done. Apply patches the
 * nested classes one at a time and counts the results, so a hook whose target can't be patched is
 * logged without stopping the rest.
 */
using System;
using Cysharp.Threading.Tasks;
using DRS.Persistence;
using HarmonyLib;

namespace DRGSMultiplayer.Patches
{
    internal static class SaveGuard
    {
        /// <summary>
        /// Shared by every hook, so only the first blocked call across all of them is logged.
        /// </summary>
        private static bool _logged = false;

        public static void Apply(Harmony harmony)
        {
            int applied = 0, failed = 0;
            // The nested classes are internal, which reflection reports as non-public, so both
            // flags are needed to find them.
            foreach (Type t in typeof(SaveGuard).GetNestedTypes(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
            {
                if (t.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                // Each class is patched in its own try, so a target that can't be patched only
                // raises failed and the loop goes on; GetBaseException gives the innermost cause
                // for the log.
                try { harmony.CreateClassProcessor(t).Patch(); applied++; }
                catch (Exception e) { failed++; Plugin.Log.LogError("[saveguard] " + t.Name + " failed: " + e.GetBaseException().Message); }
            }
            Plugin.Log.LogInfo($"[saveguard] instance {Plugin.InstanceIndex}: save writes disabled ({applied} hooks, {failed} failed)");
        }

        private static void Note(string what)
        {
            if (_logged) return;
            _logged = true;
            Plugin.Log.LogInfo($"[saveguard] instance {Plugin.InstanceIndex}: blocked first write ({what}); further blocks not logged");
        }

        // A completed UniTask, or null if one can't be built.
        private static UniTask Completed()
        {
            // The catch keeps a failure in building the task from being thrown out of a prefix.
            try { return new UniTask(); } catch { return null; }
        }

        [HarmonyPatch(typeof(PCSaveFileManager), nameof(PCSaveFileManager.PerformSave))]
        internal static class PerformSave
        {
            static bool Prefix(ref bool __result)
            {
                SaveGuard.Note("PerformSave");
                // The caller is told the save succeeded even though nothing was written.
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(PCSaveFileManager), nameof(PCSaveFileManager.RotateSaveFile))]
        internal static class RotateSaveFile
        {
            /// <summary>
            /// Methods with no return value are simply skipped.
            /// </summary>
            static bool Prefix() { SaveGuard.Note("RotateSaveFile"); return false; }
        }

        [HarmonyPatch(typeof(PCSaveFileManager), nameof(PCSaveFileManager.DeleteSaveSlot))]
        internal static class DeleteSaveSlot
        {
            static bool Prefix() { SaveGuard.Note("DeleteSaveSlot"); return false; }
        }

        [HarmonyPatch(typeof(PCSaveFileManager), nameof(PCSaveFileManager.WriteToDisk))]
        internal static class WriteToDisk
        {
            static bool Prefix(ref bool __result)
            {
                SaveGuard.Note("WriteToDisk");
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(PCMidRunSaveManager), nameof(PCMidRunSaveManager.TryWriteSaveToDisk))]
        internal static class TryWriteSaveToDisk
        {
            static bool Prefix(ref bool __result)
            {
                SaveGuard.Note("TryWriteSaveToDisk");
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(PCMidRunSaveManager), nameof(PCMidRunSaveManager.DeleteSave))]
        internal static class MidRunDeleteSave
        {
            static bool Prefix(ref UniTask __result)
            {
                SaveGuard.Note("MidRun.DeleteSave");
                // The caller gets whatever Completed produced, which may be null.
                __result = SaveGuard.Completed();
                return false;
            }
        }

        [HarmonyPatch(typeof(PCMidRunSaveManager), nameof(PCMidRunSaveManager.DeleteSaveForCurrentSlot))]
        internal static class MidRunDeleteSaveForCurrentSlot
        {
            static bool Prefix(ref UniTask __result)
            {
                SaveGuard.Note("MidRun.DeleteSaveForCurrentSlot");
                __result = SaveGuard.Completed();
                return false;
            }
        }

        [HarmonyPatch(typeof(FundayGames.LocalPrefs.LocalPrefs), nameof(FundayGames.LocalPrefs.LocalPrefs.Save))]
        internal static class LocalPrefsSave
        {
            /// <summary>
            /// Preference saves are blocked too, so LocalPrefs changes made by this instance are
            /// not saved.
            /// </summary>
            static bool Prefix() { SaveGuard.Note("LocalPrefs.Save"); return false; }
        }
    }
}
