/*
 * Host-authoritative enemy sharing for a multiplayer session. On the host, enemies spawned inside
 * swarm or SpawnAt brackets are tracked as records with a 16-bit id. Each tick they are steered
 * toward the nearest participant: the host player, or an invisible dummy placed at a visible
 * peer's proxy. Spawn, snapshot, HP, flag, death, attack, skill, heal, boss and lootbug entries
 * are batched into packets. On a client, those packets create puppet enemies whose nav agents are
 * off; puppets are interpolated from buffered snapshots and only attack when an attack is
 * replayed. Local hits and knockbacks on puppets are collected and sent to the host at a fixed
 * rate. Both sides key everything on the stage index and reset when it changes. Integer depth
 * counters tell the game hooks whether an event is a replay this code started or a native one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using DRGSMultiplayer.Net;
using HarmonyLib;
using UnityEngine;

namespace DRGSMultiplayer.Game;

internal static partial class EnemySync
{
    /// <summary>
    /// Host snapshot rate; HostTick schedules HostSnapshot every 1/12 s, about 83 ms apart.
    /// </summary>
    public const float SnapRate = 12f;
    /// <summary>
    /// Rate of the host's flag and HP sweep, giving 125 ms between sweeps.
    /// </summary>
    public const float HpRate = 8f;
    /// <summary>
    /// Client flush rate for queued hit and knockback requests, one flush per 50 ms.
    /// </summary>
    public const float ClientFlushRate = 20f;
    /// <summary>
    /// Puppets are shown this many seconds behind the estimated host time, so two buffered
    /// snapshots usually bracket the render time.
    /// </summary>
    public const double InterpDelay = 0.15;
    /// <summary>
    /// Limit in seconds on how far InterpolateAll carries a puppet forward past its newest sample.
    /// </summary>
    public const double MaxExtrapolate = 0.2;
    /// <summary>
    /// Byte budget per batched packet; Batch divides (MaxPacket - HeaderSize) by the entry size, so
    /// 10-byte snapshot entries give 109 per packet.
    /// </summary>
    public const int MaxPacket = 1100;
    /// <summary>
    /// Header layout shared with Batch: type byte, short stage, float host time, count byte,
    /// totalling 1+2+4+1 = 8. Flush patches the count at index 7.
    /// </summary>
    public const int HeaderSize = 8;
    /// <summary>
    /// Snapshot positions are stored as shorts at 16 steps per unit, which covers roughly ±2047
    /// units at 1/16-unit resolution.
    /// </summary>
    private const float PosQ = 16f;
    /// <summary>
    /// Longest time an unchanged enemy goes without a snapshot entry once its first few repeats
    /// have been sent.
    /// </summary>
    private const double KeepAlive = 1.0;
    /// <summary>
    /// Snapshot entries for a record begin only this long after its SpawnedAt. This gives the
    /// reliable spawn entry time to land first, because the client treats snapshots for unknown ids
    /// as a reason to request a resync.
    /// </summary>
    private const double SnapDelayAfterSpawn = 0.25;
    /// <summary>
    /// A different participant must be closer than 0.85 times the current target's distance before
    /// an enemy switches. Nearest compares squared distances, so the factor there is 0.7225.
    /// </summary>
    private const double RetargetHysteresis = 0.85;

    /// <summary>
    /// Set by EnsureHooked so that handlers and batches are created only once.
    /// </summary>
    private static bool _hooked;

    private static NetManager Net => NetManager.Instance;

    /// <summary>
    /// Host-side work needs hosting, at least one peer and a run seed. When this turns false,
    /// HostTick performs one HostReset.
    /// </summary>
    public static bool HostActive =>
        Net.IsHost && Net.Peers.Count > 0 && Session.RunSeed != 0;

    /// <summary>
    /// Client-side handling needs a connected state and a run seed; OnMessage drops host messages
    /// otherwise.
    /// </summary>
    public static bool ClientActive =>
        Net.State == NetState.Connected && Session.RunSeed != 0;

    /// <summary>
    /// Paused and OptionsMenu count as synced states, so opening a menu does not trip
    /// HostCheckStage or ClientCheckStage into a reset.
    /// </summary>
    private static bool InSyncState
    {
        get
        {
            GameController.EGameState s = GameRefs.State;
            return s == GameController.EGameState.Playing
                || s == GameController.EGameState.Paused
                || s == GameController.EGameState.OptionsMenu;
        }
    }

    /// <summary>
    /// Builds a message with no entries: the same stage, host-time and count fields that Batch
    /// writes, with a count of zero. Used for EnemyClear and EnemyResyncReq.
    /// </summary>
    private static byte[] HeaderOnly(MsgType t, int stage)
    {
        return Packet.Build(t, w =>
                                             {
                                                 w.Write((short)stage);
                                                 w.Write((float)NetManager.Now);
                                                 w.Write((byte)0);
                                             });
    }

    /// <summary>
    /// Idempotent setup. Each batch gets its per-entry byte size, which must match what its writer
    /// emits. For example, a spawn entry is id 2 + type 2 + scale mode 1 + position 12 + yaw 1 +
    /// scale 2 + hp 4 = 24 bytes.
    /// </summary>
    public static void EnsureHooked()
    {
        if (_hooked) return;
        _hooked = true;
        _bSpawn = new(MsgType.EnemySpawn, 24);
        // Resync output uses its own batches with a per-peer sink. Sharing the broadcast batches
        // would force them to flush whenever the sink changed.
        _bResyncSpawn = new(MsgType.EnemySpawn, 24);
        _bSnap = new(MsgType.EnemySnap, 10);
        _bGone = new(MsgType.EnemyGone, 5);
        _bHp = new(MsgType.EnemyHp, 6);
        _bHit = new(MsgType.EnemyHitReq, 13);
        _bKnock = new(MsgType.EnemyKnockReq, 26);
        _bAttack = new(MsgType.EnemyAttack, 24);
        _bFlags = new(MsgType.EnemyFlags, 3);
        _bResyncFlags = new(MsgType.EnemyFlags, 3);
        _bLoot = new(MsgType.EnemyLootbug, 5);
        _bResyncLoot = new(MsgType.EnemyLootbug, 5);
        _bHeal = new(MsgType.EnemyHealXfer, 20);
        _bSkill = new(MsgType.EnemySkill, 24);
        // Every enemy message type arrives through OnMessage, whichever role this side has.
        Net.OnMessage += OnMessage;
        // A disconnect resets both roles, each in its own try block so a failure in one still lets
        // the other run. ClientReset(true) turns puppets back into local enemies.
        Net.OnDisconnected += _ =>
                              {
                                  try { HostReset(false); }
                                  catch (Exception e) { Plugin.Log.LogError("[enemy] host reset on disconnect: " + e.Message); }
                                  try { ClientReset(true); }
                                  catch (Exception e) { Plugin.Log.LogError("[enemy] client reset on disconnect: " + e.Message); }
                              };
        // A departed peer's anchor stops being usable, and enemies aimed at it are pointed back at
        // the host player.
        Net.OnPeerLeft += id =>
                          {
                              if (Anchors.TryGetValue(id, out Anchor a)) a.Usable = false;
                              try { RetargetAwayFromUnusable(); } catch { }
                          };
        Plugin.Log.LogInfo("[enemy] EnemySync hooked");
    }

    /// <summary>
    /// Quantizes to 1/16 unit, clamped to short range. For example, 12.34 becomes round(197.44) =
    /// 197, and DQ gives back 12.3125.
    /// </summary>
    private static short Q(float v) => (short)Mathf.Clamp(Mathf.RoundToInt(v * PosQ), short.MinValue, short.MaxValue);
    private static float DQ(short q) => q / PosQ;
    /// <summary>
    /// Yaw is stored in 256 steps per turn, and the mask wraps out-of-range angles. For example,
    /// 90° becomes 64, while -90° becomes -64 &amp; 0xff = 192, which DQYaw reads as 270°.
    /// </summary>
    private static byte QYaw(float deg) => (byte)((Mathf.RoundToInt(deg / 360f * 256f)) & 0xff);
    private static float DQYaw(byte b) => b * (360f / 256f);

    /// <summary>
    /// Writes a counter summary for the given side at most once every 15 seconds.
    /// </summary>
    private static void StatLog(string side, int live)
    {
        double now = NetManager.Now;
        if (now < _nextStatLog) return;
        _nextStatLog = now + 15.0;
        if (side == "host")
            Plugin.Log.LogInfo($"[enemy] host: {live} shared, sent spawn={_stSpawnSent} snapPkts={_stSnapPkts} gone={_stGoneSent} attacks={_stAttackSent} skills={_stSkillSent} lootbugs={HostLoot.Count} huuli={_stHuuliSpawned}, applied hits={_stHitsApplied}");
        else
            Plugin.Log.LogInfo($"[enemy] client: {live} puppets, spawned={_stPupSpawned} died={_stPupDied} spawnFail={_stSpawnFail} unknownSnap={_stUnknown}, hitReqs={_stHitsSent}, attacks replayed={_stAttackReplayed} blocked={_stAttackBlocked} skills={_stSkillReplayed} lootbugs={LootSeen.Count}, local SpawnAt blocked={_stSpawnAtBlocked}");
    }

    /// <summary>
    /// Checks for a reset first, then starts tracking, so enemies adopted for a new stage never mix
    /// with records of the old one. A reset happens when a tracked stage is left or the game leaves
    /// the synced states.
    /// </summary>
    private static void HostCheckStage()
    {
        bool sync = InSyncState;
        int stage = GameRefs.StageIndex;
        if (_hostStage != int.MinValue && (!sync || stage != _hostStage))
            HostReset(true);
        if (sync && _hostStage == int.MinValue)
        {
            _hostStage = stage;
            Plugin.Log.LogInfo($"[enemy] host: tracking shared enemies for stage {stage}");
            // Enemies already alive when tracking begins are shared too; otherwise clients would
            // never get spawn entries for them.
            AdoptLiveEnemies();
        }
    }

    /// <summary>
    /// Walks the spawner's enemy list and tracks each live, untracked enemy with the default scale
    /// mode. It returns early when the controller, spawner or list is missing.
    /// </summary>
    private static void AdoptLiveEnemies()
    {
        int n = 0;
        try
        {
            Il2CppSystem.Collections.Generic.List<Enemy> list = GameRefs.GC != null && GameRefs.GC.enemySpawner != null ? GameRefs.GC.enemySpawner.enemies : null;
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                Enemy e = list[i];
                if (e == null || HostByPtr.ContainsKey(e.Pointer)) continue;
                // Reading state may throw for an enemy whose native object is gone, so such
                // entries are skipped like dead ones.
                try { if (e.state == Enemy.EEnemyState.Dead) continue; }
                catch { continue; }
                if (Track(e, EnemySpawner.EEnemyScaleMode.Default)) n++;
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("[enemy] host: adopting live enemies: " + e.Message); }
        if (n > 0) Plugin.Log.LogInfo($"[enemy] host: adopted {n} enemies that were alive when tracking started");
    }

    /// <summary>
    /// Tears down host tracking; it does nothing if nothing is tracked. Each enemy is first pointed
    /// back at the host player, so none keeps chasing a dummy after its record is forgotten.
    /// </summary>
    private static void HostReset(bool sendClear)
    {
        if (_hostStage == int.MinValue && HostList.Count == 0) return;
        foreach (HostRec r in HostList)
            PointAtHost(r);
        // Pending reliable batches are sent before the optional EnemyClear, so clients still
        // receive queued spawns, attacks and gone entries for this stage.
        _bSpawn?.Flush();
        _bFlags?.Flush();
        _bLoot?.Flush();
        _bHeal?.Flush();
        _bSkill?.Flush();
        _bAttack?.Flush();
        _bGone?.Flush();
        // Queued snapshot and HP entries are stale, so they are discarded rather than sent.
        _bSnap?.Drop();
        _bHp?.Drop();
        _hostBossIds = null;
        // EnemyClear goes out only when a stage was actually tracked and host sync is still
        // active; send errors are ignored.
        if (sendClear && _hostStage != int.MinValue && HostActive)
            try { Net.Broadcast(HeaderOnly(MsgType.EnemyClear, _hostStage), true); } catch { }
        if (_hostStage != int.MinValue)
            Plugin.Log.LogInfo($"[enemy] host: stage {_hostStage} done, forgetting {HostList.Count} shared enemies");
        HostByPtr.Clear();
        HostById.Clear();
        HostByAnim.Clear();
        HostList.Clear();
        // Anchors and their dummies are kept for reuse, but no enemy may target them until
        // BuildParticipants sees the peer again.
        foreach (Anchor a in Anchors.Values) a.Usable = false;
        _hostStage = int.MinValue;
        _retargetCursor = 0;
        // Passing null makes RestoreSpawnerPlayer find the spawner through the game controller if
        // a swap is still open.
        RestoreSpawnerPlayer(null);
        _swarmDepth = 0;
        _spawnAtDepth = 0;
    }

    /// <summary>
    /// Per-frame host driver. It checks the stage, rebuilds participants, retargets a slice of
    /// enemies, sends snapshots and the flag/HP sweep on their timers, then flushes the reliable
    /// batches. The flush order (spawn, flags, loot, heal, skill, attack, gone) puts spawn entries
    /// ahead of entries that refer to the same ids.
    /// </summary>
    public static void HostTick(EnemySpawner spawner)
    {
        if (!HostActive)
        {
            // Only the first inactive tick after active ones resets; later inactive ticks just
            // return.
            if (_hostWasActive) { HostReset(false); _hostWasActive = false; }
            return;
        }
        _hostWasActive = true;
        // A swarm begin left without its end in an earlier frame would leave the spawner aimed at
        // a dummy, so it is restored here. The SpawnAt depth is likewise cleared every tick.
        if (_swarmDepth != 0 || _spawnerPlayerSwapped)
        {
            Plugin.Log.LogWarning("[enemy] host: swarm-spawn bracket left open; restoring EnemySpawner.player");
            _swarmDepth = 0;
            RestoreSpawnerPlayer(spawner);
        }
        _spawnAtDepth = 0;
        HostCheckStage();
        // Outside a synced state nothing is tracked, so the rest of the tick is skipped.
        if (_hostStage == int.MinValue) return;

        double now = NetManager.Now;
        BuildParticipants();
        RetargetSlice();
        if (now >= _nextSnap) { _nextSnap = now + 1.0 / SnapRate; HostSnapshot(now); }
        if (now >= _nextHp)
        {
            _nextHp = now + 1.0 / HpRate;
            foreach (HostRec r in HostList)
            {
                // ReadFlags returns the previous flags if reading throws, so an error never counts
                // as a change.
                byte f = ReadFlags(r.E, r.Flags);
                if (f != r.Flags)
                {
                    r.Flags = f;
                    BinaryWriter w = _bFlags.Add(_hostStage, SinkBroadcastReliable);
                    w.Write(r.Id);
                    w.Write(f);
                }
                if (r.HpDirty)
                {
                    r.HpDirty = false;
                    long hp;
                    // HpDirty is already cleared, so an HP read that throws drops that update; the
                    // continue only skips the rest of this record.
                    try { hp = r.E.currentHp; } catch { continue; }
                    BinaryWriter w = _bHp.Add(_hostStage, SinkBroadcastUnreliable);
                    w.Write(r.Id);
                    w.Write((float)hp);
                }
            }
            // HP entries are unreliable and flushed right after the sweep, so they never wait for
            // the next tick.
            _bHp.Flush();
        }
        _bSpawn.Flush();
        _bFlags.Flush();
        // HostSendLoot flushes the spawn batch first, so a lootbug's spawn entry goes out before
        // its loot entry.
        HostSendLoot();
        _bHeal.Flush();
        _bSkill.Flush();
        _bAttack.Flush();
        _bGone.Flush();
        StatLog("host", HostList.Count);
    }

    /// <summary>
    /// Rebuilds Parts each tick. Index 0 is always the host player, skipped while downed locally or
    /// while the session is waiting. After it come the anchors of peers whose proxies are visible.
    /// </summary>
    private static void BuildParticipants()
    {
        Parts.Clear();
        Player hostPlayer = GameRefs.Player;
        if (hostPlayer == null) return;
        try
        {
            // If reading the host's transform throws, Parts stays empty, and RetargetSlice and
            // Retarget do nothing that tick.
            Parts.Add(new() { Ent = hostPlayer, Ptr = hostPlayer.Pointer,
                              Pos = hostPlayer.transform.position,
                              Skip = Revive.LocalDowned || SessionFlow.Waiting });
        }
        catch { return; }
        ProxyManager.CollectVisible(ProxyTmp);
        bool retarget = false;
        foreach (Anchor a in Anchors.Values)
        {
            bool visible = false;
            foreach (var t in ProxyTmp)
                if (t.Peer == a.Peer && t.Visible) { visible = true; break; }
            // An anchor whose peer has no visible proxy loses usability; a retarget pass then
            // moves enemies off it.
            if (!visible && a.Usable) { a.Usable = false; retarget = true; }
        }
        foreach (var t in ProxyTmp)
        {
            if (!t.Visible) continue;
            Anchor a = GetAnchor(t.Peer);
            if (a == null) continue;
            a.Pos = t.Pos;
            // The dummy must sit at the proxy's position because enemies chase and aim at it. If
            // moving it throws, the anchor is left unusable and out of Parts.
            try { a.Go.transform.position = t.Pos; }
            catch { a.Usable = false; continue; }
            a.Usable = true;
            Parts.Add(new() { Ent = a.Dummy, Ptr = a.Ptr, Pos = t.Pos, A = a });
        }
        if (retarget) RetargetAwayFromUnusable();
        // If the host is the only participant and skipped, the skip is lifted so enemies still
        // have a target. Participant is a struct, so the modified copy is written back.
        if (Parts.Count == 1 && Parts[0].Skip) { Participant p = Parts[0]; p.Skip = false; Parts[0] = p; }
    }

    /// <summary>
    /// Creates an inactive, hidden GameObject that persists across scene loads and carries a
    /// DummyPlayer flagged as a player with 1,000,000 HP. Its pointer is recorded so IsDummy can
    /// recognise it.
    /// </summary>
    private static Player CreateDummy(string name, out GameObject go)
    {
        go = new(name);
        go.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        DummyPlayer dp = go.AddComponent<DummyPlayer>();
        dp.IsPlayer = true;
        dp.currentHp = 1000000;
        DummyPtrs.Add(dp.Pointer);
        return dp;
    }

    /// <summary>
    /// The count check avoids a hash lookup in the common case where no dummy was ever made.
    /// </summary>
    public static bool IsDummy(IntPtr ptr) => DummyPtrs.Count > 0 && DummyPtrs.Contains(ptr);

    /// <summary>
    /// Returns the anchor for a peer, creating one if needed. An entry whose GameObject or dummy
    /// was destroyed, failing Unity's null check, is replaced. Returns null if creation throws.
    /// </summary>
    private static Anchor GetAnchor(ulong peer)
    {
        if (Anchors.TryGetValue(peer, out Anchor a))
        {
            if (a.Go != null && a.Dummy != null) return a;
            Anchors.Remove(peer);
        }
        try
        {
            Player d = CreateDummy("DRGSMP_Target_" + peer, out GameObject go);
            a = new() { Peer = peer, Go = go, Dummy = d, Ptr = d.Pointer };
            Anchors[peer] = a;
            Plugin.Log.LogInfo($"[enemy] host: created target anchor for peer {peer}");
            return a;
        }
        catch (Exception e) { Plugin.Log.LogError("[enemy] target anchor failed: " + e.Message); return null; }
    }

    /// <summary>
    /// Picks the closest non-skipped participant by horizontal distance, or -1 if all are skipped.
    /// It returns the current one instead unless the best is clearly closer. For example, with the
    /// current target 10 away (100 squared), a rival 9 away (81) is not below 72.25, so the target
    /// stays; a rival 8 away (64) wins.
    /// </summary>
    private static int Nearest(Vector3 pos, IntPtr current)
    {
        int best = -1, curIdx = -1;
        float bestD = float.MaxValue, curD = float.MaxValue;
        for (int i = 0; i < Parts.Count; i++)
        {
            if (Parts[i].Skip) continue;
            Vector3 dv = Parts[i].Pos - pos;
            float d = dv.x * dv.x + dv.z * dv.z;
            if (d < bestD) { bestD = d; best = i; }
            if (Parts[i].Ptr == current) { curIdx = i; curD = d; }
        }
        if (curIdx >= 0 && best != curIdx && bestD > curD * (RetargetHysteresis * RetargetHysteresis))
            return curIdx;
        return best;
    }

    /// <summary>
    /// Retargets a record only if it has Retarget or PlayerOnly set. When no target was set yet,
    /// the host (Parts[0]) counts as current for the hysteresis. A boss in the middle of a skill
    /// keeps its target until the skill ends.
    /// </summary>
    private static void Retarget(HostRec rec)
    {
        if ((!rec.Retarget && !rec.PlayerOnly) || Parts.Count == 0) return;
        Vector3 pos = rec.Tr.position;
        IntPtr cur = rec.TargetPtr == IntPtr.Zero ? Parts[0].Ptr : rec.TargetPtr;
        int bi = Nearest(pos, cur);
        if (bi < 0) return;
        Participant p = Parts[bi];
        if (p.Ptr == rec.TargetPtr) return;
        if (rec.Boss && BossBusy(rec)) return;
        // Only records with Retarget set have their behaviour target changed; PlayerOnly records
        // change only e.player and, for bosses, their skill targets.
        if (rec.Retarget)
        {
            BaseEnemyBehaviour b = rec.E.behaviour;
            if (b == null) return;
            b.target = p.Ent;
        }
        if (rec.Boss) SetSkillTargets(rec, p.Ent);
        rec.E.player = p.Ent;
        // SwapPlayer is non-null only while the enemy targets a peer's dummy. HostBeforeDamage,
        // HostMarkHp and TargetPeer all rely on that.
        rec.SwapPlayer = p.A != null ? p.Ent : null;
        rec.TargetPtr = p.Ptr;
    }

    /// <summary>
    /// Sends a record back to the host player. The behaviour target is replaced only if it still
    /// points at the recorded target. SwapPlayer and TargetPtr are updated even when an engine call
    /// throws, so bookkeeping always ends pointing at the host.
    /// </summary>
    private static void PointAtHost(HostRec rec)
    {
        Player hostPlayer = GameRefs.Player;
        if (hostPlayer == null || rec.TargetPtr == IntPtr.Zero) return;
        try
        {
            if (rec.Retarget)
            {
                BaseEnemyBehaviour b = rec.E.behaviour;
                if (b != null && b.target != null && b.target.Pointer == rec.TargetPtr)
                    b.target = hostPlayer;
            }
            if (rec.SwapPlayer != null) rec.E.player = hostPlayer;
            if (rec.Boss) SetSkillTargets(rec, hostPlayer);
        }
        catch { }
        rec.SwapPlayer = null;
        rec.TargetPtr = hostPlayer.Pointer;
    }

    /// <summary>
    /// Only skills that already have a target are redirected; skills without one are left alone.
    /// </summary>
    private static void SetSkillTargets(HostRec rec, Player to)
    {
        List<AISkill> skills = rec.Skills;
        if (skills == null) return;
        foreach (AISkill s in skills)
        {
            try { if (s != null && s.target != null) s.target = to; }
            catch { }
        }
    }

    /// <summary>
    /// Checks the Dreadnought behaviour's active skill, else the Arbalest's. A read error counts as
    /// not busy, so it cannot block retargeting forever.
    /// </summary>
    private static bool BossBusy(HostRec rec)
    {
        try
        {
            AISkill s = rec.Dread != null ? rec.Dread.activeSkill : rec.Arb != null ? rec.Arb.activeSkill : null;
            return s != null && s.IsExecuting;
        }
        catch { return false; }
    }

    /// <summary>
    /// Flattens every phase's AllSkills groups into one list, in phase, group and slot order.
    /// HostOnSkill and HostOnFire send indexes into this list, and the client rebuilds it for its
    /// puppet through PuppetSkills, so both sides need the same phase layout. Behaviours that are
    /// neither Dreadnought nor Arbalest give an empty list.
    /// </summary>
    private static List<AISkill> BuildSkills(Enemy e)
    {
        List<AISkill> list = [];
        try
        {
            BaseEnemyBehaviour b = e.behaviour;
            if (b == null) return list;
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<AIPhase> phases = null;
            var d = b.TryCast<Assets.Scripts.EnemyBehaviours.EnemyBehaviourDreadnought>();
            if (d != null) phases = d.phases;
            else
            {
                var a = b.TryCast<EnemyBehaviourArbalest>();
                if (a != null) phases = a.phases;
            }
            if (phases == null) return list;
            for (int i = 0; i < phases.Length; i++)
            {
                var groups = phases[i] != null ? phases[i].AllSkills : null;
                if (groups == null) continue;
                for (int g = 0; g < groups.Count; g++)
                {
                    var arr = groups[g];
                    if (arr == null) continue;
                    for (int s = 0; s < arr.Length; s++)
                        if (arr[s] != null) list.Add(arr[s]);
                }
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[enemy] boss skill list: " + ex.Message); }
        return list;
    }

    /// <summary>
    /// Linear search by native pointer; returns -1 for a null list or no match.
    /// </summary>
    private static int IndexOfPtr(List<AISkill> skills, IntPtr ptr)
    {
        if (skills == null) return -1;
        for (int i = 0; i < skills.Count; i++)
            if (skills[i] != null && skills[i].Pointer == ptr) return i;
        return -1;
    }

    /// <summary>
    /// Returns the peer whose anchor this enemy is chasing, or this host's own id when it targets
    /// the host player. Clients compare the result with their own id to choose the aim.
    /// </summary>
    private static ulong TargetPeer(HostRec rec)
    {
        if (rec.SwapPlayer != null)
            foreach (Anchor a in Anchors.Values)
                if (a.Ptr == rec.TargetPtr) return a.Peer;
        return Net.LocalId;
    }

    /// <summary>
    /// Round-robin retargeting of a share of the records per tick: min(total, max(24, total/6)).
    /// For example, 300 enemies give 50 per tick and a full pass in six ticks, while 30 give 24.
    /// </summary>
    private static void RetargetSlice()
    {
        int total = HostList.Count;
        if (total == 0 || Parts.Count == 0) return;
        int slice = Math.Min(total, Math.Max(24, total / 6));
        for (int k = 0; k < slice; k++)
        {
            // The cursor wraps here because HostList may have shrunk since the last tick.
            if (_retargetCursor >= HostList.Count) _retargetCursor = 0;
            HostRec r = HostList[_retargetCursor++];
            try { Retarget(r); }
            catch (Exception e) { r.Retarget = false; Plugin.Log.LogWarning($"[enemy] retarget failed for id {r.Id} (disabled for it): " + e.Message); }
        }
    }

    /// <summary>
    /// Points back at the host every record whose target is neither the host nor a usable anchor. A
    /// target pointer not found in Anchors counts as unusable.
    /// </summary>
    private static void RetargetAwayFromUnusable()
    {
        Player hostPlayer = GameRefs.Player;
        if (hostPlayer == null) return;
        foreach (HostRec r in HostList)
        {
            if (r.TargetPtr == IntPtr.Zero) continue;
            bool usable = r.TargetPtr == hostPlayer.Pointer;
            if (!usable)
                foreach (Anchor a in Anchors.Values)
                    if (a.Ptr == r.TargetPtr) { usable = a.Usable; break; }
            if (!usable) PointAtHost(r);
        }
    }

    /// <summary>
    /// Sends a delta-filtered snapshot entry for each record. A change resets the Unchanged
    /// counter; an unchanged record is still sent for its first two repeats, then only once per
    /// KeepAlive. For example, with Unchanged at 3 and the last send 0.4 s ago, it is skipped.
    /// </summary>
    private static void HostSnapshot(double now)
    {
        foreach (HostRec r in HostList)
        {
            if (now - r.SpawnedAt < SnapDelayAfterSpawn) continue;
            Vector3 p;
            float yaw;
            try { p = r.Tr.position; yaw = r.Tr.eulerAngles.y; }
            catch { continue; }
            short qx = Q(p.x), qy = Q(p.y), qz = Q(p.z);
            // qf carries the low two bits of AttackSeq. The client starts one attack animation
            // when the value differs from the last one, so four attacks between two sent entries
            // look like none.
            byte ry = QYaw(yaw), qf = (byte)(r.AttackSeq & 0x03);
            bool changed = qx != r.QX || qy != r.QY || qz != r.QZ || ry != r.QYaw || qf != r.QFlags;
            if (changed) r.Unchanged = 0; else r.Unchanged++;
            if (!changed && r.Unchanged > 2 && now - r.LastSent < KeepAlive) continue;
            // Stored values are the last ones sent, not the last ones read, so drift under one
            // quantum still counts as unchanged.
            r.QX = qx; r.QY = qy; r.QZ = qz; r.QYaw = ry; r.QFlags = qf; r.LastSent = now;
            BinaryWriter w = _bSnap.Add(_hostStage, SinkSnap);
            w.Write(r.Id); w.Write(qx); w.Write(qy); w.Write(qz); w.Write(ry); w.Write(qf);
        }
        _bSnap.Flush();
    }

    /// <summary>
    /// Opens a swarm bracket; nested begins only add to the depth. The outermost begin rotates
    /// through Parts, and if the chosen participant is a usable anchor it swaps the spawner's
    /// player to that dummy so the swarm spawns around that peer. For example, with three
    /// participants, _rrParticipant goes 0, 1, 2, 0.
    /// </summary>
    public static void HostSwarmSpawnBegin(EnemySpawner spawner)
    {
        _swarmDepth++;
        if (_swarmDepth != 1) return;
        HostCheckStage();
        // With the host alone there is no one to rotate to, and the spawner is left unchanged.
        if (Parts.Count <= 1) { _rrParticipant = 0; return; }
        _rrParticipant = (_rrParticipant + 1) % Parts.Count;
        Participant p = Parts[_rrParticipant];
        if (p.A == null || !p.A.Usable) return;
        try
        {
            p.A.Go.transform.position = p.Pos;
            // The original player is saved before the swap so that RestoreSpawnerPlayer can put it
            // back.
            _savedSpawnerPlayer = spawner.player;
            spawner.player = p.A.Dummy;
            _spawnerPlayerSwapped = true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[enemy] spawn anchor swap failed: " + e.Message);
            RestoreSpawnerPlayer(spawner);
        }
    }

    /// <summary>
    /// Closes a bracket; the player is restored only when the outermost bracket closes.
    /// </summary>
    public static void HostSwarmSpawnEnd(EnemySpawner spawner)
    {
        if (_swarmDepth > 0) _swarmDepth--;
        if (_swarmDepth == 0) RestoreSpawnerPlayer(spawner);
    }

    /// <summary>
    /// Only undoes a swap that actually happened. If no saved player was kept, it falls back to the
    /// host player. Uses the controller's spawner when none is given.
    /// </summary>
    private static void RestoreSpawnerPlayer(EnemySpawner spawner)
    {
        if (!_spawnerPlayerSwapped) return;
        _spawnerPlayerSwapped = false;
        try
        {
            if (spawner == null) spawner = GameRefs.GC?.enemySpawner;
            if (spawner != null) spawner.player = _savedSpawnerPlayer ?? GameRefs.Player;
        }
        catch (Exception e) { Plugin.Log.LogError("[enemy] could not restore EnemySpawner.player: " + e.Message); }
        _savedSpawnerPlayer = null;
    }

    /// <summary>
    /// SpawnAt bracket counter; HostOnSpawn tracks enemies only while this or the swarm depth is
    /// positive.
    /// </summary>
    public static void HostSpawnAtBegin() => _spawnAtDepth++;
    public static void HostSpawnAtEnd() { if (_spawnAtDepth > 0) _spawnAtDepth--; }

    /// <summary>
    /// Packs objective (bit 1) and targetable (bit 2) into one byte; the fallback is returned if
    /// either read throws.
    /// </summary>
    private static byte ReadFlags(Enemy e, byte fallback)
    {
        try
        {
            return (byte)((e.isObjectiveTarget ? FlagObjective : 0) | (e.IsTargetable ? FlagTargetable : 0));
        }
        catch { return fallback; }
    }

    /// <summary>
    /// Only enemies created inside a swarm or SpawnAt bracket are shared; the stage check runs
    /// first so they are tracked under the current stage.
    /// </summary>
    public static void HostOnSpawn(Enemy e, EnemySpawner.EEnemyScaleMode scaleMode)
    {
        if (_swarmDepth <= 0 && _spawnAtDepth <= 0) return;
        HostCheckStage();
        if (_hostStage == int.MinValue) return;
        Track(e, scaleMode);
    }

    /// <summary>
    /// Sends the ids of the tracked bosses in a boss event and stores them so a resync can resend
    /// the message. Spawn and flag batches are flushed first so clients already have the boss
    /// puppets and their flags.
    /// </summary>
    public static void HostOnBossSpawned(StageBossSpawnArgs args)
    {
        HostCheckStage();
        if (_hostStage == int.MinValue || args == null) return;
        List<ushort> ids = [];
        var bosses = args.Bosses;
        if (bosses != null)
            for (int i = 0; i < bosses.Count; i++)
            {
                Enemy e = bosses[i];
                if (e != null && HostByPtr.TryGetValue(e.Pointer, out HostRec r)) ids.Add(r.Id);
            }
        if (ids.Count == 0)
        {
            Plugin.Log.LogWarning("[enemy] host: boss spawned but none of the bosses is shared");
            return;
        }
        _hostBossIds = ids.ToArray();
        _hostBossObjType = (int)args.ObjectiveType;
        _bSpawn.Flush();
        _bFlags.Flush();
        Net.Broadcast(BuildBoss(), true);
        Plugin.Log.LogInfo($"[enemy] host: boss spawned ({ids.Count}, objective {args.ObjectiveType}) -> clients");
    }

    /// <summary>
    /// Layout: short stage, float host time, byte id count, int objective type, then the ids.
    /// ClientOnBoss reads the objective type before the ids.
    /// </summary>
    private static byte[] BuildBoss() => Packet.Build(MsgType.EnemyBoss, w =>
                                                           {
                                                               w.Write((short)_hostStage);
                                                               w.Write((float)NetManager.Now);
                                                               w.Write((byte)_hostBossIds.Length);
                                                               w.Write(_hostBossObjType);
                                                               foreach (ushort id in _hostBossIds)
                                                                   w.Write(id);
                                                           });

    /// <summary>
    /// Cycles through 1 to 65535, skipping ids in use; 0 is never returned unless every id is
    /// taken. For example, with _nextId at 65535 it returns 65535 and the next call starts from 1.
    /// On the client, a lootbug id of 0 means no puppet.
    /// </summary>
    private static ushort AllocId()
    {
        for (int attempt = 0; attempt < 65535; attempt++)
        {
            ushort id = _nextId;
            _nextId = (ushort)(_nextId + 1);
            if (_nextId == 0) _nextId = 1;
            if (id != 0 && !HostById.ContainsKey(id)) return id;
        }
        return 0;
    }

    /// <summary>
    /// Writes one 24-byte spawn entry. The position is stored as full floats, unlike snapshots, and
    /// the scale as thousandths clamped to a ushort (1.25 becomes 1250). It throws if the enemy's
    /// transform or HP can no longer be read; the resync loop catches that per record.
    /// </summary>
    private static void WriteSpawn(HostRec rec, Batch b, Action<byte[]> sink)
    {
        Vector3 p = rec.Tr.position;
        float yaw = rec.Tr.eulerAngles.y;
        float scale = rec.Tr.localScale.x;
        long hp = rec.E.currentHp;
        BinaryWriter w = b.Add(_hostStage, sink);
        w.Write(rec.Id);
        w.Write((ushort)rec.Type);
        w.Write(rec.Scale);
        w.Write(p.x);
        w.Write(p.y);
        w.Write(p.z);
        w.Write(QYaw(yaw));
        w.Write((ushort)Mathf.Clamp(Mathf.RoundToInt(scale * 1000f), 0, 65535));
        w.Write((float)hp);
    }

    /// <summary>
    /// Forgets the record, then flushes objective, skill, heal and attack output, so entries for
    /// this id reach clients before the gone entry. Kind 1 marks a death and carries the damage
    /// type; the last byte is padding.
    /// </summary>
    public static void HostOnDeath(Enemy e, EDamageType type)
    {
        if (!HostByPtr.TryGetValue(e.Pointer, out HostRec rec)) return;
        RemoveRec(rec);
        ObjectiveSync.HostFlush();
        _bSkill.Flush();
        _bHeal.Flush();
        _bAttack.Flush();
        BinaryWriter w = _bGone.Add(_hostStage, SinkBroadcastReliable);
        w.Write(rec.Id);
        w.Write((byte)1);
        w.Write((byte)type);
        w.Write((byte)0);
        _stGoneSent++;
    }

    /// <summary>
    /// Same as a death but with kind 2, which clients turn into a despawn rather than Die.
    /// </summary>
    public static void HostOnRemoved(Enemy e)
    {
        if (!HostByPtr.TryGetValue(e.Pointer, out HostRec rec)) return;
        RemoveRec(rec);
        _bSkill.Flush();
        _bHeal.Flush();
        _bAttack.Flush();
        BinaryWriter w = _bGone.Add(_hostStage, SinkBroadcastReliable);
        w.Write(rec.Id);
        w.Write((byte)2);
        w.Write((byte)0);
        w.Write((byte)0);
        _stGoneSent++;
    }

    /// <summary>
    /// While damage is being applied, an enemy aimed at a dummy is pointed at the host player;
    /// HostMarkHp then puts SwapPlayer back.
    /// </summary>
    public static void HostBeforeDamage(Enemy e)
    {
        if (!HostByPtr.TryGetValue(e.Pointer, out HostRec rec)) return;
        if (rec.SwapPlayer != null)
        {
            Player hostPlayer = GameRefs.Player;
            if (hostPlayer != null) e.player = hostPlayer;
        }
    }

    /// <summary>
    /// Marks the record for the next HP sweep and restores the dummy target that HostBeforeDamage
    /// had replaced.
    /// </summary>
    public static void HostMarkHp(Enemy e)
    {
        if (!HostByPtr.TryGetValue(e.Pointer, out HostRec rec)) return;
        rec.HpDirty = true;
        if (rec.SwapPlayer != null) e.player = rec.SwapPlayer;
    }

    /// <summary>
    /// A dying shared enemy is pointed back at the host before it dies, so the dummy is no longer
    /// its player.
    /// </summary>
    public static void HostBeforeDeath(Enemy e)
    {
        if (HostByPtr.TryGetValue(e.Pointer, out HostRec rec)) PointAtHost(rec);
    }

    /// <summary>
    /// Counts attack animations per animator. Those played inside a HostOnFire bracket are not
    /// counted, since that attack already went out as an attack entry.
    /// </summary>
    public static void HostOnAttackAnim(IntPtr animPtr)
    {
        if (_hostFireDepth > 0) return;
        if (HostByAnim.TryGetValue(animPtr, out HostRec rec)) rec.AttackSeq++;
    }

    /// <summary>
    /// Turns a weapon activation on a tracked enemy into an attack entry and returns true;
    /// untracked enemies return false. The index is the handler's position in weaponHandlers, or
    /// 255 if it is not found.
    /// </summary>
    public static bool HostOnFire(Assets.Scripts.SkillSystem.AIWeaponHandler h, byte kind)
    {
        Enemy e = h.owner;
        if (e == null || !HostByPtr.TryGetValue(e.Pointer, out HostRec rec) || _hostStage == int.MinValue)
            return false;
        int idx = 255;
        try
        {
            var hs = e.behaviour != null ? e.behaviour.weaponHandlers : null;
            if (hs != null)
                for (int i = 0; i < hs.Count && i < 255; i++)
                    if (hs[i] != null && hs[i].Pointer == h.Pointer) { idx = i; break; }
        }
        catch { }
        // A projectile that is not a regular weapon handler is looked up among the boss skills'
        // fireball-fan projectile handlers and sent as SkillHandlerBase plus the skill index. For
        // example, skill 3 becomes 131. Indexes stay below 255.
        if (idx == 255 && kind == 1)
        {
            try
            {
                if (rec.Skills == null) rec.Skills = BuildSkills(e);
                for (int si = 0; si < rec.Skills.Count && SkillHandlerBase + si < 255; si++)
                {
                    AIFireballFanSkill f = rec.Skills[si] != null ? rec.Skills[si].TryCast<AIFireballFanSkill>() : null;
                    Assets.Scripts.SkillSystem.AIProjectileHandler pr = f != null ? f.projectileHandler : null;
                    if (pr != null && pr.Pointer == h.Pointer) { idx = SkillHandlerBase + si; break; }
                }
            }
            catch { }
        }
        Vector3 aim = Vector3.zero;
        // The aim is the enemy's current player position, which may be a dummy, and the peer says
        // whose player that is, so each client can aim at its own view of that player.
        ulong peer = TargetPeer(rec);
        try
        {
            Player p = e.player;
            if (p != null) aim = p.transform.position;
        }
        catch { }
        BinaryWriter w = _bAttack.Add(_hostStage, SinkBroadcastReliable);
        w.Write(rec.Id);
        w.Write(kind);
        w.Write((byte)idx);
        w.Write(aim.x);
        w.Write(aim.y);
        w.Write(aim.z);
        w.Write(peer);
        _stAttackSent++;
        // Opens the fire bracket that HostOnAttackAnim checks; HostFireEnd must follow each true
        // return, or animation counting stays off.
        _hostFireDepth++;
        return true;
    }

    public static void HostFireEnd()
    {
        if (_hostFireDepth > 0) _hostFireDepth--;
    }

    /// <summary>
    /// Sends a skill use by its index in the enemy's flattened skill list. Indexes above 254 cannot
    /// fit the byte and are dropped. This entry writes the peer before the aim, unlike the attack
    /// entry.
    /// </summary>
    public static void HostOnSkill(AISkill s, byte kind)
    {
        if (_hostStage == int.MinValue) return;
        Enemy e = s.owner;
        if (e == null || !HostByPtr.TryGetValue(e.Pointer, out HostRec rec)) return;
        if (rec.Skills == null) rec.Skills = BuildSkills(e);
        int idx = IndexOfPtr(rec.Skills, s.Pointer);
        if (idx < 0 || idx > 254) return;
        Vector3 aim = Vector3.zero;
        try
        {
            Player p = e.player;
            if (p != null) aim = p.transform.position;
        }
        catch { }
        BinaryWriter w = _bSkill.Add(_hostStage, SinkBroadcastReliable);
        w.Write(rec.Id);
        w.Write(kind);
        w.Write((byte)idx);
        w.Write(TargetPeer(rec));
        w.Write(aim.x);
        w.Write(aim.y);
        w.Write(aim.z);
        _stSkillSent++;
    }

    /// <summary>
    /// Relays a heal transfer only when both healer and receiver are tracked; spawns are flushed
    /// first so both ids exist on clients.
    /// </summary>
    public static void HostOnHealTransfer(HealthTransferEventArgs a)
    {
        HostCheckStage();
        if (_hostStage == int.MinValue || a == null) return;
        Enemy healer = a.Healer, receiver = a.Receiver;
        if (healer == null || receiver == null) return;
        if (!HostByPtr.TryGetValue(healer.Pointer, out HostRec h) || !HostByPtr.TryGetValue(receiver.Pointer, out HostRec r)) return;
        _bSpawn.Flush();
        BinaryWriter w = _bHeal.Add(_hostStage, SinkBroadcastReliable);
        w.Write(h.Id);
        w.Write(r.Id);
        w.Write(a.HealAmount);
        w.Write(a.DamageMount);
    }

    /// <summary>
    /// Every lootbug event is appended, even with no readable enemy (zero pointer). Its position in
    /// HostLoot is the event number that clients deduplicate on.
    /// </summary>
    public static void HostOnLootBugSpawned(LootBugSpawnArgs a)
    {
        IntPtr lbPtr = IntPtr.Zero;
        bool golden = false;
        try
        {
            if (a != null)
            {
                Enemy lb = a.LootBug;
                if (lb != null) lbPtr = lb.Pointer;
                golden = a.IsGolden;
            }
        }
        catch { }
        HostLoot.Add((lbPtr, golden));
    }

    /// <summary>
    /// Sends only the events added since the last call; indexes above 65535 are never sent.
    /// </summary>
    private static void HostSendLoot()
    {
        if (_hostLootSent >= HostLoot.Count) return;
        _bSpawn.Flush();
        for (int i = _hostLootSent; i < HostLoot.Count && i < 65536; i++)
            WriteLoot(i, _bLoot, SinkBroadcastReliable);
        _hostLootSent = HostLoot.Count;
        _bLoot.Flush();
    }

    /// <summary>
    /// Handles a client's request to spawn enemies around its own dwarf. The type is read before
    /// the stage check because it is the entry's only field.
    /// </summary>
    private static void HostOnHuuliReq(ulong from, int stage, BinaryReader r, int count)
    {
        int type = r.ReadUInt16();
        if (_hostStage == int.MinValue || stage != _hostStage)
        {
            Plugin.Log.LogInfo($"[enemy] host: Huuli request from {from} for stage {stage} ignored (host stage {_hostStage})");
            return;
        }
        EnemySpawner spawner = null;
        try { spawner = GameRefs.GC != null ? GameRefs.GC.enemySpawner : null; }
        catch { }
        if (spawner == null || count <= 0) return;
        // The requester's anchor is used only if it is usable; otherwise the enemies spawn around
        // the host player.
        Anchors.TryGetValue(from, out Anchor anchor);
        if (anchor != null && !anchor.Usable) anchor = null;
        if (anchor == null)
            Plugin.Log.LogWarning($"[enemy] host: Huuli request from {from}: no visible proxy, spawning around the host dwarf");
        Player saved = null;
        bool swapped = false;
        int spawned = 0;
        try
        {
            // The spawner is not swapped while a swarm swap is already open, since that would
            // overwrite the player saved for the swarm.
            if (anchor != null && !_spawnerPlayerSwapped)
            {
                anchor.Go.transform.position = anchor.Pos;
                saved = spawner.player;
                spawner.player = anchor.Dummy;
                swapped = true;
            }
            for (int i = 0; i < count; i++)
            {
                Vector3 pos = default;
                // A failed position search skips that enemy, so fewer than the requested count may
                // spawn.
                if (!spawner.TryGetPositionAroundPlayer(5f, ref pos, 25)) continue;
                Enemy e = spawner.SpawnAt((EEnemy)type, pos, EnemySpawner.EEnemyScaleMode.Default);
                if (e == null) continue;
                spawned++;
                try
                {
                    BaseEnemyBehaviour b = e.behaviour;
                    var lg = b != null ? b.TryCast<Assets.Scripts.EnemyBehaviours.EnemyBehaviourLootGoblin>() : null;
                    // Loot-goblin spawns are set to start in the Walk state.
                    if (lg != null) lg.startState = BaseEnemyBehaviour.EnemyState.Walk;
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[enemy] host: Huuli start state: " + ex.Message); }
            }
        }
        catch (Exception e) { Plugin.Log.LogError("[enemy] host: Huuli request: " + e.Message); }
        finally
        {
            // The spawner's player is restored even if spawning throws.
            if (swapped) try { spawner.player = saved ?? GameRefs.Player; } catch { }
        }
        _stHuuliSpawned += spawned;
        Plugin.Log.LogInfo($"[enemy] host: Huuli artifact of {from}: spawned {spawned}/{count} {(EEnemy)type}");
    }

    /// <summary>
    /// Applies batched hit requests from a client. Each entry's fields are read before any check,
    /// so ignored entries do not misalign the reader. Entries for another stage, with damage under
    /// 1, for unknown ids or dead enemies are skipped. Bit 0 of the crit byte is the crit flag.
    /// </summary>
    private static void HostOnHitReq(ulong from, int stage, BinaryReader r, int count)
    {
        bool ok = _hostStage != int.MinValue && stage == _hostStage;
        for (int i = 0; i < count; i++)
        {
            ushort id = r.ReadUInt16();
            long dmg = r.ReadInt64();
            byte dtype = r.ReadByte(), crit = r.ReadByte(), src = r.ReadByte();
            if (!ok || dmg < 1 || !HostById.TryGetValue(id, out HostRec rec)) continue;
            try
            {
                if (rec.E.state == Enemy.EEnemyState.Dead) continue;
                rec.E.TakeDamage(dmg, (crit & 1) != 0, (EDamageType)dtype, true, (EDamageSource)src, null);
                _stHitsApplied++;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[enemy] apply hit on " + id + ": " + e.Message); }
        }
    }

    /// <summary>
    /// Applies knockback requests the same way; all six floats are read even for entries that end
    /// up skipped.
    /// </summary>
    private static void HostOnKnockReq(int stage, BinaryReader r, int count)
    {
        bool ok = _hostStage != int.MinValue && stage == _hostStage;
        for (int i = 0; i < count; i++)
        {
            ushort id = r.ReadUInt16();
            Vector3 dir = new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            float force = r.ReadSingle(), dur = r.ReadSingle(), resist = r.ReadSingle();
            if (!ok || !HostById.TryGetValue(id, out HostRec rec)) continue;
            try
            {
                if (rec.E.state == Enemy.EEnemyState.Dead) continue;
                rec.E.Knockback(dir, force, dur, resist);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[enemy] apply knockback on " + id + ": " + e.Message); }
        }
    }

    /// <summary>
    /// Sends the full current state to one peer over reliable sends: a spawn entry and a flag entry
    /// for every record, the boss message if any, and every lootbug event. The client deduplicates
    /// spawns by id and loot by event index, so repeats do no harm.
    /// </summary>
    private static void HostOnResyncReq(ulong from, int stage)
    {
        if (_hostStage == int.MinValue || stage != _hostStage)
        {
            Plugin.Log.LogInfo($"[enemy] host: resync request for stage {stage} from {from} ignored (host stage {_hostStage})");
            return;
        }
        Action<byte[]> sink = buf => Net.Send(from, buf, true);
        int n = 0;
        foreach (HostRec r in HostList)
        {
            // A record whose spawn entry throws is left out, and n counts only those written.
            try { WriteSpawn(r, _bResyncSpawn, sink); n++; } catch { }
        }
        _bResyncSpawn.Flush();
        foreach (HostRec r in HostList)
        {
            BinaryWriter w = _bResyncFlags.Add(_hostStage, sink);
            w.Write(r.Id);
            w.Write(r.Flags);
        }
        _bResyncFlags.Flush();
        if (_hostBossIds != null) Net.Send(from, BuildBoss(), true);
        for (int i = 0; i < HostLoot.Count && i < 65536; i++)
            WriteLoot(i, _bResyncLoot, sink);
        _bResyncLoot.Flush();
        Plugin.Log.LogInfo($"[enemy] host: resync -> {from}: {n} shared enemies");
    }

    /// <summary>
    /// True if this enemy is a client puppet controlled by the host.
    /// </summary>
    public static bool IsPuppet(Enemy e) => PupByPtr.ContainsKey(e.Pointer);

    /// <summary>
    /// Entering a synced stage schedules two resync requests, 0.5 s and 3.5 s later, to pick up
    /// enemies whose spawn entries were sent earlier.
    /// </summary>
    private static void ClientCheckStage()
    {
        bool sync = InSyncState;
        int stage = GameRefs.StageIndex;
        if (_clientStage != int.MinValue && (!sync || stage != _clientStage))
            ClientReset(false);
        if (sync && _clientStage == int.MinValue)
        {
            _clientStage = stage;
            double now = NetManager.Now;
            _resyncAt = now + 0.5;
            _resyncAt2 = now + 3.5;
            Plugin.Log.LogInfo($"[enemy] client: entered stage {stage}, puppets enabled");
        }
    }

    /// <summary>
    /// Drops all client puppet state. On a disconnect during play, live puppets get their nav
    /// agents back and carry on as local enemies. Puppets are not despawned here; only the maps,
    /// queues and pending state are cleared.
    /// </summary>
    private static void ClientReset(bool disconnect)
    {
        if (_clientStage == int.MinValue && PupById.Count == 0) return;
        if (disconnect && InSyncState)
            foreach (Puppet p in PupById.Values)
                try { if (p.E.state != Enemy.EEnemyState.Dead) p.E.SetAgentEnabled(true); }
                catch { }
        if (_clientStage != int.MinValue)
            Plugin.Log.LogInfo($"[enemy] client: stage {_clientStage} done, forgetting {PupById.Count} puppets" + (disconnect ? " (disconnected: they are local enemies now)" : ""));
        foreach (Puppet sp in SkillPuppets) EndSkillReplay(sp);
        SkillPuppets.Clear();
        _puppetAoeDepth = 0;
        PupById.Clear();
        PupByPtr.Clear();
        RecentGone.Clear();
        IgnoredIds.Clear();
        RecentDeadPtr.Clear();
        FailedTypes.Clear();
        PendingFlags.Clear();
        _pendingBossIds = null;
        _appliedBossKey = null;
        PendingHits.Clear();
        PendingKnocks.Clear();
        _bHit?.Drop();
        _bKnock?.Drop();
        _clientStage = int.MinValue;
        _unknownSince = -1;
    }

    /// <summary>
    /// Called when client sync is inactive; puppets are released as on a disconnect.
    /// </summary>
    public static void ClientIdle()
    {
        if (_clientStage != int.MinValue || PupById.Count > 0) ClientReset(true);
    }

    /// <summary>
    /// On a new map both roles reset, with EnemyClear only while host sync is active. Lootbug
    /// counts start over, since their indexes belong to one map.
    /// </summary>
    public static void OnNewMap()
    {
        if (_clientStage != int.MinValue || PupById.Count > 0) ClientReset(false);
        if (_hostStage != int.MinValue || HostList.Count > 0) HostReset(HostActive);
        HostLoot.Clear();
        _hostLootSent = 0;
        LootSeen.Clear();
    }

    /// <summary>
    /// True for a puppet, or for an enemy that died as a puppet within the last 2 seconds.
    /// </summary>
    public static bool IsHostEnemyOnClient(Enemy e)
    {
        if (e == null) return false;
        IntPtr p = e.Pointer;
        if (PupByPtr.ContainsKey(p)) return true;
        return RecentDeadPtr.TryGetValue(p, out double t) && NetManager.Now - t < 2.0;
    }

    /// <summary>
    /// Per-frame client driver. It checks the stage, ends finished skill replays, handles resync
    /// timers, prunes the recent-gone and recent-dead maps, retries a pending boss, interpolates
    /// puppets, runs local enemies and flushes requests at 20 Hz. The AOE depth is zeroed each
    /// frame so an unclosed bracket cannot persist.
    /// </summary>
    public static void ClientTick(EnemySpawner spawner)
    {
        ClientCheckStage();
        double now = NetManager.Now;
        float dt = Time.deltaTime;
        _puppetAoeDepth = 0;
        if (_clientStage != int.MinValue)
        {
            if (SkillPuppets.Count > 0) UpdateSkillPuppets(now);
            if (_resyncAt > 0 && now >= _resyncAt) { _resyncAt = 0; SendResync(); }
            if (_resyncAt2 > 0 && now >= _resyncAt2) { _resyncAt2 = 0; SendResync(); }
            // Unknown snapshot ids trigger a resync only after 1.5 s and at least 3 s after the
            // last one. A spawn entry that simply arrives late then does not cause a request.
            if (_unknownSince > 0 && now - _unknownSince > 1.5 && now - _lastResync > 3.0)
            {
                _unknownSince = -1;
                SendResync();
            }
            if (now >= _nextPrune)
            {
                _nextPrune = now + 1.0;
                IdTmp.Clear();
                // Gone ids are remembered for 3 s and dead pointers for 2 s; after that, snapshots
                // for those ids count as unknown again.
                foreach (var kv in RecentGone)
                    if (now - kv.Value > 3.0) IdTmp.Add(kv.Key);
                foreach (ushort id in IdTmp) RecentGone.Remove(id);
                if (RecentDeadPtr.Count > 0)
                {
                    PtrTmp.Clear();
                    foreach (var kv in RecentDeadPtr)
                        if (now - kv.Value > 2.0) PtrTmp.Add(kv.Key);
                    foreach (IntPtr p in PtrTmp) RecentDeadPtr.Remove(p);
                }
            }
            if (_pendingBossIds != null) TryApplyBoss(now);
            InterpolateAll(now, dt);
        }
        GameController.EGameState gs = GameRefs.State;
        if (gs == GameController.EGameState.Playing || gs == GameController.EGameState.Paused)
        {
            // Local non-puppet enemies have DoUpdate called here; puppets are skipped because
            // InterpolateAll positions them. Only the first five failures are logged.
            Il2CppSystem.Collections.Generic.List<Enemy> list = spawner.enemies;
            if (list != null && list.Count > 0)
                for (int i = 0; i < list.Count; i++)
                {
                    Enemy e = list[i];
                    if (e == null || PupByPtr.ContainsKey(e.Pointer)) continue;
                    try { e.DoUpdate(dt); }
                    catch (Exception ex) { if (_stDoUpdateErrors++ < 5) Plugin.Log.LogWarning("[enemy] client: local enemy DoUpdate failed: " + ex.Message); }
                }
        }
        if (now >= _nextFlush)
        {
            _nextFlush = now + 1.0 / ClientFlushRate;
            FlushClientRequests();
        }
        StatLog("client", PupById.Count);
    }

    /// <summary>
    /// Asks the host for a full resync of the current stage and records the time, which the
    /// unknown-id trigger uses for its 3-second spacing.
    /// </summary>
    private static void SendResync()
    {
        if (_clientStage == int.MinValue) return;
        _lastResync = NetManager.Now;
        Net.SendToHost(HeaderOnly(MsgType.EnemyResyncReq, _clientStage), true);
        Plugin.Log.LogInfo($"[enemy] client: resync requested for stage {_clientStage} ({PupById.Count} puppets)");
    }

    /// <summary>
    /// Positions every puppet at the estimated host time minus InterpDelay; nothing moves until the
    /// first clock sample. It iterates over a copy and rechecks membership, because the
    /// status-effect updates run inside the loop.
    /// </summary>
    private static void InterpolateAll(double now, float dt)
    {
        if (PupById.Count == 0 || double.IsNaN(_clockOffset)) return;
        double est = now - _clockOffset - InterpDelay;
        PupTmp.Clear();
        PupTmp.AddRange(PupById.Values);
        foreach (Puppet p in PupTmp)
        {
            if (!PupById.ContainsKey(p.Id) || p.N == 0) continue;
            Vector3 pos;
            float yaw;
            int last = p.N - 1;
            // Before the first sample the puppet holds at it; after the last one it moves on along
            // the last segment's velocity for at most MaxExtrapolate. Yaw is never extrapolated.
            if (est <= p.T[0])
            {
                pos = p.P[0]; yaw = p.Y[0];
            }
            else if (est >= p.T[last])
            {
                pos = p.P[last]; yaw = p.Y[last];
                if (last > 0)
                {
                    double dt0 = p.T[last] - p.T[last - 1];
                    double over = Math.Min(est - p.T[last], MaxExtrapolate);
                    // Extrapolation is used only for segments between 1 ms and 0.5 s long. For
                    // example, with samples at 2.0 (x=0) and 2.1 (x=1) and est 2.35, over is
                    // clamped to 0.2, giving x = 1 + 1×2 = 3.
                    if (dt0 > 0.001 && dt0 < 0.5)
                        pos += (p.P[last] - p.P[last - 1]) * (float)(over / dt0);
                }
            }
            else
            {
                // Finds the segment holding est and interpolates within it. For example, with
                // T[i]=1.000, T[i+1]=1.083 and est=1.050, f is about 0.6.
                int i = 0;
                while (i < last - 1 && p.T[i + 1] <= est) i++;
                float f = (float)((est - p.T[i]) / Math.Max(1e-4, p.T[i + 1] - p.T[i]));
                pos = Vector3.LerpUnclamped(p.P[i], p.P[i + 1], f);
                yaw = Mathf.LerpAngle(p.Y[i], p.Y[i + 1], f);
            }
            try
            {
                // The transform is written only when the position moves more than 1 mm or the yaw
                // by more than 0.1°.
                if ((pos - p.Shown).sqrMagnitude > 1e-6f || Mathf.Abs(Mathf.DeltaAngle(yaw, p.ShownYaw)) > 0.1f)
                {
                    p.Tr.SetPositionAndRotation(pos, Quaternion.Euler(0, yaw, 0));
                    p.Shown = pos;
                    p.ShownYaw = yaw;
                }
                // The status-effect handler is ticked here because puppets are excluded from the
                // local DoUpdate loop. After any failure in this block, including the transform
                // write, status updates stop for that puppet.
                if (!p.SehBroken && p.Seh != null)
                    p.Seh.DoUpdate(dt);
            }
            catch (Exception e)
            {
                if (!p.SehBroken)
                    Plugin.Log.LogWarning($"[enemy] puppet {p.Id} update failed (status effects disabled for it): {e.Message}");
                p.SehBroken = true;
            }
        }
    }

    /// <summary>
    /// Keeps the four newest samples in rising time order. A sample not newer than the last is
    /// dropped; when the buffer is full, the oldest is shifted out.
    /// </summary>
    private static void PushSample(Puppet p, double t, Vector3 pos, float yaw)
    {
        if (p.N > 0 && t <= p.T[p.N - 1]) return;
        if (p.N == p.T.Length)
        {
            for (int i = 1; i < p.N; i++)
            {
                p.T[i - 1] = p.T[i];
                p.P[i - 1] = p.P[i];
                p.Y[i - 1] = p.Y[i];
            }
            p.N--;
        }
        p.T[p.N] = t;
        p.P[p.N] = pos;
        p.Y[p.N] = yaw;
        p.N++;
    }

    /// <summary>
    /// Estimates local time minus host time. A smaller sample, meaning less delay, is taken at
    /// once; larger ones pull the estimate up by 0.2% of the difference. For example, offset 10.00
    /// and sample 10.05 give 10.0001.
    /// </summary>
    private static void UpdateClock(float hostTime)
    {
        double sample = NetManager.Now - hostTime;
        if (double.IsNaN(_clockOffset) || sample < _clockOffset)
        {
            _clockOffset = sample;
            return;
        }
        _clockOffset += (sample - _clockOffset) * 0.002;
    }

    /// <summary>
    /// Creates puppets for spawn entries. The clock is updated and every entry fully read even when
    /// the stage does not match. Ids that already have a puppet are skipped.
    /// </summary>
    private static void ClientOnSpawn(int stage, float hostTime, BinaryReader r, int count)
    {
        bool ok = _clientStage != int.MinValue && stage == _clientStage;
        EnemySpawner spawner = null;
        if (ok)
        {
            try { spawner = GameRefs.GC != null ? GameRefs.GC.enemySpawner : null; }
            catch { }
            if (spawner == null) ok = false;
        }
        UpdateClock(hostTime);
        for (int i = 0; i < count; i++)
        {
            ushort id = r.ReadUInt16();
            int type = r.ReadUInt16();
            sbyte scaleMode = r.ReadSByte();
            Vector3 pos = new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            float yaw = DQYaw(r.ReadByte());
            float scale = r.ReadUInt16() / 1000f;
            float hp = r.ReadSingle();
            if (!ok || PupById.ContainsKey(id)) continue;
            // A type whose SpawnAt threw before is not retried; its ids are marked ignored so
            // snapshots for them do not request resyncs.
            if (FailedTypes.Contains(type))
            {
                _stSpawnFail++;
                IgnoredIds.Add(id);
                continue;
            }
            if (!SpawnPuppet(spawner, id, type, scaleMode, pos, yaw, scale, hp, hostTime))
            {
                IgnoredIds.Add(id);
                continue;
            }
            // A successful spawn clears any earlier ignored or gone marks for a reused id.
            IgnoredIds.Remove(id);
            RecentGone.Remove(id);
        }
    }

    /// <summary>
    /// Local SpawnAt calls are allowed only from SpawnPuppet; the first 20 blocked calls are
    /// logged.
    /// </summary>
    public static bool ClientAllowSpawnAt(int type)
    {
        if (_puppetSpawnDepth > 0) return true;
        if (_stSpawnAtBlocked++ < 20)
            Plugin.Log.LogInfo($"[enemy] client: local SpawnAt({(EEnemy)type}) skipped (host-owned)");
        return false;
    }

    /// <summary>
    /// The boss-spawned event runs on the client only during TryApplyBoss's replay.
    /// </summary>
    public static bool ClientAllowBossSpawned() => _bossReplayDepth > 0;

    /// <summary>
    /// Applies flags to existing puppets. Flags for ids not spawned yet are kept in PendingFlags
    /// and applied by SpawnPuppet, unless the id is ignored or recently gone.
    /// </summary>
    private static void ClientOnFlags(int stage, BinaryReader r, int count)
    {
        bool ok = _clientStage != int.MinValue && stage == _clientStage;
        for (int i = 0; i < count; i++)
        {
            ushort id = r.ReadUInt16();
            byte flags = r.ReadByte();
            if (!ok) continue;
            if (PupById.TryGetValue(id, out Puppet p)) { ApplyFlags(p, flags); continue; }
            if (!IgnoredIds.Contains(id) && !RecentGone.ContainsKey(id)) PendingFlags[id] = flags;
        }
    }

    /// <summary>
    /// Calls the setters only for values that differ; errors are logged per puppet.
    /// </summary>
    private static void ApplyFlags(Puppet p, byte flags)
    {
        try
        {
            bool obj = (flags & FlagObjective) != 0;
            bool target = (flags & FlagTargetable) != 0;
            if (p.E.isObjectiveTarget != obj) p.E.SetObjectiveTarget(obj);
            if (p.E.IsTargetable != target) p.E.SetIsTargetable(target);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[enemy] client: flags on puppet {p.Id}: " + e.Message); }
    }

    /// <summary>
    /// The id count comes from the header's count byte, and the objective type comes before the
    /// ids. The boss event waits up to 10 s for the puppets.
    /// </summary>
    private static void ClientOnBoss(int stage, BinaryReader r, int count)
    {
        int objType = r.ReadInt32();
        ushort[] ids = new ushort[count];
        for (int i = 0; i < count; i++) ids[i] = r.ReadUInt16();
        if (_clientStage == int.MinValue || stage != _clientStage) return;
        _pendingBossIds = ids;
        _pendingBossObjType = objType;
        _pendingBossUntil = NetManager.Now + 10.0;
        TryApplyBoss(NetManager.Now);
    }

    /// <summary>
    /// Replays the boss event once per set of ids; for example, ids {5, 9} give the key "5,9", so a
    /// resync resend is dropped. It waits while an id is neither a puppet nor ignored or gone,
    /// until the deadline, then replays with whichever boss puppets exist.
    /// </summary>
    private static void TryApplyBoss(double now)
    {
        ushort[] ids = _pendingBossIds;
        string key = string.Join(",", ids);
        if (key == _appliedBossKey) { _pendingBossIds = null; return; }
        var list = new Il2CppSystem.Collections.Generic.List<Enemy>();
        bool missing = false;
        foreach (ushort id in ids)
        {
            if (PupById.TryGetValue(id, out Puppet p)) list.Add(p.E);
            else if (!IgnoredIds.Contains(id) && !RecentGone.ContainsKey(id)) missing = true;
        }
        if (missing && now < _pendingBossUntil) return;
        _pendingBossIds = null;
        if (list.Count == 0)
        {
            Plugin.Log.LogWarning("[enemy] client: host boss spawned but no boss puppet exists");
            return;
        }
        _appliedBossKey = key;
        // The replay depth is what lets ClientAllowBossSpawned pass this event through.
        _bossReplayDepth++;
        try { CoreGameEvents.TriggerStageBossSpawned(new StageBossSpawnArgs(list, (LevelObjective.EType)_pendingBossObjType)); }
        catch (Exception e) { Plugin.Log.LogError("[enemy] client: boss healthbar replay: " + e); }
        finally { _bossReplayDepth--; }
        Plugin.Log.LogInfo($"[enemy] client: boss healthbar shown for {list.Count} puppet(s)");
    }

    /// <summary>
    /// Spawns a local enemy as a puppet, inside a depth that ClientAllowSpawnAt accepts. A SpawnAt
    /// exception blacklists the type for the rest of the stage. Setup turns off the nav agent,
    /// places the enemy, copies scale and HP, and registers it with its first sample and any
    /// pending flags.
    /// </summary>
    private static bool SpawnPuppet(EnemySpawner spawner, ushort id, int type, sbyte scaleMode, Vector3 pos, float yaw, float scale, float hp, float hostTime)
    {
        Enemy e;
        _puppetSpawnDepth++;
        try { e = spawner.SpawnAt((EEnemy)type, pos, (EnemySpawner.EEnemyScaleMode)scaleMode); }
        catch (Exception ex)
        {
            FailedTypes.Add(type);
            _stSpawnFail++;
            Plugin.Log.LogError($"[enemy] client: SpawnAt({(EEnemy)type}) failed, this type will be skipped: {ex.Message}");
            return false;
        }
        finally { _puppetSpawnDepth--; }
        if (e == null)
        {
            _stSpawnFail++;
            return false;
        }
        Puppet p = new() { Id = id, E = e, Ptr = e.Pointer };
        try
        {
            p.Tr = e.transform;
            e.SetAgentEnabled(false);
            p.Tr.SetPositionAndRotation(pos, Quaternion.Euler(0, yaw, 0));
            p.Shown = pos;
            p.ShownYaw = yaw;
            // Rescales uniformly so x matches the host's scale. For example, a local x of 2 with a
            // sent 2.5 multiplies all axes by 1.25. Scales at or below 0.01 are ignored.
            if (scale > 0.01f)
            {
                Vector3 cur = p.Tr.localScale;
                if (Mathf.Abs(cur.x) > 1e-4f && Mathf.Abs(cur.x - scale) > 1e-3f)
                    p.Tr.localScale = cur * (scale / cur.x);
            }
            // HP below 1 is not written, so the spawn keeps its own HP.
            if (hp >= 1f) e.currentHp = (long)hp;
            p.Seh = e.statusEffectHandler;
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[enemy] client: puppet {id} setup: {ex.Message}"); }
        // If this native object still maps to an older puppet, that old id is dropped so two ids
        // never share one enemy.
        if (PupByPtr.TryGetValue(p.Ptr, out Puppet old)) PupById.Remove(old.Id);
        PupById[id] = p;
        PupByPtr[p.Ptr] = p;
        PushSample(p, hostTime, pos, yaw);
        if (PendingFlags.Remove(id, out byte flags)) ApplyFlags(p, flags);
        _stPupSpawned++;
        return true;
    }

    /// <summary>
    /// Buffers snapshot positions for known puppets. The first unknown id (not gone or ignored) in
    /// a packet starts the unknown-id timer.
    /// </summary>
    private static void ClientOnSnap(int stage, float hostTime, BinaryReader r, int count)
    {
        bool ok = _clientStage != int.MinValue && stage == _clientStage;
        UpdateClock(hostTime);
        bool needResync = false;
        for (int i = 0; i < count; i++)
        {
            ushort id = r.ReadUInt16();
            short qx = r.ReadInt16(), qy = r.ReadInt16(), qz = r.ReadInt16();
            byte ry = r.ReadByte(), qf = r.ReadByte();
            if (!ok) continue;
            if (!PupById.TryGetValue(id, out Puppet p))
            {
                if (!RecentGone.ContainsKey(id) && !IgnoredIds.Contains(id)) { needResync = true; _stUnknown++; }
                continue;
            }
            PushSample(p, hostTime, new Vector3(DQ(qx), DQ(qy), DQ(qz)), DQYaw(ry));
            byte af = (byte)(qf & 0x03);
            // The first snapshot only records the 2-bit attack counter. After that, each change
            // starts one attack animation on the puppet.
            if (p.HaveAttackSeq && af != p.AttackSeq)
            {
                try
                {
                    Assets.Scripts.EnemyAnimator anim = p.E.enemyAnimator;
                    if (anim != null) anim.BeginAttackAnimation();
                }
                catch { }
            }
            p.AttackSeq = af;
            p.HaveAttackSeq = true;
        }
        if (needResync && _unknownSince < 0) _unknownSince = NetManager.Now;
    }

    /// <summary>
    /// Removes puppets for gone entries. The gone time is stored even without a puppet, so late
    /// snapshots for the id do not request a resync. The maps are updated before Die or DeSpawn, so
    /// ClientOnRemoved finds nothing left to do.
    /// </summary>
    private static void ClientOnGone(int stage, BinaryReader r, int count)
    {
        bool ok = _clientStage != int.MinValue && stage == _clientStage;
        for (int i = 0; i < count; i++)
        {
            ushort id = r.ReadUInt16();
            byte kind = r.ReadByte();
            byte dtype = r.ReadByte();
            r.ReadByte();
            if (!ok) continue;
            RecentGone[id] = NetManager.Now;
            if (!PupById.TryGetValue(id, out Puppet p)) continue;
            PupById.Remove(id);
            PupByPtr.Remove(p.Ptr);
            EndSkillReplay(p);
            try
            {
                if (p.E == null || p.E.state == Enemy.EEnemyState.Dead) continue;
                // Kind 1 is a death: HP is forced to 0 and the pointer goes in RecentDeadPtr for
                // IsHostEnemyOnClient. Any other kind despawns without dying.
                if (kind == 1)
                {
                    RecentDeadPtr[p.Ptr] = NetManager.Now;
                    if (p.E.currentHp > 0) p.E.currentHp = 0;
                    p.E.Die((EDamageType)dtype, 0, true);
                    _stPupDied++;
                }
                else p.E.DeSpawn();
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[enemy] client: remove puppet {id}: " + e.Message); }
        }
    }

    /// <summary>
    /// Copies the host's HP onto known puppets; HP arrives as a float and is truncated to a long.
    /// </summary>
    private static void ClientOnHp(int stage, BinaryReader r, int count)
    {
        bool ok = _clientStage != int.MinValue && stage == _clientStage;
        for (int i = 0; i < count; i++)
        {
            ushort id = r.ReadUInt16();
            float hp = r.ReadSingle();
            if (!ok || !PupById.TryGetValue(id, out Puppet p)) continue;
            try { p.E.currentHp = (long)hp; }
            catch { }
        }
    }

    /// <summary>
    /// Empties the maps before despawning, so removal hooks fired during DeSpawn no longer see
    /// puppets.
    /// </summary>
    private static void ClientOnClear(int stage)
    {
        if (_clientStage == int.MinValue || stage != _clientStage) return;
        Plugin.Log.LogInfo($"[enemy] client: host cleared stage {stage}, despawning {PupById.Count} puppets");
        List<Puppet> all = [.. PupById.Values];
        PupById.Clear();
        PupByPtr.Clear();
        foreach (Puppet sp in SkillPuppets) EndSkillReplay(sp);
        SkillPuppets.Clear();
        foreach (Puppet p in all)
            try { if (p.E != null && p.E.state != Enemy.EEnemyState.Dead) p.E.DeSpawn(); }
            catch { }
    }

    /// <summary>
    /// Collects damage dealt to a puppet so it can be sent to the host. Hits from non-player
    /// sources and on dead puppets are ignored, while a null source counts. Hits are summed per
    /// (id, type, crit, source); for example, two 30-damage non-crit hits of one type become one 60
    /// entry.
    /// </summary>
    public static void ClientOnLocalHit(Enemy e, long dmg, bool crit, EDamageType type, EDamageSource src, Entity source)
    {
        if (dmg < 1 || !PupByPtr.TryGetValue(e.Pointer, out Puppet p)) return;
        try { if (source != null && !source.IsPlayer) return; }
        catch { }
        try { if (e.state == Enemy.EEnemyState.Dead) return; }
        catch { return; }
        var key = (p.Id, (byte)type, (byte)(crit ? 1 : 0), (byte)src);
        PendingHits.TryGetValue(key, out long acc);
        PendingHits[key] = acc + dmg;
    }

    /// <summary>
    /// Returns true to let knockback on ordinary enemies run. On a puppet it is blocked locally and
    /// queued for the host, at most 512 per flush interval.
    /// </summary>
    public static bool ClientOnKnockback(Enemy e, Vector3 dir, float force, float dur, float resist)
    {
        if (!PupByPtr.TryGetValue(e.Pointer, out Puppet p)) return true;
        if (PendingKnocks.Count < 512)
            PendingKnocks.Add((p.Id, dir, force, dur, resist));
        return false;
    }

    /// <summary>
    /// Sends queued hits reliably and knockbacks unreliably. Outside a stage both queues are
    /// cleared unsent. The hit entry order (id, damage, type, crit, source) matches what
    /// HostOnHitReq reads.
    /// </summary>
    private static void FlushClientRequests()
    {
        if (_clientStage == int.MinValue)
        {
            PendingHits.Clear();
            PendingKnocks.Clear();
            return;
        }
        if (PendingHits.Count > 0)
        {
            foreach (var kv in PendingHits)
            {
                BinaryWriter w = _bHit.Add(_clientStage, SinkHostReliable);
                w.Write(kv.Key.Item1);
                w.Write(kv.Value);
                w.Write(kv.Key.Item2);
                w.Write(kv.Key.Item3);
                w.Write(kv.Key.Item4);
                _stHitsSent++;
            }
            PendingHits.Clear();
            _bHit.Flush();
        }
        if (PendingKnocks.Count > 0)
        {
            foreach ((ushort id, Vector3 dir, float force, float dur, float resist) in PendingKnocks)
            {
                BinaryWriter w = _bKnock.Add(_clientStage, SinkHostUnreliable);
                w.Write(id);
                w.Write(dir.x);
                w.Write(dir.y);
                w.Write(dir.z);
                w.Write(force);
                w.Write(dur);
                w.Write(resist);
            }
            PendingKnocks.Clear();
            _bKnock.Flush();
        }
    }

    /// <summary>
    /// Puppets may fire only inside a replay started by ReplayAttack.
    /// </summary>
    public static bool ClientAllowFire(Assets.Scripts.SkillSystem.AIWeaponHandler h)
    {
        if (_replayDepth > 0 || PupByPtr.Count == 0) return true;
        Enemy e = h.owner;
        if (e != null && PupByPtr.ContainsKey(e.Pointer))
        {
            _stAttackBlocked++;
            return false;
        }
        return true;
    }

    /// <summary>
    /// A melee attack frame on a puppet runs only if ReplayAttack armed it less than 2.5 s ago, and
    /// each allowed frame uses up one arm.
    /// </summary>
    public static bool ClientAllowAttackFrame(Assets.Scripts.SkillSystem.AIWeaponHandler h)
    {
        if (PupByPtr.Count == 0) return true;
        Enemy e = h.owner;
        if (e == null || !PupByPtr.TryGetValue(e.Pointer, out Puppet p)) return true;
        if (p.MeleeArmed > 0 && NetManager.Now <= p.MeleeArmedUntil)
        {
            p.MeleeArmed--;
            return true;
        }
        _stAttackBlocked++;
        return false;
    }

    /// <summary>
    /// Damage to puppets from other enemies is blocked; a null victim is allowed.
    /// </summary>
    public static bool ClientAllowFriendlyFire(Enemy victim)
    {
        return victim == null || !PupByPtr.ContainsKey(victim.Pointer);
    }

    /// <summary>
    /// Lazily creates one shared aim dummy, recreating it if Unity destroyed it.
    /// </summary>
    private static Player GetAimDummy()
    {
        if (_aimGo != null && _aimDummy != null) return _aimDummy;
        try { _aimDummy = CreateDummy("DRGSMP_Aim", out _aimGo); }
        catch (Exception e) { Plugin.Log.LogError("[enemy] client aim dummy failed: " + e.Message); _aimDummy = null; }
        return _aimDummy;
    }

    /// <summary>
    /// Replays batched attack entries; all fields are read before the stage and id checks.
    /// </summary>
    private static void ClientOnAttack(int stage, BinaryReader r, int count)
    {
        bool ok = _clientStage != int.MinValue && stage == _clientStage;
        for (int i = 0; i < count; i++)
        {
            ushort id = r.ReadUInt16();
            byte kind = r.ReadByte();
            int idx = r.ReadByte();
            Vector3 aim = new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            ulong peer = r.ReadUInt64();
            if (!ok || !PupById.TryGetValue(id, out Puppet p)) continue;
            try { ReplayAttack(p, kind, idx, aim, peer); }
            catch (Exception e) { Plugin.Log.LogWarning($"[enemy] client: replay attack {kind} on {id}: " + e.Message); }
        }
    }

    /// <summary>
    /// Replays one attack on a puppet. An index of 128 or more (other than 255) selects a boss
    /// fireball-fan projectile and is valid only for kind 1. Other indexes select a weapon handler,
    /// and 255 selects none.
    /// </summary>
    private static void ReplayAttack(Puppet p, byte kind, int idx, Vector3 aim, ulong peer)
    {
        Enemy e = p.E;
        if (e == null || e.state == Enemy.EEnemyState.Dead) return;
        BaseEnemyBehaviour b = e.behaviour;
        var hs = b != null ? b.weaponHandlers : null;
        Assets.Scripts.SkillSystem.AIWeaponHandler w = null;
        Assets.Scripts.SkillSystem.AIProjectileHandler pr = null;
        if (idx >= SkillHandlerBase && idx != 255)
        {
            if (kind != 1) return;
            List<AISkill> sk = PuppetSkills(p);
            int si = idx - SkillHandlerBase;
            AIFireballFanSkill f = si < sk.Count && sk[si] != null ? sk[si].TryCast<AIFireballFanSkill>() : null;
            pr = f != null ? f.projectileHandler : null;
            if (pr == null) return;
        }
        else
        {
            if (hs == null || hs.Count == 0) return;
            w = idx < hs.Count ? hs[idx] : null;
        }
        if (kind == 1)
        {
            // If the sent handler is not a projectile handler, the puppet's first projectile
            // handler is used instead.
            var h = pr ?? (w != null ? w.TryCast<Assets.Scripts.SkillSystem.AIProjectileHandler>() : null);
            if (h == null)
                for (int i = 0; i < hs.Count && h == null; i++)
                    h = hs[i] != null ? hs[i].TryCast<Assets.Scripts.SkillSystem.AIProjectileHandler>() : null;
            if (h == null) return;
            Player swap = null;
            // When the attack aimed at another player, the aim dummy is placed at that peer's
            // visible proxy, or the sent aim point, and used as the player while firing. When it
            // aimed at this client, any player swapped by a skill replay is undone for the shot.
            if (peer != Net.LocalId)
            {
                Vector3 pos = aim;
                ProxyManager.CollectVisible(ProxyTmp);
                foreach (var t in ProxyTmp)
                    if (t.Peer == peer) { pos = t.Pos; break; }
                Player d = GetAimDummy();
                if (d == null) return;
                _aimGo.transform.position = pos;
                swap = e.player;
                e.player = d;
            }
            else if (p.SkillOrigPlayer != null)
            {
                swap = e.player;
                e.player = p.SkillOrigPlayer;
            }
            // Inside the replay depth, ClientAllowFire and ClientAllowSkill let the activation
            // run; the player swap is undone even if it throws.
            _replayDepth++;
            try
            {
                h.ActivateWeapon();
                _stAttackReplayed++;
            }
            finally
            {
                _replayDepth--;
                if (swap != null) e.player = swap;
            }
        }
        else if (kind == 2)
        {
            var m = w != null ? w.TryCast<Assets.Scripts.SkillSystem.MeleeWeaponSkillHandler>() : null;
            for (int i = 0; i < hs.Count && m == null; i++)
                m = hs[i] != null ? hs[i].TryCast<Assets.Scripts.SkillSystem.MeleeWeaponSkillHandler>() : null;
            if (m == null) return;
            // Melee replays arm at most two attack frames for ClientAllowAttackFrame, valid for
            // 2.5 s.
            p.MeleeArmed = Math.Min(p.MeleeArmed + 1, 2);
            p.MeleeArmedUntil = NetManager.Now + 2.5;
            _replayDepth++;
            try
            {
                m.ActivateWeapon();
                _stAttackReplayed++;
            }
            finally { _replayDepth--; }
        }
    }

    /// <summary>
    /// Builds and caches the puppet's flattened skill list, so skill indexes from the host resolve
    /// the same way BuildSkills orders them.
    /// </summary>
    private static List<AISkill> PuppetSkills(Puppet p)
    {
        return p.Skills ?? (p.Skills = BuildSkills(p.E));
    }

    /// <summary>
    /// Puppet skills run only inside a replay.
    /// </summary>
    public static bool ClientAllowSkill(AISkill s)
    {
        if (_replayDepth > 0 || PupByPtr.Count == 0) return true;
        Enemy e = s.owner;
        return e == null || !PupByPtr.ContainsKey(e.Pointer);
    }

    /// <summary>
    /// Reads skill entries, with the peer before the aim, as HostOnSkill writes them, and replays
    /// each on its puppet.
    /// </summary>
    private static void ClientOnSkill(int stage, BinaryReader r, int count)
    {
        bool ok = _clientStage != int.MinValue && stage == _clientStage;
        for (int i = 0; i < count; i++)
        {
            ushort id = r.ReadUInt16();
            byte kind = r.ReadByte();
            int idx = r.ReadByte();
            ulong peer = r.ReadUInt64();
            Vector3 aim = new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (!ok || !PupById.TryGetValue(id, out Puppet p)) continue;
            try { ReplaySkill(p, kind, idx, peer, aim); }
            catch (Exception e) { Plugin.Log.LogWarning($"[enemy] client: replay skill {kind} on {id}: " + e.Message); }
        }
    }

    /// <summary>
    /// Returns a per-peer dummy placed at that peer's visible proxy, or at the fallback, creating
    /// it on first use. Returns null if creation or placement fails.
    /// </summary>
    private static Player GetPeerAim(ulong peer, Vector3 fallback)
    {
        if (!PeerAims.TryGetValue(peer, out var da) || da.Item1 == null || da.Item2 == null)
        {
            try
            {
                Player dummy = CreateDummy("DRGSMP_SkillAim_" + peer, out GameObject go);
                da = (go, dummy);
                PeerAims[peer] = da;
            }
            catch (Exception e) { Plugin.Log.LogError("[enemy] client skill aim dummy failed: " + e.Message); return null; }
        }
        Vector3 pos = fallback;
        ProxyManager.CollectVisible(ProxyTmp);
        foreach (var t in ProxyTmp)
            if (t.Peer == peer) { pos = t.Pos; break; }
        try { da.Item1.transform.position = pos; }
        catch { return null; }
        return da.Item2;
    }

    /// <summary>
    /// Keeps per-peer aim dummies on their proxies and ends skill replays that are over. A replay
    /// ends when the puppet was removed or replaced, its skill stopped executing, or SkillUntil
    /// passed. The list is walked backwards so removals do not skip entries.
    /// </summary>
    private static void UpdateSkillPuppets(double now)
    {
        if (PeerAims.Count > 0)
        {
            ProxyManager.CollectVisible(ProxyTmp);
            foreach (var kv in PeerAims)
                foreach (var t in ProxyTmp)
                    if (t.Peer == kv.Key)
                    {
                        try { kv.Value.Item1.transform.position = t.Pos; }
                        catch { }
                        break;
                    }
        }
        for (int i = SkillPuppets.Count - 1; i >= 0; i--)
        {
            Puppet p = SkillPuppets[i];
            if (!PupById.TryGetValue(p.Id, out Puppet q) || !ReferenceEquals(q, p))
            {
                EndSkillReplay(p);
                SkillPuppets.RemoveAt(i);
                continue;
            }
            bool busy = false;
            try { busy = p.SkillRef != null && p.SkillRef.IsExecuting; }
            catch { }
            // A replaying puppet's nav agent is switched off again if something turned it on.
            try
            {
                UnityEngine.AI.NavMeshAgent ag = p.E.agent;
                if (ag != null && ag.enabled) p.E.SetAgentEnabled(false);
            }
            catch { }
            if (busy && now < p.SkillUntil) continue;
            EndSkillReplay(p);
            SkillPuppets.RemoveAt(i);
        }
    }

    /// <summary>
    /// Clears the replayed skill and restores the player saved when the replay began.
    /// </summary>
    private static void EndSkillReplay(Puppet p)
    {
        p.SkillRef = null;
        if (p.SkillOrigPlayer == null) return;
        try { if (p.E != null) p.E.player = p.SkillOrigPlayer; }
        catch { }
        p.SkillOrigPlayer = null;
    }

    /// <summary>
    /// AOE bracket counters; ClientSuppressAoeHit stops puppets in an AOE from being hit while the
    /// bracket is open.
    /// </summary>
    public static void ClientAoeBegin() => _puppetAoeDepth++;
    public static void ClientAoeEnd() { if (_puppetAoeDepth > 0) _puppetAoeDepth--; }
    public static bool ClientInPuppetAoe => _puppetAoeDepth > 0;
    public static bool ClientSuppressAoeHit(Enemy e)
        => _puppetAoeDepth > 0 && e != null && PupByPtr.ContainsKey(e.Pointer);

    /// <summary>
    /// The lootbug and heal events run on the client only inside their replays.
    /// </summary>
    public static bool ClientAllowLootBugSpawned() => _lootReplayDepth > 0;
    public static bool ClientAllowHealTransfer() => _healReplayDepth > 0;

    /// <summary>
    /// Replays each host lootbug event once per map, deduplicated by the host's event index. The
    /// event carries the puppet if one exists, or null otherwise.
    /// </summary>
    private static void ClientOnLootbug(int stage, BinaryReader r, int count)
    {
        bool ok = _clientStage != int.MinValue && stage == _clientStage;
        int n = 0;
        for (int i = 0; i < count; i++)
        {
            int idx = r.ReadUInt16();
            ushort lbId = r.ReadUInt16();
            bool golden = r.ReadByte() != 0;
            if (!ok || !LootSeen.Add(idx)) continue;
            Enemy enemy = null;
            if (lbId != 0 && PupById.TryGetValue(lbId, out Puppet p)) enemy = p.E;
            _lootReplayDepth++;
            try { CoreGameEvents.TriggerLootBugSpawned(new LootBugSpawnArgs(enemy, golden)); n++; }
            catch (Exception e) { Plugin.Log.LogWarning("[enemy] client: lootbug spawned replay: " + e.Message); }
            finally { _lootReplayDepth--; }
        }
        if (n > 0) Plugin.Log.LogInfo($"[enemy] client: {n} host lootbug spawn(s) counted ({LootSeen.Count} this map)");
    }

    /// <summary>
    /// A heal transfer is replayed only when both the healer and the receiver are puppets.
    /// </summary>
    private static void ClientOnHeal(int stage, BinaryReader r, int count)
    {
        bool ok = _clientStage != int.MinValue && stage == _clientStage;
        for (int i = 0; i < count; i++)
        {
            ushort hid = r.ReadUInt16();
            ushort rid = r.ReadUInt16();
            long heal = r.ReadInt64();
            long dmgMoved = r.ReadInt64();
            if (!ok) continue;
            if (!PupById.TryGetValue(hid, out Puppet healer) || !PupById.TryGetValue(rid, out Puppet receiver)) continue;
            _healReplayDepth++;
            try
            {
                CoreGameEvents.TriggerPreHealthTransferEvent(new HealthTransferEventArgs
                {
                    Healer = healer.E, Receiver = receiver.E,
                    HealAmount = heal, DamageMount = dmgMoved,
                });
            }
            catch (Exception e) { Plugin.Log.LogWarning("[enemy] client: heal transfer replay: " + e.Message); }
            finally { _healReplayDepth--; }
        }
    }

    /// <summary>
    /// Sends the host a request to spawn Huuli enemies around this client. Nothing is sent while a
    /// mid-run save is loading. The count is clamped to 255, and before stage tracking starts the
    /// current stage index is used.
    /// </summary>
    public static void ClientRequestHuuli(SpawnHuuliArtifactData data, RunSettingsManager rsm)
    {
        if (data == null) return;
        try { if (rsm != null && rsm.IsMidRunSave) return; }
        catch { }
        Enemy prefab = data.HuuliPrefab;
        int count = data.SpawnCount;
        if (prefab == null || count <= 0) return;
        int stage = _clientStage != int.MinValue ? _clientStage : GameRefs.StageIndex;
        int type = (int)prefab.ID;
        Net.SendToHost(Packet.Build(MsgType.EnemyHuuliReq, w =>
                                                             {
                                                                 w.Write((short)stage);
                                                                 w.Write((float)NetManager.Now);
                                                                 w.Write((byte)Math.Min(count, 255));
                                                                 w.Write((ushort)type);
                                                             }), true);
        Plugin.Log.LogInfo($"[enemy] client: Huuli artifact -> host spawns {count} {(EEnemy)type} around me");
    }

    /// <summary>
    /// A puppet removed by the game is forgotten and marked recently gone, so later snapshots for
    /// its id do not request a resync.
    /// </summary>
    public static void ClientOnRemoved(Enemy e)
    {
        if (!PupByPtr.TryGetValue(e.Pointer, out Puppet p)) return;
        PupByPtr.Remove(p.Ptr);
        PupById.Remove(p.Id);
        RecentGone[p.Id] = NetManager.Now;
        EndSkillReplay(p);
    }

    /// <summary>
    /// Handles only the enemy message range, which assumes EnemySpawn to EnemyHuuliReq are
    /// contiguous in MsgType. After reading the shared header, the host handles only client
    /// requests and a client only host messages. Any exception is logged for that message alone.
    /// </summary>
    private static void OnMessage(ulong from, byte type, BinaryReader r)
    {
        if (type < (byte)MsgType.EnemySpawn || type > (byte)MsgType.EnemyHuuliReq) return;
        try
        {
            int stage = r.ReadInt16();
            float hostTime = r.ReadSingle();
            int count = r.ReadByte();
            MsgType t = (MsgType)type;
            if (Net.IsHost)
            {
                if (!HostActive) return;
                switch (t)
                {
                    case MsgType.EnemyHitReq: HostOnHitReq(from, stage, r, count); break;
                    case MsgType.EnemyKnockReq: HostOnKnockReq(stage, r, count); break;
                    case MsgType.EnemyResyncReq: HostOnResyncReq(from, stage); break;
                    case MsgType.EnemyHuuliReq: HostOnHuuliReq(from, stage, r, count); break;
                }
                return;
            }
            if (!ClientActive) return;
            switch (t)
            {
                case MsgType.EnemySpawn: ClientOnSpawn(stage, hostTime, r, count); break;
                case MsgType.EnemySnap: ClientOnSnap(stage, hostTime, r, count); break;
                case MsgType.EnemyGone: ClientOnGone(stage, r, count); break;
                case MsgType.EnemyHp: ClientOnHp(stage, r, count); break;
                case MsgType.EnemyClear: ClientOnClear(stage); break;
                case MsgType.EnemyAttack: ClientOnAttack(stage, r, count); break;
                case MsgType.EnemyFlags: ClientOnFlags(stage, r, count); break;
                case MsgType.EnemyBoss: ClientOnBoss(stage, r, count); break;
                case MsgType.EnemyLootbug: ClientOnLootbug(stage, r, count); break;
                case MsgType.EnemyHealXfer: ClientOnHeal(stage, r, count); break;
                case MsgType.EnemySkill: ClientOnSkill(stage, r, count); break;
            }
        }
        catch (Exception e) { Plugin.Log.LogError($"[enemy] message {type} from {from}: " + e); }
    }

    private const byte FlagObjective = 1;
    private const byte FlagTargetable = 2;

    /// <summary>
    /// Host records indexed three ways (native pointer, wire id and animator pointer). HostList
    /// gives the order for snapshots and round-robin retargeting.
    /// </summary>
    private static readonly Dictionary<IntPtr, HostRec> HostByPtr = [];
    private static readonly Dictionary<ushort, HostRec> HostById = [];
    private static readonly Dictionary<IntPtr, HostRec> HostByAnim = [];
    private static readonly List<HostRec> HostList = [];
    /// <summary>
    /// One anchor per peer, kept across resets and reused by GetAnchor.
    /// </summary>
    private static readonly Dictionary<ulong, Anchor> Anchors = [];
    /// <summary>
    /// Rebuilt every host tick, with the host player at index 0.
    /// </summary>
    private static readonly List<Participant> Parts = [];
    private static readonly List<(ulong Peer, Vector3 Pos, bool Visible)> ProxyTmp = [];
    /// <summary>
    /// Starts at 1 because AllocId never issues 0.
    /// </summary>
    private static ushort _nextId = 1;
    /// <summary>
    /// int.MinValue means no stage is tracked; the same sentinel is used for _clientStage.
    /// </summary>
    private static int _hostStage = int.MinValue;
    private static int _swarmDepth;
    private static int _spawnAtDepth;
    private static Player _savedSpawnerPlayer;
    private static bool _spawnerPlayerSwapped;
    private static int _rrParticipant;
    private static bool _hostWasActive;
    private static double _nextSnap, _nextHp;
    private static int _retargetCursor;

    /// <summary>
    /// Host-side state for one shared enemy: identity, targeting, the last values sent and dirty
    /// flags.
    /// </summary>
    private sealed class HostRec
    {
        public ushort Id;
        public Enemy E;
        public IntPtr Ptr, AnimPtr;
        public Transform Tr;
        public int Type;
        public sbyte Scale;
        public bool Retarget, PlayerOnly;
        public bool Boss;
        public Assets.Scripts.EnemyBehaviours.EnemyBehaviourDreadnought Dread;
        public EnemyBehaviourArbalest Arb;
        public List<AISkill> Skills;
        /// <summary>
        /// Zero until Retarget first sets a target; PointAtHost and RetargetAwayFromUnusable skip
        /// zero.
        /// </summary>
        public IntPtr TargetPtr = IntPtr.Zero;
        public Player SwapPlayer;
        public bool HpDirty;
        public byte Flags;
        public int Frame;
        /// <summary>
        /// Counts attack animations; only its low two bits are sent in snapshots.
        /// </summary>
        public byte AttackSeq;
        /// <summary>
        /// Last quantized values sent, compared in HostSnapshot to detect change.
        /// </summary>
        public short QX, QY, QZ;
        public byte QYaw, QFlags;
        public int Unchanged;
        public double LastSent;
        public double SpawnedAt;
        public int ListIndex;
    }

    private static Batch _bSpawn, _bSnap, _bGone, _bHp, _bResyncSpawn, _bAttack, _bFlags, _bResyncFlags, _bLoot, _bResyncLoot, _bHeal;
    private static Batch _bSkill;
    private static ushort[] _hostBossIds;
    private static int _hostBossObjType;
    private static int _hostFireDepth;
    /// <summary>
    /// Lootbug events in the order they happened; _hostLootSent marks how many have been broadcast.
    /// </summary>
    private static readonly List<(IntPtr, bool)> HostLoot = [];
    private static int _hostLootSent;
    /// <summary>
    /// Attack indexes from here up to 254 refer to boss skills rather than weapon handlers.
    /// </summary>
    private const int SkillHandlerBase = 128;
    internal const byte SkillFireballFan = 1, SkillGroundSpike = 2;

    /// <summary>
    /// A hidden dummy standing in for a remote peer as an enemy target; Usable is false while the
    /// peer's proxy is not visible.
    /// </summary>
    private sealed class Anchor
    {
        public ulong Peer;
        public GameObject Go;
        public Player Dummy;
        public IntPtr Ptr;
        public Vector3 Pos;
        public bool Usable;
    }

    /// <summary>
    /// One possible target for this tick; A is null for the host player.
    /// </summary>
    private struct Participant
    {
        public Player Ent;
        public IntPtr Ptr;
        public Vector3 Pos;
        public Anchor A;
        public bool Skip;
    }

    /// <summary>
    /// Pointers of all dummies created, used by IsDummy.
    /// </summary>
    private static readonly HashSet<IntPtr> DummyPtrs = [];

    private static readonly Dictionary<ushort, Puppet> PupById = [];
    private static readonly Dictionary<IntPtr, Puppet> PupByPtr = [];
    /// <summary>
    /// Client-side state for one host enemy, including a four-sample snapshot buffer.
    /// </summary>
    private sealed class Puppet
    {
        public ushort Id;
        public Enemy E;
        public IntPtr Ptr;
        public Transform Tr;
        public StatusEffectHandler Seh;
        public bool SehBroken;
        public readonly double[] T = new double[4];
        public readonly Vector3[] P = new Vector3[4];
        public readonly float[] Y = new float[4];
        /// <summary>
        /// Number of valid samples, 0 to 4.
        /// </summary>
        public int N;
        public byte AttackSeq;
        public bool HaveAttackSeq;
        public Vector3 Shown;
        public float ShownYaw;
        public int MeleeArmed;
        public double MeleeArmedUntil;
        public List<AISkill> Skills;
        public AISkill SkillRef;
        public double SkillUntil;
        public Player SkillOrigPlayer;
    }
    /// <summary>
    /// Summed hit damage per (id, damage type, crit, source), sent at the next flush.
    /// </summary>
    private static readonly Dictionary<(ushort, byte, byte, byte), long> PendingHits = [];
    private static readonly List<(ushort, Vector3, float, float, float)> PendingKnocks = [];
    private static readonly HashSet<int> FailedTypes = [];
    /// <summary>
    /// Id to the local time it left; kept for 3 s.
    /// </summary>
    private static readonly Dictionary<ushort, double> RecentGone = [];
    /// <summary>
    /// Pointer to time of death; kept for 2 s.
    /// </summary>
    private static readonly Dictionary<IntPtr, double> RecentDeadPtr = [];
    private static readonly List<IntPtr> PtrTmp = [];
    private static GameObject _aimGo;
    private static Player _aimDummy;
    private static int _stAttackSent, _stAttackReplayed, _stAttackBlocked, _stDoUpdateErrors;
    private static int _stSkillReplayed;
    private static int _lootReplayDepth;
    private static int _healReplayDepth;
    private static int _puppetAoeDepth;
    /// <summary>
    /// Ids whose spawn failed; snapshots and flags for them are ignored.
    /// </summary>
    private static readonly HashSet<ushort> IgnoredIds = [];
    private static readonly Dictionary<ushort, byte> PendingFlags = [];
    private static int _clientStage = int.MinValue;
    /// <summary>
    /// NaN until the first host timestamp arrives.
    /// </summary>
    private static double _clockOffset = double.NaN;
    /// <summary>
    /// _unknownSince is -1 while no unknown id is waiting; the resync times are 0 once fired.
    /// </summary>
    private static double _unknownSince = -1, _nextFlush, _resyncAt, _resyncAt2, _lastResync;
    private static readonly List<Puppet> PupTmp = [];
    private static readonly List<ushort> IdTmp = [];
    private static Batch _bHit, _bKnock;
    /// <summary>
    /// Lootbug event indexes already replayed on this map.
    /// </summary>
    private static readonly HashSet<int> LootSeen = [];
    private static readonly List<Puppet> SkillPuppets = [];
    private static readonly Dictionary<ulong, (GameObject, Player)> PeerAims = [];

    /// <summary>
    /// Fixed delegate instances: Batch.Add compares sinks by reference, so reusing one instance
    /// keeps entries in the same packet.
    /// </summary>
    private static readonly Action<byte[]> SinkBroadcastReliable = b => Net.Broadcast(b, true);
    private static readonly Action<byte[]> SinkBroadcastUnreliable = b => Net.Broadcast(b, false);
    private static readonly Action<byte[]> SinkHostReliable = b => Net.SendToHost(b, true);
    private static readonly Action<byte[]> SinkHostUnreliable = b => Net.SendToHost(b, false);
    /// <summary>
    /// Broadcasts snapshots unreliably and counts packets for StatLog.
    /// </summary>
    private static readonly Action<byte[]> SinkSnap = b =>
                                                      {
                                                          _stSnapPkts++;
                                                          Net.Broadcast(b, false);
                                                      };

    private static int _stSpawnSent, _stSnapPkts, _stGoneSent, _stHitsApplied, _stHitsSent;
    private static int _stSkillSent, _stHuuliSpawned;
    private static int _stPupSpawned, _stPupDied, _stSpawnFail, _stUnknown;
    private static double _nextStatLog;
    private static ushort[] _pendingBossIds;
    private static int _pendingBossObjType;
    private static double _pendingBossUntil;
    private static string _appliedBossKey;
    private static int _bossReplayDepth;
    private static int _puppetSpawnDepth;
    private static int _stSpawnAtBlocked;
    private static double _nextPrune;
    private static int _replayDepth;

    /// <summary>
    /// Collects fixed-size entries of one message type into a packet. The header is written on the
    /// first entry, and the count byte at index 7 is filled in on Flush.
    /// </summary>
    private sealed class Batch
    {
        private readonly MsgType _type;
        private readonly int _max;
        private readonly MemoryStream _ms = new(MaxPacket + 64);
        private readonly BinaryWriter _w;
        private int _count;
        private Action<byte[]> _sink;

        /// <summary>
        /// The per-packet limit is capped at 255 because the count is one byte. Spawn entries allow
        /// (1100-8)/24 = 45, while 3-byte flag entries would allow 364 and are capped.
        /// </summary>
        public Batch(MsgType type, int entrySize)
        {
            _type = type;
            _max = Math.Min(255, (MaxPacket - HeaderSize) / entrySize);
            _w = new(_ms);
        }

        public int Count => _count;

        /// <summary>
        /// Flushes first if the packet is full or the sink differs, then starts a new header if
        /// empty. The caller writes exactly one entry to the returned writer.
        /// </summary>
        public BinaryWriter Add(int stage, Action<byte[]> sink)
        {
            if (_count > 0 && (_count >= _max || _sink != sink))
                Flush();
            if (_count == 0)
            {
                _ms.SetLength(0);
                _w.Write((byte)_type);
                _w.Write((short)stage);
                _w.Write((float)NetManager.Now);
                _w.Write((byte)0);
                _sink = sink;
            }
            _count++;
            return _w;
        }

        /// <summary>
        /// Copies the stream, writes the entry count into the header, clears the batch state, then
        /// sends. Send errors are logged, and the entries are not kept.
        /// </summary>
        public void Flush()
        {
            if (_count == 0) return;
            _w.Flush();
            byte[] b = _ms.ToArray();
            b[7] = (byte)_count;
            _count = 0;
            Action<byte[]> s = _sink;
            _sink = null;
            try { if (s != null) s(b); }
            catch (Exception e) { Plugin.Log.LogError($"[enemy] send {_type}: {e.Message}"); }
        }

        /// <summary>
        /// Discards queued entries without sending; the next Add truncates the stream.
        /// </summary>
        public void Drop()
        {
            _count = 0;
            _sink = null;
        }
    }
}
