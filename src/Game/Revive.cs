/*
 * Tracks which players are down and turns proximity into revives, sharing the state with peers
 * through SessionFlow messages. OnLocalDeath marks the local player down and broadcasts it, or
 * ends the run if the AllDowned check reports that everyone is down. On each teammate, Tick feeds
 * TickReviver, which times how long that player stays near the closest downed proxy, broadcasts
 * throttled progress and finally a reliable Revive message. The downed player's OnReviveMsg then
 * calls ReviveLocal to restore HP and unfreeze. The static sets and timers here are also read each
 * frame by ProxyLabel, UpdateTints and DrawHud, and OnPeerLeft, ClearAllDowned and Reset clear
 * them.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using DRGSMultiplayer.Net;
using UnityEngine;

namespace DRGSMultiplayer.Game
{
    // Co-op revival: the one-life run ends only when EVERY player is down.
    //
    // Mechanics:
    //   - A player reduced to 0 HP goes "down" instead of dying, with weapons
    //     and input frozen.
    //   - Any teammate standing within Range of them for Duration seconds
    //     revives them at RestoreFraction of max HP with a brief immunity.
    //   - Only if EVERY tracked player is down at once does the run end.
    internal static class Revive
    {
        public const float Range = 2.5f;
        public const float Duration = 3f;
        public const float RestoreFraction = 0.3f;
        /// <summary>
        /// Tick prunes remote progress entries older than 0.7 s. A reviver sends at most every 0.1
        /// s, so an active bar stays fresh, and one whose reviver stopped disappears shortly after.
        /// </summary>
        private const double ProgressStale = 0.7;

        // ---- state --------------------------------------------------------
        public static bool LocalDowned;        // HP==0, no death run-end occurred
        public static bool AllowHeal;          // set by ReviveLocal while it heals the player

        /// <summary>
        /// Holds the ids of remote players reported down. It drives target choice in TickReviver,
        /// proxy labels and red tints.
        /// </summary>
        private static readonly HashSet<ulong> RemoteDowned = new HashSet<ulong>();
        /// <summary>
        /// Maps each target id to the last revive fraction heard from another player and the time
        /// it arrived. The local player's own entry feeds the "Being revived" HUD line.
        /// </summary>
        private static readonly Dictionary<ulong, Prog> Progress = new Dictionary<ulong, Prog>();

        private sealed class Prog { public float Fraction; public double T; }

        private static ulong _reviveTarget;    // remote being revived (0 = none)
        private static float _reviveT;         // seconds of proximity so far
        private static double _lastTick;
        private static double _lastProgSend;
        /// <summary>
        /// Maps a target to the time before which TickReviver will not pick it again. A completed
        /// revive sets it 2 s ahead.
        /// </summary>
        private static readonly Dictionary<ulong, double> Cooldown = new Dictionary<ulong, double>();
        /// <summary>
        /// Set only when ToggleWeapons succeeds, so Reset re-enables weapons only if a freeze
        /// actually turned them off.
        /// </summary>
        private static bool _weaponsOff;
        private static double _downedAt;
        /// <summary>
        /// Counts exceptions caught in DrawHud; at 3 the HUD stops drawing for good.
        /// </summary>
        private static int _hudErrors;
        /// <summary>
        /// Latches after the first DrawTexture failure so the red overlay is never retried.
        /// </summary>
        private static bool _texFailed;
        private static GUIStyle _style;
        private static bool _styleFailed;

        private static NetManager Net => NetManager.Instance;

        public static bool IsDowned(ulong id) => RemoteDowned.Contains(id);

        // ---- network handlers (called on receive) --------------------------

        public static void OnRemoteDowned(ulong id, bool downed, int stage)
        {
            if (downed)
            {
                // HashSet.Add returns false for an id already present, so repeated downed messages
                // log only once.
                if (RemoteDowned.Add(id))
                    Plugin.Log.LogInfo($"[revive] {NameOf(id)} is DOWNED (stage {stage})");
            }
            else
            {
                if (RemoteDowned.Remove(id))
                    Plugin.Log.LogInfo($"[revive] {NameOf(id)} is back up");
                // Progress is removed on every "up" message, even for an id that was not in
                // RemoteDowned.
                Progress.Remove(id);
            }
        }

        public static void OnPeerLeft(ulong id)
        {
            RemoteDowned.Remove(id);
            Progress.Remove(id);
            Cooldown.Remove(id);
            // Only zeroes the local timer. Unlike StopReviving, it sends no final 0% progress for
            // the departed target.
            if (_reviveTarget == id) { _reviveTarget = 0; _reviveT = 0f; }
        }

        public static void ClearAllDowned()
        {
            RemoteDowned.Clear();
            Progress.Clear();
            _reviveTarget = 0;
            _reviveT = 0f;
        }

        // msg ReviveProgress: reviver makes progress on target. Our own bar is
        // driven locally instead; ignore echoes.
        public static void OnProgress(ulong reviver, ulong target, byte pct)
        {
            if (reviver == Net.LocalId) return;
            // Maps the byte to 0..1: 45 becomes 0.45 and an out-of-range 150 clamps to 1. T
            // records the arrival time for stale pruning.
            Progress[target] = new Prog { Fraction = Mathf.Clamp01(pct / 100f), T = NetManager.Now };
        }

        // msg Revive: reviver has completed the timer next to target.
        public static void OnReviveMsg(ulong reviver, ulong target)
        {
            // Every player receives the broadcast, but only the named target acts on it.
            if (target != Net.LocalId) return;
            if (!LocalDowned) return; // already up
            Plugin.Log.LogInfo($"[revive] revived by {NameOf(reviver)}");
            ReviveLocal($"revived by {NameOf(reviver)}");
        }

        /// <summary>
        /// Falls back to the numeric id for players not in Peers.
        /// </summary>
        private static string NameOf(ulong id) =>
            Net.Peers.TryGetValue(id, out var p) ? p.Name : id.ToString();

        // ---- local death / revive ------------------------------------------

        // Called when the local player reaches 0 HP. Returns false if the run
        // is lost: the caller must let the vanilla death proceed.
        public static bool OnLocalDeath()
        {
            var p = GameRefs.Player;
            if (p == null) return false;
            // A repeated call while already down returns true without broadcasting again.
            if (LocalDowned) return true; // already handling it
            LocalDowned = true;
            // LocalDowned is set and the downed state broadcast before AllDowned is consulted.
            _downedAt = NetManager.Now;
            SessionFlow.SendDowned(true);
            if (SessionFlow.AllDowned())
            {
                Plugin.Log.LogInfo("[revive] last player down: run lost");
                SessionFlow.TriggerRunLost(false);
                return false;
            }
            Plugin.Log.LogInfo("[revive] local player DOWNED; waiting for a teammate");
            Freeze(true, "downed");
            return true;
        }

        // Hold or release the player: weapons off and movement/fire input
        // cleared while frozen.
        public static void Freeze(bool on, string why)
        {
            var p = GameRefs.Player;
            if (p == null) return;
            // If ToggleWeapons throws, _weaponsOff keeps its old value.
            try { p.ToggleWeapons(!on); _weaponsOff = on; }
            catch (Exception e) { Plugin.Log.LogWarning($"[revive] ToggleWeapons failed: {e.Message}"); }
            // Releasing does not touch input. Input is only cleared here when freezing, and again
            // on every Tick while down.
            if (on)
            {
                ZeroInput(p);
            }
        }

        private static void ZeroInput(Player p)
        {
            // Each field sits in its own try so a failure on one still lets the other be cleared.
            try { p.rawMoveInput = Vector2.zero; } catch { }
            try { p.primaryTriggerDown = false; } catch { }
        }

        public static void ReviveLocal(string why)
        {
            var p = GameRefs.Player;
            // Captured before clearing so the "up" broadcast goes out only if the player really
            // was down.
            var wasDown = LocalDowned;
            LocalDowned = false;
            // Dropping the local entry clears the "Being revived" bar.
            Progress.Remove(Net.LocalId);
            if (p == null) return;
            try
            {
                // Restore to ~30% of max HP (never below 1).
                long max = 0;
                try { max = (long)p.maxHp.Value; } catch { }
                // An unreadable or sub-1 max HP falls back to 100. Max 250 restores 75 HP; max 3
                // gives (long)0.9 = 0, raised to 1.
                if (max < 1) max = 100;
                p.currentHp = Math.Max(1L, (long)(max * RestoreFraction));
                // AllowHeal is true only around this zero-amount Heal call, after currentHp has
                // already been set directly. The inner catch guarantees it is lowered again.
                AllowHeal = true;
                try { p.Heal(0, EHealType.None); } catch { }
                AllowHeal = false;
                // Grants damage immunity until 2.5 s of game time from now.
                try { p.damageImmuneUntil = Time.time + 2.5f; } catch { }
            }
            catch (Exception e) { Plugin.Log.LogError($"[revive] restore failed: {e}"); }
            // Runs even if the restore block threw, so the player is always unfrozen.
            Freeze(false, why);
            if (wasDown) SessionFlow.SendDowned(false);
            Plugin.Log.LogInfo($"[revive] local player up ({why})");
        }

        // Clear the local downed flag.
        public static void Release() { LocalDowned = false; }

        public static void Reset()
        {
            // Read before _weaponsOff is reset, because the final step needs the old value.
            var weaponsWereOff = _weaponsOff;
            LocalDowned = false;
            AllowHeal = false;
            RemoteDowned.Clear();
            Progress.Clear();
            Cooldown.Clear();
            _reviveTarget = 0;
            _reviveT = 0f;
            _weaponsOff = false;
            ClearTints();
            if (weaponsWereOff) { try { GameRefs.Player?.ToggleWeapons(true); } catch { } }
        }

        // ---- per-frame -------------------------------------------------------

        public static void Tick(double now)
        {
            // The first tick gets dt = 0, and later gaps are capped at 0.25 s; for example, a 1 s
            // hitch adds only 0.25 s of revive time.
            var dt = _lastTick > 0 ? Math.Min(now - _lastTick, 0.25) : 0.0;
            _lastTick = now;

            var p = GameRefs.Player;
            if (LocalDowned)
            {
                if (p != null)
                {
                    ZeroInput(p);
                    // HP is pinned at 0 every frame while the player is down.
                    try { if (p.currentHp != 0) p.currentHp = 0; } catch { }
                }
            }
            else if (p != null && GameRefs.InStage)
            {
                TickReviver(p, now, dt);
            }

            // Prune stale remote progress bars.
            foreach (var id in new List<ulong>(Progress.Keys))
                if (now - Progress[id].T > ProgressStale) Progress.Remove(id);

            UpdateTints();
        }

        private static void TickReviver(Player p, double now, double dt)
        {
            // No remote downed: nothing to do, but clear any stale local bar.
            if (RemoteDowned.Count == 0)
            {
                if (_reviveTarget != 0) StopReviving();
                return;
            }
            bool alive;
            // If IsAlive throws, the player is treated as alive so reviving can continue.
            try { alive = p.IsAlive; } catch { alive = true; }
            if (!alive || SessionFlow.Waiting)
            {
                if (_reviveTarget != 0) StopReviving();
                return;
            }
            var mypos = p.transform.position;
            var myStage = GameRefs.StageIndex;
            // Starting bestDist at Range admits only proxies within 2.5 units, including exactly
            // 2.5 (<=). The nearest qualifying proxy wins.
            ulong best = 0; float bestDist = Range;
            foreach (var rp in ProxyManager.All)
            {
                if (!RemoteDowned.Contains(rp.Id)) continue;
                if (!rp.Visible || rp.Root == null) continue;
                if (rp.Latest.Stage != myStage) continue; // different stage instance
                // Targets still under the post-revive cooldown are skipped.
                if (Cooldown.TryGetValue(rp.Id, out var cd) && now < cd) continue;
                float d = Vector3.Distance(mypos, rp.ShownPos);
                if (d <= bestDist) { bestDist = d; best = rp.Id; }
            }
            if (best == 0)
            {
                if (_reviveTarget != 0)
                {
                    // Out of range, the timer drains at the rate it filled instead of resetting.
                    // For example, 2 s of progress followed by 0.5 s away leaves 1.5 s. The
                    // draining fraction keeps being broadcast until it reaches 0.
                    _reviveT -= (float)dt;
                    if (_reviveT <= 0f) { StopReviving(); return; }
                    SendProgress(now, _reviveTarget, _reviveT / Duration);
                }
                return;
            }
            // Switching to a different downed player restarts the timer from zero.
            if (best != _reviveTarget)
            {
                _reviveTarget = best;
                _reviveT = 0f;
            }
            _reviveT += (float)dt;
            SendProgress(now, best, Mathf.Clamp01(_reviveT / Duration));
            // On completion, a reliable Revive message is sent, the target goes on cooldown and a
            // forced 0% progress clears other players' bars.
            if (_reviveT >= Duration)
            {
                var me = Net.LocalId;
                var target = best;
                Plugin.Log.LogInfo($"[revive] reviving {NameOf(target)}");
                SessionFlow.SendAll(Packet.Build(MsgType.Revive, w => { w.Write(me); w.Write(target); }),
                    reliable: true);
                Cooldown[target] = now + 2.0; // avoid instant re-trigger while aggregate updates
                SendProgress(now, target, 0f, force: true);
                _reviveTarget = 0;
                _reviveT = 0f;
            }
        }

        private static void StopReviving()
        {
            // force bypasses the 0.1 s throttle so the 0% reset is never dropped.
            if (_reviveTarget != 0) SendProgress(NetManager.Now, _reviveTarget, 0f, force: true);
            _reviveTarget = 0;
            _reviveT = 0f;
        }

        private static void SendProgress(double now, ulong target, float frac, bool force = false)
        {
            // One throttle is shared by all targets, allowing at most one unforced update per 0.1
            // s.
            if (!force && now - _lastProgSend < 0.1) return;
            _lastProgSend = now;
            var me = Net.LocalId;
            // Rounded to whole percent, so 0.666 is sent as 67.
            var pct = (byte)Mathf.Clamp(Mathf.RoundToInt(frac * 100f), 0, 100);
            SessionFlow.SendAll(Packet.Build(MsgType.ReviveProgress, w =>
            {
                w.Write(me);
                w.Write(target);
                w.Write(pct);
            }), reliable: false);
        }

        // ---- presentation -----------------------------------------------------

        // Marker appended to a proxy's name.
        public static string ProxyLabel(ulong id)
        {
            if (!RemoteDowned.Contains(id)) return "";
            string s = "  DOWNED";
            // Progress from another reviver takes precedence over the local timer. The 0.01 and
            // 0.05 thresholds hide near-zero bars.
            if (Progress.TryGetValue(id, out var pr) && pr.Fraction > 0.01f)
                s += $" - reviving {Mathf.RoundToInt(pr.Fraction * 100f)}%";
            else if (_reviveTarget == id && _reviveT > 0.05f)
                s += $" - reviving {Mathf.RoundToInt(Mathf.Clamp01(_reviveT / Duration) * 100f)}%";
            return s;
        }

        // Tint downed proxies' materials red; restore when they are up.
        private static readonly Dictionary<ulong, TintRec> Tints = new Dictionary<ulong, TintRec>();

        /// <summary>
        /// RootId detects a proxy whose root object was replaced. Items keeps each tinted
        /// renderer's property and original colour for restoring.
        /// </summary>
        private sealed class TintRec
        {
            public int RootId;
            public bool On;
            public readonly List<(Renderer r, string prop, Color orig)> Items = new List<(Renderer, string, Color)>();
        }

        private static void UpdateTints()
        {
            foreach (var rp in ProxyManager.All)
            {
                // A record is created only when a tint is wanted. A missing or replaced root
                // discards the record without touching the new root.
                bool want = RemoteDowned.Contains(rp.Id) && rp.Root != null;
                Tints.TryGetValue(rp.Id, out var rec);
                if (rp.Root == null)
                {
                    if (rec != null) Tints.Remove(rp.Id);
                    continue;
                }
                int rid = rp.Root.GetInstanceID();
                if (rec != null && rec.RootId != rid)
                {
                    Tints.Remove(rp.Id);
                    rec = null;
                }
                if (rec == null)
                {
                    if (!want) continue;
                    rec = new TintRec { RootId = rid };
                    Tints[rp.Id] = rec;
                }
                // SetTint runs only when the desired state changes, not every frame.
                if (rec.On != want) SetTint(rp, rec, want);
            }
        }

        private static void SetTint(RemotePlayer rp, TintRec rec, bool on)
        {
            try
            {
                if (on)
                {
                    var downed = new Color(0.85f, 0.12f, 0.12f);
                    foreach (var r in rp.Root.GetComponentsInChildren<Renderer>(true))
                    {
                        try
                        {
                            var m = r.material; // instanced copy
                            // _BaseColor is preferred over _Color. Renderers with neither are
                            // skipped and never recorded.
                            string prop = m.HasProperty("_BaseColor") ? "_BaseColor" : (m.HasProperty("_Color") ? "_Color" : null);
                            if (prop == null) continue;
                            var orig = m.GetColor(prop);
                            rec.Items.Add((r, prop, orig));
                            // Blends 55% toward red; for example, white (1,1,1) becomes about
                            // (0.92, 0.52, 0.52).
                            m.SetColor(prop, Color.Lerp(orig, downed, 0.55f));
                        }
                        catch { }
                    }
                }
                else
                {
                    foreach (var (r, prop, orig) in rec.Items)
                    {
                        try { if (r != null) r.material.SetColor(prop, orig); }
                        catch { }
                    }
                    rec.Items.Clear();
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[revive] tint failed: {e.Message}"); }
            // Set even after an exception, so a failed tint is not retried every frame.
            rec.On = on;
        }

        private static void ClearTints()
        {
            Tints.Clear();
        }

        public static string StatusText
        {
            get
            {
                string s = LocalDowned ? "DOWNED" : "up";
                // For example, a downed local player with two teammates down shows "DOWNED (+2
                // teammate(s) down)".
                if (RemoteDowned.Count > 0) s += $" (+{RemoteDowned.Count} teammate(s) down)";
                return s;
            }
        }

        // Bold outlined label for the local downed state.
        public static void HudText(Rect r, string text)
        {
            GUIStyle s = null;
            if (!_styleFailed)
            {
                try
                {
                    if (_style == null)
                    {
                        _style = new GUIStyle { fontSize = 26, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                        _style.normal.textColor = Color.white;
                    }
                    s = _style;
                }
                catch (Exception e)
                {
                    _styleFailed = true;
                    Plugin.Log.LogWarning($"[revive] GUIStyle unavailable, plain labels: {e.Message}");
                }
            }
            try
            {
                if (s != null)
                {
                    // The black label is drawn first, offset 2 px, then the white label is drawn
                    // over it as a drop shadow.
                    s.normal.textColor = new Color(0f, 0f, 0f, 1f);
                    GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), text, s);
                    s.normal.textColor = Color.white;
                    GUI.Label(r, text, s);
                }
                else GUI.Label(r, text);
            }
            catch (Exception) { _styleFailed = true; throw; }
        }

        public static void DrawHud()
        {
            // DrawHud catches its own exceptions, and each one increments _hudErrors.
            if (_hudErrors >= 3) return; // safety: never let HUD drawing spam
            try
            {
                if (LocalDowned)
                {
                    if (!_texFailed)
                    {
                        try
                        {
                            // Dim screen tint while down.
                            var saved = GUI.color;
                            GUI.color = new Color(0.8f, 0f, 0f, 0.18f);
                            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
                            GUI.color = saved;
                        }
                        catch (Exception e)
                        {
                            _texFailed = true;
                            GUI.color = Color.white;
                            Plugin.Log.LogWarning($"[revive] DrawTexture unavailable: {e.Message}");
                        }
                    }
                    // The title sits at 38% of screen height, with the subtitle 44 px below it.
                    float y = Screen.height * 0.38f;
                    HudText(new Rect(0, y, Screen.width, 48f), "DOWNED");
                    string sub = $"A teammate must stand next to you for {Duration:0} s to revive you";
                    float pr = 0f;
                    // The local entry comes only from other players' progress messages, since
                    // OnProgress ignores our own.
                    if (Progress.TryGetValue(Net.LocalId, out var me)) pr = me.Fraction;
                    if (pr > 0.01f) sub = $"Being revived {Mathf.RoundToInt(pr * 100f)}%";
                    HudText(new Rect(0, y + 44f, Screen.width, 36f), sub);
                }
                else if (_reviveTarget != 0 && _reviveT > 0.05f)
                {
                    // The reviver's own bar appears only after about 0.05 s of proximity.
                    HudText(new Rect(0, Screen.height * 0.55f, Screen.width, 36f),
                        $"Reviving {NameOf(_reviveTarget)} {Mathf.RoundToInt(Mathf.Clamp01(_reviveT / Duration) * 100f)}%");
                }
            }
            catch (Exception e)
            {
                if (++_hudErrors >= 3) Plugin.Log.LogWarning($"[revive] disabling HUD: {e.Message}");
            }
        }
    }
}
