// Stand-in for the game's menus (Deep Rock Galactic: Survivor): splash screen, save slots, popups, level-up, overclock, mutator and shop screens.
// Boot (UIManager.CreateMenus) opens the loading screen over the splash: any key (or CoreGameEvents.TriggerLoadingContinue)
// shows the save slots, a slot click (Return: the first) leads to the title, Return (or AdvanceFlow) there goes to the main menu.
using System;
using System.IO;
using DRS.Persistence;
using DRS.UI;
using FundayFactory.UI;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace FundayFactory.UI
{
    /// A form: shown while its GameObject is active.
    public partial class UIObject : MonoBehaviour
    {
        public bool IsVisible() => gameObject.activeInHierarchy;
        public virtual void Show() => gameObject.SetActive(true);
        public virtual void Hide() => gameObject.SetActive(false);
        internal static GameController GC => UnityEngine.Object.FindFirstObjectByType<GameController>();
    }

    public partial class UIButton : UIObject
    {
        public UIObject owner;   // the form or selector the button sits on
        public virtual void OnButtonClick() { }
    }
}

namespace DRS.UI
{
    public partial class UIShopScreen : UIObject
    {
        public void OnPlayButton()
        {
            Hide();
            GC?.OnShopPlay();
        }
    }
}

public partial class UIManager
{
    public UISplashScreen Splash;
    public UILevelUpForm LevelUpScreen;
    public UIOverclockForm OverclockScreen;
    public UIMutatorForm MutatorScreen;
    public UIShopScreen ShopScreen;
    public UIFormPopup CurrentPopup;
    public bool HasPopupOpen => CurrentPopup != null && CurrentPopup.IsVisible();

    /// Hook for GameController.Boot: builds the menu forms under the UI and opens the splash screen.
    public void CreateMenus()
    {
        Splash = Form<UISplashScreen>("Splash");
        Splash.Splash = Form<UISplashForm>("UISplashForm", Splash.transform);
        var sel = Splash.Splash.saveSlotSelector = Form<UISaveSlotSelector>("UISaveSlotSelector", Splash.Splash.transform);
        sel.uiSaveSlots = Buttons<UISaveSlot>(sel, 3);
        for (int i = 0; i < sel.uiSaveSlots.Length; i++) sel.uiSaveSlots[i].data = SaveSlotData.Read(i);
        var loading = Form<UILoadingForm>("UILoadingForm");
        loading.pressAnyKey = new GameObject("PressAnyKey");
        loading.pressAnyKey.transform.SetParent(loading.transform);
        LevelUpScreen = Form<UILevelUpForm>("UILevelUpForm");
        LevelUpScreen.skillButtons = Buttons<UISkillButton>(LevelUpScreen, 3);
        OverclockScreen = Form<UIOverclockForm>("UIOverclockForm");
        var oc = Buttons<UISkillButton>(OverclockScreen, 2);
        OverclockScreen.overclockButton1 = oc[0]; OverclockScreen.overclockButton2 = oc[1];
        MutatorScreen = Form<UIMutatorForm>("UIMutatorForm");
        MutatorScreen.mutatorSetButtons = Buttons<UIMutatorSetButton>(MutatorScreen, 3);
        foreach (var b in MutatorScreen.mutatorSetButtons) b.mutatorDataSet = new MutatorDataSet();
        ShopScreen = Form<UIShopScreen>("UIShopScreen");
        Splash.Show(); Splash.Splash.Show();
        loading.Open(() => Splash.Splash.SetFlow(UISplashForm.EFlow.PickRank));
    }

    T Form<T>(string name, Transform parent = null) where T : UIObject
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent ?? transform);
        go.SetActive(false);
        return go.AddComponent<T>();
    }

    Il2CppReferenceArray<T> Buttons<T>(UIObject form, int n) where T : UIButton
    {
        var a = new T[n];
        for (int i = 0; i < n; i++) { a[i] = Form<T>(typeof(T).Name + i, form.transform); a[i].owner = form; a[i].gameObject.SetActive(true); }
        return a;
    }
}

public partial class UISplashScreen : UIObject { public UISplashForm Splash; }

public partial class UISplashForm : UIObject
{
    public enum EFlow { PickRank, Connecting, Title }
    public EFlow flow = EFlow.Connecting;
    public UISaveSlotSelector saveSlotSelector;
    int _flowFrame = -1;

    public void SetFlow(EFlow f)
    {
        flow = f; _flowFrame = Time.frameCount;
        if (f == EFlow.PickRank) saveSlotSelector.Show(); else saveSlotSelector.Hide();
    }

    /// Title -> main menu (the splash closes); the other flows wait for their own input.
    public void AdvanceFlow()
    {
        if (flow != EFlow.Title) return;
        transform.parent.gameObject.SetActive(false);
        var gc = GC;
        if (gc != null) gc.State = GameController.EGameState.MAIN_MENU;
    }

    void Update()
    {
        if (Time.frameCount == _flowFrame || !Input.GetKeyDown(KeyCode.Return)) return;
        if (flow == EFlow.PickRank) saveSlotSelector.uiSaveSlots[0].OnButtonClick();
        else AdvanceFlow();
    }
}

public partial class UISaveSlotSelector : UIObject
{
    public Il2CppReferenceArray<UISaveSlot> uiSaveSlots;

    public void OnSaveSlotSelected(int slot)
    {
        transform.parent.GetComponent<UISplashForm>().SetFlow(UISplashForm.EFlow.Title);
    }
}

public partial class UISaveSlot : UIButton
{
    public SaveSlotData data;
    public int SaveSlot => data.SaveSlot;
    public override void OnButtonClick() => ((UISaveSlotSelector)owner).OnSaveSlotSelected(SaveSlot);
}

public partial class SaveSlotData
{
    public int SaveSlot, PlayerRank, Dives;
    public bool IsEmpty;
    public DateTime LastSaved;

    /// The slot's profile file: empty when there is none, else when it was last written.
    internal static SaveSlotData Read(int slot)
    {
        string path = PCSaveFileManager.SlotPath(slot);
        bool empty = !File.Exists(path);
        return new SaveSlotData { SaveSlot = slot, IsEmpty = empty, LastSaved = empty ? default : File.GetLastWriteTimeUtc(path) };
    }
}

public partial class UIFormPopup : UIObject
{
    public void OnConfirmButton()
    {
        Hide();
        var ui = UnityEngine.Object.FindFirstObjectByType<UIManager>();
        if (ui != null && ui.CurrentPopup == this) ui.CurrentPopup = null;
    }
}
public partial class UISaveDataWarningPopup : UIFormPopup { }
public partial class UISaveCorruptedWarningPopup : UIFormPopup { }

/// The loading screen, loaded at once: "press any key"; a key or CoreGameEvents.TriggerLoadingContinue continues.
public partial class UILoadingForm : UIObject
{
    public GameObject pressAnyKey;
    Action _then;

    public void Open(Action then)
    {
        _then = then;
        Show();
        CoreGameEvents.OnLoadingContinue += Continue;
    }

    void Update() { if (Input.anyKeyDown) Continue(); }

    void Continue()
    {
        if (!pressAnyKey.activeInHierarchy) return;
        CoreGameEvents.OnLoadingContinue -= Continue;
        Hide();
        _then?.Invoke();
    }
}

public partial class CoreGameEvents
{
    public static event Action OnLoadingContinue;
    public static void TriggerLoadingContinue() => OnLoadingContinue?.Invoke();
}

public enum ESkillRarity { Common }

public partial class UISkillButton : UIButton
{
    public bool isCardAvailable = true;
    public ESkillRarity SkillRarity;
    public override void OnButtonClick()
    {
        if (owner is UILevelUpForm lu) lu.OnSkillChosen(this, SkillRarity);
        else ((UIOverclockForm)owner).OnSkillChosen(this, SkillRarity);
    }
}

/// A choice form: opening it pauses the stage in LevelUp, a choice closes it and goes back to the previous state.
public partial class UIChoiceForm : UIObject
{
    GameController.EGameState _before;

    public void Open()
    {
        if (IsVisible()) return;
        var gc = GC;
        if (gc != null) { _before = gc.State; gc.State = GameController.EGameState.LevelUp; }
        Show();
    }

    protected void Close()
    {
        Hide();
        var gc = GC;
        if (gc != null && gc.State == GameController.EGameState.LevelUp) gc.State = _before;
    }
}

public partial class UILevelUpForm : UIChoiceForm
{
    public Il2CppReferenceArray<UISkillButton> skillButtons;
    public void OnSkillChosen(UISkillButton button, ESkillRarity rarity) => Close();
    void Update() { if (Input.GetKeyDown(KeyCode.Return)) skillButtons[0].OnButtonClick(); }   // Return picks the first card
}

public partial class UIOverclockForm : UIChoiceForm
{
    public UISkillButton overclockButton1, overclockButton2;
    public void OnSkillChosen(UISkillButton button, ESkillRarity rarity) => Close();
    public void OnSalvageButton() => Close();
}

public partial class MutatorDataSet { }

public partial class UIMutatorSetButton : UIButton
{
    public MutatorDataSet mutatorDataSet;
    public override void OnButtonClick() => ((UIMutatorForm)owner).OnMutatorSetButton(mutatorDataSet);
}

public partial class UIMutatorForm : UIChoiceForm
{
    public Il2CppReferenceArray<UIMutatorSetButton> mutatorSetButtons;
    public void OnMutatorSetButton(MutatorDataSet set) => Close();
}
