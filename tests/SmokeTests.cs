// Job 18: the smoke-test harness, run as a user would: two example copies with DRGSMP_SMOKE=1 and nothing typed but
// `levelup`, `damage` (god mode) and `state` once the run is up.
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class SmokeTests
{
    [Fact]
    public void Harness_LeavesTheSplash_ConnectsStartsWalksPicksTheCard_AndQuitsWithItsSummary()
    {
        string dir = TestHost.NewFolder();
        var env = new Dictionary<string, string> { ["DRGSMP_SMOKE"] = "1", ["DRGSMP_SMOKE_MINUTES"] = "0.2", ["DRGSMP_SMOKE_GOD"] = "1" };
        using var host = new ExampleProcess(dir, env);
        // The client starts only after the host reports instance 1, so in the shared folder the
        // host is instance 1 and the client the next one.
        host.WaitFor("[instance] this is instance 1");
        using var client = new ExampleProcess(dir, env);

        foreach (var p in new[] { host, client })
        {
            // No Send has run yet, so each WaitFor scans from the first output line, and the order
            // of these waits loses nothing either copy printed earlier.
            p.WaitFor("[smoke] menu: game state SPLASH -> None", 30);
            p.WaitFor("[smoke] run started", 45);
        }
        host.WaitFor("[smoke] auto-start: OnStartGameButton called");

        foreach (var p in new[] { host, client }) { p.Send("damage 100"); p.Send("levelup"); p.Send("wait 3"); p.Send("state"); }
        // Pos blocks for a state line with state=InLevel printed after the last Send, so this
        // first position is read only once the run is back in the level.
        var before = new[] { host, client }.Select(Pos).ToList();         // after the bot picked the card (back InLevel)
        // The 1.5 second pause gives the bot time to move the dwarf more than one unit before the
        // second reading.
        Thread.Sleep(1500);
        foreach (var p in new[] { host, client }) p.Send("state");
        for (int i = 0; i < 2; i++)
        {
            var p = i == 0 ? host : client;
            Assert.True((before[i] - Pos(p)).magnitude > 1f, "the bot walks the dwarf");
            Assert.Contains("damage: hp 100/100", p.Output);                     // god mode
            // levelups=1 counts the single levelup typed above; the wait starts from the mark of
            // the last state Send.
            p.WaitFor("[smoke] summary: reachedStage=True maxStage=0 connectedEver=True levelups=1", 30);
            p.WaitFor("[smoke] done");
            Assert.Matches(@"\[smoke\] t=\d+s .*peers=1 .*rtt=\d+ms", p.Output);
            // WaitForExit only waits; if the copy is still running, the using declaration's
            // Dispose kills it.
            Assert.True(p.WaitForExit(10), "the copy quits by itself");
        }
    }

    static Vector2 Pos(ExampleProcess p)
    {
        var m = Regex.Match(p.WaitFor("state: run: state=InLevel"), @"pos=\((-?[\d.]+), (-?[\d.]+)\)");
        return new Vector2(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
    }
}
