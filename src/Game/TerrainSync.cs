using System.IO;
using Assets.Scripts.LevelGeneration;
using DRGSMultiplayer.Net;
using Il2CppInterop.Runtime;

namespace DRGSMultiplayer.Game;

/// <summary>
/// Shares mining between players. Terrain is generated identically on every machine but each
/// game instance mines independently; this keeps them in step.
///
/// Wire format:
///   TerrainEdit    i16 stage | u16 count | { i16 x, i16 y, u8 kind, (u8 frac if kind==0) }
///   TerrainResync  i16 stage            (client -> host: "send me the rest of the run")
/// Coordinates are game coordinates (see MineableBlock.x / .y).
/// </summary>
internal static class TerrainSync
{
    const int MaxEditsPerPacket = 150; // ~5 bytes each

    /// <summary>Pending edits older than this are dropped in bulk.</summary>
    const double PendingTtl = 15.0;

    // -------------------------------------------------------------------------
    // Index: cell -> the tracked block occupying it. Values are null-checked on use.
    // -------------------------------------------------------------------------
    static readonly Dictionary<int, MineableBlock> Index = new();
    static int _mapStage = int.MinValue; // stage the tracked map belongs to
    const double MapSettleSeconds = 0.25;

    static NetManager Net => NetManager.Instance;

    /// <summary>
    /// Packs the low 16 bits of each coordinate into one int, x high and y low. x=3, y=-2 gives
    /// 0x0003FFFE. k &gt;&gt; 16 sign-extends x back and (short)(k &amp; 0xFFFF) restores y, so
    /// negative coordinates survive. Values outside the short range alias other cells.
    /// </summary>
    public static int Key(int x, int y) => ((x & 0xFFFF) << 16) | (y & 0xFFFF);

    /// <summary>Called before registering the blocks a level just spawned: whatever we were
    /// tracking belonged to the previous map.</summary>
    public static void ResetForNewMap()
    {
        int stage = GameRefs.StageIndex;
        Index.Clear();
        Out.Clear();
        Dead.Clear();
        // Edits for this stage or later are kept, since they can arrive before the new map
        // finishes registering.
        Pending.RemoveAll(e => e.Stage < stage);
        _mapStage = stage;
        _lastRegisterAt = 0;
        _resyncSent = false;
    }

    public static void Register(MineableBlock b, int x, int y)
    {
        Index[Key(x, y)] = b;
        _lastRegisterAt = NetManager.Now;
    }

    public static bool TryGetTracked(MineableBlock b, out int key, out MineableBlock tracked)
    {
        key = Key((int)b.x, (int)b.y);
        // The same cell may hold another block instance. Only the exact registered object counts
        // as tracked.
        return Index.TryGetValue(key, out tracked) && tracked != null && tracked.Pointer == b.Pointer;
    }

    /// <summary>Blocks of the current stage are tracked and no new registrations arrived for a
    /// short while.</summary>
    static bool MapReady()
        => Index.Count > 0 && GameRefs.InStage && _mapStage == GameRefs.StageIndex
           && NetManager.Now - _lastRegisterAt > MapSettleSeconds;

    /// <summary>Edits during generation/fade/wrap-up are setting changes, not player mining.</summary>
    static bool Capturing
    {
        get { var s = GameRefs.State; return s == GameController.EGameState.Spawned || s == GameController.EGameState.Running || s == GameController.EGameState.ZoneFinished; }
    }

    // -------------------------------------------------------------------------
    // Outgoing edits. One cell keeps one edit per frame (destroy > regen-layer > damage).
    // -------------------------------------------------------------------------
    static readonly Dictionary<int, OutEdit> Out = new();
    static readonly HashSet<int> Dead = new(); // cells we destroyed, re-sent on resync

    struct OutEdit { public TerrainKind Kind; public byte Frac; }

    // Pre-edit damage fraction for a cell this frame. Stored as fraction-of-max rather than life
    // so a different maxLife on the receiver changes nothing.
    public static void QueueDamage(int key, MineableBlock b)
    {
        if (!Capturing || Dead.Contains(key)) return;
        // Damage never replaces a queued destroy or regen. Later damage in the same frame replaces
        // earlier damage.
        if (Out.TryGetValue(key, out var e) && e.Kind != TerrainKind.Damage) return;
        double frac = b.maxLife > 0 ? b.life / b.maxLife : 0;
        if (frac <= 0) return;
        if (frac > 1) frac = 1;
        // The floor of 1 keeps a tiny remaining fraction from rounding to 0. For example 0.001*255
        // rounds to 0 and is sent as 1, which also keeps damage distinct from a zero-life block.
        Out[key] = new OutEdit { Kind = TerrainKind.Damage, Frac = (byte)Math.Max(1, Math.Round(frac * 255)) };
    }

    public static void QueueDestroy(int key)
    {
        // Dead.Add fails for a repeat, so each cell's destroy is sent at most once per map.
        if (!Capturing || !Dead.Add(key)) return;
        Out[key] = new OutEdit { Kind = TerrainKind.Destroy }; // beats any queued damage
    }

    // Regenerates one layer. A destroy already queued for the cell wins.
    public static void QueueRegenLayer(int key)
    {
        if (!Capturing) return;
        // A regen must not overwrite a destroy already queued for this cell.
        if (Out.TryGetValue(key, out var e) && e.Kind == TerrainKind.Destroy) return;
        Out[key] = new OutEdit { Kind = TerrainKind.RegenLayer };
    }

    // -------------------------------------------------------------------------
    // Per-frame
    // -------------------------------------------------------------------------

    // 0 = genuine game behaviour (damage, natural death, digs), 1+ = our own changes being
    // applied (remote edits). Without this flag a received edit gets queued and bounced straight
    // back. Counted, so reentrant application across nested scopes cannot re-enable capture
    // underneath an outer apply.
    static int _applyDepth;
    public static bool Applying => _applyDepth > 0;

    // Reset to 0 every frame.
    public static int RegenDepth;

    static double _lastRegisterAt;
    static bool _hooked;

    public static void Update()
    {
        if (!_hooked)
        {
            _hooked = true;
            Net.OnMessage += OnMessage;
            Net.OnDisconnected += _ => ClearAll();
        }
        RegenDepth = 0;

        if (!Net.IsConnected)
        {
            // Queued edits are dropped while offline rather than sent on a later connection.
            if (Out.Count > 0 || Pending.Count > 0) ClearAll();
            return;
        }

        double now = NetManager.Now;
        // Separate try blocks so one failing step does not skip the others.
        try { Flush(); } catch (Exception e) { Plugin.Log.LogError($"[terrain] flush: {e}"); }
        try { TickPending(now); } catch (Exception e) { Plugin.Log.LogError($"[terrain] pending: {e}"); }
        try { TickResync(now); } catch (Exception e) { Plugin.Log.LogError($"[terrain] resync: {e}"); }
    }

    static void ClearAll()
    {
        Out.Clear();
        Pending.Clear();
    }

    static void Flush()
    {
        if (Out.Count == 0) return;
        if (Net.Peers.Count == 0) { Out.Clear(); return; }

        int stage = GameRefs.StageIndex;
        var edits = new List<(int key, OutEdit e)>(Out.Count);
        foreach (var kv in Out) edits.Add((kv.Key, kv.Value));
        // Snapshot then clear, so edits queued while packets are built land in the next frame.
        Out.Clear();

        // Chunks of at most 150, so 400 edits go out as 150, 150 and 100.
        for (int off = 0; off < edits.Count; off += MaxEditsPerPacket)
        {
            int n = Math.Min(MaxEditsPerPacket, edits.Count - off);
            // The for variable is shared across iterations. This copy pins the chunk's own offset
            // for the callback.
            int start = off;
            byte[] pkt = Packet.Build(MsgType.TerrainEdit, w =>
            {
                w.Write((short)stage);
                w.Write((ushort)n);
                for (int i = 0; i < n; i++)
                {
                    var (k, e) = edits[start + i];
                    WriteEdit(w, (short)(k >> 16), (short)(k & 0xFFFF), e.Kind, e.Frac);
                }
            });
            if (Net.IsHost) Net.Broadcast(pkt, reliable: true, except: 0);
            else Net.SendToHost(pkt, reliable: true);
            _statSent += n;
        }
    }

    static void WriteEdit(BinaryWriter w, short x, short y, TerrainKind kind, byte frac)
    {
        w.Write(x);
        w.Write(y);
        w.Write((byte)kind);
        // Must stay in step with the reader in OnEdits: only Damage carries the extra byte.
        if (kind == TerrainKind.Damage) w.Write(frac);
    }

    // -------------------------------------------------------------------------
    // Incoming
    // -------------------------------------------------------------------------

    struct InEdit
    {
        public int Stage;
        public int X, Y;
        public TerrainKind Kind;
        public byte Frac;
        public double Expire;
        public int Seed;
    }

    static void OnMessage(ulong from, byte type, BinaryReader r)
    {
        try
        {
            switch ((MsgType)type)
            {
                case MsgType.TerrainEdit: OnEdits(from, r); break;
                case MsgType.TerrainResync: OnResyncRequest(from, r); break;
            }
        }
        catch (Exception e) { Plugin.Log.LogError($"[terrain] message {type} from {from}: {e}"); }
    }

    static void OnEdits(ulong from, BinaryReader r)
    {
        int stage = r.ReadInt16();
        int count = r.ReadUInt16();
        var edits = new List<InEdit>(count);
        for (int i = 0; i < count; i++)
        {
            var e = new InEdit
            {
                Stage = stage,
                X = r.ReadInt16(),
                Y = r.ReadInt16(),
                Kind = (TerrainKind)r.ReadByte(),
            };
            if (e.Kind == TerrainKind.Damage) e.Frac = r.ReadByte();
            edits.Add(e);
        }

        // The host relays before applying locally, so other clients get the edits even when the
        // host's own map is not ready.
        if (Net.IsHost)
        {
            // Relay what we could parse, re-encoded, rather than the raw payload.
            byte[] relay = Packet.Build(MsgType.TerrainEdit, w =>
            {
                w.Write((short)stage);
                w.Write((ushort)edits.Count);
                foreach (var e in edits) WriteEdit(w, (short)e.X, (short)e.Y, e.Kind, e.Frac);
            });
            Net.Broadcast(relay, reliable: true, except: from);
        }

        double now = NetManager.Now;
        int curStage = GameRefs.StageIndex;
        foreach (var e in edits)
        {
            var ev = e;
            ev.Expire = now + PendingTtl;
            ev.Seed = Session.RunSeed;

            // Edits for earlier stages can never apply. Later stages and not-yet-ready maps wait
            // in Pending until ready or expired.
            if (stage < curStage)
            {
                _statDropped++;
                continue;
            }
            if (stage == curStage && MapReady())
            {
                if (!Apply(ev)) _statDropped++;
                continue;
            }
            Pending.Add(ev);
        }

        // Hard cap against a peer flooding stage numbers. Oldest go first.
        if (Pending.Count > 8192) Pending.RemoveRange(0, Pending.Count - 8192);
    }

    static void TickPending(double now)
    {
        if (Pending.Count == 0) return;
        bool ready = MapReady();
        int curStage = GameRefs.StageIndex;

        // Walk backwards so RemoveAt does not skip the next element.
        for (int i = Pending.Count - 1; i >= 0; i--)
        {
            var e = Pending[i];
            // Entries stamped under another run seed are discarded along with stale and expired
            // ones, so a new run never receives a previous run's edits.
            if (e.Stage < curStage || now > e.Expire || e.Seed != Session.RunSeed)
            {
                Pending.RemoveAt(i);
                _statDropped++;
                continue;
            }
            if (e.Stage == curStage && ready)
            {
                Pending.RemoveAt(i);
                if (!Apply(e)) _statDropped++;
            }
        }
    }

    /// <summary>Apply one edit to our copy of the map. Cells we haven't registered are
    /// ignored.</summary>
    static bool Apply(InEdit e)
    {
        int key = Key(e.X, e.Y);
        if (!Index.TryGetValue(key, out var b) || b == null) return false;
        // The block is already destroyed, so the edit has nothing left to do. It counts as applied
        // rather than dropped.
        if (Dead.Contains(key)) return true; // already gone; still report as handled

        // Counted, not a bool, so nested applies restore capture only when the outermost one
        // finishes.
        _applyDepth++;
        try
        {
            switch (e.Kind)
            {
                case TerrainKind.Destroy:
                    // Marking the cell dead before Die means a QueueDestroy raised during the call
                    // finds the key already present and queues nothing. Removing our own pending
                    // edit stops it going back out.
                    Dead.Add(key);
                    Out.Remove(key);
                    b.Die(true, true, true);
                    break;
                case TerrainKind.RegenLayer:
                    var rg = b.TryCast<RegeneratingRockBlock>();
                    if (rg != null) rg.RegenLayerDie(false);
                    break;
                case TerrainKind.Damage:
                    // The fraction only ever lowers life and never heals. maxLife=200 with
                    // Frac=128 gives a cap of about 100.4. The floor of 1 means a damage edit
                    // alone never kills the block.
                    double cap = Math.Max(1.0, b.maxLife * (e.Frac / 255.0));
                    if (b.life > cap)
                    {
                        b.life = cap;
                        try { b.UpdateCracks(); } catch { } // cosmetic
                    }
                    break;
            }
            _statApplied++;
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[terrain] apply {e.Kind} ({e.X},{e.Y}): {ex.Message}");
            // Reported as handled so a failing edit is not counted as dropped. It is never
            // retried.
            return true; // unrepeatable
        }
        finally { _applyDepth--; }
    }

    // -------------------------------------------------------------------------
    // Late-join resync
    // -------------------------------------------------------------------------

    static bool _resyncSent;
    const double ResyncDelay = 1.5;

    static void TickResync(double now)
    {
        if (!Net.IsClient || _resyncSent) return;
        if (!MapReady() || now - _lastRegisterAt < ResyncDelay) return;
        // Sent once per map. ResetForNewMap re-arms it. It waits 1.5 s after the last
        // registration, longer than the settle time.
        _resyncSent = true;

        int stage = GameRefs.StageIndex;
        Net.SendToHost(Packet.Build(MsgType.TerrainResync, w => w.Write((short)stage)), reliable: true);
        Plugin.Log.LogInfo($"[terrain] resync requested for stage {stage} ({Index.Count} blocks tracked)");
    }

    static void OnResyncRequest(ulong from, BinaryReader r)
    {
        int stage = r.ReadInt16();
        // Only destroys are resent: damage and regen state are not replayed. Dead also holds cells
        // destroyed by applied remote edits.
        if (!Net.IsHost || stage != GameRefs.StageIndex || Dead.Count == 0) return;

        var cells = new List<int>(Dead);
        for (int off = 0; off < cells.Count; off += MaxEditsPerPacket)
        {
            int n = Math.Min(MaxEditsPerPacket, cells.Count - off);
            int start = off;
            byte[] pkt = Packet.Build(MsgType.TerrainEdit, w =>
            {
                w.Write((short)stage);
                w.Write((ushort)n);
                for (int i = 0; i < n; i++)
                {
                    int k = cells[start + i];
                    WriteEdit(w, (short)(k >> 16), (short)(k & 0xFFFF), TerrainKind.Destroy, 0);
                }
            });
            Net.Send(from, pkt, reliable: true);
        }
        Plugin.Log.LogInfo($"[terrain] resync: sent {cells.Count} destroyed cells to {from}");
    }

    // -------------------------------------------------------------------------
    // State
    // -------------------------------------------------------------------------
    static readonly List<InEdit> Pending = new();

    static int _statSent, _statApplied, _statDropped;

    public static string StatusLine
        => $"terrain: tracked={Index.Count} dead={Dead.Count} sent={_statSent} applied={_statApplied} dropped={_statDropped} pending={Pending.Count}";
}
