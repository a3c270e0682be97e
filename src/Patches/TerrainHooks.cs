/*
 * While connected, tracks rock and material blocks and queues what happens to them for
 * TerrainSync. Blocks register at Setup, and tracking is reset before a new map is created.
 * Destroys, damage and regen-layer deaths of tracked blocks are queued by id. The dig, damage and
 * regen hooks ignore events while TerrainSync.Applying is set, so changes made by applying remote
 * state are not queued again, and no material is spawned during that time. RegenDepth marks time
 * spent inside RegenLayerDie, so a block destroyed as part of a regen layer is not sent as a dig.
 */
using Il2CppInterop.Runtime;
using Assets.Scripts.LevelGeneration;
using DRGSMultiplayer.Game;
using DRGSMultiplayer.Net;
using HarmonyLib;
using System;

namespace DRGSMultiplayer.Patches
{
    // Terrain convergence: replicate the destructible blocks' state
    // (host → clients) and keep applied terrain from spawning pickups.

    internal static class TerrainHooks
    {
        internal static bool IsSynced(MineableBlock b)
        {
            // TryCast returns null when the object is not of that type, so only blocks that cast
            // to RockBlock or MaterialBlock are tracked and the hooks below ignore every other
            // MineableBlock.
            return b.TryCast<RockBlock>() != null || b.TryCast<MaterialBlock>() != null;
        }
    }

    // --- Registration at block setup -------------------------------------

    [HarmonyPatch(typeof(MineableBlock), nameof(MineableBlock.Setup))]
    internal static class TerrainSync_BlockSetup
    {
        /// <summary>
        /// __2 and __3 are Setup's third and fourth arguments and are passed to Register unchanged;
        /// blocks set up while not connected are never registered.
        /// </summary>
        static void Postfix(MineableBlock __instance, int __2, int __3)
        {
            try
            {
                if (!NetManager.Instance.IsConnected) return;
                if (TerrainHooks.IsSynced(__instance))
                    TerrainSync.Register(__instance, __2, __3);
            }
            catch (Exception e) { Plugin.Log.LogError("[patch] TerrainSync Setup: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(MapGenerator), nameof(MapGenerator.CreateMap))]
    internal static class TerrainSync_CreateMap
    {
        static void Prefix()
        {
            // As a prefix, this clears tracking before the original builds the new map.
            try { if (NetManager.Instance.IsConnected) TerrainSync.ResetForNewMap(); }
            catch (Exception e) { Plugin.Log.LogError("[patch] TerrainSync CreateMap: " + e.Message); }
        }
    }

    // --- Dig events -------------------------------------------------------

    [HarmonyPatch(typeof(MapGenerator), nameof(MapGenerator.BlockDestroyed))]
    internal static class TerrainSync_BlockDestroyed
    {
        static void Postfix(MineableBlock __0)
        {
            try
            {
                if (!NetManager.Instance.IsConnected) return;
                // Destroys caused by applying remote state are not queued back.
                if (TerrainSync.Applying) return;
                if (__0 == null) return;
                int id;
                MineableBlock tracked;
                if (!TerrainSync.TryGetTracked(__0, out id, out tracked)) return;
                // RegenDepth is checked after the lookup, so a tracked block destroyed inside
                // RegenLayerDie is dropped here and reported by that patch as a regen layer
                // instead.
                if (TerrainSync.RegenDepth > 0) return;   // a regen layer, not a dig
                TerrainSync.QueueDestroy(id);
            }
            catch (Exception e) { Plugin.Log.LogError("[patch] TerrainSync BlockDestroyed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(RegeneratingRockBlock), nameof(RegeneratingRockBlock.RegenLayerDie))]
    internal static class TerrainSync_RegenLayerDie
    {
        static void Prefix()
        {
            // Raised only under the conditions the Postfix checks before lowering it, so the pair
            // stays matched; failures here are ignored silently.
            try { if (NetManager.Instance.IsConnected && !TerrainSync.Applying) TerrainSync.RegenDepth++; }
            catch { }
        }
        static void Postfix(RegeneratingRockBlock __instance)
        {
            try
            {
                if (!NetManager.Instance.IsConnected) return;
                if (TerrainSync.Applying) return;
                // Lowered before queuing; the > 0 guard keeps it from going below zero.
                if (TerrainSync.RegenDepth > 0) TerrainSync.RegenDepth--;
                int id;
                MineableBlock tracked;
                if (TerrainSync.TryGetTracked(__instance, out id, out tracked))
                    TerrainSync.QueueRegenLayer(id);
            }
            catch (Exception e) { Plugin.Log.LogError("[patch] TerrainSync RegenLayerDie: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(MineableBlock), nameof(MineableBlock.TakeDamage))]
    internal static class TerrainSync_TakeDamage
    {
        static void Postfix(MineableBlock __instance)
        {
            try
            {
                if (!NetManager.Instance.IsConnected) return;
                if (TerrainSync.Applying) return;
                int id;
                MineableBlock tracked;
                if (TerrainSync.TryGetTracked(__instance, out id, out tracked))
                    TerrainSync.QueueDamage(id, tracked);
            }
            catch (Exception e) { Plugin.Log.LogError("[patch] TerrainSync TakeDamage: " + e.Message); }
        }
    }

    // --- Pickup spawns ----------------------------------------------------

    [HarmonyPatch(typeof(PickupSpawner), nameof(PickupSpawner.SpawnMaterial))]
    internal static class TerrainSync_NoMaterial
    {
        // Blocks broken while remote terrain state is being applied spawn no
        // material of their own.
        static bool Prefix()
        {
            // This holds for every SpawnMaterial call made while Applying is set, not only the
            // ones that come from terrain blocks.
            return !TerrainSync.Applying;
        }
    }
}
