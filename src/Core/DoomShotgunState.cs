/*
 * Per-shotgun component that tracks whether the item is cursed, its DOOM player stats, HUD timers
 * and two looping music sources. GetOrAdd attaches and initializes it, and Initialize registers it
 * in the static AllStates list. The two static carrier queries read that list and remove dead
 * entries from it. TickShotgunUpdate runs the curse logic each frame. It lifts the curse when the
 * carrier enters the ship, runs the one-time lift transition (fade music, kill spawned enemies on
 * the server, stop DOOM mode), and otherwise drives audio and enemy spawning. OnDestroy removes
 * the component from the registry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using ShotGunDoom.Assets;
using ShotGunDoom.Config;
using ShotGunDoom.Network;
using ShotGunDoom.UI;
using Unity.Netcode;
using UnityEngine;

namespace ShotGunDoom.Core;

/// <summary>
/// MonoBehaviour attached to the shotgun item GameObject.
/// Holds per-shotgun DOOM state that persists while the item is in the world.
/// </summary>
public class DoomShotgunState : MonoBehaviour
{
    /// <summary>
    /// Registry of initialized states. Destroyed entries are removed here lazily by
    /// FillActiveCursedCarriers and HasAnyActiveCursedCarrier, and eagerly by OnDestroy.
    /// </summary>
    private static readonly List<DoomShotgunState> AllStates = new();

    public ShotgunItem Shotgun;
    public bool IsCursedScrap;
    public bool CurseLifted;
    /// <summary>
    /// Value of CurseLifted at the end of the previous tick. TickShotgunUpdate compares the two so
    /// the lift transition runs only once.
    /// </summary>
    public bool CurseLiftedLastFrame;
    /// <summary>
    /// Holder at the previous tick. It is used to detect that the local player has just dropped the
    /// item.
    /// </summary>
    public PlayerControllerB LastPlayerHeldBy;

    // DOOM player stats (local only — each player has their own)
    public int Health;
    public int Armor;
    public int RemainingShells;

    // HUD phase state machines (local only)
    public float WalkPhase;
    /// <summary>
    /// Damage sets this to 0.7 and ignores further hits while it is above zero.
    /// </summary>
    public float DamagePhase;
    public float ManiacPhase;
    public float LeftPhase;
    public float RightPhase;

    // Audio
    public AudioSource ActiveAudio;
    public AudioSource InactiveAudio;

    private bool _initialized;

    public bool IsCurseActive => IsCursedScrap && !CurseLifted;

    /// <summary>Find or create a DoomShotgunState for the given shotgun GameObject.</summary>
    public static DoomShotgunState GetOrAdd(ShotgunItem shotgun)
    {
        // Only a newly added component is initialized here. An existing one is returned as it is.
        if (shotgun == null) return null;
        DoomShotgunState state = shotgun.GetComponent<DoomShotgunState>();
        if (state == null)
        {
            state = shotgun.gameObject.AddComponent<DoomShotgunState>();
            state.Initialize(shotgun);
        }
        return state;
    }

    public static DoomShotgunState TryGet(GrabbableObject item)
    {
        // Never creates a state. Returns null for items that are not shotguns and for shotguns
        // without the component.
        return item is ShotgunItem shotgun ? shotgun.GetComponent<DoomShotgunState>() : null;
    }

    public void Initialize(ShotgunItem shotgun)
    {
        // Repeated calls do nothing, so stats are not reset and the audio sources are not rebuilt.
        if (_initialized) return;
        _initialized = true;
        Shotgun = shotgun;

        Health = ModConfig.ActiveStartingHealth;
        Armor = ModConfig.ActiveStartingArmor;
        RemainingShells = ModConfig.ActiveStartingShells;

        if (!AllStates.Contains(this))
            AllStates.Add(this);

        SetupAudioSources();
    }

    /// <summary>Collect every living player outside the ship who carries a shotgun with an active curse.</summary>
    public static void FillActiveCursedCarriers(List<PlayerControllerB> destination)
    {
        destination.Clear();
        // Iterates backwards so RemoveAt does not skip the next entry.
        for (int i = AllStates.Count - 1; i >= 0; i--)
        {
            DoomShotgunState state = AllStates[i];
            // Unity's overloaded equality makes destroyed components and shotguns compare equal to
            // null, so both are pruned here.
            if (state == null || state.Shotgun == null)
            {
                AllStates.RemoveAt(i);
                continue;
            }

            if (!state.IsCurseActive) continue;

            PlayerControllerB carrier = state.Shotgun.playerHeldBy;
            // The Contains check keeps a player from being listed twice when more than one cursed
            // shotgun reports the same holder.
            if (carrier != null && !carrier.isPlayerDead && !carrier.isInHangarShipRoom &&
                !destination.Contains(carrier))
            {
                destination.Add(carrier);
            }
        }
    }

    /// <summary>True if any living player outside the ship carries a shotgun with an active curse.</summary>
    public static bool HasAnyActiveCursedCarrier()
    {
        for (int i = AllStates.Count - 1; i >= 0; i--)
        {
            DoomShotgunState state = AllStates[i];
            if (state == null || state.Shotgun == null)
            {
                AllStates.RemoveAt(i);
                continue;
            }

            if (!state.IsCurseActive) continue;

            PlayerControllerB carrier = state.Shotgun.playerHeldBy;
            if (carrier != null && !carrier.isPlayerDead && !carrier.isInHangarShipRoom)
                return true;
        }
        return false;
    }

    private void SetupAudioSources()
    {
        // Each source is created only if its clip is loaded and the source does not exist yet. It
        // is parented to the shotgun so the fully 3D sound follows it. The active source fades
        // linearly from 4 to 30 units, the inactive one from 2 to 20.
        if (DoomAssets.ActiveMusicClip != null && ActiveAudio == null)
        {
            GameObject obj = new GameObject("DoomActiveAudio");
            obj.transform.SetParent(transform, false);
            ActiveAudio = obj.AddComponent<AudioSource>();
            ActiveAudio.clip = DoomAssets.ActiveMusicClip;
            ActiveAudio.loop = true;
            ActiveAudio.playOnAwake = false;
            ActiveAudio.spatialBlend = 1f;
            ActiveAudio.minDistance = 4f;
            ActiveAudio.maxDistance = 30f;
            ActiveAudio.rolloffMode = AudioRolloffMode.Linear;
            ActiveAudio.dopplerLevel = 0f;
            ActiveAudio.volume = ModConfig.MusicVolume.Value;
        }

        if (DoomAssets.InactiveMusicClip != null && InactiveAudio == null)
        {
            GameObject obj = new GameObject("DoomInactiveAudio");
            obj.transform.SetParent(transform, false);
            InactiveAudio = obj.AddComponent<AudioSource>();
            InactiveAudio.clip = DoomAssets.InactiveMusicClip;
            InactiveAudio.loop = true;
            InactiveAudio.playOnAwake = false;
            InactiveAudio.spatialBlend = 1f;
            InactiveAudio.minDistance = 2f;
            InactiveAudio.maxDistance = 20f;
            InactiveAudio.rolloffMode = AudioRolloffMode.Linear;
            InactiveAudio.dopplerLevel = 0f;
            InactiveAudio.volume = ModConfig.InactiveMusicVolume.Value;
        }
    }

    /// <summary>Marks this shotgun as cursed scrap and resets the DOOM stats.</summary>
    public void MarkAsCursedScrap()
    {
        // Marking is one-way and idempotent. A second call does not reset stats that have already
        // changed.
        if (IsCursedScrap) return;
        IsCursedScrap = true;
        CurseLifted = false;
        CurseLiftedLastFrame = false;
        Health = ModConfig.ActiveStartingHealth;
        Armor = ModConfig.ActiveStartingArmor;
        RemainingShells = ModConfig.ActiveStartingShells;

        // Start looping inactive music
        if (ModConfig.ActiveEnableMusic && ModConfig.ActivePlayGroundMusic &&
            InactiveAudio != null && !InactiveAudio.isPlaying)
        {
            InactiveAudio.Play();
        }
    }

    public bool IsCursedAndHeld =>
        Shotgun != null && IsCurseActive && Shotgun.playerHeldBy != null;

    public bool IsHeldByLocalPlayer =>
        Shotgun != null &&
        StartOfRound.Instance != null &&
        Shotgun.playerHeldBy != null &&
        Shotgun.playerHeldBy == StartOfRound.Instance.localPlayerController;

    /// <summary>Apply DOOM damage to the local player's health/armor and trigger HUD animation.</summary>
    public void Damage(int damage)
    {
        // Hits during the DamagePhase window are dropped entirely, with no partial damage.
        if (DamagePhase > 0) return;

        if (DoomController.CurrentHUD != null)
            DoomController.CurrentHUD.HeadPhase = DoomHUD.SpritePhase.DAMAGE;

        DamagePhase = 0.7f;
        LeftPhase = 0f;
        RightPhase = 0f;
        ManiacPhase = 0f;

        // Armor absorbs first and any overflow carries to Health. For example, Armor 20 with
        // damage 50 gives Armor -30, so damage becomes 30 and Armor 0, and Health 100 drops to 70.
        // Armor 50 with damage 20 leaves Armor 30 and Health untouched.
        if (Armor > 0)
        {
            Armor -= damage;
            if (Armor < 0)
            {
                damage = -Armor;
                Armor = 0;
            }
            else
            {
                damage = 0;
            }
        }

        if (damage > 0 && Health > 0)
        {
            Health -= damage;
            if (Health < 0) Health = 0;
        }
    }

    // ── Per-frame tick ─────────────────────────────────────────────────────

    public void TickShotgunUpdate()
    {
        // Uncursed shotguns are skipped completely, including the bookkeeping at the end.
        if (Shotgun == null || !IsCursedScrap) return;

        PlayerControllerB player = Shotgun.playerHeldBy;
        bool isCarried = player != null;

        // Curse lift check — the carrier entering the ship lifts it
        if (player != null && player.isInHangarShipRoom && !CurseLifted)
        {
            // Every peer that sees the carrier in the ship lifts the curse locally. Only the
            // holder's machine or the server sends the network message.
            CurseLifted = true;
            if (IsHeldByLocalPlayer ||
                (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer))
            {
                DoomNetwork.SendCurseLifted(Shotgun);
            }
        }

        // Force-exit DOOM mode when the player lays down the item locally
        if (player == null && LastPlayerHeldBy != null &&
            StartOfRound.Instance != null &&
            LastPlayerHeldBy == StartOfRound.Instance.localPlayerController &&
            DoomController.ActiveState == this)
        {
            DoomController.StopDoom(this);
        }

        // Handle curse-lift transition
        if (CurseLifted)
        {
            // Runs only on the first tick after the lift because CurseLiftedLastFrame is still
            // false.
            if (!CurseLiftedLastFrame)
            {
                StartCoroutine(FadeOutAudio());

                // IsCurseActive is already false for this state, so the query only finds other
                // cursed carriers. Enemies are killed only when none remain.
                if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer &&
                    !HasAnyActiveCursedCarrier())
                {
                    DoomEnemySpawner.KillCurseEnemies();
                }

                if (DoomController.ActiveState == this ||
                    (StartOfRound.Instance != null &&
                     LastPlayerHeldBy == StartOfRound.Instance.localPlayerController))
                {
                    DoomController.StopDoom(this);
                }
            }
        }
        else
        {
            // Audio playback
            UpdateAudioPlayback(isCarried);

            // Enemy spawning while a living carrier is outside the ship
            if (player != null && !player.isPlayerDead && !player.isInHangarShipRoom)
            {
                DoomEnemySpawner.TickPerFrame();
            }
        }

        // Saved last so the next tick compares against this tick's values.
        CurseLiftedLastFrame = CurseLifted;
        LastPlayerHeldBy = player;
    }

    /// <summary>
    /// The active parameter means held by any player, not only the local one.
    /// </summary>
    private void UpdateAudioPlayback(bool active)
    {
        if (!ModConfig.ActiveEnableMusic)
        {
            if (ActiveAudio != null && ActiveAudio.isPlaying) ActiveAudio.Stop();
            if (InactiveAudio != null && InactiveAudio.isPlaying) InactiveAudio.Stop();
            return;
        }

        // Volumes are reapplied every tick so configuration changes take effect while playing.
        if (InactiveAudio != null)
            InactiveAudio.volume = ModConfig.InactiveMusicVolume.Value;
        if (ActiveAudio != null)
            ActiveAudio.volume = ModConfig.MusicVolume.Value;

        if (active)
        {
            // Active carry — play active music, stop inactive
            if (InactiveAudio != null && InactiveAudio.isPlaying)
                InactiveAudio.Stop();

            if (ActiveAudio != null && !ActiveAudio.isPlaying)
            {
                // Pitch is reset to 1 before playing, because FadeOutAudio changes the pitch of
                // this source.
                ActiveAudio.pitch = 1f;
                ActiveAudio.Play();
            }
        }
        else
        {
            // Not carried — stop active, start inactive if enabled
            if (ActiveAudio != null && ActiveAudio.isPlaying)
                ActiveAudio.Stop();

            if (ModConfig.ActivePlayGroundMusic && InactiveAudio != null && !InactiveAudio.isPlaying)
                InactiveAudio.Play();
            else if (!ModConfig.ActivePlayGroundMusic && InactiveAudio != null && InactiveAudio.isPlaying)
                InactiveAudio.Stop();
        }
    }

    /// <summary>
    /// Pitch falls by one third per second, so a fade from pitch 1 takes about three seconds.
    /// Volume tracks pitch times the starting volume, so at 1.5 seconds pitch is 0.5 and volume is
    /// half.
    /// </summary>
    private IEnumerator FadeOutAudio()
    {
        if (InactiveAudio != null && InactiveAudio.isPlaying)
            InactiveAudio.Stop();

        if (ActiveAudio != null && ActiveAudio.isPlaying)
        {
            float startVolume = ActiveAudio.volume;
            while (ActiveAudio != null && ActiveAudio.pitch > 0f)
            {
                ActiveAudio.pitch = Mathf.Max(0f, ActiveAudio.pitch - Time.deltaTime / 3f);
                ActiveAudio.volume = ActiveAudio.pitch * startVolume;
                yield return new WaitForEndOfFrame();
            }
            if (ActiveAudio != null)
            {
                ActiveAudio.Stop();
                ActiveAudio.pitch = 1f;
            }
        }
    }

    /// <summary>Apply curse-lifted state received from the network.</summary>
    public void ApplyCurseLiftedFromNetwork()
    {
        // Only sets the flag. The next TickShotgunUpdate sees CurseLifted without
        // CurseLiftedLastFrame and runs the lift transition.
        if (!CurseLifted)
        {
            CurseLifted = true;
        }
    }

    private void OnDestroy()
    {
        // Unregisters first, then ends DOOM mode if it was running on this state, so the
        // controller is not left pointing at a destroyed component.
        AllStates.Remove(this);
        if (DoomController.ActiveState == this)
            DoomController.StopDoom(this);
    }
}
