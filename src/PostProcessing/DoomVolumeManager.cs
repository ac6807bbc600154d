/*
 * Adds the Doom pixel effect to the HDRP render path and sets its strength.
 * RegisterCustomPostProcess uses reflection to add DoomEffect's assembly-qualified name to the
 * global settings' after-post-process list, which is where HDRP creates custom passes from.
 * EnsureVolume lazily builds one persistent global Volume whose profile holds the DoomEffect
 * override, and SetEffectActive only writes that override's intensity. All three share the static
 * fields, and EnsureVolume calls registration first, so a registration that bailed out earlier is
 * tried again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ShotGunDoom.Config;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace ShotGunDoom.PostProcessing
{
    /// <summary>
    /// HDRP passes are instantiated from
    /// <c>customPostProcessAssemblyQualifiedNames</c> on
    /// <c>HDRenderPipelineGlobalSettings</c>, not from arbitrary volume components.
    /// </summary>
    internal static class DoomVolumeManager
    {
        /// <summary>
        /// Set only once the list is actually found, so a null instance or a missing field leaves
        /// it false and the next call tries again.
        /// </summary>
        private static bool _registered;
        private static GameObject _volumeObject;
        private static Volume _volume;
        private static VolumeProfile _profile;
        private static DoomEffect _effectInstance;

        public static void RegisterCustomPostProcess()
        {
            if (_registered) return;

            try
            {
                var t = typeof(HDRenderPipelineAsset).Assembly.GetType(
                    "UnityEngine.Rendering.HighDefinition.HDRenderPipelineGlobalSettings");
                if (t == null)
                {
                    Plugin.Log.LogWarning("HDRenderPipelineGlobalSettings type not found; Doom shader may not run.");
                    return;
                }

                // FlattenHierarchy lets the static instance property be found even when it is
                // declared on a base type.
                var inst = t.GetProperty("instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)?
                    .GetValue(null);
                if (inst == null)
                {
                    Plugin.Log.LogWarning("HDRenderPipelineGlobalSettings.instance is null; will retry on scene load.");
                    return;
                }

                var list = t.GetField("afterPostProcessCustomPostProcesses",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)?
                    .GetValue(inst) as List<string>;
                if (list != null)
                {
                    var qn = typeof(DoomEffect).AssemblyQualifiedName;
                    // The Contains check keeps the name from being added twice when registration
                    // runs again.
                    if (!string.IsNullOrEmpty(qn) && !list.Contains(qn))
                    {
                        list.Add(qn);
                        Plugin.Log.LogInfo("Registered DoomEffect into HDRP AfterPostProcess custom post processes.");
                    }

                    _registered = true;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Failed to register DoomEffect in HDRP: {e}");
            }
        }

        public static void EnsureVolume()
        {
            RegisterCustomPostProcess();

            if (_volumeObject == null)
            {
                _volumeObject = new GameObject("ShotGunDoom_RenderVolume");
                UnityEngine.Object.DontDestroyOnLoad(_volumeObject);
                _volume = _volumeObject.AddComponent<Volume>();
                _volume.isGlobal = true;
                // A global volume with priority 1000 takes precedence over lower-priority scene
                // volumes that also override DoomEffect.
                _volume.priority = 1000f;
            }

            if (_profile == null)
            {
                _profile = ScriptableObject.CreateInstance<VolumeProfile>();
                // Nothing but a static field references this runtime profile, so the flag keeps it
                // from being unloaded as an unused asset.
                _profile.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _effectInstance = (DoomEffect)_profile.Add(typeof(DoomEffect), true);
                _effectInstance.intensity.overrideState = true;
                // Starts at zero, so the effect stays invisible until SetEffectActive turns it on.
                _effectInstance.intensity.value = 0f;
            }

            // Reassigns the profile when the volume object was recreated but the profile survived.
            if (_volume.sharedProfile != _profile)
                _volume.sharedProfile = _profile;
        }

        public static void SetEffectActive(bool active)
        {
            // The volume is built only when turning the effect on, so switching it off before any
            // volume exists creates nothing.
            if (_effectInstance == null && active)
                EnsureVolume();

            if (_effectInstance != null)
            {
                // Both the argument and the config flag must be true; for example, active with the
                // pixel shader disabled still writes 0.
                bool pixelOn = active && ModConfig.ActiveEnablePixelShader;
                _effectInstance.intensity.overrideState = true;
                _effectInstance.intensity.value = pixelOn ? ModConfig.ActivePixelFilterIntensity : 0f;
            }
        }
    }
}
