// Stand-in for the game's persistence (Deep Rock Galactic: Survivor): profile saves, mid-run saves, local prefs, and the UniTask they return.
using System;
using UnityEngine;

public partial class PCSaveFileManager { }
public partial class PCMidRunSaveManager { }
namespace DRS.Persistence { }
namespace FundayGames.LocalPrefs { public partial class LocalPrefs { } }
namespace Cysharp.Threading.Tasks { public partial class UniTask { } public partial class UniTask<T> { } }
