// Stand-in for the game's enemy side (Deep Rock Galactic: Survivor): spawner, enemies, their AI, weapons, skills and bosses.
using System;
using System.Collections.Generic;
using Assets.Scripts;
using Assets.Scripts.EnemyBehaviours;
using Assets.Scripts.SkillSystem;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using EnemyList = Il2CppSystem.Collections.Generic.List<Enemy>;

public enum EEnemy { Grunt, LootBug, GoldenLootBug, Huuli, Dreadnought, Arbalest }
public enum EDamageType { Kinetic, Explosive }
public enum EDamageSource { Weapon, Enemy }

// What can be hit: the dwarves (IsPlayer) and the enemies.
public partial class Entity : MonoBehaviour
{
    public bool IsPlayer;
    public Entity() => IsPlayer = this is Player;
    public Entity(IntPtr pointer) : base(pointer) => IsPlayer = this is Player;
}

public partial class Enemy : Entity
{
    public enum EEnemyState { Alive, Dead }

    public EEnemy ID;
    public EEnemyState state;
    public long currentHp, maxHp;
    public float speed;
    public Player player;
    public EnemySpawner spawner;
    public BaseEnemyBehaviour behaviour;
    public EnemyAnimator enemyAnimator;
    public UnityEngine.AI.NavMeshAgent agent;
    public StatusEffectHandler statusEffectHandler;
    public bool isObjectiveTarget;
    public bool IsTargetable { get; private set; } = true;

    // The spawner has placed the enemy: it is alive at full health.
    public void OnSpawn(EnemySpawner.EEnemyScaleMode scaleMode)
    {
        state = EEnemyState.Alive;
        currentHp = maxHp;
        if (behaviour is EnemyBehaviourLootGoblin && ID != EEnemy.Huuli)
            CoreGameEvents.TriggerLootBugSpawned(new LootBugSpawnArgs(this, ID == EEnemy.GoldenLootBug));
    }

    // Returns whether the damage was taken; at 0 hp the enemy dies.
    public bool TakeDamage(long damage, bool isCrit, EDamageType damageType, bool showNumber, EDamageSource source, Entity attacker)
    {
        if (state == EEnemyState.Dead || !IsTargetable) return false;
        currentHp = Math.Max(0, currentHp - damage);
        if (currentHp == 0) Die(damageType, 0f, true);
        return true;
    }

    // Another enemy's attack hits this one.
    public bool TakeFriendlyFire(long damage, Enemy attacker)
        => TakeDamage(damage, false, EDamageType.Kinetic, false, EDamageSource.Enemy, attacker);

    public void Heal(long amount) => currentHp = Math.Min(maxHp, currentHp + amount);

    // A healer enemy moves health to another: the receiver heals, the healer takes the damage.
    public void TransferHealth(Enemy receiver, long amount)
    {
        var args = new HealthTransferEventArgs { Healer = this, Receiver = receiver, HealAmount = amount, DamageMount = amount };
        CoreGameEvents.TriggerPreHealthTransferEvent(args);
        receiver.Heal(args.HealAmount);
        TakeFriendlyFire(args.DamageMount, this);
    }

    public void Die(EDamageType damageType, float despawnDelay, bool dropLoot)
    {
        state = EEnemyState.Dead;
        Remove();
    }

    public void DeSpawn() => Remove();

    private void Remove()
    {
        if (spawner != null) spawner.enemies.Remove(this);
        Destroy(gameObject);
    }

    public void Knockback(Vector3 direction, float force, float duration, float resistance)
    {
        Vector3 d = direction.normalized * (force * duration * (1f - Mathf.Clamp01(resistance)));
        transform.position += new Vector3(d.x, 0f, d.z);
    }

    public void SetAgentEnabled(bool enabled) { if (agent != null) agent.enabled = enabled; }
    public void SetObjectiveTarget(bool on) => isObjectiveTarget = on;
    public void SetIsTargetable(bool on) => IsTargetable = on;

    public void DoUpdate(float dt)
    {
        if (state == EEnemyState.Alive && behaviour != null) behaviour.DoUpdate(dt);
    }
}

// The game controller's enemy spawner, created with it.
public partial class GameController
{
    public EnemySpawner enemySpawner;

    void Awake()
    {
        enemySpawner = new GameObject("EnemySpawner").AddComponent<EnemySpawner>();
        enemySpawner.gc = this;
    }
}

public partial class EnemySpawner : MonoBehaviour
{
    public enum EEnemyScaleMode { Default }

    public GameController gc;
    public EnemyList enemies = new();
    public EnemyList Enemies => enemies;
    public Player player;
    public float waveInterval = 60f, waveTimer;
    public int waveSize = 3;
    private readonly Dictionary<EEnemy, Enemy> _prefabs = new();
    private readonly System.Random _rng = new();

    // In a stage: the game's own waves (a swarm around the player every waveInterval seconds), then every enemy's AI.
    public void Update()
    {
        if (player == null || gc.State != GameController.EGameState.InLevel) return;
        float dt = Time.deltaTime;
        waveTimer -= dt;
        if (waveTimer <= 0f)
        {
            waveTimer = waveInterval;
            Spawn(GetPrefab(EEnemy.Grunt), waveSize, true, EEnemyScaleMode.Default, 0);
        }
        foreach (Enemy e in enemies.ToArray())
            if (e != null) e.DoUpdate(dt);
    }

    // The spawner follows the level: in a stage (or paused in it) it spawns around the stage's dwarf; when the level
    // is over (drop pod, shop, end of the run) its enemies go.
    void LateUpdate()
    {
        if (gc == null) return;
        if (gc.State is GameController.EGameState.InLevel or GameController.EGameState.Paused
            or GameController.EGameState.LevelUp or GameController.EGameState.OptionsMenu)
        {
            if (player == null) { player = gc.player; waveTimer = waveInterval; }
            return;
        }
        if (player == null) return;
        player = null;
        foreach (Enemy e in enemies.ToArray()) if (e != null) Destroy(e.gameObject);
        enemies.Clear();
    }

    // The prefab of an enemy type: an inactive template that is not in the level.
    public Enemy GetPrefab(EEnemy id)
    {
        if (_prefabs.TryGetValue(id, out Enemy p) && p != null) return p;
        var go = new GameObject(id + " (prefab)");
        go.SetActive(false);
        p = go.AddComponent<Enemy>();
        p.ID = id;
        return _prefabs[id] = p;
    }

    public EnemyList Spawn(Enemy prefab, int count, bool aroundPlayer, EEnemyScaleMode scaleMode, int wave)
    {
        var list = new EnemyList();
        for (int i = 0; i < count; i++)
        {
            Vector3 pos = player != null ? player.transform.position : Vector3.zero;
            if (aroundPlayer && !TryGetPositionAroundPlayer(8f, ref pos, 25)) continue;
            Enemy e = SpawnAt(prefab, pos, scaleMode);
            if (e != null) list.Add(e);
        }
        return list;
    }

    public Enemy SpawnAt(Enemy prefab, Vector3 position, EEnemyScaleMode scaleMode) => SpawnAt(prefab.ID, position, scaleMode);

    public Enemy SpawnAt(EEnemy id, Vector3 position, EEnemyScaleMode scaleMode)
    {
        var go = new GameObject(id.ToString());
        go.transform.position = position;
        Enemy e = go.AddComponent<Enemy>();
        e.ID = id;
        e.spawner = this;
        e.player = player;
        e.enemyAnimator = go.AddComponent<EnemyAnimator>();
        e.statusEffectHandler = go.AddComponent<StatusEffectHandler>();
        e.agent = go.AddComponent<UnityEngine.AI.NavMeshAgent>();
        (e.maxHp, e.speed) = id switch
        {
            EEnemy.Grunt => (100L, 2f), EEnemy.LootBug => (200L, 1.5f),
            EEnemy.GoldenLootBug => (400L, 1.5f), EEnemy.Huuli => (300L, 1.5f), EEnemy.Dreadnought => (5000L, 1f), _ => (4000L, 1f),
        };
        BaseEnemyBehaviour b = id switch
        {
            EEnemy.Dreadnought => go.AddComponent<EnemyBehaviourDreadnought>(),
            EEnemy.Arbalest => go.AddComponent<EnemyBehaviourArbalest>(),
            EEnemy.LootBug or EEnemy.GoldenLootBug or EEnemy.Huuli => go.AddComponent<EnemyBehaviourLootGoblin>(),
            _ => go.AddComponent<BaseEnemyBehaviour>(),
        };
        b.owner = e;
        b.target = player;
        e.behaviour = b;
        if (id is EEnemy.Grunt or EEnemy.Dreadnought) b.AddWeapon(go.AddComponent<MeleeWeaponSkillHandler>(), 1.5f, 1.5f, 1);
        if (id is EEnemy.Arbalest) b.AddWeapon(go.AddComponent<AIProjectileHandler>(), 10f, 3f, 1);
        if (id is EEnemy.Dreadnought or EEnemy.Arbalest) b.phases = BaseEnemyBehaviour.Phases(e);
        e.OnSpawn(scaleMode);
        enemies.Add(e);
        return e;
    }

    // A free spot 1-2 times minDistance from the player (the stand-in's level has no obstacles).
    public bool TryGetPositionAroundPlayer(float minDistance, ref Vector3 position, int attempts)
    {
        if (player == null || attempts <= 0) return false;
        double angle = _rng.NextDouble() * Math.PI * 2, r = minDistance * (1 + _rng.NextDouble());
        position = player.transform.position + new Vector3((float)(Math.Cos(angle) * r), 0f, (float)(Math.Sin(angle) * r));
        return true;
    }
}

// An enemy's AI: walks toward its target and uses its weapons when in range; a boss also uses the skills of its phases.
public partial class BaseEnemyBehaviour : MonoBehaviour
{
    public enum EnemyState { Idle, Walk }

    public Enemy owner;
    public Player target;
    public Il2CppSystem.Collections.Generic.List<AIWeaponHandler> weaponHandlers = new();
    public Il2CppReferenceArray<AIPhase> phases;
    public AISkill activeSkill;

    public void AddWeapon(AIWeaponHandler h, float range, float interval, long damage)
    {
        h.owner = owner;
        h.range = range;
        h.interval = interval;
        h.damage = damage;
        weaponHandlers.Add(h);
    }

    public void DoUpdate(float dt)
    {
        Player t = target != null ? target : owner.player;
        if (t == null) return;
        Vector3 to = t.transform.position - transform.position;
        to.y = 0f;
        float dist = to.magnitude;
        if (owner.agent == null || owner.agent.enabled) Walk(to, dist, dt);
        foreach (AIWeaponHandler h in weaponHandlers)
        {
            h.cooldown -= dt;
            if (h.cooldown <= 0f && dist <= h.range) { h.cooldown = h.interval; h.ActivateWeapon(); }
        }
        TickSkills(dt);
    }

    protected virtual void Walk(Vector3 to, float dist, float dt)
    {
        if (dist <= 1f) return;
        transform.position += to * (Mathf.Min(owner.speed * dt, dist - 1f) / dist);
        transform.rotation = Quaternion.Euler(0f, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 0f);
    }

    // A boss's skill phases: a fireball fan above half health, then the fan and ground spikes.
    public static Il2CppReferenceArray<AIPhase> Phases(Enemy e)
    {
        var fan = e.gameObject.AddComponent<AIFireballFanSkill>();
        fan.projectileHandler = e.gameObject.AddComponent<AIProjectileHandler>();
        fan.projectileHandler.owner = e;
        var spike = e.gameObject.AddComponent<AIGroundSpikeSkill>();
        foreach (AISkill s in new AISkill[] { fan, spike }) { s.owner = e; s.target = e.player; }
        var p0 = new AIPhase();
        p0.AllSkills.Add(new AISkill[] { fan });
        var p1 = new AIPhase();
        p1.AllSkills.Add(new AISkill[] { fan, spike });
        return new AIPhase[] { p0, p1 };
    }

    // Bosses use the skills of their phase in turn, one at a time.
    void TickSkills(float dt)
    {
        if (phases == null || (activeSkill != null && activeSkill.IsExecuting)) return;
        activeSkill = null;
        skillCooldown -= dt;
        if (skillCooldown > 0f || phases.Length == 0) return;
        skillCooldown = 6f;
        int phase = owner.currentHp * 2 > owner.maxHp || phases.Length < 2 ? 0 : 1;
        var skills = phases[phase].AllSkills[0];
        AISkill s = skills[_nextSkill++ % skills.Length];
        activeSkill = s;
        s.Activate();
    }

    public float skillCooldown = 4f;
    private int _nextSkill;
}

public partial class AIPhase : Il2CppSystem.Object
{
    public Il2CppSystem.Collections.Generic.List<Il2CppReferenceArray<AISkill>> AllSkills = new();
}

public partial class EnemyBehaviourArbalest : BaseEnemyBehaviour { }

// A boss skill: starts, performs its attack after a wind-up, and is executing until its duration ends.
public partial class AISkill : MonoBehaviour
{
    public Enemy owner;
    public Player target;
    public bool IsExecuting;
    public float windup = 1f, duration = 2f;
    private float _elapsed;
    private bool _performed;

    public virtual void Activate()
    {
        IsExecuting = true;
        _elapsed = 0f;
        _performed = false;
    }

    public void Update()
    {
        if (!IsExecuting) return;
        _elapsed += Time.deltaTime;
        if (!_performed && _elapsed >= windup) { _performed = true; Perform(); }
        if (_elapsed >= duration) IsExecuting = false;
    }

    protected virtual void Perform() { }
}

// Fires a fan of fireballs through its projectile handler.
public partial class AIFireballFanSkill : AISkill
{
    public AIProjectileHandler projectileHandler;
    public override void Activate() => base.Activate();   // its own method, so that a patch on it leaves the other skills alone
    protected override void Perform() { if (projectileHandler != null) projectileHandler.ActivateWeapon(); }
}

// Spikes erupt from the ground where the target stood when the skill started: they hit the player and the enemies there.
public partial class AIGroundSpikeSkill : AISkill
{
    public float radius = 3f;
    public long damage = 5;
    private Vector3 _at;

    public override void Activate()
    {
        base.Activate();
        Player t = target != null ? target : owner.player;
        _at = t != null ? t.transform.position : owner.transform.position;
    }

    protected override void Perform() => Erupt();

    public void Erupt()
    {
        if (owner.player != null && Vector3.Distance(owner.player.transform.position, _at) <= radius) owner.player.TakeDamage(damage);
        if (owner.spawner == null) return;
        foreach (Enemy e in owner.spawner.enemies.ToArray())
            if (e != null && e != owner && Vector3.Distance(e.transform.position, _at) <= radius) e.TakeFriendlyFire(damage, owner);
    }
}

public partial class StatusEffectHandler : MonoBehaviour
{
    // Ticks the enemy's status effects (the stand-in applies none).
    public void DoUpdate(float dt) { }
}

// A player's weapon (owner) or an enemy's (enemyOwner).
public partial class WeaponHandler : MonoBehaviour
{
    public Entity owner;
    public Enemy enemyOwner;
}

public partial class StageBossSpawnArgs : Il2CppSystem.Object
{
    public EnemyList Bosses;
    public LevelObjective.EType ObjectiveType;
    public StageBossSpawnArgs(EnemyList bosses, LevelObjective.EType objectiveType) { Bosses = bosses; ObjectiveType = objectiveType; }
}

public partial class LootBugSpawnArgs : Il2CppSystem.Object
{
    public Enemy LootBug;
    public bool IsGolden;
    public LootBugSpawnArgs(Enemy lootBug, bool isGolden) { LootBug = lootBug; IsGolden = isGolden; }
}

public partial class HealthTransferEventArgs : Il2CppSystem.Object
{
    public Enemy Healer, Receiver;
    public long HealAmount, DamageMount;
}

public partial class CoreGameEvents
{
    public static event Action<StageBossSpawnArgs> StageBossSpawned;
    public static event Action<LootBugSpawnArgs> LootBugSpawned;
    public static event Action<HealthTransferEventArgs> PreHealthTransfer;
    public static void TriggerStageBossSpawned(StageBossSpawnArgs args) => StageBossSpawned?.Invoke(args);
    public static void TriggerLootBugSpawned(LootBugSpawnArgs args) => LootBugSpawned?.Invoke(args);
    public static void TriggerPreHealthTransferEvent(HealthTransferEventArgs args) => PreHealthTransfer?.Invoke(args);
}

// The artifact that spawns Huuli around the player.
public partial class SpawnHuuliArtifactData
{
    public Enemy HuuliPrefab;
    public int SpawnCount = 3;

    public void Apply(Player player, RunSettingsManager runSettings)
    {
        EnemySpawner spawner = HuuliPrefab != null ? UnityEngine.Object.FindFirstObjectByType<EnemySpawner>() : null;
        if (spawner == null) return;
        for (int i = 0; i < SpawnCount; i++)
        {
            Vector3 pos = default;
            if (spawner.TryGetPositionAroundPlayer(5f, ref pos, 25)) spawner.SpawnAt(HuuliPrefab, pos, EnemySpawner.EEnemyScaleMode.Default);
        }
    }
}

// Boss spawns of the mission handlers: the bosses appear near the player and the stage-boss event fires.
internal static class BossSpawn
{
    public static EnemyList Spawn(EnemySpawner spawner, EEnemy id, LevelObjective.EType objectiveType)
    {
        var bosses = new EnemyList();
        Vector3 pos = default;
        if (spawner == null || !spawner.TryGetPositionAroundPlayer(10f, ref pos, 25)) return bosses;
        Enemy e = spawner.SpawnAt(id, pos, EnemySpawner.EEnemyScaleMode.Default);
        if (e == null) return bosses;
        bosses.Add(e);
        CoreGameEvents.TriggerStageBossSpawned(new StageBossSpawnArgs(bosses, objectiveType));
        return bosses;
    }
}

public partial class EggHuntMissionHandler
{
    public EnemySpawner spawner;
    public void SpawnBoss() => BossSpawn.Spawn(spawner, EEnemy.Arbalest, LevelObjective.EType.Eggs);
}

namespace Assets.Scripts
{
    public partial class EnemyAnimator : MonoBehaviour
    {
        public void BeginAttackAnimation() { }   // the stand-in draws no animation
    }
}

namespace Assets.Scripts.SkillSystem
{
    // An enemy's weapon; the behaviour activates it when its cooldown is over and the target is in range.
    public partial class AIWeaponHandler : MonoBehaviour
    {
        public Enemy owner;
        public float range, interval, cooldown;
        public long damage;
        public virtual void ActivateWeapon() { }
    }

    // A ranged weapon: its shot at the owner's player starts the attack animation (the stand-in's shots hit nothing).
    public partial class AIProjectileHandler : AIWeaponHandler
    {
        public override void ActivateWeapon()
        {
            if (owner == null || owner.player == null) return;
            if (owner.enemyAnimator != null) owner.enemyAnimator.BeginAttackAnimation();
        }
    }

    // A melee swing: the attack frame hits the owner's player when in range.
    public partial class MeleeWeaponSkillHandler : AIWeaponHandler
    {
        public override void ActivateWeapon()
        {
            if (owner == null) return;
            if (owner.enemyAnimator != null) owner.enemyAnimator.BeginAttackAnimation();
            AttackFrame();
        }

        public void AttackFrame()
        {
            Player p = owner.player;
            if (p != null && Vector3.Distance(p.transform.position, owner.transform.position) <= range + 0.5f) p.TakeDamage(damage);
        }
    }
}

namespace Assets.Scripts.EnemyBehaviours
{
    public partial class EnemyBehaviourDreadnought : BaseEnemyBehaviour { }

    // Loot bugs and Huuli: from their start state they walk away from the player.
    public partial class EnemyBehaviourLootGoblin : BaseEnemyBehaviour
    {
        public EnemyState startState = EnemyState.Idle;

        protected override void Walk(Vector3 to, float dist, float dt)
        {
            if (startState == EnemyState.Walk && dist > 0.01f) transform.position -= to * (owner.speed * dt / dist);
        }
    }
}

namespace Assets.Scripts.LevelObjectives.Handlers
{
    public partial class EliminationMissionHandler
    {
        public EnemySpawner spawner;
        public void OnCoreLevelBegin() => BossSpawn.Spawn(spawner, EEnemy.Dreadnought, LevelObjective.EType.Elimination);
    }
}
