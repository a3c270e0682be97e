// Stand-in for the game's enemy side (Deep Rock Galactic: Survivor): spawner, enemies, their AI, weapons, skills and bosses.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Enemy { public enum EEnemyState { Alive, Dead } }
public partial class EnemySpawner { public enum EEnemyScaleMode { Default } }
public enum EEnemy { }
public partial class AISkill { }
public partial class WeaponHandler { }
public partial class StatusEffectHandler { }
public partial class StageBossSpawnArgs { }
public partial class LootBugSpawnArgs { }
public partial class HealthTransferEventArgs { }
public partial class SpawnHuuliArtifactData { }
public partial class Entity { }
public enum EDamageType { }
public enum EDamageSource { }
public partial class EnemyBehaviourArbalest { }
public partial class EggHuntMissionHandler { }

namespace Assets.Scripts { public partial class EnemyAnimator { } }
namespace Assets.Scripts.SkillSystem
{
    public partial class AIWeaponHandler { }
    public partial class AIProjectileHandler { }
    public partial class MeleeWeaponSkillHandler { }
}
namespace Assets.Scripts.EnemyBehaviours
{
    public partial class EnemyBehaviourDreadnought { }
    public partial class EnemyBehaviourLootGoblin { }
}
namespace Assets.Scripts.LevelObjectives.Handlers { public partial class EliminationMissionHandler { } }
