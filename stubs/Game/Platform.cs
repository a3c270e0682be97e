// Stand-in for the game's platform service (Deep Rock Galactic: Survivor): the Steam service manager and its
// lobby feature, on the Steam stand-in (stubs/native/steam_api64). The game joins a lobby by itself when the
// player accepts a Steam invite (JoinLobby), then calls NetworkJoinHost with the lobby's owner.
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace FundayGames.PlatformService
{
    public partial interface IPlatformServiceLobbyFeature
    {
        public delegate bool CreateNetworkHost();
        public delegate bool JoinNetworkHost(ulong hostId);
    }

    public partial class PlatformServiceManager : Il2CppSystem.Object
    {
        public static bool IsInitialized;
        public static PlatformServiceManager manager;

        // The game starts its platform service (Steam, with its lobby feature) when first touched.
        static PlatformServiceManager()
        {
            var steam = new Steam.SteamServiceManager();
            steam.features.Add(new Steam.SteamFeatureLobby());
            manager = steam;
            IsInitialized = true;
        }
    }

    namespace Steam
    {
        public partial class SteamServiceManager : PlatformServiceManager
        {
            public Il2CppSystem.Collections.Generic.List<Il2CppSystem.Object> features = new();
        }

        public partial class SteamFeatureLobby : Il2CppSystem.Object, IPlatformServiceLobbyFeature
        {
            const string D = "steam_api64";
            [DllImport(D)] static extern IntPtr SteamAPI_SteamMatchmaking_v009();
            [DllImport(D)] static extern IntPtr SteamAPI_SteamUtils_v010();
            [DllImport(D)] static extern ulong SteamAPI_ISteamMatchmaking_CreateLobby(IntPtr self, int lobbyType, int maxMembers);
            [DllImport(D)] static extern ulong SteamAPI_ISteamMatchmaking_JoinLobby(IntPtr self, ulong lobby);
            [DllImport(D)] static extern ulong SteamAPI_ISteamMatchmaking_GetLobbyOwner(IntPtr self, ulong lobby);
            [DllImport(D)] [return: MarshalAs(UnmanagedType.I1)]
            static extern unsafe bool SteamAPI_ISteamUtils_GetAPICallResult(IntPtr self, ulong call, void* result, int size, int callback, [MarshalAs(UnmanagedType.I1)] out bool failed);

            public IPlatformServiceLobbyFeature.CreateNetworkHost NetworkCreateHost;
            public IPlatformServiceLobbyFeature.JoinNetworkHost NetworkJoinHost;
            public ulong CurrentLobbyID;

            // The Steam call completes at once in the stand-in; its result is read straight away.
            static unsafe bool Result(ulong call, byte* buf, int size, int callback)
                => SteamAPI_ISteamUtils_GetAPICallResult(SteamAPI_SteamUtils_v010(), call, buf, size, callback, out bool failed) && !failed;

            /// <summary>The game's own lobby (friends only, 4 players): on LobbyCreated_t it hosts the network game.</summary>
            public unsafe void CreateLobby()
            {
                byte* r = stackalloc byte[16];
                if (!Result(SteamAPI_ISteamMatchmaking_CreateLobby(SteamAPI_SteamMatchmaking_v009(), 1, 4), r, 16, 513) || *(int*)r != 1)
                { Debug.Log("[platform] CreateLobby failed"); return; }
                CurrentLobbyID = *(ulong*)(r + 8);
                Debug.Log($"[platform] created lobby {CurrentLobbyID}, network host: {NetworkCreateHost?.Invoke()}");
            }

            /// <summary>Joins a lobby (an accepted invite); on LobbyEnter_t it joins the owner's network game.</summary>
            public unsafe void JoinLobby(ulong lobbyId)
            {
                byte* r = stackalloc byte[24];
                if (!Result(SteamAPI_ISteamMatchmaking_JoinLobby(SteamAPI_SteamMatchmaking_v009(), lobbyId), r, 24, 504) || *(uint*)(r + 16) != 1)
                { Debug.Log($"[platform] JoinLobby {lobbyId} failed (response {*(uint*)(r + 16)})"); return; }
                CurrentLobbyID = lobbyId;
                ulong owner = SteamAPI_ISteamMatchmaking_GetLobbyOwner(SteamAPI_SteamMatchmaking_v009(), lobbyId);
                Debug.Log($"[platform] joined lobby {lobbyId}, network join host {owner}: {NetworkJoinHost?.Invoke(owner)}");
            }
        }
    }
}
