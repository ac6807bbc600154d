using System;
using ShotGunDoom.Assets;
using ShotGunDoom.Config;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace ShotGunDoom.PostProcessing
{
    /// <summary>
    /// The DOOM pixel filter, run by HDRP after post processing once DoomVolumeManager has
    /// registered it. Its material comes from the asset bundle.
    /// </summary>
    [Serializable]
    public sealed class DoomEffect : CustomPostProcessVolumeComponent, IPostProcessComponent
    {
        /// <summary>Starts at 0, so the filter is off until DOOM mode raises it.</summary>
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);

        private Material m_Material;

        public bool IsActive() => m_Material != null && intensity.value > 0f;

        public override CustomPostProcessInjectionPoint injectionPoint => CustomPostProcessInjectionPoint.AfterPostProcess;

        public override void Setup()
        {
            m_Material = DoomAssets.DoomPostProcessMaterial;
        }

        public override void Render(CommandBuffer cmd, HDCamera camera, RTHandle source, RTHandle destination)
        {
            if (m_Material == null) return;

            m_Material.SetFloat("_Intensity", intensity.value);
            // The width comes from the host's snapshot while one is held.
            m_Material.SetFloat("_Width", ModConfig.ActivePixelFilterWidth);
            m_Material.SetTexture("_InputTexture", source);
            HDUtils.DrawFullScreen(cmd, m_Material, destination);
        }
    }
}
