using HarmonyLib;

namespace DRGSMultiplayer.Patches
{
    // While a terrain chunk received from the host is being applied, the game's own
    // pickup spawning for that chunk is skipped.
    [HarmonyPatch(typeof(PickupSpawner), nameof(PickupSpawner.SpawnXP))]
    internal static class TerrainSync_NoXP
    {
        private static bool Prefix() => !Game.TerrainSync.Applying;
    }

    // Same idea for alien eggs: skipped for a received chunk.
    [HarmonyPatch(typeof(PickupSpawner), nameof(PickupSpawner.SpawnAlienEgg))]
    internal static class TerrainSync_NoEgg
    {
        private static bool Prefix() => !Game.TerrainSync.Applying;
    }
}
