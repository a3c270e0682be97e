// Stand-in for the game's run flow (Deep Rock Galactic: Survivor): game states, the player, run settings and state, stages, skins.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class GameController
{
    public enum EGameState { None = 0, MAIN_MENU = 0, SPLASH, OptionsMenu, HubTransition, Spawned, Running, Playing, InLevel, LevelUp, Paused, InDropPod, DownAndOut, Shop, ZoneFinished, Victory, ShowingEndScreen }
}
public partial class Player { }
public partial class RunStateManager { }
public partial class RunSettingsManager { }
public partial class UIManager { }
public partial class ChallengeData { }
public partial class ChallengeDataSet { }
public partial class BiomeLevelData { }
public enum EMissionType { }
public enum EMainMissionType { None }
public partial class PlayerSkinController { }
public partial class SkinData { }
public partial class MHandlerSpawnCocoons { }
public partial class CoreGameEvents { }
