// Job 1 (load) and the overlay toggle, through the plug-in loaded in-process and through the host example run as a user would.
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class LoadTests
{
    [Fact]
    public void PluginLoadsInProcess_AppliesEveryPatchAndTapsUnityErrors()
    {
        // The pattern `[1-9]\d*` rejects a count of zero, so at least one patch class must be
        // applied and none may fail.
        TestHost.Load();
        Assert.Matches(@"\[patch\] applied [1-9]\d* patch classes, 0 failed", TestHost.Log);
        Assert.Contains("DRGS Multiplayer 0.1.0 loaded (overlay key: F8)", TestHost.Log);

        // A Unity error must show up in the plug-in's log together with a diagnostic stack.
        Debug.LogError("boom");
        Assert.Contains("[diag] stack for Unity Error \"boom\"", TestHost.Log);
    }

    [Fact]
    public void ExampleCopies_AreInstances1And2_WithConfigDefaultsAndSaveGuardOn2()
    {
        string dir = TestHost.NewFolder();
        // Both copies share one folder. The first becomes instance 1 with no save guard; the
        // second becomes instance 2 with save writes turned off.
        using var first = new ExampleProcess(dir);
        first.WaitFor("[instance] this is instance 1");
        first.WaitFor(new Regex(@"\[patch\] applied [1-9]\d* patch classes, 0 failed"));
        first.WaitFor("loaded (overlay key: F8)");
        Assert.DoesNotContain("[saveguard]", first.Output);

        // The first copy's start leaves the config with its default values, including the allowed
        // port range.
        string cfg = File.ReadAllText(Path.Combine(dir, "BepInEx", "config", "drgs.multiplayer.cfg"));
        Assert.Contains("ToggleKey = F8", cfg);
        Assert.Contains("MaxPlayers = 4", cfg);
        Assert.Contains("# Acceptable value range: From 1024 to 65000", cfg);

        using var second = new ExampleProcess(dir);
        second.WaitFor("[instance] this is instance 2");
        second.WaitFor("[saveguard] instance 2: save writes disabled");
        second.WaitFor("loaded (overlay key: F8)");
    }

    [Fact]
    public void F8_TogglesTheOverlay_WhichShowsTheConfiguredPort()
    {
        string dir = TestHost.NewFolder();
        // The port is read from the config before any process starts in this folder, so the folder
        // already holds the config.
        int port = int.Parse(Regex.Match(File.ReadAllText(Path.Combine(dir, "BepInEx", "config", "drgs.multiplayer.cfg")), @"LocalPort = (\d+)").Groups[1].Value);
        using var p = new ExampleProcess(dir);
        p.WaitFor("loaded (overlay key: F8)");

        p.Send("key F8"); p.Send("wait 0.2"); p.Send("gui");
        p.WaitFor("[box] DRGS Multiplayer 0.1.0");
        p.WaitFor($"127.0.0.1:{port}");
        p.WaitFor("[button] Local Host");

        // The second F8 hides the overlay again. The unknown command `end` is a marker: its reply
        // closes the slice, from the last "gui: " up to that reply, which must not contain the
        // overlay's title.
        p.Send("key F8"); p.Send("wait 0.2"); p.Send("gui"); p.Send("end");
        p.WaitFor("unknown command: end");
        string o = p.Output, hidden = o[o.LastIndexOf("gui: ")..o.LastIndexOf("unknown command: end")];
        Assert.DoesNotContain("DRGS Multiplayer 0.1.0", hidden);
    }
}
