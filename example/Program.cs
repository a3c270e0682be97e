// The host example: does BepInEx's and the game's part. Loads the plug-in (DRGSMultiplayer.dll beside this program) as
// BepInEx does, boots the game stand-in at its splash screen, runs frames (~30 a second) and runs one typed command per
// standard-input line on the frame thread. Commands are the public static methods of Commands (here and in *Commands.cs).
using System.Collections.Concurrent;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Example;

static class Program
{
    internal static float WaitUntil;

    static int Main()
    {
        var asm = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "DRGSMultiplayer.dll"));
        PluginHost.Load(asm);
        GameController.Boot();

        var typed = new ConcurrentQueue<string>();
        new Thread(() => { string l; while ((l = Console.In.ReadLine()) != null) typed.Enqueue(l); }) { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        double last = 0;
        while (!EngineHost.Quitting)
        {
            while (Time.unscaledTime >= WaitUntil && !EngineHost.Quitting && typed.TryDequeue(out var line)) Run(line);
            if (EngineHost.Quitting) break;
            double now = clock.Elapsed.TotalSeconds;
            EngineHost.RunFrame((float)Math.Min(0.1, now - last));
            last = now;
            double sleep = 1.0 / 30 - (clock.Elapsed.TotalSeconds - now);
            if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
        }
        Console.WriteLine("[example] quit");
        return 0;
    }

    static void Run(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0) return;
        var m = typeof(Commands).GetMethod(words[0], BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase, null, new[] { typeof(string[]) }, null);
        if (m == null) { Console.WriteLine($"unknown command: {words[0]}"); return; }
        try { m.Invoke(null, new object[] { words[1..] }); }
        catch (TargetInvocationException e) { Console.WriteLine($"{words[0]}: {e.InnerException?.GetType().Name}: {e.InnerException?.Message}"); }
    }
}

static partial class Commands
{
    static partial void StateRun(List<string> lines);
    static partial void StateEnemies(List<string> lines);
    static partial void StateWorld(List<string> lines);

    // gui: what the last OnGUI pass drew.
    public static void Gui(string[] args)
    {
        Console.WriteLine($"gui: {EngineHost.LastGui.Count} items");
        foreach (var item in EngineHost.LastGui) Console.WriteLine("  " + item);
    }

    // click <button text>: the next frame's button with that text is clicked.
    public static void Click(string[] args)
    {
        string text = string.Join(' ', args);
        var b = EngineHost.LastGui.FirstOrDefault(i => i.Kind == "button" && i.Text == text);
        if (b == null) Console.WriteLine($"click: no button \"{text}\" on screen");
        else if (!b.Enabled) Console.WriteLine($"click: button \"{text}\" is disabled");
        else { EngineHost.Click(text); Console.WriteLine($"click: {text}"); }
    }

    // key <KeyCode>: the key is down during the next frame.
    public static void Key(string[] args)
    {
        if (args.Length == 0 || !Enum.TryParse<KeyCode>(args[0], true, out var k)) { Console.WriteLine($"key: unknown key {args.FirstOrDefault()}"); return; }
        EngineHost.Press(k);
        Console.WriteLine($"key: {k}");
    }

    // wait <seconds>: frames go on; later commands wait.
    public static void Wait(string[] args)
        => Program.WaitUntil = Time.unscaledTime + float.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture);

    // state: one line per area of the game.
    public static void State(string[] args)
    {
        var lines = new List<string>();
        StateRun(lines);
        StateEnemies(lines);
        StateWorld(lines);
        foreach (var l in lines) Console.WriteLine("state: " + l);
    }

    // error <text>: the game logs a Unity error.
    public static void Error(string[] args) => Debug.LogError(string.Join(' ', args));

    // quit: the game quits.
    public static void Quit(string[] args) => Application.Quit();
}
