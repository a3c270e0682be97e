// The world's commands: mining, collecting for objectives, the mission layout, activation zones and supply pods,
// crates, egg sacks, the dwarf's weapons, saving; and the world's lines of `state` (with the plug-in's sync status lines).
using System.Globalization;
using System.Reflection;
using DRS.Persistence;
using FundayGames.LocalPrefs;
using UnityEngine;

namespace Example;

static partial class Commands
{
    static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);
    static string Xz(Vector3 p) => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0})", p.x, p.z);
    static T[] All<T>() where T : UnityEngine.Object
        => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).OrderBy(o => o.GetInstanceID()).ToArray();

    // What the game's HUD shows when an activation zone is added.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void ShowWorldEvents() => CoreGameEvents.ActivationZoneAdded += t => Console.WriteLine($"[game] activation zone added ({t})");

    // dig <x> <y> [damage]: the dwarf mines the block of that cell (by default hard enough to break it).
    public static void Dig(string[] args)
    {
        var b = RunGc.mapGenerator.GetBlock(Int(args[0]), Int(args[1]));
        if (b == null) { Console.WriteLine($"dig: no block at {args[0]},{args[1]}"); return; }
        b.TakeDamage(args.Length > 2 ? double.Parse(args[2], CultureInfo.InvariantCulture) : b.life);
        Console.WriteLine(b == null ? $"dig: block {args[0]},{args[1]} broken" : $"dig: block {args[0]},{args[1]} life {b.life:0.#}/{b.maxLife}"
            + (b is RegeneratingRockBlock r ? $" layers {r.layers}" : ""));
    }

    // collect <currency|egg|pickup|tnt|aquark> [n]: the dwarf collects (or arms, or delivers) for the objectives.
    public static void Collect(string[] args)
    {
        var t = RunGc.objectiveTracker;
        int n = args.Length > 1 ? Int(args[1]) : 1;
        for (int i = 0; i < n; i++)
            switch (args[0])
            {
                case "currency": t.OnCurrencyCollected(1); break;
                case "egg": t.OnEggCollected(); break;
                case "pickup": t.OnLevelPickupCollected(null); break;
                case "tnt": t.OnTNTArmed(); break;
                case "aquark": UnityEngine.Object.FindFirstObjectByType<PointExtractionHandler>().OnAquarkDelivered(); break;
                default: Console.WriteLine("collect: currency, egg, pickup, tnt or aquark"); return;
            }
        Console.WriteLine($"collect: {args[0]} x{n}");
    }

    // layout <n,n,...>: the game changes its list of stages with a Huuli.
    public static void Layout(string[] args)
    {
        var l = RunGc.runStateManager.huuliStages;
        l.Clear();
        foreach (var s in args[0].Split(',', StringSplitOptions.RemoveEmptyEntries)) l.Add(Int(s));
        Console.WriteLine($"layout: huuliStages [{string.Join(",", l)}]");
    }

    // zone: the game places an activation zone 4 m east of the dwarf.
    public static void Zone(string[] args)
    {
        var gc = RunGc;
        var z = gc.mapGenerator.PlaceActivationZone(gc.player.transform.position + new Vector3(4f, 0f, 0f), 0, 2, ActivationZone.ERewardType.SupplyPod);
        if (z == null) { Console.WriteLine("zone: none placed"); return; }
        CoreGameEvents.TriggerActivationZoneAdded(z.rewardType);
        Console.WriteLine($"zone: placed at {Xz(z.transform.position)}");
    }

    // fill <zone>: the dwarf charges that zone (0 = the oldest) to the full.
    public static void Fill(string[] args)
    {
        var zones = All<ActivationZone>();
        int i = Int(args[0]);
        if (i < 0 || i >= zones.Length) { Console.WriteLine($"fill: no zone {i} ({zones.Length} zones)"); return; }
        zones[i].state = ActivationZone.EState.eActivated;
        zones[i].OnZoneActivated();
        Console.WriteLine($"fill: zone {i} filled");
    }

    // usepod: the dwarf steps into the landed supply pod.
    public static void Usepod(string[] args)
    {
        var pod = All<SupplyPod>().FirstOrDefault(p => p.state == SupplyPod.EState.Landing && !p.playerInside);
        if (pod == null) { Console.WriteLine("usepod: no supply pod waiting"); return; }
        pod.playerInside = true;
        Console.WriteLine($"usepod: pod at {Xz(pod.transform.position)}");
    }

    // pickup <x> <y>: the dwarf walks into the crate of that cell.
    public static void Pickup(string[] args)
    {
        int x = Int(args[0]), y = Int(args[1]);
        var lp = All<LevelPickup>().FirstOrDefault(p => p.X == x && p.Y == y);
        if (lp == null) { Console.WriteLine($"pickup: no crate at {x},{y}"); return; }
        lp.OnTriggerEnter(RunGc.player.body);
        Console.WriteLine($"pickup: crate {x},{y} {lp.state}");
    }

    // sack <x> <z>: the dwarf touches the egg sack there.
    public static void Sack(string[] args)
    {
        var at = new Vector3(RunNum(args[0]), 0f, RunNum(args[1]));
        var s = All<MapEggSack>().FirstOrDefault(e => (e.transform.position - at).magnitude < 1f);
        if (s == null) { Console.WriteLine($"sack: no egg sack at {Xz(at)}"); return; }
        s.OnTriggerEnter(RunGc.player.body);
        Console.WriteLine($"sack: touched at {Xz(s.transform.position)} ({(s.isTriggered ? "triggered" : "waiting for the host")})");
    }

    // fire <projectile|explosion|shrapnel|beam|beamoff>: the dwarf's weapons fire ahead of it.
    public static void Fire(string[] args)
    {
        var p = RunGc.player;
        var ahead = p.transform.position + p.transform.forward * 3f;
        switch (args.FirstOrDefault())
        {
            case "projectile": p.weapon.Fire(p.transform.forward); break;
            case "explosion": p.explosionHandler.Explode(p.weapon, ahead, 2f, EDamageType.Explosive, 50, null, false, true); break;
            case "shrapnel": p.explosionHandler.ExplodeShrapnel(p.weapon, ahead, 2f, 20); break;
            case "beam": p.beamWeapon.StartBeaming(); break;
            case "beamoff": p.beamWeapon.StopBeaming(); break;
            default: Console.WriteLine("fire: projectile, explosion, shrapnel, beam or beamoff"); return;
        }
        Console.WriteLine($"fire: {args[0]}");
    }

    static readonly PCSaveFileManager ProfileSaves = new();
    static readonly PCMidRunSaveManager MidRunSaves = new();

    // save: the game saves its profile, its prefs and its mid-run state; prints the files written.
    public static void Save(string[] args)
    {
        string dir = Application.persistentDataPath;
        Dictionary<string, DateTime> Files() => Directory.Exists(dir)
            ? Directory.GetFiles(dir).ToDictionary(f => Path.GetFileName(f), File.GetLastWriteTimeUtc) : new();
        var before = Files();
        ProfileSaves.PerformSave();
        LocalPrefs.Save();
        MidRunSaves.SaveToCurrentSlot();
        var wrote = Files().Where(f => !before.TryGetValue(f.Key, out var t) || t != f.Value).Select(f => f.Key).OrderBy(f => f).ToList();
        Console.WriteLine(wrote.Count == 0 ? "save: wrote no file" : "save: wrote " + string.Join(", ", wrote));
    }

    static partial void StateWorld(List<string> lines)
    {
        var gc = RunGc;
        if (gc == null) return;
        var map = gc.mapGenerator;
        lines.Add($"map: blocks={map.blocks.Values.Count(b => b != null)} destroyed={map.destroyedBlocks} pickups spawned={PickupSpawner.Spawned}"
            + $" crates=[{string.Join(" ", All<LevelPickup>().Select(p => $"{p.X},{p.Y}:{p.state}"))}]"
            + $" sacks=[{string.Join(" ", All<MapEggSack>().Select(s => $"{Xz(s.transform.position)}:{(s.isPopped ? "popped" : s.isTriggered ? "triggered" : "whole")}"))}]");
        lines.Add("objectives: " + string.Join(", ", gc.objectiveTracker.Objectives.Select(o => $"{o.objective.name} {o.progress}/{o.objective.value}{(o.isComplete ? " done" : "")}"))
            + $"; drop pod {(gc.DropPod.gameObject.activeSelf ? "at " + Xz(gc.DropPod.transform.position) : "not called")}");
        lines.Add($"layout: huuliStages [{string.Join(",", gc.runStateManager.huuliStages)}]");
        lines.Add("zones: " + string.Join(" ", All<ActivationZone>().Select((z, i) => $"{i}:{Xz(z.transform.position)} r={z.radius} {z.state}"))
            + "; pods: " + string.Join(" ", All<SupplyPod>().Select(p => $"{Xz(p.transform.position)} {p.state}")));
        var ui = UnityEngine.Object.FindFirstObjectByType<UIMinimap>();
        if (ui != null)
            lines.Add("minimap: " + string.Join(" ", ui.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("DRGSMP_"))
                .Select(t => $"{t.name}={(t.gameObject.activeSelf ? "on" : "off")}")));
        var plugin = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "DRGSMultiplayer");
        foreach (var name in new[] { "TerrainSync", "ObjectiveSync", "MissionLayout", "WorldObjectSync", "WeaponFx" })
            if (plugin?.GetType("DRGSMultiplayer.Game." + name)?.GetProperty("StatusLine", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) is string s)
                lines.Add(s);
    }
}
