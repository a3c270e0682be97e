namespace DRGSMultiplayer.Game;

/// <summary>Runs a game method under the shared seed (MissionSeed_* patches): Enter saves the generator and
/// reseeds through Session.Reseed while a shared seed is active; Exit puts the saved state back.</summary>
internal static class MissionSeed
{
    public static int StageSalt(int k) => 1000 * k + GameRefs.StageIndex;

    public static void Enter(int salt, string where, out UnityEngine.Random.State? state)
    {
        state = null;
        if (!Session.SeedActive) return;
        state = UnityEngine.Random.state;
        Session.Reseed(salt, where);
    }

    public static Exception Exit(Exception exception, UnityEngine.Random.State? state, string where)
    {
        try { if (state.HasValue) UnityEngine.Random.state = state.Value; }
        catch (Exception e) { Plugin.Log.LogError($"[patch] {where} seed restore: " + e.Message); }
        return exception;
    }
}
