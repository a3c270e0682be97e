/*
 * Creates one hidden behaviour that survives scene loads and, each frame, runs the hotkeys, the
 * network poll and then the feature updates in a fixed order, followed by the drawing calls in
 * OnGUI. Each call is wrapped so that an exception is logged and the rest of the frame still runs.
 */
using DRGSMultiplayer.Game;
using DRGSMultiplayer.Net;
using DRGSMultiplayer.UI;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace DRGSMultiplayer;

/// <summary>The plug-in's per-frame entry: a hidden, DontDestroyOnLoad behaviour running the hotkeys, the
/// network poll and every feature's Update, and the overlay/HUD/labels in OnGUI. Each step is guarded.</summary>
public class NetDriver : MonoBehaviour
{
    public NetDriver(IntPtr ptr) : base(ptr) { }

    internal static void Create()
    {
        // The type must be registered with IL2CPP before AddComponent can attach it to the object.
        ClassInjector.RegisterTypeInIl2Cpp<NetDriver>();
        var go = new GameObject("DRGSMP_NetDriver");
        go.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(go);
        go.AddComponent<NetDriver>();
    }

    /// <summary>
    /// Catching here stops one failing feature from skipping every step after it in the same frame.
    /// </summary>
    static void Step(string what, Action a)
    {
        try { a(); }
        catch (Exception e) { Plugin.Log.LogError($"[driver] {what}: {e}"); }
    }

    /// <summary>
    /// Key names come from config text and are parsed ignoring case; a name that is not a KeyCode
    /// never counts as pressed.
    /// </summary>
    static bool KeyDown(string name) => Enum.TryParse(name, true, out KeyCode k) && Input.GetKeyDown(k);

    void Update()
    {
        Step("hotkeys", () =>
        {
            if (KeyDown(Plugin.ToggleKeyName)) Overlay.Visible = !Overlay.Visible;
            if (!Overlay.Broken) return;
            if (KeyDown(Plugin.HostKeyName)) NetManager.Instance.Host();
            if (KeyDown(Plugin.LeaveKeyName)) NetManager.Instance.Leave();
        });
        Step("net", NetManager.Instance.Poll);
        Step("session", Session.Update);
        Step("flow", SessionFlow.Update);
        Step("objectives", ObjectiveSync.Update);
        Step("layout", MissionLayout.Update);
        Step("world", WorldObjectSync.Update);
        Step("terrain", TerrainSync.Update);
        Step("fx", WeaponFx.Update);
        Step("minimap", MinimapMarkers.Update);
        Step("smoke", Smoke.Update);
    }

    void OnGUI()
    {
        Step("overlay", Overlay.Draw);
        Step("hud", SessionFlow.DrawHud);
        Step("labels", ProxyManager.DrawLabels);
    }
}
