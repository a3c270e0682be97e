// Job 11 (enemy sync) through two example copies connected over loopback, in a run: EnemySync and its hooks.
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

public class EnemyTests
{
    /// <summary>
    /// Sends `start` to the host only, then waits until the client's enemy sync logs that it
    /// entered stage 0, so both sides have a stage to spawn into before any enemy command is sent.
    /// </summary>
    static void Start(ExampleProcess host, ExampleProcess client)
    {
        host.Send("start");
        client.WaitFor("[enemy] client: entered stage 0");
    }

    /// <summary>
    /// One enemy as read from a `state` line: its type, the X and Z of its position (the Y value is
    /// matched but dropped) and its hit points.
    /// </summary>
    record Foe(string Type, float X, float Z, long Hp);

    // The enemies `state` lists now.
    static List<Foe> Enemies(ExampleProcess p)
    {
        p.Send("state");
        // The header line gives the count n. Waiting for the line of enemy n-1 makes sure all n
        // enemy lines are in Output before it is split; with n = 0 nothing is waited for and the
        // result is empty.
        int n = int.Parse(Regex.Match(p.WaitFor("state: enemies: "), @"enemies: (\d+)").Groups[1].Value);
        if (n > 0) p.WaitFor($"state: enemy {n - 1}: ");
        var lines = p.Output.Split('\n');
        // Output keeps every earlier `state` dump, so the last header is the one for this request.
        int at = Array.FindLastIndex(lines, l => l.StartsWith("state: enemies: "));
        // For example, "state: enemy 0: Grunt pos=(3.5, 0.0, -2.1) hp=100" becomes Foe("Grunt",
        // 3.5, -2.1, 100); the order of the lines is kept.
        return lines.Skip(at + 1).Take(n).Select(l => Regex.Match(l, @": (\w+) pos=\(([-\d.]+), [-\d.]+, ([-\d.]+)\) hp=(\d+)"))
            .Select(m => new Foe(m.Groups[1].Value, F(m.Groups[2].Value), F(m.Groups[3].Value), long.Parse(m.Groups[4].Value))).ToList();
    }

    /// <summary>
    /// Parsing with the invariant culture makes '.' the decimal point on any machine locale.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    // Polls `state` until the enemies satisfy the condition.
    static List<Foe> Until(ExampleProcess p, Func<List<Foe>, bool> ok, double seconds = 8)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            // The condition is checked before the deadline, so a poll that finishes after the
            // deadline can still pass.
            var e = Enemies(p);
            if (ok(e)) return e;
            // The message holds the last poll's enemies, so a failure shows how far the two sides
            // were apart.
            if (DateTime.UtcNow > until) throw new TimeoutException("enemies: " + string.Join("; ", e));
            Thread.Sleep(200);
        }
    }

    /// <summary>
    /// Enemies keep walking between the host's poll and the client's, so positions only have to
    /// agree within 1 unit on X and on Z, and the types must match.
    /// </summary>
    static bool Near(Foe a, Foe b) => a.Type == b.Type && Math.Abs(a.X - b.X) < 1f && Math.Abs(a.Z - b.Z) < 1f;

    [Fact]
    public void HostSpawn_ClientShowsPuppetsFollowingTheHostsEnemies_AndRollsNoWavesOfItsOwn()
    {
        var (host, client) = TestHost.ConnectedPair();
        using (host) using (client)
        {
            Start(host, client);
            host.Send("wait 0.2"); host.Send("spawn 3");
            host.WaitFor("spawned 3 enemies");
            Until(client, e => e.Count == 3);
            for (int i = 0; i < 2; i++) // twice: the puppets follow the enemies as they walk to the dwarves
            {
                Thread.Sleep(600);
                var h = Enemies(host);
                // Zip pairs enemies by index, so the client must list its puppets in the host's
                // order, with equal hit points.
                var c = Until(client, e => e.Count == 3 && e.Zip(h).All(p => Near(p.First, p.Second) && p.First.Hp == p.Second.Hp));
                // None was hit, so every puppet must still be at its full 100.
                Assert.All(c, e => Assert.Equal(100, e.Hp));
            }
            // On the client, both `spawn` and `lootbug` must create nothing: only the host spawns
            // enemies.
            client.Send("spawn 2");
            client.WaitFor("spawned 0 enemies");
            client.Send("lootbug");
            client.WaitFor("lootbug not spawned");
            client.WaitFor("[enemy] client: local SpawnAt(LootBug) skipped (host-owned)");
        }
    }

    [Fact]
    public void ClientHit_DamagesTheHostsEnemy_AndTheHostsKillRemovesItOnBoth()
    {
        var (host, client) = TestHost.ConnectedPair();
        using (host) using (client)
        {
            Start(host, client);
            host.Send("wait 0.2"); host.Send("spawn 3");
            Until(client, e => e.Count == 3);
            client.Send("hit 0 50");
            // Enemy 1 staying at 100 shows that the client's 50 damage reached the host's enemy 0
            // and no other enemy.
            Until(host, e => e[0].Hp == 50 && e[1].Hp == 100);
            // The client only sees 50 after the host's new value is synced back.
            Until(client, e => e[0].Hp == 50);

            host.Send("hit 0 100000");
            host.WaitFor("hit 0: hp 0");
            Until(host, e => e.Count == 2);
            // Both survivors at 100 shows that the enemy removed on both sides was the damaged
            // one.
            Until(client, e => e.Count == 2 && e.All(f => f.Hp == 100));
        }
    }

    [Fact]
    public void BossLootbugHealAndHuuli_ReachTheOtherSide()
    {
        var (host, client) = TestHost.ConnectedPair();
        using (host) using (client)
        {
            Start(host, client);
            host.Send("wait 0.2"); host.Send("boss");
            host.WaitFor("[enemy] host: boss spawned (1, objective");
            client.WaitFor("[enemy] client: boss healthbar shown for 1 puppet(s)");
            client.WaitFor("[game] boss health bar: Dreadnought 5000/5000");

            host.Send("lootbug");
            client.WaitFor("[enemy] client: 1 host lootbug spawn(s) counted (1 this map)");
            Until(client, e => e.Count == 2);

            // Moves 30 hit points from enemy 0 (the boss) to enemy 1 (the lootbug), so the boss
            // shown on the client drops from 5000 to 4970.
            host.Send("heal 0 1 30");
            client.WaitFor("[game] heal transfer Dreadnought -> LootBug: 30");
            Until(client, e => e[0].Hp == 4970);

            client.Send("goto 30 0");
            Thread.Sleep(1000); // the host's proxy of the client moves there
            client.Send("huuli");
            client.WaitFor("[enemy] client: Huuli artifact -> host spawns 3 Huuli around me");
            host.WaitFor(new Regex(@"\[enemy\] host: Huuli artifact of \d+: spawned 3/3 Huuli"));
            Until(client, e => e.Count(f => f.Type == "Huuli") == 3);
            // Five enemies: the boss, the lootbug and 3 Huuli. Each Huuli's X lies within 15 of
            // the client's X of 30, not around the host.
            Assert.All(Until(host, e => e.Count == 5).Where(f => f.Type == "Huuli"), f => Assert.InRange(f.X, 15f, 45f)); // around the client
        }
    }

    [Fact]
    public void EnemiesSpawnedBeforeTheClientsStageIsUp_ReachItThroughTheResync()
    {
        var (host, client) = TestHost.ConnectedPair();
        using (host) using (client)
        {
            // SIGSTOP freezes the client process, so it cannot enter the stage while the host
            // starts and spawns. The finally block always sends SIGCONT, so the client is not left
            // frozen if a wait fails.
            Process.Start("kill", $"-STOP {client.Id}").WaitForExit();
            try
            {
                host.Send("start"); host.Send("wait 0.2"); host.Send("spawn 3");
                host.WaitFor("spawned 3 enemies");
                Thread.Sleep(500);
            }
            finally { Process.Start("kill", $"-CONT {client.Id}").WaitForExit(); }
            // Once resumed, the client finds no puppets and asks for a resync. The host then sends
            // all 3 enemies that already exist.
            client.WaitFor("[enemy] client: resync requested for stage 0 (0 puppets)");
            host.WaitFor(new Regex(@"\[enemy\] host: resync -> \d+: 3 shared enemies"));
            Until(client, e => e.Count == 3);
        }
    }
}
