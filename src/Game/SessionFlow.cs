/*
 * Coordinates co-op run transitions on the Unity thread: gated transitions wait for every
 * participant, the run ends when all are downed, and peers leaving the run are tracked. Clients
 * report readiness to the host with GateReady; the host records it in HostGate entries keyed by
 * kind and stage, evaluates them on each report and every 0.25 s, and broadcasts GateProceed. Both
 * sides then set one pending proceed that Update applies, running the held continuation with
 * BypassGate set. The shared static state is cleared by ResetAll on a seed change, going offline,
 * loss of the game controller, or a local run end. Update must run every frame, since it hooks
 * network events lazily and drives all timeouts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DRGSMultiplayer.Net;
using UnityEngine;

namespace DRGSMultiplayer.Game
{
    // Drives run transitions from server messages.
    //
    //  * Gates     -- a gated transition is held until every participant reports ready (or GateTimeout passes).
    //  * RunLost   -- when every participant is downed the local machine runs GameController.OnPlayerDeath.
    //  * RunLeft   -- a participant left the run; the rest are told and stop waiting on them.
    internal static class SessionFlow
    {
        /// <summary>
        /// The host measures this from HostGate.Started; a client gives up only after GateTimeout +
        /// ClientGateSlack = 125 s, so the host's broadcast normally arrives first.
        /// </summary>
        public const double GateTimeout = 120;   // hard proceed if someone never reports (seconds)
        public const double ClientGateSlack = 5;  // client shows a local "proceeding" timeout a bit later than the server

        // Set while the local client is meant to proceed through a gated method.
        public static bool BypassGate;
        // Set while the local client is generating its own death sequence (from RunLost).
        public static bool BypassDeath;
        // RunLost has been handled on this machine for the current run.
        public static bool LostHandled;

        // ---------------- common ----------------

        private static NetManager Net { get { return NetManager.Instance; } }

        /// <summary>
        /// A run seed of 0 means no run, so a session alone is not a co-op run.
        /// </summary>
        public static bool CoOpRun { get { return Session.Active && Session.RunSeed != 0; } }

        /// <summary>
        /// Host side only. Finished gates stay here with Done set until ResetAll, so a late ready
        /// report for the same kind and stage is answered directly.
        /// </summary>
        private static readonly Dictionary<long, HostGate> Gates = new Dictionary<long, HostGate>();
        /// <summary>
        /// Ids here are dropped by Participants, so gates and the all-downed check stop waiting on
        /// them; an id leaves this set again when the peer-left event fires.
        /// </summary>
        private static readonly HashSet<ulong> LeftRun = new HashSet<ulong>();     // participants that have left the run
        /// <summary>
        /// Shared scratch list that each Participants caller refills; its contents are only valid
        /// until the next caller uses it.
        /// </summary>
        private static readonly List<ulong> Tmp = new List<ulong>();

        private static string _lastEvent = "";

        /// <summary>
        /// The single gate the local player is held in. Continue is the deferred game method run on
        /// release; Ready and Total are display counts that start at 1/1 and are updated from host
        /// status or evaluation.
        /// </summary>
        private sealed class LocalGate
        {
            public GateKind Kind;
            public int Stage;
            public double Since;
            public Action Continue;
            public bool Missed;
            public int Ready = 1;
            public int Total = 1;
        }
        /// <summary>
        /// Ready holds ids that reported for this kind and stage. LastReady and LastTotal start at
        /// -1 so the first unresolved evaluation always broadcasts a status.
        /// </summary>
        private sealed class HostGate
        {
            public GateKind Kind;
            public int Stage;
            public readonly HashSet<ulong> Ready = new HashSet<ulong>();
            public double Started;
            public bool Done;
            public int LastReady = -1, LastTotal = -1;
        }
        private static LocalGate _local;
        /// <summary>
        /// Only one proceed can be pending; if several are set before the next Update, only the
        /// last kind and stage are applied.
        /// </summary>
        private static bool _proceedPending;
        private static GateKind _proceedKind;
        private static int _proceedStage;
        private static bool _hooked;

        public static bool Waiting { get { return _local != null; } }
        public static bool WaitingMissed { get { return _local != null && _local.Missed; } }

        /// <summary>
        /// The kind goes in the high 32 bits and the stage, cast to uint, fills the low 32 bits, so
        /// a negative stage cannot sign-extend over the kind; a kind with value 2 and stage 3 give
        /// 8589934595.
        /// </summary>
        private static long Key(GateKind k, int stage) { return ((long)k << 32) | (uint)stage; }

        private static void EnsureHooked()
        {
            // Subscribes only once; the handlers stay attached for the rest of the process.
            if (_hooked) return;
            _hooked = true;
            Net.OnMessage += OnMessage;
            Net.OnPeerLeft += delegate(ulong id)
            {
                // A peer that leaves the session no longer needs its left-run mark, and its ready
                // reports are removed from every host gate.
                LeftRun.Remove(id);
                foreach (HostGate g in Gates.Values) g.Ready.Remove(id);
                Revive.OnPeerLeft(id);
            };
            Net.OnDisconnected += delegate(string reason)
            {
                // While waiting or downed, the reset is left to Update's offline branch, which
                // first releases the held continuation and downed state; resetting here would drop
                // the continuation.
                if (_local == null && !Revive.LocalDowned) ResetAll("disconnected");
            };
        }

        // Called every frame from the Unity thread.
        private static int _lastSeed;     // run identifier seen last frame
        private static double _nextEval;
        /// <summary>
        /// Order matters: offline handling, seed change, controller and co-op checks, revive tick,
        /// loss check, local timeout, host evaluation, and finally the pending proceed.
        /// </summary>
        public static void Update()
        {
            EnsureHooked();
            if (!Net.IsConnected)
            {
                // Offline with a gate or downed state pending: release it locally so the game is
                // not stuck, then reset.
                if (_local != null || Revive.LocalDowned)
                {
                    if (GameRefs.GC != null) try { ReleaseAllSolo(); } catch (Exception e) { Plugin.Log.LogError("[flow] solo release: " + e); }
                }
                if (_local != null || Revive.LocalDowned || Gates.Count > 0 || _lastSeed != 0)
                {
                    // Zeroing the seed makes the next connected frame with any nonzero seed count
                    // as a new run and reset again.
                    _lastSeed = 0;
                    ResetAll("offline");
                }
                return;
            }

            double now = NetManager.Now;
            int seed = Session.RunSeed;
            // Any change of seed, including to 0, wipes gates, left-run marks, loss state and
            // revive state.
            if (seed != _lastSeed)
            {
                _lastSeed = seed;
                ResetAll(seed != 0 ? "new run" : "run seed cleared");
            }

            if (GameRefs.GC == null)
            {
                if (_local != null || Revive.LocalDowned) ResetAll("game controller gone");
                return;
            }
            if (!CoOpRun)
            {
                // The run stopped being co-op while waiting or downed: continue the game as if
                // solo.
                if (_local != null || Revive.LocalDowned) ReleaseAllSolo();
                return;
            }

            try { Revive.Tick(now); } catch (Exception e) { Plugin.Log.LogError("[flow] revive tick: " + e); }

            // If every participant is down, the run is lost.
            if (Revive.LocalDowned && !LostHandled && AllDowned())
            {
                // Checked only while the local player is down; LostHandled keeps this to once per
                // run until ResetAll clears it.
                Plugin.Log.LogInfo("[flow] all players downed -> RunLost");
                TriggerRunLost(true);
            }

            // Local wait timeout: proceed anyway if a teammate is missing.
            if (_local != null)
            {
                // After 125 s the client releases itself without the host's proceed.
                if (now - _local.Since > GateTimeout + ClientGateSlack)
                {
                    Plugin.Log.LogWarning("[flow] gate " + _local.Kind + " stage " + _local.Stage + " timed out locally; proceeding");
                    _proceedPending = true; _proceedKind = _local.Kind; _proceedStage = _local.Stage;
                }
                else if (!Net.IsHost)
                {
                    // Clients recount participants here; the host gets its counts from
                    // EvaluateGate.
                    Participants(Tmp); _local.Total = Tmp.Count;   // keep the display roughly current between evaluations
                }
            }

            if (Net.IsHost && now >= _nextEval)
            {
                // The host re-evaluates open gates at most four times a second so timeouts are
                // noticed without a new ready report.
                _nextEval = now + 0.25;
                try { EvaluateGates(now); } catch (Exception e) { Plugin.Log.LogError("[flow] gates: " + e); }
            }

            // Every proceed path, from messages, host evaluation and the local timeout, is applied
            // here at the end of Update.
            if (_proceedPending)
            {
                _proceedPending = false;
                try { ApplyProceed(_proceedKind, _proceedStage); } catch (Exception e) { Plugin.Log.LogError("[flow] proceed: " + e); }
            }
        }

        // Participant ids: the local player plus every remote peer that has not left.
        private static void Participants(List<ulong> into)
        {
            into.Clear();
            // The local player is always listed first, so the list never comes back empty.
            into.Add(Net.LocalId);
            foreach (ulong id in Net.Peers.Keys)
                if (!LeftRun.Contains(id)) into.Add(id);
        }

        public static bool AllDowned()
        {
            Participants(Tmp);
            foreach (ulong id in Tmp)
            {
                // The local downed state comes from Revive.LocalDowned; remote ones from
                // Revive.IsDowned.
                bool d = (id == Net.LocalId) ? Revive.LocalDowned : Revive.IsDowned(id);
                if (!d) return false;
            }
            return Tmp.Count > 0;
        }

        private static string NameOf(ulong id)
        {
            // Falls back to the numeric id when the peer is no longer known.
            Peer p; return Net.Peers.TryGetValue(id, out p) ? p.Name : id.ToString();
        }

        // ---------------- gates: client side ----------------

        // Called from a gate method. Returns true if the execution should be skipped (the local player is waiting).
        public static bool BeginGate(GateKind kind, int stage, Action cont, bool missed)
        {
            // Outside a co-op run the caller runs the game method normally.
            if (!CoOpRun) return false;
            // A second call while waiting returns true without replacing the stored continuation,
            // so the later continuation is discarded.
            if (_local != null) return true;   // already waiting; swallow duplicate calls

            double now = NetManager.Now;
            // Total is a first estimate of remote peers plus one and ignores left-run marks until
            // the first status or recount.
            _local = new LocalGate { Kind = kind, Stage = stage, Since = now, Continue = cont, Missed = missed, Total = Net.Peers.Count + 1 };
            _lastEvent = "gate " + kind + "#" + stage + " begin" + (missed ? " (missed pod)" : "");
            Plugin.Log.LogInfo("[flow] local ready for gate " + kind + " stage " + stage + (missed ? " (missed the drop pod)" : ""));

            // A player who missed the drop pod is frozen for the whole wait and unfrozen when the
            // gate is released.
            if (missed) Revive.Freeze(true, "waiting after missed drop pod");

            // On the host this may finish the gate at once, e.g. a host with no peers counts 1/1;
            // the proceed is still only applied on the next Update.
            if (Net.IsHost) HostMarkReady(Net.LocalId, kind, stage);
            else
            {
                Net.SendToHost(Packet.Build(MsgType.GateReady, delegate(BinaryWriter w) { w.Write((byte)kind); w.Write(stage); }), true);
            }
            return true;
        }

        private static void ApplyProceed(GateKind kind, int stage)
        {
            bool wasDowned = Revive.LocalDowned;
            // Past a stage boundary nobody stays down: a downed local player is revived before
            // every downed mark is cleared.
            if (kind == GateKind.StageEnd)
            {
                if (wasDowned) Revive.ReviveLocal("extracted with team");
                Revive.ClearAllDowned();   // nobody is down past the stage boundary
            }

            // Matching is by kind only; a stage mismatch is logged but still releases the gate.
            if (_local != null && _local.Kind == kind)
            {
                if (_local.Stage != stage)
                    Plugin.Log.LogWarning("[flow] proceed stage " + stage + " != local gate stage " + _local.Stage + "; releasing anyway");
                // The gate is cleared before the continuation runs, so a BeginGate reached
                // afterwards is not swallowed as a duplicate.
                var gate = _local; _local = null;
                _lastEvent = "gate " + kind + "#" + stage + " released";
                Plugin.Log.LogInfo("[flow] gate " + kind + " stage " + stage + ": proceed");
                if (gate.Missed) Revive.Freeze(false, "gate released");
                Run(gate.Continue);
                return;
            }

            // No local gate is pending, but the local player was downed when the stage ended.
            // Release it so the machine is not left stuck.
            if (kind == GateKind.StageEnd && wasDowned && _local == null)
            {
                // A downed player with no pending gate would otherwise stay stuck, so it is sent
                // through the drop-pod escape flow with the team.
                Plugin.Log.LogInfo("[flow] stage-end proceed while downed: reviving and extracting with the team");
                GameController gc = GameRefs.GC;
                if (gc != null) Run(delegate { EscapeWithoutPod(gc); });
            }
        }

        // Makes the upstream flow treat this downed client as having survived the stage: drop pod and all.
        public static void EscapeWithoutPod(GameController gc)
        {
            // Moves the controller out of DownAndOut into InDropPod before calling the escape
            // handler.
            if (gc.State == GameController.EGameState.DownAndOut) gc.State = GameController.EGameState.InDropPod;
            gc.OnPlayerDropPodEscape();
        }

        private static void Run(Action a)
        {
            // BypassGate stays set only for the call and is cleared in finally even if the action
            // throws; exceptions are logged, not rethrown.
            if (a == null) return;
            BypassGate = true;
            try { a(); }
            catch (Exception e) { Plugin.Log.LogError("[flow] deferred transition failed: " + e); }
            finally { BypassGate = false; }
        }

        // The co-op run is no longer active. Don't strand the game in solo gated/downed states.
        private static void ReleaseAllSolo()
        {
            Plugin.Log.LogInfo("[flow] co-op run no longer active; releasing pending gate/downed state");
            var gate = _local; _local = null;
            bool wasDowned = Revive.LocalDowned;
            if (gate != null && gate.Missed) Revive.Freeze(false, "solo fallback");
            // With no teammates left to revive, a downed player goes through the normal death
            // flow.
            if (wasDowned) { Revive.Release(); RunDeath(); }
            // With no stored gate this passes null, which Run ignores.
            Run(gate != null ? gate.Continue : null);
        }

        // ---------------- gates: host side ----------------

        private static void HostMarkReady(ulong who, GateKind kind, int stage)
        {
            long key = Key(kind, stage);
            double now = NetManager.Now;
            HostGate g;
            // A gate is created on its first ready report, so the host timeout counts from that
            // report, not from any later one.
            if (!Gates.TryGetValue(key, out g)) { g = new HostGate { Kind = kind, Stage = stage, Started = now }; Gates[key] = g; }
            if (g.Done)
            {
                Plugin.Log.LogInfo("[flow] late ready from " + NameOf(who) + " for open gate " + kind + "#" + stage);
                // Late reports after the gate closed get a proceed straight away: the host
                // releases itself via the pending proceed, and a client gets GateProceed sent only
                // to it.
                if (who == Net.LocalId) { _proceedPending = true; _proceedKind = kind; _proceedStage = stage; }
                else Net.Send(who, Packet.Build(MsgType.GateProceed, delegate(BinaryWriter w) { w.Write((byte)kind); w.Write(stage); }), true);
                return;
            }
            g.Ready.Add(who);
            EvaluateGate(g, now, false);
        }

        // Resolve open gates. A gate resolves when every participant has reported ready (or left); at GateTimeout anyway.
        private static void EvaluateGates(double now)
        {
            // Open gates are collected first, then each is evaluated; the list is only allocated
            // when at least one gate is still open.
            List<HostGate> resolve = null;
            foreach (HostGate g in Gates.Values)
            {
                if (g.Done) continue;
                if (resolve == null) resolve = new List<HostGate>();
                resolve.Add(g);
            }
            if (resolve == null) return;
            foreach (HostGate g in resolve) EvaluateGate(g, now, true);
        }

        private static void EvaluateGate(HostGate g, double now, bool periodic)
        {
            // Participants are recounted on every evaluation, so peers that left stop holding the
            // gate.
            Participants(Tmp);
            int total = Tmp.Count;
            int ready = 0;
            foreach (ulong id in Tmp)
            {
                bool ok = g.Ready.Contains(id);
                if (!ok && g.Kind == GateKind.StageEnd)
                {
                    // A downed player counts as ready for the stage end.
                    ok = (id == Net.LocalId) ? Revive.LocalDowned : Revive.IsDowned(id);
                }
                if (ok) ready++;
            }

            bool timeout = now - g.Started >= GateTimeout;
            // Resolves when all count as ready or once GateTimeout has passed since the gate
            // started, whichever comes first.
            if (ready >= total || timeout)
            {
                g.Done = true;
                if (timeout && ready < total)
                    Plugin.Log.LogWarning("[flow] gate " + g.Kind + "#" + g.Stage + " timed out (" + ready + "/" + total + "); proceeding");
                else
                    Plugin.Log.LogInfo("[flow] gate " + g.Kind + "#" + g.Stage + " complete (" + ready + "/" + total + "); proceed");
                GateKind k = g.Kind; int st = g.Stage;
                Net.Broadcast(Packet.Build(MsgType.GateProceed, delegate(BinaryWriter w) { w.Write((byte)k); w.Write(st); }), true, 0);
                // The host ignores its own GateProceed messages, so it releases itself through the
                // pending proceed.
                _proceedPending = true; _proceedKind = g.Kind; _proceedStage = g.Stage;
            }
            else
            {
                // The host's own HUD counts are updated directly when it waits in this gate.
                if (_local != null && _local.Kind == g.Kind && _local.Stage == g.Stage) { _local.Ready = ready; _local.Total = total; }
                // Status is broadcast only when the counts change, not on every quarter-second
                // evaluation.
                if (g.LastReady != ready || g.LastTotal != total)
                {
                    g.LastReady = ready; g.LastTotal = total;
                    GateKind k = g.Kind; int st = g.Stage; byte r = (byte)ready, t = (byte)total;
                    Net.Broadcast(Packet.Build(MsgType.GateStatus, delegate(BinaryWriter w) { w.Write((byte)k); w.Write(st); w.Write(r); w.Write(t); }), true, 0);
                }
            }
        }

        public static void TriggerRunLost(bool applyLocal)
        {
            // Runs once per run; LostHandled is also set when a RunLost message arrives, so both
            // paths are deduplicated.
            if (LostHandled) return;
            LostHandled = true;
            _lastEvent = "RunLost";
            ulong me = Net.LocalId;
            SendAll(Packet.Build(MsgType.RunLost, delegate(BinaryWriter w) { w.Write(me); }), true);
            // With applyLocal false the loss is only announced and the local death flow is not
            // run.
            if (applyLocal) ApplyRunLost();
        }

        private static void ApplyRunLost()
        {
            // Outside a stage nothing runs locally, but LostHandled stays set until the next
            // reset.
            if (!GameRefs.InStage)
            {
                Plugin.Log.LogWarning("[flow] RunLost applied in state " + GameRefs.State + "; no death outro started (the run ends via the normal flow)");
                return;
            }
            // Every participant is down: run the stock death flow here.
            Plugin.Log.LogInfo("[flow] RunLost: running the normal death flow");
            Revive.Release();
            RunDeath();
        }

        private static void RunDeath()
        {
            GameController gc = GameRefs.GC;
            if (gc == null) return;
            // BypassDeath is set only while OnPlayerDeath runs and is cleared in finally even if
            // it throws.
            BypassDeath = true;
            try { gc.OnPlayerDeath(); }
            catch (Exception e) { Plugin.Log.LogError("[flow] OnPlayerDeath: " + e); }
            finally { BypassDeath = false; }
        }

        // Local run is over (DoDestroyAllObjects etc.): say goodbye and reset.
        public static void OnLocalRunEnd()
        {
            if (!_hooked) EnsureHooked();
            // Only announce leaving when there was a run to leave.
            bool hadRun = _lastSeed != 0 || _local != null || Revive.LocalDowned || Gates.Count > 0;
            if (Net.IsConnected && Session.Active && hadRun)
            {
                ulong me = Net.LocalId;
                SendAll(Packet.Build(MsgType.RunLeft, delegate(BinaryWriter w) { w.Write(me); }), true);
                Plugin.Log.LogInfo("[flow] local run ended; RunLeft sent");
            }
            ResetAll("local run end");
        }

        public static void ResetAll(string why)
        {
            // Used only to decide whether to log; the reset itself always runs.
            bool hadState = _local != null || Revive.LocalDowned || Gates.Count > 0 || LeftRun.Count > 0 || LostHandled;
            _local = null; _proceedPending = false;
            Gates.Clear(); LeftRun.Clear(); LostHandled = false;
            BypassGate = false; BypassDeath = false;
            // Revive state is reset with the flow state, so downed marks do not carry into the
            // next run.
            Revive.Reset();
            if (hadState) Plugin.Log.LogInfo("[flow] reset (" + why + ")");
        }

        // ---------------- messaging ----------------

        // The host broadcasts to every client; a client sends to the host, which relays.
        public static void SendAll(byte[] pkt, bool reliable)
        {
            // A client's packet reaches other clients only if the host relays it in OnMessage.
            if (Net.IsHost) Net.Broadcast(pkt, reliable, 0);
            else Net.SendToHost(pkt, reliable);
        }

        // Host: forward to all clients in the run except the sender.
        public static void Relay(ulong from, byte[] pkt, bool reliable)
        {
            // The sender id passed to Broadcast keeps the packet from being echoed back to its
            // sender.
            if (Net.IsHost) Net.Broadcast(pkt, reliable, from);
        }

        // Called from Revive when the local downed state changes.
        public static void SendDowned(bool downed)
        {
            ulong me = Net.LocalId;
            int stage = GameRefs.StageIndex;
            // Layout: player id, one byte for downed (1) or up (0), then the stage index.
            byte[] pkt = Packet.Build(MsgType.PlayerDowned, delegate(BinaryWriter w) { w.Write(me); w.Write((byte)(downed ? 1 : 0)); w.Write(stage); });
            SendAll(pkt, true);
        }

        private static void OnMessage(ulong from, byte type, BinaryReader r)
        {
            try
            {
                // For relayed messages the host replaces the id written by the client with the
                // actual sender before relaying and applying it.
                switch ((MsgType)type)
                {
                    case MsgType.GateReady:
                    {
                        GateKind kind = (GateKind)r.ReadByte();
                        int stage = r.ReadInt32();
                        // Only the host collects readiness; clients ignore GateReady.
                        if (Net.IsHost) HostMarkReady(from, kind, stage);
                        break;
                    }
                    case MsgType.GateProceed:
                    {
                        GateKind kind = (GateKind)r.ReadByte();
                        int stage = r.ReadInt32();
                        // The host releases itself through EvaluateGate, so a GateProceed reaching
                        // it is ignored.
                        if (Net.IsHost) break;
                        _proceedPending = true; _proceedKind = kind; _proceedStage = stage;
                        break;
                    }
                    case MsgType.GateStatus:
                    {
                        // The stage is read and dropped; status is matched to the local gate by
                        // kind only.
                        GateKind kind = (GateKind)r.ReadByte(); r.ReadInt32();
                        int ready = r.ReadByte(), total = r.ReadByte();
                        LocalGate lg = _local;
                        if (!Net.IsHost && lg != null && lg.Kind == kind) { lg.Ready = ready; lg.Total = total; }
                        break;
                    }
                    case MsgType.PlayerDowned:
                    {
                        ulong id = r.ReadUInt64();
                        bool d = r.ReadByte() != 0;
                        int stage = r.ReadInt32();
                        if (Net.IsHost)
                        {
                            id = from;
                            Relay(from, Packet.Build(MsgType.PlayerDowned, delegate(BinaryWriter w) { w.Write(id); w.Write((byte)(d ? 1 : 0)); w.Write(stage); }), true);
                        }
                        // Reports about the local player, or with id 0, are not applied.
                        if (id == Net.LocalId || id == 0) break;
                        Revive.OnRemoteDowned(id, d, stage);
                        break;
                    }
                    case MsgType.ReviveProgress:
                    {
                        ulong rv = r.ReadUInt64(), tg = r.ReadUInt64();
                        byte pct = r.ReadByte();
                        if (Net.IsHost)
                        {
                            rv = from;
                            // Progress updates are relayed unreliably; the final Revive message is
                            // relayed reliably.
                            Relay(from, Packet.Build(MsgType.ReviveProgress, delegate(BinaryWriter w) { w.Write(rv); w.Write(tg); w.Write(pct); }), false);
                        }
                        Revive.OnProgress(rv, tg, pct);
                        break;
                    }
                    case MsgType.Revive:
                    {
                        ulong rv = r.ReadUInt64(), tg = r.ReadUInt64();
                        if (Net.IsHost)
                        {
                            rv = from;
                            Relay(from, Packet.Build(MsgType.Revive, delegate(BinaryWriter w) { w.Write(rv); w.Write(tg); }), true);
                        }
                        Revive.OnReviveMsg(rv, tg);
                        break;
                    }
                    case MsgType.RunLost:
                    {
                        r.ReadUInt64();
                        // The relayed RunLost carries the sender's id, whatever id the client
                        // wrote.
                        if (Net.IsHost) Relay(from, Packet.Build(MsgType.RunLost, delegate(BinaryWriter w) { w.Write(from); }), true);
                        if (LostHandled) break;
                        LostHandled = true;
                        _lastEvent = "RunLost (from " + NameOf(from) + ")";
                        Plugin.Log.LogInfo("[flow] RunLost received from " + NameOf(from));
                        ApplyRunLost();
                        break;
                    }
                    case MsgType.RunLeft:
                    {
                        ulong id = r.ReadUInt64();
                        if (Net.IsHost)
                        {
                            id = from;
                            Relay(from, Packet.Build(MsgType.RunLeft, delegate(BinaryWriter w) { w.Write(id); }), true);
                        }
                        // The local player and id 0 are never marked as having left.
                        if (id == Net.LocalId || id == 0) break;
                        LeftRun.Add(id);
                        Revive.OnPeerLeft(id);
                        // Removing the id from every ready set keeps a departed peer from counting
                        // toward any gate.
                        foreach (HostGate g in Gates.Values) g.Ready.Remove(id);
                        Plugin.Log.LogInfo("[flow] peer " + NameOf(id) + " left the run");
                        break;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogError("[flow] message " + type + " from " + from + ": " + e); }
        }

        // ---------------- HUD ----------------

        // Status line describing the current flow state.
        public static string StatusLine
        {
            get
            {
                // Shows the local gate's kind, stage and ready counts, or no gate when none is
                // held.
                string gate = Waiting ? ("gate " + _local.Kind + "#" + _local.Stage + " " + _local.Ready + "/" + _local.Total) : "no gate";
                return "flow:" + (CoOpRun ? " co-op run" : " idle") + " | " + gate + " | " + Revive.StatusText + " | last: " + _lastEvent;
            }
        }

        private static int _hudErrors;
        // Called from OnGUI each frame.
        public static void DrawHud()
        {
            // The error count never resets, so after three failures the HUD stays off for the rest
            // of the process.
            if (_hudErrors >= 3) return;   // disable a bad HUD path so it cannot spam the console
            try
            {
                if (!Net.IsConnected) return;
                Revive.DrawHud();
                if (_local != null)
                {
                    string t = "Waiting for teammates (" + _local.Ready + "/" + _local.Total + ")";
                    // The countdown uses GateTimeout and appears only under 30 s left; e.g. after
                    // 95.2 s, 24.8 s remain and it shows 25s.
                    double left = GateTimeout - (NetManager.Now - _local.Since);
                    if (left < 30 && left > 0) t += "  -  proceeding in " + Mathf.CeilToInt((float)left) + "s";
                    Revive.HudText(new Rect(0, Screen.height * 0.12f, Screen.width, 40), t);
                }
            }
            catch (Exception e)
            {
                // Each failure is counted; the warning is logged once the third failure turns the
                // HUD off.
                if (++_hudErrors >= 3) Plugin.Log.LogWarning("[flow] disabling HUD: " + e.Message);
            }
        }
    }
}
