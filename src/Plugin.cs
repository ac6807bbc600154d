/*
 * Entry point that BepInEx runs when the plugin loads. Awake publishes the plugin instance and
 * logger as statics, then binds config, loads assets, registers the post-process effect, applies
 * the Harmony patches in the assembly and starts networking, in that order.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using ShotGunDoom.Assets;
using ShotGunDoom.Config;
using ShotGunDoom.PostProcessing;
using ShotGunDoom.Network;

namespace ShotGunDoom
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGUID = "com.shotgundoom.mod";
        public const string ModName = "ShotGunDoom";
        public const string ModVersion = "1.0.2";

        private Harmony _harmony;
        internal static ManualLogSource Log { get; private set; }
        internal static Plugin Instance { get; private set; }

        private void Awake()
        {
            // Instance and Log are set before the try block because later steps, such as
            // DoomVolumeManager, log through Plugin.Log.
            Instance = this;
            Log = Logger;

            try
            {
                ModConfig.Bind(Config);
                DoomAssets.Load();
                DoomVolumeManager.RegisterCustomPostProcess();
                
                _harmony = new Harmony(ModGUID);
                // PatchAll finds every [HarmonyPatch] class in this assembly, so a new patch class
                // needs no registration here.
                _harmony.PatchAll(typeof(Plugin).Assembly);
                
                DoomNetwork.Initialize();
                
                Log.LogInfo($"{ModName} v{ModVersion} loaded successfully (Curse Mode).");
            }
            catch (System.Exception ex)
            {
                // If any step throws, the steps after it are skipped and the error is only logged,
                // so the game keeps loading without the mod.
                Log.LogError($"Failed to initialize {ModName}: {ex}");
            }
        }
    }
}
