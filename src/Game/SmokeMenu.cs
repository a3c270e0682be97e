using System;
using Assets.Scripts.Data;
using Assets.Scripts.Game;
using DRGSMultiplayer.Net;
using DRS.UI;
using FundayFactory.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace DRGSMultiplayer.Game;

// Smoke-test automation: get from the splash screen to the main menu and, on the host, auto-start a run once
// every connected peer has reached the main menu as well.

internal static class SmokeMenu
{
    private static NetManager Net => NetManager.Instance;
    private static double _nextTick;
    private static double _slotClickedAt = -100;
    private static double _lastAdvance, _menuSince = -1, _lastStartAttempt = -100;
    private static double _peersAtMenuSince = -1;
    private static double _nextPopup;
    private static int _slotClicks, _startAttempts, _popupTries;
    /// <summary>
    /// -99 never matches a real value, so the first flow and state seen are always logged. FlowName
    /// shows any negative value as "none".
    /// </summary>
    private static int _lastFlow = -99;
    private static GameController.EGameState _lastState = (GameController.EGameState)(-99);
    private static bool _loggedNoSplash, _loggedWait;

    internal static T Find<T>() where T : Il2CppObjectBase
    {
        UnityEngine.Object found = UnityEngine.Object.FindFirstObjectByType(Il2CppType.Of<T>());
        if (found == null) return default;
        // Returns null when no object exists or the cast fails.
        return found.TryCast<T>();
    }

    internal static bool Vis(UIObject o)
    {
        // If IsVisible throws, the GameObject's active state is used instead, and false if that
        // throws too.
        try { return o != null && o.IsVisible(); }
        catch { try { return o != null && o.gameObject.activeInHierarchy; } catch { return false; } }
    }

    // ---------- tick dispatch ----------

    public static void Tick(double now)
    {
        // Ticks are throttled to one every 0.75 s, whatever rate the caller uses.
        if (now < _nextTick) return;
        _nextTick = now + 0.75;
        if (GameRefs.GC == null) return;
        GameController.EGameState state = GameRefs.State;
        if (state != _lastState)
        {
            Plugin.Log.LogInfo($"[smoke] menu: game state {_lastState} -> {state}");
            _lastState = state;
            // Every stay at the main menu starts its 6 s settle delay and 20 s log delay from that
            // stay's arrival.
            if (state != GameController.EGameState.MAIN_MENU) _menuSince = -1; // so the main-menu timer restarts
        }
        if (state == GameController.EGameState.SPLASH) TickSplash(now);
        else if (state == GameController.EGameState.MAIN_MENU) TickMenu(now);
    }

    // ---------- SPLASH: pick slot, advance to the title, press play ----------

    private static void TickSplash(double now)
    {
        // GameRefs.UI may not be set yet during splash, so the controller's own manager is used.
        UIManager ui = GameRefs.UI ?? GameRefs.GC.uiManager;
        UISplashForm sf = null;
        try { sf = ui?.Splash?.Splash; }
        catch { }
        if (sf == null) sf = Find<UISplashForm>();
        if (sf == null)
        {
            if (!_loggedNoSplash) { _loggedNoSplash = true; Plugin.Log.LogInfo("[smoke] menu: no UISplashForm yet (state SPLASH), waiting"); }
            return;
        }
        HandlePopup(ui, now); // dismiss any save-warning popup that would otherwise block the splash screen

        int flow = (int)sf.flow;
        if (flow != _lastFlow) { Plugin.Log.LogInfo($"[smoke] menu: splash flow {FlowName(_lastFlow)} -> {FlowName(flow)}"); _lastFlow = flow; }

        if (flow == (int)UISplashForm.EFlow.PickRank) { PickSlot(sf, now); return; }
        // AdvanceFlow is not pressed while connecting.
        if (flow == (int)UISplashForm.EFlow.Connecting) return;

        // Otherwise: one AdvanceFlow every 2.5 s while the splash form is visible.
        if (now - _lastAdvance < 2.5 || !Vis(sf)) return;
        _lastAdvance = now;
        Plugin.Log.LogInfo($"[smoke] menu: AdvanceFlow (flow={FlowName(flow)})");
        sf.AdvanceFlow();
    }

    /// <summary>
    /// Values outside EFlow are shown as raw numbers rather than throwing.
    /// </summary>
    private static string FlowName(int f) => f < 0 ? "none" : Enum.IsDefined(typeof(UISplashForm.EFlow), f) ? ((UISplashForm.EFlow)f).ToString() : f.ToString();

    /// Clicks the most recently saved slot (empty slots rank last; slot 0 if none is readable), falling back to
    /// UISaveSlotSelector.OnSaveSlotSelected if the click fails.
    private static void PickSlot(UISplashForm sf, double now)
    {
        // While the flow stays on PickRank, the click repeats every 6 s, and _slotClickedAt starts
        // at -100 so the first click is not held back.
        if (now - _slotClickedAt < 6) return; // give the new data/menu a moment before playing

        UISaveSlotSelector sel = sf.saveSlotSelector ?? Find<UISaveSlotSelector>();
        if (sel == null) return;
        Il2CppReferenceArray<UISaveSlot> slots = sel.uiSaveSlots;
        if (slots == null || slots.Length == 0) return;

        int best = -1; long bestTicks = long.MinValue; string log = "";
        for (int i = 0; i < slots.Length; i++)
        {
            UISaveSlot slot = slots[i];
            if (slot == null) continue;
            try
            {
                SaveSlotData d = slot.data;
                // Empty slots rank at long.MinValue + 1, just above the starting bestTicks, so an
                // empty slot still wins when every slot is empty, while any slot with a save time
                // beats it.
                long ticks = d.IsEmpty ? long.MinValue + 1 : d.LastSaved.Ticks;
                log += $" [{d.SaveSlot}: empty={d.IsEmpty} rank={d.PlayerRank} dives={d.Dives} ticks={(d.IsEmpty ? 0L : ticks)}]";
                // A slot that throws while being read becomes the pick only if nothing was picked
                // before it. bestTicks stays at long.MinValue, so any later readable slot still
                // replaces it.
                if (ticks > bestTicks) { bestTicks = ticks; best = i; }
            }
            catch (Exception e) { log += $" [slot {i}: {e.GetType().Name}]"; if (best < 0) best = i; }
        }
        // Reached only when every entry is null; slots[0] is then null as well and the method
        // returns below.
        if (best < 0) best = 0; // nothing readable: slot 0

        UISaveSlot target = slots[best];
        if (target == null) return;
        _slotClickedAt = now;
        _slotClicks++;
        Plugin.Log.LogInfo($"[smoke] menu: save slot choice #{_slotClicks}: index {best} (most recently saved);{log}");
        try { ((UIButton)target).OnButtonClick(); }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[smoke] menu: UISaveSlot.OnButtonClick failed ({e.GetType().Name}: {e.Message}); using UISaveSlotSelector.OnSaveSlotSelected");
            try { sel.OnSaveSlotSelected(target.SaveSlot); }
            catch (Exception e2) { Plugin.Log.LogWarning("[smoke] menu: OnSaveSlotSelected failed: " + e2.Message); }
        }
    }

    /// A modal popup blocks the splash screen; the save-data warning and the corrupt-save warning are confirmed
    /// via OnConfirmButton. At most six tries, one every 3 s.
    private static void HandlePopup(UIManager ui, double now)
    {
        // At most six popup attempts for the whole process; _popupTries is never reset in this
        // class.
        if (ui == null || now < _nextPopup || _popupTries >= 6) return;
        try
        {
            if (!ui.HasPopupOpen) return;
            // The 3 s back-off starts only once a popup is open, so checking continues every tick
            // until one appears.
            _nextPopup = now + 3;
            UIFormPopup popup = ui.CurrentPopup;
            if (popup == null) return;
            // Any popup counts as a try, including ones that are neither save warning and so are
            // left open.
            _popupTries++;
            UISaveDataWarningPopup dataWarn = popup.TryCast<UISaveDataWarningPopup>();
            UISaveCorruptedWarningPopup corrupt = popup.TryCast<UISaveCorruptedWarningPopup>();
            Plugin.Log.LogInfo($"[smoke] menu: popup open ({popup.GetIl2CppType().Name}); confirming if it is a save warning");
            if (dataWarn != null) dataWarn.OnConfirmButton();
            else if (corrupt != null) corrupt.OnConfirmButton();
        }
        catch (Exception e) { Smoke.Warn("popup", e); }
    }

    private static void TickMenu(double now)
    {
        if (_menuSince < 0) _menuSince = now;

        HandlePopup(GameRefs.UI, now);

        // Only the host starts the run, and only with at least one peer connected.
        if (!Net.IsHost || Net.Peers.Count == 0)
        {
            if (!_loggedWait && now - _menuSince > 20) { _loggedWait = true; Plugin.Log.LogInfo(Net.IsHost ? "[smoke] menu: at main menu, waiting for a peer to connect" : "[smoke] menu: at main menu, waiting for the host to start the run"); }
            return;
        }
        if (now - _menuSince < 6) return;                     // let the UI/game finish settling after load
        if (now - _lastStartAttempt < 45) return;             // a failed attempt needs a run to end and the menu to settle
        if (_startAttempts >= 3) return;

        // Require the peer to be AT the main menu before starting (using its replicated state).
        int ready = 0;
        foreach (RemotePlayer p in ProxyManager.All)
        {
            // Peers with no recent packet are skipped and therefore count as not ready.
            if (now - p.LastRecv > ProxyManager.StaleAfter) continue;
            if (p.Latest.GameState == 1) ready++;
        }
        // Readiness must hold without a break: any tick with too few ready peers resets the 5 s
        // window.
        if (ready < Net.Peers.Count) _peersAtMenuSince = -1;
        else if (_peersAtMenuSince < 0) _peersAtMenuSince = now;
        if (ready < Net.Peers.Count || now - _peersAtMenuSince < 5) // both must settle
        {
            if (!_loggedWait && now - _menuSince > 20) { _loggedWait = true; Plugin.Log.LogInfo($"[smoke] menu: waiting for {Net.Peers.Count - ready} peer(s) to reach the main menu"); }
            return;
        }

        // The timestamp and counter are updated before StartRun, so an attempt that aborts early
        // still uses one of the three tries and waits 45 s.
        _lastStartAttempt = now;
        _startAttempts++;
        StartRun();
    }

    /// Selects Endless (else Mastery) with Elimination, the first biome and the minimum hazard, stashes the run via
    /// Session.PrepareRun and presses the menu's START (UIManager.OnStartGameButton).
    private static void StartRun()
    {
        GameController gc = GameRefs.GC;
        RunSettingsManager rs = GameRefs.RunSettings;
        UIManager ui = GameRefs.UI ?? gc?.uiManager;
        if (gc == null || rs == null || ui == null) { Plugin.Log.LogWarning("[smoke] auto-start: game services not ready yet"); return; }

        Plugin.Log.LogInfo($"[smoke] auto-start attempt {_startAttempts}: Endless (else Mastery) / Elimination / first biome / min hazard / class from save");
        PickChallenge(rs, out ChallengeDataSet set, out ChallengeData ch);
        if (ch == null) { Plugin.Log.LogWarning("[smoke] auto-start: no usable Endless/Mastery challenge found; aborting attempt"); return; }
        int haz = 0;                                          // minimum hazard (Endless challenges may raise it)
        // The game's minimum hazard index is clamped to at least 0; any failure keeps hazard 0.
        try { ChallengeDataEndless ce = ch.TryCast<ChallengeDataEndless>(); if (ce != null) haz = Math.Max(0, ce.MinHazIndex); } catch { }
        // First biome; if Collection.Get fails, fall back to the first entry of the raw data list.
        BiomeLevelData biome = null;
        try
        {
            BiomeLevelDataCollection bl = rs.biomeLevelDataCollection;
            if (bl != null)
            {
                try { biome = bl.Get(EBiomeType.Mines); } catch { }
                // Takes the first non-null entry of Data.
                if (biome == null) { var arr = bl.Data; if (arr != null) for (int i = 0; i < arr.Length && biome == null; i++) biome = arr[i]; }
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("[smoke] auto-start: biome lookup: " + e.Message); }
        if (biome == null) { Plugin.Log.LogWarning("[smoke] auto-start: no biome found; aborting attempt"); return; }
        // The settings are stashed before the class is set and before START is pressed.
        Session.PrepareRun(rs, ch.MissionType, EMainMissionType.None, set, ch, biome, haz); // stash the run settings
        try
        {
            // A class already chosen in the save is kept.
            if (rs.CurrentClass == null) rs.SetClass(EDwarf.Driller); // only when no class is set yet
            Plugin.Log.LogInfo($"[smoke] auto-start: set={set?.name} challenge={ch.name} mission={ch.MissionType} haz={haz} " +
                               $"endless={rs.IsEndless} biome={biome.RefName} class={(rs.CurrentClass != null ? rs.CurrentClass.name : "null")} hazard={rs.HazardLevelIndex}");
        }
        catch (Exception e) { Plugin.Log.LogWarning("[smoke] auto-start: class: " + e.Message); }
        ui.OnStartGameButton(); // the same entry point the menu's START uses
        Plugin.Log.LogInfo($"[smoke] auto-start: OnStartGameButton called, runSeed={Session.RunSeed}");
    }

    // ---------- non-fatal helpers ----------

    /// Endless sets preferred, Mastery sets as fallback.
    private static void PickChallenge(RunSettingsManager rs, out ChallengeDataSet set, out ChallengeData ch)
    {
        set = null; ch = null;
        ChallengeDataSetCollection col = rs.challengeManager?.challengeDataSetCollection;
        if (col == null) return;
        Il2CppSystem.Collections.Generic.List<ChallengeDataSet> endless = null;
        try { endless = col.GetEndlessSets(); }
        catch (Exception e) { Plugin.Log.LogWarning("[smoke] auto-start: GetEndlessSets: " + e.Message); }
        if (endless != null) PickFrom(rs, endless, "endless", out set, out ch);
        // Mastery is tried whenever Endless yields nothing, including when GetEndlessSets threw.
        if (ch == null) PickFrom(rs, col.GetMasterySets(), "mastery", out set, out ch);
    }

    /// First pass: an available set with Elimination and a default-unlocked challenge whose content is available.
    /// Second pass: the first challenge of any set.
    private static void PickFrom(RunSettingsManager rs, Il2CppSystem.Collections.Generic.List<ChallengeDataSet> sets,
                                 string kind, out ChallengeDataSet set, out ChallengeData ch)
    {
        set = null; ch = null;
        ChallengeManager cm = rs.challengeManager;
        if (sets == null) return;
        string info = "";
        // Pass 1 takes the first non-null challenge of the first set that has data, even when the
        // set or challenge is unavailable. The set summary is built only in pass 0 so it is not
        // logged twice.
        for (int pass = 0; pass < 2 && ch == null; pass++)
        for (int i = 0; i < sets.Count && ch == null; i++)
        {
            ChallengeDataSet s = sets[i];
            if (s == null) continue;
            bool avail = false, elim = false;
            // If either check throws, both flags stay false, and pass 0 skips the set.
            try { avail = s.IsAvailable(); elim = s.HasElimination; } catch { }
            if (pass == 0) info += $" [{s.name}: avail={avail} elim={elim} n={s.Data?.Length ?? 0}]";
            if (pass == 0 && !(avail && elim)) continue;
            Il2CppReferenceArray<ChallengeData> data = s.Data;
            if (data == null) continue;
            for (int j = 0; j < data.Length && ch == null; j++)
            {
                ChallengeData c = data[j];
                if (c == null) continue;
                bool ok = false;
                try { ok = c.DefaultUnlocked && c.IsContentAvailable(cm); } catch { }
                if (ok || pass == 1) { set = s; ch = c; }
            }
        }
        Plugin.Log.LogInfo($"[smoke] auto-start: {kind} sets:{info} -> {set?.name}/{ch?.name}");
    }
}
