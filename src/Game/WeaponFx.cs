/*
 * Mirrors local weapon effects to other players as display-only copies. Game hooks call
 * OnProjectile, OnExplosion, OnShrapnel and OnBeamTick, which rate-limit events into the Out
 * queue. Update runs each frame: it flushes that queue into size-capped WeaponFx packets, then
 * plays peer events that have come due. OnMessage decodes incoming packets (a host also relays
 * them to the other peers), learns a clock offset per peer and queues each event with a due time
 * in that peer's PeerFx. TickPeer later applies those events through pooled templates, the game's
 * VFX manager or LineRenderer beams, while the raised Applying counter keeps CanSend false so
 * hooks fired by these visuals do not send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using DRGSMultiplayer.Net;
using Assets.Scripts.VFXSystem;

namespace DRGSMultiplayer.Game
{
    /// <summary>
    /// All state lives in static fields shared by the game hooks, the network callbacks and Update.
    /// </summary>
    internal static class WeaponFx
    {
        // --- Peer-side visual apply -------------------------------------
        // Our own visual calls are all guarded with CanSend to stop them
        // re-broadcasting peers' FX. Peer effects are plain display objects:
        // no hitboxes, no damage, no networking.
        public static bool Applying => _applyDepth > 0;

        // Packets stay under 1000 bytes so they fit in one message.
        public const double SendRatePerSecond = 120.0;
        /// <summary>
        /// Token bucket capacity: after a quiet spell up to 60 events go out at once, then about
        /// 120 per second.
        /// </summary>
        public const double Burst = 60.0;
        /// <summary>
        /// Byte budget for one packet, header included; Flush packs events until the next one would
        /// pass it.
        /// </summary>
        const int MaxPacketBytes = 1000;
        /// <summary>
        /// Per-peer cap on events waiting for their due time; further events from that peer are
        /// counted in inDrop and discarded.
        /// </summary>
        const int MaxPending = 512;     // scheduled, not yet applied
        /// <summary>
        /// Counted across all peers; once reached, new projectile visuals are dropped and counted
        /// in dropLive until older ones expire.
        /// </summary>
        const int MaxLive = 240;        // concurrent visual projectiles
        /// <summary>
        /// Seconds without a Beam update after which TickPeer removes a peer's beam lines, which
        /// also clears beams whose BeamOff never arrived.
        /// </summary>
        const double BeamStaleAfter = 0.35;

        /// <summary>
        /// Nesting count raised by Update around peer ticking; a nonzero value makes Applying true.
        /// </summary>
        static int _applyDepth;
        /// <summary>
        /// True only outside peer application, in an active session with a nonzero run seed while a
        /// stage is loaded; every On* entry point checks it first.
        /// </summary>
        public static bool CanSend =>
            !Applying && Session.Active && Session.RunSeed != 0 && GameRefs.InStage;

        static NetManager Net => NetManager.Instance;
        /// <summary>
        /// Set on the first Update so the network handlers are subscribed exactly once.
        /// </summary>
        static bool _hooked;

        // ---------------------------------------------------------------
        // Local token bucket: every event either takes a token or counts
        // as a rate drop. Over the limit, shots simply stop getting a
        // visual; gameplay is untouched.
        static readonly List<FxEvent> Out = new List<FxEvent>();
        /// <summary>
        /// Starts full so the first burst of shots is sent.
        /// </summary>
        static double _tokens = Burst;
        /// <summary>
        /// Time of the last refill; starting at zero, the first TakeToken sees a large gap and
        /// refills straight to Burst.
        /// </summary>
        static double _lastRefill;
        /// <summary>
        /// Maps a (projectile pointer, settings pointer) pair to its name hash, so the GameObject
        /// name is read, hashed and logged only the first time a pair is seen; cleared by ClearAll.
        /// </summary>
        static readonly Dictionary<(long, long), uint> KeyCache = new Dictionary<(long, long), uint>();

        /// <summary>
        /// Cumulative counters read by StatusLine; no method here resets them.
        /// </summary>
        static int _statSent, _statDroppedRate, _statRecv, _statSpawned, _statDroppedIn,
                   _statBeamUpd, _statDropAge, _statDropLive, _statDropTmpl;

        /// <summary>
        /// 32-bit FNV-1a over the UTF-16 code units of the name after dropping a trailing "(Clone)"
        /// and surrounding whitespace, so a spawned instance and its prefab hash to the same key.
        /// Null yields 0, the unknown key.
        /// </summary>
        public static uint HashName(string name)
        {
            if (name == null) return 0;
            // Seven is the length of "(Clone)": "Bolt(Clone)" becomes "Bolt" before trimming.
            if (name.EndsWith("(Clone)", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 7);
            name = name.Trim();
            uint h = 2166136261;
            for (var i = 0; i < name.Length; i++)
            {
                h = (h ^ name[i]) * 16777619;
            }
            if (h == 0) h = 1; // 0 == "unknown key, use tracer"
            // Pushes any hash in 0xFFFF0000..0xFFFFFFFF down by 0x10000 into the 0xFFFE range,
            // leaving the top range for Tracer's 0xFFFF0000|dmg keys.
            if (h >= 0xFFFF0000) h -= 0x10000; // never collide with tracer keys
            return h;
        }

        /// <summary>
        /// Refills by elapsed seconds times SendRatePerSecond, capped at Burst, then spends one
        /// token. Example: an empty bucket holds 6 tokens 0.05 s later, enough for six events. A
        /// refused event increments rateDrop.
        /// </summary>
        static bool TakeToken()
        {
            var now = NetManager.Now;
            _tokens = Math.Min(Burst, _tokens + (now - _lastRefill) * SendRatePerSecond);
            _lastRefill = now;
            if (_tokens < 1.0) { _statDroppedRate++; return false; }
            _tokens -= 1.0;
            return true;
        }

        public static void OnProjectile(Projectile p, Vector3 origin, Vector3 dir)
        {
            if (!CanSend) return;
            var s = p.settings;
            if (s == null) return;
            var speed = s.Speed;
            var life = s.LifeTime;
            if (speed < 0.5f || dir.sqrMagnitude < 1e-6f) return;
            // Zero, tiny or over-long lifetimes all become 12.5 s, which bounds how long the
            // remote copy flies.
            if (life <= 0.05f || life > 12.5f) life = 12.5f;
            var ptr = (p.Pointer.ToInt64(), s.Pointer.ToInt64()); // an address reused by another type has other settings
            // On a miss the name is hashed and logged once; later shots from the same pair reuse
            // the cached key.
            if (!KeyCache.TryGetValue(ptr, out var key))
            {
                var name = p.gameObject.name;
                key = HashName(name);
                KeyCache[ptr] = key;
                Plugin.Log.LogInfo($"[fx] projectile key {key:X8} = '{name}' speed={speed:F1} life={life:F1}");
            }
            // The key is cached before the token check, so even rate-dropped shots fill the cache.
            if (!TakeToken()) return;
            Out.Add(new FxEvent { Kind = FxKind.Projectile, Key = key, Dmg = (byte)p.damageType,
                Pos = origin, Dir = dir.normalized, Speed = speed, Life = life });
        }

        /// <summary>
        /// Key stays 0 when no override VFX is given or reading its name throws; the receiver then
        /// falls back to the game's explosion VFX for the damage type.
        /// </summary>
        public static void OnExplosion(Vector3 pos, float radius, EDamageType dmg,
            VFXAssetGeneric overrideVfx)
        {
            if (!CanSend || !TakeToken()) return;
            uint key = 0;
            try { if (overrideVfx != null) key = HashName(overrideVfx.gameObject.name); }
            catch { }
            Out.Add(new FxEvent { Kind = FxKind.Explosion, Key = key, Dmg = (byte)dmg,
                Pos = pos, Radius = radius });
        }

        /// <summary>
        /// Carries only position and radius; the receiver plays the local player's shrapnel effect
        /// at that position.
        /// </summary>
        public static void OnShrapnel(Vector3 pos, float radius)
        {
            if (!CanSend || !TakeToken()) return;
            Out.Add(new FxEvent { Kind = FxKind.Shrapnel, Pos = pos, Radius = radius });
        }

        // -- Beams -------------------------------------------------------
        // One message per ~80ms per beam, carrying the segment list, so a
        // dropped packet costs at most one frame. The receiver drops the
        // whole visual once it has been stale for BeamStaleAfter.
        static readonly Dictionary<long, BeamTrack> BeamTracks = new Dictionary<long, BeamTrack>();
        /// <summary>
        /// Ids start at 1 and wrap past 65535 back to 1, so 0 is never issued.
        /// </summary>
        static ushort _nextBeamId = 1;
        /// <summary>
        /// One per local beam handler: Next is the earliest time for its next Beam event, and On
        /// records that a Beam event went out, which is the only case where BeamOff is sent.
        /// </summary>
        sealed class BeamTrack { public double Next; public ushort Id; public bool On; }
        const float BeamSendInterval = 0.08f;

        /// <summary>
        /// Called each tick for a beam handler. A handler that is not beaming is routed to
        /// OnBeamStop; otherwise it gets a track on first sight, is throttled to one event per
        /// BeamSendInterval, and sends up to eight segments as consecutive start/end pairs in Seg.
        /// </summary>
        public static void OnBeamTick(BeamWeaponHandler h)
        {
            if (!CanSend) return;
            var ptr = h.Pointer.ToInt64();
            if (!h.isBeaming)
            {
                OnBeamStop(h);
                return;
            }
            var now = NetManager.Now;
            if (!BeamTracks.TryGetValue(ptr, out var tr))
            {
                tr = new BeamTrack { Id = _nextBeamId++ };
                // The post-increment leaves 0 here after the ushort overflows; it is replaced by
                // 1.
                if (_nextBeamId == 0) _nextBeamId = 1;
                BeamTracks[ptr] = tr;
            }
            // Next is advanced before the beam list is read, so a tick that ends up sending
            // nothing still waits out the interval.
            if (now < tr.Next) return;
            tr.Next = now + BeamSendInterval;

            var beams = h.beamList;
            if (beams == null) return;
            // At most eight beams per event, which keeps Seg at no more than sixteen points.
            var n = Math.Min(beams.Count, 8);
            if (n <= 0) return;
            var seg = new Vector3[n * 2];
            var cnt = 0;
            for (var i = 0; i < n; i++)
            {
                var b = beams[i];
                if (b == null || b.Transform == null) continue;
                var from = b.Transform.position;
                // Without a tip transform the end point is projected along the beam's forward axis
                // by its range.
                var to = b.TipTransform != null
                    ? b.TipTransform.position
                    : from + b.Transform.forward * b.Range;
                seg[cnt * 2] = from;
                seg[cnt * 2 + 1] = to;
                cnt++;
            }
            if (cnt == 0) return;
            // Valid beams are packed from index 0, so skipped ones leave unused slots only at the
            // tail; trimming makes Seg.Length/2 equal the real segment count. Example: n=3 with
            // one null beam gives cnt=2 and a four-point array.
            if (cnt != n) Array.Resize(ref seg, cnt * 2);
            tr.On = true;
            Out.Add(new FxEvent { Kind = FxKind.Beam, BeamId = tr.Id, Dmg = (byte)h.damageType, Seg = seg });
        }

        public static void OnBeamStop(BeamWeaponHandler h)
        {
            if (!CanSend) return;
            var ptr = h.Pointer.ToInt64();
            // Nothing is sent for a handler with no track or one that already sent BeamOff, so
            // repeated stop ticks produce a single BeamOff.
            if (!BeamTracks.TryGetValue(ptr, out var tr) || !tr.On) return;
            tr.On = false;
            Out.Add(new FxEvent { Kind = FxKind.BeamOff, BeamId = tr.Id });
        }

        // -- Send/receive ------------------------------------------------
        static void Flush()
        {
            // Packs the queue into as many packets as needed, each within MaxPacketBytes and at
            // most 200 events, stamped with the local id, current time and stage index; a host
            // broadcasts, a client sends to the host, both unreliably. The queue is emptied
            // afterwards in every path.
            if (Out.Count == 0) return;
            // With no peers connected the events are discarded rather than kept for later.
            if (Net.Peers.Count == 0) { Out.Clear(); return; }
            var stage = GameRefs.StageIndex;
            var t = (float)NetManager.Now;
            var me = Net.LocalId;
            var i = 0;
            while (i < Out.Count)
            {
                var start = i;
                var size = 16; // type byte, owner, time, stage, count
                // Two bounds: the 200-event limit matches the receiver's count check and fits the
                // count byte, and the byte limit keeps each packet within budget. Example: if
                // every event took 40 bytes, 24 would fit (16 + 24*40 = 976) and the 25th would
                // start the next packet.
                while (i < Out.Count && i - start < 200 && size + Out[i].WireSize() <= MaxPacketBytes)
                {
                    size += Out[i].WireSize();
                    i++;
                }
                // Reaching here with i == start means the first event alone exceeds the budget.
                if (i == start) { i++; continue; } // one oversize event: skip it
                var end = i;
                var msg = Packet.Build(MsgType.WeaponFx, w => WritePacket(w, me, t, stage, Out, start, end));
                if (Net.IsHost) Net.Broadcast(msg, reliable: false);
                else Net.SendToHost(msg, reliable: false);
                _statSent += end - start;
            }
            Out.Clear();
        }

        // The host restamps the owner with the real sender before forwarding,
        // so a client can never fire someone else's weapon by putting
        // another owner in the packet.
        static void WritePacket(BinaryWriter w, ulong owner, float t, int stage,
            List<FxEvent> list, int start, int end)
        {
            // Layout is owner (8 bytes), time (4), stage as a short (2), count as a byte (1), then
            // each event's own encoding; OnMessage reads the header in this same order.
            w.Write(owner);
            w.Write(t);
            w.Write((short)stage);
            w.Write((byte)(end - start));
            for (var i = start; i < end; i++) list[i].Write(w);
        }

        /// <summary>
        /// Decodes the header and all events first, so any read error lands in the catch and the
        /// whole packet is dropped. A host relays the decoded events to every other peer and takes
        /// the sender as owner, a client ignores packets carrying its own id, and packets for
        /// another stage are counted and dropped. The rest update the owner's clock offset, pass a
        /// per-owner rate check and are queued with a due time.
        /// </summary>
        static void OnMessage(ulong from, byte type, BinaryReader r)
        {
            if (type != (byte)MsgType.WeaponFx) return;
            try
            {
                ulong owner = r.ReadUInt64();
                float t = r.ReadSingle();
                var stage = r.ReadInt16();
                var count = r.ReadByte();
                // An empty count, or one above Flush's 200 cap, is treated as malformed.
                if (count == 0 || count > 200) return;
                var evs = new List<FxEvent>(count);
                for (var i = 0; i < count; i++) evs.Add(FxEvent.Read(r));

                if (Net.IsHost)
                {
                    // Forward the already-decoded list rather than the raw
                    // bytes, restamped with the real sender.
                    var fwd = Packet.Build(MsgType.WeaponFx, w => WritePacket(w, from, t, stage, evs, 0, evs.Count));
                    // Relaying happens before the stage check, so the host forwards events even
                    // when it is not in that stage itself.
                    Net.Broadcast(fwd, reliable: false, except: from);
                    owner = from;
                }
                else if (owner == Net.LocalId)
                {
                    return; // our own echo
                }
                // An owner of 0 falls back to the transport sender id.
                if (owner == 0) owner = from;
                if (!GameRefs.InStage || stage != GameRefs.StageIndex)
                {
                    _statDroppedIn += evs.Count;
                    return;
                }
                if (!Peers.TryGetValue(owner, out var pf))
                {
                    pf = new PeerFx { LastRefill = NetManager.Now };
                    Peers[owner] = pf;
                }
                // delay is local time minus sender time, so it mixes clock difference and latency.
                // Example: delays of 0.20 then 0.15 set Offset to 0.15; a later 0.25 only lifts it
                // by 0.0002, that is 0.10 * 0.002.
                var now = NetManager.Now;
                var delay = now - t;
                // Peer clock offset, pinned to the fastest packet seen. Events
                // are scheduled at t plus this offset plus a grace, so no
                // visual runs ahead of the real shot. Slow learning lets the
                // apparent latency track real drift.
                if (double.IsNaN(pf.Offset) || delay < pf.Offset) pf.Offset = delay;
                else pf.Offset += (delay - pf.Offset) * 0.002;
                foreach (var e in evs)
                {
                    _statRecv++;
                    // Projectiles and blasts have their own token bucket per
                    // sender, so a burst cannot flood one frame. Beam and
                    // BeamOff bypass it, or beams get stuck on.
                    if (e.Kind != FxKind.Beam && e.Kind != FxKind.BeamOff)
                    {
                        // Refills at SendRatePerSecond per second, capped at SendRatePerSecond; a
                        // new peer starts from Burst.
                        pf.Tokens = Math.Min(SendRatePerSecond,
                            pf.Tokens + (now - pf.LastRefill) * SendRatePerSecond);
                        pf.LastRefill = now;
                        if (pf.Tokens < 1.0) { _statDroppedIn++; continue; }
                        pf.Tokens -= 1.0;
                    }
                    // MaxPending applies to every kind, beams included.
                    if (pf.Scheduled.Count >= MaxPending) { _statDroppedIn++; continue; }
                    // Due is in local time: sender time plus learned offset plus EffectGrace.
                    // Example: t = 10.0 and Offset = 0.15 give Due = 10.25.
                    pf.Scheduled.Add(new Pending { Due = t + pf.Offset + EffectGrace, Event = e });
                }
            }
            catch (Exception ex) { Plugin.Log.LogError($"[fx] message from {from}: {ex.Message}"); }
        }

        /// <summary>
        /// Extra seconds added to every due time, so packets a little slower than the fastest one
        /// seen still arrive before their slot.
        /// </summary>
        const double EffectGrace = 0.10;

        /// <summary>
        /// Receive state for one owner, kept across stage changes and removed when that peer leaves
        /// or the session disconnects.
        /// </summary>
        sealed class PeerFx
        {
            public readonly List<Pending> Scheduled = new List<Pending>();
            public readonly Dictionary<ushort, BeamVis> Beams = new Dictionary<ushort, BeamVis>();
            public double Tokens = Burst;
            public double LastRefill;
            /// <summary>
            /// NaN marks that no packet has been seen yet, so the first delay is taken as it is.
            /// </summary>
            public double Offset = double.NaN;
        }

        /// <summary>
        /// A queued event; Due is local time.
        /// </summary>
        sealed class Pending { public double Due; public FxEvent Event; }
        /// <summary>
        /// Lines grow to the largest segment count seen and are hidden rather than destroyed when
        /// fewer segments arrive.
        /// </summary>
        sealed class BeamVis { public readonly List<LineRenderer> Lines = new List<LineRenderer>(); public byte Dmg; public double LastUpdate; }

        // -- Prefab cache and pooling ------------------------------------
        // Visual templates are cached by key, indexed live by matching asset
        // name the first time a key shows up. A key that never matches
        // anything gets a tracer fallback so the event still reads.
        sealed class LiveProj
        {
            /// <summary>
            /// Born and End let TickLive recompute position from elapsed time instead of stepping
            /// it each frame; Peer lets RemovePeer find a leaving peer's visuals.
            /// </summary>
            public Tmpl Template; public GameObject Go; public Transform Tr;
            public Vector3 Origin, Dir; public float Speed;
            public double Born, End;
            public ulong Peer;
        }

        /// <summary>
        /// Go is the master copy under the inactive template holder, Free pools deactivated spawned
        /// copies, and Tracer marks the fallback sphere.
        /// </summary>
        sealed class Tmpl
        {
            public GameObject Go;
            public bool Tracer;
            public readonly Stack<GameObject> Free = new Stack<GameObject>();
        }

        /// <summary>
        /// Keyed by name hash, or by 0xFFFF0000|dmg for tracers.
        /// </summary>
        static readonly Dictionary<uint, Tmpl> Templates = new Dictionary<uint, Tmpl>();
        /// <summary>
        /// Keys that failed to resolve, with the time until which Resolve sends them straight to
        /// the tracer without another lookup.
        /// </summary>
        static readonly Dictionary<uint, double> MissUntil = new Dictionary<uint, double>();
        static readonly Dictionary<uint, Projectile> ProjPrefabs = new Dictionary<uint, Projectile>();
        static readonly Dictionary<uint, VFXAssetGeneric> VfxPrefabs = new Dictionary<uint, VFXAssetGeneric>();
        /// <summary>
        /// Far in the past, so the first lookup miss rebuilds the index at once.
        /// </summary>
        static double _indexBuiltAt = -100.0;

        static readonly Dictionary<ulong, PeerFx> Peers = new Dictionary<ulong, PeerFx>();
        static readonly List<LiveProj> Live = new List<LiveProj>();
        /// <summary>
        /// Stage index the current visuals belong to; int.MinValue while outside a stage.
        /// </summary>
        static int _stageSeen = int.MinValue;
        static GameObject _root; // live visuals
        static GameObject _templateHolder; // inactive prefab copies

        /// <summary>
        /// Created on first use and kept across scene loads; if it has been destroyed, Unity's null
        /// comparison makes this create a new one.
        /// </summary>
        static GameObject EnsureRoot()
        {
            if (_root == null)
            {
                _root = new GameObject("DRGSMP_FxRoot");
                UnityEngine.Object.DontDestroyOnLoad(_root);
            }
            return _root;
        }

        /// <summary>
        /// Inactive, so copies parented here neither render nor update even with their own active
        /// flag set.
        /// </summary>
        static GameObject EnsureTemplateHolder()
        {
            if (_templateHolder == null)
            {
                _templateHolder = new GameObject("DRGSMP_FxTemplates");
                _templateHolder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_templateHolder);
            }
            return _templateHolder;
        }

        /// <summary>
        /// Lookup order is built template, recent miss, prefab index (rebuilt at most once every
        /// three seconds on a miss), then template construction. A failure records a ten-second
        /// miss and returns the tracer for the damage type.
        /// </summary>
        static Tmpl Resolve(uint key, byte dmg, double now)
        {
            // A template whose master copy was destroyed is rebuilt rather than reused.
            if (Templates.TryGetValue(key, out var t))
                if (t.Go != null) return t;
            if (MissUntil.TryGetValue(key, out var until) && now < until) return Tracer(dmg);

            if (!ProjPrefabs.TryGetValue(key, out var proto) || proto == null)
            {
                if (now - _indexBuiltAt > 3.0) BuildIndex(now);
                ProjPrefabs.TryGetValue(key, out proto);
            }
            if (proto != null)
            {
                try
                {
                    var tmpl = BuildTemplate(proto);
                    if (tmpl != null)
                    {
                        Templates[key] = tmpl;
                        Plugin.Log.LogInfo($"[fx] template {key:X8} from '{proto.gameObject.name}' ok");
                        return tmpl;
                    }
                    Plugin.Log.LogInfo($"[fx] template {key:X8} has no visuals, using tracer");
                }
                catch (Exception e) { Plugin.Log.LogError($"[fx] template {key:X8}: {e.Message}"); }
            }
            else
            {
                Plugin.Log.LogInfo($"[fx] projectile key {key:X8} not found locally, using tracer");
            }
            MissUntil[key] = now + 10.0;
            return Tracer(dmg);
        }

        /// <summary>
        /// Scans every loaded Projectile and VFXAssetGeneric, including assets not placed in a
        /// scene, and maps their name hashes to one object each. Entries are only added or
        /// replaced, never removed.
        /// </summary>
        static void BuildIndex(double now)
        {
            _indexBuiltAt = now;
            try
            {
                var all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Projectile>());
                foreach (var o in all)
                {
                    var p = o != null ? o.TryCast<Projectile>() : null;
                    if (p == null) continue;
                    var key = HashName(p.gameObject.name);
                    var isAsset = false;
                    try { isAsset = !p.gameObject.scene.IsValid(); }
                    catch { }
                    // Replacement rule: an asset replaces a stored scene instance; otherwise the
                    // first object stored for a key is kept. Example: a scene copy stored first is
                    // replaced by a later asset, while a stored asset is kept against a second
                    // asset.
                    if (ProjPrefabs.TryGetValue(key, out var existing) && existing != null)
                    {
                        // Prefer the asset over a scene-loaded copy, which
                        // is a live instance.
                        if (!isAsset) continue;
                        if (!existing.gameObject.scene.IsValid()) continue;
                    }
                    ProjPrefabs[key] = p;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[fx] projectile index: {e.Message}"); }
            try
            {
                var all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<VFXAssetGeneric>());
                foreach (var o in all)
                {
                    var v = o != null ? o.TryCast<VFXAssetGeneric>() : null;
                    if (v == null) continue;
                    var key = HashName(v.gameObject.name);
                    var isAsset = false;
                    try { isAsset = !v.gameObject.scene.IsValid(); }
                    catch { }
                    if (VfxPrefabs.TryGetValue(key, out var existing) && existing != null)
                    {
                        if (!isAsset) continue;
                        if (!existing.gameObject.scene.IsValid()) continue;
                    }
                    VfxPrefabs[key] = v;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[fx] vfx index: {e.Message}"); }
            Plugin.Log.LogInfo($"[fx] prefab index: {ProjPrefabs.Count} projectiles, {VfxPrefabs.Count} vfx");
        }

        // A visual copy under the inactive holder, with the original's
        // MonoBehaviours and every non-visual component stripped, so a
        // pooled copy can never run gameplay logic.
        static Tmpl BuildTemplate(Projectile prefab)
        {
            // Instantiated under the inactive holder, so the copied components do not wake up
            // while they are being stripped.
            var go = UnityEngine.Object.Instantiate(prefab.gameObject, EnsureTemplateHolder().transform);
            go.name = "tmpl_" + prefab.gameObject.name;
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                try { UnityEngine.Object.DestroyImmediate(mb); } catch { }
            }
            // Two sweeps, because Unity refuses to destroy a component that another one requires,
            // and the dependent may only be removed later in the first sweep.
            for (var pass = 0; pass < 2; pass++)
            {
                foreach (var c in go.GetComponentsInChildren<Component>(true))
                {
                    if (c == null) continue;
                    if (c.TryCast<Transform>() != null) continue;
                    if (c.TryCast<Renderer>() != null) continue;
                    if (c.TryCast<MeshFilter>() != null) continue;
                    if (c.TryCast<ParticleSystem>() != null) continue;
                    if (c.TryCast<UnityEngine.VFX.VisualEffect>() != null) continue;
                    if (c.TryCast<Light>() != null) continue;
                    try { UnityEngine.Object.DestroyImmediate(c); } catch { }
                }
            }
            // A copy left with no renderer and no VisualEffect has nothing to show; it is
            // discarded and Resolve records a miss.
            if (go.GetComponentsInChildren<Renderer>(true).Length
                + go.GetComponentsInChildren<UnityEngine.VFX.VisualEffect>(true).Length == 0)
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            // The copy stays invisible because the holder is inactive; spawned clones inherit this
            // active flag.
            go.SetActive(true);
            return new Tmpl { Go = go };
        }

        // Fallback visual per damage type: a small coloured sphere with a
        // fading trail.
        static Tmpl Tracer(byte dmg)
        {
            // Tracer keys sit in the range HashName never returns, so they cannot clash with
            // projectile keys.
            var key = 0xFFFF0000u | dmg;
            if (Templates.TryGetValue(key, out var t))
                if (t.Go != null) return t;

            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "tracer_" + dmg;
            try
            {
                // The collider is removed so the primitive has no physics presence.
                var col = go.GetComponent<Collider>();
                if (col != null) UnityEngine.Object.DestroyImmediate(col);
            }
            catch { }
            go.transform.SetParent(EnsureTemplateHolder().transform, false);
            go.transform.localScale = new Vector3(0.3f, 0.3f, 0.3f);
            var mat = MaterialFor(dmg);
            try { go.GetComponent<Renderer>().sharedMaterial = mat; } catch { }
            try
            {
                var trail = go.AddComponent<TrailRenderer>();
                trail.time = 0.18f;
                trail.startWidth = 0.28f;
                trail.endWidth = 0f;
                trail.sharedMaterial = mat;
                var c = ColorFor(dmg);
                trail.startColor = c;
                trail.endColor = new Color(c.r, c.g, c.b, 0f);
            }
            catch { }
            t = new Tmpl { Go = go, Tracer = true };
            Templates[key] = t;
            return t;
        }

        // -- Remote visuals ----------------------------------------------
        // Display-only. Blasts go through the game's VFX manager; projectiles
        // fly straight along the recorded path.
        static void Apply(ulong peer, PeerFx pf, FxEvent e, double age, double now)
        {
            // age is how late the event is applied relative to its due time; only projectiles use
            // it.
            switch (e.Kind)
            {
                case FxKind.Projectile:
                    SpawnProjectile(peer, e, age, now);
                    break;
                case FxKind.Explosion:
                    SpawnExplosion(e);
                    break;
                case FxKind.Shrapnel:
                    SpawnShrapnel(e);
                    break;
                case FxKind.Beam:
                    UpdateBeam(pf, e, now);
                    break;
                case FxKind.BeamOff:
                    RemoveBeam(pf, e.BeamId);
                    break;
            }
        }

        /// <summary>
        /// Drops the event if it is older than its lifetime, live visuals are at capacity, the
        /// direction is zero or no template exists; otherwise it reuses a pooled copy or clones the
        /// master, restarts its effects and registers it for TickLive.
        /// </summary>
        static void SpawnProjectile(ulong peer, FxEvent e, double age, double now)
        {
            if (age >= e.Life) { _statDropAge++; return; }
            if (Live.Count >= MaxLive) { _statDropLive++; return; }
            var dir = e.Dir;
            if (dir.sqrMagnitude < 1e-6f) return;
            dir.Normalize();
            var t = Resolve(e.Key, e.Dmg, now);
            if (t == null || t.Go == null) { _statDropTmpl++; return; }
            // Catches up for lateness: at Speed 40 and age 0.05 s the visual starts 2 units along
            // the path.
            var pos = e.Pos + dir * (e.Speed * (float)age);
            var rot = Quaternion.LookRotation(dir);

            // Popped entries that Unity has already destroyed compare equal to null and are
            // skipped.
            GameObject go = null;
            while (t.Free.Count > 0 && go == null) go = t.Free.Pop();
            if (go != null)
            {
                go.transform.SetPositionAndRotation(pos, rot);
                go.SetActive(true);
            }
            else
            {
                // The pool is empty, so a fresh clone of the master is made under the live root.
                go = UnityEngine.Object.Instantiate(t.Go, pos, rot, EnsureRoot().transform);
            }
            go.name = "DRGSMP_Fx";
            go.SetActive(true);

            Restart(go);

            // Born is backdated by age, so movement and expiry follow the shot's own timeline.
            Live.Add(new LiveProj
            {
                Template = t, Go = go, Tr = go.transform,
                Origin = e.Pos, Dir = dir, Speed = e.Speed,
                Born = now - age, End = now - age + e.Life,
                Peer = peer,
            });
            _statSpawned++;
        }

        /// <summary>
        /// Walks backwards so RemoveAt keeps unvisited indices valid; expired entries are recycled
        /// and destroyed ones are dropped.
        /// </summary>
        static void TickLive(double now)
        {
            for (var i = Live.Count - 1; i >= 0; i--)
            {
                var lp = Live[i];
                if (lp.Go == null) { Live.RemoveAt(i); continue; }
                if (now >= lp.End)
                {
                    Recycle(lp);
                    Live.RemoveAt(i);
                    continue;
                }
                // Position comes from elapsed time, so a skipped frame does not shift the path.
                lp.Tr.position = lp.Origin + lp.Dir * (lp.Speed * (float)(now - lp.Born));
            }
        }

        static void Recycle(LiveProj lp)
        {
            try
            {
                lp.Go.SetActive(false);
                // At most 64 idle copies per template; further ones are destroyed.
                if (lp.Template.Free.Count < 64) lp.Template.Free.Push(lp.Go);
                else UnityEngine.Object.Destroy(lp.Go);
            }
            catch { }
        }

        // Pooled copies keep whatever simulation state they died with, so
        // restart particles and effects and clear trails.
        static void Restart(GameObject go)
        {
            // Each component kind has its own try, so a failure in one does not skip the others.
            try
            {
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ps.Clear(true);
                    ps.Play(true);
                }
            }
            catch { }
            try
            {
                foreach (var tr in go.GetComponentsInChildren<TrailRenderer>(true)) tr.Clear();
            }
            catch { }
            try
            {
                foreach (var vfx in go.GetComponentsInChildren<UnityEngine.VFX.VisualEffect>(true))
                {
                    vfx.Reinit();
                    vfx.Play();
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses the local player's explosion handler and VFX manager as the spawner. A prefab
        /// matching the key is tried first, with the index rebuilt at most every three seconds on a
        /// miss, then the handler's prefab for the damage type; without a local player or any
        /// prefab nothing plays.
        /// </summary>
        static void SpawnExplosion(FxEvent e)
        {
            var player = GameRefs.Player;
            if (player == null) return;
            var eh = player.explosionHandler;
            var vm = player.vfxManager;
            if (eh == null || vm == null) return;
            VFXAssetGeneric prefab = null;
            if (e.Key != 0)
            {
                if (!VfxPrefabs.TryGetValue(e.Key, out prefab) || prefab == null)
                {
                    if (NetManager.Now - _indexBuiltAt > 3.0) BuildIndex(NetManager.Now);
                    VfxPrefabs.TryGetValue(e.Key, out prefab);
                }
            }
            if (prefab == null) prefab = eh.GetVFXPrefab((EDamageType)e.Dmg);
            if (prefab == null) { _statDropTmpl++; return; }

            var vfx = vm.SpawnVFX(prefab.gameObject, 5);
            if (vfx == null) return;
            vfx.transform.position = e.Pos;
            // A zero or negative radius leaves the prefab's own size.
            if (e.Radius > 0f) vfx.SetRadiusProperty(e.Radius);
            vfx.Play();
            _statSpawned++;
        }

        // Display half only.
        static void SpawnShrapnel(FxEvent e)
        {
            // Needs the local player's handler for the shrapnel prefab and returns quietly without
            // it.
            var player = GameRefs.Player;
            if (player == null) return;
            var eh = player.explosionHandler;
            var vm = player.vfxManager;
            if (eh == null || vm == null || eh.shrapnelVFX == null) return;
            vm.SpawnVFXAndPlay(eh.shrapnelVFX.gameObject, e.Pos, 5);
            _statSpawned++;
        }

        /// <summary>
        /// Creates the visual for a beam id on first update, refreshes LastUpdate for the staleness
        /// check, grows lines as needed, restyles on a damage change, then positions the first n
        /// lines and hides the rest.
        /// </summary>
        static void UpdateBeam(PeerFx pf, FxEvent e, double now)
        {
            var n = e.Seg.Length / 2;
            if (n == 0) return;
            _statBeamUpd++;
            if (!pf.Beams.TryGetValue(e.BeamId, out var vis))
            {
                vis = new BeamVis();
                pf.Beams[e.BeamId] = vis;
            }
            vis.LastUpdate = now;
            while (vis.Lines.Count < n) vis.Lines.Add(NewLine(e.Dmg));
            // New lines are styled when created; this only restyles existing lines when the damage
            // type changes.
            if (vis.Dmg != e.Dmg)
            {
                vis.Dmg = e.Dmg;
                foreach (var l in vis.Lines) StyleLine(l, e.Dmg);
            }
            // Example: an earlier update with 3 segments followed by one with 2 keeps three lines,
            // moves the first two and deactivates the third.
            for (var i = 0; i < vis.Lines.Count; i++)
            {
                var l = vis.Lines[i];
                if (l == null) continue;
                var on = i < n;
                if (l.gameObject.activeSelf != on) l.gameObject.SetActive(on);
                if (!on) continue;
                l.SetPosition(0, e.Seg[i * 2]);
                l.SetPosition(1, e.Seg[i * 2 + 1]);
            }
        }

        /// <summary>
        /// A world-space two-point line under the live root; UpdateBeam sets its positions.
        /// </summary>
        static LineRenderer NewLine(byte dmg)
        {
            var go = new GameObject("DRGSMP_Beam");
            go.transform.SetParent(EnsureRoot().transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.positionCount = 2;
            lr.useWorldSpace = true;
            lr.numCapVertices = 2;
            StyleLine(lr, dmg);
            return lr;
        }

        /// <summary>
        /// Width 0.35 at both ends with material and colour from the damage type; any failure
        /// leaves the line unstyled.
        /// </summary>
        static void StyleLine(LineRenderer lr, byte dmg)
        {
            try
            {
                var c = ColorFor(dmg);
                lr.sharedMaterial = MaterialFor(dmg);
                lr.startWidth = 0.35f;
                lr.endWidth = 0.35f;
                lr.startColor = c;
                lr.endColor = c;
            }
            catch { }
        }

        /// <summary>
        /// Destroys the line objects and forgets the id; an unknown id does nothing, so a late
        /// BeamOff is ignored.
        /// </summary>
        static void RemoveBeam(PeerFx pf, ushort id)
        {
            if (!pf.Beams.TryGetValue(id, out var vis)) return;
            foreach (var l in vis.Lines)
            {
                try { if (l != null) UnityEngine.Object.Destroy(l.gameObject); }
                catch { }
            }
            pf.Beams.Remove(id);
        }

        // -- Colour by damage type ---------------------------------------
        // A fixed, stable hue per damage type value.
        static Color ColorFor(byte dmg)
        {
            // Steps the hue by 0.137 per damage value: dmg 3 gives hue 0.411, dmg 8 gives 1.096,
            // which wraps to 0.096.
            var h = ((dmg * 0.137f) % 1f);
            return Color.HSVToRGB(h, 0.65f, 1f);
        }

        /// <summary>
        /// The shader search runs once per process; if it finds nothing, _shader stays null from
        /// then on.
        /// </summary>
        static Shader _shader;
        static bool _shaderSearched;
        static readonly Dictionary<byte, Material> Mats = new Dictionary<byte, Material>();

        /// <summary>
        /// One material per damage value, cached and recreated if it has been destroyed.
        /// </summary>
        static Material MaterialFor(byte dmg)
        {
            if (Mats.TryGetValue(dmg, out var m))
                if (m != null) return m;
            // The first shader found in list order wins.
            if (!_shaderSearched)
            {
                _shaderSearched = true;
                var names = new[]
                {
                    "Sprites/Default",
                    "Universal Render Pipeline/Unlit",
                    "Unlit/Color",
                    "Hidden/Internal-Colored",
                    "Particles/Standard Unlit",
                };
                foreach (var n in names)
                {
                    try
                    {
                        var sh = Shader.Find(n);
                        if (sh != null) { _shader = sh; Plugin.Log.LogInfo($"[fx] shader {n}"); break; }
                    }
                    catch { }
                }
            }
            if (_shader != null) m = new Material(_shader);
            else
            {
                // No listed shader was found, so the default material of a temporary sphere is
                // copied and the sphere discarded.
                var g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                m = new Material(g.GetComponent<Renderer>().sharedMaterial);
                UnityEngine.Object.Destroy(g);
            }
            var c = ColorFor(dmg);
            // Colour is set under both common property names and through color, each in its own
            // try, since a shader may lack either property.
            try { if (m.HasProperty("_Color")) m.SetColor("_Color", c); } catch { }
            try { if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c); } catch { }
            try { m.color = c; } catch { }
            Mats[dmg] = m;
            return m;
        }

        // -- Lifecycle and bookkeeping -----------------------------------
        static void RemovePeer(ulong id)
        {
            // The keys are copied first because RemoveBeam removes from the dictionary being
            // walked.
            if (Peers.TryGetValue(id, out var pf))
            {
                foreach (var k in new List<ushort>(pf.Beams.Keys)) RemoveBeam(pf, k);
                Peers.Remove(id);
            }
            // A leaving peer's projectiles are destroyed outright rather than returned to the
            // pool.
            for (var i = Live.Count - 1; i >= 0; i--)
            {
                if (Live[i].Peer != id) continue;
                try { if (Live[i].Go != null) UnityEngine.Object.Destroy(Live[i].Go); }
                catch { }
                Live.RemoveAt(i);
            }
        }

        /// <summary>
        /// Clears what is on screen and what is queued in both directions, but keeps per-peer
        /// offsets, rate state and the key cache; used when the stage changes.
        /// </summary>
        static void ClearVisuals()
        {
            foreach (var lp in Live)
            {
                try { if (lp.Go != null) Recycle(lp); }
                catch { }
            }
            Live.Clear();
            foreach (var pf in Peers.Values)
            {
                pf.Scheduled.Clear();
                foreach (var k in new List<ushort>(pf.Beams.Keys)) RemoveBeam(pf, k);
            }
            Out.Clear();
            BeamTracks.Clear();
        }

        /// <summary>
        /// Full reset used on disconnect: also forgets peers and cached projectile keys.
        /// </summary>
        static void ClearAll()
        {
            ClearVisuals();
            Peers.Clear();
            KeyCache.Clear();
        }

        /// <summary>
        /// Applies each due event in queue order and removes it in place, advancing the index only
        /// past entries not yet due, then drops beams idle longer than BeamStaleAfter. Stale ids
        /// are gathered first because the dictionary cannot change while it is enumerated.
        /// </summary>
        static void TickPeer(ulong id, PeerFx pf, double now)
        {
            for (var i = 0; i < pf.Scheduled.Count;)
            {
                var p = pf.Scheduled[i];
                if (now < p.Due) { i++; continue; }
                pf.Scheduled.RemoveAt(i);
                // An error in one event is logged and does not stop the rest.
                try { Apply(id, pf, p.Event, now - p.Due, now); }
                catch (Exception e) { Plugin.Log.LogError($"[fx] apply {p.Event.Kind}: {e.Message}"); }
            }
            if (pf.Beams.Count > 0)
            {
                List<ushort> stale = null;
                foreach (var kv in pf.Beams)
                {
                    if (now - kv.Value.LastUpdate > BeamStaleAfter)
                    {
                        (stale ?? (stale = new List<ushort>())).Add(kv.Key);
                    }
                }
                if (stale != null)
                {
                    foreach (var b in stale) RemoveBeam(pf, b);
                }
            }
        }

        /// <summary>
        /// Per-frame driver. Order: subscribe once, reset everything while disconnected, flush
        /// outgoing events, clear visuals on leaving or changing stage, then tick peers and live
        /// projectiles with Applying raised.
        /// </summary>
        public static void Update()
        {
            if (!_hooked)
            {
                _hooked = true;
                Net.OnMessage += OnMessage;
                Net.OnPeerLeft += RemovePeer;
                Net.OnDisconnected += _ => ClearAll();
            }
            if (!Net.IsConnected)
            {
                // Clears only when something is held, so idle disconnected frames do no work.
                if (Out.Count > 0 || Peers.Count > 0 || Live.Count > 0) ClearAll();
                return;
            }
            // A flush failure discards the queue so the same events are not retried every frame.
            try { Flush(); }
            catch (Exception e) { Plugin.Log.LogError($"[fx] flush: {e}"); Out.Clear(); }

            var inStage = GameRefs.InStage && GameRefs.Player != null;
            var stage = GameRefs.StageIndex;
            // Leaving a stage or entering a different one wipes visuals so nothing from the
            // previous stage lingers; _stageSeen then follows the current stage.
            if (!inStage || stage != _stageSeen)
            {
                if (Live.Count > 0 || HasBeams() || HasQueued()) ClearVisuals();
                _stageSeen = inStage ? stage : int.MinValue;
                if (!inStage) return;
            }
            var now = NetManager.Now;
            // Raised inside try/finally so Applying drops back even if ticking throws.
            _applyDepth++;
            try
            {
                foreach (var kv in Peers) TickPeer(kv.Key, kv.Value, now);
                TickLive(now);
            }
            catch (Exception e) { Plugin.Log.LogError($"[fx] tick: {e}"); }
            finally { _applyDepth--; }
        }

        /// <summary>
        /// True when any peer still has beam lines to remove.
        /// </summary>
        static bool HasBeams()
        {
            foreach (var pf in Peers.Values) if (pf.Beams.Count > 0) return true;
            return false;
        }

        /// <summary>
        /// True when any peer still has events waiting for their due time.
        /// </summary>
        static bool HasQueued()
        {
            foreach (var pf in Peers.Values) if (pf.Scheduled.Count > 0) return true;
            return false;
        }

        /// <summary>
        /// One-line summary of the cumulative counters plus the current live projectile count.
        /// </summary>
        public static string StatusLine =>
            $"fx: sent={_statSent} recv={_statRecv} spawned={_statSpawned}" +
            $" live={Live.Count} rateDrop={_statDroppedRate} inDrop={_statDroppedIn}" +
            $" beamUpd={_statBeamUpd} dropAge={_statDropAge} dropLive={_statDropLive}" +
            $" dropTmpl={_statDropTmpl}";
    }
}
