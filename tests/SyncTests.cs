/*
 * Checks configuration sync. In the first test a second process joins the in-test host and is
 * watched through its output; the others call ModConfig and NetworkManager directly in one
 * process. While a snapshot from the host is held it overrides local synced values, and network
 * shutdown drops it.
 */
using System;
using System.Linq;
using System.Text;
using Example;
using ShotGunDoom.Config;
using ShotGunDoom.Core;
using Unity.Netcode;
using Xunit;

namespace Tests
{
    public class SyncTests
    {
        /// <summary>
        /// A client process joins this host: it takes the host's synced settings on connect and on
        /// change, the host's shot reaches it, its lift reaches the host, and it falls back to its
        /// own settings when the host stops.
        /// </summary>
        [Fact]
        public void ClientTakesHostConfigAndShotsAndLiftsCrossPeers()
        {
            var round = Game.Start("Visuals.PixelFilterWidth 400", "Gameplay.StartingHealth 150", "ScrapSpawn.ScrapSpawnWeight 1000");
            round.Run("spawn");
            using var client = Game.Example(AppContext.BaseDirectory, $"client {Game.Port}");
            var output = new StringBuilder();
            // Output events arrive on another thread, so the buffer is locked both when appending
            // and when reading.
            client.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            client.BeginOutputReadLine();

            // Polls for up to 30 seconds. Each pass resends the command to the client and steps
            // the host by 0.25 seconds, so both sides advance until the expected text appears.
            void Until(string expected, string command)
            {
                var deadline = DateTime.Now.AddSeconds(30);
                while (true)
                {
                    string shown;
                    lock (output) shown = output.ToString();
                    if (shown.Contains(expected)) return;
                    Assert.True(DateTime.Now < deadline, $"client never showed '{expected}':\n{shown}");
                    client.StandardInput.WriteLine(command);
                    Round.Step(0.25f);
                }
            }

            client.StandardInput.WriteLine("set ScrapSpawn.ScrapSpawnWeight 1000");
            // The client sets its own width to 1000, so seeing 400 proves the host's value wins;
            // health 150 shows the same for gameplay settings.
            client.StandardInput.WriteLine("set Visuals.PixelFilterWidth 1000");
            Until("Synced config received from host: Shader=True (400px", "wait 0.1");
            client.StandardInput.WriteLine("spawn");
            client.StandardInput.WriteLine("grab");
            Until("doom=[150% 100% 100", "wait 0.1");
            Until("width=400 far=480", "wait 0.1");

            // The host changing ViewDistanceMultiplier to 2 reaches the client's running Doom mode
            // as a far clip of 800.
            Round.Set("Visuals.ViewDistanceMultiplier", "2");
            Until("far=800", "wait 0.1");

            int cursed = UnityEngine.Object.FindObjectsOfType<DoomShotgunState>().Count(s => s.IsCurseActive);
            // The host's shot costs the client's curse 10 armor, from 100% to 90%. The client then
            // sends ship until it reports lifted, and after half a second the host counts one
            // fewer active curse.
            round.Run("grab", "shoot");
            Until("doom=[150% 90%", "wait 0.1");
            Until("lifted", "ship");
            Round.Step(0.5f);
            Assert.Equal(cursed - 1, UnityEngine.Object.FindObjectsOfType<DoomShotgunState>().Count(s => s.IsCurseActive));

            round.Quit();
            // Once the host quits, the client falls back to its own settings.
            Until("reverted to local client config", "wait 0.1");
            client.StandardInput.WriteLine("quit");
            Assert.True(client.WaitForExit(10000));
        }

        /// <summary>
        /// A held snapshot wins for synced settings, an empty host list means no exclusions, and the
        /// network stopping drops the snapshot.
        /// </summary>
        [Fact]
        public void SnapshotWinsForSyncedSettingsOnlyUntilTheNetworkStops()
        {
            Game.Start();
            var host = ModConfig.CreateLocalSnapshot();
            host.PixelFilterWidth = 640f;
            // An empty ExcludedEnemies in the snapshot is applied as is, so an empty host list is
            // not replaced by the local one.
            host.ExcludedEnemies = string.Empty;
            ModConfig.ApplySynced(host);
            Assert.Equal(640f, ModConfig.ActivePixelFilterWidth);
            Assert.Equal(string.Empty, ModConfig.ActiveExcludedEnemies);

            // Shutdown clears Synced, and the width returns to the local 800.
            NetworkManager.Singleton.Shutdown();
            Assert.Null(ModConfig.Synced);
            Assert.Equal(800f, ModConfig.ActivePixelFilterWidth);
        }

        [Fact]
        public void HostSettingChangeAppliesAtOnceInDoomMode()
        {
            var round = Game.Start("ScrapSpawn.ScrapSpawnWeight 1000");
            round.Run("spawn", "grab");
            // Host changes apply to the running Doom mode at once: a far clip of 480 becomes 800,
            // and disabling the Doom light removes it from the scene.
            Assert.Equal(480f, round.LocalPlayer.gameplayCamera.farClipPlane, 3);
            Round.Set("Visuals.ViewDistanceMultiplier", "2");
            Assert.Equal(800f, round.LocalPlayer.gameplayCamera.farClipPlane, 3);
            Round.Set("Visuals.EnableDoomLight", "false");
            Assert.Null(UnityEngine.Object.FindObjectsOfType<UnityEngine.Light>().FirstOrDefault());
        }
    }
}
