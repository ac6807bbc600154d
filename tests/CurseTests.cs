/*
 * Drives a started round through console commands and direct field changes to check what the curse
 * does while its shotgun is carried. It covers armor and health absorbing hits, the gun locked in
 * hand, pitch clamping, enemy waves and their targets, music, cleanup at round end or network
 * shutdown, and ladder visibility. Each test builds a fresh Round through Game.Start or
 * Game.StartDoom, whose string arguments set configuration entries before the round starts.
 * round.Run then feeds commands in order, so each assertion sees the state the earlier commands
 * left. DoomController.ActiveState and CurrentHUD stand for the gun the local player carries.
 */
using System.Linq;
using Example;
using ShotGunDoom.Core;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Jobs 6-11, 15 and 16: what the active curse does to its carrier and the round.</summary>
    public class CurseTests
    {
        // The round places five enemies of its own first; the curse's waves follow.
        private static EnemyAI[] Waves(Round round) => round.RoundManager.SpawnedEnemies.Skip(5).ToArray();

        /// <summary>
        /// Unity reports localEulerAngles.x in the range 0 to 360, so angles above 180 are folded
        /// back to negative: 340 becomes -20 and 20 stays 20. This lets the clamp tests compare
        /// directly against plus or minus 20.
        /// </summary>
        private static float Pitch(Round round)
        {
            float x = round.LocalPlayer.gameplayCamera.transform.localEulerAngles.x;
            return x > 180f ? x - 360f : x;
        }

        // The other peer's player picks up another of the cursed guns.
        private static DoomShotgunState GrabOtherCursedGun(Round round)
        {
            // Players[1] takes the next grabbable object, and the assertion fails the calling test
            // early if that gun's curse is not active, so later checks never run against an
            // uncursed gun.
            round.Players[1].BeginGrabObject();
            var state = DoomShotgunState.TryGet(round.Players[1].currentlyHeldObjectServer);
            Assert.True(state.IsCurseActive);
            return state;
        }

        // Job 6
        [Fact]
        public void CurseTakesTheHitInsteadOfThePlayer()
        {
            // A 30-point hurt costs the curse 5 armor and nothing else: the carrier's own health
            // stays at 100 and the HUD armor text already reads 95%.
            var round = Game.StartDoom();
            round.Run("hurt 30");
            Assert.Equal(95, DoomController.ActiveState.Armor);
            Assert.Equal(100, DoomController.ActiveState.Health);
            Assert.Equal("95%", Round.Shown(DoomController.CurrentHUD.ArmorText));
            Assert.Equal(100, round.LocalPlayer.health);
            Assert.False(round.LocalPlayer.isPlayerDead);
        }

        /// <summary>
        /// The hurt amount does not set the charge, because hurt 30 above and hurt 50 here both
        /// cost 5. Traced: armor 3 takes 3 of the 5, leaving 0 armor and 98 health; then 98 - 10 =
        /// 88, 88 - 15 = 73 and 73 - 15 = 58, with the player and Doom mode both still alive.
        /// </summary>
        [Fact]
        public void EachKindOfHitCostsItsShareArmorFirst()
        {
            // Fall free, hit 5 (3 armor, then 2 health), death 10, giant 15, dog 15.
            var round = Game.StartDoom("Gameplay.StartingArmor 3");
            var state = DoomController.ActiveState;
            round.Run("fall 50");
            Assert.Equal((3, 100), (state.Armor, state.Health));
            round.Run("hurt 50");
            Assert.Equal((0, 98), (state.Armor, state.Health));
            round.Run("die Bludgeoning");
            Assert.Equal(88, state.Health);
            round.Run("giant");
            Assert.Equal(73, state.Health);
            round.Run("dog");
            Assert.Equal(58, state.Health);
            Assert.False(round.LocalPlayer.isPlayerDead);
            Assert.True(DoomController.DoomRunning);
        }

        /// <summary>
        /// Suffocation kills outright, and any cause kills outright while shipIsLeaving is set. In
        /// both cases Doom mode ends and armor stays at 100, so no charge is taken for these
        /// deaths.
        /// </summary>
        [Fact]
        public void BypassCausesKillAtOnceAndEndDoomMode()
        {
            // Bludgeoning stands for any cause while the ship leaves without the player.
            foreach (string cause in new[] { "Suffocation", "Bludgeoning" })
            {
                var round = Game.StartDoom();
                var state = DoomController.ActiveState;
                // Only the Bludgeoning pass sets shipIsLeaving, because without it Bludgeoning is
                // absorbed for 10, as the test above shows.
                round.StartOfRound.shipIsLeaving = cause == "Bludgeoning";
                round.Run("die " + cause);
                Assert.True(round.LocalPlayer.isPlayerDead, cause);
                Assert.False(DoomController.DoomRunning, cause);
                Assert.Equal(100, state.Armor);
            }
        }

        /// <summary>
        /// With 10 health and no armor every case ends at exactly 0: two hurts at 5 each, one death
        /// at 10, or one giant or dog hit at 15, which stops at 0 rather than -5. The first command
        /// names the failing case in the assertion message.
        /// </summary>
        [Fact]
        public void HitThatDrainsTheCurseKillsAndEndsDoomMode()
        {
            foreach (var commands in new[] { new[] { "hurt 1", "hurt 1" }, new[] { "die Bludgeoning" }, new[] { "giant" }, new[] { "dog" } })
            {
                var round = Game.StartDoom("Gameplay.StartingHealth 10", "Gameplay.StartingArmor 0");
                var state = DoomController.ActiveState;
                round.Run(commands);
                Assert.Equal(0, state.Health);
                Assert.True(round.LocalPlayer.isPlayerDead, commands[0]);
                Assert.False(DoomController.DoomRunning, commands[0]);
            }
        }

        /// <summary>
        /// Doom mode is not running on the local peer here. The dog is put in behaviour state 3 and
        /// collides with Players[1], who carries a cursed gun; the bite neither kills that player
        /// nor costs that gun any armor.
        /// </summary>
        [Fact]
        public void DogBiteOnAnotherCursedCarrierIsBlockedWithoutCharge()
        {
            var round = Game.Start("ScrapSpawn.ScrapSpawnWeight 1000");
            round.Run("spawn");
            var other = GrabOtherCursedGun(round);
            round.Dog.currentBehaviourStateIndex = 3;
            round.Dog.OnCollideWithPlayer(round.Players[1].playerCollider);
            Assert.False(round.Players[1].isPlayerDead);
            Assert.Equal(100, other.Armor);
        }

        // Job 7
        [Fact]
        public void CursedGunCannotBeDroppedOrScrolledAway()
        {
            // Both drop and scroll are swallowed while Doom mode runs: the same gun stays held in
            // slot 0 and Doom mode keeps running.
            var round = Game.StartDoom();
            var gun = round.LocalPlayer.currentlyHeldObjectServer;
            round.Run("drop", "scroll");
            Assert.Same(gun, round.LocalPlayer.currentlyHeldObjectServer);
            Assert.Equal(0, round.LocalPlayer.currentItemSlot);
            Assert.True(DoomController.DoomRunning);
        }

        [Fact]
        public void SlotSwitchAndGrabIntoAnotherSlotAreBlocked()
        {
            var round = Game.StartDoom();
            var player = round.LocalPlayer;
            var gun = player.currentlyHeldObjectServer;
            // The switch to slot 1 is refused, so the slot index stays 0.
            player.SwitchToItemSlot(1);
            Assert.Equal(0, player.currentItemSlot);
            // The stand-in grabs into the current slot only: point it at a free one.
            player.currentItemSlot = 1;
            // With empty slot 1 selected, grab still leaves that slot empty and the cursed gun in
            // hand, so grabbing cannot move the player off the gun either.
            round.Run("grab");
            Assert.Null(player.ItemSlots[1]);
            Assert.Same(gun, player.currentlyHeldObjectServer);
        }

        // Job 8
        [Fact]
        public void ClampKeepsPitchWithinTwentyDegrees()
        {
            // Look 60 stops at 20 and look -100 stops at -20. The precision of 3 compares to three
            // decimal places, since the angle comes back through Euler conversion.
            var round = Game.StartDoom("Camera.ClampCameraPitch true");
            round.Run("look 60");
            Assert.Equal(20f, Pitch(round), 3);
            round.Run("look -100");
            Assert.Equal(-20f, Pitch(round), 3);
        }

        [Fact]
        public void WithoutClampThePitchIsLeft()
        {
            // Default settings leave the clamp off, so the same look 60 ends at 60.
            var round = Game.StartDoom();
            round.Run("look 60");
            Assert.Equal(60f, Pitch(round), 3);
        }

        // Job 9
        [Fact]
        public void ShipLiftsCurseStopsDoomAndKillsTheWaves()
        {
            // Waves is read before ship, so the test holds the enemies spawned while the curse was
            // active. After the lift all of them are dead, while SpawnedEnemies[0], one of the
            // round's own five, lives on.
            var round = Game.StartDoom();
            var state = DoomController.ActiveState;
            var waves = Waves(round);
            Assert.NotEmpty(waves);
            round.Run("ship");
            Assert.False(state.IsCurseActive);
            Assert.False(DoomController.DoomRunning);
            Assert.All(waves, e => Assert.True(e.isEnemyDead));
            Assert.False(round.RoundManager.SpawnedEnemies[0].isEnemyDead);
        }

        [Fact]
        public void LiftedGunStartsNothingAndWavesDieWithTheLastCarrier()
        {
            // Ship lifts the local curse while Players[1] still carries a cursed gun. Dropping the
            // lifted gun outside and grabbing it again puts it back in hand without restarting
            // Doom mode, and the waves stay alive because a carrier remains.
            var round = Game.StartDoom();
            GrabOtherCursedGun(round);
            var gun = round.LocalPlayer.currentlyHeldObjectServer;
            round.Run("ship", "drop", "outside", "grab");
            Assert.Same(gun, round.LocalPlayer.currentlyHeldObjectServer);
            Assert.False(DoomController.DoomRunning);
            var waves = Waves(round);
            Assert.NotEmpty(waves);
            Assert.All(waves, e => Assert.False(e.isEnemyDead));
            // Putting the last carrier in the ship room is enough for every wave to be dead within
            // one second of waiting; Waves is re-read so any wave spawned meanwhile is checked
            // too.
            round.Players[1].isInHangarShipRoom = true;
            round.Run("wait 1");
            Assert.All(Waves(round), e => Assert.True(e.isEnemyDead));
        }

        // Job 10
        [Fact]
        public void WavesSpawnOutsideAndAtVentsAndChaseTheCarrier()
        {
            var round = Game.StartDoom();
            var player = round.LocalPlayer;
            // Right after the start there is exactly one wave, and the round's own first enemy
            // already targets the carrier. Going inside and waiting 5 seconds adds a second wave,
            // placed exactly on a vent's floor node and targeting the same player.
            Assert.Single(Waves(round));
            Assert.Same(player, round.RoundManager.SpawnedEnemies[0].targetPlayer);
            round.Run("inside", "wait 5");
            Assert.Equal(2, Waves(round).Length);
            var inside = Waves(round)[1];
            Assert.Contains(round.RoundManager.allEnemyVents, v => v.floorNode.position == inside.transform.position);
            Assert.Same(player, inside.targetPlayer);
        }

        [Fact]
        public void WavesStayAwayFromDenialAndStopAtTheCaps()
        {
            // A 1-second interval over 12 seconds would allow more than 10 outside spawns, so
            // exactly 10 shows the outside cap. Each of them keeps at least 16 units from the
            // first spawn denial point. Inside, 5 more seconds add only one, the inside cap of 1.
            var round = Game.StartDoom("Gameplay.MaxOutsideEnemies 10", "Gameplay.MaxInsideEnemies 1", "Gameplay.WaveSpawnInterval 1");
            round.Run("wait 12");
            var denial = round.RoundManager.spawnDenialPoints[0].transform.position;
            Assert.Equal(10, Waves(round).Length);
            Assert.All(Waves(round), e => Assert.True(Vector3.Distance(e.transform.position, denial) >= 16f));
            round.Run("inside", "wait 5");
            Assert.Equal(11, Waves(round).Length);
        }

        [Fact]
        public void WavesOffSpawnNoneButAggroStays()
        {
            // Disabling waves stops spawning but not targeting: after 6 seconds no wave exists,
            // yet the round's first enemy still chases the carrier.
            var round = Game.StartDoom("Gameplay.EnableEnemyWaves false");
            round.Run("wait 6");
            Assert.Empty(Waves(round));
            Assert.Same(round.LocalPlayer, round.RoundManager.SpawnedEnemies[0].targetPlayer);
        }

        [Fact]
        public void ExcludedEnemiesNeitherSpawnNorChase()
        {
            var round = Game.StartDoom("Gameplay.WaveSpawnInterval 1");
            // By enemyName, by EnemyType asset name, by EnemyAI class name.
            round.Run("set Gameplay.ExcludedEnemies Hoarding bug, SandSpider, ForestGiantAI");
            // The targets of the round's five enemies are cleared first, so after one second only
            // the ones the curse retargets point at the player. Only indices 0 and 3 do, which
            // leaves three excluded, one for each of the three list entries, each matched by a
            // different kind of name.
            var enemies = round.RoundManager.SpawnedEnemies.Take(5).ToArray();
            foreach (var e in enemies)
            {
                e.targetPlayer = null;
            }
            round.Run("wait 1");
            Assert.Equal(new[] { true, false, false, true, false }, enemies.Select(e => e.targetPlayer == round.LocalPlayer));
            // Only waves spawned after going inside are checked, and every one must be a Crawler,
            // so exclusion also applies when a wave picks its enemy type.
            int before = Waves(round).Length;
            round.Run("inside", "wait 10");
            var inside = Waves(round).Skip(before).ToArray();
            Assert.NotEmpty(inside);
            Assert.All(inside, e => Assert.Equal("Crawler", e.enemyType.enemyName));
        }

        [Fact]
        public void EnemiesChaseOnlyCarriersInTheirOwnArea()
        {
            // Players[1] holds a second cursed gun outside at x 95 while the local player goes
            // inside. The round's first enemy, which is outside, picks Players[1], and every wave
            // at a vent picks the local player even though Players[1] is nearer the vents.
            var round = Game.StartDoom("Gameplay.WaveSpawnInterval 1");
            GrabOtherCursedGun(round);
            // The other carrier stands nearer to the vents, but outside.
            round.Players[1].transform.position = new Vector3(95f, 0f, 0f);
            round.Run("inside", "wait 3");
            Assert.Same(round.Players[1], round.RoundManager.SpawnedEnemies[0].targetPlayer);
            var atVents = Waves(round).Where(e => round.RoundManager.allEnemyVents.Any(v => v.floorNode.position == e.transform.position)).ToArray();
            Assert.NotEmpty(atVents);
            Assert.All(atVents, e => Assert.Same(round.LocalPlayer, e.targetPlayer));
        }

        // Job 11
        [Fact]
        public void MusicPlaysWhileCarriedAndFadesOnLift()
        {
            // While the gun is carried, ActiveAudio plays at the configured 0.4 and InactiveAudio
            // is silent. After ship the music keeps playing with its pitch strictly between 0.01
            // and 0.99, and three seconds later it has stopped.
            var round = Game.StartDoom("Audio.MusicVolume 0.4");
            var state = DoomController.ActiveState;
            Assert.True(state.ActiveAudio.isPlaying);
            Assert.Equal(0.4f, state.ActiveAudio.volume);
            Assert.False(state.InactiveAudio.isPlaying);
            round.Run("ship");
            Assert.True(state.ActiveAudio.isPlaying);
            Assert.InRange(state.ActiveAudio.pitch, 0.01f, 0.99f);
            round.Run("wait 3");
            Assert.False(state.ActiveAudio.isPlaying);
        }

        [Fact]
        public void GroundMusicOnlyWhenEnabledEachAtItsVolume()
        {
            // Every spawned gun plays InactiveAudio at 0.3 while on the ground, and grabbing one
            // swaps that gun to ActiveAudio at 0.6. Settings act as soon as they are set: ground
            // music off silences every InactiveAudio but leaves the held music playing, and only
            // EnableMusic false stops that.
            var round = Game.Start("ScrapSpawn.ScrapSpawnWeight 1000", "Audio.PlayGroundMusic true", "Audio.InactiveMusicVolume 0.3", "Audio.MusicVolume 0.6");
            round.Run("spawn");
            var states = Object.FindObjectsOfType<DoomShotgunState>();
            Assert.All(states, s => Assert.Equal((true, 0.3f, false), (s.InactiveAudio.isPlaying, s.InactiveAudio.volume, s.ActiveAudio.isPlaying)));
            round.Run("grab");
            var held = DoomController.ActiveState;
            Assert.Equal((false, true, 0.6f), (held.InactiveAudio.isPlaying, held.ActiveAudio.isPlaying, held.ActiveAudio.volume));
            round.Run("set Audio.PlayGroundMusic false");
            Assert.All(states, s => Assert.False(s.InactiveAudio.isPlaying));
            Assert.True(held.ActiveAudio.isPlaying);
            round.Run("set Audio.EnableMusic false");
            Assert.False(held.ActiveAudio.isPlaying);
        }

        // Job 15
        [Fact]
        public void RoundEndStopsDoomAndResetsTheSpawner()
        {
            // An outside cap of 1 and a 60-second interval mean the timer cannot produce a second
            // wave during the test, so the second wave after endround can only come from the
            // reset.
            var round = Game.StartDoom("Gameplay.MaxOutsideEnemies 1", "Gameplay.WaveSpawnInterval 60");
            Assert.Single(Waves(round));
            round.Run("endround");
            Assert.False(DoomController.DoomRunning);
            // Counts and timer start over, so the carrier still outside draws a new wave at once.
            Assert.Equal(2, Waves(round).Length);
        }

        [Fact]
        public void NetworkShutdownStopsDoomAndResetsTheSpawner()
        {
            var round = Game.StartDoom("Gameplay.MaxOutsideEnemies 1", "Gameplay.WaveSpawnInterval 60");
            Assert.Single(Waves(round));
            // Quit shuts the network down and stops Doom mode. Connect(true) reports success, and
            // the reconnected round spawns a fresh wave at once, showing the same reset as round
            // end.
            round.Quit();
            Assert.False(DoomController.DoomRunning);
            Assert.True(round.Connect(true));
            Assert.Equal(2, Waves(round).Length);
        }

        // Job 16
        [Fact]
        public void LadderExitKeepsTheCursedGunHidden()
        {
            // Leaving a ladder must not bring back the meshes of a gun whose curse is active; once
            // the curse is lifted by ship, the same exit shows them again.
            var round = Game.StartDoom();
            round.Run("ladder");
            Assert.False(round.LocalPlayer.currentlyHeldObjectServer.meshesVisible);
        }

        [Fact]
        public void LadderExitShowsALiftedGun()
        {
            var round = Game.StartDoom();
            round.Run("ship", "ladder");
            Assert.True(round.LocalPlayer.currentlyHeldObjectServer.meshesVisible);
        }

        [Fact]
        public void ThreatVelocityWithoutAgentIsZero()
        {
            // With agent set to null, GetThreatVelocity through IVisibleThreat returns
            // Vector3.zero for both the giant and the dog instead of reading the agent.
            var round = Game.Start();
            round.Giant.agent = null;
            round.Dog.agent = null;
            Assert.Equal(Vector3.zero, ((IVisibleThreat)round.Giant).GetThreatVelocity());
            Assert.Equal(Vector3.zero, ((IVisibleThreat)round.Dog).GetThreatVelocity());
        }
    }
}
