// Example commands of the Steam area: the game's own lobby feature (accepting a Steam invite, a lobby of its own).
using FundayGames.PlatformService;
using FundayGames.PlatformService.Steam;

namespace Example;

static partial class Commands
{
    static SteamFeatureLobby GameLobby()
    {
        foreach (var f in ((SteamServiceManager)PlatformServiceManager.manager).features)
            if (f is SteamFeatureLobby l) return l;
        return null;
    }

    /// invite <lobby id>: the player accepts a Steam invite to that lobby; the game joins it by itself.
    public static void Invite(string[] args)
    {
        if (args.Length < 1 || !ulong.TryParse(args[0], out ulong id)) { Console.WriteLine("usage: invite <lobby id>"); return; }
        GameLobby().JoinLobby(id);
    }

    /// gamelobby: the game opens a Steam lobby of its own (without the mod's data) and prints its id.
    public static void Gamelobby(string[] args)
    {
        var lobby = GameLobby();
        lobby.CreateLobby();
        Console.WriteLine("gamelobby: " + lobby.CurrentLobbyID);
    }
}
