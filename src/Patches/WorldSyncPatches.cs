/*
 * Harmony patches send zone placement and activation, supply pods, level pickups and egg sacks
 * through WorldObjectSync while EnemySync reports an active host or client session. Outside a
 * session, almost every hook lets the game run unchanged. Prefixes ask WorldObjectSync whether the
 * local original may run, and returning false skips it. Host postfixes report results only when
 * __runOriginal shows the original really ran. Prefix decisions reach postfixes through Harmony's
 * __state. LandingDepth is a counter shared between HandleLanding and Enemy.TakeDamage that marks
 * when a pod landing is in progress. When a prefix throws, it lets the original run.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using DRGSMultiplayer.Game;
using UnityEngine;

namespace DRGSMultiplayer.Patches
{
    // LOCAL ZONE PLACEMENT
    // PlaceActivationZone is where the game picks random zones. When WorldObjectSync
    // does not allow the local placement, it is skipped with a null result.
    [HarmonyPatch(typeof(MapGenerator), nameof(MapGenerator.PlaceActivationZone))]
    internal static class WorldSync_PlaceActivationZone
    {
        /// <summary>
        /// A denied placement skips the game's method and returns null, so the caller sees that no
        /// zone was placed.
        /// </summary>
        private static bool Prefix(ref ActivationZone __result)
        {
            try
            {
                if (WorldObjectSync.AllowPlaceZone()) return true;
                __result = null;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[patch] PlaceActivationZone: " + e.Message);
                // If the permission check throws, the game's own random placement goes ahead.
                return true;
            }
        }

        // HOST POST-ZONE
        private static void Postfix(ActivationZone __result, ActivationZone.ERewardType __3, bool __runOriginal)
        {
            try
            {
                // __3 is the reward-type argument of PlaceActivationZone. The __runOriginal check
                // means a placement skipped by a prefix is never reported to clients.
                if (__runOriginal && EnemySync.HostActive) WorldObjectSync.HostOnZonePlaced(__result, __3);
            }
            catch (Exception e) { Plugin.Log.LogError("[patch] PlaceActivationZone postfix: " + e); }
        }
    }

    // Belt-and-suspenders: if anything still raises the event
    [HarmonyPatch(typeof(CoreGameEvents), nameof(CoreGameEvents.TriggerActivationZoneAdded))]
    internal static class WorldSync_TriggerActivationZoneAdded
    {
        private static bool Prefix()
        {
            try
            {
                // When this returns false, TriggerActivationZoneAdded is skipped and its listeners
                // are not notified. Errors are swallowed without logging.
                return WorldObjectSync.AllowZoneAddedEvent();
            }
            catch
            {
                return true;
            }
        }
    }

    // ZONE ACTIVATION (OnZoneActivated)
    [HarmonyPatch(typeof(ActivationZone), nameof(ActivationZone.OnZoneActivated))]
    internal static class WorldSync_OnZoneActivated
    {
        private static bool Prefix(ActivationZone __instance)
        {
            try
            {
                // Without a session, activation follows the game's own behaviour.
                if (!EnemySync.HostActive && !EnemySync.ClientActive) return true;
                return WorldObjectSync.OnZoneActivatedPrefix(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[patch] ActivationZone.OnZoneActivated: " + e);
                return true;
            }
        }

        private static void Postfix(ActivationZone __instance, bool __runOriginal)
        {
            try
            {
                // Only the host reports an activation, and only when neither this prefix nor
                // another one cancelled it.
                if (__runOriginal && EnemySync.HostActive) WorldObjectSync.HostOnZoneActivated(__instance);
            }
            catch (Exception e) { Plugin.Log.LogError("[patch] ActivationZone.OnZoneActivated postfix: " + e); }
        }
    }

    // SUPPLY PODS
    [HarmonyPatch(typeof(SupplyPod), nameof(SupplyPod.SummonAt))]
    internal static class WorldSync_SupplyPod_SummonAt
    {
        /// <summary>
        /// __0 is passed by ref, so OnSummonAt can move the landing position before the original
        /// uses it.
        /// </summary>
        private static void Prefix(SupplyPod __instance, ref Vector3 __0)
        {
            try
            {
                if (EnemySync.HostActive || EnemySync.ClientActive)
                    WorldObjectSync.OnSummonAt(__instance, ref __0);
            }
            catch (Exception e) { Plugin.Log.LogError("[patch] SupplyPod.SummonAt: " + e); }
        }
    }

    // DETECT LOCAL POD ACCESS
    // Captures pods that change from Landing to Idle during this Update:
    [HarmonyPatch(typeof(SupplyPod), nameof(SupplyPod.Update))]
    internal static class WorldSync_SupplyPod_Update
    {
        /// <summary>
        /// __state starts false, so if reading the state throws, the postfix does nothing.
        /// </summary>
        private static void Prefix(SupplyPod __instance, out bool __state)
        {
            __state = false;
            try
            {
                __state = (EnemySync.HostActive || EnemySync.ClientActive)
                          && __instance.state == SupplyPod.EState.Landing;
            }
            catch
            {
            }
        }

        private static void Postfix(SupplyPod __instance, bool __state)
        {
            try
            {
                // OnLocalPodAccess fires only when one Update call moves the pod from Landing to
                // Idle, so it is reported once per landing and not on later frames.
                if (__state && __instance.state == SupplyPod.EState.Idle)
                    WorldObjectSync.OnLocalPodAccess(__instance);
            }
            catch (Exception e) { Plugin.Log.LogError("[patch] SupplyPod.Update postfix: " + e); }
        }
    }

    // POD EXIT
    [HarmonyPatch(typeof(SupplyPod), nameof(SupplyPod.OnSupplyPodExit))]
    internal static class WorldSync_SupplyPod_OnSupplyPodExit
    {
        private static bool Prefix(SupplyPod __instance)
        {
            try
            {
                if (!EnemySync.HostActive && !EnemySync.ClientActive) return true;
                // A false result leaves the player inside the pod because OnSupplyPodExit is
                // skipped.
                return WorldObjectSync.AllowPodExit(__instance);
            }
            catch
            {
                return true;
            }
        }
    }

    // BLOCK LANDING DAMAGE
    [HarmonyPatch(typeof(SupplyPod), nameof(SupplyPod.HandleLanding))]
    internal static class WorldSync_SupplyPod_HandleLanding
    {
        /// <summary>
        /// LandingDepth is raised only on a client. __state remembers whether this call raised it,
        /// so only a call that raised it lowers it again, and nested landings keep it above zero.
        /// </summary>
        private static void Prefix(out bool __state)
        {
            __state = EnemySync.ClientActive;
            if (__state) WorldObjectSync.LandingDepth++;
        }

        private static void Postfix(bool __state)
        {
            // The > 0 check keeps the counter from going below zero.
            if (__state && WorldObjectSync.LandingDepth > 0) WorldObjectSync.LandingDepth--;
        }
    }

    [HarmonyPatch(typeof(Enemy), nameof(Enemy.TakeDamage))]
    internal static class WorldSync_Enemy_TakeDamage_Landing
    {
        /// <summary>
        /// Priority.First makes this prefix run before other TakeDamage prefixes, so blocked
        /// landing damage never reaches them.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Enemy __instance, ref bool __result)
        {
            try
            {
                // Outside a client landing, damage works as usual.
                if (WorldObjectSync.LandingDepth <= 0) return true;
                if (!EnemySync.ClientActive || !EnemySync.IsPuppet(__instance)) return true;
                // Damage to a puppet enemy during a landing is refused: the original is skipped
                // and TakeDamage reports false.
                __result = false;
                return false;
            }
            catch
            {
                return true;
            }
        }
    }

    // PICKUPS
    [HarmonyPatch(typeof(LevelPickup), nameof(LevelPickup.OnTriggerEnter))]
    internal static class WorldSync_LevelPickup_OnTriggerEnter
    {
        private static bool Prefix(LevelPickup __instance, Collider __0, out bool __state)
        {
            __state = false;
            try
            {
                if (!EnemySync.HostActive && !EnemySync.ClientActive) return true;
                // fromTrigger tells PickupPrefix which path was used. The __state it sets is
                // passed unchanged to the host postfix.
                return WorldObjectSync.PickupPrefix(__instance, __0, fromTrigger: true, out __state);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[patch] LevelPickup.OnTriggerEnter: " + e);
                return true;
            }
        }

        // HOST POST-PICKUP
        private static void Postfix(LevelPickup __instance, bool __state, bool __runOriginal)
        {
            try
            {
                if (__runOriginal && EnemySync.HostActive) WorldObjectSync.HostPickupPostfix(__instance, __state);
            }
            catch (Exception e) { Plugin.Log.LogError("[patch] LevelPickup.OnTriggerEnter postfix: " + e); }
        }
    }

    // Pickups collected through DoPickup
    [HarmonyPatch(typeof(LevelPickup), nameof(LevelPickup.DoPickup))]
    internal static class WorldSync_LevelPickup_DoPickup
    {
        private static bool Prefix(LevelPickup __instance, out bool __state)
        {
            __state = false;
            try
            {
                if (!EnemySync.HostActive && !EnemySync.ClientActive) return true;
                // DoPickup has no entering collider, so null is passed in its place.
                return WorldObjectSync.PickupPrefix(__instance, null, fromTrigger: false, out __state);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[patch] LevelPickup.DoPickup: " + e);
                return true;
            }
        }

        private static void Postfix(LevelPickup __instance, bool __state, bool __runOriginal)
        {
            try
            {
                // Both pickup paths share HostPickupPostfix, so the host handles trigger and
                // direct pickups in the same way.
                if (__runOriginal && EnemySync.HostActive) WorldObjectSync.HostPickupPostfix(__instance, __state);
            }
            catch (Exception e) { Plugin.Log.LogError("[patch] LevelPickup.DoPickup postfix: " + e); }
        }
    }

    // EGG SACKS
    [HarmonyPatch(typeof(MapEggSack), nameof(MapEggSack.OnTriggerEnter))]
    internal static class WorldSync_MapEggSack_OnTriggerEnter
    {
        private static bool Prefix(MapEggSack __instance, out bool __state)
        {
            // Unlike the pickup hooks, __state defaults to true here. If the prefix throws, the
            // host postfix receives true.
            __state = true;
            try
            {
                if (!EnemySync.HostActive && !EnemySync.ClientActive) return true;
                return WorldObjectSync.SackTriggerPrefix(__instance, out __state);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[patch] MapEggSack.OnTriggerEnter: " + e);
                return true;
            }
        }

        private static void Postfix(MapEggSack __instance, bool __state, bool __runOriginal)
        {
            try
            {
                if (__runOriginal && EnemySync.HostActive) WorldObjectSync.HostSackTriggered(__instance, __state);
            }
            catch (Exception e) { Plugin.Log.LogError("[patch] MapEggSack.OnTriggerEnter postfix: " + e); }
        }
    }

    // Sack pop
    [HarmonyPatch(typeof(MapEggSack), nameof(MapEggSack.DoPop))]
    internal static class WorldSync_MapEggSack_DoPop
    {
        private static bool Prefix(MapEggSack __instance)
        {
            try
            {
                if (!EnemySync.HostActive && !EnemySync.ClientActive) return true;
                // A false result stops the pop locally and leaves the sack in place.
                return WorldObjectSync.SackPopPrefix(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[patch] MapEggSack.DoPop: " + e);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(MapEggSack), nameof(MapEggSack.OnDespawn))]
    internal static class WorldSync_MapEggSack_OnDespawn
    {
        private static void Postfix(MapEggSack __instance)
        {
            try
            {
                // Despawn cleanup runs whenever a session is active. Any exception is swallowed
                // without logging.
                if (EnemySync.HostActive || EnemySync.ClientActive)
                    WorldObjectSync.OnSackDespawn(__instance);
            }
            catch
            {
            }
        }
    }
}
