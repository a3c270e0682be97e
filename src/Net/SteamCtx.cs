/*
 * Caches Steam interface handles and the local user's identity, retrying setup at most once per
 * second until every handle is non-zero and a user ID exists. Callers call EnsureReady with a
 * current time before using the handles. NameOf then turns IDs into display names through the
 * cached Friends handle.
 */
using FundayGames.PlatformService;
using UnityEngine;

namespace DRGSMultiplayer.Net;

// Steam handles, filled lazily. SteamUser existing does not mean Steam is running nor logged in.
internal static class SteamCtx
{
    public static string LocalName = "?";
    public static nint User, Friends, Matchmaking, Utils, Messages, NetUtils;
    public static ulong LocalId;
    public static uint AppId;
    public static bool Ready;
    public static string Error;
    /// <summary>
    /// Time of the earliest next attempt. It is set before trying, so a failed or throwing attempt
    /// still waits one second.
    /// </summary>
    static double _nextTry;

    // Re-tried every second until it sticks. Returns true once Ready.
    public static bool EnsureReady(double now)
    {
        if (Ready) return true;
        if (now < _nextTry) return false;
        _nextTry = now + 1.0;

        try
        {
            User = SteamNative.SteamAPI_SteamUser_v021();
            Friends = SteamNative.SteamAPI_SteamFriends_v017();
            Matchmaking = SteamNative.SteamAPI_SteamMatchmaking_v009();
            Utils = SteamNative.SteamAPI_SteamUtils_v010();
            Messages = SteamNative.SteamAPI_SteamNetworkingMessages_SteamAPI_v002();
            NetUtils = SteamNative.SteamAPI_SteamNetworkingUtils_SteamAPI_v004();

            // Any zero handle ends this attempt. The handles already fetched stay assigned, but
            // Ready stays false.
            if (User == 0 || Friends == 0 || Matchmaking == 0 || Utils == 0 || Messages == 0 || NetUtils == 0)
            {
                Error = "Steam interfaces not available yet";
                return false;
            }

            LocalId = SteamNative.SteamAPI_ISteamUser_GetSteamID(User);
            if (LocalId == 0)
            {
                Error = "Steam not logged in";
                return false;
            }

            LocalName = SteamNative.Str(SteamNative.SteamAPI_ISteamFriends_GetPersonaName(Friends));
            AppId = SteamNative.SteamAPI_ISteamUtils_GetAppID(Utils);
            Ready = true;
            Error = null;
            Plugin.Log.LogInfo($"[net] Steam ready: {LocalName} ({LocalId}) app {AppId}");
            return true;
        }
        catch (Exception e)
        {
            Error = e.GetType().Name + ": " + e.Message;
            Plugin.Log.LogError("[net] Steam init failed: " + e);
            return false;
        }
    }

    public static string NameOf(ulong id)
    {
        // Before readiness LocalId is 0, so an ID of 0 returns the cached "?" placeholder.
        if (id == LocalId) return LocalName;
        if (Friends == 0) return id.ToString();
        var n = SteamNative.Str(SteamNative.SteamAPI_ISteamFriends_GetFriendPersonaName(Friends, id));
        // Falls back to the decimal ID when the name is null, empty or the literal "[unknown]", so
        // callers always get a non-empty string.
        return string.IsNullOrEmpty(n) || n == "[unknown]" ? id.ToString() : n;
    }
}
