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
    public sealed class DoomEffect : CustomPostProcessVolumeComponent, IPostProcessComponent
    {
        /// <summary>Starts at 0, so the filter is off until DOOM mode raises it.</summary>
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);

        private Material Material;

        public bool IsActive() => Material != null && intensity.value > 0f;

        public override CustomPostProcessInjectionPoint injectionPoint => CustomPostProcessInjectionPoint.AfterPostProcess;

        public override void Setup()
        {
            Material = DoomAssets.DoomPostProcessMaterial;
        }

        public override void Render(CommandBuffer cmd, HDCamera camera, RTHandle source, RTHandle destination)
        {
            if (Material == null) return;

            Material.SetFloat("_Intensity", intensity.value);
            // The width comes from the host's snapshot while one is held.
            Material.SetFloat("_Width", ModConfig.ActivePixelFilterWidth);
            Material.SetTexture("_InputTexture", source);
            HDUtils.DrawFullScreen(cmd, Material, destination);
        }
    }
}
