using System.IO;

namespace DRGSMultiplayer.Net;

/// <summary>Wire message bytes: the MsgType as the first byte, then the payload (BinaryWriter, little-endian).</summary>
public static class Packet
{
    public static byte[] Build(MsgType type) => new[] { (byte)type };

    public static byte[] Build(MsgType type, Action<BinaryWriter> write)
    {
        var w = Begin(type);
        write(w);
        return End(w);
    }

    public static BinaryWriter Begin(MsgType type)
    {
        var w = new BinaryWriter(new MemoryStream());
        w.Write((byte)type);
        return w;
    }

    public static byte[] End(BinaryWriter w)
    {
        w.Flush();
        var data = ((MemoryStream)w.BaseStream).ToArray();
        w.Dispose();
        return data;
    }
}
