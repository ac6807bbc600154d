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
            var round = Game.Start();
            string bundle = Path.Combine("Assets", "shotgundoomassets");
            File.Move(bundle, bundle + ".away");
            var log = new StringWriter();
            var console = System.Console.Out;
            System.Console.SetOut(log);
            try
            {
                DoomAssets.Load();
            }
            finally
            {
                System.Console.SetOut(console);
                File.Move(bundle + ".away", bundle);
            }
            Assert.Contains("[Error  :ShotGunDoom] AssetBundle 'shotgundoomassets' not found", log.ToString());
            round.Run("wait 1");
            Assert.Contains("doom=off", round.Status());
        }
    }
}
