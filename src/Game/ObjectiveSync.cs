/*
 * Mirrors level objective progress between host and clients. On the host, HostTick broadcasts
 * every objective every KeepAlive seconds, and between those snapshots it sends only the indices
 * that HostOnProgress marked dirty. Contributions from clients are applied only when index, type
 * and name hash all match. On clients, ClientAllowAdd gates local progress: per-player adds are
 * queued for the host, and other adds pass only within the host's last reported value. ClientTick
 * then forces progress up to that value, and replays host drop pods once the client reaches their
 * stage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DRGSMultiplayer.Net;
using UnityEngine;

namespace DRGSMultiplayer.Game;

/// <summary>
/// Keeps level objectives in step across players. The host owns progress and broadcasts it; clients forward
/// their own contributions to the host and only advance up to the host's reported state.
/// </summary>
internal static class ObjectiveSync
{
    /// <summary>
    /// Seconds between full-state broadcasts from the host.
    /// </summary>
    private const double KeepAlive = 2d;
    /// <summary>
    /// Seconds a host state must stay unchanged on the client before ClientTick forces it. This
    /// gives local adds made near the host's report a chance to catch up first.
    /// </summary>
    private const double Grace = 0.3;
    /// <summary>
    /// Highest objective index synced, since indices and counts travel as single bytes.
    /// </summary>
    private const int MaxIndex = 255;

    /// <summary>
    /// While above zero, a client's adds count as that player's own contribution, and
    /// ClientAllowAdd queues them for the host. Update resets it to zero every frame.
    /// </summary>
    public static int PerPlayerDepth;

    /// <summary>
    /// Pointer of the objective that Force is currently pushing; ClientAllowAdd lets that add pass
    /// unchecked.
    /// </summary>
    private static IntPtr _applyPtr;
    private static bool _hooked;
    /// <summary>
    /// Time of the next full broadcast. It is zeroed on a stage change, so a snapshot goes out on
    /// the next tick.
    /// </summary>
    private static double _nextFull;
    /// <summary>
    /// Pod arrival received for the current or a later stage; ClientTick replays it once the client
    /// is in that stage.
    /// </summary>
    private static (int Stage, Vector3 Pos)? _pendingPod;

    private static int _stSent;
    private static int _stContribApplied;
    private static int _stPods;
    private static int _stCredit;
    private static int _stBlocked;
    private static int _stForced;
    private static int _stContribSent;
    private static int _stMismatch;

    /// <summary>
    /// Host-side indices changed since the last send.
    /// </summary>
    private static readonly HashSet<int> Dirty = new HashSet<int>();
    /// <summary>
    /// Stage the host is syncing, or int.MinValue when not in a stage.
    /// </summary>
    private static int _hostStage = int.MinValue;
    /// <summary>
    /// Client copy of the host's last reported state per objective index, valid only for
    /// _stateStage.
    /// </summary>
    private static readonly Dictionary<int, HostState> States = new Dictionary<int, HostState>();
    private static int _stateStage = int.MinValue;
    /// <summary>
    /// Client contributions waiting for FlushContrib, summed per objective index.
    /// </summary>
    private static readonly Dictionary<int, Contrib> OutContrib = new Dictionary<int, Contrib>();
    /// <summary>
    /// Indices already logged as mismatched, so each one warns only once per stage.
    /// </summary>
    private static readonly HashSet<int> Mismatched = new HashSet<int>();
    /// <summary>
    /// Type and name hash per objective pointer, cleared on stage changes and resets.
    /// </summary>
    private static readonly Dictionary<IntPtr, (byte Type, int Hash)> KeyCache = new Dictionary<IntPtr, (byte Type, int Hash)>();
    /// <summary>
    /// Shared scratch list; every use clears it first.
    /// </summary>
    private static readonly List<int> IdxTmp = new List<int>();

    private static NetManager Net => NetManager.Instance;

    /// <summary>
    /// Returns null instead of throwing when the controller, tracker or list is unavailable.
    /// </summary>
    private static Il2CppSystem.Collections.Generic.List<ObjectiveProgress> Objectives()
    {
        try
        {
            LevelObjectiveTracker tracker = GameRefs.GC != null ? GameRefs.GC.objectiveTracker : null;
            return tracker != null ? tracker.Objectives : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Compares native pointers rather than wrapper references. Only the first MaxIndex + 1 entries
    /// are searched, so objectives beyond that return -1 and are never synced.
    /// </summary>
    private static int IndexOf(ObjectiveProgress op)
    {
        Il2CppSystem.Collections.Generic.List<ObjectiveProgress> list = Objectives();
        if ((object)list == null || (object)op == null)
            return -1;
        for (int i = 0; i < list.Count && i <= MaxIndex; i++)
        {
            ObjectiveProgress entry = list[i];
            if ((object)entry != null && entry.Pointer == op.Pointer)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Identifies an objective by its type and a hash of its name, independent of its index, and
    /// both sides compare this key before applying anything. A missing objective yields (0, 0),
    /// which is not cached.
    /// </summary>
    private static (byte Type, int Hash) KeyOf(ObjectiveProgress op)
    {
        LevelObjective objective = op.objective;
        if (objective == null)
            return (0, 0);
        if (KeyCache.TryGetValue(objective.Pointer, out var key))
            return key;
        key = ((byte)objective.Type, Fnv(objective.name));
        KeyCache[objective.Pointer] = key;
        return key;
    }

    /// <summary>
    /// Hashes each UTF-16 char by xor then multiply, in FNV-1a order; null hashes the same as the
    /// empty string.
    /// </summary>
    private static int Fnv(string s)
    {
        uint hash = 2166136261u;
        string text = s ?? "";
        for (int i = 0; i < text.Length; i++)
        {
            hash ^= text[i];
            hash *= 16777619u;
        }
        return (int)hash;
    }

    /// <summary>
    /// Subscribes the message and disconnect handlers once, on the first call, then runs the host
    /// or client tick for the active role.
    /// </summary>
    public static void Update()
    {
        if (!_hooked)
        {
            _hooked = true;
            Net.OnMessage += OnMessage;
            Net.OnDisconnected += _ => ResetAll();
        }

        // Cleared every frame so a depth or pointer left set cannot carry into the next frame.
        PerPlayerDepth = 0;
        _applyPtr = IntPtr.Zero;

        if (EnemySync.HostActive)
        {
            try
            {
                HostTick();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[objective] host tick: " + ex);
            }
        }
        else if (EnemySync.ClientActive)
        {
            try
            {
                ClientTick();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[objective] client tick: " + ex);
            }
        }
        else if (_hostStage != int.MinValue || _stateStage != int.MinValue || OutContrib.Count > 0)
        {
            ResetAll();
        }
    }

    private static void ResetAll()
    {
        Dirty.Clear();
        _hostStage = int.MinValue;
        States.Clear();
        _stateStage = int.MinValue;
        OutContrib.Clear();
        Mismatched.Clear();
        _pendingPod = null;
        KeyCache.Clear();
    }

    /// <summary>
    /// Leaving a stage drops pending changes, and entering a new one clears the key cache and
    /// forces an immediate snapshot. For example, a snapshot at now = 10.0 schedules the next one
    /// for 12.0, and frames in between only flush dirty indices.
    /// </summary>
    private static void HostTick()
    {
        int stage = GameRefs.StageIndex;
        if (!GameRefs.InStage)
        {
            if (_hostStage != int.MinValue)
            {
                Dirty.Clear();
                _hostStage = int.MinValue;
            }
            return;
        }

        if (stage != _hostStage)
        {
            _hostStage = stage;
            Dirty.Clear();
            KeyCache.Clear();
            _nextFull = 0d;
        }

        double now = NetManager.Now;
        if (now >= _nextFull)
        {
            _nextFull = now + KeepAlive;
            Il2CppSystem.Collections.Generic.List<ObjectiveProgress> list = Objectives();
            // An empty list still leaves _nextFull advanced, so the next attempt waits a full
            // KeepAlive.
            if ((object)list == null || list.Count == 0)
                return;
            // The snapshot covers every index, so pending dirty marks are redundant and dropped.
            Dirty.Clear();
            IdxTmp.Clear();
            for (int i = 0; i < list.Count && i <= MaxIndex; i++)
                IdxTmp.Add(i);
            HostSend(IdxTmp);
            return;
        }

        HostFlush();
    }

    /// <summary>
    /// Marks the objective's index so the next HostFlush sends it; objectives that IndexOf cannot
    /// find are ignored.
    /// </summary>
    public static void HostOnProgress(ObjectiveProgress op)
    {
        if (!GameRefs.InStage)
            return;
        int index = IndexOf(op);
        if (index >= 0)
            Dirty.Add(index);
    }

    public static void HostFlush()
    {
        if (Dirty.Count == 0)
            return;
        // Without host role or a tracked stage, pending indices are discarded instead of sent.
        if (!EnemySync.HostActive || _hostStage == int.MinValue)
        {
            Dirty.Clear();
            return;
        }
        IdxTmp.Clear();
        IdxTmp.AddRange(Dirty);
        Dirty.Clear();
        HostSend(IdxTmp);
    }

    /// <summary>
    /// Writes the stage as int16, a count byte, then for each entry its index byte, type byte, hash
    /// int32, progress and a completion byte. Indices past the list or with null entries are
    /// skipped, and nothing is broadcast if no entry was written.
    /// </summary>
    private static void HostSend(List<int> idx)
    {
        Il2CppSystem.Collections.Generic.List<ObjectiveProgress> list = Objectives();
        if ((object)list == null)
            return;

        int count = 0;
        BinaryWriter w = Packet.Begin(MsgType.ObjectiveState);
        w.Write((short)_hostStage);
        // The count byte is written as a placeholder and patched after the loop, because skipped
        // entries are only known then.
        long countPos = w.BaseStream.Position;
        w.Write((byte)0);
        foreach (int i in idx)
        {
            if (i >= list.Count)
                continue;
            ObjectiveProgress op = list[i];
            if ((object)op == null)
                continue;
            var (type, hash) = KeyOf(op);
            w.Write((byte)i);
            w.Write(type);
            w.Write(hash);
            w.Write(op.progress);
            w.Write((byte)(op.isComplete ? 1 : 0));
            count++;
        }
        long endPos = w.BaseStream.Position;
        w.BaseStream.Position = countPos;
        w.Write((byte)count);
        w.BaseStream.Position = endPos;
        byte[] data = Packet.End(w);
        if (count == 0)
            return;
        Net.Broadcast(data, true, 0UL);
        _stSent += count;
    }

    /// <summary>
    /// Reads every entry, even on a stage mismatch or an unknown index, so the reader stays aligned
    /// through the whole message. Entries whose type or hash differ from the host's objective at
    /// that index are logged and skipped.
    /// </summary>
    private static void HostOnContrib(ulong from, BinaryReader r)
    {
        int stage = r.ReadInt16();
        int count = r.ReadByte();
        Il2CppSystem.Collections.Generic.List<ObjectiveProgress> list =
            GameRefs.InStage && stage == GameRefs.StageIndex ? Objectives() : null;
        for (int n = 0; n < count; n++)
        {
            int index = r.ReadByte();
            byte type = r.ReadByte();
            int hash = r.ReadInt32();
            int amount = r.ReadInt32();
            if ((object)list == null || index >= list.Count || (object)list[index] == null)
            {
                Plugin.Log.LogWarning($"[objective] host: dropped contribution #{index} x{amount} from {from} (stage {stage}, mine {GameRefs.StageIndex})");
                continue;
            }

            ObjectiveProgress op = list[index];
            var (myType, myHash) = KeyOf(op);
            if (myType != type || myHash != hash)
            {
                Plugin.Log.LogWarning($"[objective] host: contribution #{index} from {from} does not match my objective {op.objective?.name}");
                continue;
            }

            op.AddProgress(amount);
            _stContribApplied++;
        }
    }

    public static void HostOnPodIn(DropPod pod)
    {
        if (!GameRefs.InStage)
            return;
        // Sends pending progress ahead of the pod message.
        HostFlush();
        Vector3 p = pod.transform.position;
        int stage = GameRefs.StageIndex;
        Net.Broadcast(Packet.Build(MsgType.ObjectivePod, w =>
        {
            w.Write((short)stage);
            w.Write(p.x);
            w.Write(p.y);
            w.Write(p.z);
        }), true, 0UL);
        _stPods++;
        Plugin.Log.LogInfo($"[objective] host: drop pod at {p} (stage {stage}) sent");
    }

    /// <summary>
    /// Returns true to let a progress add proceed. Returns false to block it, with result set to
    /// the objective's current completion. With PerPlayerDepth above zero, the add is queued for
    /// the host and blocked locally. Otherwise it passes only if the host state for this stage and
    /// key already covers it: with the host at 10 and local progress at 7, an add of 3 passes and
    /// an add of 4 is blocked.
    /// </summary>
    public static bool ClientAllowAdd(ObjectiveProgress op, int amount, ref bool result)
    {
        if (op.Pointer == _applyPtr)
            return true;

        int index = IndexOf(op);
        if (PerPlayerDepth > 0)
        {
            if (index >= 0 && amount > 0)
                QueueContrib(op, index, amount);
        }
        else
        {
            if (index >= 0 && _stateStage == GameRefs.StageIndex && States.TryGetValue(index, out HostState state))
            {
                var (type, hash) = KeyOf(op);
                if (type == state.Type && hash == state.Hash && op.progress + amount <= state.Progress)
                {
                    _stCredit++;
                    return true;
                }
            }
            _stBlocked++;
        }

        result = op.isComplete;
        return false;
    }

    /// <summary>
    /// Adds to any amount already queued for this index, so 3 queued plus 2 gives 5. The key is
    /// taken from the current objective.
    /// </summary>
    private static void QueueContrib(ObjectiveProgress op, int i, int amount)
    {
        var (type, hash) = KeyOf(op);
        OutContrib.TryGetValue(i, out Contrib existing);
        OutContrib[i] = new Contrib { Type = type, Hash = hash, Amount = existing.Amount + amount };
    }

    private static void ClientTick()
    {
        // Queued contributions go out even outside a stage.
        FlushContrib();
        if (!GameRefs.InStage)
            return;

        int stage = GameRefs.StageIndex;
        if (_pendingPod.HasValue)
        {
            var pending = _pendingPod.Value;
            // A pod for an earlier stage is dropped, one for this stage is replayed, and one for a
            // later stage keeps waiting.
            if (pending.Stage < stage)
            {
                _pendingPod = null;
            }
            else if (pending.Stage == stage)
            {
                _pendingPod = null;
                ApplyPod(pending.Pos);
            }
        }

        if (_stateStage != stage || States.Count == 0)
            return;

        Il2CppSystem.Collections.Generic.List<ObjectiveProgress> list = Objectives();
        if ((object)list == null)
            return;

        double now = NetManager.Now;
        IdxTmp.Clear();
        IdxTmp.AddRange(States.Keys);
        foreach (int i in IdxTmp)
        {
            if (i >= list.Count)
                continue;
            HostState state = States[i];
            if (now - state.Since < Grace)
                continue;
            ObjectiveProgress op = list[i];
            if ((object)op == null)
                continue;

            var (type, hash) = KeyOf(op);
            if (type != state.Type || hash != state.Hash)
            {
                if (Mismatched.Add(i))
                {
                    _stMismatch++;
                    Plugin.Log.LogWarning($"[objective] client: host objective #{i} (type {state.Type}) does not match mine ({op.objective?.name}, type {type}); not synced");
                }
                continue;
            }

            // With the host at 12 and local progress at 9, this forces 3. Local progress above the
            // host's is left as it is.
            int missing = state.Progress - op.progress;
            if (missing > 0)
                Force(op, missing);
            if (state.Complete && !op.isComplete)
            {
                // Adds at least 1, so an objective already at or above its target still gets an
                // add that can complete it; target 20 at progress 20 adds 1.
                int target = op.objective.GetValue(op.runSettingsManager);
                Force(op, Math.Max(1, target - op.progress));
            }
        }
    }

    /// <summary>
    /// The finally clears the pass-through pointer even if AddProgress throws, so later adds are
    /// gated again.
    /// </summary>
    private static void Force(ObjectiveProgress op, int amount)
    {
        bool wasComplete = op.isComplete;
        _applyPtr = op.Pointer;
        try
        {
            op.AddProgress(amount);
        }
        finally
        {
            _applyPtr = IntPtr.Zero;
        }
        _stForced++;
        if (!wasComplete && op.isComplete)
            Plugin.Log.LogInfo($"[objective] client: {op.objective?.name} completed by the host");
    }

    /// <summary>
    /// Writes the stage as int16, a count byte capped at MaxIndex, then index, type, hash and
    /// amount per entry. The written counter stops the loop at that count so the byte matches the
    /// entries, and the whole queue is cleared after sending.
    /// </summary>
    private static void FlushContrib()
    {
        if (OutContrib.Count == 0)
            return;

        int stage = GameRefs.StageIndex;
        int count = Math.Min(OutContrib.Count, MaxIndex);
        int written = 0;
        Net.SendToHost(Packet.Build(MsgType.ObjectiveContrib, w =>
        {
            w.Write((short)stage);
            w.Write((byte)count);
            foreach (KeyValuePair<int, Contrib> pair in OutContrib)
            {
                if (written++ >= count)
                    return;
                w.Write((byte)pair.Key);
                w.Write(pair.Value.Type);
                w.Write(pair.Value.Hash);
                w.Write(pair.Value.Amount);
            }
        }), true);
        _stContribSent += count;
        OutContrib.Clear();
    }

    private static void ClientOnState(BinaryReader r)
    {
        int stage = r.ReadInt16();
        int count = r.ReadByte();
        // A new stage discards held states, mismatch notes and cached keys.
        if (stage != _stateStage)
        {
            States.Clear();
            Mismatched.Clear();
            KeyCache.Clear();
            _stateStage = stage;
        }

        double now = NetManager.Now;
        for (int n = 0; n < count; n++)
        {
            int index = r.ReadByte();
            HostState state = new HostState
            {
                Type = r.ReadByte(),
                Hash = r.ReadInt32(),
                Progress = r.ReadInt32(),
                Complete = (r.ReadByte() & 1) != 0,
                Since = now
            };
            // An identical repeat keeps its first Since, so keep-alive snapshots do not restart
            // the Grace wait.
            if (States.TryGetValue(index, out HostState previous)
                && previous.Progress == state.Progress
                && previous.Complete == state.Complete
                && previous.Hash == state.Hash)
            {
                state.Since = previous.Since;
            }
            States[index] = state;
        }
    }

    private static void ClientOnPod(BinaryReader r)
    {
        int stage = r.ReadInt16();
        Vector3 pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        // Pods for a stage earlier than the client's are ignored; a newer pod replaces any pending
        // one.
        if (stage < GameRefs.StageIndex)
            return;
        _pendingPod = (stage, pos);
        Plugin.Log.LogInfo($"[objective] client: host drop pod at {pos} (stage {stage})");
    }

    private static void ApplyPod(Vector3 pos)
    {
        DropPod pod = GameRefs.GC != null ? GameRefs.GC.DropPod : null;
        if (pod == null)
        {
            Plugin.Log.LogWarning("[objective] client: no DropPod for the host's pod");
            return;
        }
        pod.AnimateIn(pos);
        _stPods++;
    }

    private static void OnMessage(ulong from, byte type, BinaryReader r)
    {
        // Ignores types outside the ObjectiveContrib to ObjectivePod range. The role checks route
        // contributions only to the host, and state and pod messages only to clients.
        if (type < (byte)MsgType.ObjectiveContrib || type > (byte)MsgType.ObjectivePod)
            return;
        try
        {
            switch ((MsgType)type)
            {
                case MsgType.ObjectiveContrib:
                    if (EnemySync.HostActive)
                        HostOnContrib(from, r);
                    break;
                case MsgType.ObjectiveState:
                    if (!Net.IsHost && EnemySync.ClientActive)
                        ClientOnState(r);
                    break;
                case MsgType.ObjectivePod:
                    if (!Net.IsHost && EnemySync.ClientActive)
                        ClientOnPod(r);
                    break;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[objective] message {type} from {from}: {ex}");
        }
    }

    /// <summary>
    /// Diagnostic counters; the client line also shows how many host states are held.
    /// </summary>
    public static string StatusLine
    {
        get
        {
            if (!Net.IsHost)
                return $"objectives: host={States.Count} credit={_stCredit} blocked={_stBlocked} forced={_stForced} contrib={_stContribSent} mismatch={_stMismatch} pods={_stPods}";
            return $"objectives: sent={_stSent} contribApplied={_stContribApplied} pods={_stPods}";
        }
    }

    /// <summary>
    /// Pending client contribution for one index, carrying the key the host checks it against.
    /// </summary>
    private struct Contrib
    {
        public byte Type;
        public int Hash;
        public int Amount;
    }

    /// <summary>
    /// Host-reported state for one index on the client; Since is when this exact value was first
    /// received.
    /// </summary>
    private struct HostState
    {
        public byte Type;
        public int Hash;
        public int Progress;
        public bool Complete;
        public double Since;
    }
}
