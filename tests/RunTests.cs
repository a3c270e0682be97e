// Jobs 6-10 through two example copies connected over loopback: run start sync and shared seeds (Session, MissionSeed),
// remote players and skins (ProxyManager), gates (SessionFlow), downed/revive, RunLost and RunLeft (Revive, SessionFlow).
using System.Text.RegularExpressions;
using Xunit;

public class RunTests
{
    /// <summary>
    /// The host waits before `start`, and the helper returns only after both sides log that stage 0
    /// has begun.
    /// </summary>
    static void StartRun(ExampleProcess host, ExampleProcess guest)
    {
        host.Send("wait 0.5"); host.Send("start");
        host.WaitFor("[game] stage 0 begins");
        guest.WaitFor("[game] stage 0 begins");
    }

    /// <summary>
    /// The guest's id is the digits after the last colon of its "client bound" line, for example
    /// "7" from a line ending in ":7". Proxy names and labels use that id.
    /// </summary>
    static string Id(ExampleProcess p) => Regex.Match(p.WaitFor("[loop] client bound"), @":(\d+)$").Groups[1].Value;

    [Fact]
    public void RunStart_ClientWaitsForHost_HostStartGivesBothTheSameSeedRngAndLevel()
    {
        var (host, guest) = TestHost.ConnectedPair();
        using (host) using (guest)
        {
            // Before the host starts a run, the guest's `start` is blocked, its GUI shows the
            // waiting text, and its run state stays None.
            guest.Send("start");
            guest.WaitFor("[session] start blocked: waiting for host to start the run");
            guest.Send("wait 0.3"); guest.Send("gui");
            guest.WaitFor("Waiting for host to start the run...");
            guest.Send("state");
            guest.WaitFor("run: state=None");

            host.Send("start");
            // The seed in the host's RunStart must be the seed the guest applies.
            string seed = Regex.Match(host.WaitFor("[session] RunStart sent: seed="), @"seed=(\d+)").Groups[1].Value;
            guest.WaitFor($"[session] applying RunStart seed={seed} ");
            foreach (var call in new[] { "RunStateManager.OnNewCycleSetup", "MHandlerSpawnCocoons.OnStageBegin" })
            {
                string h = host.WaitFor($"before {call}"), g = guest.WaitFor($"before {call}");
                // From "Random.InitState" onward, the lines must be identical on both sides before
                // each of the two calls, so both draw from the same random state.
                Assert.Equal(h[h.IndexOf("Random.InitState")..], g[g.IndexOf("Random.InitState")..]);
            }
            string hl = host.WaitFor("[game] stage 0 begins"), gl = guest.WaitFor("[game] stage 0 begins");
            // The part of the line from "level=" onward must be equal, so both build the same
            // level.
            Assert.Equal(hl[hl.IndexOf("level=")..], gl[gl.IndexOf("level=")..]);
        }
    }

    [Fact]
    public void RemotePlayers_ProxyFollowsGoto_LabelShowsHp_SkinChangeIsShown()
    {
        var (host, guest) = TestHost.ConnectedPair();
        using (host) using (guest)
        {
            string id = Id(guest);
            StartRun(host, guest);
            // On the host, the proxy must stand at the guest's `goto` point (5, 7), and the label
            // must read 60% after 40 damage.
            guest.Send("goto 5 7"); guest.Send("damage 40"); guest.Send("skin Gunner_Default");
            host.WaitFor($"[proxy] look of {id}: Gunner skin 'Gunner_Default'");
            host.WaitFor($"[proxy] showing skin 'Gunner_Default' for {id}");
            host.Send("wait 1"); host.Send("state"); host.Send("gui");
            host.WaitFor($"run: proxy DRGSMP_Proxy_{id} at (5.0, 7.0)");
            host.WaitFor(new Regex($@"\[label\] Local-{id}  60%$"));
        }
    }

    [Fact]
    public void Gates_StageEndAndShopExitWaitForEveryPlayer()
    {
        var (host, guest) = TestHost.ConnectedPair();
        using (host) using (guest)
        {
            StartRun(host, guest);
            // The stage only ends when every player has extracted. With one of two extracted, the
            // host shows 1/2 until the guest extracts too.
            host.Send("extract"); host.Send("wait 0.5"); host.Send("gui");
            host.WaitFor("Waiting for teammates (1/2)");
            guest.Send("extract");
            host.WaitFor("[game] stage 0 done: shop");
            guest.WaitFor("[game] stage 0 done: shop");

            // Leaving the shop uses the same gate: the guest waits at 1/2 until the host also
            // sends `play`.
            guest.Send("play"); guest.Send("wait 0.5"); guest.Send("gui");
            guest.WaitFor("Waiting for teammates (1/2)");
            host.Send("play");
            host.WaitFor("[game] stage 1 begins");
            guest.WaitFor("[game] stage 1 begins");
        }
    }

    [Fact]
    public void Downed_RevivedByTeammate_AllDownIsRunLost_EndRunTellsTheOthers()
    {
        var (host, guest) = TestHost.ConnectedPair();
        using (host) using (guest)
        {
            StartRun(host, guest);
            guest.Send("goto 5 7"); guest.Send("damage 100000"); guest.Send("wait 0.3"); guest.Send("gui");
            guest.WaitFor("[revive] local player DOWNED; waiting for a teammate");
            guest.WaitFor("[label] DOWNED");
            host.WaitFor("is DOWNED (stage 0)");
            host.Send("wait 0.3"); host.Send("gui");
            host.WaitFor(new Regex(@"\[label\] Local-\d+  0%  DOWNED"));
            // The host walks to where the guest went down and stays there long enough to revive
            // it.
            host.Send("goto 5 7"); host.Send("wait 4");
            guest.WaitFor("[revive] local player up (revived by Local-Host)", 10);

            guest.Send("wait 2.6"); guest.Send("damage 100000"); // a revived dwarf is immune for 2.5 s
            host.WaitFor("is DOWNED (stage 0)");
            // With the guest down again, the host going down leaves no one standing. That is a
            // lost run, which the guest learns from the host.
            host.Send("damage 100000");
            host.WaitFor("[revive] last player down: run lost");
            guest.WaitFor("[flow] RunLost received from Local-Host");
            guest.WaitFor("[game] the dwarf died: run lost, end screen");

            // `endrun` sends RunLeft, and the guest reports that the host left the run.
            host.Send("endrun");
            host.WaitFor("[flow] local run ended; RunLeft sent");
            guest.WaitFor("[flow] peer Local-Host left the run");
        }
    }
}
