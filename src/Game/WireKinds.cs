namespace DRGSMultiplayer.Game;

// Kind bytes of wire messages (written as (byte)kind, read back with a cast).
public enum GateKind : byte { StageEnd, ShopExit }
public enum StageEventKind : byte { StageBegin, RunEnd }
public enum TerrainKind : byte { Damage = 0, Destroy, RegenLayer }
public enum FxKind : byte { Projectile, Explosion, Shrapnel, Beam, BeamOff }
