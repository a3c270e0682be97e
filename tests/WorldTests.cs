// Jobs 12 to 17 (objectives and mission layout, terrain, world objects, weapon FX, minimap, save guards) through two
// example copies connected over loopback and in a run: the sync classes and their patches as the program joins them.
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// Starts one connected host and client and a run for all of WorldTests; the tests share them, so
/// blocks broken, zones placed and items collected by one test stay for the rest.
/// </summary>
public sealed class WorldPair : IDisposable
{
    public readonly ExampleProcess Host, Client;

    public WorldPair()
    {
        (Host, Client) = TestHost.ConnectedPair();
        Host.Send("start");
        // Waiting for the client's stage 0 terrain resync means each test starts with both copies
        // in the run.
        Client.WaitFor("[terrain] resync requested for stage 0 (144 blocks tracked)");
    }

    public void Dispose() { Host.Dispose(); Client.Dispose(); }
}

public class WorldTests : IClassFixture<WorldPair>
{
    readonly ExampleProcess host, client;
    public WorldTests(WorldPair pair) { host = pair.Host; client = pair.Client; }

    // Polls `state` until its line starting with "state: <prefix>" matches the pattern; returns the match.
    static Match Until(ExampleProcess p, string prefix, string pattern, double seconds = 8)
    {
        // Each pass sends state, so WaitFor sees only the reply to that pass; the deadline is
        // checked only after a miss, so at least one pass always runs, and a pass begun just
        // before the deadline can still wait up to WaitFor's 15 seconds.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            p.Send("state");
            string line = p.WaitFor("state: " + prefix);
            var m = Regex.Match(line, pattern);
            if (m.Success) return m;
            if (DateTime.UtcNow > until) throw new TimeoutException($"{prefix}: no \"{pattern}\" in: {line}");
            Thread.Sleep(150);
        }
    }

    [Fact]
    public void Terrain_DigsReachTheOtherSide_AndAppliedBreaksSpawnNoPickup()
    {
        host.Send("dig 3 3");
        host.WaitFor("dig: block 3,3 broken");
        Until(client, "terrain:", @"applied=[1-9]");
        // The client digging the same block finds nothing, so the host's break was applied there,
        // and pickups spawned=0 shows the applied break spawned none.
        client.Send("dig 3 3");
        client.WaitFor("dig: no block at 3,3");
        Until(client, "map:", "pickups spawned=0 ");

        // damage travels as a fraction of the block's life; a regenerating block loses one layer
        host.Send("dig 4 1 30");
        host.Send("dig 1 3");
        host.WaitFor("dig: block 1,3 life 100/100 layers 1");
        Until(client, "terrain:", @"applied=[3-9]");
        // A damage of 0 only reads the block back: the host's 30 arrives as 69.8 of 100, and block
        // 1,3 shows the host's life and layer count.
        client.Send("dig 4 1 0");
        client.WaitFor("dig: block 4,1 life 69.8/100");
        client.Send("dig 1 3 0");
        client.WaitFor("dig: block 1,3 life 100/100 layers 1");

        // The reverse way: once the client's break counts as sent and the host's as applied, the
        // host's own dig there must miss.
        client.Send("dig 6 5");
        client.WaitFor("dig: block 6,5 broken");
        Until(client, "terrain:", @"sent=[1-9]");
        Until(host, "terrain:", @"applied=[1-9]");
        host.Send("dig 6 5");
        host.WaitFor("dig: no block at 6,5");
    }

    [Fact]
    public void Objectives_HostProgressAndClientContributions_AndTheHostsDropPod_AndLayout()
    {
        host.Send("collect currency 5");
        Until(client, "objectives: ", @"Collect gold 5/20");
        // Host 5 plus client 3 gives 8 of 20 on both sides, so the client's collection is counted
        // into the host's objective.
        client.Send("collect currency 3");
        Until(host, "objectives: ", @"Collect gold 8/20");
        Until(client, "objectives: ", @"Collect gold 8/20");

        // 12 more gold makes 20; the other kinds are collected for the remaining objectives, after
        // which the host reports a drop pod.
        foreach (var c in new[] { "collect currency 12", "collect egg 3", "collect pickup 2", "collect tnt 2", "collect aquark 3" }) host.Send(c);
        string pod = Until(host, "objectives: ", @"drop pod at (\(.*\))").Groups[1].Value;
        // The client must show the pod at the host's exact position while skipping its own.
        Until(client, "objectives: ", @"Deliver aquarks 3/3 done; drop pod at " + Regex.Escape(pod));
        Assert.Contains("[objective] client: own drop pod skipped", client.Output);

        string hostList = Until(host, "layout: huuliStages", @"\[(.*)\]").Groups[1].Value;
        // The client's local layout is set to 9,9,9, and Until waits until the host's list
        // replaces it.
        client.Send("layout 9,9,9");
        client.WaitFor("layout: huuliStages [9,9,9]");
        Until(client, "layout: huuliStages", @"\[" + Regex.Escape(hostList) + @"\]");
        Assert.Contains("[layout] client: huuliStages [9,9,9] differ from the host's", client.Output);
    }

    [Fact]
    public void WorldObjects_ZonesPodsCratesAndSacks_AreShared()
    {
        host.Send("zone");
        host.WaitFor("zone: placed at (4.0, 0.0)");
        Until(client, "zones: ", @"0:\(4\.0, 0\.0\) r=3 eWaiting");
        // The client fills zone 0; the host reports it activated with a landing pod, and the
        // client must show that pod at the same position.
        client.Send("fill 0");
        string pod = Until(host, "zones: ", @"eActivated; pods: (\(.*\)) Landing").Groups[1].Value;
        Until(client, "zones: ", @"eActivated; pods: " + Regex.Escape(pod) + " Landing");

        // The pod leaves only once both players used it: the client first, then the host.
        client.Send("usepod");
        client.WaitFor("[world] pod #0: used by the local player");
        host.Send("usepod");
        host.WaitFor("[world] host: pod #0 used by everybody, leaving");
        Until(host, "zones: ", @"pods: $");
        Until(client, "zones: ", @"pods: $");

        host.Send("zone"); // a second pod, the client the last to use it
        Until(client, "zones: ", @"1:\(4\.0, 0\.0\) r=3 eWaiting");
        client.Send("fill 1");
        Until(host, "zones: ", @"pods: \(.*\) Landing");
        Until(client, "zones: ", @"pods: \(.*\) Landing");
        host.Send("usepod");
        // The host used the second pod first, so its pod stays opened until the client uses it
        // too.
        Until(host, "zones: ", @"pods: \(.*\) eOpened"); // the host's pod is ready to leave, the client's not yet
        client.Send("usepod");
        host.WaitFor("[world] host: pod #1 used by everybody, leaving");
        Until(host, "zones: ", @"pods: $");
        Until(client, "zones: ", @"pods: $");

        client.Send("pickup 9 9");
        client.WaitFor("pickup: crate 9,9 eWaitingForPlayer");
        // On the client's map, crate 9,9 is collected while 2,2 stays waiting, and the host then
        // finds no crate there.
        Until(client, "map:", @"crates=\[2,2:eWaitingForPlayer 9,9:eCollected\]");
        host.Send("pickup 9 9");
        host.WaitFor("pickup: no crate at 9,9");

        client.Send("sack 8 4");
        // The client's touch waits for the host; popped must then show on both sides.
        client.WaitFor("sack: touched at (8.0, 4.0) (waiting for the host)");
        Until(host, "map:", @"\(8\.0, 4\.0\):popped");
        Until(client, "map:", @"\(8\.0, 4\.0\):popped");
    }

    [Fact]
    public void WeaponFx_EveryKindFiredOnOneSide_IsDrawnOnTheOther()
    {
        foreach (var kind in new[] { "projectile", "explosion", "shrapnel", "beam" }) host.Send("fire " + kind);
        // spawned must be 3 or more (one digit 3 to 9, or any two digits), with at least one beam
        // update.
        Until(client, "fx:", @"spawned=([3-9]|\d\d).* beamUpd=[1-9]");
        host.Send("fire beamoff");
        client.Send("fire projectile");
        Until(host, "fx:", @"spawned=[1-9]");
    }

    [Fact]
    public void Minimap_ShowsTheClientAsADotWhenNear_AndAnEdgeArrowWhenFar()
    {
        client.Send("goto 3 0");
        // The remote player's id is taken from the dot's name, so the far check looks at the same
        // player's dot and arrow.
        var id = Until(host, "minimap:", @"DRGSMP_RemoteDot_(\d+)=on DRGSMP_RemoteArrow_\d+=off").Groups[1].Value;
        client.Send("goto 100 0");
        Until(host, "minimap:", $@"DRGSMP_RemoteDot_{id}=off DRGSMP_RemoteArrow_{id}=on");
        client.Send("goto 0 0");
    }

    [Fact]
    public void Saves_Instance2WritesNothing_ACoopRunSkipsTheMidRunSave()
    {
        client.Send("save");
        // The client is instance 2, whose first write is blocked, so it writes no file at all.
        client.WaitFor("save: wrote no file");
        Assert.Contains("[saveguard] instance 2: blocked first write", client.Output);
        host.Send("save");
        // The host writes prefs and profile but no midrun file, since a co-op run is active.
        host.WaitFor("save: wrote prefs.json, profile_0.json");
        Assert.Contains("[coopsave] co-op run active: mid-run save blocked", host.Output);
    }

    [Fact]
    public void Saves_OutsideARun_WriteProfilePrefsAndMidRunState()
    {
        // A lone copy in a fresh folder is instance 1 and not in a run, so it also writes the
        // midrun file and no save guard line appears.
        using var p = new ExampleProcess(TestHost.NewFolder());
        p.WaitFor("loaded (overlay key: F8)");
        p.Send("save");
        p.WaitFor("save: wrote midrun_0.json, prefs.json, profile_0.json");
        Assert.DoesNotContain("[saveguard]", p.Output);
    }
}
