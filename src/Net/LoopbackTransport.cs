using System.Net;
using System.Net.Sockets;

namespace DRGSMultiplayer.Net;

/// <summary>
/// The same-PC test transport: UDP datagrams on 127.0.0.1. The host binds the configured port and is id 1;
/// a client binds a free port, which is its id, so the host sees each client's port as its sender id.
/// </summary>
public sealed class LoopbackTransport : ITransport
{
    public static int DefaultPort = 27777;
    public const ulong HostLocalId = 1;

    readonly Socket _sock;
    /// <summary>
    /// 64 KiB holds any UDP datagram.
    /// </summary>
    readonly byte[] _buf = new byte[65536];
    EndPoint _from = new IPEndPoint(IPAddress.Loopback, 0);
    bool _closed;

    public bool IsHost { get; }
    public int Port { get; }
    public int HostPort { get; }
    public ulong LocalId => IsHost ? HostLocalId : (ulong)Port;
    public string LocalName => IsHost ? "Local-Host" : "Local-" + Port;
    public string Name => "Loopback";

    LoopbackTransport(Socket sock, bool host, int hostPort)
    {
        _sock = sock; IsHost = host; HostPort = hostPort;
        Port = ((IPEndPoint)sock.LocalEndPoint).Port;
    }

    public static LoopbackTransport Create(bool host, int hostPort)
    {
        var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Port 0 lets the OS choose a free port, which becomes the client id.
        int port = host ? hostPort : 0;
        try { s.Bind(new IPEndPoint(IPAddress.Loopback, port)); }
        catch (SocketException e)
        {
            s.Dispose();
            throw new InvalidOperationException($"cannot bind UDP 127.0.0.1:{port}: {e.Message}");
        }
        // Non-blocking so Pump returns as soon as the queue is empty. The 1 MiB buffer absorbs
        // bursts between pumps.
        s.Blocking = false;
        s.ReceiveBufferSize = 1 << 20;
        Plugin.Log.LogInfo($"[loop] {(host ? "host" : "client")} bound 127.0.0.1:{((IPEndPoint)s.LocalEndPoint).Port}");
        return new LoopbackTransport(s, host, hostPort);
    }

    // Loopback datagrams are not lost short of a full buffer, so both kinds go the same way.
    public bool Send(ulong id, byte[] data, bool reliable, out string error)
    {
        error = null;
        int to = id == HostLocalId ? HostPort : (int)id;
        // A host may address only client ids and a client only the host. Ids outside 1..65535 are
        // rejected.
        if (IsHost == (id == HostLocalId) || to <= 0 || to > 65535) { error = "loopback: no peer " + id; return false; }
        try { _sock.SendTo(data, new IPEndPoint(IPAddress.Loopback, to)); return true; }
        catch (SocketException e) { error = $"loopback send to {id} failed: {e.Message}"; return false; }
    }

    public void Pump(Action<ulong, byte[]> onPacket)
    {
        while (!_closed) // a packet handler may close us (disconnect)
        {
            int n;
            try
            {
                if (_sock.Available <= 0) return;
                n = _sock.ReceiveFrom(_buf, ref _from);
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset) { continue; } // Windows: ICMP of an earlier send
            catch (SocketException e) when (e.SocketErrorCode == SocketError.WouldBlock) { return; }
            int port = ((IPEndPoint)_from).Port;
            if (!IsHost && port != HostPort) continue; // a client hears only its host
            // Copied because the next receive overwrites _buf.
            onPacket(IsHost ? (ulong)port : HostLocalId, _buf.AsSpan(0, n).ToArray());
        }
    }

    // UDP keeps no per-peer session.
    public void ClosePeer(ulong id) { }

    /// <summary>
    /// _closed is set before disposing so a Pump loop in progress exits.
    /// </summary>
    public void Close() { _closed = true; _sock.Dispose(); }
}
