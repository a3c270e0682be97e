// Shared test helpers: the plug-in loaded in-process (once per test process) with frames to run, and ExampleProcess,
// a copy of the host example started in its own folder, driven by typed commands.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;

public static class TestHost
{
    /// <summary>
    /// Gate keeps tests that run in parallel from loading twice. Once loaded, NetManager and the
    /// other statics stay for every later test in the process.
    /// </summary>
    static readonly object Gate = new();
    static readonly List<string> LogLines = new();
    static bool _loaded;

    /// <summary>Everything written to the console since the plug-in was loaded (its log, the game's lines).</summary>
    public static string Log { get { lock (LogLines) return string.Join("\n", LogLines); } }

    /// <summary>Loads the plug-in as BepInEx does and boots the game stand-in, from a fresh folder; once per process.</summary>
    public static void Load()
    {
        lock (Gate)
        {
            if (_loaded) return;
            _loaded = true;
            // Tapped before the plug-in loads so that its load lines already reach Log.
            Console.SetOut(new LineTap(Console.Out));
            // The plug-in writes its BepInEx config relative to the current folder, so a fresh one
            // keeps runs apart.
            Directory.SetCurrentDirectory(NewFolder());
            PluginHost.Load(typeof(DRGSMultiplayer.Plugin).Assembly);
            GameController.Boot();
            Frames(1);
        }
    }

    /// <summary>Runs n frames of the game (Update, then OnGUI) of dt seconds each.</summary>
    public static void Frames(int n, float dt = 1f / 30)
    {
        for (int i = 0; i < n; i++) EngineHost.RunFrame(dt);
    }

    static readonly HashSet<int> UsedPorts = new();

    /// <summary>A fresh folder to run example copies from (copies started in it share its BepInEx/ and its TMPDIR, so
    /// they are instances 1, 2, ...). Its config is written before the first start: a free LocalPort of its own, then
    /// the given cfg lines (e.g. "[Lobby]", "MaxPlayers = 2").</summary>
    public static string NewFolder(params string[] configLines)
    {
        // The first 8 hex digits of a new GUID keep folders apart within one temp directory.
        string dir = Path.Combine(Path.GetTempPath(), "drgsmp-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(Path.Combine(dir, "tmp"));
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        // LocalPort goes first under [Net]. Lines passed without a section header of their own,
        // such as "TimeoutSeconds = 1", land under [Net] too.
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "drgs.multiplayer.cfg"),
            $"[Net]\nLocalPort = {FreePort()}\n" + string.Join("\n", configLines) + "\n");
        return dir;
    }

    /// <summary>Two copies of one new folder at the main menu with the overlay open: the first hosting over loopback,
    /// the second joined to it.</summary>
    public static (ExampleProcess host, ExampleProcess client) ConnectedPair()
    {
        string dir = NewFolder();
        var host = new ExampleProcess(dir);
        host.WaitFor("loaded (overlay key: F8)");
        var client = new ExampleProcess(dir);
        client.WaitFor("loaded (overlay key: F8)");
        foreach (var p in new[] { host, client })
            foreach (var c in new[] { "wait 0.5", "key Space", "wait 0.2", "key Return", "wait 0.2", "key Return", "wait 0.2", "key F8", "wait 0.2" }) p.Send(c);
        host.Send("click Local Host");
        host.WaitFor("[net] hosting (loopback)");
        client.Send("click Local Join");
        client.WaitFor("[net] connected to host Local-Host (1)");
        host.WaitFor("[net] peer joined: Local-");
        return (host, client);
    }

    /// <summary>A UDP port of 127.0.0.1 that is free now and not handed out before in this test run.</summary>
    public static int FreePort()
    {
        lock (UsedPorts)
            while (true)
            {
                // Binding port 0 lets the OS pick. The socket is closed at the end of each round,
                // so the port is free only at that moment.
                using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                int port = ((IPEndPoint)s.LocalEndPoint).Port;
                // Ports at or above 65000 are skipped because the config accepts 1024 to 65000.
                // UsedPorts stops one port going to two folders in this run.
                if (port < 65000 && UsedPorts.Add(port)) return port;
            }
    }

    /// <summary>
    /// Every char written to the console is echoed to the real console, and each finished line is
    /// added to LogLines without its '\r'. A line gets into Log only once its '\n' arrives.
    /// </summary>
    sealed class LineTap : TextWriter
    {
        readonly TextWriter _inner;
        readonly StringBuilder _line = new();
        public LineTap(TextWriter inner) { _inner = inner; }
        public override Encoding Encoding => _inner.Encoding;
        public override void Write(char c)
        {
            _inner.Write(c);
            lock (LogLines)
            {
                if (c == '\n') { LogLines.Add(_line.ToString().TrimEnd('\r')); _line.Clear(); }
                else _line.Append(c);
            }
        }
    }
}

/// <summary>A copy of the host example (DRGSMultiplayer.Example.dll, beside the test assembly) run by `dotnet` in a folder
/// (TestHost.NewFolder) with that folder's tmp/ as TMPDIR; Send types a command, WaitFor waits for
/// a line; Dispose kills it.</summary>
public sealed class ExampleProcess : IDisposable
{
    readonly Process _p;
    readonly List<string> _lines = new();
    int _mark;
    public string Folder { get; }

    public ExampleProcess(string folder, IDictionary<string, string> env = null)
    {
        Folder = folder;
        string dll = Path.Combine(AppContext.BaseDirectory, "DRGSMultiplayer.Example.dll");
        var psi = new ProcessStartInfo(Isolated ? "unshare" : "dotnet")
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        string mutexes = Path.Combine(folder, "mutexes");
        // Each folder gets its own world-writable mutex directory tree, which is bound over
        // /tmp/.dotnet below.
        if (Isolated)
            foreach (var sub in new[] { "", "shm", "lockfiles", "shm/global", "lockfiles/global" })
                Directory.CreateDirectory(Path.Combine(mutexes, sub)).UnixFileMode = (UnixFileMode)0x1FF; // rwxrwxrwx, as .NET wants
        // unshare -m runs sh in a new mount namespace. There $0 is the folder's mutexes/ and $1
        // the dll, and exec replaces the shell with dotnet.
        if (Isolated)
            foreach (var arg in new[] { "-m", "sh", "-c", "mount --bind \"$0\" /tmp/.dotnet && exec dotnet \"$1\"", mutexes, dll })
                psi.ArgumentList.Add(arg);
        else psi.ArgumentList.Add(dll);
        // Copies in one folder share its tmp/, which is what makes them instances 1, 2, ... of
        // each other.
        psi.Environment["TMPDIR"] = Path.Combine(folder, "tmp");
        // The test runner's own environment must not turn on AutoLocal or smoke mode. Tests that
        // want them pass them in env.
        psi.Environment.Remove("DRGSMP_AUTOLOCAL");
        psi.Environment.Remove("DRGSMP_SMOKE");
        foreach (var kv in env ?? new Dictionary<string, string>()) psi.Environment[kv.Key] = kv.Value;
        _p = new Process { StartInfo = psi };
        _p.OutputDataReceived += (_, e) => Add(e.Data);
        _p.ErrorDataReceived += (_, e) => Add(e.Data);
        _p.Start();
        _p.BeginOutputReadLine();
        _p.BeginErrorReadLine();
    }

    void Add(string line)
    {
        // A null line marks the end of that stream.
        if (line == null) return;
        // Wakes any WaitFor blocked on the list.
        lock (_lines) { _lines.Add(line); Monitor.PulseAll(_lines); }
    }

    /// <summary>.NET keeps named mutexes (the plug-in's instance detection) in /tmp/.dotnet whatever TMPDIR says; where the
    /// test may make a mount namespace, each folder's copies get the folder's mutexes/ there, so they count only each other.</summary>
    static readonly bool Isolated = Probe();
    static bool Probe()
    {
        try
        {
            Directory.CreateDirectory("/tmp/.dotnet");
            // Tries the same unshare and bind mount once. An exit code of 0 means mount namespaces
            // can be used, and any exception gives false.
            using var p = Process.Start(new ProcessStartInfo("unshare", "-m sh -c \"mount --bind /tmp /tmp/.dotnet\"") { RedirectStandardError = true });
            p.WaitForExit(5000);
            return p.ExitCode == 0;
        }
        catch { return false; }
    }

    public string Output { get { lock (_lines) return string.Join("\n", _lines); } }
    public bool HasExited => _p.HasExited;
    public int Id => _p.Id;

    /// <summary>Types one command line; the next WaitFor looks only at lines printed from now on.</summary>
    public void Send(string command)
    {
        // The mark is set before the command is written, so its first output cannot slip in ahead
        // of the mark.
        lock (_lines) _mark = _lines.Count;
        _p.StandardInput.WriteLine(command);
        _p.StandardInput.Flush();
    }

    /// <summary>The first line (since the last Send) containing the text.</summary>
    public string WaitFor(string text, double seconds = 15) => WaitFor(l => l.Contains(text), text, seconds);
    /// <summary>The first line (since the last Send) matching the pattern.</summary>
    public string WaitFor(Regex pattern, double seconds = 15) => WaitFor(pattern.IsMatch, pattern.ToString(), seconds);

    string WaitFor(Func<string, bool> match, string what, double seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        bool exited = false;
        lock (_lines)
            for (int i = _mark; ; )
            {
                // i carries over between rounds, so each line is checked only once.
                for (; i < _lines.Count; i++) if (match(_lines[i])) return _lines[i];
                if (exited || DateTime.UtcNow >= until)
                    throw new TimeoutException($"no line with \"{what}\" in {seconds}s{(exited ? " (exited)" : "")}; output:\n" + string.Join("\n", _lines.TakeLast(60)));
                // Read before waiting, so lines printed just before the exit are still scanned in
                // one last round before the throw.
                exited = _p.HasExited; // one more look after it exited
                // Returns after 200 ms, or sooner when Add pulses.
                Monitor.Wait(_lines, 200);
            }
    }

    /// <summary>Waits for the process to end by itself (e.g. after quit).</summary>
    public bool WaitForExit(double seconds = 10) => _p.WaitForExit((int)(seconds * 1000));

    public void Dispose()
    {
        // Kill(true) ends the whole tree, including dotnet started under unshare and sh. A process
        // that is already gone throws, and that is ignored.
        try { if (!_p.HasExited) { _p.Kill(true); _p.WaitForExit(5000); } } catch { }
        _p.Dispose();
    }
}
