namespace DRGSMultiplayer.Net;

/// <summary>First byte of every wire message. Below 10: connection (NetManager keeps them); 10 and up go to
/// the features' OnMessage, which filter by range: enemies 30-44, objectives 90-92, world objects 130-138.</summary>
public enum MsgType : byte
{
    Hello = 1, Welcome, Heartbeat, Disconnect, PeerJoined, PeerLeft,

    PlayerState = 10, PlayerLook, RunStart, StageEvent,
    GateReady = 20, GateProceed, GateStatus, PlayerDowned, ReviveProgress, Revive, RunLost, RunLeft,

    EnemySpawn = 30, EnemySnap, EnemyGone, EnemyHp, EnemyClear, EnemyAttack, EnemyFlags, EnemyBoss,
    EnemyLootbug, EnemyHealXfer, EnemySkill, EnemyHitReq, EnemyKnockReq, EnemyResyncReq, EnemyHuuliReq,

    TerrainEdit = 50, TerrainResync,
    WeaponFx = 60,
    MissionLayout = 70,
    ObjectiveContrib = 90, ObjectiveState, ObjectivePod,
    SmokePing = 110, SmokePong,
    ZoneSpawn = 130, ZoneActivated, ZoneDone, PodUse, PodLeave, PickupClaim, PickupTaken, SackTriggerReq, SackTrigger,
}
