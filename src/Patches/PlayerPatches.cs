/*
 * Harmony patches on the player controller that tie gameplay to a held shotgun whose curse is
 * active. GetHeldCursedState is the gate most patches share, and a prefix returning false skips
 * the game's own method. That is how grabbing, dropping, scrolling, slot switching, damage and
 * death are suppressed or rerouted, while the connect and Update postfixes hand control to
 * DoomNetwork and DoomController.
 */
namespace ShotGunDoom.Patches;

using HarmonyLib;
using ShotGunDoom.Core;
using ShotGunDoom.Config;
using ShotGunDoom.Network;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

[HarmonyPatch(typeof(PlayerControllerB))]
internal static class PlayerPatches
{
    /// <summary>
    /// Typed accessor for the controller's private cameraUp field; the ref it returns lets the
    /// pitch clamp write the field in place.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerControllerB, float> CameraUpRef =
        AccessTools.FieldRefAccess<PlayerControllerB, float>("cameraUp");

    /// <summary>
    /// Returns null when there is no player, nothing is held, the held object has no state, or its
    /// curse is not active, so callers need only a null check.
    /// </summary>
    private static DoomShotgunState GetHeldCursedState(PlayerControllerB player)
    {
        if (player == null || player.currentlyHeldObjectServer == null)
        {
            return null;
        }

        var state = DoomShotgunState.TryGet(player.currentlyHeldObjectServer);
        return state != null && state.IsCurseActive ? state : null;
    }

    /// <summary>
    /// Also false while StartOfRound.Instance is null, so the per-frame and input hooks do nothing
    /// before a round object exists.
    /// </summary>
    private static bool IsLocalPlayer(PlayerControllerB player)
    {
        return player != null
            && StartOfRound.Instance != null
            && player == StartOfRound.Instance.localPlayerController;
    }

    [HarmonyPatch("ConnectClientToPlayerObject")]
    [HarmonyPostfix]
    private static void ConnectClientToPlayerObjectPostfix()
    {
        // Runs once this client is bound to its player object; attaching is attempted before the
        // config sync is requested.
        DoomNetwork.TryAttachToNetworkManager();
        DoomNetwork.RequestConfigSync();
    }

    [HarmonyPatch("Update")]
    [HarmonyPostfix]
    private static void UpdatePostfix(PlayerControllerB __instance)
    {
        // Every player's Update passes through here; only the local one drives DoomController.
        if (IsLocalPlayer(__instance)) DoomController.UpdateLocalPlayer(__instance);
    }

    [HarmonyPatch("CalculateNormalLookingInput")]
    [HarmonyPostfix]
    private static void CalculateNormalLookingInputPostfix(PlayerControllerB __instance)
    {
        if (!ModConfig.ActiveClampCameraPitch) return;

        var held = GetHeldCursedState(__instance);
        if (held != null && IsLocalPlayer(__instance))
        {
            ref float cameraUp = ref CameraUpRef(__instance);
            // Pitch is held to ±20 degrees: a look value of 35 becomes 20, and -50 becomes -20.
            cameraUp = Mathf.Clamp(cameraUp, -20f, 20f);
            if (__instance.gameplayCamera != null)
            {
                // The camera's x rotation is rewritten from the clamped value so the view matches
                // the field this frame, keeping yaw and roll.
                var angles = __instance.gameplayCamera.transform.localEulerAngles;
                __instance.gameplayCamera.transform.localEulerAngles =
                    new Vector3(cameraUp, angles.y, angles.z);
            }
        }
    }

    [HarmonyPatch("BeginGrabObject")]
    [HarmonyPrefix]
    private static bool BeginGrabObjectPrefix(PlayerControllerB __instance)
    {
        // Returning false skips the original, so no pickup starts while an active cursed item is
        // held; this applies to every player instance, not only the local one.
        return GetHeldCursedState(__instance) == null;
    }

    [HarmonyPatch("DiscardHeldObject")]
    [HarmonyPrefix]
    private static bool DiscardHeldObjectPrefix(PlayerControllerB __instance)
    {
        return GetHeldCursedState(__instance) == null;
    }

    [HarmonyPatch("ScrollMouse_performed")]
    [HarmonyPrefix]
    private static bool ScrollMousePrefix(PlayerControllerB __instance, InputAction.CallbackContext context)
    {
        // Mouse-wheel slot cycling is blocked for the local player while
        // DoomController.LockInventory is set.
        return !(IsLocalPlayer(__instance) && DoomController.LockInventory);
    }

    [HarmonyPatch("SwitchToItemSlot")]
    [HarmonyPrefix]
    private static bool SwitchToItemSlotPrefix(PlayerControllerB __instance, int slot, GrabbableObject fillSlotWithItem)
    {
        // Blocks only a plain switch to a different slot; calls that fill a slot with an item, or
        // that target the current slot, still run.
        return !(IsLocalPlayer(__instance)
            && DoomController.LockInventory
            && fillSlotWithItem == null
            && slot != __instance.currentItemSlot);
    }

    [HarmonyPatch("DamagePlayer")]
    [HarmonyPrefix]
    private static bool DamagePlayerPrefix(PlayerControllerB __instance, bool fallDamage)
    {
        var held = GetHeldCursedState(__instance);
        if (held == null) return true;

        // For other players the original is still skipped, but nothing is deducted; the state's
        // health changes only on the local client.
        if (IsLocalPlayer(__instance))
        {
            if (fallDamage)
            {
                return false;
            }

            // Each hit costs a flat 5 of the state's Health, whatever the game's damage amount;
            // with Health at 5, one hit reaches 0 and ends the run.
            held.Damage(5);
            if (held.Health <= 0)
            {
                DoomController.StopDoom(held);
                __instance.health = 0;
                // KillPlayer is patched too, so this call passes through KillPlayerPrefix below.
                __instance.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown, 0, default, false);
            }
        }
        return false;
    }

    [HarmonyPatch("KillPlayer")]
    [HarmonyPrefix]
    private static bool KillPlayerPrefix(PlayerControllerB __instance, CauseOfDeath causeOfDeath)
    {
        var held = GetHeldCursedState(__instance);
        if (held != null && IsLocalPlayer(__instance))
        {
            bool shipLeaving = StartOfRound.Instance != null
                && StartOfRound.Instance.shipIsLeaving
                && !__instance.isInHangarShipRoom;
            // These causes and a departing ship with the player outside the ship room are let
            // through, so the curse never absorbs such deaths.
            bool bypass = causeOfDeath == CauseOfDeath.Suffocation
                || causeOfDeath == CauseOfDeath.Gravity
                || causeOfDeath == CauseOfDeath.Drowning
                || causeOfDeath == CauseOfDeath.Abandoned
                || shipLeaving;

            if (bypass)
            {
                DoomController.StopDoom(held);
                return true;
            }

            // Other deaths become 10 points of state damage and are cancelled: Health 25 becomes
            // 15 and the player lives, while Health 8 becomes -2 and the kill proceeds.
            held.Damage(10);
            if (held.Health <= 0)
            {
                DoomController.StopDoom(held);
                return true;
            }
            return false;
        }
        return true;
    }
}
