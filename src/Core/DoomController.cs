/*
 * Runs a local-only Doom mode for a cursed shotgun held by the local player. StartDoom fades out
 * the vanilla HUD and puts a DoomHUD in its place, hides the arms and shotgun meshes, turns on a
 * post-processing effect, and can add a box spotlight and scale the camera's far clip plane.
 * UpdateLocalPlayer steps timers by Time.deltaTime, so it expects one call per frame; it pins
 * vitals, mirrors health and armor, animates the face and drives head bob. TryShoot fires through
 * the HUD and sends the shot over the network, and StopDoom undoes each step. All of this shares
 * static state, so at most one DoomShotgunState is active at a time.
 */
using System;
using UnityEngine;
using HarmonyLib;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using ShotGunDoom;
using ShotGunDoom.UI;
using UnityEngine.InputSystem;

namespace ShotGunDoom.Core
{
    internal static class DoomController
    {
        /// <summary>
        /// The one spotlight made by CreateDoomLight; StopDoom, ApplyLiveConfig or a later
        /// CreateDoomLight destroys it and sets it back to null.
        /// </summary>
        private static Light _doomLight;
        /// <summary>
        /// Holds the player captured at start, so StopDoom can restore that player's arms and
        /// camera even after the shotgun has no holder.
        /// </summary>
        private static PlayerControllerB _doomPlayer;
        /// <summary>
        /// Set only by SetVanillaHUDVisible, and true after a hide; StopDoom reads it to decide
        /// whether to restore.
        /// </summary>
        private static bool _vanillaHudHidden;

        /// <summary>
        /// StartDoom sets DoomRunning and ActiveState together and StopDoom clears them together.
        /// </summary>
        public static bool DoomRunning { get; private set; }
        public static DoomShotgunState ActiveState { get; private set; }
        public static DoomHUD CurrentHUD { get; private set; }

        /// <summary>
        /// Only reports the condition: running, an active state, and that state's curse still live.
        /// Nothing in this class blocks inventory with it.
        /// </summary>
        public static bool LockInventory
        {
            get
            {
                return DoomRunning && ActiveState != null && ActiveState.IsCurseActive;
            }
        }

        /// <summary>
        /// Fades the HUD through a CanvasGroup rather than deactivating it, so its components keep
        /// running, and adds the group on first use. When HUDManager or its container is missing it
        /// returns before changing _vanillaHudHidden.
        /// </summary>
        private static void SetVanillaHUDVisible(bool visible)
        {
            if (HUDManager.Instance == null || HUDManager.Instance.HUDContainer == null)
            {
                return;
            }

            var hudGo = HUDManager.Instance.HUDContainer;
            var group = hudGo.GetComponent<CanvasGroup>();
            if (group == null)
            {
                group = hudGo.AddComponent<CanvasGroup>();
            }

            group.alpha = visible ? 1f : 0f;
            // Turning raycast blocking off while the HUD is hidden stops the invisible HUD from
            // catching pointer input.
            group.blocksRaycasts = visible;
            _vanillaHudHidden = !visible;

            if (visible)
            {
                // Keep vanilla HUD intact while only fading visibility.
                if (!hudGo.activeSelf)
                {
                    hudGo.SetActive(true);
                }

                // On show, clock visibility is worked out again: the clock shows only when a local
                // player exists and is outside the factory.
                var localPlayer = StartOfRound.Instance?.localPlayerController;
                bool showClock = localPlayer != null && !localPlayer.isInsideFactory;
                HUDManager.Instance.SetClockVisible(showClock);

                if (TimeOfDay.Instance != null)
                {
                    TimeOfDay.Instance.RefreshClockUI();
                }
            }
        }

        /// <summary>
        /// The state needs a shotgun and an active curse, and the shotgun must be held by the local
        /// player. A second call with the same state does nothing, and a different state first
        /// stops the running session.
        /// </summary>
        public static void StartDoom(DoomShotgunState state)
        {
            if (state == null || state.Shotgun == null || !state.IsCurseActive)
                return;

            var player = state.Shotgun.playerHeldBy;
            if (player == null || StartOfRound.Instance == null || player != StartOfRound.Instance.localPlayerController)
                return;

            if (DoomRunning && ActiveState == state)
                return;

            if (DoomRunning)
                StopDoom(ActiveState);

            // This check runs after any earlier session has been stopped, so a failure here leaves
            // Doom mode fully off.
            if (!Assets.DoomAssets.IsLoaded)
            {
                Plugin.Log.LogError("Cannot start Doom mode: DoomAssets not loaded.");
                return;
            }

            DoomRunning = true;
            ActiveState = state;
            _doomPlayer = player;

            // Hide vanilla in-game HUD (fades it out)
            SetVanillaHUDVisible(false);

            // Hide local arms
            SetLocalArmsVisible(player, false);
            // Hide the held shotgun's meshes
            state.Shotgun.EnableItemMeshes(false);

            // Instantiate Doom HUD in the same container as the vanilla HUD
            if (CurrentHUD == null && HUDManager.Instance != null)
            {
                // The Doom HUD goes under the container's parent, or else under HUDAnimator's
                // parent. If neither exists, CurrentHUD stays null, TryShoot returns at once and
                // UpdateLocalPlayer skips its HUD work.
                Transform parentObject = null;
                if (HUDManager.Instance.HUDContainer != null)
                {
                    parentObject = HUDManager.Instance.HUDContainer.transform.parent;
                }
                if (parentObject == null && HUDManager.Instance.HUDAnimator != null)
                {
                    parentObject = HUDManager.Instance.HUDAnimator.gameObject.transform.parent;
                }

                if (parentObject != null)
                {
                    var go = UnityEngine.Object.Instantiate(Assets.DoomAssets.DoomHUDPrefab, parentObject);
                    // Place it at the vanilla HUD's sibling index when both share the same parent
                    if (HUDManager.Instance.HUDContainer != null && HUDManager.Instance.HUDContainer.transform.parent == parentObject)
                    {
                        // Taking the container's own index puts the Doom HUD just before the
                        // vanilla container, so it is drawn first, underneath it.
                        go.transform.SetSiblingIndex(HUDManager.Instance.HUDContainer.transform.GetSiblingIndex());
                    }
                    else
                    {
                        go.transform.SetAsFirstSibling();
                    }

                    // With raycasts and interaction turned off, the overlay never takes clicks.
                    var group = go.GetComponent<CanvasGroup>() ?? go.AddComponent<CanvasGroup>();
                    group.blocksRaycasts = false;
                    group.interactable = false;

                    var rect = go.GetComponent<RectTransform>();
                    if (rect != null)
                    {
                        rect.anchoredPosition = Vector2.zero;
                    }

                    CurrentHUD = go.GetComponent<DoomHUD>();
                    if (CurrentHUD != null)
                    {
                        // The HUD starts from the values stored in the state, so a new session
                        // continues from the same health, armor and shells.
                        CurrentHUD.HP = state.Health;
                        CurrentHUD.Armor = state.Armor;
                        CurrentHUD.ShellsAmmo = state.RemainingShells;
                    }
                }
            }

            // Enable post processing
            PostProcessing.DoomVolumeManager.EnsureVolume();
            // EnsureVolume runs before activation so the effect has a volume to toggle.
            PostProcessing.DoomVolumeManager.SetEffectActive(true);

            // Create flashlight
            if (Config.ModConfig.ActiveEnableDoomLight)
            {
                CreateDoomLight(player);
            }

            // View distance
            if (player.gameplayCamera != null)
            {
                // The original far clip plane is saved before scaling, for example 400 × 2 = 800.
                // ApplyLiveConfig rescales from this saved value, so repeated changes don't
                // compound.
                _originalFarClipPlane = player.gameplayCamera.farClipPlane;
                player.gameplayCamera.farClipPlane = _originalFarClipPlane * Config.ModConfig.ActiveViewDistanceMultiplier;
            }

            Plugin.Log.LogInfo("DOOM mode started!");
        }

        /// <summary>
        /// A null state stops whatever is running. A state that is neither null nor the active one
        /// is ignored, so an inactive shotgun can't end another session.
        /// </summary>
        public static void StopDoom(DoomShotgunState state = null)
        {
            if (!DoomRunning)
                return;

            if (state != null && ActiveState != null && state != ActiveState)
                return;

            // The player is the captured one first, then the state's last holder, then the local
            // player.
            var player = _doomPlayer ?? state?.LastPlayerHeldBy ?? StartOfRound.Instance?.localPlayerController;
            ShotgunItem shotgun = state?.Shotgun ?? ActiveState?.Shotgun;

            // Destroy flashlight
            if (_doomLight != null)
            {
                UnityEngine.Object.Destroy(_doomLight.gameObject);
                _doomLight = null;
            }

            // Destroy Doom HUD
            if (CurrentHUD != null)
            {
                UnityEngine.Object.Destroy(CurrentHUD.gameObject);
                CurrentHUD = null;
            }

            // Restore vanilla HUD (fade in + clock visibility)
            if (_vanillaHudHidden || HUDManager.Instance != null)
            {
                SetVanillaHUDVisible(true);
            }

            // Restore local viewmodel
            if (player != null)
            {
                SetLocalArmsVisible(player, true);

                // Reset head bob pos
                if (player.gameplayCamera != null)
                {
                    // Clears the head-bob offset that UpdateLocalPlayer writes.
                    player.gameplayCamera.transform.localPosition = Vector3.zero;

                    // Restores only when an original was saved; -1 means none was.
                    if (_originalFarClipPlane > 0f)
                    {
                        player.gameplayCamera.farClipPlane = _originalFarClipPlane;
                    }
                }
            }
            // Reset to the "nothing saved" value so a later start saves the plane again.
            _originalFarClipPlane = -1f;

            // Restore held shotgun meshes
            if (shotgun != null)
            {
                shotgun.EnableItemMeshes(true);
            }

            // Disable post processing
            PostProcessing.DoomVolumeManager.SetEffectActive(false);

            // The flags are cleared only after every restore step has run.
            DoomRunning = false;
            ActiveState = null;
            _doomPlayer = null;

            Plugin.Log.LogInfo("DOOM mode stopped.");
        }

        /// <summary>
        /// Fires only for the active state while its curse is live and a HUD exists, and only for a
        /// holder who is alive and has a camera.
        /// </summary>
        public static void TryShoot(DoomShotgunState state)
        {
            if (!DoomRunning || state == null || state != ActiveState || ActiveState == null || !ActiveState.IsCurseActive || CurrentHUD == null)
                return;

            var player = state.Shotgun?.playerHeldBy;
            if (player == null || player.isPlayerDead || player.gameplayCamera == null)
                return;

            // When the HUD reports a shot, its shell count is copied back into the state so the
            // two stay in step.
            if (CurrentHUD.Shoot(1.45f))
            {
                state.RemainingShells = CurrentHUD.ShellsAmmo;
                // Sends the holder's client id with the camera's world position and forward
                // direction.
                Network.DoomNetwork.SendDoomShotgun(
                    (int)player.playerClientId,
                    player.gameplayCamera.transform.position,
                    player.gameplayCamera.transform.forward
                );

                // About half of all shots show the maniac face for 0.5 s. The other timers are
                // zeroed so they can't replace that face during that time.
                if (UnityEngine.Random.value > 0.5f)
                {
                    CurrentHUD.HeadPhase = DoomHUD.SpritePhase.MANIAC;
                    state.ManiacPhase = 0.5f;
                    state.LeftPhase = 0f;
                    state.RightPhase = 0f;
                    state.DamagePhase = 0f;
                }
            }
        }

        public static void UpdateLocalPlayer(PlayerControllerB player)
        {
            if (player == null)
                return;

            // Called every frame, so the effect always matches DoomRunning, including when the
            // session isn't active.
            PostProcessing.DoomVolumeManager.SetEffectActive(DoomRunning);

            if (DoomRunning && ActiveState != null && ActiveState.IsCurseActive)
            {
                // Death, or holding anything but the cursed shotgun, ends the session before any
                // HUD work.
                if (player.isPlayerDead || player.currentlyHeldObjectServer != ActiveState.Shotgun)
                {
                    StopDoom(ActiveState);
                    return;
                }

                if (CurrentHUD == null)
                    return;

                // The game's own health, stamina and carry weight are pinned every frame; the
                // health shown comes from state.Health.
                player.health = 100;
                player.sprintMeter = 1f;
                player.carryWeight = 1f;

                CurrentHUD.HP = ActiveState.Health;
                CurrentHUD.Armor = ActiveState.Armor;

                var state = ActiveState;

                // Timers count down by frame time and can go slightly below zero, which still
                // counts as expired.
                if (state.DamagePhase > 0f)
                {
                    state.DamagePhase -= Time.deltaTime;
                }

                if (state.ManiacPhase > 0f)
                {
                    state.ManiacPhase -= Time.deltaTime;
                }

                // A left glance leads into a right one: when LeftPhase goes from 0.01 to −0.006,
                // RightPhase becomes 0.5 and the face turns right.
                if (state.LeftPhase > 0f)
                {
                    state.LeftPhase -= Time.deltaTime;
                    if (state.LeftPhase <= 0f)
                    {
                        state.RightPhase = 0.5f;
                        CurrentHUD.HeadPhase = DoomHUD.SpritePhase.RIGHT;
                    }
                }

                if (state.RightPhase > 0f)
                {
                    state.RightPhase -= Time.deltaTime;
                }

                // With every timer idle the face looks straight ahead, and while walking each call
                // has about a 0.2% chance to start a 0.5 s left glance.
                if (state.ManiacPhase <= 0f && state.LeftPhase <= 0f && state.RightPhase <= 0f && state.DamagePhase <= 0f)
                {
                    if (CurrentHUD.HeadPhase != DoomHUD.SpritePhase.STRAIGHT)
                    {
                        CurrentHUD.HeadPhase = DoomHUD.SpritePhase.STRAIGHT;
                    }

                    if (state.WalkPhase > 0f && UnityEngine.Random.value > 0.998f)
                    {
                        state.LeftPhase = 0.5f;
                        CurrentHUD.HeadPhase = DoomHUD.SpritePhase.LEFT;
                    }
                }

                if (player.moveInputVector.sqrMagnitude > 0.1f)
                {
                    if (CurrentHUD.ShotgunAnimator != null)
                    {
                        CurrentHUD.ShotgunAnimator.SetBool("Walking", true);
                    }
                    // WalkPhase moves at 5 radians per second and wraps into (0, π], so its sine
                    // stays at zero or above. After 0.1 s of walking from 0 the phase is 0.5, sin
                    // ≈ 0.48, and the camera drops about 0.19.
                    state.WalkPhase += Time.deltaTime * 5f;
                    while (state.WalkPhase > Mathf.PI)
                    {
                        state.WalkPhase -= Mathf.PI;
                    }
                }
                else
                {
                    // When the player stops, WalkPhase eases toward the nearer of 0 or π, and both
                    // give a sine of 0. For example 2.0 is above π/2, so it heads to π and the
                    // camera settles at rest.
                    state.WalkPhase = Mathf.Lerp(state.WalkPhase, state.WalkPhase > Mathf.PI / 2f ? Mathf.PI : 0f, Time.deltaTime * 5f);
                    if (CurrentHUD.ShotgunAnimator != null)
                    {
                        CurrentHUD.ShotgunAnimator.SetBool("Walking", false);
                    }
                }

                // Update camera head bob.
                if (player.gameplayCamera != null)
                {
                    if (Config.ModConfig.ActiveEnableHeadBob)
                    {
                        // Only a downward y offset is applied, between 0 and −0.4, relative to the
                        // camera's parent.
                        player.gameplayCamera.transform.localPosition = new Vector3(
                            0f,
                            Mathf.Sin(state.WalkPhase) * -0.4f,
                            0f
                        );
                    }
                    else
                    {
                        player.gameplayCamera.transform.localPosition = Vector3.zero;
                    }
                }
            }
        }

        /// <summary>
        /// Turns the arms' grandparent object on or off, which also hides or shows everything
        /// beneath it.
        /// </summary>
        private static void SetLocalArmsVisible(PlayerControllerB player, bool visible)
        {
            if (player == null || player.localArmsTransform == null)
            {
                return;
            }

            var camRoot = player.localArmsTransform.parent;
            if (camRoot != null && camRoot.parent != null)
            {
                camRoot.parent.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// −1 means no original far clip plane has been saved.
        /// </summary>
        private static float _originalFarClipPlane = -1f;

        /// <summary>
        /// Any earlier light is destroyed first, so only one ever exists. The light attaches to
        /// "ScavengerModel/metarig" when that child exists, otherwise to the player root.
        /// </summary>
        private static void CreateDoomLight(PlayerControllerB player)
        {
            if (_doomLight != null)
            {
                UnityEngine.Object.Destroy(_doomLight.gameObject);
                _doomLight = null;
            }

            Transform attachTransform = player.transform.Find("ScavengerModel/metarig");
            if (attachTransform == null)
            {
                attachTransform = player.transform;
            }

            GameObject lightGo = new GameObject("DoomLight");
            lightGo.transform.SetParent(attachTransform, false);
            lightGo.transform.localPosition = new Vector3(0f, 0f, 1f);
            lightGo.transform.localRotation = Quaternion.Euler(90f, 90f, 0f);

            _doomLight = lightGo.AddComponent<Light>();
            _doomLight.color = new Color(0.5f, 0.5f, 0.5f);
            _doomLight.type = LightType.Spot;
            _doomLight.shape = LightShape.Box;
            // int.MaxValue − 128 clears bit 7, and bit 31 is already clear, so every layer except
            // 7 and 31 is lit.
            _doomLight.cullingMask = int.MaxValue - 128;

            // The HDRP settings give a 500×500 box at 30 lux with range 1000; volumetricDimmer 0
            // keeps it out of volumetric fog.
            var hdLight = lightGo.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
            hdLight.SetBoxSpotSize(new Vector2(500f, 500f));
            hdLight.SetIntensity(30f, UnityEngine.Rendering.HighDefinition.LightUnit.Lux);
            hdLight.spotLightShape = UnityEngine.Rendering.HighDefinition.SpotLightShape.Box;
            hdLight.affectsVolumetric = true;
            hdLight.volumetricDimmer = 0f;

            hdLight.range = 1000f;
            hdLight.lightDimmer = 1f;
            hdLight.SetCullingMask(int.MaxValue - 128);
        }

        /// <summary>
        /// Re-applies light and view-distance settings mid-session; the far clip plane changes only
        /// when an original was saved at start.
        /// </summary>
        public static void ApplyLiveConfig()
        {
            if (!DoomRunning)
            {
                return;
            }

            PostProcessing.DoomVolumeManager.SetEffectActive(true);

            var player = _doomPlayer ?? StartOfRound.Instance?.localPlayerController;
            if (player != null)
            {
                if (Config.ModConfig.ActiveEnableDoomLight)
                {
                    if (_doomLight == null)
                    {
                        CreateDoomLight(player);
                    }
                }
                else
                {
                    if (_doomLight != null)
                    {
                        UnityEngine.Object.Destroy(_doomLight.gameObject);
                        _doomLight = null;
                    }
                }

                if (player.gameplayCamera != null && _originalFarClipPlane > 0f)
                {
                    player.gameplayCamera.farClipPlane = _originalFarClipPlane * Config.ModConfig.ActiveViewDistanceMultiplier;
                }
            }
        }

        /// <summary>
        /// Stops any session whatever its state, then resets DoomEnemySpawner.
        /// </summary>
        public static void ResetAll()
        {
            StopDoom();
            DoomEnemySpawner.Reset();
        }
    }
}
