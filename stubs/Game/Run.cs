// Stand-in for the game's run flow (Deep Rock Galactic: Survivor): game states, the player, run settings and state, stages, skins.
// Flow: Boot -> SPLASH -> main menu (None) -> START -> stage (InLevel) -> drop pod (InDropPod) -> Shop -> Play -> next stage ...
// The run ends on the end screen (death: ShowingEndScreen, missed pod: DownAndOut) or by OnCoreRunEnd (back to the menu).
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Data;
using Assets.Scripts.Game;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

public partial class GameController : MonoBehaviour
{
    public enum EGameState { None = 0, MAIN_MENU = 0, SPLASH, OptionsMenu, HubTransition, Spawned, InLevel, Playing = InLevel, Running = InLevel, LevelUp, Paused, InDropPod, DownAndOut, Shop, ZoneFinished, Victory, ShowingEndScreen }

    public EGameState State;
    public UIManager uiManager;
    public MapGenerator mapGenerator;
    public Player player;
    public RunSettingsManager runSettingsManager;
    public RunStateManager runStateManager;
    public MHandlerSpawnCocoons cocoonHandler;
    public LevelObjectiveTracker objectiveTracker;
    public DropPod DropPod;
    public Camera mainCamera;

    static void Log(string s) => Debug.Log("[game] " + s);

    static T Make<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

    /// <summary>Starts the game: creates its objects and shows the splash screen.</summary>
    public static GameController Boot()
    {
        var gc = Make<GameController>("GameController");
        gc.uiManager = Make<UIManager>("UIManager");
        gc.uiManager.gc = gc;
        gc.runSettingsManager = Make<RunSettingsManager>("RunSettingsManager");
        gc.runSettingsManager.LoadData();
        gc.runStateManager = Make<RunStateManager>("RunStateManager");
        gc.runStateManager.runSettings = gc.runSettingsManager;
        gc.cocoonHandler = Make<MHandlerSpawnCocoons>("MHandlerSpawnCocoons");
        gc.mapGenerator = Make<MapGenerator>("MapGenerator");
        gc.objectiveTracker = Make<LevelObjectiveTracker>("LevelObjectiveTracker");
        gc.objectiveTracker.runSettingsManager = gc.runSettingsManager;
        gc.DropPod = Make<DropPod>("DropPod");
        gc.DropPod.gameObject.SetActive(false);
        gc.player = Player.Create(gc);
        gc.mainCamera = Make<Camera>("Main Camera");
        gc.mainCamera.tag = "MainCamera";
        gc.State = EGameState.SPLASH;
        gc.uiManager.CreateMenus();
        Log("boot: splash screen");
        return gc;
    }

    void Update()
    {
        // top-down camera over the dwarf
        mainCamera.transform.position = player.transform.position + new Vector3(0f, 20f, 0f);
        mainCamera.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        // the dwarf boards the drop pod when it reaches it
        if (State == EGameState.InLevel && player.IsAlive && DropPod.gameObject.activeSelf
            && Vector3.Distance(player.transform.position, DropPod.transform.position) < 1.5f)
            EnterDropPod();
    }

    /// <summary>START from the main menu: a new run with the run settings, then its first stage.</summary>
    public void StartRun()
    {
        if (State != EGameState.None) { Log("START ignored in state " + State); return; }
        var rs = runSettingsManager;
        Log($"run start: mission={rs.MissionType} biome={rs.BiomeLevelData?.RefName} haz={rs.HazardLevelIndex} challenge={rs.challengeManager.CurrentChallenge?.name}");
        runStateManager.CurrentStageIndex = 0;
        BeginStage();
    }

    /// <summary>An objective is done; once all are, the drop pod is called (unless the stage is over by then).</summary>
    public void OnObjectiveComplete(ObjectiveProgress progress)
    {
        Log("objective complete: " + progress.objective.name);
        foreach (var o in objectiveTracker.Objectives) if (!o.isComplete) return;
        if (_OnObjectiveComplete_b__76_1()) return;
        Log("all objectives complete: drop pod incoming");
        DropPod.AnimateIn(5f);
    }

    // the pod call's cancel condition
    public bool _OnObjectiveComplete_b__76_1() => State != EGameState.InLevel;

    void BeginStage()
    {
        State = EGameState.Spawned;
        DropPod.gameObject.SetActive(false);
        runStateManager.OnNewCycleSetup();
        mapGenerator.CreateMap();
        player.Spawn(Vector3.zero);
        cocoonHandler.OnStageBegin();
        State = EGameState.InLevel;
        Log($"stage {runStateManager.CurrentStageIndex} begins: level={runStateManager.CurrentLevelConfig.name}");
    }

    /// <summary>The dwarf boards the drop pod, which leaves with it.</summary>
    public void EnterDropPod()
    {
        if (State != EGameState.InLevel) { Log("no stage to extract from (state " + State + ")"); return; }
        State = EGameState.InDropPod;
        Log("in the drop pod");
        OnPlayerDropPodEscape();
    }

    public void OnPlayerDropPodEscape()
    {
        State = EGameState.Shop;
        uiManager.ShopScreen.Show();
        Log($"stage {runStateManager.CurrentStageIndex} done: shop");
    }

    public void OnPlayerMissedDropPod()
    {
        State = EGameState.DownAndOut;
        Log("missed the drop pod: down and out");
    }

    /// <summary>The shop's Play: the next stage.</summary>
    public void OnShopPlay()
    {
        runStateManager.CurrentStageIndex++;
        BeginStage();
    }

    public void OnPlayerDeath()
    {
        State = EGameState.ShowingEndScreen;
        Log("the dwarf died: run lost, end screen");
    }

    /// <summary>The run is over: back to the main menu.</summary>
    public void OnCoreRunEnd()
    {
        uiManager.ShopScreen.Hide();
        State = EGameState.None;
        Log("run ended: main menu");
    }
}

public partial class Player : Entity
{
    public Player() { }
    public Player(IntPtr pointer) : base(pointer) { }
    public Transform gfxContainer;
    public PlayerSkinController SkinController;
    public Vector2 rawMoveInput;
    public bool primaryTriggerDown;
    public long currentHp = 100;
    public PlayerStat maxHp = new PlayerStat { Value = 100f };
    public float moveSpeed = 6f;
    public float damageImmuneUntil;
    GameController gc;

    public bool IsAlive => currentHp > 0;
    public float NormalizedHp => maxHp.Value > 0f ? currentHp / maxHp.Value : 0f;

    internal static Player Create(GameController gc)
    {
        var go = new GameObject("Player");
        var p = go.AddComponent<Player>();
        p.gc = gc;
        p.gfxContainer = new GameObject("gfxContainer").transform;
        p.gfxContainer.SetParent(go.transform, false);
        p.SkinController = go.AddComponent<PlayerSkinController>();
        p.SkinController.player = p;
        p.SkinController.skinLibrary = SkinLibrary.Create();
        p.SkinController.SetSkin(p.SkinController.skinLibrary.Skins[0]);
        return p;
    }

    internal void Spawn(Vector3 at)
    {
        transform.position = at;
        currentHp = (long)maxHp.Value;
        rawMoveInput = Vector2.zero;
    }

    void Update()
    {
        if (gc != null && gc.State == GameController.EGameState.InLevel && IsAlive) Move();
    }

    /// <summary>Walks the dwarf by its move input for this frame.</summary>
    public void Move()
    {
        Vector2 m = rawMoveInput;
        if (m.sqrMagnitude > 1f) m = m.normalized;
        var dir = new Vector3(m.x, 0f, m.y);
        transform.position += dir * (moveSpeed * Time.deltaTime);
        bool idle = m.sqrMagnitude < 1e-4f;
        if (!idle) gfxContainer.rotation = Quaternion.LookRotation(dir);
        var anim = SkinController.Animator;
        if (anim != null)
        {
            anim.SetFloat(WalkPlayerAnimator.ID_MOVESPEED, m.magnitude * moveSpeed);
            anim.SetBool(WalkPlayerAnimator.ID_IDLE, idle);
        }
    }

    public void TakeDamage(long damage)
    {
        if (!IsAlive || Time.time < damageImmuneUntil) return;
        currentHp = Math.Max(0L, currentHp - damage);
        Debug.Log($"[game] dwarf takes {damage} damage: hp {currentHp}/{(long)maxHp.Value}");
        if (currentHp == 0) gc.OnPlayerDeath();
    }

    public void Heal(long amount, EHealType type)
    {
        currentHp = Math.Min((long)maxHp.Value, currentHp + amount);
    }

    public void ToggleWeapons(bool on) { }   // the stand-in's weapons have no off state
}

public partial class PlayerStat { public float Value; }
public enum EHealType { None }

public partial class WalkPlayerAnimator
{
    public static readonly int ID_MOVESPEED = Animator.StringToHash("MoveSpeed");
    public static readonly int ID_IDLE = Animator.StringToHash("Idle");
}

public partial class PlayerSkinController : MonoBehaviour
{
    public Player player;
    public SkinLibrary skinLibrary;
    public PlayerSkin ActiveSkin;
    public SkinData ActiveSkinData;
    public Il2CppReferenceArray<Renderer> MeshRenderers;
    public Animator Animator;
    SkinData _loadingData;
    AsyncOperationHandle<GameObject> _loading;

    /// <summary>Loads the skin's prefab through Addressables; it replaces the shown skin once loaded.</summary>
    public void SetSkin(SkinData sd)
    {
        _loadingData = sd;
        _loading = Addressables.LoadAssetAsync<GameObject>(sd.PrefabRef);
    }

    void Update()
    {
        if (_loadingData == null || !_loading.IsDone) return;
        var sd = _loadingData;
        _loadingData = null;
        if (_loading.Status != AsyncOperationStatus.Succeeded) { Debug.LogWarning("[game] skin load failed: " + sd.name); return; }
        if (ActiveSkin != null) Destroy(ActiveSkin.gameObject);
        var go = Instantiate(_loading.Result, player.gfxContainer);
        go.SetActive(true);
        ActiveSkin = go.GetComponent<PlayerSkin>();
        ActiveSkinData = sd;
        Animator = go.GetComponent<Animator>();
        MeshRenderers = go.GetComponentsInChildren<Renderer>(true).ToArray();
        Debug.Log($"[game] skin {sd.name} ({sd.Dwarf})");
    }
}

/// <summary>The root of a skin's prefab.</summary>
public partial class PlayerSkin : MonoBehaviour { }

public partial class SkinLibrary : ScriptableObject
{
    public Il2CppSystem.Collections.Generic.List<SkinData> Skins = new Il2CppSystem.Collections.Generic.List<SkinData>();

    static readonly (EDwarf dwarf, string name, Color color)[] Defaults =
    {
        (EDwarf.Driller, "Driller_Default", new Color(0.9f, 0.6f, 0.1f)), (EDwarf.Driller, "Driller_Gold", new Color(1f, 0.85f, 0.2f)),
        (EDwarf.Scout, "Scout_Default", new Color(0.2f, 0.5f, 0.9f)), (EDwarf.Gunner, "Gunner_Default", new Color(0.8f, 0.2f, 0.2f)),
    };

    /// <summary>The game's skins, each with a prefab (skin root, animator, mesh) that Addressables loads by guid.</summary>
    internal static SkinLibrary Create()
    {
        var lib = CreateInstance<SkinLibrary>();
        foreach (var (dwarf, name, color) in Defaults)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            prefab.AddComponent<PlayerSkin>();
            prefab.AddComponent<Animator>();
            var mesh = new GameObject("mesh");
            mesh.transform.SetParent(prefab.transform, false);
            mesh.AddComponent<MeshFilter>();
            mesh.AddComponent<MeshRenderer>().material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { color = color };
            var sd = CreateInstance<SkinData>();
            sd.name = name;
            sd.Dwarf = dwarf;
            sd.PrefabRef = new AssetReferenceGameObject(Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(name))).ToLowerInvariant());
            // Registering the prefab under the hex MD5 of the skin's name is what lets the
            // `LoadAssetAsync` call in `SetSkin` find it by that GUID. Unity's Addressables has no
            // `Register` method: it finds an asset reference's GUID through a content catalog
            // built ahead of time.
            Addressables.Register(sd.PrefabRef.AssetGUID, prefab);
            lib.Skins.Add(sd);
        }
        return lib;
    }

    public SkinData Find(string name)
    {
        for (int i = 0; i < Skins.Count; i++)
            if (string.Equals(Skins[i].name, name, StringComparison.OrdinalIgnoreCase)) return Skins[i];
        return null;
    }
}

namespace Assets.Scripts.Data
{
    public enum EDwarf { Driller, Scout, Gunner }

    public partial class SkinData : ScriptableObject
    {
        public EDwarf Dwarf;
        public AssetReferenceGameObject PrefabRef;
    }

    public partial class PlayerClassData : ScriptableObject { public EDwarf Dwarf; }
}

// ---------------------------------------------------------------- run settings

public enum EMissionType { Elimination, EggHunt }
public enum EMainMissionType { None }
public enum EBiomeType { Mines }

public partial class LevelConfig : ScriptableObject { }

public partial class BiomeLevelData : ScriptableObject
{
    public EBiomeType BiomeType;
    public string RefName;
    public Il2CppReferenceArray<LevelConfig> LevelConfigs;
}

public partial class BiomeLevelDataCollection : ScriptableObject
{
    public Il2CppReferenceArray<BiomeLevelData> Data;

    public BiomeLevelData Get(EBiomeType type)
    {
        for (int i = 0; i < Data.Length; i++)
            if (Data[i].BiomeType == type) return Data[i];
        throw new KeyNotFoundException("no biome " + type);
    }
}

public partial class ChallengeData : ScriptableObject
{
    public EMissionType MissionType;
    public bool DefaultUnlocked = true;
    // Its content is there when one of the manager's challenge sets holds it.
    public bool IsContentAvailable(ChallengeManager cm)
    {
        foreach (var set in cm.challengeDataSetCollection.ChallengeDataSet) foreach (var c in set.Data) if (c == this) return true;
        return false;
    }
}

public partial class ChallengeDataEndless : ChallengeData { public int MinHazIndex; }

public partial class ChallengeDataSet : ScriptableObject
{
    public bool Endless;
    public Il2CppReferenceArray<ChallengeData> Data;
    public bool HasElimination
    {
        get { foreach (var c in Data) if (c.MissionType == EMissionType.Elimination) return true; return false; }
    }
    public bool IsAvailable() { foreach (var c in Data) if (c.DefaultUnlocked) return true; return false; }   // one challenge unlocked
}

public partial class ChallengeDataSetCollection : ScriptableObject
{
    public Il2CppReferenceArray<ChallengeDataSet> ChallengeDataSet;

    Il2CppSystem.Collections.Generic.List<ChallengeDataSet> Sets(bool endless)
    {
        var l = new Il2CppSystem.Collections.Generic.List<ChallengeDataSet>();
        foreach (var s in ChallengeDataSet) if (s.Endless == endless) l.Add(s);
        return l;
    }
    public Il2CppSystem.Collections.Generic.List<ChallengeDataSet> GetEndlessSets() => Sets(true);
    public Il2CppSystem.Collections.Generic.List<ChallengeDataSet> GetMasterySets() => Sets(false);
}

namespace Assets.Scripts.Game
{
    public partial class ChallengeManager : MonoBehaviour
    {
        public ChallengeDataSetCollection challengeDataSetCollection;
        public ChallengeDataSet CurrentChallengeSet;
        public ChallengeData CurrentChallenge;
        public void SetChallengeDataSet(ChallengeDataSet set) => CurrentChallengeSet = set;
        public void SetChallengeData(ChallengeData ch, EMainMissionType main) => CurrentChallenge = ch;
    }
}

public partial class RunSettingsManager : MonoBehaviour
{
    public ChallengeManager challengeManager;
    public BiomeLevelDataCollection biomeLevelDataCollection;
    public BiomeLevelData BiomeLevelData;
    public EMissionType MissionType;
    public EMainMissionType MainMissionType;
    public int HazardLevelIndex;
    public PlayerClassData CurrentClass;
    public Il2CppSystem.Object FixedRunInstance;
    public bool IsMutatorRun, IsMidRunSave;
    public bool IsEndless => challengeManager.CurrentChallenge is ChallengeDataEndless;

    static T Data<T>(string name) where T : ScriptableObject, new() { var d = ScriptableObject.CreateInstance<T>(); d.name = name; return d; }

    /// <summary>The game's data: biomes with their level configs, challenge sets; the menu's default selection.</summary>
    internal void LoadData()
    {
        var mines = Data<BiomeLevelData>("Biome_Mines");
        mines.BiomeType = EBiomeType.Mines; mines.RefName = "mines";
        mines.LevelConfigs = new[] { Data<LevelConfig>("Mines_A"), Data<LevelConfig>("Mines_B"), Data<LevelConfig>("Mines_C") };
        biomeLevelDataCollection = Data<BiomeLevelDataCollection>("Biomes");
        biomeLevelDataCollection.Data = new[] { mines };

        var endless = Data<ChallengeDataEndless>("Endless_Elimination");
        endless.MinHazIndex = 1;
        var eSet = Data<ChallengeDataSet>("EndlessSet");
        eSet.Endless = true; eSet.Data = new ChallengeData[] { endless };
        var mSet = Data<ChallengeDataSet>("MasterySet");
        mSet.Data = new[] { Data<ChallengeData>("Mastery_Elimination"), Data<ChallengeData>("Mastery_EggHunt") };
        mSet.Data[1].MissionType = EMissionType.EggHunt;
        challengeManager = gameObject.AddComponent<ChallengeManager>();
        challengeManager.challengeDataSetCollection = Data<ChallengeDataSetCollection>("Challenges");
        challengeManager.challengeDataSetCollection.ChallengeDataSet = new[] { eSet, mSet };

        BiomeLevelData = mines;
        SetClass(EDwarf.Driller);
    }

    public void SetClass(EDwarf dwarf) { CurrentClass = Data<PlayerClassData>(dwarf.ToString()); CurrentClass.Dwarf = dwarf; }
    public void PrepNewRun(EMissionType mission, ChallengeData ch) { MissionType = mission; IsMidRunSave = false; }
    public void SetMainMissionType(EMainMissionType main) => MainMissionType = main;
    public void SetBiomeLevelData(BiomeLevelData biome) => BiomeLevelData = biome;
    public void SetHazardLevel(int hazard) => HazardLevelIndex = hazard;
}

public partial class RunStateManager : MonoBehaviour
{
    public RunSettingsManager runSettings;
    public int CurrentStageIndex;
    public LevelConfig CurrentLevelConfig;
    public Il2CppSystem.Collections.Generic.List<int> huuliStages = new Il2CppSystem.Collections.Generic.List<int>();

    /// <summary>Sets up the stage: rolls its level config from the biome (and, on a run's first stage, the stages with a Huuli).</summary>
    public void OnNewCycleSetup()
    {
        var configs = runSettings.BiomeLevelData.LevelConfigs;
        CurrentLevelConfig = configs[UnityEngine.Random.Range(0, configs.Length)];
        if (CurrentStageIndex != 0) return;
        huuliStages.Clear();
        for (int s = 1; s < 5; s++) if (UnityEngine.Random.value < 0.5f) huuliStages.Add(s);
    }
}

/// <summary>The mission handler that places the stage's cocoons (the stand-in's stages have none).</summary>
public partial class MHandlerSpawnCocoons : MonoBehaviour
{
    public void OnStageBegin() { }
}

public partial class UIManager : MonoBehaviour
{
    public GameController gc;

    /// <summary>The main menu's START.</summary>
    public void OnStartGameButton() => gc.StartRun();
}
