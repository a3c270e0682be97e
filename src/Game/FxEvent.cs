/*
 * Turns one cosmetic effect into a compact binary record and back. Write emits a kind byte and
 * then a layout that depends on the kind, packing direction, speed, lifetime and radius into small
 * integers. Read consumes the same fields in the same order, so the two switches must change
 * together. WireSize gives the byte count of Write's layout for each kind.
 */
using System;
using System.IO;
using UnityEngine;

namespace DRGSMultiplayer.Game;

/// <summary>
/// One cosmetic-FX wire event: a projectile, explosion, shrapnel burst,
/// beam or beam-off.  Clients only draw it; it carries no authority, so
/// losing one just means one less visual.
/// </summary>
internal sealed class FxEvent
{
    public FxKind Kind;
    public uint Key;       // projectile: name hash of its prefab; explosion: of its override VFX (0 = none)
    public byte Dmg;
    public Vector3 Pos;    // projectile: emit; explosion/shrapnel: impact; beam: unused
    public Vector3 Dir;    // projectile direction (unit)
    public float Speed;
    public float Life;
    public float Radius;
    public ushort BeamId;
    public Vector3[] Seg;  // beam segment tips (count = Seg.Length / 2)

    /// <summary>
    /// Counts must track Write: a projectile is 27 bytes (kind, key, damage, three floats, three
    /// int16 direction parts, speed, life), while BeamOff and any other kind fall to 3.
    /// </summary>
    public int WireSize() => Kind switch
    {
        FxKind.Projectile => 1 + 4 + 1 + 12 + 6 + 2 + 1,
        FxKind.Explosion => 1 + 1 + 4 + 12 + 2,
        FxKind.Shrapnel => 1 + 12 + 2,
        FxKind.Beam => 1 + 2 + 1 + 1 + (Seg != null ? Seg.Length : 0) * 12,
        _ => 1 + 2,
    };

    public void Write(BinaryWriter w)
    {
        w.Write((byte)Kind);
        switch (Kind)
        {
            case FxKind.Projectile:
                w.Write(Key);
                w.Write(Dmg);
                w.Write(Pos.x); w.Write(Pos.y); w.Write(Pos.z);
                w.Write(Pack(Dir.x)); w.Write(Pack(Dir.y)); w.Write(Pack(Dir.z));
                // Speed travels in 1/32 steps, so 10.5 becomes 336 and decodes exactly; values
                // clamp to 0..65535, which caps speed just under 2048.
                w.Write((ushort)Mathf.Clamp(Mathf.RoundToInt(Speed * 32f), 0, 65535));
                // Life travels in 1/20 steps, so 1.5 becomes 30; the lower clamp of 1 keeps it
                // from decoding as 0, giving a floor of 0.05 and a ceiling of 12.75.
                w.Write((byte)Mathf.Clamp(Mathf.RoundToInt(Life * 20f), 1, 255));
                break;
            // Explosion writes Dmg before Key, the reverse of the projectile order, and Read
            // follows the same order.
            case FxKind.Explosion:
                w.Write(Dmg);
                w.Write(Key);
                w.Write(Pos.x); w.Write(Pos.y); w.Write(Pos.z);
                // Radius travels in hundredths, so 2.5 becomes 250; it clamps to 0..655.35.
                w.Write((ushort)Mathf.Clamp(Mathf.RoundToInt(Radius * 100f), 0, 65535));
                break;
            case FxKind.Shrapnel:
                w.Write(Pos.x); w.Write(Pos.y); w.Write(Pos.z);
                w.Write((ushort)Mathf.Clamp(Mathf.RoundToInt(Radius * 100f), 0, 65535));
                break;
            case FxKind.Beam:
                w.Write(BeamId);
                w.Write(Dmg);
                // The count byte holds segments, and each segment is a pair of tips, so n segments
                // write 2n vectors.
                int n = Seg == null ? 0 : Seg.Length / 2;
                w.Write((byte)n);
                for (int i = 0; i < n * 2; i++) { w.Write(Seg[i].x); w.Write(Seg[i].y); w.Write(Seg[i].z); }
                break;
            case FxKind.BeamOff:
                w.Write(BeamId);
                break;
        }
    }

    public static FxEvent Read(BinaryReader r)
    {
        var e = new FxEvent { Kind = (FxKind)r.ReadByte() };
        switch (e.Kind)
        {
            case FxKind.Projectile:
                e.Key = r.ReadUInt32();
                e.Dmg = r.ReadByte();
                e.Pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                e.Dir = new Vector3(Unpack(r.ReadInt16()), Unpack(r.ReadInt16()), Unpack(r.ReadInt16()));
                e.Speed = r.ReadUInt16() / 32f;
                e.Life = r.ReadByte() / 20f;
                break;
            case FxKind.Explosion:
                e.Dmg = r.ReadByte();
                e.Key = r.ReadUInt32();
                e.Pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                e.Radius = r.ReadUInt16() / 100f;
                break;
            case FxKind.Shrapnel:
                e.Pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                e.Radius = r.ReadUInt16() / 100f;
                break;
            case FxKind.Beam:
                e.BeamId = r.ReadUInt16();
                e.Dmg = r.ReadByte();
                // The reader accepts at most 8 segments, which allocates at most 16 vectors.
                int n = Math.Min((int)r.ReadByte(), 8);
                e.Seg = new Vector3[n * 2];
                for (int i = 0; i < n * 2; i++) e.Seg[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                break;
            case FxKind.BeamOff:
                e.BeamId = r.ReadUInt16();
                break;
            default:
                // An unknown kind stops the read here, with only its kind byte consumed.
                throw new InvalidDataException("bad fx kind " + (byte)e.Kind);
        }
        return e;
    }

    // Direction comps are normalized: int16 holds value/32767 to ~3 decimals,
    // plenty for a visual line.
    private static short Pack(float v) => (short)Mathf.Clamp(Mathf.RoundToInt(v * 32767f), -32767, 32767);
    /// <summary>
    /// Pack clamps to ±32767, so -32768 is never sent; 0.5 packs to 16384 and unpacks to about
    /// 0.50002.
    /// </summary>
    private static float Unpack(short s) => s / 32767f;
}
