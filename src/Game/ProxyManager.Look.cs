/*
 * Loads a remote player's skin and swaps it onto their proxy, one step per call. Each call sets
 * the next retry time, finds the skin, and starts or restarts its Addressables load in the shared
 * Loads cache. It returns early until the load is done. Then it clones the prefab under the
 * proxy's Gfx and destroys the old children.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace DRGSMultiplayer.Game;

internal static partial class ProxyManager
{
    // Shows a remote player's skin: finds it in the local skin library, loads its prefab through
    // Addressables and clones it under the proxy in place of what it showed; retried while it loads or after a failure.
    static void ApplyLook(RemotePlayer rp, Look want, double now)
    {
        // The default retry is 0.5 s, used while the load is pending. A missing skin waits 10 s,
        // and failures wait 5 s.
        rp.NextLookTry = now + 0.5;
        var player = GameRefs.Player;
        var ctl = player != null ? player.SkinController : null;
        if (ctl == null || rp.Gfx == null) return;
        try
        {
            var sd = FindSkin(ctl, want);
            if (sd == null)
            {
                rp.NextLookTry = now + 10.0;
                Plugin.Log.LogWarning($"[proxy] skin '{want.Name}' of {rp.Id} is not in the local skin library");
                return;
            }
            // Loads are keyed by look, so proxies that want the same skin share one handle.
            if (!Loads.TryGetValue(want.Key, out var ld)) Loads[want.Key] = ld = new SkinLoad { Data = sd };
            if (!ld.Started || ld.Failed)
            {
                // The failed handle is released before a new load replaces it.
                if (ld.Failed) Addressables.Release(ld.Handle);
                ld.Started = true; ld.Failed = false;
                ld.Handle = Addressables.LoadAssetAsync<GameObject>(sd.PrefabRef);
            }
            if (!ld.Handle.IsDone) return;
            if (ld.Handle.Status != AsyncOperationStatus.Succeeded || ld.Handle.Result == null)
            {
                ld.Failed = true;
                rp.NextLookTry = now + 5.0;
                Plugin.Log.LogWarning($"[proxy] loading skin '{want.Name}' failed; retrying");
                return;
            }

            // The old children are listed before cloning and destroyed only after a clone
            // succeeds, so a failed clone keeps the current look.
            var old = new System.Collections.Generic.List<GameObject>();
            for (int i = 0; i < rp.Gfx.childCount; i++) old.Add(rp.Gfx.GetChild(i).gameObject);
            var gfx = player.gfxContainer;
            var local = ctl.ActiveSkin != null ? ctl.ActiveSkin.transform : gfx;
            if (gfx == null || !TryCloneInto(rp, ld.Handle.Result, gfx, player.transform, local, out var made))
            {
                rp.NextLookTry = now + 5.0;
                return;
            }
            foreach (var o in old) UnityEngine.Object.Destroy(o);
            CopyLighting(ctl, made);
            rp.IsClone = true;
            rp.LookShown = want.Key;
            Plugin.Log.LogInfo($"[proxy] showing skin '{want.Name}' for {rp.Id}");
        }
        catch (Exception e)
        {
            rp.NextLookTry = now + 5.0;
            Plugin.Log.LogError("[proxy] applying look failed: " + e.Message);
        }
    }
}
