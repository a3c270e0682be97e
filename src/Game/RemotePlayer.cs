/*
 * Holds one remote peer's received states, scene objects, display position and visibility, and
 * retry timers for clone and look setup.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DRGSMultiplayer.Game;

internal sealed class RemotePlayer
{
    public ulong Id;
    public double LastRecv;
    public PState Latest;
    public GameObject Root;
    public Transform Gfx;
    public Animator Anim;
    public bool IsClone;
    public double NextCloneTry;
    public bool CloneWarned;
    public string LookShown;
    public double NextLookTry;
    public Vector3 ShownPos;
    public bool Visible;
    public readonly List<PState> Buffer = new List<PState>();
    /// <summary>
    /// NaN until an offset is set.
    /// </summary>
    public double ClockOffset = double.NaN;
}
