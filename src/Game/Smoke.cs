/*
 * A self-driving multiplayer test harness, built as static state that the plugin's repeated Update
 * calls advance. Init decides from marker files or environment variables whether it runs at all,
 * and sets Minutes and God. Each Update then starts the clock on its first call and subscribes to
 * network messages once. It runs the menu, bot, ping and tracking steps, each isolated by Guard,
 * writes a stat line every StatPeriod seconds, and checks whether to quit. Ping packets carry the
 * sender's own send time, which the receiver echoes back unchanged, so round-trip time is measured
 * on one clock only.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using DRGSMultiplayer.Net;
using UnityEngine;
using DRGSMultiplayer.UI;

namespace DRGSMultiplayer.Game
{
    // SMOKE TEST harness. Inert unless the marker file
    // <BepInEx>/DRGSMP_SMOKE exists (optionally holding a number of minutes, default 6) or env DRGSMP_SMOKE=1.
    // When enabled it: marks the local player ready + drives the permission screens, keeps walking the stage,
    // clicks reward cards at the level-up screen and bops a couple of shops, logs a periodic STAT line (state, stage,
    // player hp, local/puppet enemy counts, host shared enemies, ping from echo round-trips, kbps, terrain-edit and
    // weapon-fx packet counts), and quits the game Minutes after the run is detected as started + a hard wall-time cap.
    internal static class Smoke
    {
        /// <summary>
        /// Only Init sets this to true; until then Update returns at once.
        /// </summary>
        public static bool Enabled { get; private set; }
        public static bool God;
        public const double StatPeriod = 10;
        private static bool _started;
        /// <summary>
        /// _t0 is NetManager.Now at the first enabled Update; Elapsed and the hard cap are measured
        /// from it.
        /// </summary>
        private static double _t0; public static double Minutes = 6;
        private static double _runStart = -1, _endScreenSince = -1;   // runStart anchors the quit timer; endScreenSince tracks the post-run menu

        private static NetManager Net => NetManager.Instance;
        /// <summary>
        /// Reads 0 before the first enabled Update has anchored _t0.
        /// </summary>
        public static double Elapsed => _started ? NetManager.Now - _t0 : 0;
        public static int MaxStage => _maxStage;

        public static void Init()
        {
            try
            {
                string marker = Path.Combine(Paths.BepInExRootPath, "DRGSMP_SMOKE");
                bool envOn = Environment.GetEnvironmentVariable("DRGSMP_SMOKE") == "1";
                bool fileOn = File.Exists(marker);
                if (!envOn && !fileOn) return;
                Enabled = true;
                double m = 0;
                string raw = null;
                // Only a positive number read from the marker file sets Minutes directly. An
                // empty, unparsable, zero or negative value falls through to DRGSMP_SMOKE_MINUTES,
                // then to 6. When only the env switch enabled the harness, raw stays null and the
                // same fallback applies. Invariant culture makes "2.5" parse the same on every
                // locale.
                if (fileOn) { try { raw = File.ReadAllText(marker).Trim(); } catch { /* unreadable marker => default */ } }
                if (string.IsNullOrEmpty(raw) || !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out m) || m <= 0)
                {
                    string env = Environment.GetEnvironmentVariable("DRGSMP_SMOKE_MINUTES");
                    if (string.IsNullOrEmpty(env) || !double.TryParse(env, NumberStyles.Float, CultureInfo.InvariantCulture, out m) || m <= 0) m = 6;
                }
                Minutes = m;
                // God is only read from its own marker file or env var and exposed here; nothing
                // in this class acts on it.
                God = File.Exists(Path.Combine(Paths.BepInExRootPath, "DRGSMP_SMOKE_GOD")) || Environment.GetEnvironmentVariable("DRGSMP_SMOKE_GOD") == "1";
                Plugin.Log.LogInfo($"[smoke] harness ENABLED (marker={fileOn}, env={envOn}) minutes={Minutes} god={God}");
            }
            catch (Exception e) { Enabled = false; Plugin.Log.LogWarning("[smoke] init failed: " + e.Message); }
        }

        /// <summary>
        /// Next due times, in NetManager.Now seconds, for the stat line and the ping.
        /// </summary>
        static double _nextStat, _nextPing;
        static int _pingSeq;
        static bool _hooked, _wasConnected, _lostLogged, _reachedStage;
        static bool _quitting;
        /// <summary>
        /// Round-trip accumulators, cleared by each stat line, so rtt reports the mean and max of
        /// pongs since the previous line.
        /// </summary>
        static double _rttSum, _rttMax; static int _rttN;
        /// <summary>
        /// Byte counter snapshots from the previous stat line, used to turn running totals into
        /// rates.
        /// </summary>
        static long _lastIn, _lastOut;
        static double _lastStatT;
        /// <summary>
        /// Keyed by type name plus field name; a missing field is cached as null so the reflection
        /// lookup is not repeated.
        /// </summary>
        static readonly Dictionary<string, FieldInfo> FieldCache = new Dictionary<string, FieldInfo>();

        public static void Update()
        {
            if (!Enabled) return;
            double now = NetManager.Now;
            try
            {
                // The first stat line is scheduled one full period after start.
                if (!_started) { _started = true; _t0 = now; _nextStat = now + StatPeriod; _lastStatT = now; Plugin.Log.LogInfo($"[smoke] started on instance {Plugin.InstanceIndex}; will quit {Minutes} min after the run starts (hard cap {Minutes + HardCapExtraMinutes} min)"); }
                Hook();
                // Once quitting, all other steps stop and only the forced-exit timer runs.
                if (_quitting) { TickQuitFallback(now); return; }
                Guard("menu", () => SmokeMenu.Tick(now));
                Guard("bot", () => SmokeBot.Tick(now));
                Guard("ping", () => TickPing(now));
                Guard("track", () => Track(now));
                // Rescheduling from now rather than from _nextStat means a late frame shifts later
                // lines instead of producing a burst.
                if (now >= _nextStat) { _nextStat = now + StatPeriod; Guard("stat", () => LogStat(now)); }
                CheckQuit(now);
            }
            catch (Exception e) { Warn("update", e); }
        }

        static void Guard(string what, Action a)
        {
            // Each step is wrapped separately so one that throws does not skip the steps after it.
            try { a(); }
            catch (Exception e) { Warn(what, e); }
        }
        static double _lastErr;
        internal static void Warn(string what, Exception e)
        {
            // rate-limited so a persistently-throwing step can't spam the log
            double now = NetManager.Now;
            // The 5 second window is shared across all steps, so a second step's error within it
            // is dropped too.
            if (now - _lastErr < 5) return; _lastErr = now;
            Plugin.Log.LogWarning($"[smoke] {what}: {e.GetType().Name}: {e.Message}");
        }

        static void Track(double now)
        {
            // HubTransition counts toward reachedStage, but the quit timer and max stage only
            // react to GameRefs.InStage.
            bool inStage = GameRefs.InStage || GameRefs.State == GameController.EGameState.HubTransition;
            if (GameRefs.InStage)
            {
                // Set once and never reset, so later stages do not push the quit deadline back.
                if (_runStart < 0) { _runStart = now; Plugin.Log.LogInfo($"[smoke] run started (t={now - _t0:0}s); quitting in {Minutes} min"); }
                int s = GameRefs.StageIndex;
                if (s > _maxStage) _maxStage = s;
            }
            if (inStage) _reachedStage = true;
            if (GameRefs.State == GameController.EGameState.ShowingEndScreen)
            {
                if (_endScreenSince < 0) { _endScreenSince = now; Plugin.Log.LogInfo("[smoke] end screen reached"); }
            }
            else _endScreenSince = -1;
            // Connected means at least one peer. The loss message is logged once per drop and
            // rearmed after a reconnect.
            if (Net.IsConnected && Net.Peers.Count > 0) { _wasConnected = true; _lostLogged = false; }
            else if (_wasConnected && !_lostLogged)
            {
                _lostLogged = true;
                double leftUntilEnd = QuitDeadline(now) - now;
                // Warns only with over 15 s left and no end screen. With the deadline 10 s away,
                // the drop is logged as info.
                if (leftUntilEnd > 15 && _endScreenSince < 0) Plugin.Log.LogWarning($"[smoke] connection lost (state={Net.State}, {leftUntilEnd:0}s before the planned end)");
                else Plugin.Log.LogInfo("[smoke] peer gone near the end of the run (ignored)");
            }
        }

        static void Hook()
        {
            if (_hooked) return; _hooked = true;
            Net.OnMessage += OnMessage;
        }

        static void TickPing(double now)
        {
            if (now < _nextPing) return;
            // Rescheduled even when disconnected, so the check repeats every 2 s.
            _nextPing = now + 2;
            if (!Net.IsConnected || Net.Peers.Count == 0) return;
            int seq = ++_pingSeq; double t0 = now;
            // Payload is an int sequence number followed by the double send time.
            byte[] pkt = Packet.Build(MsgType.SmokePing, (BinaryWriter w) => { w.Write(seq); w.Write(t0); });
            // The host pings every peer; a client pings only the host.
            if (Net.IsHost) Net.Broadcast(pkt); else Net.SendToHost(pkt);
        }

        static void OnMessage(ulong from, byte type, BinaryReader r)
        {
            try
            {
                if (type == (byte)MsgType.SmokePing)
                {
                    int seq = r.ReadInt32(); double t0 = r.ReadDouble();
                    // Echoes the values unchanged to the sender, which does the timing.
                    Net.Send(from, Packet.Build(MsgType.SmokePong, (BinaryWriter w) => { w.Write(seq); w.Write(t0); }));
                }
                else if (type == (byte)MsgType.SmokePong)
                {
                    int seq = r.ReadInt32(); double t0 = r.ReadDouble();
                    // Sent at 100.000 s and received back at 100.045 s gives 45 ms. Values below 0
                    // or at least 60 s are discarded.
                    double rtt = (NetManager.Now - t0) * 1000.0;
                    if (rtt >= 0 && rtt < 60000) { _rttSum += rtt; _rttN++; if (rtt > _rttMax) _rttMax = rtt; }
                }
            }
            catch (Exception e) { Warn("ping", e); }
        }

        static void LogStat(double now)
        {
            // Floored at 1 ms so two stat lines in the same instant cannot divide by zero.
            double dt = Math.Max(0.001, now - _lastStatT);
            long bi = Net.BytesIn, bo = Net.BytesOut;
            // Bytes times 8 over 1000 over seconds gives kilobits per second; 25,000 bytes over 10
            // s reads 20.0.
            double kin = (bi - _lastIn) * 8.0 / 1000.0 / dt, kout = (bo - _lastOut) * 8.0 / 1000.0 / dt;
            _lastIn = bi; _lastOut = bo; _lastStatT = now;
            string rtt = _rttN > 0 ? $"{_rttSum / _rttN:0}ms(max {_rttMax:0})" : "n/a";
            _rttSum = 0; _rttN = 0; _rttMax = 0;

            var state = GameRefs.State;
            // HP is shown only in a stage; any exception while reading it leaves "-".
            string hp = "-"; try { var pl = GameRefs.Player; if (pl != null && GameRefs.InStage) hp = pl.NormalizedHp.ToString("0.00", CultureInfo.InvariantCulture); } catch { /* mid-stage transition */ }
            int localEnemies = LocalEnemies(), pup = Puppets();
            // Counters from other classes are read by reflection; "?" marks a field that is
            // missing or unreadable.
            string s = $"[smoke] t={now - _t0:0}s stage={GameRefs.StageIndex} state={state} hp={hp} " +
                       $"enemies(local/puppets)={localEnemies}/{pup} shared={Shared()} peers={Net.Peers.Count} net={Net.State} rtt={rtt} " +
                       $"kbps in/out={kin:0.0}/{kout:0.0} terrainEdits={Stat(typeof(TerrainSync), "_statSent")}/{Stat(typeof(TerrainSync), "_statApplied")} " +
                       $"fx={Stat(typeof(WeaponFx), "_statSent")}/{Stat(typeof(WeaponFx), "_statRecv")}/{Stat(typeof(WeaponFx), "_statSpawned")}(beam {Stat(typeof(WeaponFx), "_statBeamUpd")} drop in/age/live/tmpl {Stat(typeof(WeaponFx), "_statDroppedIn")}/{Stat(typeof(WeaponFx), "_statDropAge")}/{Stat(typeof(WeaponFx), "_statDropLive")}/{Stat(typeof(WeaponFx), "_statDropTmpl")}) " +
                       $"levelups={SmokeBot.LevelUps} shops={SmokeBot.ShopPlays} seed={Session.RunSeed}";
            Plugin.Log.LogInfo(s);
        }

        static FieldInfo StaticField(Type t, string name)
        {
            string key = t.Name + "." + name;
            if (FieldCache.TryGetValue(key, out FieldInfo fi)) return fi;
            // Non-public statics are included, so private counters can be read.
            fi = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            FieldCache[key] = fi; return fi;
        }
        static string Stat(Type t, string name) { try { var fi = StaticField(t, name); return fi == null ? "?" : Convert.ToString(fi.GetValue(null), CultureInfo.InvariantCulture); } catch { return "?"; } }
        /// <summary>
        /// Returns -1 when the field is missing or not an ICollection, keeping that apart from an
        /// empty 0.
        /// </summary>
        static int CountOf(Type t, string name) { try { var fi = StaticField(t, name); if (fi == null) return -1; var v = fi.GetValue(null) as ICollection; return v != null ? v.Count : -1; } catch { return -1; } }
        /// <summary>
        /// The host reports its shared list and a client its puppet map; the other side always
        /// reports 0.
        /// </summary>
        static int Shared() => Net.IsHost ? CountOf(typeof(EnemySync), "HostList") : 0;
        static int Puppets() => !Net.IsHost ? CountOf(typeof(EnemySync), "PupById") : 0;

        static EnemySpawner _spawner; static double _nextSpawnerFind;
        static int LocalEnemies()
        {
            try
            {
                if (!GameRefs.InStage) return 0;
                double n = NetManager.Now;
                // While no spawner is cached, the scene search runs at most once per 5 s. A found
                // spawner is reused until an exception clears it. Until one is found, the count is
                // -1.
                if (_spawner == null && n >= _nextSpawnerFind) { _nextSpawnerFind = n + 5; var o = UnityEngine.Object.FindFirstObjectByType(Il2CppInterop.Runtime.Il2CppType.Of<EnemySpawner>()); _spawner = o != null ? o.TryCast<EnemySpawner>() : null; }
                var l = _spawner != null ? _spawner.Enemies : null;
                return l != null ? l.Count : -1;
            }
            catch { _spawner = null; return -1; }
        }

        /// <summary>
        /// Time Application.Quit was requested, used by the forced-exit timer.
        /// </summary>
        static double _quitAt = 0;
        static int _maxStage = -1;
        // Extra wall time, beyond Minutes and counted from harness start, after which the harness quits even if no run started.
        const double HardCapExtraMinutes = 3;
        // Seconds the end screen must be showing before quitting, so the mission scores before the mod shuts down.
        const double EndScreenQuitAfter = 15;

        // Planned end: Minutes after the run started, but never later than the hard cap.
        static double QuitDeadline(double now)
        {
            // With Minutes 6 the hard cap is 540 s after _t0. A run starting at 120 s ends at 120
            // + 360 = 480 s, the earlier of the two.
            double hardCap = _t0 + (Minutes + HardCapExtraMinutes) * 60;
            if (_runStart >= 0) return Math.Min(hardCap, _runStart + Minutes * 60);
            return hardCap;
        }

        static void CheckQuit(double now)
        {
            if (_quitting) return;
            double deadline = QuitDeadline(now);
            // Track resets _endScreenSince whenever the state leaves the end screen, so it must
            // show for 15 s without a break.
            bool sawEndScreen = _endScreenSince >= 0 && now - _endScreenSince >= EndScreenQuitAfter;
            if (now < deadline && !sawEndScreen) return;
            // Set before Quit so every later Update goes to the fallback timer instead of
            // repeating this.
            _quitting = true; _quitAt = now;
            if (sawEndScreen) Plugin.Log.LogInfo("[smoke] run ended early (end screen), finishing");
            else if (_runStart < 0) Plugin.Log.LogWarning("[smoke] hard cap reached and no run ever started");
            // A final stat line covering the last partial period.
            LogStat(now);
            Plugin.Log.LogInfo($"[smoke] summary: reachedStage={_reachedStage} maxStage={_maxStage} connectedEver={_wasConnected} levelups={SmokeBot.LevelUps} shopPlays={SmokeBot.ShopPlays}");
            Plugin.Log.LogInfo("[smoke] done");
            try { Application.Quit(); }
            catch (Exception e) { Plugin.Log.LogWarning("[smoke] Application.Quit failed: " + e.Message); }
        }

        // A clean Application.Quit can take a while. If the process
        // is still alive 25 s later, hard-exit so a headless instance can never sit around forever.
        static void TickQuitFallback(double now)
        {
            if (now - _quitAt < 25) return;
            // Pushed far ahead so the forced exit is attempted only once.
            _quitAt = now + 1e9;
            Plugin.Log.LogWarning("[smoke] Application.Quit did not end the process in 25 s; forcing exit");
            try { Environment.Exit(0); } catch { /* exiting */ }
        }
    }
}
