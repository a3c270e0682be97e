/*
 * Keeps the host's shared enemies and replays boss skills on clients. Track gives a live enemy an
 * id, works out its boss and target details, sends its spawn entry reliably, and only then indexes
 * the record in HostList, HostByPtr, HostById and HostByAnim. RemoveRec undoes all four indexes.
 * WriteLoot looks up lootbug ids through HostByPtr. ReplaySkill runs on a client puppet and may
 * point the enemy's player at another peer's aim object for the skill.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DRGSMultiplayer.Net;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace DRGSMultiplayer.Game;

internal static partial class EnemySync
{
    /// <summary>
    /// Runs before the class is first used, so DummyPlayer is registered with IL2CPP before any
    /// instance of it can be made.
    /// </summary>
    static EnemySync() => ClassInjector.RegisterTypeInIl2Cpp<DummyPlayer>();

    // The Player put on target anchors and aim objects: enemies chase or aim at it in place of a remote dwarf.
    private sealed class DummyPlayer : Player { public DummyPlayer(IntPtr ptr) : base(ptr) { } }

    // HOST: shares a live enemy with the clients (record, id, spawn entry). Returns whether it is now tracked.
    private static bool Track(Enemy e, EnemySpawner.EEnemyScaleMode scaleMode)
    {
        // A null enemy or one already tracked by pointer returns false, so calling Track twice for
        // the same enemy does nothing.
        if (e == null || HostByPtr.ContainsKey(e.Pointer)) return false;
        ushort id = AllocId();
        // Id 0 means no id is free; lootbug entries also use 0 for "not shared".
        if (id == 0)
        {
            Plugin.Log.LogWarning("[enemy] host: no free enemy id, not shared");
            return false;
        }
        HostRec rec = new() { Id = id, E = e, Ptr = e.Pointer, Type = (int)e.ID, Scale = (sbyte)scaleMode, SpawnedAt = NetManager.Now, Frame = Time.frameCount };
        try
        {
            rec.Tr = e.transform;
            BaseEnemyBehaviour b = e.behaviour;
            if (b != null)
            {
                rec.Dread = b.TryCast<Assets.Scripts.EnemyBehaviours.EnemyBehaviourDreadnought>();
                rec.Arb = b.TryCast<EnemyBehaviourArbalest>();
            }
            // Only a Dreadnought or Arbalest behaviour marks the record as a boss.
            rec.Boss = rec.Dread != null || rec.Arb != null;
            rec.Retarget = b != null && b.target != null;
            Player pl = e.player;
            rec.PlayerOnly = !rec.Retarget && pl != null;
            if (pl != null && IsDummy(pl.Pointer)) rec.SwapPlayer = pl;
            // The behaviour's target wins; otherwise the enemy's player; otherwise zero.
            // PlayerOnly is set only in the middle case.
            rec.TargetPtr = rec.Retarget ? b.target.Pointer : pl != null ? pl.Pointer : IntPtr.Zero;
            Assets.Scripts.EnemyAnimator anim = e.enemyAnimator;
            if (anim != null) rec.AnimPtr = anim.Pointer;
            rec.Flags = ReadFlags(e, 0);
            WriteSpawn(rec, _bSpawn, SinkBroadcastReliable);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[enemy] host: cannot share {e.ID}: {ex.Message}");
            return false;
        }
        // The record is indexed only after its spawn entry is written, so a failed write leaves
        // nothing behind. ListIndex makes removal constant-time.
        rec.ListIndex = HostList.Count;
        HostList.Add(rec);
        HostByPtr[rec.Ptr] = rec;
        HostById[id] = rec;
        if (rec.AnimPtr != IntPtr.Zero) HostByAnim[rec.AnimPtr] = rec;
        _stSpawnSent++;
        return true;
    }

    // HOST: forgets a shared enemy (swap-remove from HostList, keeping ListIndex right).
    private static void RemoveRec(HostRec rec)
    {
        HostByPtr.Remove(rec.Ptr);
        HostById.Remove(rec.Id);
        if (rec.AnimPtr != IntPtr.Zero) HostByAnim.Remove(rec.AnimPtr);
        int i = rec.ListIndex, last = HostList.Count - 1;
        // A record not found at its ListIndex is dropped from the maps but leaves HostList
        // unchanged.
        if (i < 0 || i > last || !ReferenceEquals(HostList[i], rec)) return;
        // Example: with [A,B,C], removing A (i=0, last=2) moves C to slot 0, sets its ListIndex to
        // 0 and drops slot 2, giving [C,B].
        HostList[i] = HostList[last];
        HostList[i].ListIndex = i;
        HostList.RemoveAt(last);
    }

    // Lootbug entry: u16 index, u16 id of the lootbug's record (0 if not shared), u8 golden.
    private static void WriteLoot(int index, Batch b, Action<byte[]> sink)
    {
        (IntPtr ptr, bool golden) = HostLoot[index];
        ushort id = ptr != IntPtr.Zero && HostByPtr.TryGetValue(ptr, out HostRec r) ? r.Id : (ushort)0;
        BinaryWriter w = b.Add(_hostStage, sink);
        w.Write((ushort)index);
        w.Write(id);
        w.Write((byte)(golden ? 1 : 0));
    }

    // CLIENT: the puppet starts the boss skill the host's boss started, aimed at the same dwarf.
    private static void ReplaySkill(Puppet p, byte kind, int idx, ulong peer, Vector3 aim)
    {
        Enemy e = p.E;
        if (e == null || e.state == Enemy.EEnemyState.Dead) return;
        List<AISkill> sk = PuppetSkills(p);
        AISkill s = idx < sk.Count ? sk[idx] : null;
        if (s == null) return;
        // The kind sent by the host must match the skill type at that index; otherwise the replay
        // is ignored.
        bool match = kind == SkillFireballFan ? s.TryCast<AIFireballFanSkill>() != null
                   : kind == SkillGroundSpike && s.TryCast<AIGroundSpikeSkill>() != null;
        if (!match) return;
        EndSkillReplay(p);
        Player target = e.player;
        // To aim at another peer, the original player is saved in SkillOrigPlayer and the enemy's
        // player is swapped for that peer's aim object.
        if (peer != Net.LocalId)
        {
            target = GetPeerAim(peer, aim);
            if (target == null) return;
            p.SkillOrigPlayer = e.player;
            e.player = target;
        }
        if (target != null) s.target = target;
        // The depth is counted while Activate runs and is restored even if it throws.
        _replayDepth++;
        try { s.Activate(); }
        finally { _replayDepth--; }
        p.SkillRef = s;
        p.SkillUntil = NetManager.Now + 10.0;
        if (!SkillPuppets.Contains(p)) SkillPuppets.Add(p);
        _stSkillReplayed++;
    }
}
