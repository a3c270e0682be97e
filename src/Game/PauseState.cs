/*
 * Counts active suppressions. The local player counts as invulnerable while the count is above
 * zero, and Reset zeroes it.
 */
namespace DRGSMultiplayer.Game;

internal static class PauseState
{
    public static int Suppressed;

    public static bool LocalInvulnerable => Suppressed > 0;

    public static void Reset()
    {
        if (Suppressed != 0)
            Plugin.Log.LogInfo("[pause] reset suppressed count " + Suppressed.ToString());
        Suppressed = 0;
    }
}
