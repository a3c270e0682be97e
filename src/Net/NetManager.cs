/*
 * A singleton session manager runs a host/client game session over either a Steam lobby with the
 * Steam transport or a local loopback transport, keeping a small state machine and a table of
 * peers. Poll drives everything: it readies Steam, runs the AutoLocal bootstrap and lobby polling,
 * then pumps received packets through OnPacket and Dispatch, and finally Tick handles handshake
 * retries, heartbeats, timeouts and delayed connection closes. A client repeats Hello until the
 * host answers with Welcome and the roster, after which the host announces the newcomer to
 * everyone else. Disconnect resets everything to Offline and raises leave events only if a session
 * was up.
 */
using System.Diagnostics;
using System.IO;

namespace DRGSMultiplayer.Net;

/// <summary>
/// Host, Join, HostLocal and JoinLocal proceed only from Offline; IsConnected counts Hosting and
/// Connected.
/// </summary>
public enum NetState { Offline, CreatingLobby, JoiningLobby, Hosting, Handshaking, Connected }

/// <summary>
/// The constructor is private, so Instance is the only object, and it subscribes to lobby events
/// once.
/// </summary>
public sealed class NetManager
{
    public static NetManager Instance { get; } = new NetManager();
    public static float TimeoutSeconds = 5f;       // peer declared dead after this much silence
    /// <summary>
    /// Seconds between unreliable heartbeats, sent by the host to every peer and by a connected
    /// client to the host.
    /// </summary>
    public static float HeartbeatInterval = 1f;
    /// <summary>
    /// Seconds a client may spend in Handshaking before it gives up on the host.
    /// </summary>
    public static float HandshakeTimeoutSeconds = 10f;
    public const int Channel = 0;

    /// <summary>
    /// A monotonic clock; every deadline and Peer.LastSeen in this class is in seconds from it.
    /// </summary>
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    public static double Now => Clock.Elapsed.TotalSeconds;

    public NetState State { get; private set; } = NetState.Offline;
    public ulong HostId { get; private set; }
    public string LastError { get; private set; }
    public bool IsHost => State == NetState.Hosting;
    public bool IsClient => State == NetState.JoiningLobby || State == NetState.Handshaking || State == NetState.Connected;
    public bool IsConnected => State == NetState.Hosting || State == NetState.Connected;
    /// <summary>
    /// While the loopback transport exists its identity wins over Steam's.
    /// </summary>
    public ulong LocalId => _loop != null ? _loop.LocalId : SteamCtx.LocalId;
    public string LocalName => _loop != null ? _loop.LocalName : SteamCtx.LocalName;

    public LobbyManager Lobby { get; } = new LobbyManager();
    public readonly Dictionary<ulong, Peer> Peers = new();

    readonly SteamTransport _steam = new SteamTransport();
    LoopbackTransport _loop;
    private bool _autoSuppressed;
    /// <summary>
    /// Loopback takes precedence whenever _loop is set.
    /// </summary>
    ITransport Transport => _loop ?? (ITransport)_steam;

    /// <summary>
    /// A negative value means the first AutoLocal attempt has not been scheduled yet.
    /// </summary>
    double _autoNext = -1;
    // Auto-instance bootstrap: instance 1 hosts on loopback, every other index joins it.
    // Waits 2s before the first attempt, then retries every 3s while still offline.
    public static bool AutoLocal;
    /// <summary>
    /// Example: first called at now=10, it schedules 12 and returns; at 12 it tries, and if still
    /// Offline it tries again at 15, 18 and so on. Leave sets _autoSuppressed, which stops these
    /// retries.
    /// </summary>
    void AutoLocalTick(double now)
    {
        if (!AutoLocal || _autoSuppressed || State != NetState.Offline) return;
        if (_autoNext < 0) _autoNext = now + 2.0;
        if (now < _autoNext) return;
        _autoNext = now + 3.0;
        Plugin.Log.LogInfo($"[net] AutoLocal: instance {InstanceIndex} -> {(InstanceIndex <= 1 ? "host" : "join")}");
        if (InstanceIndex <= 1) HostLocal(); else JoinLocal();
    }
    public static int InstanceIndex => Plugin.InstanceIndex;
    public static int LocalPort { get => LoopbackTransport.DefaultPort; set => LoopbackTransport.DefaultPort = value; }
    /// <summary>
    /// Peer connections to close at a given time; Tick closes each entry once Due passes.
    /// </summary>
    readonly List<(double Due, ulong Id)> _pendingClose = new();
    /// <summary>
    /// Scratch list, so that Peers is never changed while it is being enumerated.
    /// </summary>
    readonly List<ulong> _dropIds = new();

    /// <summary>
    /// PacketsIn also counts empty packets, whereas BytesIn only counts non-empty ones.
    /// </summary>
    public int PacketsIn, PacketsOut;
    public long BytesIn, BytesOut;

    public bool IsLoopback => _loop != null;
    public string TransportName => _loop != null ? "Loopback" : "Steam";
    public string LoopbackStatus => _loop != null
        ? (_loop.IsHost ? $"Loopback host on 127.0.0.1:{_loop.Port}" : $"Loopback client :{_loop.Port} -> 127.0.0.1:{_loop.HostPort}")
        : null;

    public event Action<ulong, byte, BinaryReader> OnMessage;
    public event Action<ulong> OnPeerJoined;
    public event Action<ulong> OnPeerLeft;
    public event Action OnConnected;
    public event Action<string> OnDisconnected;

    public bool SteamReady => SteamCtx.Ready;
    public string SteamError => SteamCtx.Error;

    NetManager()
    {
        Lobby.Entered += OnLobbyEntered;
        Lobby.Failed += OnLobbyFailed;
        Lobby.MembersRefreshed += OnMembersRefreshed;
    }

    /// <summary>
    /// Creating the lobby is asynchronous: OnLobbyEntered later moves to Hosting, while
    /// OnLobbyFailed returns to Offline.
    /// </summary>
    public void Host()
    {
        if (State != NetState.Offline || !SteamCtx.Ready) return;
        LastError = null;
        HostId = SteamCtx.LocalId;
        SetState(NetState.CreatingLobby);
        Lobby.Host();
    }

    public void Join(ulong lobbyId)
    {
        if (State != NetState.Offline || !SteamCtx.Ready) return;
        LastError = null;
        SetState(NetState.JoiningLobby);
        Lobby.Join(lobbyId);
    }

    // Local test: first instance hosts on localhost, later ones join it.
    public void HostLocal()
    {
        if (State != NetState.Offline) return;
        LastError = null;
        // If creation throws, the state stays Offline with LastError set, so AutoLocal will try
        // again on its next tick.
        try { _loop = LoopbackTransport.Create(host: true, hostPort: LocalPort); }
        catch (Exception e) { LastError = "Loopback host failed: " + e.Message; Plugin.Log.LogWarning("[loop] " + LastError); return; }
        HostId = LoopbackTransport.HostLocalId;
        SetState(NetState.Hosting);
        Plugin.Log.LogInfo($"[net] hosting (loopback) on 127.0.0.1:{_loop.Port} as {LocalId}");
        // With no lobby step, the loopback host goes straight to Hosting.
        OnConnected?.Invoke();
    }

    public void JoinLocal()
    {
        if (State != NetState.Offline) return;
        LastError = null;
        try { _loop = LoopbackTransport.Create(host: false, hostPort: LocalPort); }
        catch (Exception e) { LastError = "Loopback join failed: " + e.Message; Plugin.Log.LogWarning("[loop] " + LastError); return; }
        HostId = LoopbackTransport.HostLocalId;
        // The host entry is added up front, so Dispatch can refresh its LastSeen and the Connected
        // timeout check can find it.
        Peers[HostId] = new Peer { Id = HostId, Name = "Local-Host", LastSeen = Now, Direct = true };
        SetState(NetState.Handshaking);
        _handshakeDeadline = Now + HandshakeTimeoutSeconds;
        // Zero makes the first Tick send Hello at once.
        _nextHello = 0;
        Plugin.Log.LogInfo($"[net] joining loopback host 127.0.0.1:{LocalPort} as {LocalId}");
    }

    public void Leave()
    {
        // Suppressing AutoLocal keeps an instance that deliberately left from rejoining
        // automatically.
        _autoSuppressed = true;
        Disconnect(null, true);
    }

    // ---------------- send ----------------

    public bool Send(ulong id, byte[] data, bool reliable = true)
    {
        if (_loop == null && !SteamCtx.Ready) return false;
        // Id 0 means "no host" (Disconnect resets HostId to 0), and a packet needs at least its
        // type byte.
        if (id == 0 || data == null || data.Length == 0) return false;
        if (!Transport.Send(id, data, reliable, out var err))
        {
            // A failure without an error text keeps the previous LastError.
            if (err != null) LastError = err;
            return false;
        }
        PacketsOut++;
        BytesOut += data.Length;
        return true;
    }

    public void Broadcast(byte[] data, bool reliable = true, ulong except = 0)
    {
        if (!IsHost) return;
        // The default except of 0 excludes nobody, since Send never delivers to id 0.
        foreach (var kv in Peers) if (kv.Key != except) Send(kv.Key, data, reliable);
    }

    public bool SendToHost(byte[] data, bool reliable = true)
    {
        // Handshaking is allowed because Hello has to reach the host before Connected.
        if (State != NetState.Connected && State != NetState.Handshaking) return false;
        return Send(HostId, data, reliable);
    }

    // ---------------- poll ----------------

    public void Poll()
    {
        var now = Now;
        var steamReady = SteamCtx.EnsureReady(now);
        // With AutoLocal on, polling continues without Steam so the loopback bootstrap can start.
        if (_loop == null && !steamReady && !AutoLocal) return;
        // Steam networking is initialised once, on the first poll where Steam is ready.
        if (_loop == null && steamReady && !_steam.InitDone) InitSteamNet();
        try
        {
            AutoLocalTick(now);
            if (_loop == null)
            {
                if (!steamReady) return;
                Lobby.Poll(now);
            }
            // Pump hands each received packet to OnPacket before Tick checks timeouts.
            Transport.Pump(OnPacket);
            Tick(now);
        }
        catch (Exception e) { Plugin.Log.LogError("[net] Poll error: " + e); }
    }

    void InitSteamNet()
    {
        try { _steam.Init(ShouldAcceptSession); }
        catch (Exception e) { LastError = "Failed to register session request callback: " + e.Message; Plugin.Log.LogError("[net] " + e); }
    }

    /// <summary>
    /// Decides whether an incoming Steam session is accepted; a relationship value of 3 is the one
    /// the inline comment marks as friend.
    /// </summary>
    bool ShouldAcceptSession(ulong id)
    {
        // Inside a lobby only accept its members; outside of one only accept friends.
        if (Lobby.InLobby) return Lobby.IsMember(id);
        return SteamNative.SteamAPI_ISteamFriends_GetFriendRelationship(SteamCtx.Friends, id) == 3; // friend
    }

    // ---------------- lobby events ----------------

    void OnLobbyEntered(bool asHost)
    {
        if (asHost)
        {
            HostId = SteamCtx.LocalId;
            SetState(NetState.Hosting);
            Plugin.Log.LogInfo("[net] hosting");
            OnConnected?.Invoke();
        }
        else
        {
            HostId = Lobby.OwnerId;
            // An unknown owner, or ourselves as owner, leaves no host to handshake with.
            if (HostId == 0 || HostId == SteamCtx.LocalId) { Disconnect("Could not determine host", true); return; }
            Peers[HostId] = new Peer { Id = HostId, Name = SteamCtx.NameOf(HostId), LastSeen = Now, Direct = true };
            SetState(NetState.Handshaking);
            _handshakeDeadline = Now + HandshakeTimeoutSeconds;
            _nextHello = 0;
        }
    }

    void OnLobbyFailed(string msg)
    {
        // Failures reported after the lobby step is over are ignored here.
        if (State == NetState.CreatingLobby || State == NetState.JoiningLobby) Disconnect(msg);
    }

    void OnMembersRefreshed()
    {
        // The host drops, and notifies, every peer that is no longer a lobby member.
        if (State == NetState.Hosting)
        {
            _dropIds.Clear();
            foreach (var kv in Peers) if (!Lobby.Members.Contains(kv.Key)) _dropIds.Add(kv.Key);
            foreach (var id in _dropIds) RemovePeer(id, notifyPeer: true);
        }
        else if (State == NetState.Handshaking || State == NetState.Connected)
        {
            // A change of lobby owner means the host this client handshook with is gone.
            if (Lobby.OwnerId != HostId) { Disconnect("Host left the lobby", true); return; }
            if (!Lobby.Members.Contains(SteamCtx.LocalId)) Disconnect("Removed from lobby", true);
        }
    }

    // ---------------- periodic ----------------

    double _nextHeartbeat, _handshakeDeadline, _nextHello;

    void Tick(double now)
    {
        // Iterating backwards keeps RemoveAt from skipping entries.
        for (int i = _pendingClose.Count - 1; i >= 0; i--)
            if (now >= _pendingClose[i].Due) { Transport.ClosePeer(_pendingClose[i].Id); _pendingClose.RemoveAt(i); }

        switch (State)
        {
            case NetState.Handshaking:
                if (now >= _nextHello)
                {
                    // Hello repeats every second until Welcome arrives; with a 10 s deadline that
                    // is about ten attempts.
                    _nextHello = now + 1.0;
                    Send(HostId, Packet.Build(MsgType.Hello, w => { w.Write(Plugin.Version); w.Write(LocalName); }), true);
                }
                if (now > _handshakeDeadline) { Disconnect("Host did not answer (handshake timeout)", true); return; }
                break;
            case NetState.Connected:
                // Example: if the host was last heard at 100 and now is 105.5, 5.5 > 5 and the
                // client disconnects. The host's one-second heartbeats keep LastSeen fresh.
                if (Peers.TryGetValue(HostId, out var h) && now - h.LastSeen > TimeoutSeconds) { Disconnect("Connection to host timed out", true); return; }
                if (now >= _nextHeartbeat) { _nextHeartbeat = now + HeartbeatInterval; Send(HostId, Packet.Build(MsgType.Heartbeat), false); }
                break;
            case NetState.Hosting:
                _dropIds.Clear();
                // Same rule per peer: a client silent longer than TimeoutSeconds is removed and
                // told why.
                foreach (var kv in Peers) if (now - kv.Value.LastSeen > TimeoutSeconds) _dropIds.Add(kv.Key);
                foreach (var id in _dropIds) RemovePeer(id, notifyPeer: true);
                if (now >= _nextHeartbeat)
                {
                    _nextHeartbeat = now + HeartbeatInterval;
                    Broadcast(Packet.Build(MsgType.Heartbeat), false);
                }
                break;
        }
    }

    // ---------------- packets ----------------

    void OnPacket(ulong from, byte[] data)
    {
        PacketsIn++;
        if (data == null || data.Length == 0) return;
        BytesIn += data.Length;
        Dispatch(from, data);
    }

    void Dispatch(ulong from, byte[] data)
    {
        // The first byte is the message type; the reader sees only the bytes after it.
        var type = (MsgType)data[0];
        using var ms = new MemoryStream(data, 1, data.Length - 1, false);
        using var r = new BinaryReader(ms);

        if (State == NetState.Hosting)
        {
            // Hello is accepted from unknown senders, while every other message requires a
            // registered peer.
            if (type == MsgType.Hello) { HandleHello(from, r); return; }
            if (!Peers.TryGetValue(from, out var p)) return;
            p.LastSeen = Now;
            switch (type)
            {
                case MsgType.Heartbeat: break;
                case MsgType.Disconnect: RemovePeer(from, notifyPeer: false); break;
                default:
                    // Only type values of 10 and above reach game code; lower values are reserved
                    // for these control messages.
                    if ((byte)type >= 10) OnMessage?.Invoke(from, (byte)type, r);
                    break;
            }
        }
        else if (State == NetState.Handshaking || State == NetState.Connected)
        {
            // Any packet from the host, even one ignored below, counts as a sign of life.
            if (from != HostId) return; // only the host can speak to us
            if (Peers.TryGetValue(HostId, out var h)) h.LastSeen = Now;
            switch (type)
            {
                // A Welcome that arrives after the client is already Connected is ignored.
                case MsgType.Welcome: if (State == NetState.Handshaking) HandleWelcome(r); break;
                case MsgType.Heartbeat: break;
                // A Disconnect without a readable reason falls back to a fixed text.
                case MsgType.Disconnect: Disconnect(SafeString(r, "Host closed the session"), false); break;
                case MsgType.PeerJoined:
                {
                    var id = r.ReadUInt64(); var name = r.ReadString();
                    // Ourselves and already known peers are skipped, so OnPeerJoined fires once
                    // per id.
                    if (id != LocalId && !Peers.ContainsKey(id))
                    {
                        Peers[id] = new Peer { Id = id, Name = name, LastSeen = Now, Direct = false };
                        OnPeerJoined?.Invoke(id);
                    }
                    break;
                }
                case MsgType.PeerLeft:
                {
                    var id = r.ReadUInt64();
                    if (Peers.Remove(id)) OnPeerLeft?.Invoke(id);
                    break;
                }
                default:
                    // Game messages are dropped during the handshake and only delivered once
                    // Connected.
                    if (State == NetState.Connected && (byte)type >= 10) OnMessage?.Invoke(from, (byte)type, r);
                    break;
            }
        }
    }

    static string SafeString(BinaryReader r, string fallback) { try { return r.ReadString(); } catch { return fallback; } }

    /// <summary>
    /// Version and name are read before any check, so rejected packets are still parsed fully.
    /// </summary>
    void HandleHello(ulong from, BinaryReader r)
    {
        var ver = r.ReadString();
        var name = r.ReadString();
        if (from == LocalId) return;
        // Over Steam, the sender must be a member of our lobby; loopback has no lobby.
        if (_loop == null && !Lobby.IsMember(from)) return; // not in our lobby
        if (ver != Plugin.Version)
        {
            Plugin.Log.LogWarning($"[net] rejecting {name} ({from}): version {ver} != {Plugin.Version}");
            Send(from, Packet.Build(MsgType.Disconnect, w => w.Write($"Version mismatch (host {Plugin.Version}, you {ver})")), true);
            // The close waits one second after the Disconnect is sent, giving the rejection time
            // to go out.
            _pendingClose.Add((Now + 1.0, from));
            return;
        }
        bool isNew = !Peers.TryGetValue(from, out var p);
        if (isNew)
        {
            // The +1 counts the host. Example: with a cap of 4, three peers plus the host already
            // reach it, so a new one is refused.
            if (Peers.Count + 1 >= LobbyManager.MaxMembers) // +1 for us
            {
                Send(from, Packet.Build(MsgType.Disconnect, w => w.Write("Lobby is full")), true);
                _pendingClose.Add((Now + 1.0, from));
                return;
            }
            p = new Peer { Id = from, Name = name, Direct = true };
            Peers[from] = p;
        }
        // A repeated Hello from a known peer only refreshes its name and LastSeen and gets a fresh
        // Welcome, which is what happens when its Hello retries overlap.
        p.Name = name; p.LastSeen = Now;

        // Welcome + full roster (everyone except the new person).
        var welcome = Packet.Build(MsgType.Welcome, w =>
        {
            w.Write(Plugin.Version);
            w.Write(LocalName);
            int count = 0; foreach (var kv in Peers) if (kv.Key != from) count++;
            // The count is a single byte, matching the ReadByte in HandleWelcome.
            w.Write((byte)count);
            foreach (var kv in Peers) if (kv.Key != from) { w.Write(kv.Key); w.Write(kv.Value.Name ?? ""); }
        });
        Send(from, welcome, true);

        // Announce to everyone else.
        if (isNew)
        {
            Plugin.Log.LogInfo($"[net] peer joined: {name} ({from})");
            // The newcomer is left out because the Welcome roster already lists everyone else.
            Broadcast(Packet.Build(MsgType.PeerJoined, w => { w.Write(from); w.Write(name); }), true, except: from);
            OnPeerJoined?.Invoke(from);
        }
    }

    void HandleWelcome(BinaryReader r)
    {
        var ver = r.ReadString();
        var hostName = r.ReadString();
        // The field order here must match the Welcome layout built in HandleHello.
        int count = r.ReadByte();
        if (ver != Plugin.Version) { Disconnect($"Version mismatch (host {ver}, you {Plugin.Version})", true); return; }

        if (Peers.TryGetValue(HostId, out var h)) { h.Name = hostName; h.LastSeen = Now; }

        SetState(NetState.Connected);
        // Zero sends the first heartbeat on the next Tick.
        _nextHeartbeat = 0;
        Plugin.Log.LogInfo($"[net] connected to host {hostName} ({HostId})");
        OnConnected?.Invoke();
        // The host is announced first, then each roster entry not yet known.
        OnPeerJoined?.Invoke(HostId);

        for (int i = 0; i < count; i++)
        {
            var id = r.ReadUInt64();
            var name = r.ReadString();
            if (id == LocalId || Peers.ContainsKey(id)) continue;
            Peers[id] = new Peer { Id = id, Name = name, LastSeen = Now, Direct = false };
            OnPeerJoined?.Invoke(id);
        }
    }

    // ---------------- teardown ----------------

    void RemovePeer(ulong id, bool notifyPeer)
    {
        // Removing an unknown id does nothing, so the events and messages below happen once per
        // peer.
        if (!Peers.Remove(id)) return;
        Plugin.Log.LogInfo($"[net] peer left: {id}");
        if (notifyPeer) Send(id, Packet.Build(MsgType.Disconnect, w => w.Write("Timed out / left lobby")), true);
        _pendingClose.Add((Now + 1.0, id));
        // The removed peer has already left Peers, so only the remaining peers receive PeerLeft.
        if (IsHost) Broadcast(Packet.Build(MsgType.PeerLeft, w => w.Write(id)), true, except: 0);
        OnPeerLeft?.Invoke(id);
    }

    void Disconnect(string reason, bool notifyRemote = false)
    {
        // Captured before the state is reset, so that leave events fire only if a session was up.
        bool wasUp = State != NetState.Offline;
        if (notifyRemote && (_loop != null || SteamCtx.Ready))
        {
            var bye = Packet.Build(MsgType.Disconnect, w => w.Write(reason ?? "Left"));
            if (State == NetState.Hosting) Broadcast(bye, true);
            else if (State == NetState.Handshaking || State == NetState.Connected) Send(HostId, bye, true);
        }
        // Over Steam each peer connection is closed one second later; loopback instead closes its
        // whole transport now and clears any pending closes.
        if (_loop == null)
            foreach (var id in Peers.Keys) _pendingClose.Add((Now + 1.0, id));
        var ids = new List<ulong>(Peers.Keys);
        Peers.Clear();
        if (_loop != null) { _loop.Close(); _loop = null; _pendingClose.Clear(); }
        Lobby.Leave();
        HostId = 0;
        State = NetState.Offline;
        if (reason != null) LastError = reason;
        // Calling this while already Offline only resets state and may set LastError; no events
        // are raised.
        if (!wasUp) return;
        foreach (var id in ids) OnPeerLeft?.Invoke(id);
        Plugin.Log.LogInfo("[net] disconnected: " + (reason ?? "left"));
        OnDisconnected?.Invoke(reason ?? "Left");
    }

    void SetState(NetState s) { State = s; }
}
