/*
 * Harmony patches on round, scrap-spawn and ladder methods that reset DOOM state and mark shotguns
 * as cursed scrap. Shotguns created inside SpawnScrapInLevel are marked through the
 * IsSpawningScrap flag, which the shotgun Start postfix reads. Shotguns named in the synced scrap
 * values are marked from that RPC, and cursed shotguns stay hidden after a cancelled ladder climb.
 */
namespace ShotGunDoom.Patches;

using GameNetcodeStuff;
using HarmonyLib;
using ShotGunDoom.Core;
using ShotGunDoom.PostProcessing;
using ShotGunDoom.Network;
using Unity.Netcode;
using UnityEngine;

[HarmonyPatch]
internal static class RoundPatches
{
    /// <summary>
    /// Accessor for InteractTrigger's private field naming the player in its special animation.
    /// </summary>
    private static readonly AccessTools.FieldRef<InteractTrigger, PlayerControllerB> PlayerInSpecialAnimRef =
        AccessTools.FieldRefAccess<InteractTrigger, PlayerControllerB>("playerScriptInSpecialAnimation");

    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    [HarmonyPostfix]
    private static void StartOfRoundAwakePostfix(StartOfRound __instance)
    {
        // Each new StartOfRound begins from reset DOOM state before the volume, network hook and
        // scrap registration are set up.
        DoomController.ResetAll();
        DoomVolumeManager.EnsureVolume();
        DoomNetwork.TryAttachToNetworkManager();
        DoomScrapManager.EnsureRegistered(__instance);
    }

    [HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel")]
    [HarmonyPrefix]
    private static void SpawnScrapInLevelPrefix(RoundManager __instance)
    {
        // The scrap list is refreshed for the current level before any scrap is spawned.
        DoomScrapManager.RefreshForCurrentLevel(__instance.currentLevel);
        DoomScrapManager.IsSpawningScrap = true;
    }

    [HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel")]
    [HarmonyFinalizer]
    private static void SpawnScrapInLevelFinalizer()
    {
        // A finalizer runs even if the original throws, so the flag cannot stay set and wrongly
        // curse shotguns created later.
        DoomScrapManager.IsSpawningScrap = false;
    }

    [HarmonyPatch(typeof(RoundManager), "SyncScrapValuesClientRpc")]
    [HarmonyPostfix]
    private static void SyncScrapValuesClientRpcPostfix(NetworkObjectReference[] spawnedScrap)
    {
        if (spawnedScrap == null) return;
        int marked = 0;
        foreach (var scrapRef in spawnedScrap)
        {
            // References that don't resolve on this client are skipped.
            if (scrapRef.TryGet(out var networkObject) && networkObject != null)
            {
                var shotgun = networkObject.GetComponent<ShotgunItem>();
                if (shotgun != null)
                {
                    // GetOrAdd may yield null, hence the null-conditional; marked still counts
                    // that shotgun, and the count only feeds the log line.
                    DoomShotgunState.GetOrAdd(shotgun)?.MarkAsCursedScrap();
                    marked++;
                }
            }
        }
        if (marked > 0) ShotGunDoom.Plugin.Log.LogInfo($"Marked {marked} scrap-spawned Shotgun(s) as DOOM cursed.");
    }

    [HarmonyPatch(typeof(StartOfRound), "EndOfGame")]
    [HarmonyPrefix]
    private static void EndOfGamePrefix()
    {
        // Clears DOOM state before the game's end-of-game method runs.
        DoomController.ResetAll();
    }

    [HarmonyPatch(typeof(InteractTrigger), "CancelLadderAnimation")]
    [HarmonyPostfix]
    private static void CancelLadderAnimationPostfix(InteractTrigger __instance)
    {
        var player = PlayerInSpecialAnimRef(__instance);
        if (player == null) return;

        // Checks any player, not only the local one, and hides the held shotgun's meshes only
        // while its curse is active.
        var state = DoomShotgunState.TryGet(player.currentlyHeldObjectServer);
        if (state != null && state.IsCurseActive && state.Shotgun != null)
        {
            state.Shotgun.EnableItemMeshes(false);
        }
    }
}
