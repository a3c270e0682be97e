using System;
using System.Runtime.InteropServices;

namespace DRGSMultiplayer.Net;

/// <summary>
/// The cross-PC transport: Steamworks P2P over ISteamNetworkingMessages.
/// Messages are addressed by SteamID with session semantics (relay fallback built in).
/// </summary>
internal sealed class SteamTransport : ITransport
{
    /// <summary>
    /// Send and Pump both use this channel; messages sent on any other channel are never read here.
    /// </summary>
    public const int Channel = 0;

    public string Name { get { return "Steam"; } }

    /// <summary>
    /// Static because the native callback is static and has no instance to reach.
    /// </summary>
    private static System.Func<ulong, bool> _acceptFilter;

    // The single session-request entry point. The delegate is kept in a static field so
    // it stays alive while Steam holds the function pointer; the accept filter decides
    // which peers may open a session.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SessionRequestFn(IntPtr request);
    private static SessionRequestFn _sessionRequestDelegate;
    private bool _initDone;

    public bool InitDone
    {
        get { return _initDone; }
    }

    public void Init(System.Func<ulong, bool> acceptFilter)
    {
        _initDone = true;
        _acceptFilter = acceptFilter;
        // The delegate is stored before its function pointer is taken, so the pointer handed to
        // Steam refers to the delegate held in the static field.
        _sessionRequestDelegate = OnSessionRequest;
        // Relay access is initialised before anyone connects.
        SteamNative.SteamAPI_ISteamNetworkingUtils_InitRelayNetworkAccess(SteamCtx.NetUtils);
        SteamNative.SteamAPI_ISteamNetworkingUtils_SetGlobalCallback_MessagesSessionRequest(
            SteamCtx.NetUtils, Marshal.GetFunctionPointerForDelegate(_sessionRequestDelegate));
        Plugin.Log.LogInfo("[net] session-request callback registered");
    }

    // Invoked by Steam for each incoming session request; only peers that pass the
    // accept filter are accepted.
    private static void OnSessionRequest(IntPtr request)
    {
        try
        {
            unsafe
            {
                ulong id = SteamNative.SteamAPI_SteamNetworkingIdentity_GetSteamID64((void*)request);
                // A request whose identity is not a SteamID yields 0 and is left unanswered and
                // unlogged.
                if (id == 0) return;
                // With no filter set, every request is rejected.
                bool accept = _acceptFilter != null && _acceptFilter(id);
                if (accept)
                    SteamNative.SteamAPI_ISteamNetworkingMessages_AcceptSessionWithUser(
                        SteamCtx.Messages, (void*)request);
                Plugin.Log.LogInfo($"[net] session request from {id}: {(accept ? "accepted" : "rejected")}");
            }
        }
        catch (Exception ex)
        {
            // An exception must never escape into Steam's native callback.
            try { Plugin.Log.LogError("[net] OnSessionRequest: " + ex); } catch { }
        }
    }

    public unsafe bool Send(ulong steamId, byte[] data, bool reliable, out string error)
    {
        error = null;
        // These early exits leave error null; it is set only when Steam itself refuses the send.
        if (!SteamCtx.Ready || steamId == 0 || data == null || data.Length == 0) return false;
        // Scratch identity filled by MakeIdentity; it lives only for this call.
        byte* ident = stackalloc byte[144];
        SteamNative.MakeIdentity(ident, steamId);
        int flags =
            (reliable ? SteamNative.SendReliable : SteamNative.SendUnreliable) |
            SteamNative.SendNoNagle |
            SteamNative.SendAutoRestartBrokenSession;
        int result;
        // Pinning keeps the array from moving while Steam reads it.
        fixed (byte* p = data)
        {
            result = SteamNative.SteamAPI_ISteamNetworkingMessages_SendMessageToUser(
                SteamCtx.Messages, ident, p, (uint)data.Length, flags, Channel);
        }
        if (result != 1) // k_EResultOK
        {
            error = "send to " + steamId + " failed (EResult " + result + ")";
            return false;
        }
        return true;
    }

    // Offset of the sender identity (m_identityPeer) inside SteamNetworkingMessage_t,
    // found at runtime by probing candidate offsets for a SteamID identity.
    private int _identityOffset = -1;

    /// <summary>
    /// Returns 0 when the sender cannot be read; Pump drops such messages.
    /// </summary>
    private unsafe ulong ReadSender(IntPtr m)
    {
        // While no candidate has matched, the probe repeats on every message.
        if (_identityOffset < 0)
        {
            int[] candidates = { 16, 24 };
            // The first offset whose fields look like a SteamID identity is cached for the rest of
            // the process.
            foreach (int c in candidates)
            {
                int kind = *(int*)((byte*)m + c);
                int size = *(int*)((byte*)m + c + 4); // identity: type, then byte size (8 for a SteamID)
                if (kind == SteamNative.IdentityTypeSteamID && size == 8)
                {
                    _identityOffset = c;
                    break;
                }
            }
            if (_identityOffset < 0) return 0;
            Plugin.Log.LogInfo("[net] message identity offset = " + _identityOffset);
        }
        byte* ident = (byte*)m + _identityOffset;
        // Checked per message because the offset is cached; a sender of another identity type
        // gives 0.
        if (*(int*)ident != SteamNative.IdentityTypeSteamID) return 0;
        return SteamNative.SteamAPI_SteamNetworkingIdentity_GetSteamID64(ident);
    }

    // Receives on Channel until empty: each message's sender and a copy of its data go to onPacket,
    // and every message is released back to Steam.
    public unsafe void Pump(Action<ulong, byte[]> onPacket)
    {
        if (!SteamCtx.Ready) return;
        // Batches of at most 32; the loop repeats until a call returns nothing.
        IntPtr* msgs = stackalloc IntPtr[32];
        int n;
        while ((n = SteamNative.SteamAPI_ISteamNetworkingMessages_ReceiveMessagesOnChannel(SteamCtx.Messages, Channel, msgs, 32)) > 0)
        {
            for (int i = 0; i < n; i++)
            {
                try
                {
                    ulong from = ReadSender(msgs[i]);
                    // The data is copied out here because Release frees the message buffer.
                    var data = new byte[*(int*)((byte*)msgs[i] + 8)]; // m_pData at 0, m_cbSize at 8
                    Marshal.Copy(*(IntPtr*)msgs[i], data, 0, data.Length);
                    // A message with no readable sender is still released but never delivered.
                    if (from != 0) onPacket(from, data);
                }
                catch (Exception e) { Plugin.Log.LogError("[net] steam packet: " + e); } // the rest of the batch still goes on
                finally { SteamNative.SteamAPI_SteamNetworkingMessage_t_Release(msgs[i]); }
            }
        }
    }

    public unsafe void ClosePeer(ulong id)
    {
        if (!SteamCtx.Ready || id == 0) return;
        byte* ident = stackalloc byte[144];
        SteamNative.MakeIdentity(ident, id);
        SteamNative.SteamAPI_ISteamNetworkingMessages_CloseSessionWithUser(SteamCtx.Messages, ident);
    }

    // Nothing to release: the session-request callback stays registered for the
    // process lifetime.
    public void Close() { }
}
