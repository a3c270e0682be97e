// Stand-in for the game's world (Deep Rock Galactic: Survivor): map and blocks, pickups, activation zones, supply pods, egg sacks, objectives, weapon projectiles and explosions, minimap.
using System;
using System.Collections.Generic;
using Assets.Scripts.LevelGeneration;
using Assets.Scripts.VFXSystem;
using UnityEngine;
using UnityEngine.UI;

// The level generator: a grid of mineable blocks (cell x, y at world (x, 0, y)), crates, egg sacks, the extraction point.
public partial class MapGenerator : MonoBehaviour
{
    public const int Size = 12;
    public readonly Dictionary<(int x, int y), MineableBlock> blocks = new();
    public int destroyedBlocks;
    GameObject _root;

    public void CreateMap()
    {
        if (_root != null)
        {
            foreach (var s in _root.GetComponentsInChildren<MapEggSack>(true)) s.OnDespawn();
            Destroy(_root);
        }
        blocks.Clear();
        destroyedBlocks = 0;
        _root = new GameObject("Map");
        for (int x = 0; x < Size; x++)
            for (int y = 0; y < Size; y++)
            {
                var go = new GameObject($"Block {x},{y}");
                go.transform.SetParent(_root.transform, false);
                go.transform.position = new Vector3(x, 0f, y);
                MineableBlock b = (x + y) % 5 == 0 ? go.AddComponent<MaterialBlock>()
                    : (x * y) % 7 == 3 ? go.AddComponent<RegeneratingRockBlock>() : go.AddComponent<RockBlock>();
                b.Setup(this, 100f, x, y);
                blocks[(x, y)] = b;
            }
        foreach (var (x, y) in new[] { (2, 2), (9, 9) })
        {
            var lp = Child("LevelPickup", new Vector3(x, 0f, y)).AddComponent<LevelPickup>();
            lp.X = x; lp.Y = y;
        }
        foreach (var p in new[] { new Vector3(4f, 0f, 8f), new Vector3(8f, 0f, 4f) }) Child("MapEggSack", p).AddComponent<MapEggSack>();
        Child("PointExtraction", new Vector3(6f, 0f, 6f)).AddComponent<PointExtractionHandler>();
        if (FindFirstObjectByType<UIMinimap>() == null) new GameObject("UIMinimap").AddComponent<UIMinimap>();
        var tracker = FindFirstObjectByType<LevelObjectiveTracker>();
        if (tracker != null) tracker.Setup();
    }

    GameObject Child(string name, Vector3 pos)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_root.transform, false);
        go.transform.position = pos;
        return go;
    }

    public MineableBlock GetBlock(int x, int y) => blocks.TryGetValue((x, y), out var b) && b != null ? b : null;

    // A block (or a regenerating block's layer) broke: its cell opened.
    public void BlockDestroyed(MineableBlock block) => destroyedBlocks++;

    // A crate at cell (x, y) was opened: the minimap drops its icon (the stand-in's minimap shows no crates).
    public void OnPickupActivated(int x, int y) { }

    // Places an activation zone at pos; its radius grows with size.
    public ActivationZone PlaceActivationZone(Vector3 pos, int variant, int size, ActivationZone.ERewardType rewardType)
    {
        var go = new GameObject("ActivationZone");
        go.transform.SetParent(_root != null ? _root.transform : null, false);
        go.transform.position = pos;
        var zone = go.AddComponent<ActivationZone>();
        zone.rewardType = rewardType;
        zone.radius = 1.5f * size;
        return zone;
    }
}

public partial class MineableBlock : MonoBehaviour
{
    public MapGenerator map;
    public int x, y;
    public double life, maxLife;

    public void Setup(MapGenerator map, float maxLife, int x, int y)
    {
        this.map = map; this.x = x; this.y = y;
        life = this.maxLife = maxLife;
    }

    public void TakeDamage(double damage)
    {
        if (life <= 0) return;
        life -= damage;
        if (life <= 0) OnLifeDepleted();
    }

    protected virtual void OnLifeDepleted() => Die(true, true, true);

    public void UpdateCracks() { }   // the stand-in draws no cracks

    public void Die(bool spawnPickup, bool playEffects, bool notifyMap)
    {
        life = 0;
        if (spawnPickup) SpawnDrop();
        if (notifyMap && map != null) map.BlockDestroyed(this);
        Destroy(gameObject);
    }

    protected virtual void SpawnDrop() => PickupSpawner.SpawnXP(transform.position, 1);
}

namespace Assets.Scripts.LevelGeneration
{
    public partial class RockBlock : MineableBlock { }

    public partial class MaterialBlock : MineableBlock
    {
        protected override void SpawnDrop() => PickupSpawner.SpawnMaterial(transform.position, 1);
    }
}

// Rock that regrows: each time its life runs out one layer dies and it is whole again, until no layer is left.
public partial class RegeneratingRockBlock : RockBlock
{
    public int layers = 2;

    protected override void OnLifeDepleted()
    {
        if (layers > 0) RegenLayerDie(true);
        else Die(true, true, true);
    }

    public void RegenLayerDie(bool spawnPickup)
    {
        layers--;
        if (spawnPickup) PickupSpawner.SpawnAlienEgg(transform.position);
        life = maxLife;
        if (map != null) map.BlockDestroyed(this);
    }
}

// Drops from broken blocks, lying on the ground.
public partial class PickupSpawner
{
    public static int Spawned;

    static void Spawn(string kind, Vector3 pos)
    {
        new GameObject("Pickup " + kind).transform.position = pos;
        Spawned++;
    }

    public static void SpawnXP(Vector3 pos, int amount) => Spawn("XP", pos);
    public static void SpawnAlienEgg(Vector3 pos) => Spawn("AlienEgg", pos);
    public static void SpawnMaterial(Vector3 pos, int amount) => Spawn("Material", pos);
}

// A supply crate lying in a map cell; the player opens it by walking into it.
public partial class LevelPickup : MonoBehaviour
{
    public enum EState { eWaitingForPlayer, eCollected, eRecalled }
    public EState state;
    public int X, Y;

    public void OnTriggerEnter(Collider other)
    {
        if (state == EState.eWaitingForPlayer && other != null && other.GetComponent<Player>() != null) DoPickup();
    }

    public void DoPickup()
    {
        state = EState.eCollected;
        var tracker = FindFirstObjectByType<LevelObjectiveTracker>();
        if (tracker != null) tracker.OnLevelPickupCollected(this);
    }

    // Taken away without a reward.
    public void Recall()
    {
        state = EState.eRecalled;
        gameObject.SetActive(false);
    }
}

// A zone the player charges by standing in it; once activated it calls in its reward (a supply pod) near itself.
public partial class ActivationZone : MonoBehaviour
{
    public enum EState { eWaiting, eActivated }
    public enum ERewardType { SupplyPod }
    public EState state;
    public ERewardType rewardType;
    public float radius;

    public void OnZoneActivated()
    {
        var pod = new GameObject("SupplyPod").AddComponent<SupplyPod>();
        pod.transform.SetParent(transform.parent, false);
        pod.SummonAt(transform.position + new Vector3(UnityEngine.Random.Range(-3f, 3f), 0f, UnityEngine.Random.Range(-3f, 3f)));
    }
}

// Lands at a spot; once the player has stepped in (Landing -> Idle) it opens (eOpened), then lifts off.
public partial class SupplyPod : MonoBehaviour
{
    public enum EState { Landing, Idle, eWaitingAccess, eOpened }
    public EState state;
    public bool playerInside;
    public const float LandingRadius = 3f;

    public void SummonAt(Vector3 pos)
    {
        transform.position = pos;
        state = EState.Landing;
        HandleLanding();
    }

    // The pod crushes the enemies it lands on.
    public void HandleLanding()
    {
        foreach (var e in FindObjectsByType<Enemy>(FindObjectsSortMode.None))
            if ((e.transform.position - transform.position).magnitude < LandingRadius)
                e.TakeDamage(1000, false, EDamageType.Kinetic, false, EDamageSource.Weapon, null);
    }

    public void Update()
    {
        if (state == EState.Landing) { if (playerInside) state = EState.Idle; }
        else if (state == EState.Idle) state = EState.eOpened;
        else OnSupplyPodExit();
    }

    public void OnSupplyPodExit() => Destroy(gameObject);
}

// Touched, it wobbles for a second and pops.
public partial class MapEggSack : MonoBehaviour
{
    public bool isTriggered, isPopped;
    float _popAt;

    public void OnTriggerEnter(Collider other)
    {
        if (isTriggered) return;
        isTriggered = true;
        _popAt = Time.time + 1f;
    }

    void Update()
    {
        if (isTriggered && !isPopped && Time.time >= _popAt) DoPop();
    }

    public void DoPop() => isPopped = true;

    public void OnDespawn() => Destroy(gameObject);
}

public partial class CoreGameEvents
{
    public static event Action<ActivationZone.ERewardType> ActivationZoneAdded;
    public static void TriggerActivationZoneAdded(ActivationZone.ERewardType type) => ActivationZoneAdded?.Invoke(type);
}

// The stage's objectives and the player actions that advance them.
public partial class LevelObjectiveTracker : MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<ObjectiveProgress> Objectives = new();
    public RunSettingsManager runSettingsManager;

    public void Setup()
    {
        Objectives.Clear();
        Add(LevelObjective.EType.Currency, "Collect gold", 20);
        Add(LevelObjective.EType.Eggs, "Collect alien eggs", 3);
        Add(LevelObjective.EType.LevelPickups, "Open supply crates", 2);
        Add(LevelObjective.EType.TNT, "Arm TNT", 2);
        Add(LevelObjective.EType.Aquarks, "Deliver aquarks", 3);
    }

    void Add(LevelObjective.EType type, string name, int value)
    {
        var o = ScriptableObject.CreateInstance<LevelObjective>();
        o.name = name; o.Type = type; o.value = value;
        Objectives.Add(new ObjectiveProgress { objective = o, runSettingsManager = runSettingsManager });
    }

    public void Progress(LevelObjective.EType type, int amount)
    {
        foreach (var op in Objectives)
            if (op.objective.Type == type && !op.isComplete) op.AddProgress(amount);
    }

    public void OnCurrencyCollected(int amount) => Progress(LevelObjective.EType.Currency, amount);
    public void OnEggCollected() => Progress(LevelObjective.EType.Eggs, 1);
    public void OnLevelPickupCollected(LevelPickup pickup) => Progress(LevelObjective.EType.LevelPickups, 1);
    public void OnTNTArmed() => Progress(LevelObjective.EType.TNT, 1);
}

public partial class LevelObjective : ScriptableObject
{
    public enum EType { Currency, Eggs, LevelPickups, TNT, Aquarks, Elimination }
    public EType Type;
    public int value;

    public int GetValue(RunSettingsManager runSettings) => value;
}

public partial class ObjectiveProgress : Il2CppSystem.Object
{
    public LevelObjective objective;
    public RunSettingsManager runSettingsManager;
    public int progress;
    public bool isComplete;

    // Both return whether the objective is complete; completing it tells the GameController.
    public bool AddProgress(int amount)
    {
        progress += amount;
        return CheckComplete();
    }

    public bool SetProgress(int value)
    {
        progress = value;
        return CheckComplete();
    }

    bool CheckComplete()
    {
        if (!isComplete && progress >= objective.GetValue(runSettingsManager))
        {
            isComplete = true;
            var gc = UnityEngine.Object.FindFirstObjectByType<GameController>();
            if (gc != null) gc.OnObjectiveComplete(this);
        }
        return isComplete;
    }
}

// Point extraction: aquarks carried to the extraction point count for the objective.
public partial class PointExtractionHandler : MonoBehaviour
{
    public void OnAquarkDelivered()
    {
        var tracker = FindFirstObjectByType<LevelObjectiveTracker>();
        if (tracker != null) tracker.Progress(LevelObjective.EType.Aquarks, 1);
    }
}

// The pod that takes the dwarf out of the stage.
public partial class DropPod : MonoBehaviour
{
    // Lands 5 to 8 m from the player (the stand-in skips the delay's countdown).
    public void AnimateIn(float delay)
    {
        var player = FindFirstObjectByType<Player>();
        var near = player != null ? player.transform.position : Vector3.zero;
        var off = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(5f, 8f);
        AnimateIn(near + new Vector3(off.x, 0f, off.y));
    }

    public void AnimateIn(Vector3 pos)
    {
        transform.position = pos;
        gameObject.SetActive(true);
    }
}

public partial class ProjectileSettings : Il2CppSystem.Object
{
    public float Speed = 20f, LifeTime = 1.5f;
}

// A shot in flight: flies straight at its speed until its lifetime ends.
public partial class Projectile : MonoBehaviour
{
    public ProjectileSettings settings = new();
    public EDamageType damageType;
    public bool isEnemy;
    public Assets.Scripts.SkillSystem.AIWeaponHandler aiWeaponHandler;
    public WeaponHandler weaponHandler;
    public Entity owner;
    Vector3 _dir;
    float _life;

    public void SetInitialState(Vector3 position, Vector3 direction)
    {
        transform.position = position;
        _dir = direction.normalized;
        _life = settings.LifeTime;
    }

    void Update()
    {
        transform.position += _dir * (settings.Speed * Time.deltaTime);
        if ((_life -= Time.deltaTime) <= 0f) Destroy(gameObject);
    }
}

// The dwarf's body and weapons, on its GameObject (added when first needed): a gun, a laser, its explosions and their effects.
public partial class Player
{
    public CapsuleCollider body => Part<CapsuleCollider>();
    public WeaponHandler weapon => Part<WeaponHandler>();
    public BeamWeaponHandler beamWeapon => Part<BeamWeaponHandler>();
    public ExplosionHandler explosionHandler => Part<ExplosionHandler>();
    public VFXManager vfxManager => Part<VFXManager>();

    T Part<T>() where T : Component
    {
        foreach (var c in GetComponents<T>()) if (c.GetType() == typeof(T)) return c;
        var part = gameObject.AddComponent<T>();
        if (part is WeaponHandler w) w.owner = this;
        return part;
    }
}

public partial class WeaponHandler
{
    public Projectile projectilePrefab;
    public EDamageType damageType;

    // One shot from the weapon along direction.
    public Projectile Fire(Vector3 direction)
    {
        if (projectilePrefab == null)
        {
            var prefab = new GameObject("Bullet");
            prefab.SetActive(false);
            prefab.AddComponent<MeshRenderer>();
            projectilePrefab = prefab.AddComponent<Projectile>();
        }
        var p = Instantiate(projectilePrefab.gameObject).GetComponent<Projectile>();
        p.gameObject.SetActive(true);
        p.weaponHandler = this;
        p.owner = owner;
        p.damageType = damageType;
        p.SetInitialState(transform.position, direction);
        return p;
    }
}

// The player's explosions: a blast effect where one goes off (shrapnel has its own).
public partial class ExplosionHandler : MonoBehaviour
{
    public VFXAssetGeneric explosionVFX, shrapnelVFX;

    void Awake()
    {
        explosionVFX = VFXAssetGeneric.Prefab("VFX_Explosion");
        shrapnelVFX = VFXAssetGeneric.Prefab("VFX_Shrapnel");
    }

    VFXManager Vfx => GetComponent<Player>().vfxManager;

    public VFXAssetGeneric GetVFXPrefab(EDamageType damageType) => explosionVFX;

    public void Explode(WeaponHandler handler, Vector3 position, float radius, EDamageType damageType, long damage,
        VFXAssetGeneric overrideVfx, bool hitsPlayer, bool isLocalPlayerTriggered)
    {
        var vfx = Vfx.SpawnVFX((overrideVfx != null ? overrideVfx : GetVFXPrefab(damageType)).gameObject, 5);
        vfx.transform.position = position;
        vfx.Play();
    }

    public void ExplodeShrapnel(WeaponHandler handler, Vector3 position, float radius, long damage)
        => Vfx.SpawnVFXAndPlay(shrapnelVFX.gameObject, position, 5);
}

// A laser: while beaming, each logic tick keeps its beam on the weapon, pointing ahead.
public partial class BeamWeaponHandler : WeaponHandler
{
    public class Beam { public Transform Transform, TipTransform; public float Range = 8f; }
    public bool isBeaming;
    public Il2CppSystem.Collections.Generic.List<Beam> beamList = new();

    public void StartBeaming() => isBeaming = true;

    void Update() { if (isBeaming) BaseLogicTick(); }

    public void BaseLogicTick()
    {
        if (beamList.Count == 0) beamList.Add(new Beam { Transform = transform });
    }

    public void StopBeaming() => isBeaming = false;
}

// The stage HUD's minimap: the map image (1 world unit = 2 px) in a 120x120 frame, the player's dot at its centre.
public partial class UIMinimap : MonoBehaviour
{
    public GameObject playerDot;
    public Image image;
    public RectTransform imgRT;

    void Awake()
    {
        var frame = new GameObject("Frame", Il2CppInterop.Runtime.Il2CppType.Of<RectTransform>()).GetComponent<RectTransform>();
        frame.SetParent(transform, false);
        frame.sizeDelta = new Vector2(120f, 120f);
        var img = new GameObject("Map", Il2CppInterop.Runtime.Il2CppType.Of<RectTransform>());
        imgRT = img.GetComponent<RectTransform>();
        imgRT.SetParent(frame, false);
        imgRT.localScale = new Vector3(2f, 2f, 1f);
        image = img.AddComponent<Image>();
        playerDot = new GameObject("PlayerDot", Il2CppInterop.Runtime.Il2CppType.Of<RectTransform>());
        playerDot.transform.SetParent(frame, false);
        playerDot.AddComponent<Image>();
    }
}

namespace Assets.Scripts.VFXSystem
{
    // A visual effect: a prefab (inactive) or a playing copy, gone two seconds after it starts.
    public partial class VFXAssetGeneric : MonoBehaviour
    {
        float _endAt = float.MaxValue;

        public static VFXAssetGeneric Prefab(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go.AddComponent<VFXAssetGeneric>();
        }

        public void SetRadiusProperty(float r) { }   // the stand-in draws nothing
        public void Play() => _endAt = Time.time + 2f;
        void Update() { if (Time.time >= _endAt) Destroy(gameObject); }
    }

    // Spawns effect copies from prefabs.
    public partial class VFXManager : MonoBehaviour
    {
        public VFXAssetGeneric SpawnVFX(GameObject prefab, int poolSize)
        {
            var go = Instantiate(prefab);
            go.SetActive(true);
            return go.GetComponent<VFXAssetGeneric>();
        }

        public VFXAssetGeneric SpawnVFXAndPlay(GameObject prefab, Vector3 position, int poolSize)
        {
            var v = SpawnVFX(prefab, poolSize);
            v.transform.position = position;
            v.Play();
            return v;
        }
    }
}
