/*
 * Runs the multiplayer side of a run once per frame through Update, which subscribes to NetManager
 * events once, refreshes game references, joins a pending Steam invite, and then, only while
 * connected, ticks stage events, any pending run start, the local state send and the remote
 * proxies, each in its own try block. The host picks the run seed and settings in the start-game
 * prefix and broadcasts them. Clients park the received settings until they are on the menu, then
 * apply them and press start through the UI with AllowClientStart set. The host relays PlayerState
 * and StageEvent packets to the other peers, replacing the owner with the actual sender. RunSeed
 * is shared state that Reseed reads; disconnect and OnRunEnd reset it to 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using DRGSMultiplayer.Net;
using HarmonyLib;
using UnityEngine;

namespace DRGSMultiplayer.Game;

/// <summary>
/// Orchestrates one multiplayer run: pumps the network, captures the local player at ~20Hz, drives remote player proxies,
/// and keeps level RNG synchronized via a per-run seed sent at RunStart.
/// </summary>
internal static class Session
{
    /// <summary>
    /// TickSend spaces packets by 1 / SendRate seconds, so 20 gives one PlayerState every 0.05 s.
    /// </summary>
    public const float SendRate = 20f;

    /// <summary>Run seed received/sent this run. 0 = no active session (menu).</summary>
    public static int RunSeed;

    /// <summary>Client-side gate: the start-game prefix lets the local client through only during the host-triggered start call.</summary>
    public static bool AllowClientStart;

    /// <summary>
    /// Status text is set by the run-start paths and cleared on disconnect or when a pending start
    /// expires.
    /// </summary>
    public static string Status = "";

    private static NetManager Net => NetManager.Instance;
    public static bool Connected => Net.IsConnected;
    /// <summary>
    /// Active needs at least one peer, so sends and stage events are skipped when connected alone.
    /// </summary>
    public static bool Active => Net.IsConnected && Net.Peers.Count > 0;
    /// <summary>
    /// Reseed checks this, so seeding is a no-op on the menu or offline.
    /// </summary>
    public static bool SeedActive => RunSeed != 0 && Net.IsConnected;

    private static bool _hooked;

    /// <summary>
    /// Update calls this every frame, so the flag keeps the handlers from being added again each
    /// time. A disconnect clears the seed, the pending start, the proxies and the status together.
    /// </summary>
    private static void Hook()
    {
        if (_hooked) return;
        _hooked = true;
        Net.OnMessage += OnMessage;
        Net.OnPeerLeft += id => ProxyManager.Remove(id);
        Net.OnDisconnected += _ => { RunSeed = 0; _pendingRunStart = null; ProxyManager.Clear(); Status = ""; };
    }

    public static void Update()
    {
        Hook();
        double now = NetManager.Now;

        try { GameRefs.Refresh(now); } catch (Exception e) { Plugin.Log.LogError("[session] refs: " + e.Message); }
        try { SteamLobbyFix.Tick(now); } catch (Exception e) { Plugin.Log.LogError("[session] lobbyfix: " + e.Message); }

        // The invite is cleared before joining so it is handled at most once, and it is dropped if
        // the manager is not Offline.
        if (SteamLobbyFix.PendingInviteLobby != 0ul)
        {
            ulong lobby = SteamLobbyFix.PendingInviteLobby;
            SteamLobbyFix.PendingInviteLobby = 0;
            if (Net.State == NetState.Offline) Net.Join(lobby);
        }

        if (!Connected)
        {
            // Resetting the edge flag means a stage already in progress counts as a new entry on
            // the next connection.
            if (_wasInStage) _wasInStage = false;
            return;
        }

        // Each tick has its own try block, so a failure in one still lets the later ones run in
        // the same frame.
        try { TickStage(); } catch (Exception e) { Plugin.Log.LogError("[session] stage: " + e); }
        try { TickPendingRunStart(now); } catch (Exception e) { Plugin.Log.LogError("[session] runstart: " + e); }
        try { TickSend(now); } catch (Exception e) { Plugin.Log.LogError("[session] send: " + e); }
        try { ProxyManager.Update(); } catch (Exception e) { Plugin.Log.LogError("[session] proxies: " + e); }
    }

    // ---------------------------------------------------------------- stage

    private static bool _wasInStage;
    /// <summary>
    /// int.MinValue means no stage has been announced since the last return to the menu.
    /// </summary>
    private static int _lastStageBegin = int.MinValue;

    /// <summary>
    /// StageBegin is sent only when InStage turns true and the stage index differs from the last
    /// one announced. For example, stage 2 is announced, a return to stage 2 without passing
    /// through state None is not, and stage 3 is.
    /// </summary>
    private static void TickStage()
    {
        bool inStage = GameRefs.InStage;
        if (inStage && !_wasInStage)
        {
            int stage = GameRefs.StageIndex;
            if (stage != _lastStageBegin)
            {
                _lastStageBegin = stage;
                SendStageEvent(StageEventKind.StageBegin, stage, GameRefs.LevelConfigName);
            }
        }
        if (!inStage && GameRefs.State == GameController.EGameState.None) _lastStageBegin = int.MinValue;
        _wasInStage = inStage;
    }

    /// <summary>
    /// The info string is turned from null into an empty string before it is written. Field order
    /// (sender id, kind byte, stage int, info string) must match the reader in OnMessage. The host
    /// broadcasts reliably, and a client sends to the host, which relays the event.
    /// </summary>
    public static void SendStageEvent(StageEventKind kind, int stage, string info)
    {
        if (!Active) return;
        if (info == null) info = "";
        Plugin.Log.LogInfo($"[session] local {kind} stage={stage} {info}");
        byte[] packet = Packet.Build(MsgType.StageEvent, w =>
        {
            w.Write(Net.LocalId);
            w.Write((byte)kind);
            w.Write(stage);
            w.Write(info);
        });
        if (Net.IsHost) Net.Broadcast(packet, true);
        else Net.SendToHost(packet, true);
    }

    // ---------------------------------------------------------------- run sync

    private sealed class RunStartMsg
    {
        /// <summary>
        /// Fields are written in HostBroadcastRunStart and read in OnMessage in this order, and the
        /// two must stay in step.
        /// </summary>
        public int Seed;
        public int Mission;
        public int MainMission;
        public int BiomeType;
        public string BiomeRef = "";
        public int Hazard;
        public string ChallengeSet = "";
        public string Challenge = "";
    }

    private static RunStartMsg? _pendingRunStart;
    /// <summary>
    /// Deadline in NetManager.Now seconds, set to 15 s after the RunStart arrives.
    /// </summary>
    private static double _pendingRunStartUntil;

    /// <summary>Start-game prefix: clients are blocked unless started by the host; a host with peers broadcasts the run start.</summary>
    public static bool OnStartGamePrefix()
    {
        // As a Harmony prefix, returning false skips the game's start method. Block logging is
        // throttled to one line per 0.5 s. A failed broadcast is only logged, and the host still
        // starts.
        var net = Net;
        if (net.IsClient)
        {
            if (AllowClientStart) return true;
            if (NetManager.Now - _lastBlockLog > 0.5) { _lastBlockLog = NetManager.Now; Plugin.Log.LogInfo("[session] start blocked: waiting for host to start the run"); }
            Status = "Waiting for host to start the run...";
            return false;
        }
        if (net.IsHost && net.Peers.Count > 0)
        {
            try { HostBroadcastRunStart(); }
            catch (Exception e) { Plugin.Log.LogError("[session] RunStart broadcast failed: " + e); }
        }
        else RunSeed = 0;
        return true;
    }

    /// <summary>
    /// RunSeed is stored before the broadcast, so the host's own Reseed calls use the same seed as
    /// the clients. A missing biome is sent as type -1 with an empty ref name.
    /// </summary>
    private static void HostBroadcastRunStart()
    {
        var rs = GameRefs.RunSettings;
        if (rs == null) { Plugin.Log.LogError("[session] no RunSettingsManager; cannot sync run start"); return; }

        int seed;
        // Next(1, int.MaxValue) yields 1 to int.MaxValue - 1, so the seed never takes the 0 that
        // means "no session".
        do { seed = new System.Random().Next(1, int.MaxValue); } while (seed == 0);
        RunSeed = seed;

        var biome = rs.BiomeLevelData;
        var msg = new RunStartMsg
        {
            Seed = seed,
            Mission = (int)rs.MissionType,
            MainMission = (int)rs.MainMissionType,
            BiomeType = biome != null ? (int)biome.BiomeType : -1,
            BiomeRef = biome != null ? biome.RefName ?? "" : "",
            Hazard = rs.HazardLevelIndex,
        };

        // A failure while reading the challenge only leaves the names empty, which clients treat
        // as no challenge.
        try
        {
            var cm = rs.challengeManager;
            if (cm != null)
            {
                var set = cm.CurrentChallengeSet;
                var ch = cm.CurrentChallenge;
                msg.ChallengeSet = set != null ? set.name ?? "" : "";
                msg.Challenge = ch != null ? ch.name ?? "" : "";
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("[session] reading the current challenge failed: " + e.Message); }

        try
        {
            // This is only a warning, and the broadcast still goes out.
            if (rs.IsMutatorRun || rs.FixedRunInstance != null || rs.IsMidRunSave)
                Plugin.Log.LogWarning("[session] mutator/fixed/mid-run starts are not synced yet; clients may get a different map");
        }
        catch { }

        byte[] packet = Packet.Build(MsgType.RunStart, w =>
        {
            w.Write(msg.Seed); w.Write(msg.Mission); w.Write(msg.MainMission); w.Write(msg.BiomeType);
            w.Write(msg.BiomeRef); w.Write(msg.Hazard); w.Write(msg.ChallengeSet); w.Write(msg.Challenge);
        });
        // Reliable delivery, since a lost RunStart would leave the client waiting on the menu.
        Net.Broadcast(packet, true);
        Status = "Run started (seed " + seed + ")";
        Plugin.Log.LogInfo($"[session] RunStart sent: seed={seed} mission={msg.Mission} main={msg.MainMission} biome={msg.BiomeRef}/{msg.BiomeType} haz={msg.Hazard} challenge={msg.ChallengeSet}/{msg.Challenge}");
    }

    /// <summary>
    /// The pending start is dropped after its deadline. Otherwise it waits until GC and RunSettings
    /// exist and the state is None. It is cleared before ApplyRunStart, so an exception there is
    /// not retried every frame.
    /// </summary>
    private static void TickPendingRunStart(double now)
    {
        if (_pendingRunStart == null) return;
        if (now > _pendingRunStartUntil)
        {
            Plugin.Log.LogWarning("[session] pending RunStart expired (not in menu / services missing)");
            _pendingRunStart = null;
            Status = "";
            return;
        }
        if (GameRefs.GC == null || GameRefs.RunSettings == null) return;
        if (GameRefs.State != GameController.EGameState.None) return; // wait until back on the menu
        var m = _pendingRunStart;
        _pendingRunStart = null;
        ApplyRunStart(m);
    }

    private static void ApplyRunStart(RunStartMsg m)
    {
        var rs = GameRefs.RunSettings;
        var gc = GameRefs.GC!;
        // Falls back to the controller's UI manager when GameRefs has none.
        var ui = GameRefs.UI ?? gc.uiManager;
        Plugin.Log.LogInfo($"[session] applying RunStart seed={m.Seed} mission={m.Mission} main={m.MainMission} biome={m.BiomeRef}/{m.BiomeType} haz={m.Hazard} challenge={m.ChallengeSet}/{m.Challenge}");

        // A missing biome aborts before any run settings are changed.
        var biome = FindBiome(rs, m.BiomeRef, m.BiomeType);
        if (biome == null) { Plugin.Log.LogError($"[session] biome '{m.BiomeRef}' ({m.BiomeType}) not found; cannot start"); Status = "Run start failed: unknown biome"; return; }

        FindChallenge(rs, m.ChallengeSet, m.Challenge, out var set, out var ch);
        // Empty names mean no challenge. Only a non-empty name that cannot be resolved aborts the
        // start.
        if ((m.ChallengeSet.Length > 0 && set == null) || (m.Challenge.Length > 0 && ch == null))
        { Plugin.Log.LogError($"[session] challenge '{m.ChallengeSet}'/'{m.Challenge}' not found; cannot start"); Status = "Run start failed: unknown challenge"; return; }

        PrepareRun(rs, (EMissionType)m.Mission, (EMainMissionType)m.MainMission, set, ch, biome, m.Hazard);
        RunSeed = m.Seed;
        Status = "Run started by host (seed " + m.Seed + ")";

        // Enter the same button flow the host runs; the start prefix lets it through while this flag is set.
        AllowClientStart = true;
        // The flag is true only for this call, so OnStartGamePrefix lets this start through. The
        // finally block resets it even if the button handler throws.
        try { ui.OnStartGameButton(); }
        finally { AllowClientStart = false; }
    }

    /// <summary>Applies challenge, mission, biome and hazard to the run settings.</summary>
    internal static void PrepareRun(RunSettingsManager rs, EMissionType mission, EMainMissionType main, ChallengeDataSet? set, ChallengeData? ch, BiomeLevelData biome, int hazard)
    {
        // Without a challenge manager both challenge calls are skipped. A failing
        // SetMainMissionType is only logged, so biome and hazard are still applied.
        var cm = rs.challengeManager;
        if (cm != null) cm.SetChallengeDataSet(set);
        rs.PrepNewRun(mission, ch);
        try { rs.SetMainMissionType(main); } catch (Exception e) { Plugin.Log.LogWarning("[session] SetMainMissionType: " + e.Message); }
        if (cm != null) cm.SetChallengeData(ch, main);
        rs.SetBiomeLevelData(biome);
        rs.SetHazardLevel(hazard);
    }

    /// <summary>Looks the set up by name; the challenge is searched in that set first, then in any set.</summary>
    internal static void FindChallenge(RunSettingsManager rs, string setName, string chName, out ChallengeDataSet? set, out ChallengeData? ch)
    {
        set = null; ch = null;
        // With both names empty, both outputs stay null, meaning no challenge.
        if (string.IsNullOrEmpty(setName) && string.IsNullOrEmpty(chName)) return;
        var arr = rs.challengeManager?.challengeDataSetCollection?.ChallengeDataSet;
        if (arr == null) return;
        // The first set with a matching name wins.
        if (!string.IsNullOrEmpty(setName))
            for (int i = 0; i < arr.Length && set == null; i++)
                if (arr[i] != null && arr[i].name == setName) set = arr[i];
        if (string.IsNullOrEmpty(chName)) return;
        // The named set is searched first. If the challenge is not there, or no set matched, every
        // set is scanned, and ch stays null if nothing matches.
        ch = FindIn(set, chName);
        for (int i = 0; i < arr.Length && ch == null; i++) ch = FindIn(arr[i], chName);
    }

    /// <summary>
    /// Returns the first challenge whose name matches, or null when the set or its Data array is
    /// null.
    /// </summary>
    private static ChallengeData? FindIn(ChallengeDataSet? set, string chName)
    {
        var data = set?.Data;
        if (data == null) return null;
        for (int i = 0; i < data.Length; i++)
            if (data[i] != null && data[i].name == chName) return data[i];
        return null;
    }

    private static BiomeLevelData? FindBiome(RunSettingsManager rs, string refName, int type)
    {
        var col = rs.biomeLevelDataCollection;
        if (col == null) return null;
        // A ref-name match takes priority over the biome type.
        if (!string.IsNullOrEmpty(refName))
        {
            var arr = col.Data;
            if (arr != null)
                for (int i = 0; i < arr.Length; i++)
                {
                    var b = arr[i];
                    if (b != null && b.RefName == refName) return b;
                }
        }
        // Type -1 (no biome on the host) skips the lookup. An exception from Get is swallowed and
        // yields null.
        if (type >= 0)
        {
            try { return col.Get((EBiomeType)type); } catch { }
        }
        return null;
    }

    /// <summary>
    /// Time of the last "start blocked" log line, used to throttle it.
    /// </summary>
    private static double _lastBlockLog;

    // ---------------------------------------------------------------- rng

    /// <summary>
    /// Seeds UnityEngine.Random from the run seed and a per-call-site salt, so every peer rolls the same values.
    /// </summary>
    public static void Reseed(int salt, string where)
    {
        if (!SeedActive) return;
        // int arithmetic, which wraps in the default unchecked context. For example, RunSeed 1000
        // with salt 7 gives 31007 on every peer.
        int seed = RunSeed * 31 + salt;
        UnityEngine.Random.InitState(seed);
        Plugin.Log.LogInfo($"[session] Random.InitState({seed}) before {where}");
    }

    // ---------------------------------------------------------------- send

    private static double _nextSend;
    /// <summary>
    /// The previous in-stage position and time, used to estimate velocity.
    /// </summary>
    private static Vector3 _lastPos;
    private static double _lastPosT;

    private static void TickSend(double now)
    {
        if (!Active || now < _nextSend) return;
        // The next send time advances before the player check, so a missing player still waits a
        // full interval.
        _nextSend = now + 1.0 / SendRate;

        var player = GameRefs.Player;
        if (player == null) return;

        bool inStage = GameRefs.InStage;
        var ps = new PState
        {
            T = (float)now,
            Stage = GameRefs.StageIndex,
            GameState = (byte)((int)GameRefs.State + 1),
        };

        if (inStage)
        {
            var tr = player.transform;
            ps.Pos = tr.position;

            double dt = now - _lastPosT;
            // Velocity is computed only when a previous sample exists and the gap is between 0.001
            // and 0.5 s. At 20 Hz, dt is about 0.05, so moving 0.3 units gives 6 units/s.
            // Otherwise Vel stays unset.
            if (_lastPosT > 0 && dt > 0.001 && dt < 0.5) ps.Vel = (ps.Pos - _lastPos) / (float)dt;
            _lastPos = ps.Pos;
            _lastPosT = now;

            // Flag bits: 1 in stage, 2 alive, 4 animator idle, 8 SessionFlow.Waiting.
            ps.Flags |= 1;
            try
            {
                var gfx = player.gfxContainer;
                // Prefers the graphics container's yaw and falls back to the transform's.
                ps.Yaw = gfx != null ? gfx.eulerAngles.y : tr.eulerAngles.y;
            }
            catch { ps.Yaw = tr.eulerAngles.y; }

            // If IsAlive throws, the player is reported alive.
            try { if (player.IsAlive) ps.Flags |= 2; } catch { ps.Flags |= 2; }
            if (SessionFlow.Waiting) ps.Flags |= 8;
            try { ps.Hp = player.NormalizedHp; } catch { ps.Hp = 1f; }

            try
            {
                var anim = player.SkinController != null ? player.SkinController.Animator : null;
                if (anim != null)
                {
                    ps.MoveSpeed = anim.GetFloat(WalkPlayerAnimator.ID_MOVESPEED);
                    if (anim.GetBool(WalkPlayerAnimator.ID_IDLE)) ps.Flags |= 4;
                }
            }
            catch { ps.MoveSpeed = ps.Vel.magnitude; }
        }
        else
        {
            // Clearing the sample time makes the first sample after re-entering a stage skip
            // velocity.
            _lastPosT = 0;
        }

        ulong me = Net.LocalId;
        byte[] packet = Packet.Build(MsgType.PlayerState, w => ps.Write(w, me));
        // Unreliable delivery, since a newer state soon replaces a lost one.
        if (Net.IsHost) Net.Broadcast(packet, false);
        else Net.SendToHost(packet, false);
    }

    // ---------------------------------------------------------------- recv

    private static void OnMessage(ulong from, byte type, BinaryReader r)
    {
        try
        {
            switch ((MsgType)type)
            {
                case MsgType.PlayerState:
                {
                    var s = PState.Read(r, out ulong owner);
                    if (Net.IsHost)
                    {
                        // The host uses the transport sender as the owner instead of the id inside
                        // the packet, then relays to everyone except that sender.
                        owner = from;
                        byte[] fwd = Packet.Build(MsgType.PlayerState, w => s.Write(w, owner));
                        Net.Broadcast(fwd, false, except: from);
                    }
                    // Owner 0 and the local id are ignored, so no proxy is made for the local
                    // player.
                    if (owner != 0 && owner != Net.LocalId) ProxyManager.OnState(owner, s);
                    break;
                }
                case MsgType.RunStart:
                {
                    // Only clients apply RunStart, and the host has already started.
                    if (Net.IsHost) break;
                    var m = new RunStartMsg
                    {
                        Seed = r.ReadInt32(),
                        Mission = r.ReadInt32(),
                        MainMission = r.ReadInt32(),
                        BiomeType = r.ReadInt32(),
                        BiomeRef = r.ReadString(),
                        Hazard = r.ReadInt32(),
                        ChallengeSet = r.ReadString(),
                        Challenge = r.ReadString(),
                    };
                    var state = GameRefs.State;
                    // A client mid-run rejects the start. With no GC yet, it is parked and waits
                    // for services.
                    if (GameRefs.GC != null && state != GameController.EGameState.None)
                    {
                        Plugin.Log.LogWarning($"[session] RunStart received while in state {state}; ignoring (finish/abort your run and ask the host to restart)");
                        Status = $"Host started a run while you were busy (state {state})";
                        break;
                    }
                    _pendingRunStart = m;
                    _pendingRunStartUntil = NetManager.Now + 15.0;
                    // Tried at once, so a client already on the menu starts in the same frame.
                    TickPendingRunStart(NetManager.Now);
                    break;
                }
                case MsgType.StageEvent:
                {
                    ulong owner = r.ReadUInt64();
                    var kind = (StageEventKind)r.ReadByte();
                    int stage = r.ReadInt32();
                    string info = r.ReadString();
                    if (Net.IsHost)
                    {
                        owner = from;
                        byte[] fwd = Packet.Build(MsgType.StageEvent, w => { w.Write(owner); w.Write((byte)kind); w.Write(stage); w.Write(info); });
                        Net.Broadcast(fwd, true, except: from);
                    }
                    // The host skips its own relayed events here, after forwarding them.
                    if (owner == Net.LocalId) break;
                    string who = Net.Peers.TryGetValue(owner, out var peer) ? peer.Name : owner.ToString();
                    Plugin.Log.LogInfo($"[session] peer {who}: {kind} stage={stage} {info}");
                    // Level config names are compared only when both peers are in the same stage,
                    // and only logged when they differ.
                    if (kind == StageEventKind.StageBegin && stage == GameRefs.StageIndex && GameRefs.InStage)
                    {
                        string mine = GameRefs.LevelConfigName;
                        if (!string.IsNullOrEmpty(info) && !string.IsNullOrEmpty(mine) && info != mine)
                            Plugin.Log.LogWarning($"[session] level config mismatch on stage {stage}: mine={mine} theirs={info} (maps will differ)");
                    }
                    break;
                }
            }
        }
        catch (Exception e)
        {
            // A malformed or failing message is logged and dropped without affecting later
            // messages.
            Plugin.Log.LogError($"[session] message {type} from {from}: {e}");
        }
    }

    /// <summary>
    /// RunEnd goes out while peers are still connected. The seed is then cleared, so later Reseed
    /// calls do nothing until the next RunStart.
    /// </summary>
    public static void OnRunEnd()
    {
        SendStageEvent(StageEventKind.RunEnd, GameRefs.StageIndex, "");
        RunSeed = 0;
        PauseState.Reset();
        ProxyManager.Clear();
    }
}
