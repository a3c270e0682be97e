// The enemy side's commands: the player's weapon, the stage's spawns and the game's enemy events.
using System.Globalization;
using System.Runtime.CompilerServices;
using Assets.Scripts.LevelObjectives.Handlers;
using UnityEngine;

namespace Example;

static partial class Commands
{
    static EnemySpawner Spawner => UnityEngine.Object.FindFirstObjectByType<EnemySpawner>();

    // What the game's HUD shows for the enemy events (boss health bar, lootbug counter, heal beam).
    [ModuleInitializer]
    internal static void ShowEnemyEvents()
    {
        CoreGameEvents.StageBossSpawned += a => Console.WriteLine($"[game] boss health bar: {string.Join(", ", a.Bosses.ToArray().Select(e => $"{e.ID} {e.currentHp}/{e.maxHp}"))}");
        CoreGameEvents.LootBugSpawned += a => Console.WriteLine($"[game] lootbug spawned{(a.IsGolden ? " (golden)" : "")}");
        CoreGameEvents.PreHealthTransfer += a => Console.WriteLine($"[game] heal transfer {a.Healer?.ID} -> {a.Receiver?.ID}: {a.HealAmount}");
    }

    static Enemy EnemyAt(string arg)
    {
        var list = Spawner?.enemies;
        if (list != null && int.TryParse(arg, out int i) && i >= 0 && i < list.Count) return list[i];
        Console.WriteLine($"no enemy {arg}");
        return null;
    }

    static bool InStage(EnemySpawner sp)
    {
        if (sp != null && sp.player != null) return true;
        Console.WriteLine("not in a stage");
        return false;
    }

    // spawn [n]: a swarm of n grunts around the player.
    public static void Spawn(string[] args)
    {
        var sp = Spawner;
        if (!InStage(sp)) return;
        int n = args.Length > 0 ? int.Parse(args[0]) : 5;
        var got = sp.Spawn(sp.GetPrefab(EEnemy.Grunt), n, true, EnemySpawner.EEnemyScaleMode.Default, 0);
        Console.WriteLine($"spawned {got.Count} enemies");
    }

    // hit <n> <damage>: the player's weapon hits enemy n of the list.
    public static void Hit(string[] args)
    {
        Enemy e = EnemyAt(args[0]);
        if (e == null) return;
        bool took = e.TakeDamage(long.Parse(args[1]), false, EDamageType.Kinetic, true, EDamageSource.Weapon, Spawner.player);
        Console.WriteLine($"hit {args[0]}: {(took ? "" : "no damage, ")}hp {e.currentHp}");
    }

    // knock <n>: the player's weapon knocks enemy n away from the player.
    public static void Knock(string[] args)
    {
        Enemy e = EnemyAt(args[0]);
        if (e == null) return;
        Vector3 dir = e.transform.position - Spawner.player.transform.position;
        e.Knockback(dir, 10f, 0.3f, 0f);
        Console.WriteLine($"knocked {args[0]}");
    }

    // boss [egg]: the elimination mission's Dreadnought (or the egg hunt's Arbalest) appears.
    public static void Boss(string[] args)
    {
        var sp = Spawner;
        if (!InStage(sp)) return;
        if (args.Length > 0 && args[0] == "egg") new EggHuntMissionHandler { spawner = sp }.SpawnBoss();
        else new EliminationMissionHandler { spawner = sp }.OnCoreLevelBegin();
    }

    // lootbug [golden]: a lootbug appears near the player.
    public static void Lootbug(string[] args)
    {
        var sp = Spawner;
        if (!InStage(sp)) return;
        Vector3 pos = default;
        sp.TryGetPositionAroundPlayer(6f, ref pos, 25);
        var e = sp.SpawnAt(args.Length > 0 && args[0] == "golden" ? EEnemy.GoldenLootBug : EEnemy.LootBug, pos, EnemySpawner.EEnemyScaleMode.Default);
        Console.WriteLine(e != null ? "lootbug spawned" : "lootbug not spawned");
    }

    // heal <a> <b> [amount]: enemy a transfers health to enemy b.
    public static void Heal(string[] args)
    {
        Enemy a = EnemyAt(args[0]), b = args.Length > 1 ? EnemyAt(args[1]) : null;
        if (a == null || b == null) return;
        a.TransferHealth(b, args.Length > 2 ? long.Parse(args[2]) : 50);
        Console.WriteLine($"heal {args[0]} -> {args[1]}: hp {a.currentHp} / {b.currentHp}");
    }

    // huuli: the player picks up the artifact that spawns Huuli around them.
    public static void Huuli(string[] args)
    {
        var sp = Spawner;
        if (!InStage(sp)) return;
        new SpawnHuuliArtifactData { HuuliPrefab = sp.GetPrefab(EEnemy.Huuli) }.Apply(sp.player, UnityEngine.Object.FindFirstObjectByType<RunSettingsManager>());
        Console.WriteLine("huuli artifact applied");
    }

    static partial void StateEnemies(List<string> lines)
    {
        var list = Spawner?.enemies;
        lines.Add($"enemies: {list?.Count ?? 0}");
        if (list == null) return;
        for (int i = 0; i < list.Count; i++)
        {
            Enemy e = list[i];
            Vector3 p = e.transform.position;
            lines.Add(string.Format(CultureInfo.InvariantCulture, "enemy {0}: {1} pos=({2:0.0}, {3:0.0}, {4:0.0}) hp={5} {6}", i, e.ID, p.x, p.y, p.z, e.currentHp, e.state));
        }
    }
}
