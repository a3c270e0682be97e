using System;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using DRGSMultiplayer.Game;
using DRGSMultiplayer.Net;
using DRGSMultiplayer.Patches;
using DRGSMultiplayer.UI;
using HarmonyLib;
using UnityEngine;

namespace DRGSMultiplayer;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BasePlugin
{
    public const string Guid = "drgs.multiplayer";
    public const string Name = "DRGS Multiplayer";
    public const string Version = "0.1.0";

    internal static ManualLogSource Log = null!;
    internal static Harmony Harmony = null!;

    internal static string ToggleKeyName = "F8";
    internal static string HostKeyName = "F9";
    internal static string LeaveKeyName = "F10";

    private ConfigEntry<string> _toggleKey = null!;
    private ConfigEntry<string> _hostKey = null!;
    private ConfigEntry<string> _leaveKey = null!;
    private ConfigEntry<bool> _showAtStart = null!;
    private ConfigEntry<float> _timeout = null!;
    private ConfigEntry<float> _heartbeat = null!;
    private ConfigEntry<int> _maxPlayers = null!;
    private ConfigEntry<int> _localPort = null!;
    private ConfigEntry<bool> _autoLocal = null!;

    /// <summary>1-based launch index; 1 hosts the loopback session, >=2 join it (set in <see cref="Load"/>).</summary>
    internal static int InstanceIndex = 1;

    // Instance detection. Named mutexes: mutex 1 = first instance (host), 2 = second (client), ...
    private static Mutex? _instanceMutex;

    private static int DetectInstance()
    {
        // Slots are tried in order, and the first name this process creates becomes its index. For
        // example, a second concurrent launch gets 2.
        for (int i = 1; i <= 8; i++)
        {
            try
            {
                // The Global\ prefix shares the name across sessions on the machine. created is
                // true only if no mutex with this name existed yet.
                var m = new Mutex(initiallyOwned: true, $@"Global\DRGSMP_Instance{i}", out bool created);
                if (created)
                {
                    _instanceMutex = m; // keep referenced for the whole process lifetime
                    return i;
                }
                // Another process already holds this slot. Release our handle and try the next
                // one.
                m.Dispose();
            }
            catch (UnauthorizedAccessException)
            {
                // Existing mutex we cannot open; treat as taken and keep scanning.
            }
            catch (Exception ex)
            {
                // Any other named-mutex failure: take this slot.
                Log.LogWarning($"[instance] mutex {i}: {ex.Message}");
                // Taking the slot means an index is always assigned, even when the mutex API
                // fails.
                return i;
            }
        }
        return 9; // overflow; should never happen in the loopback flow
    }

    public override void Load()
    {
        // Must be set first, because DetectInstance and ApplyPatches log through it.
        Log = base.Log;

        _toggleKey = Config.Bind("UI", "ToggleKey", "F8",
            "UnityEngine.KeyCode / InputSystem Key name that toggles the multiplayer overlay (F1..F12, Backslash, ...).");
        _hostKey = Config.Bind("UI", "HostKey", "F9",
            "Fallback hotkey to host a lobby (only active if IMGUI is unusable).");
        _leaveKey = Config.Bind("UI", "LeaveKey", "F10",
            "Fallback hotkey to leave the lobby (only active if IMGUI is unusable).");
        _showAtStart = Config.Bind("UI", "ShowAtStart", false,
            "Show the overlay when the game starts.");
        _timeout = Config.Bind("Net", "TimeoutSeconds", 5f,
            "Seconds without packets from a peer before it is considered disconnected.");
        _heartbeat = Config.Bind("Net", "HeartbeatSeconds", 1f,
            "Heartbeat interval.");
        _maxPlayers = Config.Bind("Lobby", "MaxPlayers", 4,
            new ConfigDescription("Max lobby size (host included).", new AcceptableValueRange<int>(2, 4)));
        _localPort = Config.Bind("Net", "LocalPort", 27777,
            new ConfigDescription("UDP port the loopback (same-PC test) host binds on 127.0.0.1.",
                new AcceptableValueRange<int>(1024, 65000)));
        _autoLocal = Config.Bind("Net", "AutoLocal", false,
            "Loopback test: instance 1 auto-hosts, instance 2 auto-joins on startup " +
            "(env DRGSMP_AUTOLOCAL=1 or a BepInEx/DRGSMP_AUTOLOCAL marker file also enables it).");

        // Config values are copied into statics once, at load time.
        ToggleKeyName = _toggleKey.Value;
        HostKeyName = _hostKey.Value;
        LeaveKeyName = _leaveKey.Value;
        NetManager.TimeoutSeconds = _timeout.Value;
        NetManager.HeartbeatInterval = _heartbeat.Value;
        LobbyManager.MaxMembers = _maxPlayers.Value;
        Overlay.Visible = _showAtStart.Value;
        NetManager.LocalPort = _localPort.Value;
        // Any one of the config entry, the environment variable or the marker file enables
        // loopback auto host/join.
        NetManager.AutoLocal = _autoLocal.Value
            || Environment.GetEnvironmentVariable("DRGSMP_AUTOLOCAL") == "1"
            || System.IO.File.Exists(System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "DRGSMP_AUTOLOCAL"));

        // Scripted smoke test. It relies on the auto loopback host/join, so it force-enables AutoLocal.
        Smoke.Init();
        // Smoke.Init must run before Smoke.Enabled is read.
        if (Smoke.Enabled) NetManager.AutoLocal = true;

        // Runs after AutoLocal is final so the log line reflects it. It must also finish before
        // the SaveGuard check below.
        InstanceIndex = DetectInstance();
        Log.LogInfo($"[instance] this is instance {InstanceIndex}"
            + (NetManager.AutoLocal ? " (AutoLocal)" : ""));

        Harmony = new Harmony(Guid);
        ApplyPatches();
        // SaveGuard's nested patches are applied explicitly and only on instances >= 2;
        // instance 1 hosts the real profile and must never be guarded.
        if (InstanceIndex >= 2) SaveGuard.Apply(Harmony);
        // Smoke-test harness hooks. Opt-in.
        if (Smoke.Enabled) SmokePatches.Apply(Harmony);
        UnityLogTap.Install();
        NetDriver.Create();
        Log.LogInfo($"{Name} {Version} loaded (overlay key: {ToggleKeyName})");
    }

    private static void ApplyPatches()
    {
        int ok = 0, failed = 0;
        // Only types carrying HarmonyPatch are picked up. SpawnAtGate has none, so it is reached
        // only through the two SpawnAt patch classes.
        foreach (var t in typeof(Plugin).Assembly.GetTypes())
        {
            if (t.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
            // These nested patches are left for SaveGuard.Apply.
            if (t.DeclaringType == typeof(SaveGuard)) continue; // applied explicitly post-load
            try
            {
                // Each class is patched in its own try, so one failed target does not stop the
                // rest.
                Harmony.CreateClassProcessor(t).Patch();
                ok++;
            }
            catch (Exception ex)
            {
                failed++;
                Log.LogError($"[patch] {t.Name} failed: {ex.GetBaseException().Message}");
            }
        }
        Log.LogInfo($"[patch] applied {ok} patch classes, {failed} failed");
    }
}
