// Steam co-op (jobs 4 and 5) on the Steam stand-in: two example copies as two Steam users (DRGSMP_STEAM_NAME) sharing
// one TMPDIR, driven through the overlay.
using System.Text.RegularExpressions;
using Xunit;

public class SteamTests
{
    // Alice and Bob, their overlays open.
    static (ExampleProcess, ExampleProcess) Pair()
    {
        string dir = TestHost.NewFolder();
        // Both copies run from one folder, so they share its tmp/ directory and its config.
        var ps = new[] { "Alice", "Bob" }.Select(n => new ExampleProcess(dir, new Dictionary<string, string> { ["DRGSMP_STEAM_NAME"] = n })).ToArray();
        foreach (var p in ps)
        {
            p.WaitFor("[net] Steam ready: ");
            // F8 opens the overlay; waiting for the "key: F8" echo on each copy means both
            // overlays are open before Pair returns.
            p.Send("key F8");
            p.WaitFor("key: F8");
        }
        return (ps[0], ps[1]);
    }

    // Types gui until the overlay shows the text.
    static string Gui(ExampleProcess p, string text)
    {
        // The loop has no bound of its own: each pass sends gui and waits one second, and the when
        // filter swallows the timeout only for passes 0 to 9, so the eleventh miss lets the
        // TimeoutException reach the test.
        for (int i = 0; ; i++)
        {
            p.Send("gui");
            try { return p.WaitFor(text, 1); }
            catch (TimeoutException) when (i < 10) { }
        }
    }

    static ulong Host(ExampleProcess p)
    {
        p.Send("click Host (friends only)");
        // The lobby ID is the run of digits after "created " in the log line.
        return ulong.Parse(Regex.Match(p.WaitFor("[lobby] created "), @"created (\d+)").Groups[1].Value);
    }

    [Fact]
    public void HostJoinTrafficCopyPasteJoinLeave()
    {
        var (a, b) = Pair();
        using var _a = a;
        using var _b = b;
        // The Steam ID shown must start with 7656, and the double space is part of the expected
        // text.
        Assert.Matches(@"You: Alice  \(7656\d+\)", Gui(a, "You: "));
        Assert.DoesNotContain("Steam not ready", a.Output);

        ulong lobby = Host(a);
        Gui(a, "Alice [host] (you)");
        Gui(b, "Alice  [v0.1.0]");
        b.Send("click Join");
        b.WaitFor("[net] connected to host Alice");
        a.WaitFor("[net] peer joined: Bob");
        a.WaitFor("[proxy] first state from "); // player state both ways
        b.WaitFor("[proxy] first state from ");
        Gui(a, "Bob   hb ");
        Gui(b, "Alice [host]   hb ");

        // Paste+Join below reads the clipboard, and the rejoin is checked against the same lobby
        // ID, so Copy must have run first; waiting for its echo keeps that order.
        a.Send("click Copy");
        a.WaitFor("click: Copy");
        b.Send("click Leave");
        Gui(b, "Paste+Join");
        b.Send("click Paste+Join");
        b.WaitFor("[lobby] joined " + lobby);
        b.WaitFor("[net] connected to host Alice");

        // The host leaving ends Bob's connection, and his overlay falls back to Offline.
        a.Send("click Leave");
        b.WaitFor("[net] disconnected: ");
        Gui(b, "State: Offline");
    }

    [Fact]
    public void InviteJoinsTheGamesLobby_HostGoneEndsIt()
    {
        var (a, b) = Pair();
        using var _a = a;
        using var _b = b;
        ulong lobby = Host(a);
        b.Send("invite " + lobby);
        b.WaitFor($"[lobbyfix] game joined lobby {lobby}");
        b.WaitFor("[net] connected to host Alice");
        a.Send("quit"); // the lobby passes to Bob: the host is gone
        b.WaitFor("[net] disconnected: Host left the lobby");
    }

    [Fact]
    public void ClipboardTextAndForeignLobby_AreRefused()
    {
        var (a, b) = Pair();
        using var _a = a;
        using var _b = b;
        a.Send("gamelobby"); // the game's own lobby, without the mod's data
        string foreign = Regex.Match(a.WaitFor("gamelobby: "), @"\d+").Value;
        // Both copies share one folder, so the clipboard file written here is the one Bob's
        // Paste+Join reads.
        string clipboard = Path.Combine(a.Folder, "tmp", "drgs-stubs", "clipboard");

        File.WriteAllText(clipboard, "not a lobby");
        Gui(b, "Paste+Join");
        b.Send("click Paste+Join");
        b.WaitFor("[ui] clipboard is not a lobby ID: 'not a lobby'");
        // The foreign ID is all digits, so it passes the text check and is refused only as a lobby
        // without the mod's data.
        File.WriteAllText(clipboard, foreign);
        b.Send("click Paste+Join");
        b.WaitFor("[lobby] That lobby is not a DRGS Multiplayer lobby");
        Gui(b, "Not in a lobby");
    }
}
