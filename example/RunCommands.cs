// The run's commands: the menu's START, the dwarf's moves, damage, the drop pod, the shop, skins and leaving the run.
using System.Globalization;
using UnityEngine;

namespace Example;

static partial class Commands
{
    static GameController RunGc => UnityEngine.Object.FindFirstObjectByType<GameController>();
    static float RunNum(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    // start: presses the main menu's START.
    public static void Start(string[] args)
    {
        var gc = RunGc;
        if (gc.State != GameController.EGameState.None) { Console.WriteLine($"start: not at the main menu (state {gc.State})"); return; }
        gc.uiManager.OnStartGameButton();
        Console.WriteLine($"start: state {gc.State}");
    }

    // goto <x> <z>: the dwarf walks there.
    public static void Goto(string[] args)
    {
        var p = RunGc.player;
        p.transform.position = new Vector3(RunNum(args[0]), 0f, RunNum(args[1]));
        Console.WriteLine($"goto: dwarf at {p.transform.position}");
    }

    // damage <amount>: something hits the dwarf.
    public static void Damage(string[] args)
    {
        var p = RunGc.player;
        p.TakeDamage(long.Parse(args[0], CultureInfo.InvariantCulture));
        Console.WriteLine($"damage: hp {p.currentHp}/{(long)p.maxHp.Value}");
    }

    // extract: the dwarf boards the drop pod.
    public static void Extract(string[] args) => RunGc.EnterDropPod();

    // missed: the drop pod leaves without the dwarf.
    public static void Missed(string[] args) => RunGc.OnPlayerMissedDropPod();

    // shop: what the shop screen shows.
    public static void Shop(string[] args)
    {
        var gc = RunGc;
        Console.WriteLine(gc.uiManager.ShopScreen.IsVisible() ? $"shop: open after stage {gc.runStateManager.CurrentStageIndex} [Play]" : $"shop: closed (state {gc.State})");
    }

    // play: the shop's Play button.
    public static void Play(string[] args)
    {
        var shop = RunGc.uiManager.ShopScreen;
        if (!shop.IsVisible()) { Console.WriteLine("play: the shop is not open"); return; }
        shop.OnPlayButton();
    }

    // skin <name>: the dwarf wears another skin of the skin library.
    public static void Skin(string[] args)
    {
        var ctl = RunGc.player.SkinController;
        var sd = args.Length > 0 ? ctl.skinLibrary.Find(args[0]) : null;
        if (sd == null) { Console.WriteLine("skin: one of " + string.Join(", ", ctl.skinLibrary.Skins.Select(s => s.name))); return; }
        ctl.SetSkin(sd);
        Console.WriteLine($"skin: loading {sd.name}");
    }

    // endrun: the player leaves the run for the main menu.
    public static void Endrun(string[] args) => RunGc.OnCoreRunEnd();

    static partial void StateRun(List<string> lines)
    {
        var gc = RunGc;
        if (gc == null) { lines.Add("run: no game"); return; }
        var p = gc.player;
        var pos = p.transform.position;
        lines.Add(string.Format(CultureInfo.InvariantCulture, "run: state={0} stage={1} level={2} pos=({3:0.0}, {4:0.0}) hp={5}/{6} skin={7}",
            gc.State, gc.runStateManager.CurrentStageIndex, gc.runStateManager.CurrentLevelConfig?.name ?? "-", pos.x, pos.z,
            p.currentHp, (long)p.maxHp.Value, p.SkinController.ActiveSkinData?.name ?? "-"));
        // the other players' proxies the plug-in shows in the stage
        foreach (var go in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None))
            if (go.name.StartsWith("DRGSMP_Proxy_"))
                lines.Add(string.Format(CultureInfo.InvariantCulture, "run: proxy {0} at ({1:0.0}, {2:0.0})", go.name, go.transform.position.x, go.transform.position.z));
    }
}
