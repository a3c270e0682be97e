using System.Runtime.InteropServices;
using DRGSMultiplayer.Net;
using FundayGames.PlatformService;
using FundayGames.PlatformService.Steam;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;

namespace DRGSMultiplayer.Game;

/// <summary>
/// Fills in the network host hooks that the Steam lobby feature leaves empty.
///  - NetworkCreateHost: simply reports success.
///  - NetworkJoinHost: when the game joined a lobby by itself while the mod is idle, the lobby id
///    is remembered in <see cref="PendingInviteLobby"/> so the mod can join it.
/// </summary>
internal static class SteamLobbyFix
{
    static double _nextTry;
    static int _tries;
    static System.Func<bool> _createHost;
    static System.Func<ulong, bool> _joinHost;
    static IPlatformServiceLobbyFeature.CreateNetworkHost _createHostIl2;
    static IPlatformServiceLobbyFeature.JoinNetworkHost _joinHostIl2;
    static SteamFeatureLobby _lobby;

    /// <summary>Lobby id of the last lobby the game joined by itself, for the mod to join.</summary>
    public static ulong PendingInviteLobby;

    public static bool Done { get; private set; }

    public static void Tick(double now)
    {
        if (Done || now < _nextTry) return;
        _nextTry = now + 1.0;

        try
        {
            if (!PlatformServiceManager.IsInitialized) return; // Steam still initializing
            var psm = PlatformServiceManager.manager;
            if (psm == null) return;

            var steamMgr = psm.TryCast<SteamServiceManager>();
            if (steamMgr == null)
            {
                Plugin.Log.LogWarning("[lobbyfix] platform service is not Steam; nothing to do");
                Done = true;
                return;
            }

            var features = steamMgr.features;
            if (features == null) return;

            var names = new System.Text.StringBuilder();
            for (int i = 0; i < features.Count; i++)
            {
                var f = features[i];
                if (f == null) continue;
                names.Append(ClassName(f.Pointer)).Append(' ');

                var lobby = f.TryCast<SteamFeatureLobby>();
                if (lobby != null) { Install(lobby); Done = true; return; }
            }
            Plugin.Log.LogInfo($"[lobbyfix] lobby feature not enabled by the game (features: {names.ToString().Trim()}); nothing to fix");
            Done = true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[lobbyfix] {e}");
            if (++_tries > 30) Done = true;
        }
    }

    static string ClassName(IntPtr obj)
    {
        try
        {
            var cls = IL2CPP.il2cpp_object_get_class(obj);
            return Marshal.PtrToStringAnsi(IL2CPP.il2cpp_class_get_name(cls)) ?? "?";
        }
        catch { return "?"; }
    }

    public static void Install(SteamFeatureLobby lob)
    {
        if (lob == null) return;
        if (_lobby != null && _lobby.Pointer == lob.Pointer && lob.NetworkCreateHost != null && lob.NetworkJoinHost != null) return;

        Done = true;
        _lobby = lob;

        _createHost ??= () => true;
        _joinHost ??= OnJoinHost;
        // store the converted delegates ourselves so they survive until destroyed - never rely on
        // the unmanaged class keeping a reference to a delegate instance it doesn't own
        _createHostIl2 ??= DelegateSupport.ConvertDelegate<IPlatformServiceLobbyFeature.CreateNetworkHost>(_createHost);
        _joinHostIl2 ??= DelegateSupport.ConvertDelegate<IPlatformServiceLobbyFeature.JoinNetworkHost>(_joinHost);

        if (lob.NetworkCreateHost == null) lob.NetworkCreateHost = _createHostIl2;
        else Plugin.Log.LogWarning("[lobbyfix] NetworkCreateHost already set by the game; leaving it");
        if (lob.NetworkJoinHost == null) lob.NetworkJoinHost = _joinHostIl2;
        else Plugin.Log.LogWarning("[lobbyfix] NetworkJoinHost already set by the game; leaving it");

        Plugin.Log.LogInfo("[lobbyfix] SteamFeatureLobby delegates installed");
    }

    /// <summary>Called by the platform layer when a network host should be joined. If the mod is
    /// idle and the game is in a lobby, that lobby is remembered for the mod to join.</summary>
    static bool OnJoinHost(ulong hostId)
    {
        try
        {
            // Only while the mod is not connected yet.
            if (NetManager.Instance.State != NetState.Offline) return true;
            var lob = _lobby;
            if (lob != null)
            {
                ulong lobbyId = lob.CurrentLobbyID;
                if (lobbyId != 0)
                {
                    PendingInviteLobby = lobbyId;
                    Plugin.Log.LogInfo($"[lobbyfix] game joined lobby {lobbyId} (host {hostId}) by itself; mod will join it");
                }
            }
        }
        catch (Exception e) { Plugin.Log.LogError($"[lobbyfix] OnJoinHost: {e.Message}"); }
        return true;
    }
}
