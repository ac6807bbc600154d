/*
 * Checks Doom mode itself: how cursed shotguns enter scrap spawning, when a gun starts lifted,
 * what grabbing a cursed gun changes and what stopping restores. It also covers HUD content and
 * movement effects, the Doom shot both locally and from a peer, blocking of vanilla firing, the
 * pixel post-process and the bitmap-font text. Tests set configuration through Game.Start or
 * Game.StartDoom arguments or set commands, drive the round with commands, and inspect scene
 * objects with FindObjectsOfType. Results that depend on per-frame updates are read only after a
 * wait or a run frame.
 */
using System.Linq;
using Example;
using ShotGunDoom.Assets;
using ShotGunDoom.Core;
using ShotGunDoom.Network;
using ShotGunDoom.PostProcessing;
using ShotGunDoom.UI;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    public class DoomModeTests
    {
        /// <summary>
        /// Passed to Game.Start so that the cursed clone is registered with rarity 1000 before
        /// spawn, which in these rounds yields cursed guns to grab.
        /// </summary>
        private const string Cursed = "ScrapSpawn.ScrapSpawnWeight 1000";

        private static ShotgunItem Held(Round round) => (ShotgunItem)round.LocalPlayer.currentlyHeldObjectServer;

        /// <summary>
        /// Alpha of the vanilla HUD container's CanvasGroup: 0 while Doom mode hides it, 1 once it
        /// is restored.
        /// </summary>
        private static float HudAlpha(Round round) => round.HUDContainer.GetComponent<CanvasGroup>().alpha;

        /// <summary>
        /// Single throws unless exactly one DoomEffect exists across all volume profiles, so each
        /// call also checks that the effect was registered once; volumes without a shared profile
        /// are skipped.
        /// </summary>
        private static DoomEffect Effect() => Object.FindObjectsOfType<Volume>().Where(v => v.sharedProfile != null)
            .SelectMany(v => v.sharedProfile.components).OfType<DoomEffect>().Single();

        /// <summary>
        /// Child 1 of a letter is its glyph image and child 0 its shadow, as the text layout test
        /// shows.
        /// </summary>
        private static Vector2 Size(Transform letter) => ((RectTransform)letter.GetChild(1)).sizeDelta;

        [Fact]
        public void SpawnedScrapShotgunsAreCursedClonesFromTheLevelList()
        {
            // The clone appears in spawnableScrap exactly once, with rarity equal to the
            // configured weight. Spawn then yields three shotguns, every one cursed, with scrap
            // values between 80 and 139 inclusive, and the log reports that count.
            var round = Game.Start(Cursed);
            string log = Game.Run(round, "spawn");
            var entry = round.RoundManager.currentLevel.spawnableScrap.Single(s => s.spawnableItem == DoomScrapManager.DoomShotgunScrapItem);
            Assert.Equal(1000, entry.rarity);
            var guns = Object.FindObjectsOfType<ShotgunItem>();
            Assert.Equal(3, guns.Length);
            Assert.All(guns, g => Assert.True(g.GetComponent<DoomShotgunState>().IsCurseActive));
            Assert.All(guns, g => Assert.InRange(g.scrapValue, 80, 139));
            Assert.Contains("Marked 3 scrap-spawned Shotgun(s) as DOOM cursed.", log);
        }

        [Fact]
        public void MaxValueBelowMinGivesMinAndWeightZeroRemovesTheClone()
        {
            // A minimum of 300 above a maximum of 100 collapses the random range, so every gun
            // gets the same value, 120. Setting the weight to 0 and spawning again removes the
            // clone from spawnableScrap and adds no guns, leaving the count at 3.
            var round = Game.Start(Cursed, "ScrapSpawn.ScrapMinValue 300", "ScrapSpawn.ScrapMaxValue 100");
            round.Run("spawn");
            Assert.All(Object.FindObjectsOfType<ShotgunItem>(), g => Assert.Equal(120, g.scrapValue));
            round.Run("set ScrapSpawn.ScrapSpawnWeight 0", "spawn");
            Assert.DoesNotContain(round.RoundManager.currentLevel.spawnableScrap, s => s.spawnableItem == DoomScrapManager.DoomShotgunScrapItem);
            Assert.Equal(3, Object.FindObjectsOfType<ShotgunItem>().Length);
        }

        [Fact]
        public void ShotgunStartingInShipOrElevatorStartsLifted()
        {
            // Three uncursed guns are instantiated from itemsList[1], and only their flags differ.
            // The check needs a frame, hence the short wait: the ship-room gun ends with
            // CurseLifted, the elevator gun with CurseLiftedLastFrame, and the third stays cursed.
            var round = Game.Start();
            var prefab = round.StartOfRound.allItemsList.itemsList[1].spawnPrefab;
            var inShip = Object.Instantiate(prefab).GetComponent<ShotgunItem>();
            var inElevator = Object.Instantiate(prefab).GetComponent<ShotgunItem>();
            var outside = Object.Instantiate(prefab).GetComponent<ShotgunItem>();
            inShip.isInShipRoom = true;
            inElevator.isInElevator = true;
            round.Run("wait 0.1");
            Assert.True(inShip.GetComponent<DoomShotgunState>().CurseLifted);
            Assert.True(inElevator.GetComponent<DoomShotgunState>().CurseLiftedLastFrame);
            Assert.False(outside.GetComponent<DoomShotgunState>().CurseLifted);
        }

        [Fact]
        public void GrabStartsDoomModeAndDyingRestoresTheGame()
        {
            var round = Game.Start(Cursed);
            var player = round.LocalPlayer;
            // The arms object sits two parents above localArmsTransform; grabbing hides it and
            // dying shows it again.
            var arms = player.localArmsTransform.parent.parent.gameObject;
            round.Run("spawn", "grab");
            var gun = Held(round);
            var hud = DoomController.CurrentHUD;
            // Grabbing places the Doom HUD beside the vanilla HUD under the same parent and hides
            // the vanilla HUD and the gun's meshes. It also adds the only Light in the scene, sets
            // the far clip to 480 and raises the effect intensity to 1.
            Assert.True(DoomController.DoomRunning);
            Assert.Same(round.HUDContainer.transform.parent, hud.transform.parent);
            Assert.Equal(0f, HudAlpha(round));
            Assert.False(arms.activeSelf);
            Assert.False(gun.meshesVisible);
            Assert.Single(Object.FindObjectsOfType<Light>());
            Assert.Equal(480f, player.gameplayCamera.farClipPlane, 3);
            Assert.Equal(1f, Effect().intensity.value);

            // Dying by suffocation stops Doom mode and undoes each change: the far clip returns to
            // 400, the light is gone and the intensity drops to 0.
            string log = Game.Run(round, "die Suffocation");
            Assert.Contains("DOOM mode stopped.", log);
            Assert.False(DoomController.DoomRunning);
            // Unity's overloaded == reports a destroyed object as null, so this checks that the
            // HUD was destroyed; Assert.Null would test the raw reference instead.
            Assert.True(hud == null);
            Assert.Equal(1f, HudAlpha(round));
            Assert.True(arms.activeSelf);
            Assert.True(gun.meshesVisible);
            Assert.Empty(Object.FindObjectsOfType<Light>());
            Assert.Equal(400f, player.gameplayCamera.farClipPlane);
            Assert.Equal(0f, Effect().intensity.value);
        }

        [Fact]
        public void PocketingOrDestroyingTheGunStopsDoomMode()
        {
            var round = Game.StartDoom();
            var player = round.LocalPlayer;
            var gun = Held(round);
            // Filling another slot pockets the gun; the check runs before any frame.
            player.SwitchToItemSlot(1, Object.FindObjectsOfType<ShotgunItem>().First(g => g != gun));
            Assert.False(DoomController.DoomRunning);
            Assert.Equal(1f, HudAlpha(round));
            // Switching back to slot 0 restarts Doom mode at once. Destroying the gun afterwards
            // stops it again, with the HUD alpha and far clip restored.
            player.SwitchToItemSlot(0);
            Assert.True(DoomController.DoomRunning);
            Object.Destroy(gun.gameObject);
            Assert.False(DoomController.DoomRunning);
            Assert.Equal(1f, HudAlpha(round));
            Assert.Equal(400f, player.gameplayCamera.farClipPlane);
        }

        [Fact]
        public void HudShowsStatsFaceAndWalkingWhilePinningThePlayer()
        {
            // Health and armor are printed with a percent sign and the 100 shells without one, and
            // the face starts straight.
            var round = Game.StartDoom("Gameplay.StartingHealth 150");
            var player = round.LocalPlayer;
            var hud = DoomController.CurrentHUD;
            var camera = player.gameplayCamera.transform;
            Assert.Equal("150%", Round.Shown(hud.HealthText));
            Assert.Equal("100%", Round.Shown(hud.ArmorText));
            Assert.Equal("100", Round.Shown(hud.AmmoText));
            Assert.Equal("FaceStraight", hud.Face.sprite.name);

            // The face changes after damage only once a frame has run, so the test waits 0.1
            // seconds.
            player.DamagePlayer(30);
            round.Run("wait 0.1");
            Assert.Equal("FaceDamage", hud.Face.sprite.name);

            // Sprint meter and carry weight are set to 0.2 and 1.5 first, so the reset of both to
            // 1 during the walk is visible. The walk also sets the Walking flag and lets head bob
            // pull the camera below -0.3.
            player.sprintMeter = 0.2f;
            player.carryWeight = 1.5f;
            round.Run("walk 0.3");
            Assert.True(hud.ShotgunAnimator.GetBool("Walking"));
            Assert.True(camera.localPosition.y < -0.3f);
            Assert.Equal(1f, player.sprintMeter);
            Assert.Equal(1f, player.carryWeight);

            // With head bob off, the camera's local height stays at exactly 0 during the same
            // walk.
            round.Run("set Camera.EnableHeadBob false", "walk 0.3");
            Assert.Equal(0f, camera.localPosition.y);
        }

        [Fact]
        public void DoomShotSpendsShellsAndKillsEnemiesInFrontButNotBehindWallOrSandworms()
        {
            var round = Game.StartDoom();
            var hud = DoomController.CurrentHUD;
            var enemies = round.RoundManager.SpawnedEnemies.ToList();
            // A SandWormAI is built by hand on the enemy layer at (0.5, 0, 5) with a 1 by 2 by 1
            // box collider. The shot must leave it alive, like enemies[2], while enemies 0 and 1
            // die.
            var worm = new GameObject("SandWorm") { layer = Round.EnemyLayer };
            worm.transform.position = new Vector3(0.5f, 0f, 5f);
            var box = worm.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 1f, 0f);
            box.size = new Vector3(1f, 2f, 1f);
            var wormAI = worm.AddComponent<SandWormAI>();
            wormAI.enemyType = ScriptableObject.CreateInstance<EnemyType>();

            // One shot spends two of the 100 shells, showing 98, and plays the SuperShotgun sound.
            round.Run("shoot");
            Assert.Equal("98", Round.Shown(hud.AmmoText));
            Assert.True(hud.SuperShotgun.Audio.isPlaying);
            Assert.True(enemies[0].isEnemyDead);
            Assert.True(enemies[1].isEnemyDead);
            Assert.False(enemies[2].isEnemyDead);
            Assert.False(wormAI.isEnemyDead);
        }

        [Fact]
        public void ShotNeedsTwoShellsAndTheCooldown()
        {
            // Traced from 5 shells: the first shot leaves 3 and an immediate second is refused by
            // the cooldown. A third leaves 1, and after waiting 2 seconds a shot with a single
            // shell left is refused, so RemainingShells stays 1.
            var round = Game.StartDoom("Gameplay.StartingShells 5");
            var hud = DoomController.CurrentHUD;
            round.Run("shoot");
            Assert.Equal("3", Round.Shown(hud.AmmoText));
            round.Run("shoot");
            Assert.Equal("3", Round.Shown(hud.AmmoText));
            round.Run("shoot");
            Assert.Equal("1", Round.Shown(hud.AmmoText));
            round.Run("wait 2", "shoot");
            Assert.Equal("1", Round.Shown(hud.AmmoText));
            Assert.Equal(1, DoomController.ActiveState.RemainingShells);
        }

        [Fact]
        public void PeerShotKillsLocalPlayerOnlyWithinRangeConeAndClearLine()
        {
            var round = Game.Start();
            var player = round.LocalPlayer;
            // The local player stands at z 10, and peer shots arrive through SendDoomShotgun with
            // a sender id, an origin and a direction. The first four do not kill: one from x 5
            // beside the line, one from 12 units back, one facing back from z 17, and one sent
            // with id 0 from the point that later kills.
            player.transform.position = new Vector3(0f, 0f, 10f);
            var forward = new Vector3(0f, 0f, 1f);
            DoomNetwork.SendDoomShotgun(1, new Vector3(5f, 1.6f, 5f), forward);
            DoomNetwork.SendDoomShotgun(1, new Vector3(0f, 1.6f, -2f), forward);
            DoomNetwork.SendDoomShotgun(1, new Vector3(0f, 1.6f, 17f), new Vector3(0f, 0f, -1f));
            DoomNetwork.SendDoomShotgun(0, new Vector3(0f, 1.6f, 5f), forward);
            Assert.False(player.isPlayerDead);
            // Only sender 1 firing forward from z 5, 5 units short of the player, kills, and the
            // cause is recorded as Gunshots.
            DoomNetwork.SendDoomShotgun(1, new Vector3(0f, 1.6f, 5f), forward);
            Assert.True(player.isPlayerDead);
            Assert.Equal(CauseOfDeath.Gunshots, player.causeOfDeath);
        }

        [Fact]
        public void VanillaFiringIsBlockedInDoomModeButPlainShotgunFires()
        {
            var round = Game.Start(Cursed);
            round.Run("spawn");
            // The uncursed gun is instantiated at the origin and is the one the grab takes. Firing
            // it without Doom mode leaves shellsLoaded at 1, so vanilla firing still works.
            var plain = Object.Instantiate(round.StartOfRound.allItemsList.itemsList[1].spawnPrefab, Vector3.zero, Quaternion.identity).GetComponent<ShotgunItem>();
            round.Run("grab", "shoot");
            Assert.Same(plain, Held(round));
            Assert.False(DoomController.DoomRunning);
            Assert.Equal(1, plain.shellsLoaded);

            // Scroll to a free slot and grab a cursed gun. With Doom mode running, the vanilla
            // left and right interacts and the shot leave the one loaded shell in place and safety
            // off.
            round.Run("scroll", "grab");
            var gun = Held(round);
            Assert.True(DoomController.DoomRunning);
            gun.shellsLoaded = 1;
            gun.ItemInteractLeftRight(true);
            gun.ItemInteractLeftRight(false);
            round.Run("shoot");
            Assert.Equal(1, gun.shellsLoaded);
            Assert.False(gun.safetyOn);
        }

        [Fact]
        public void PixelFilterRendersLiveSettingsAndStaysOffWhenDisabled()
        {
            var round = Game.StartDoom();
            var effect = Effect();
            var material = DoomAssets.DoomPostProcessMaterial;
            // Defaults give intensity 1 and a width of 800, and the render pipeline's last command
            // buffer holds a draw with the material.
            Assert.Equal(1f, effect.intensity.value);
            Assert.Equal(800f, material.GetFloat("_Width"));
            Assert.Contains(HDRenderPipeline.LastCommandBuffer.Draws, d => d.material == material);

            // Set commands reach the material's _Width and _Intensity directly, without restarting
            // Doom mode.
            round.Run("set Visuals.PixelFilterWidth 400", "set Visuals.PixelFilterIntensity 0.5");
            Assert.Equal(400f, material.GetFloat("_Width"));
            Assert.Equal(0.5f, material.GetFloat("_Intensity"));

            // Disabling the shader zeroes the intensity and empties the draws while Doom mode
            // keeps running.
            round.Run("set Visuals.EnablePixelShader false");
            Assert.True(DoomController.DoomRunning);
            Assert.Equal(0f, effect.intensity.value);
            Assert.Empty(HDRenderPipeline.LastCommandBuffer.Draws);
        }

        [Fact]
        public void HudTextLaysOutFontLettersWithShadows()
        {
            Game.StartDoom();
            var text = DoomController.CurrentHUD.HealthText;
            // Default health prints as 100%, which is four letters. '1' measures 28 by 32 and '%'
            // 32 by 32, so each letter's size comes from its glyph.
            Assert.Equal(4, text.transform.childCount);
            var one = text.transform.GetChild(0);
            Assert.Same(text.Font.GetSprite('1'), one.GetChild(1).GetComponent<Image>().sprite);
            Assert.Equal(new Vector2(28f, 32f), Size(one));
            Assert.Equal(new Vector2(32f, 32f), Size(text.transform.GetChild(3)));
            // The shadow is active, reuses the glyph sprite and sits offset by (2, -2).
            var shadow = one.GetChild(0).GetComponent<Image>();
            Assert.True(shadow.gameObject.activeSelf);
            Assert.Same(text.Font.GetSprite('1'), shadow.sprite);
            Assert.Equal(new Vector2(2f, -2f), shadow.rectTransform.anchoredPosition);
        }

        [Fact]
        public void DoomTextKeepsBlankSlotsAndTrims()
        {
            // A DoomText is built from scratch with the HUD prefab's font. Layout happens on a
            // frame, hence RunFrame after each text change.
            Game.Start();
            var go = new GameObject("Text");
            go.AddComponent<RectTransform>().sizeDelta = new Vector2(100f, 40f);
            go.AddComponent<HorizontalLayoutGroup>();
            var text = go.AddComponent<DoomText>();
            text.Font = DoomAssets.DoomHUDPrefab.GetComponent<DoomHUD>().HealthText.Font;
            text.Shadow = true;
            text.Text = "4x2";
            EngineLoop.RunFrame();
            // 'x' has no glyph, so it keeps a blank slot, shown as a space, whose image is
            // disabled and whose shadow is inactive.
            Assert.Equal("4 2", Round.Shown(text));
            var blank = go.transform.GetChild(1);
            Assert.False(blank.GetChild(1).GetComponent<Image>().enabled);
            Assert.False(blank.GetChild(0).gameObject.activeSelf);

            // Setting a shorter text trims the extra letter objects down to one.
            text.Text = "9";
            EngineLoop.RunFrame();
            Assert.Equal(1, go.transform.childCount);
            Assert.Equal("9", Round.Shown(text));
        }
    }
}
