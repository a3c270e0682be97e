/*
 * Keeps activation zones, supply pods, pickup crates and egg sacks in step between a host and its
 * clients using NetManager messages, and every message starts with the stage index so stale ones
 * can be dropped. Update runs each frame: it subscribes the message handler once, clears per-frame
 * depths, resets per-stage state when the stage changes, then runs HostTick on the host or drains
 * the client queue. The game hooks (the Allow, Prefix and Host methods) check ApplyDepth: while it
 * is non-zero they let edits through, and otherwise a client blocks its own change and asks the
 * host instead. The host handles incoming messages at once, while clients queue them as Pending
 * entries and apply them in order once their level for that stage exists. Objects are matched by
 * byte id (a pod takes its zone's id), by grid cell for crates and by horizontal position for
 * sacks, and all lookups live in static collections cleared per stage.
 */
using BepInEx.Logging;
using DRGSMultiplayer.Net;
using Il2CppInterop.Runtime;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DRGSMultiplayer.Game
{
    /// <summary>
    /// Keeps the world objects the level generator creates identical for every player.
    /// The host runs each visible step for real and everyone else replays its result:
    ///  - activation zones: the host places one and tells the clients where, they replay it;
    ///    a client that fills one reports it, and the host's activation is replayed everywhere
    ///  - supply pods: summoned at the host's spot, a pod lifts off once every connected
    ///    player has used it
    ///  - pickup crates: one has a single owner (the first claim wins), the rest vanish
    ///  - egg sacks: clients ask the host, which triggers and pops them for everyone
    /// </summary>
    internal static class WorldObjectSync
    {
        /// <summary>
        /// One host-to-client message, decoded in OnMessage and held in Queue until ProcessQueue
        /// can apply it for its stage.
        /// </summary>
        private sealed class Pending
        {
            public MsgType Type;
            /// <summary>
            /// Stage index the host sent; ProcessQueue drops the entry if this machine has moved
            /// past it and keeps it if not yet reached.
            /// </summary>
            public int Stage;
            public int Id;
            /// <summary>
            /// Reward type for ZoneSpawn; for SackTrigger, 1 means trigger and any other value
            /// means pop.
            /// </summary>
            public byte Kind;
            public Vector3 Pos;
            /// <summary>
            /// ZoneActivated only: whether Pos carries a pod position, since a zero vector is
            /// written when there is none.
            /// </summary>
            public bool HasPos;
            public float Radius;
            /// <summary>
            /// Pickup grid cell, the same values the crate exposes as X and Y.
            /// </summary>
            public int X, Y;
            /// <summary>
            /// Network id of the player who won the crate.
            /// </summary>
            public ulong Who;
        }

        /// <summary>
        /// Compared against a squared horizontal distance, so a sack matches within 1 unit.
        /// </summary>
        private const float SackMatch = 1f;
        /// <summary>
        /// Seconds between HostTick's re-checks of pods waiting for every player.
        /// </summary>
        private const double PodCheckEvery = 1d;

        /// <summary>
        /// Zone id to the zone object, and the reverse map below, keyed by native pointer so hooks
        /// that receive only the object can find its id.
        /// </summary>
        private static readonly Dictionary<int, ActivationZone> ZoneById = new Dictionary<int, ActivationZone>();
        private static readonly Dictionary<IntPtr, int> ZoneIdByPtr = new Dictionary<IntPtr, int>();
        /// <summary>
        /// Zones already activated here; stops a second activation and a repeated host message.
        /// </summary>
        private static readonly HashSet<int> ZoneFired = new HashSet<int>();
        /// <summary>
        /// Zones this client has reported filled, so each report goes out once.
        /// </summary>
        private static readonly HashSet<int> ZoneDoneSent = new HashSet<int>();

        private static readonly Dictionary<int, SupplyPod> PodById = new Dictionary<int, SupplyPod>();
        private static readonly Dictionary<IntPtr, int> PodIdByPtr = new Dictionary<IntPtr, int>();
        /// <summary>
        /// Pods that have already lifted off, so the exit runs once.
        /// </summary>
        private static readonly HashSet<int> PodLeft = new HashSet<int>();
        /// <summary>
        /// Host only: players who used each pod; the pod leaves once this holds the host and every
        /// peer.
        /// </summary>
        private static readonly Dictionary<int, HashSet<ulong>> PodUsers = new Dictionary<int, HashSet<ulong>>();

        /// <summary>
        /// Crate cell key to winner. Key puts x in the high 32 bits and y, cast to uint, in the low
        /// 32 so a negative y cannot overwrite x: x=1, y=-1 gives 0x1_FFFFFFFF.
        /// </summary>
        private static readonly Dictionary<long, ulong> Taken = new Dictionary<long, ulong>();
        /// <summary>
        /// Client only: crates already claimed from the host, so walking over a crate again sends
        /// no second claim.
        /// </summary>
        private static readonly HashSet<long> ClaimSent = new HashSet<long>();
        /// <summary>
        /// Every crate found by FindPickup's last scan, keyed like Taken.
        /// </summary>
        private static readonly Dictionary<long, LevelPickup> PickupCache = new Dictionary<long, LevelPickup>();

        /// <summary>
        /// Client only: sacks the host has sent a trigger or pop for, so their pop may run.
        /// </summary>
        private static readonly HashSet<IntPtr> SackAllowed = new HashSet<IntPtr>();
        /// <summary>
        /// Sacks already popped here; the host uses it to announce each pop once, a client to pop
        /// each sack once.
        /// </summary>
        private static readonly HashSet<IntPtr> SackPopped = new HashSet<IntPtr>();
        /// <summary>
        /// Client only: sacks whose trigger request has already been sent.
        /// </summary>
        private static readonly HashSet<IntPtr> SackRequested = new HashSet<IntPtr>();

        /// <summary>
        /// Client-side queue in arrival order, drained by ProcessQueue.
        /// </summary>
        private static readonly List<Pending> Queue = new List<Pending>();
        /// <summary>
        /// Scratch list reused by HostTick to hold pod ids.
        /// </summary>
        private static readonly List<int> IdTmp = new List<int>();

        /// <summary>
        /// Zone id whose activation is running right now, -1 outside one. A supply pod
        /// summoned inside that activation belongs to that zone.
        /// </summary>
        private static int _zoneScope = -1;

        private static NetManager Net => NetManager.Instance;

        private static bool _hooked;

        /// <summary>
        /// Incremented around every world-object edit applied here on behalf of the sync
        /// itself. Every hook passes through untouched while this is non-zero.
        /// </summary>
        public static int ApplyDepth;

        /// <summary>
        /// Landing pass depth; reset every frame.
        /// </summary>
        public static int LandingDepth;

        public static bool Applying => ApplyDepth > 0;

        /// <summary>
        /// Supply pod position for the zone activation currently being applied here.
        /// </summary>
        private static Vector3? _podOverride;
        /// <summary>
        /// Host only: where the pod summoned during the current activation landed, picked up by
        /// HostOnZoneActivated.
        /// </summary>
        private static Vector3? _hostPodPos;
        /// <summary>
        /// NetManager time at which HostTick may next check the pods.
        /// </summary>
        private static double _nextPodCheck;

        /// <summary>
        /// Next zone id the host hands out; ids go over the wire as a byte.
        /// </summary>
        private static int _nextZoneId;
        private static int _stZoneSent, _stZoneApplied, _stZoneDone, _stZoneAct;
        private static int _stPodUse, _stPodLeave, _stClaims, _stTaken;
        private static int _stSackReq, _stSackSent, _stSackApplied;
        private static int _stDropped;

        /// <summary>
        /// Stage index the state belongs to; int.MinValue means nothing is tracked, so the next
        /// EnsureStage resets.
        /// </summary>
        private static int _stage = int.MinValue;

        public static void Update()
        {
            // Subscribe once, on the first frame; on a disconnect all tracked state and queued
            // messages are dropped.
            if (!_hooked)
            {
                _hooked = true;
                Net.OnMessage += OnMessage;
                Net.OnDisconnected += (_) => ResetAll();
            }
            // Cleared every frame, so a depth left non-zero by an interrupted apply cannot keep
            // hooks bypassed into later frames.
            LandingDepth = 0;
            ApplyDepth = 0;
            _zoneScope = -1;
            // Outside a synced session, tracked state is cleared once and then left alone.
            if (!EnemySync.HostActive && !EnemySync.ClientActive)
            {
                if (_stage != int.MinValue || Queue.Count > 0) ResetAll();
                return;
            }
            // A stage change clears the per-stage state before any tick uses it.
            EnsureStage();
            if (EnemySync.HostActive)
            {
                try { HostTick(); }
                catch (Exception ex) { Plugin.Log.LogError("[world] host tick: " + ex); }
            }
            else
            {
                // Clients retry the queue every frame, so messages held back for a stage not yet
                // reached or a level not yet built are applied once possible.
                try { ProcessQueue(); }
                catch (Exception ex) { Plugin.Log.LogError("[world] client tick: " + ex); }
            }
        }

        /// <summary>
        /// Compares the game's stage index with the one the state belongs to, and on any change
        /// clears it first so ids and pointers from the old stage can't match objects in the new
        /// one.
        /// </summary>
        private static void EnsureStage()
        {
            int s = GameRefs.StageIndex;
            if (s != _stage)
            {
                ResetStage();
                _stage = s;
            }
        }

        private static void ResetStage()
        {
            // Zone ids restart at 0 each stage; host and client both clear on a stage change, so
            // ids stay aligned.
            _nextZoneId = 0;

            ZoneById.Clear();
            ZoneIdByPtr.Clear();
            ZoneFired.Clear();
            ZoneDoneSent.Clear();

            PodById.Clear();
            PodIdByPtr.Clear();
            PodLeft.Clear();
            PodUsers.Clear();

            Taken.Clear();
            ClaimSent.Clear();
            PickupCache.Clear();

            SackAllowed.Clear();
            SackPopped.Clear();
            SackRequested.Clear();
        }

        private static void ResetAll()
        {
            ResetStage();
            Queue.Clear();
            // Forces the next EnsureStage to run a reset even if the stage index is unchanged.
            _stage = int.MinValue;
        }

        private static int StageNow => GameRefs.StageIndex;

        private static bool Alive(UnityEngine.Object o)
        {
            // Relies on Unity's overloaded null check, which is true for destroyed objects; any
            // exception also counts as not alive.
            try { return o != null; } catch { return false; }
        }

        // ---------------- activation zones ----------------

        /// <summary>
        /// Clients place zones only while replaying the host's; their own placement would
        /// spawn zones nobody else has.
        /// </summary>
        public static bool AllowPlaceZone() => !EnemySync.ClientActive || Applying;

        /// <summary>
        /// Runs on the host when the game places a zone: gives it the next id and broadcasts its
        /// type, position and radius so clients can place the same zone.
        /// </summary>
        public static void HostOnZonePlaced(ActivationZone zone, ActivationZone.ERewardType type)
        {
            if (zone == null || !GameRefs.InStage) return;
            EnsureStage();
            // Ids must fit in a byte, so zones past the 256th of a stage are neither numbered nor
            // sent.
            if (_nextZoneId > 255) return;
            int id = _nextZoneId++;
            RegisterZone(id, zone);
            Vector3 p = zone.transform.position;
            float radius = zone.radius;
            int stage = StageNow;
            Net.Broadcast(Packet.Build(MsgType.ZoneSpawn, w =>
            {
                w.Write((short)stage);
                w.Write((byte)id);
                w.Write((byte)type);
                w.Write(p.x);
                w.Write(p.y);
                w.Write(p.z);
                w.Write(radius);
            }));
            _stZoneSent++;
            Plugin.Log.LogInfo($"[world] host: zone #{id} ({type}) at {p} sent");
        }

        private static void RegisterZone(int id, ActivationZone zone)
        {
            // A re-registered id drops the old object's pointer entry, so the old zone no longer
            // resolves to this id.
            if (ZoneById.TryGetValue(id, out ActivationZone old) && old != null)
                ZoneIdByPtr.Remove(old.Pointer);
            ZoneById[id] = zone;
            ZoneIdByPtr[zone.Pointer] = id;
        }

        /// <summary>
        /// Same rule for the zone-added event: clients raise it only from ClientApplyZoneSpawn.
        /// </summary>
        public static bool AllowZoneAddedEvent() => !EnemySync.ClientActive || Applying;

        /// <summary>
        /// Decides whether a zone activation may run here; zones without an id are not synced and
        /// always pass.
        /// </summary>
        public static bool OnZoneActivatedPrefix(ActivationZone zone)
        {
            if (!ZoneIdByPtr.TryGetValue(zone.Pointer, out int id)) return true;
            if (EnemySync.HostActive)
            {
                // The host activates each zone once; a repeat, for example after a client's late
                // report, is blocked.
                if (ZoneFired.Contains(id)) return false;
                // Opens the scope that OnSummonAt and HostOnZoneActivated read; _hostPodPos is
                // cleared so an older pod's position cannot leak into this activation.
                _zoneScope = id;
                _hostPodPos = null;
                return true;
            }
            // Replaying the host's activation of this zone: pass straight through.
            if (Applying && _zoneScope == id) return true;
            // A client's own fill is never activated locally; the zone stays until the host's
            // ZoneActivated is replayed.
            if (ZoneDoneSent.Add(id))
            {
                // Filled locally: report it once and wait for the host's activation.
                int stage = StageNow;
                Net.SendToHost(Packet.Build(MsgType.ZoneDone, w =>
                {
                    w.Write((short)stage);
                    w.Write((byte)id);
                }));
                _stZoneDone++;
                Plugin.Log.LogInfo($"[world] client: zone #{id} filled, reported to the host");
            }
            return false;
        }

        public static void HostOnZoneActivated(ActivationZone zone)
        {
            // Acts only for the zone whose activation opened the scope, then closes it so later
            // summons are not tied to this zone.
            if (_zoneScope < 0 || !ZoneIdByPtr.TryGetValue(zone.Pointer, out int id) || id != _zoneScope) return;
            _zoneScope = -1;
            ZoneFired.Add(id);
            // Taken and cleared at once, so the next activation starts with no pod.
            Vector3? pod = _hostPodPos;
            _hostPodPos = null;
            int stage = StageNow;
            Net.Broadcast(Packet.Build(MsgType.ZoneActivated, w =>
            {
                w.Write((short)stage);
                w.Write((byte)id);
                // Flag byte 1 means a pod position follows; the three floats are always written so
                // the layout stays fixed.
                w.Write((byte)(pod != null ? 1 : 0));
                Vector3 p = pod ?? Vector3.zero;
                w.Write(p.x);
                w.Write(p.y);
                w.Write(p.z);
            }));
            _stZoneAct++;
            Plugin.Log.LogInfo($"[world] host: zone #{id} activated, pod {(pod != null ? pod.Value.ToString() : "none")}");
        }

        /// <summary>
        /// A client's zone reported filled. Activate it for real on this machine; the
        /// activation hooks then broadcast it to everybody else.
        /// </summary>
        private static void HostOnZoneDone(ulong from, int id)
        {
            // Ignored when the zone is unknown, destroyed or already activated, so reports from
            // several clients activate it only once.
            if (!ZoneById.TryGetValue(id, out ActivationZone zone) || !Alive(zone) || ZoneFired.Contains(id)) return;
            Plugin.Log.LogInfo($"[world] host: zone #{id} filled by {from}");
            // The state is set before the game's activation runs, as ClientApplyZoneActivated
            // does.
            zone.state = ActivationZone.EState.eActivated;
            zone.OnZoneActivated();
        }

        // ---------------- supply pods ----------------

        public static void OnSummonAt(SupplyPod pod, ref Vector3 pos)
        {
            // Only pods summoned during a synced zone activation are tracked; any other summon is
            // left alone.
            if (_zoneScope < 0) return;
            int id = _zoneScope;
            // The pod takes the zone's id, so pod ids and zone ids are the same numbers on every
            // machine.
            if (PodById.TryGetValue(id, out SupplyPod old) && old != null)
                PodIdByPtr.Remove(old.Pointer);
            PodById[id] = pod;
            PodIdByPtr[pod.Pointer] = id;
            // The host records where its pod landed for the ZoneActivated message; a client
            // replaying that message moves its pod to the host's spot.
            if (EnemySync.HostActive)
            {
                _hostPodPos = pos;
                if (!PodUsers.ContainsKey(id)) PodUsers[id] = new HashSet<ulong>();
            }
            else if (_podOverride != null)
            {
                pos = _podOverride.Value;
            }
        }

        /// <summary>
        /// Places the host's zone on this client from a queued ZoneSpawn.
        /// </summary>
        private static void ClientApplyZoneSpawn(Pending m)
        {
            // A repeated spawn for a known id is ignored.
            if (ZoneById.ContainsKey(m.Id)) return;
            MapGenerator map = GameRefs.Map;
            if (map == null) { Plugin.Log.LogWarning($"[world] client: no MapGenerator for zone #{m.Id}"); return; }
            var type = (ActivationZone.ERewardType)m.Kind;
            // PlaceActivationZone consumes the game's own RNG, and that stream is used by
            // gameplay too. A host and its clients each run the same zones on their own
            // streams, so without this, anything rolled after a zone placement would differ
            // between players.
            var savedRng = UnityEngine.Random.state;
            ActivationZone zone;
            ApplyDepth++;
            try { zone = map.PlaceActivationZone(m.Pos, 0, 2, type); }
            finally { ApplyDepth--; UnityEngine.Random.state = savedRng; }
            if (zone == null)
            { Plugin.Log.LogWarning($"[world] client: PlaceActivationZone returned null for zone #{m.Id}"); return; }
            // Forced onto the host's position, since the placed zone may not sit exactly at the
            // requested point.
            zone.transform.position = m.Pos;
            RegisterZone(m.Id, zone);
            // A radius mismatch is only logged; the zone is kept as placed.
            if (Math.Abs(zone.radius - m.Radius) > 0.01f)
                Plugin.Log.LogWarning($"[world] client: zone #{m.Id} radius {zone.radius} vs host {m.Radius}");
            // Raised under ApplyDepth, so AllowZoneAddedEvent lets this client raise it.
            ApplyDepth++;
            try { CoreGameEvents.TriggerActivationZoneAdded(type); }
            finally { ApplyDepth--; }
            _stZoneApplied++;
            Plugin.Log.LogInfo($"[world] client: zone #{m.Id} ({type}) placed at {m.Pos}");
        }

        /// <summary>
        /// Replays the host's activation of a zone on this client.
        /// </summary>
        private static void ClientApplyZoneActivated(Pending m)
        {
            if (ZoneFired.Contains(m.Id)) return;
            // Marked before the lookup, so a repeated message is ignored even when the zone is
            // missing here.
            ZoneFired.Add(m.Id);
            if (!ZoneById.TryGetValue(m.Id, out ActivationZone zone) || !Alive(zone))
            {
                Plugin.Log.LogWarning($"[world] client: host activated zone #{m.Id}, which I do not have (no pod here)");
                return;
            }
            zone.state = ActivationZone.EState.eActivated;
            // With the scope set and ApplyDepth raised, OnZoneActivatedPrefix lets the call
            // through, and OnSummonAt puts the pod at _podOverride; both are cleared afterward
            // even if the game throws.
            _zoneScope = m.Id;
            _podOverride = m.HasPos ? m.Pos : (Vector3?)null;
            ApplyDepth++;
            try { zone.OnZoneActivated(); }
            finally { ApplyDepth--; _zoneScope = -1; _podOverride = null; }
            _stZoneAct++;
            Plugin.Log.LogInfo($"[world] client: zone #{m.Id} activated by the host, pod {(m.HasPos ? m.Pos.ToString() : "none")}");
        }

        /// <summary>Local pod use is reported to the host.</summary>
        public static void OnLocalPodAccess(SupplyPod pod)
        {
            // Only pods tied to a synced zone count.
            if (!PodIdByPtr.TryGetValue(pod.Pointer, out int id)) return;
            _stPodUse++;
            Plugin.Log.LogInfo($"[world] pod #{id}: used by the local player");
            // The host records its own use directly; a client sends it.
            if (EnemySync.HostActive)
            {
                HostMarkUsed(id, Net.LocalId);
                return;
            }
            int stage = StageNow;
            Net.SendToHost(Packet.Build(MsgType.PodUse, w =>
            {
                w.Write((short)stage);
                w.Write((byte)id);
            }));
        }

        /// <summary>
        /// Synced pods may leave only through ApplyPodLeave, which raises ApplyDepth.
        /// </summary>
        public static bool AllowPodExit(SupplyPod pod)
            => Applying || !PodIdByPtr.ContainsKey(pod.Pointer);

        /// <summary>
        /// Adds a player to the pod's users, creating the set on first use, then checks whether
        /// everyone has used it.
        /// </summary>
        private static void HostMarkUsed(int id, ulong user)
        {
            if (!PodUsers.TryGetValue(id, out HashSet<ulong> set)) PodUsers[id] = set = new HashSet<ulong>();
            set.Add(user);
            HostCheckPod(id);
        }

        /// <summary>
        /// Broadcasts PodLeave once the host and every connected peer are users. Example: peers {A,
        /// B}, users {host, A} returns early; after B's PodUse it broadcasts.
        /// </summary>
        private static void HostCheckPod(int id)
        {
            if (PodLeft.Contains(id) || !PodUsers.TryGetValue(id, out HashSet<ulong> users) || users.Count == 0) return;
            // The host itself must have used the pod too; with no peers, the host's own use is
            // enough.
            if (!users.Contains(Net.LocalId)) return;
            foreach (ulong pid in Net.Peers.Keys)
                if (!users.Contains(pid)) return;
            int stage = StageNow;
            Net.Broadcast(Packet.Build(MsgType.PodLeave, w =>
            {
                w.Write((short)stage);
                w.Write((byte)id);
            }));
            _stPodLeave++;
            Plugin.Log.LogInfo($"[world] host: pod #{id} used by everybody, leaving");
            // The host applies the lift-off locally right after telling the clients.
            ApplyPodLeave(id);
        }

        /// <summary>False while the pod is there but not ready to leave yet.</summary>
        private static bool ApplyPodLeave(int id)
        {
            // Already gone or nothing to move both count as done, so a queued PodLeave is not kept
            // forever.
            if (PodLeft.Contains(id)) return true;
            if (!PodById.TryGetValue(id, out SupplyPod pod) || !Alive(pod)) return true;
            // Only a pod waiting for access or already opened can exit; earlier states return
            // false so ProcessQueue keeps the message.
            if (pod.state != SupplyPod.EState.eWaitingAccess && pod.state != SupplyPod.EState.eOpened) return false;
            PodLeft.Add(id);
            ApplyDepth++;
            try { pod.OnSupplyPodExit(); }
            finally { ApplyDepth--; }
            return true;
        }

        /// <summary>
        /// Re-checks every tracked pod once per PodCheckEvery, so a pod that only waited for a
        /// player who has since left the peer list can now leave.
        /// </summary>
        private static void HostTick()
        {
            double now = NetManager.Now;
            if (now < _nextPodCheck || PodUsers.Count == 0) return;
            _nextPodCheck = now + PodCheckEvery;
            IdTmp.Clear();
            // Goes over a copy of the ids rather than the dictionary itself while the checks run.
            IdTmp.AddRange(PodUsers.Keys);
            foreach (int id in IdTmp) HostCheckPod(id);
        }

        // ---------------- pickups ----------------

        private static long Key(int x, int y) => ((long)x << 32) | (uint)y;

        /// <summary>
        /// Returns the crate at cell (x, y) or null. A cache hit must still be alive and on that
        /// cell; otherwise the cache is rebuilt from a full scene scan.
        /// </summary>
        private static LevelPickup FindPickup(int x, int y)
        {
            long key = Key(x, y);
            if (PickupCache.TryGetValue(key, out LevelPickup cached) && Alive(cached) && cached.X == x && cached.Y == y)
                return cached;
            PickupCache.Clear();
            LevelPickup found = null;
            var all = UnityEngine.Object.FindObjectsByType(Il2CppType.Of<LevelPickup>(), FindObjectsSortMode.None);
            foreach (UnityEngine.Object o in all)
            {
                LevelPickup lp = o?.TryCast<LevelPickup>();
                if (lp == null) continue;
                PickupCache[Key(lp.X, lp.Y)] = lp;
                if (lp.X == x && lp.Y == y) found = lp;
            }
            return found;
        }

        /// <summary>
        /// Pickup prefix. Clients claim a waiting crate from the host instead of taking it;
        /// the host recalls its own copy of a crate somebody else already won.
        /// </summary>
        public static bool PickupPrefix(LevelPickup lp, Collider other, bool fromTrigger, out bool wasWaiting)
        {
            // wasWaiting goes to the postfix, which uses it to tell whether this call is what
            // moved the crate out of waiting.
            wasWaiting = lp.state == LevelPickup.EState.eWaitingForPlayer;
            if (!wasWaiting) return true;
            long key = Key(lp.X, lp.Y);
            if (EnemySync.HostActive)
            {
                // No winner yet, or the host won: the host's crate pops normally.
                if (!Taken.TryGetValue(key, out ulong owner) || owner == Net.LocalId) return true;
                // The other player won this crate: the local pop never happens.
                RecallLocal(lp);
                return false;
            }
            // ClientApplyTaken's own DoPickup passes through here.
            if (Applying) return true;
            // A trigger from anything other than a player collider, or a failing lookup, runs
            // normally and sends no claim.
            if (fromTrigger)
            {
                try { if (other == null || other.GetComponent<Player>() == null) return true; }
                catch { return true; }
            }
            if (Taken.ContainsKey(key))
            {
                // Lost the race before this arrived.
                RecallLocal(lp);
                return false;
            }
            // Each crate is claimed once; a waiting crate never pops locally on a client, it waits
            // for PickupTaken.
            if (ClaimSent.Add(key))
            {
                int stage = StageNow;
                int x = lp.X, y = lp.Y;
                Net.SendToHost(Packet.Build(MsgType.PickupClaim, w =>
                {
                    w.Write((short)stage);
                    w.Write(x);
                    w.Write(y);
                }));
                _stClaims++;
            }
            return false;
        }

        /// <summary>
        /// Host: a crate the local player just stepped into resolves without a message,
        /// there is nobody to ask.
        /// </summary>
        public static void HostPickupPostfix(LevelPickup lp, bool wasWaiting)
        {
            // Only when this call moved the crate out of waiting.
            if (!wasWaiting || lp.state == LevelPickup.EState.eWaitingForPlayer) return;
            long key = Key(lp.X, lp.Y);
            if (Taken.ContainsKey(key)) return; // prefix already recalled it for the winner
            HostGrant(lp.X, lp.Y, Net.LocalId);
        }

        /// <summary>
        /// Records the winner and tells every client, which then pops or recalls its own copy.
        /// </summary>
        private static void HostGrant(int x, int y, ulong winner)
        {
            Taken[Key(x, y)] = winner;
            int stage = StageNow;
            Net.Broadcast(Packet.Build(MsgType.PickupTaken, w =>
            {
                w.Write((short)stage);
                w.Write(x);
                w.Write(y);
                w.Write(winner);
            }));
            _stTaken++;
        }

        /// <summary>
        /// The first claim the host receives wins; later claims are only logged.
        /// </summary>
        private static void HostOnClaim(ulong from, int x, int y)
        {
            long key = Key(x, y);
            if (Taken.TryGetValue(key, out ulong owner))
            {
                Plugin.Log.LogInfo($"[world] host: pickup ({x},{y}) claim by {from} lost to {owner}");
                return;
            }
            // Once a client wins, the host's crate, if still waiting, is recalled without popping.
            HostGrant(x, y, from);
            // The host's own copy, if it had not been touched locally yet.
            LevelPickup lp = FindPickup(x, y);
            if (lp != null && lp.state == LevelPickup.EState.eWaitingForPlayer)
                RecallLocal(lp);
        }

        private static void RecallLocal(LevelPickup lp)
        {
            // A failed minimap update is logged and the crate is still recalled.
            try { GameRefs.Map?.OnPickupActivated(lp.X, lp.Y); }
            catch (Exception ex) { Plugin.Log.LogWarning("[world] minimap update: " + ex.Message); }
            lp.Recall();
        }

        /// <summary>
        /// Applies the host's verdict on a crate from a queued PickupTaken.
        /// </summary>
        private static void ClientApplyTaken(Pending m)
        {
            long key = Key(m.X, m.Y);
            Taken[key] = m.Who;
            // Cleared so the claim record does not outlive the verdict.
            ClaimSent.Remove(key);
            LevelPickup lp = FindPickup(m.X, m.Y);
            if (lp == null || lp.state != LevelPickup.EState.eWaitingForPlayer) return;
            // The winner pops its copy under ApplyDepth so PickupPrefix lets it through; everyone
            // else recalls theirs.
            if (m.Who == Net.LocalId)
            {
                ApplyDepth++;
                try { lp.DoPickup(); }
                finally { ApplyDepth--; }
            }
            else
            {
                RecallLocal(lp);
            }
        }

        // ---------------- egg sacks ----------------

        private static MapEggSack FindSack(float x, float z)
        {
            // Picks the nearest sack on the horizontal plane, since messages carry only x and z.
            var all = UnityEngine.Object.FindObjectsByType(Il2CppType.Of<MapEggSack>(), FindObjectsSortMode.None);
            MapEggSack best = null;
            float bestD = SackMatch; // anything more than a metre away is not this sack
            foreach (UnityEngine.Object o in all)
            {
                MapEggSack s = o?.TryCast<MapEggSack>();
                if (s == null) continue;
                Vector3 p = s.transform.position;
                float dx = p.x - x, dz = p.z - z;
                float d = dx * dx + dz * dz;
                // The comparison allows ties, so among equally near sacks the one scanned last
                // wins.
                if (d <= bestD) { bestD = d; best = s; }
            }
            return best;
        }

        /// <summary>
        /// On a client a sack's local trigger is blocked and becomes one request to the host; the
        /// host and any applied message run normally.
        /// </summary>
        public static bool SackTriggerPrefix(MapEggSack sack, out bool wasTriggered)
        {
            wasTriggered = sack.isTriggered;
            if (!EnemySync.ClientActive || Applying) return true;
            // An already triggered sack sends nothing, and each sack is requested once.
            if (!wasTriggered && SackRequested.Add(sack.Pointer))
            {
                Vector3 p = sack.transform.position;
                int stage = StageNow;
                Net.SendToHost(Packet.Build(MsgType.SackTriggerReq, w =>
                {
                    w.Write((short)stage);
                    w.Write(p.x);
                    w.Write(p.z);
                }));
                _stSackReq++;
            }
            return false;
        }

        /// <summary>
        /// Host: broadcasts kind 1 only when this call moved the sack from untriggered to
        /// triggered.
        /// </summary>
        public static void HostSackTriggered(MapEggSack sack, bool wasTriggered)
        {
            if (wasTriggered || !sack.isTriggered) return; // nothing actually fired
            HostSendSack(sack, 1);
        }

        /// <summary>
        /// DoPop prefix. The host pops for real and tells everybody once per sack.
        /// Clients only let a sack pop once the host has popped it for real.
        /// </summary>
        public static bool SackPopPrefix(MapEggSack sack)
        {
            // The host always pops and sends kind 2 the first time each sack pops.
            if (EnemySync.HostActive)
            {
                if (SackPopped.Add(sack.Pointer)) HostSendSack(sack, 2);
                return true;
            }
            // A client pop is blocked unless the host has already sent a message about this sack.
            if (!Applying && !SackAllowed.Contains(sack.Pointer)) return false;
            // A second pop of the same sack is blocked.
            return SackPopped.Add(sack.Pointer);
        }

        /// <summary>
        /// Forgets a despawned sack, so a later object at the same pointer starts with clean state.
        /// </summary>
        public static void OnSackDespawn(MapEggSack sack)
        {
            IntPtr p = sack.Pointer;
            SackAllowed.Remove(p);
            SackPopped.Remove(p);
            SackRequested.Remove(p);
        }

        /// <summary>
        /// Sends the sack's x and z position and kind, 1 for trigger or 2 for pop, to every client.
        /// </summary>
        private static void HostSendSack(MapEggSack sack, byte kind)
        {
            Vector3 p = sack.transform.position;
            int stage = StageNow;
            Net.Broadcast(Packet.Build(MsgType.SackTrigger, w =>
            {
                w.Write((short)stage);
                w.Write(p.x);
                w.Write(p.z);
                w.Write(kind);
            }));
            _stSackSent++;
        }

        /// <summary>
        /// Triggers the host's sack for a client request; the host's trigger hook then broadcasts
        /// it.
        /// </summary>
        private static void HostOnSackReq(float x, float z)
        {
            MapEggSack sack = FindSack(x, z);
            if (sack == null)
            {
                _stDropped++;
                Plugin.Log.LogWarning($"[world] host: no egg sack near ({x:F1},{z:F1}) for a client trigger");
                return;
            }
            // Passing null as the collider triggers the sack with no object entering it.
            if (!sack.isTriggered) sack.OnTriggerEnter(null);
        }

        /// <summary>
        /// Replays a host trigger or pop on the sack nearest the sent position.
        /// </summary>
        private static void ClientApplySack(Pending m)
        {
            MapEggSack sack = FindSack(m.Pos.x, m.Pos.z);
            if (sack == null)
            {
                _stDropped++;
                Plugin.Log.LogWarning($"[world] client: no egg sack near ({m.Pos.x:F1},{m.Pos.z:F1}) (kind {m.Kind})");
                return;
            }
            // Allowed before applying, so a pop the trigger starts passes SackPopPrefix later as
            // well.
            SackAllowed.Add(sack.Pointer);
            ApplyDepth++;
            try
            {
                // Kind 1 triggers the sack, and any other kind pops it unless it has already
                // popped here.
                if (m.Kind == 1)
                {
                    if (!sack.isTriggered) sack.OnTriggerEnter(null);
                }
                else if (!SackPopped.Contains(sack.Pointer))
                {
                    sack.DoPop();
                }
            }
            finally { ApplyDepth--; }
            _stSackApplied++;
        }

        // ---------------- message plumbing ----------------

        /// <summary>
        /// Drains the ordered queue: everything for the current stage runs (in order, and
        /// only once this machine's level exists), anything for a stage we have not reached
        /// yet stays, anything for a stage we left is dropped.
        /// </summary>
        private static void ProcessQueue()
        {
            // EnsureStage also drops everything tracked for an old stage before the queue is
            // matched against it.
            if (Queue.Count == 0) return;
            EnsureStage();
            int curStage = StageNow;
            bool ready = GameRefs.InStage;
            int i = 0;
            while (i < Queue.Count)
            {
                Pending m = Queue[i];
                // Example: with the current stage 3, a stage 2 entry is removed, a stage 4 entry
                // stays, and stage 3 entries run once the level is ready.
                if (m.Stage < curStage)
                {
                    Queue.RemoveAt(i);
                    _stDropped++;
                    continue;
                }
                // Until the level exists, every entry stays, keeping its order.
                if (m.Stage > curStage || !ready) { i++; continue; }
                Queue.RemoveAt(i);
                try
                {
                    switch (m.Type)
                    {
                        case MsgType.ZoneSpawn: ClientApplyZoneSpawn(m); break;
                        case MsgType.ZoneActivated: ClientApplyZoneActivated(m); break;
                        case MsgType.PodLeave:
                            // A pod not ready to leave goes back at the same spot and i moves past
                            // it, so it is retried on a later pass and later messages still run.
                            if (ApplyPodLeave(m.Id)) _stPodLeave++;
                            else Queue.Insert(i++, m); // stays until the pod is ready to leave
                            break;
                        case MsgType.PickupTaken: ClientApplyTaken(m); break;
                        case MsgType.SackTrigger: ClientApplySack(m); break;
                    }
                }
                catch (Exception ex) { Plugin.Log.LogError($"[world] client apply {m.Type}: {ex}"); }
            }
        }

        /// <summary>
        /// Reads one world-object message: the host acts on it at once, a client decodes it into
        /// Pending and queues it.
        /// </summary>
        private static void OnMessage(ulong from, byte type, BinaryReader r)
        {
            // World-object types take the range ZoneSpawn through SackTrigger; other types are
            // left to other handlers.
            if (type < (byte)MsgType.ZoneSpawn || type > (byte)MsgType.SackTrigger) return;
            try
            {
                var mt = (MsgType)type;
                // Every message begins with the stage as a 16-bit value, matching the senders'
                // (short) writes.
                int stage = r.ReadInt16();
                EnsureStage();
                if (EnemySync.HostActive)
                {
                    // The host never queues: a message for another stage, or one that arrives
                    // while no level exists, is counted as dropped.
                    if (!GameRefs.InStage || stage != StageNow)
                    {
                        _stDropped++;
                        Plugin.Log.LogWarning($"[world] host: dropped {mt} from {from} (stage {stage}, mine {StageNow})");
                        return;
                    }
                    switch (mt)
                    {
                        case MsgType.ZoneDone: HostOnZoneDone(from, r.ReadByte()); break;
                        case MsgType.PodUse:
                        {
                            int id = r.ReadByte();
                            Plugin.Log.LogInfo($"[world] host: pod #{id} used by {from}");
                            HostMarkUsed(id, from);
                            break;
                        }
                        case MsgType.PickupClaim: HostOnClaim(from, r.ReadInt32(), r.ReadInt32()); break;
                        case MsgType.SackTriggerReq: HostOnSackReq(r.ReadSingle(), r.ReadSingle()); break;
                    }
                    return;
                }
                // From here on only clients; the host returned above.
                if (Net.IsHost || !EnemySync.ClientActive) return;
                var m = new Pending { Type = mt, Stage = stage };
                switch (mt)
                {
                    case MsgType.ZoneSpawn:
                        m.Id = r.ReadByte();
                        m.Kind = r.ReadByte();
                        m.Pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        m.Radius = r.ReadSingle();
                        break;
                    case MsgType.ZoneActivated:
                        m.Id = r.ReadByte();
                        // The pod position is always present; the flag says whether it is meant.
                        m.HasPos = (r.ReadByte() & 1) != 0;
                        m.Pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        break;
                    case MsgType.PodLeave: m.Id = r.ReadByte(); break;
                    case MsgType.PickupTaken:
                        m.X = r.ReadInt32();
                        m.Y = r.ReadInt32();
                        m.Who = r.ReadUInt64();
                        break;
                    case MsgType.SackTrigger:
                        // Only x and z are sent for sacks; y is zero and FindSack ignores it.
                        m.Pos = new Vector3(r.ReadSingle(), 0f, r.ReadSingle());
                        m.Kind = r.ReadByte();
                        break;
                    default: return;
                }
                // Appended first, then drained, so this message runs after any older ones still
                // waiting.
                Queue.Add(m);
                ProcessQueue();
            }
            catch (Exception ex) { Plugin.Log.LogError($"[world] message {type} from {from}: {ex}"); }
        }

        /// <summary>One-line diagnostic state for the status report.</summary>
        public static string StatusLine
        {
            get
            {
                // Clients and the host keep different counters, so each side shows its own.
                if (!Net.IsHost)
                    return $"world: zones={_stZoneApplied} done={_stZoneDone} act={_stZoneAct} " +
                        $"pods used={_stPodUse} left={_stPodLeave} claims={_stClaims} " +
                        $"sacks req={_stSackReq} applied={_stSackApplied} queue={Queue.Count} dropped={_stDropped}";
                return $"world: zones={_stZoneSent} act={_stZoneAct} pods used={_stPodUse} " +
                    $"left={_stPodLeave} pickups={_stTaken} sacks={_stSackSent} dropped={_stDropped}";
            }
        }
    }
}
