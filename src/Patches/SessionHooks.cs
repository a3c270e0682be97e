using System;
using DRGSMultiplayer.Game;
using HarmonyLib;

namespace DRGSMultiplayer.Patches
{
    // The menu's START: clients wait for the host; a host with peers broadcasts the run start.
    [HarmonyPatch(typeof(UIManager), nameof(UIManager.OnStartGameButton))]
    internal static class Session_OnStartGameButton
    {
        /// <summary>
        /// Returning false keeps the game from starting the run; an exception falls back to the
        /// normal start.
        /// </summary>
        static bool Prefix()
        {
            try { return Session.OnStartGamePrefix(); }
            catch (Exception e)
            {
                Plugin.Log.LogError("[patch] UIManager.OnStartGameButton: " + e);
                return true;
            }
        }
    }

    // The run is over: the session tells its peers and forgets its seed and proxies.
    [HarmonyPatch(typeof(GameController), nameof(GameController.OnCoreRunEnd))]
    internal static class Session_OnCoreRunEnd
    {
        /// <summary>
        /// Runs after the game's own run-end handling.
        /// </summary>
        static void Postfix()
        {
            try { Session.OnRunEnd(); }
            catch (Exception e) { Plugin.Log.LogError("[patch] OnCoreRunEnd (session): " + e); }
        }
    }
}
