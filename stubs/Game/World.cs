// Stand-in for the game's world (Deep Rock Galactic: Survivor): map and blocks, pickups, activation zones, supply pods, egg sacks, objectives, weapon projectiles and explosions, minimap.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MapGenerator { }
public partial class MineableBlock { }
public partial class RegeneratingRockBlock { }
public partial class PickupSpawner { }
public partial class LevelPickup { public enum EState { eWaitingForPlayer } }
public partial class ActivationZone { public enum EState { eActivated } public enum ERewardType { } }
public partial class SupplyPod { public enum EState { Landing, Idle, eWaitingAccess, eOpened } }
public partial class MapEggSack { }
public partial class LevelObjectiveTracker { }
public partial class LevelObjective { public enum EType { } }
public partial class ObjectiveProgress { }
public partial class PointExtractionHandler { }
public partial class DropPod { }
public partial class Projectile { }
public partial class ExplosionHandler { }
public partial class BeamWeaponHandler { }
public partial class UIMinimap { }
namespace Assets.Scripts.VFXSystem { public partial class VFXAssetGeneric { } }
