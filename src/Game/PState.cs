/*
 * Serializes one player's motion and animation snapshot into a fixed-order binary record that
 * starts with the owner's id. Read parses the fields back in the same order and returns the owner
 * through an out parameter.
 */
using System;
using System.IO;
using UnityEngine;

namespace DRGSMultiplayer.Game
{
    // Wire snapshot of one player's visible motion/animation.
    // Flags bits: 0=InStage, 1=Alive, 2=Idle, 3=Parked.
    internal struct PState
    {
        public float T;
        public int Stage;
        public byte GameState;
        public byte Flags;
        public Vector3 Pos;
        public Vector3 Vel;
        public float Yaw;
        public float MoveSpeed;
        public float Hp;

        /// <summary>
        /// Each property tests one bit of Flags; for example, Flags = 5 (0b0101) makes InStage and
        /// Idle true and Alive and Parked false.
        /// </summary>
        public bool InStage => (Flags & 1) != 0;
        public bool Alive => (Flags & 2) != 0;
        public bool Idle => (Flags & 4) != 0;
        public bool Parked => (Flags & 8) != 0;

        /// <summary>
        /// Read must consume the fields in exactly this order. BinaryWriter writes little-endian,
        /// so each record is 52 bytes: 8+4+2+1+1+12+12+4+4+4.
        /// </summary>
        public void Write(BinaryWriter w, ulong owner)
        {
            w.Write(owner);
            w.Write(T);
            // Stage is narrowed to 16 bits, so 70000 would read back as 4464.
            w.Write((short)Stage);
            w.Write(GameState);
            w.Write(Flags);
            w.Write(Pos.x); w.Write(Pos.y); w.Write(Pos.z);
            w.Write(Vel.x); w.Write(Vel.y); w.Write(Vel.z);
            w.Write(Yaw);
            w.Write(MoveSpeed);
            w.Write(Hp);
        }

        /// <summary>
        /// The owner is returned separately and is not stored in the struct.
        /// </summary>
        public static PState Read(BinaryReader r, out ulong owner)
        {
            owner = r.ReadUInt64();
            var s = new PState();
            s.T = r.ReadSingle();
            s.Stage = r.ReadInt16();
            s.GameState = r.ReadByte();
            s.Flags = r.ReadByte();
            s.Pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            s.Vel = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            s.Yaw = r.ReadSingle();
            s.MoveSpeed = r.ReadSingle();
            s.Hp = r.ReadSingle();
            return s;
        }
    }
}
