/*
 * Harmony patches on the shotgun that attach a DoomShotgunState to each one, decide whether it is
 * cursed scrap, and start, drive and stop DOOM around it. Grabbing or equipping tries to start a
 * run through TryStartDoomForShotgun, and Update ticks the state. Activation and side interaction
 * are captured while this shotgun owns the active run, and dropping or pocketing it stops the run.
 */
namespace ShotGunDoom.Patches;

using HarmonyLib;
using ShotGunDoom.Core;
using UnityEngine;

[HarmonyPatch]
internal static class ShotgunPatches
{
    [HarmonyPatch(typeof(ShotgunItem), "Start")]
    [HarmonyPostfix]
    private static void StartPostfix(ShotgunItem __instance)
    {
        // Every shotgun gets a state on Start; null means none could be attached.
        var state = DoomShotgunState.GetOrAdd(__instance);
        if (state == null) return;

        // Shotguns created inside SpawnScrapInLevel are cursed scrap; the return skips the ship
        // check below.
        if (DoomScrapManager.IsSpawningScrap)
        {
            state.MarkAsCursedScrap();
            return;
        }

        // Shotguns that start in the ship room or elevator begin with the curse lifted, with both
        // flags set together.
        if (__instance.isInShipRoom || __instance.isInElevator)
        {
            state.CurseLifted = true;
            state.CurseLiftedLastFrame = true;
        }
    }

    [HarmonyPatch(typeof(GrabbableObject), "GrabItem")]
    [HarmonyPostfix]
    private static void GrabItemPostfix(GrabbableObject __instance)
    {
        // GrabItem is patched on the base GrabbableObject, so the type test keeps other items out.
        if (__instance is ShotgunItem shotgun)
        {
            TryStartDoomForShotgun(shotgun);
        }
    }

    [HarmonyPatch(typeof(ShotgunItem), "EquipItem")]
    [HarmonyPostfix]
    private static void EquipItemPostfix(ShotgunItem __instance)
    {
        TryStartDoomForShotgun(__instance);
    }

    private static void TryStartDoomForShotgun(ShotgunItem shotgun)
    {
        // A holder is required, and shotguns never marked as cursed scrap are ignored.
        if (shotgun == null || shotgun.playerHeldBy == null) return;

        var state = DoomShotgunState.TryGet(shotgun);
        if (state == null || !state.IsCursedScrap) return;

        // Picking it up inside the ship lifts the curse instead of starting a run.
        if (shotgun.playerHeldBy.isInHangarShipRoom)
        {
            state.CurseLifted = true;
            state.CurseLiftedLastFrame = true;
            return;
        }

        // Only the local holder starts a run, and only while the curse is still active.
        if (state.IsCurseActive && state.IsHeldByLocalPlayer)
        {
            DoomController.StartDoom(state);
        }
    }

    [HarmonyPatch(typeof(ShotgunItem), "Update")]
    [HarmonyPostfix]
    private static void UpdatePostfix(ShotgunItem __instance)
    {
        var state = DoomShotgunState.TryGet(__instance);
        state?.TickShotgunUpdate();
    }

    [HarmonyPatch(typeof(ShotgunItem), "ItemActivate")]
    [HarmonyPrefix]
    private static bool ItemActivatePrefix(ShotgunItem __instance, bool used, bool buttonDown)
    {
        var state = DoomShotgunState.TryGet(__instance);
        // Input is intercepted only for the shotgun whose state is DoomController's active one
        // while DOOM runs.
        if (state != null && state.IsCurseActive && DoomController.DoomRunning && DoomController.ActiveState == state)
        {
            // Presses go to TryShoot, releases do nothing, and normal firing is skipped in both
            // cases.
            if (buttonDown)
            {
                DoomController.TryShoot(state);
            }
            return false;
        }
        return true;
    }

    [HarmonyPatch(typeof(ShotgunItem), "ItemInteractLeftRight")]
    [HarmonyPrefix]
    private static bool ItemInteractLeftRightPrefix(ShotgunItem __instance)
    {
        var state = DoomShotgunState.TryGet(__instance);
        if (state != null && state.IsCurseActive && DoomController.DoomRunning && DoomController.ActiveState == state)
        {
            // Left/right interaction is suppressed while this shotgun owns the running DOOM.
            return false;
        }
        return true;
    }

    [HarmonyPatch(typeof(ShotgunItem), "DiscardItem")]
    [HarmonyPostfix]
    private static void DiscardItemPostfix(ShotgunItem __instance)
    {
        var state = DoomShotgunState.TryGet(__instance);
        // Runs after the original discard and stops the run only if this shotgun owns it.
        if (state != null && DoomController.ActiveState == state)
        {
            DoomController.StopDoom(state);
        }
    }

    [HarmonyPatch(typeof(ShotgunItem), "PocketItem")]
    [HarmonyPostfix]
    private static void PocketItemPostfix(ShotgunItem __instance)
    {
        var state = DoomShotgunState.TryGet(__instance);
        // Pocketing ends the run the same way.
        if (state != null && DoomController.ActiveState == state)
        {
            DoomController.StopDoom(state);
        }
    }
}
