/*
 * Checks plugin loading: the config file written to disk, the asset bundle, the post-process
 * registration and the Harmony patch. A separate host process without the bundle then shows the
 * failure being logged while the plugin keeps running.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using ShotGunDoom;
using ShotGunDoom.Assets;
using ShotGunDoom.PostProcessing;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadWritesConfigLoadsAssetsRegistersEffectAndPatches()
        {
            Game.Start();
            string[] config = File.ReadAllLines(Path.Combine("BepInEx", "config", Plugin.ModGUID + ".cfg"));
            // The config holds 23 settings, each written as a non-comment key = value line with
            // exactly one ## description line.
            Assert.Equal(23, config.Count(l => l.Contains(" = ") && !l.StartsWith("#")));
            Assert.Equal(23, config.Count(l => l.StartsWith("## ")));
            Assert.Contains("# Acceptable value range: From 320 to 1920", config);
            Assert.True(DoomAssets.IsLoaded);
            Assert.Contains(typeof(DoomEffect).AssemblyQualifiedName, HDRenderPipelineGlobalSettings.instance.afterPostProcessCustomPostProcesses);
            Assert.Contains(Plugin.ModGUID, Harmony.GetPatchInfo(typeof(ShotgunItem).GetMethod("Update")).Owners);
        }

        [Fact]
        public void MissingBundleIsLoggedAndTheModStaysUp()
        {
            // A copy of the build without its Assets folder.
            string build = Directory.CreateTempSubdirectory().FullName;
            // Only the listed binaries are copied to a fresh temp folder, so the host starts
            // without an Assets folder. Port + 1 keeps it off the port used by the in-test host.
            foreach (string file in new[] { "0Harmony.dll", "Example.dll", "Example.deps.json", "Example.runtimeconfig.json", "ShotGunDoom.dll", "Stubs.dll" })
                File.Copy(Path.Combine(System.AppContext.BaseDirectory, file), Path.Combine(build, file));
            using var host = Game.Example(build, $"host {Game.Port + 1}");
            host.StandardInput.WriteLine("set ScrapSpawn.ScrapSpawnWeight 1000");
            host.StandardInput.WriteLine("spawn");
            host.StandardInput.WriteLine("grab");
            // Closing stdin ends the command list, and stdout is read to the end before
            // WaitForExit so that a full pipe cannot stall the child.
            host.StandardInput.Close();
            string[] output = host.StandardOutput.ReadToEnd().Split('\n');
            Assert.True(host.WaitForExit(10000));
            // The bundle error is logged and the plugin still reports loading. Grabbing a cursed
            // gun logs that Doom mode cannot start, and the last status line for the held cursed
            // gun begins with doom=off.
            Assert.Contains(output, l => l.StartsWith("[Error  :ShotGunDoom] AssetBundle 'shotgundoomassets' not found"));
            Assert.Contains(output, l => l.Contains("loaded successfully"));
            Assert.Contains("[Error  :ShotGunDoom] Cannot start Doom mode: DoomAssets not loaded.", output);
            Assert.StartsWith("doom=off", output.Last(l => l.Contains(" held=Shotgun cursed ")));
        }
    }
}
