/*
 * Automates a dwarf's movement and the game's choice, shop and loading screens during smoke runs.
 * ApplyMove sets the player's raw move input on each move. The host heads for the drop pod;
 * otherwise the dwarf follows a random heading, and a once-a-second stuck check turns it away and
 * pauses pod-seeking. Tick runs at most every 0.4 s and handles, in order, the loading screen,
 * then the level-up, overclock and mutator forms, then the shop. Each screen keeps a since/next
 * timer pair that resets to -1 while the screen is hidden, so every new appearance starts with a
 * fresh settle delay and attempt count.
 */
using System;
using DRGSMultiplayer.Net;
using DRS.UI;
using FundayFactory.UI;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace DRGSMultiplayer.Game
{
    // Drives the choice screens, the shop and the loading screen automatically during smoke runs.
    internal static class SmokeBot
    {
        /// <summary>
        /// Running totals: LevelUps grows on each level-up pick and ShopPlays on each Play press;
        /// this class never resets them.
        /// </summary>
        public static int LevelUps, ShopPlays;

        /// <summary>
        /// The seed adds Plugin.InstanceIndex, so instances started within the same tick still
        /// wander on different headings.
        /// </summary>
        private static readonly System.Random Rng =
            new System.Random(Environment.TickCount * 31 + Plugin.InstanceIndex);

        private static Vector2 _dir;
        private static double _nextPick;
        private static double _nextForms;
        /// <summary>
        /// A Since of -1 means the screen was not visible on the last tick, so the next sighting
        /// starts the settle delay.
        /// </summary>
        private static double _luNext, _luSince = -1d;
        private static double _shopNext, _shopSince = -1d;
        private static int _luAttempts;
        private static double _nextStuckCheck;
        private static Vector3 _stuckPos;
        private static bool _stuckInit;
        private static int _stuckRerolls;
        private static double _lastIdleSet;
        private static double _detourUntil = 0d;
        private static double _loadNext, _loadSince = -1d;

        // overclock/mutator pickers: same retry escalation as the level-up form.
        private struct Choice { public double Since, Next; public int Attempts; }
        /// <summary>
        /// Both start with Since = -1, so the first sighting of either form goes through the settle
        /// path in TickChoice.
        /// </summary>
        private static Choice _oc = new Choice { Since = -1d }, _mut = new Choice { Since = -1d };

        /// <summary>
        /// Gives a unit x/z heading from the player to the drop pod. It returns false when not
        /// host, when the pod is missing or inactive, or when within 0.5 units of it (0.25
        /// squared).
        /// </summary>
        private static bool TryPodDir(Player p, out Vector2 dir)
        {
            dir = default;
            if (!NetManager.Instance.IsHost) return false;      // host only
            var pod = GameRefs.GC != null ? GameRefs.GC.DropPod : null;
            if (pod == null || !pod.gameObject.activeSelf) return false;
            var d = pod.transform.position - p.transform.position;
            // Height is dropped before normalizing, so a pod above or below the player does not
            // shrink the horizontal components.
            d.y = 0f;
            if (d.sqrMagnitude < 0.25f) return false;           // on top of it
            d.Normalize();
            dir = new Vector2(d.x, d.z);
            return true;
        }

        private static void Pick(double now, bool stuck)
        {
            double a;
            // A zero heading, as before the first pick, has no direction to turn away from, so it
            // falls through to a fully random angle.
            if (stuck && (_dir.x != 0f || _dir.y != 0f))
            {
                // turn away from the blocked heading by 90-180 degrees, to either side
                double baseAng = Math.Atan2(_dir.y, _dir.x);
                // The sign picks left or right, and the size is pi/2 plus up to pi/2. Heading 0
                // rad with a left turn of 2.0 rad gives a = -2.0.
                double turn = (Rng.NextDouble() < 0.5 ? -1 : 1) * (Math.PI / 2 + Rng.NextDouble() * Math.PI / 2);
                a = baseAng + turn;
            }
            else a = Rng.NextDouble() * Math.PI * 2;
            _dir = new Vector2((float)Math.Cos(a), (float)Math.Sin(a));
            // The next wander re-pick comes 2 to 3 s later. Stuck re-picks also push this timer
            // forward.
            _nextPick = now + 2.0 + Rng.NextDouble();
        }

        // Called before every Player.Move: the host heads for the drop pod when it is up, otherwise the dwarf
        // wanders on a heading re-picked every few seconds and turns away when it has not moved since the last check.
        public static void ApplyMove(Player p)
        {
            double now = NetManager.Now;
            // Players other than the local one, and any player outside a stage or while downed,
            // get zero input. It is rewritten at most once per second.
            if (p != GameRefs.Player || !GameRefs.InStage || Revive.LocalDowned)
            {
                if (now - _lastIdleSet > 1) { _lastIdleSet = now; p.rawMoveInput = Vector2.zero; }
                return;
            }
            Vector3 pos = p.transform.position;
            if (now >= _nextStuckCheck)
            {
                _nextStuckCheck = now + 1.0;
                // Moving less than 0.1 units (0.01 squared) since the last check, about 1 s
                // earlier, counts as stuck. The first check only records the position.
                if (_stuckInit && (pos - _stuckPos).sqrMagnitude < 0.01f)
                {
                    _stuckRerolls++;
                    Pick(now, true);
                    _detourUntil = now + 2.0;                   // leave the pod heading for a moment
                    Plugin.Log.LogInfo($"[smoke] bot: stuck, new heading (reroll {_stuckRerolls})");
                }
                // The position is saved on every check, so each check measures only the last
                // second of movement.
                _stuckPos = pos; _stuckInit = true;
            }
            // The pod heading overrides wandering unless a stuck detour is running. _dir is left
            // untouched, so wandering resumes on the old heading.
            if (now >= _detourUntil && TryPodDir(p, out Vector2 pod)) { p.rawMoveInput = pod; return; }
            if (now >= _nextPick) Pick(now, false);
            p.rawMoveInput = _dir;
        }

        public static void Tick(double now)
        {
            // Every delay below is checked only on these 0.4 s ticks, so a 1.2 s settle fires on
            // the first tick at or after it.
            if (now < _nextForms) return;
            _nextForms = now + 0.4;

            // Loading runs before the UI and GC null check, so it still works while those
            // references are missing.
            TickLoading(now);

            var ui = GameRefs.UI;
            if (ui == null || GameRefs.GC == null) return;
            var st = GameRefs.State;

            // ---- automated choices: level-up, overclock, mutator
            bool lu = false;
            UILevelUpForm levelUpForm = null;
            try
            {
                var f = ui.LevelUpScreen;
                // The form only counts in the LevelUp or Victory state, even if it is visible at
                // other times.
                lu = f != null && SmokeMenu.Vis(f)
                     && (st == GameController.EGameState.LevelUp || st == GameController.EGameState.Victory);
                if (lu) levelUpForm = f;
            }
            catch (Exception e) { Smoke.Warn("levelup probe", e); }
            if (lu)
            {
                if (_luSince < 0)
                {
                    // first attempt after a 1.2 s settle
                    _luSince = now;
                    _luAttempts = 0;
                    _luNext = now + 1.2;
                }
                if (now >= _luNext)
                {
                    _luNext = now + 0.8;  // retry if the pick did not close the form
                    PickLevelUp(levelUpForm);
                }
            }
            else _luSince = -1d;

            // Outside LevelUp and Victory, a null form is passed, which resets the overclock and
            // mutator timers.
            bool choiceTime = st == GameController.EGameState.LevelUp || st == GameController.EGameState.Victory;
            // The lambda reads ui.OverclockScreen again when the pick runs, rather than reusing
            // the form that was checked.
            try { TickChoice(ref _oc, choiceTime ? ui.OverclockScreen : null, now, "overclock",
                    n => PickOverclock(ui.OverclockScreen, n)); }
            catch (Exception e) { Smoke.Warn("overclock probe", e); }
            try { TickChoice(ref _mut, choiceTime ? ui.MutatorScreen : null, now, "mutator",
                    n => PickMutator(ui.MutatorScreen, n)); }
            catch (Exception e) { Smoke.Warn("mutator probe", e); }

            // ---- shop: keep playing (buying is left to the players); retry like the others
            bool shop = false;
            UIShopScreen shopForm = null;
            try
            {
                var s = ui.ShopScreen;
                shop = s != null && st == GameController.EGameState.Shop && SmokeMenu.Vis(s);
                if (shop) shopForm = s;
            }
            catch (Exception e) { Smoke.Warn("shop probe", e); }
            if (shop)
            {
                if (_shopSince < 0)
                {
                    // The first Play press comes 3 s after the shop opens, then every 4 s while
                    // the shop stays visible in the Shop state.
                    _shopSince = now; _shopNext = now + 3.0;
                    Plugin.Log.LogInfo("[smoke] shop open; pressing Play in 3 s");
                }
                if (now >= _shopNext)
                {
                    _shopNext = now + 4.0;
                    ShopPlays++;
                    Plugin.Log.LogInfo($"[smoke] shop: OnPlayButton (#{ShopPlays})");
                    try { shopForm.OnPlayButton(); }
                    catch (Exception e) { Smoke.Warn("shop play", e); }
                }
            }
            else _shopSince = -1d;
        }

        // A loading screen that waits for a key press: once it has shown for 1.5 s, trigger the
        // continue event, retrying every 3 s while it stays up.
        private static void TickLoading(double now)
        {
            bool show = false;
            try
            {
                var lf = SmokeMenu.Find<UILoadingForm>();
                show = lf != null && lf.pressAnyKey != null && lf.pressAnyKey.activeInHierarchy;
            }
            catch (Exception e) { Smoke.Warn("loading probe", e); }
            if (!show) { _loadSince = -1d; return; }
            // The first sighting only records the time. _loadNext is not cleared on hide, so a
            // screen that shows again soon also waits out the last 3 s retry window.
            if (_loadSince < 0) { _loadSince = now; return; }
            if (now - _loadSince < 1.5 || now < _loadNext) return;
            _loadNext = now + 3.0;
            Plugin.Log.LogInfo("[smoke] loading screen waits for input: TriggerLoadingContinue");
            try { CoreGameEvents.TriggerLoadingContinue(); }
            catch (Exception e) { Smoke.Warn("loading continue", e); }
        }

        // ---- choice forms: pick the first usable button, escalate after two tries -----

        private static void TickChoice(ref Choice c, FundayFactory.UI.UIObject form, double now,
                                       string what, Action<int> pick)
        {
            if (form == null || !SmokeMenu.Vis(form))
            {
                c.Since = -1d;
                return;
            }
            if (c.Since < 0)
            {
                c.Since = now;  // first attempt after a 1.2 s settle
                c.Attempts = 0;
                c.Next = now + 1.2;
            }
            if (now < c.Next) return;
            // Attempts climb every 0.8 s: attempt 1 at settle+1.2 s, attempt 2 at +2.0 s, and from
            // attempt 3 on the pickers call the form handler directly.
            c.Next = now + 0.8;
            c.Attempts++;
            try { pick(c.Attempts); }
            catch (Exception e) { Smoke.Warn(what + " pick", e); }
        }

        private static void PickOverclock(UIOverclockForm form, int attempt)
        {
            var btns = new[] { form.overclockButton1, form.overclockButton2 };
            foreach (var btn in btns)
            {
                if (btn == null) continue;
                bool usable = false;
                // Any exception while probing marks the button unusable, and the next one is
                // tried.
                try { usable = btn.gameObject.activeInHierarchy && btn.isCardAvailable; } catch { }
                if (!usable) continue;
                Plugin.Log.LogInfo($"[smoke] overclock: picking a card (attempt {attempt})");
                // The first two tries simulate a click. Later tries call OnSkillChosen with the
                // button and its rarity.
                if (attempt <= 2) btn.OnButtonClick();
                else form.OnSkillChosen(btn, btn.SkillRarity);
                return;
            }
            Plugin.Log.LogInfo($"[smoke] overclock: no card available, salvaging (attempt {attempt})");
            // Reached when neither button is usable; salvage is pressed on every such attempt.
            form.OnSalvageButton();
        }

        private static void PickMutator(UIMutatorForm form, int attempt)
        {
            var sets = form.mutatorSetButtons;
            if (sets == null) return;
            for (int i = 0; i < sets.Length; i++)
            {
                var btn = sets[i];
                bool vis = false;
                try { vis = btn != null && btn.gameObject.activeInHierarchy; } catch { }
                if (!vis) continue;
                Plugin.Log.LogInfo($"[smoke] mutator: picking set {i} (attempt {attempt})");
                if (attempt <= 2) btn.OnButtonClick(); else form.OnMutatorSetButton(btn.mutatorDataSet);
                return;
            }
            // The warning goes out on attempts 1, 6, 11 and so on, which keeps the log from
            // filling up while the form stays stuck.
            if (attempt % 5 == 1)
                Plugin.Log.LogWarning("[smoke] mutator form visible but no active set button");
        }

        // ---- level-up ----------------------------------------------------------------

        private static void PickLevelUp(UILevelUpForm form)
        {
            if (form == null) return;
            // _luAttempts is reset only when Tick first sees the form. It counts every call,
            // including ones with no usable card.
            _luAttempts++;
            var buttons = form.skillButtons;
            if (buttons == null) { Plugin.Log.LogWarning("[smoke] level-up form has no skill buttons"); return; }
            for (int i = 0; i < buttons.Length; i++)
            {
                var sb = buttons[i];
                if (sb == null) continue;
                bool vis = false;
                try { vis = sb.gameObject.activeInHierarchy; } catch { }
                if (!vis) continue;
                // If isCardAvailable throws, the catch swallows it and the visible button is still
                // picked.
                try { if (!sb.isCardAvailable) continue; } catch { }

                // This counts pick attempts, so it increases even when the call throws or the form
                // stays open for a retry.
                LevelUps++;
                Plugin.Log.LogInfo($"[smoke] level-up: picking option {i} (attempt {_luAttempts}, total picks {LevelUps})");
                try
                {
                    if (_luAttempts <= 2) sb.OnButtonClick();
                    else form.OnSkillChosen(sb, sb.SkillRarity);
                }
                catch (Exception e) { Smoke.Warn("level-up pick", e); }
                return;
            }
            // This uses the same 1, 6, 11 pattern as the mutator warning, based on this form's
            // attempt count.
            if (_luAttempts % 5 == 1)
                Plugin.Log.LogWarning($"[smoke] level-up form visible but no usable card (attempt {_luAttempts})");
        }
    }
}
