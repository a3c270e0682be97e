/*
 * Declares the flat steam_api64 exports for the user, friends, matchmaking, utils and
 * networking-message interfaces, plus two small helpers. The explicit static constructor installs
 * a DllImport resolver that maps the library name onto the module already loaded in the process,
 * so the first call to any binding here triggers that setup before the runtime looks for the DLL.
 * Str turns Steam-owned UTF-8 pointers into managed strings, and MakeIdentity fills a caller
 * buffer with a SteamNetworkingIdentity for the identity-taking calls.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace DRGSMultiplayer.Net;

/// <summary>
/// Raw P/Invoke bindings for steam_api64: lobbies for connection management and
/// ISteamNetworkingMessages for peer-to-peer traffic.
///
/// Every export is bound through an explicit resolver pointed at the GetModuleHandle'd
/// (never loaded) steam_api64.dll that the game has already mapped.
/// Strings are passed as UTF-8.
/// </summary>
internal static class SteamNative
{
    /// <summary>
    /// Resolve compares incoming library names with this constant by exact string equality, so
    /// every DllImport meant for Steam must use this same name.
    /// </summary>
    private const string Dll = "steam_api64";
    private const CallingConvention Cdecl = CallingConvention.Cdecl;

    // ---- struct / enum constants ----
    // Size of a SteamNetworkingIdentity.
    public const int IdentitySize = 136;
    /// <summary>
    /// ReadSender in SteamTransport compares the first int of a message identity with this value
    /// before it reads a SteamID from it.
    /// </summary>
    public const int IdentityTypeSteamID = 16;

    /// <summary>
    /// These send flags are bit values combined with OR: a reliable send is 8|1|32 = 41, and an
    /// unreliable one is 0|1|32 = 33.
    /// </summary>
    public const int SendUnreliable = 0;
    public const int SendNoNagle = 1;
    public const int SendReliable = 8;                  // k_nSteamNetworkingSend_Reliable
    public const int SendAutoRestartBrokenSession = 32; // k_nSteamNetworkingSend_AutoRestartBrokenSession
    public const int LobbyTypeFriendsOnly = 1;
    public const int FriendFlagImmediate = 4;
    public const int CbLobbyCreated = 513;     // k_iSteamMatchmakingCallbacks + 13
    public const int CbLobbyEnter = 504;       // k_iSteamMatchmakingCallbacks + 4

    // ---- kernel32 ----
    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandleW(string name);

    // ---- singleton getters ----
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern IntPtr SteamAPI_SteamUser_v021();
    /// <summary>
    /// Each accessor returns the interface pointer that the matching SteamAPI_ISteam* calls take as
    /// self. The version suffix is part of the entry point name, so it must match an export of the
    /// loaded DLL.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern IntPtr SteamAPI_SteamFriends_v017();
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern IntPtr SteamAPI_SteamMatchmaking_v009();
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern IntPtr SteamAPI_SteamUtils_v010();
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern IntPtr SteamAPI_SteamNetworkingMessages_SteamAPI_v002();
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern IntPtr SteamAPI_SteamNetworkingUtils_SteamAPI_v004();

    // ---- steam user / utils ----
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern ulong SteamAPI_ISteamUser_GetSteamID(IntPtr self);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern uint SteamAPI_ISteamUtils_GetAppID(IntPtr self);
    /// <summary>
    /// I1 marshals bool as a single byte, like the C++ bool these exports use; the default
    /// four-byte Win32 BOOL would read stray bytes.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cdecl)] [return: MarshalAs(UnmanagedType.I1)] public static extern bool SteamAPI_ISteamUtils_IsAPICallCompleted(IntPtr self, ulong hCall, [MarshalAs(UnmanagedType.I1)] out bool failed);
    /// <summary>
    /// pCallback must point at a writable buffer of at least cubCallback bytes for the result
    /// struct.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cdecl)] [return: MarshalAs(UnmanagedType.I1)] public static extern unsafe bool SteamAPI_ISteamUtils_GetAPICallResult(IntPtr self, ulong hCall, void* pCallback, int cubCallback, int iCallbackExpected, [MarshalAs(UnmanagedType.I1)] out bool failed);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern int SteamAPI_ISteamUtils_GetAPICallFailureReason(IntPtr self, ulong hCall);

    // ---- friends ----
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern IntPtr SteamAPI_ISteamFriends_GetPersonaName(IntPtr self);
    /// <summary>
    /// Like GetPersonaName, this returns a native UTF-8 pointer that should be read through Str
    /// rather than kept.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern IntPtr SteamAPI_ISteamFriends_GetFriendPersonaName(IntPtr self, ulong id);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern int SteamAPI_ISteamFriends_GetFriendCount(IntPtr self, int flags);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern ulong SteamAPI_ISteamFriends_GetFriendByIndex(IntPtr self, int index, int flags);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern int SteamAPI_ISteamFriends_GetFriendRelationship(IntPtr self, ulong id);
    // pFriendGameInfo points to a caller-supplied FriendGameInfo_t buffer.
    [DllImport(Dll, CallingConvention = Cdecl)] [return: MarshalAs(UnmanagedType.I1)]
    public static extern unsafe bool SteamAPI_ISteamFriends_GetFriendGamePlayed(IntPtr self, ulong id, void* pFriendGameInfo);

    // ---- matchmaking ----
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern ulong SteamAPI_ISteamMatchmaking_CreateLobby(IntPtr self, int lobbyType, int maxMembers);
    /// <summary>
    /// The returned value is a Steam API call handle, not a lobby id; the outcome is collected
    /// through IsAPICallCompleted and GetAPICallResult.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern ulong SteamAPI_ISteamMatchmaking_JoinLobby(IntPtr self, ulong lobby);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern void SteamAPI_ISteamMatchmaking_LeaveLobby(IntPtr self, ulong lobby);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern int SteamAPI_ISteamMatchmaking_GetNumLobbyMembers(IntPtr self, ulong lobby);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern ulong SteamAPI_ISteamMatchmaking_GetLobbyMemberByIndex(IntPtr self, ulong lobby, int index);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern ulong SteamAPI_ISteamMatchmaking_GetLobbyOwner(IntPtr self, ulong lobby);
    /// <summary>
    /// LPUTF8Str passes each managed string as a null-terminated UTF-8 copy that lives only for the
    /// duration of the call.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cdecl)] [return: MarshalAs(UnmanagedType.I1)] public static extern bool SteamAPI_ISteamMatchmaking_SetLobbyData(IntPtr self, ulong lobby, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
    // Returns a pointer into Steam-owned storage — read with Str.
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern IntPtr SteamAPI_ISteamMatchmaking_GetLobbyData(IntPtr self, ulong lobby, [MarshalAs(UnmanagedType.LPUTF8Str)] string key);
    [DllImport(Dll, CallingConvention = Cdecl)] [return: MarshalAs(UnmanagedType.I1)] public static extern bool SteamAPI_ISteamMatchmaking_SetLobbyJoinable(IntPtr self, ulong lobby, [MarshalAs(UnmanagedType.I1)] bool joinable);
    [DllImport(Dll, CallingConvention = Cdecl)] [return: MarshalAs(UnmanagedType.I1)] public static extern bool SteamAPI_ISteamMatchmaking_RequestLobbyData(IntPtr self, ulong lobby);

    // ---- networking messages + sockets ----
    [DllImport(Dll, CallingConvention = Cdecl)]
    public static extern unsafe int SteamAPI_ISteamNetworkingMessages_SendMessageToUser(IntPtr self, void* identity, void* data, uint cb, int sendFlags, int remoteChannel);

    // Receive fills Steam-owned message structs into a caller-supplied pointer array;
    // each must be handed back via SteamNetworkingMessage_t_Release (after reading).
    [DllImport(Dll, CallingConvention = Cdecl)]
    public static extern unsafe int SteamAPI_ISteamNetworkingMessages_ReceiveMessagesOnChannel(IntPtr self, int localChannel, IntPtr* outMessages, int maxMessages);

    /// <summary>
    /// identity must point at an IdentitySize buffer filled by MakeIdentity or handed in by Steam.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cdecl)] [return: MarshalAs(UnmanagedType.I1)] public static extern unsafe bool SteamAPI_ISteamNetworkingMessages_AcceptSessionWithUser(IntPtr self, void* identity);
    [DllImport(Dll, CallingConvention = Cdecl)] [return: MarshalAs(UnmanagedType.I1)] public static extern unsafe bool SteamAPI_ISteamNetworkingMessages_CloseSessionWithUser(IntPtr self, void* identity);
    /// <summary>
    /// After Release the message and its data pointer belong to Steam again, so all reading has to
    /// happen first.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern void SteamAPI_SteamNetworkingMessage_t_Release(IntPtr msg);

    /// <summary>
    /// fnCallback is a raw native function pointer; the managed delegate behind it has to stay
    /// referenced for as long as Steam may call it.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern void SteamAPI_ISteamNetworkingUtils_SetGlobalCallback_MessagesSessionRequest(IntPtr self, IntPtr fnCallback);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern void SteamAPI_ISteamNetworkingUtils_InitRelayNetworkAccess(IntPtr self);

    [DllImport(Dll, CallingConvention = Cdecl)] public static extern unsafe void SteamAPI_SteamNetworkingIdentity_Clear(void* identity);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern unsafe void SteamAPI_SteamNetworkingIdentity_SetSteamID64(void* identity, ulong id);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern unsafe ulong SteamAPI_SteamNetworkingIdentity_GetSteamID64(void* identity);

    /// <summary>
    /// Because the constructor is explicit, the runtime runs it before the first access to any
    /// static member, extern methods included, so the resolver is in place before the first Steam
    /// call binds.
    /// </summary>
    static SteamNative()
    {
        // Resolve every binding against the already-mapped DLL; a zero handle lets the
        // runtime fall back to its default loader.
        try
        {
            // SetDllImportResolver throws InvalidOperationException when the assembly already has
            // a resolver; catching it keeps the type initializer from failing and leaves the
            // earlier resolver in effect.
            NativeLibrary.SetDllImportResolver(typeof(SteamNative).Assembly, Resolve);
        }
        catch (InvalidOperationException) { }
    }

    private static IntPtr Resolve(string name, Assembly asm, DllImportSearchPath? path)
    {
        // Other names such as kernel32 get a zero handle and go through the runtime's normal
        // search.
        if (name != Dll) return IntPtr.Zero;
        // GetModuleHandleW only looks up a module that is already mapped and does not load one.
        return GetModuleHandleW("steam_api64.dll");
    }

    // ---- string / identity helpers ----
    public static string Str(IntPtr p)
    {
        // PtrToStringUTF8 copies up to the first null byte, so the returned string stays valid
        // even if Steam later reuses its buffer.
        return p == IntPtr.Zero ? string.Empty : (Marshal.PtrToStringUTF8(p) ?? string.Empty);
    }

    /// <summary>
    /// buf must point at IdentitySize writable bytes. Clear runs first so that no leftover bytes,
    /// for example from stackalloc memory, remain in the type and data fields before the SteamID is
    /// set.
    /// </summary>
    public static unsafe void MakeIdentity(byte* buf, ulong steamId)
    {
        SteamAPI_SteamNetworkingIdentity_Clear(buf);
        SteamAPI_SteamNetworkingIdentity_SetSteamID64(buf, steamId);
    }
}
