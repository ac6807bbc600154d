using GameNetcodeStuff;
using HarmonyLib;
using ShotGunDoom.Core;
using UnityEngine;

namespace ShotGunDoom.Patches
{
    [HarmonyPatch]
    internal static class EnemyPatches
    {
        /// <summary>
        /// A field reference to the private inKillAnimation flag, built once and reused on every
        /// collision.
        /// </summary>
        private static readonly AccessTools.FieldRef<MouthDogAI, bool> MouthDogInKillAnimRef =
            AccessTools.FieldRefAccess<MouthDogAI, bool>("inKillAnimation");

        /// <summary>
        /// Returning false skips the original method, and the caller gets the default velocity.
        /// </summary>
        [HarmonyPatch(typeof(ForestGiantAI), "IVisibleThreat.GetThreatVelocity")]
        [HarmonyPrefix]
        static bool ForestGiantGetThreatVelocityPrefix(ForestGiantAI __instance)
        {
            // Skip if the agent is missing (e.g. already despawned or dead)
            return __instance.agent != null;
        }

        [HarmonyPatch(typeof(MouthDogAI), "IVisibleThreat.GetThreatVelocity")]
        [HarmonyPrefix]
        static bool MouthDogGetThreatVelocityPrefix(MouthDogAI __instance)
        {
            // Skip if the agent is missing (e.g. already despawned or dead)
            return __instance.agent != null;
        }

        /// <summary>
        /// Runs on every peer that invokes the RPC. It only acts when the target is this peer's
        /// local player.
        /// </summary>
        [HarmonyPatch(typeof(ForestGiantAI), "GrabPlayerServerRpc")]
        [HarmonyPrefix]
        static bool ForestGiantGrabPlayerPrefix(int playerId)
        {
            // Blocks the Forest Giant from grabbing a player who is holding DOOM.
            if (StartOfRound.Instance == null || StartOfRound.Instance.localPlayerController == null)
                return true;

            PlayerControllerB localPlayer = StartOfRound.Instance.localPlayerController;

            // ClientId mapping
            if ((int)localPlayer.playerClientId == playerId)
            {
                // The curse counts only while the cursed shotgun is the held item.
                var state = Core.DoomShotgunState.TryGet(localPlayer.currentlyHeldObjectServer);
                if (state != null && state.IsCurseActive)
                {
                    // Player survives the giant's attack at the cost of curse percentage
                    state.Damage(15);
                    // Each blocked grab costs 15 curse health. The hit that drains it stops the
                    // curse and lets the grab go through.
                    if (state.Health <= 0)
                    {
                        Core.DoomController.StopDoom(state);
                        return true; // Let the kill happen normally if health reached 0
                    }
                    return false; // Block the grab
                }
            }

            return true;
        }

        [HarmonyPatch(typeof(MouthDogAI), "OnCollideWithPlayer")]
        [HarmonyPrefix]
        static bool MouthDogOnCollideWithPlayerPrefix(MouthDogAI __instance, Collider other)
        {
            // The dog's own collision check is used with its current kill-animation flag, so only
            // contacts the original would accept are treated as hits.
            var playerController = __instance.MeetsStandardPlayerCollisionConditions(other,
                MouthDogInKillAnimRef(__instance), false);

            // State 3 is the leaping attack
            if (playerController != null && __instance.currentBehaviourStateIndex == 3)
            {
                var state = Core.DoomShotgunState.TryGet(playerController.currentlyHeldObjectServer);
                if (state != null && state.IsCurseActive)
                {
                    // Only the bitten player's own client charges the curse damage. Other clients
                    // just block the bite.
                    if (StartOfRound.Instance != null && playerController == StartOfRound.Instance.localPlayerController)
                    {
                        // Player survives the mouth dog's bite at the cost of curse percentage
                        state.Damage(15);
                        // As with the giant, the bite that drains curse health ends the curse and
                        // still kills.
                        if (state.Health <= 0)
                        {
                            Core.DoomController.StopDoom(state);
                            return true; // Let the kill animation run if health reaches 0
                        }
                    }
                    // The bite is blocked on every client for any player holding an active curse.
                    return false; // Block the MouthDog kill animation
                }
            }

            return true;
        }
    }
}
