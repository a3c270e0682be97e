namespace DRGSMultiplayer.Net;

/// <summary>A connected player as NetManager tracks it.</summary>
public sealed class Peer
{
    public ulong Id;
    public string Name;
    public double LastSeen;   // NetManager.Now of the last packet from it
    public bool Direct;       // false: known only through the host's roster
    public double Age => NetManager.Now - LastSeen;
}

/// <summary>What NetManager drives: Steam P2P or the loopback UDP test path.</summary>
internal interface ITransport
{
    string Name { get; }
    bool Send(ulong id, byte[] data, bool reliable, out string error);
    void Pump(Action<ulong, byte[]> onPacket);
    void ClosePeer(ulong id);
    void Close();
}
