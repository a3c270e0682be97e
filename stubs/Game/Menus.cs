// Stand-in for the game's menus (Deep Rock Galactic: Survivor): splash screen, save slots, popups, level-up, overclock, mutator and shop screens.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class UISplashForm { public enum EFlow { PickRank, Connecting } }
public partial class UILevelUpForm { }
public partial class UIOverclockForm { }
public partial class UIMutatorForm { }
namespace DRS.UI { public partial class UIShopScreen { } }
namespace FundayFactory.UI { public partial class UIObject { } }
