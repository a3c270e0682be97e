// Stand-in for the game's platform service (Deep Rock Galactic: Survivor): the Steam lobby feature the game joins invites through.
using System;

namespace FundayGames.PlatformService
{
    public partial interface IPlatformServiceLobbyFeature { }
    namespace Steam { public partial class SteamFeatureLobby { } }
}
