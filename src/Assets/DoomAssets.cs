using System.IO;
using BepInEx;
using UnityEngine;
using ShotGunDoom.Config;

namespace ShotGunDoom.Assets
{
    /// <summary>
    /// Loads and caches the DOOM AssetBundle assets (HUD prefab, shader material, music clips).
    /// The bundle is unloaded after loading unless a music clip streams from it.
    /// </summary>
    internal static class DoomAssets
    {
        /// <summary>
        /// Stays non-null after Load only when a music clip streams from it; otherwise it is
        /// unloaded and set to null.
        /// </summary>
        public static AssetBundle? Bundle { get; private set; }

        public static GameObject? DoomHUDPrefab { get; private set; }

        /// <summary>Post-process material ('Assets/Shaders/Doom.mat') for a DOOM-style pixelation filter.</summary>
        public static Material? DoomPostProcessMaterial { get; private set; }

        public static AudioClip? ActiveMusicClip { get; private set; }
        public static AudioClip? InactiveMusicClip { get; private set; }

        /// <summary>
        /// Checks only the HUD prefab, so the material and either clip may still be null when this
        /// is true.
        /// </summary>
        public static bool IsLoaded => DoomHUDPrefab != null;

        /// <summary>
        /// Loads the DOOM AssetBundle from the mod's directory (or its 'Assets' subfolder)
        /// and extracts the HUD prefab, material and music clips.
        /// </summary>
        public static void Load()
        {
            // If the assembly path has no directory part, modDir is empty and the bundle path
            // resolves against the process's working directory.
            string modDir = Path.GetDirectoryName(typeof(DoomAssets).Assembly.Location) ?? string.Empty;
            string path = Path.Combine(modDir, "shotgundoomassets");

            // The mod folder is tried first, then its Assets subfolder.
            if (!File.Exists(path))
            {
                path = Path.Combine(modDir, "Assets", "shotgundoomassets");
            }

            // On either failure below, Load returns with every asset still null and IsLoaded
            // false.
            if (!File.Exists(path))
            {
                Plugin.Log.LogError(ModConfig.L(
                    $"AssetBundle 'shotgundoomassets' not found in {modDir}!",
                    $"AssetBundle 'shotgundoomassets' introuvable dans {modDir} !"));
                return;
            }

            Bundle = AssetBundle.LoadFromFile(path);
            if (Bundle == null)
            {
                Plugin.Log.LogError(ModConfig.L(
                    $"Failed to load AssetBundle from {path}!",
                    $"Impossible de charger l'AssetBundle depuis {path} !"));
                return;
            }

            // Music clips fall back to their plain asset names if the full path isn't found.
            DoomHUDPrefab = Bundle.LoadAsset<GameObject>("Assets/Prefabs/UI/DoomHUD.prefab");
            DoomPostProcessMaterial = Bundle.LoadAsset<Material>("Assets/Shaders/Doom.mat");
            ActiveMusicClip = Bundle.LoadAsset<AudioClip>("Assets/Models/PietSmietController/Active.mp3") ?? Bundle.LoadAsset<AudioClip>("Active");
            InactiveMusicClip = Bundle.LoadAsset<AudioClip>("Assets/Models/PietSmietController/Inactive.mp3") ?? Bundle.LoadAsset<AudioClip>("Inactive");

            // Streaming clips read from the bundle, so it stays loaded if any clip streams;
            // otherwise the audio data is loaded up front and the bundle is freed.
            bool samplesPreLoaded = (ActiveMusicClip != null && ActiveMusicClip.loadType == AudioClipLoadType.Streaming)
                || (InactiveMusicClip != null && InactiveMusicClip.loadType == AudioClipLoadType.Streaming);
            bool bundleUnloaded = false;
            if (!samplesPreLoaded)
            {
                ActiveMusicClip?.LoadAudioData();
                InactiveMusicClip?.LoadAudioData();
                // Unloading with false frees the bundle but keeps the prefab, material and clips
                // already loaded from it alive.
                Bundle.Unload(false);
                Bundle = null;
                bundleUnloaded = true;
            }

            Plugin.Log.LogInfo(
                $"DoomAssets loaded: HUD={DoomHUDPrefab != null}, ShaderMat={DoomPostProcessMaterial != null}, " +
                $"ActiveMusic={ActiveMusicClip != null} ({ActiveMusicClip?.loadType}), " +
                $"InactiveMusic={InactiveMusicClip != null} ({InactiveMusicClip?.loadType}), " +
                $"BundleUnloaded={bundleUnloaded}");
        }
    }
}
