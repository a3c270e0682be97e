/*
 * Mirrors the host's stage index list from the run state onto clients. On its first call, Update
 * subscribes to network messages and disconnects, then runs the host or client tick depending on
 * EnemySync's active role. The host polls once a second, hashes its list, and broadcasts when the
 * hash changes or the keep-alive interval passes. The client stores each received list with its
 * stage, then overwrites its own list when the stage matches and the contents differ. Leaving both
 * roles or disconnecting clears the stored state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using DRGSMultiplayer.Net;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace DRGSMultiplayer.Game
{
    /// <summary>
    /// Keeps RunStateManager.huuliStages identical on host and clients. The host broadcasts
    /// its list whenever it changes, and again every few seconds. A client that receives the
    /// list for its current stage replaces its local list with the host's when they differ.
    /// </summary>
    internal static class MissionLayout
    {
        const double Poll = 1;        // seconds between host-side change checks
        const double KeepAlive = 5;   // also re-announce every so often, in case a freshly connected
                                      // client missed the event
        const int MaxEntries = 64;    // sanity bound

        /// <summary>
        /// Set once and never cleared, so the handlers are added only on the first Update, even
        /// after ResetAll.
        /// </summary>
        static bool _hooked;
        static int _sentHash;         // host: what it last announced
        static double _nextPoll, _nextFull;
        static List<int> _host;       // client: the host's list
        static int _hostStage;        // client: which stage it describes
        /// <summary>
        /// Set on each received list so the next ClientTick compares at once instead of waiting for
        /// the poll interval.
        /// </summary>
        static bool _hostDirty;
        static double _nextCheck;

        static int _stSent, _stRecv, _stMismatch, _stFixed;

        static NetManager Net => NetManager.Instance;

        static Il2CppSystem.Collections.Generic.List<int> Local()
        {
            try { return GameRefs.RunState != null ? GameRefs.RunState.huuliStages : null; }
            catch { return null; }
        }

        /// <summary>
        /// Seeded with the count so lists of different lengths start apart. For example, [2,5]
        /// gives 19, then 591, then 18326. Equal lists always hash equally.
        /// </summary>
        static int Hash(Il2CppSystem.Collections.Generic.List<int> l)
        {
            unchecked
            {
                int h = 17 + l.Count;
                for (int i = 0; i < l.Count; i++) h = h * 31 + l[i];
                return h;
            }
        }

        static string Str(Il2CppSystem.Collections.Generic.List<int> l)
        {
            var s = new string[l.Count];
            for (int i = 0; i < l.Count; i++) s[i] = l[i].ToString();
            return "[" + string.Join(",", s) + "]";
        }

        public static void Update()
        {
            if (!_hooked)
            {
                _hooked = true;
                Net.OnMessage += OnMessage;
                Net.OnDisconnected += _ => ResetAll();
            }
            if (EnemySync.HostActive)
            {
                try { HostTick(); }
                catch (Exception ex) { Plugin.Log.LogError("[layout] host tick: " + ex); }
            }
            else if (EnemySync.ClientActive)
            {
                try { ClientTick(); }
                catch (Exception ex) { Plugin.Log.LogError("[layout] client tick: " + ex); }
            }
            else if (_host != null || _sentHash != 0)
            {
                ResetAll();
            }
        }

        /// <summary>
        /// Zeroing _nextFull makes the keep-alive due again, so a fresh host session resends
        /// without waiting out the old interval.
        /// </summary>
        static void ResetAll()
        {
            _sentHash = 0;
            _nextFull = 0;
            _host = null;
            _hostDirty = false;
        }

        static void HostTick()
        {
            double now = NetManager.Now;
            if (now < _nextPoll) return;
            _nextPoll = now + Poll;

            var l = Local();
            if (l == null) return;
            int h = Hash(l);
            // Skips only when the contents hash is unchanged and the keep-alive is not yet due, so
            // an unchanged list is still resent every KeepAlive seconds.
            if (h == _sentHash && now < _nextFull) return;
            _sentHash = h;
            _nextFull = now + KeepAlive;

            // The count goes on the wire as a byte, so it is capped at MaxEntries. Any entries
            // past 64 are not sent.
            int count = Math.Min(l.Count, MaxEntries);
            int stage = GameRefs.StageIndex;
            Net.Broadcast(Packet.Build(MsgType.MissionLayout, w =>
            {
                w.Write((short)stage);
                w.Write((byte)count);
                for (int i = 0; i < count; i++) w.Write(l[i]);
            }), reliable: true);
            _stSent++;
        }

        static void ClientOnLayout(BinaryReader r)
        {
            // Reads in the order HostTick writes: a 16-bit stage, a byte count, then that many
            // 32-bit ints.
            _hostStage = r.ReadInt16();
            int n = r.ReadByte();
            var list = new List<int>(n);
            for (int i = 0; i < n; i++) list.Add(r.ReadInt32());
            _host = list;
            _hostDirty = true;
            _stRecv++;
        }

        static void ClientTick()
        {
            // Nothing is compared until a host list has arrived.
            if (_host == null) return;
            double now = NetManager.Now;
            if (!_hostDirty && now < _nextCheck) return;
            _hostDirty = false;
            _nextCheck = now + Poll;

            // Without this, a list received for another stage would overwrite the current one.
            if (_hostStage != GameRefs.StageIndex) return;          // not announced for this stage yet
            var l = Local();
            if (l == null) return;

            // Refill the game's own list in place rather than replacing it.
            bool same = l.Count == _host.Count;
            // Compares element by element, stopping at the first difference.
            for (int i = 0; same && i < l.Count; i++) same = l[i] == _host[i];
            if (same) return;

            _stMismatch++;
            Plugin.Log.LogWarning($"[layout] client: huuliStages {Str(l)} differ from the host's [{string.Join(",", _host)}]; taking the host's");
            try
            {
                // Other holders of this same list object see the host's values too.
                l.Clear();
                foreach (var v in _host) l.Add(v);
                _stFixed++;
            }
            catch (Exception ex) { Plugin.Log.LogError("[layout] client: fix huuliStages: " + ex.Message); }
        }

        static void OnMessage(ulong from, byte type, BinaryReader r)
        {
            if (type != (byte)MsgType.MissionLayout) return;
            try
            {
                // The host ignores this message, so only an active client stores it.
                if (!Net.IsHost && EnemySync.ClientActive) ClientOnLayout(r);
            }
            catch (Exception ex) { Plugin.Log.LogError($"[layout] message {type} from {from}: {ex}"); }
        }

        public static string StatusLine
        {
            get
            {
                // Hosts show only the send count. Clients show the received, mismatched and
                // corrected counts.
                return Net.IsHost ? $"layout: sent={_stSent}" : $"layout: recv={_stRecv} mismatch={_stMismatch} fixed={_stFixed}";
            }
        }
    }
}
