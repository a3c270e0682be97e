/*
 * Keeps static references to a GameController and the services it holds, filled either by an
 * outside call to Capture or by Refresh, which searches the scene at most once every two seconds
 * until GC and Player are both set. State, StageIndex and LevelConfigName wrap their reads in
 * try/catch and fall back to -1 or an empty string, so callers can poll them without null checks.
 * Clear nulls every reference, after which Refresh searches again.
 */
using System;
using DRGSMultiplayer.Net;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace DRGSMultiplayer.Game
{
    /// <summary>
    /// Cached references to the game's controller singletons, plus helpers that read
    /// the current game state, stage and level config from them.
    /// </summary>
    internal static class GameRefs
    {
        public static GameController GC;
        public static Player Player;
        public static UIManager UI;
        public static RunSettingsManager RunSettings;
        public static RunStateManager RunState;
        public static MapGenerator Map;

        static double _nextFind;

        /// <summary>
        /// Only GC and Player are required, so UI, Map, RunSettings and RunState may still be null
        /// when this is true.
        /// </summary>
        public static bool Ready => GC != null && Player != null;

        public static void Capture(GameController gc, UIManager ui, MapGenerator map, Player player,
                                   RunSettingsManager rs, RunStateManager rst)
        {
            GC = gc; UI = ui; Map = map; Player = player; RunSettings = rs; RunState = rst;
            Plugin.Log.LogInfo($"[refs] captured GameController services (player={player != null}, rs={rs != null}, rst={rst != null})");
        }

        public static void Clear()
        {
            GC = null; Player = null; UI = null; RunSettings = null; RunState = null; Map = null;
            Plugin.Log.LogInfo("[refs] cleared");
        }

        public static void Refresh(double now)
        {
            if (Ready) return; // already good
            if (now < _nextFind) return;
            // The next-search time is set before searching, so a failed or throwing search also
            // waits two seconds; for example, a miss at now=10.0 allows the next try at 12.0.
            _nextFind = now + 2.0;
            try
            {
                var found = UnityEngine.Object.FindFirstObjectByType(Il2CppType.Of<GameController>());
                var gc = found != null ? found.TryCast<GameController>() : null;
                if (gc == null) return;
                // All six slots are filled from fields of the one controller found.
                Capture(gc, gc.uiManager, gc.mapGenerator, gc.player, gc.runSettingsManager, gc.runStateManager);
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[refs] find failed: {ex.Message}"); }
        }

        public static GameController.EGameState State
        {
            // -1 cast to the enum stands for "no state" when there is no controller or the read
            // throws.
            get { try { return GC != null ? GC.State : (GameController.EGameState)(-1); } catch { return (GameController.EGameState)(-1); } }
        }

        /// <summary>
        /// Each State read is guarded separately, so a missing controller simply gives false.
        /// </summary>
        public static bool InStage => State == GameController.EGameState.InLevel || State == GameController.EGameState.Paused;
        public static int StageIndex { get { try { return RunState != null ? RunState.CurrentStageIndex : -1; } catch { return -1; } } }
        public static string LevelConfigName
        {
            get { try { var c = RunState?.CurrentLevelConfig; return c != null ? c.name : ""; } catch { return ""; } }
        }
    }
}
