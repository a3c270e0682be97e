using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP.Utils;
using DRGSMultiplayer.Game;
using DRGSMultiplayer.Net;
using System;
using UnityEngine;

namespace DRGSMultiplayer.UI;

internal static class Overlay
{
    /// <summary>
    /// Set once three draw calls have thrown, and never cleared here, so the overlay stays off for
    /// the rest of the session.
    /// </summary>
    public static bool Visible;
    public static bool Broken;
    private static int _errors;

    private static float _x, _y;
    private const float Width = 460f;
    private const float Pad = 10f;
    private const float Row = 24f;
    private static string _lobbyInput = "";
    private static float _contentHeight = 300f;

    public static void Draw()
    {
        if (!Visible || Broken) return;
        try
        {
            DrawInner();
        }
        catch (Exception ex)
        {
            // The count covers all frames and is never reset. The first two failures only log the
            // message; the third logs the full exception and disables drawing.
            if (++_errors >= 3)
            {
                Broken = true;
                Plugin.Log.LogError("[ui] IMGUI unusable, disabling overlay (hotkeys fallback active): " + ex);
            }
            else
            {
                Plugin.Log.LogWarning("[ui] IMGUI error: " + ex.Message);
            }
        }
    }

    private static void DrawInner()
    {
        // Scale with resolution (900p = 1.0).
        float scale = Mathf.Max(1f, Screen.height / 900f);
        // Everything below is laid out in 900-pixel-high units and then scaled. At 1440 px the
        // scale is 1.6. Screens shorter than 900 px keep a scale of 1, so the panel is never
        // shrunk.
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));

        var net = NetManager.Instance;
        var lobby = net.Lobby;
        // Uses the height measured on the previous repaint (300 before the first one), so the box
        // lags the content by one frame when rows appear or vanish.
        GUI.Box(new Rect(Pad, Pad, Width, _contentHeight + 20f),
            "DRGS Multiplayer " + Plugin.Version
            + "  [inst " + NetManager.InstanceIndex + " | " + net.TransportName
            + "]  (toggle: " + Plugin.ToggleKeyName + ")");
        _x = 20f; _y = 36f;

        if (!net.SteamReady)
            Label("Steam not ready: " + (net.SteamError ?? "waiting..."));

        Label($"You: {net.LocalName}  ({net.LocalId})");
        Label($"State: {net.State}   |   {(net.IsLoopback ? net.LoopbackStatus : lobby.Status)}");
        if (!string.IsNullOrEmpty(net.LastError))
            Label("Last error: " + net.LastError);
        // Hides the lobby error when it is the same text as the net error, so one message is not
        // shown twice.
        if (!string.IsNullOrEmpty(lobby.LastError) && lobby.LastError != net.LastError)
            Label("Lobby: " + lobby.LastError);

        if (net.IsConnected)
        {
            Label($"Co-op: {GameRefs.State}  stage {GameRefs.StageIndex}  seed {Session.RunSeed}"
                + (PauseState.Suppressed > 0 ? "  [pause suppressed]" : ""));
            // Sync status lines, always on screen while connected.
            if (!string.IsNullOrEmpty(Session.Status))
                Label(Session.Status);
            Label(SessionFlow.StatusLine);
            Label(WeaponFx.StatusLine);
            Label(ObjectiveSync.StatusLine);
            Label(MissionLayout.StatusLine);
            Label(WorldObjectSync.StatusLine);
            if (net.IsClient)
                Label("Client: the host starts runs (pick your dwarf, then wait in the menu).");
        }

        // Only the Offline state counts as disconnected, so connecting and connected states both
        // disable the host and join buttons.
        bool disconnected = net.State == NetState.Offline;
        float bw = 216f;
        if (Button("Host (friends only)", _x, bw, disconnected && net.SteamReady)) net.Host();
        if (Button("Leave", _x + bw + 8f, bw, !disconnected)) net.Leave();
        _y += 30f;

        // Same-PC two-instance test path.
        Label($"Local test  (127.0.0.1:{NetManager.LocalPort}, instance {NetManager.InstanceIndex}"
            + (NetManager.AutoLocal ? ", auto" : "") + ")");
        if (Button("Local Host", _x, bw, disconnected)) net.HostLocal();
        if (Button("Local Join", _x + bw + 8f, bw, disconnected)) net.JoinLocal();
        _y += 30f;

        if (net.IsLoopback)
        {
            // Loopback members are logical IDs, not SteamIDs: no names / lobbies.
            Label($"Peers ({net.Peers.Count}):");
            foreach (var kv in net.Peers)
                Label($"  {kv.Value.Name} ({kv.Key})" + (kv.Value.Direct ? $"   hb {kv.Value.Age:0.0}s" : "   (relayed)"));
        }

        if (lobby.InLobby)
        {
            GUI.Label(new Rect(_x, _y, Width - 90f, Row), "Lobby ID: " + lobby.LobbyId.ToString());
            // At x = 20 + 460 - 20 - 64 = 396, the 64-wide button ends at 460, inside the box,
            // which spans 10 to 470.
            if (Button("Copy", _x + Width - 20f - 64f, 64f, true))
                Clipboard.Set(lobby.LobbyId.ToString());
            _y += 28f;

            Label($"Members ({lobby.Members.Count}/{LobbyManager.MaxMembers}):");
            foreach (var id in lobby.Members)
            {
                string line = "  " + SteamCtx.NameOf(id);
                if (id == lobby.OwnerId) line += " [host]";
                if (id == net.LocalId) line += " (you)";
                else if (net.Peers.TryGetValue(id, out var peer))
                    line += peer.Direct ? $"   hb {peer.Age:0.0}s" : "   (relayed)";
                else if (net.IsConnected)
                    line += "   (not connected)";
                Label(line);
            }
        }
        if (disconnected && net.SteamReady)
        {
            _y += 4f;
            Label("Friends in a lobby:");
            if (lobby.FriendLobbies.Count == 0)
                Label("  (none found)");
            int shown = 0;
            foreach (var fl in lobby.FriendLobbies)
            {
                // The post-increment lets through the first six lobbies only; the rest are not
                // listed.
                if (shown++ >= 6) break;
                // Join needs an exact version match, so a lobby with no mod version is listed but
                // cannot be joined.
                bool versionOk = fl.ModVersion == Plugin.Version;
                string tag = string.IsNullOrEmpty(fl.ModVersion) ? "no mod/unknown" : "v" + fl.ModVersion;
                GUI.Label(new Rect(_x, _y, Width - 90f, Row), $"  {fl.FriendName}  [{tag}]");
                if (Button("Join", _x + Width - 20f - 64f, 64f, versionOk && !lobby.Busy))
                    net.Join(fl.LobbyId);
                _y += Row;
            }
            _y += 4f;
            GUI.Label(new Rect(_x, _y, Width - 160f, Row), "Join by lobby ID (clipboard)");
            if (Button("Paste+Join", _x + Width - 20f - 134f, 134f, !lobby.Busy))
            {
                // A null clipboard becomes an empty string, which fails to parse and only logs a
                // warning.
                _lobbyInput = (Clipboard.Get() ?? "").Trim();
                if (ulong.TryParse(_lobbyInput, out ulong lobbyId)) net.Join(lobbyId);
                else Plugin.Log.LogWarning($"[ui] clipboard is not a lobby ID: '{_lobbyInput}'");
            }
            _y += Row;
        }

        Finish();
    }

    /// <summary>Record content height on repaint (scaled coordinates) for the background box.</summary>
    private static void Finish()
    {
        // For example, if _y ends at 336, the content height is 316 and the box drawn from y = 10
        // is 336 tall.
        float rawHeight = _y - Pad;
        // Only the Repaint pass updates the stored height, so other event passes over the same
        // rows cannot change it.
        if (Event.current != null && Event.current.type == EventType.Repaint)
            _contentHeight = Mathf.Max(60f, rawHeight - Pad);
    }

    private static void Label(string s)
    {
        GUI.Label(new Rect(_x, _y, Width - 20f, Row), s);
        // Rows advance 22 units while each label rect is 24 high, so neighbouring rects overlap by
        // 2.
        _y += 22f;
    }

    private static bool Button(string text, float x, float width, bool enabled)
    {
        // The previous enabled state is restored, so a disabled button does not grey out the
        // controls drawn after it. The result is also masked with enabled, so a disabled button
        // never reports a click.
        bool prev = GUI.enabled;
        GUI.enabled = enabled;
        bool clicked = GUI.Button(new Rect(x, _y, width, Row), text);
        GUI.enabled = prev;
        return clicked && enabled;
    }
}
