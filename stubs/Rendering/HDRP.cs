// Stand-in for Unity's High Definition Render Pipeline: volumes, custom post processes and the
// render step that runs them. Nothing is drawn; draws are recorded in the command buffer.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public VolumeProfile sharedProfile;
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public VolumeComponent Add(Type type, bool overrides = false)
        {
            // The overrides argument is ignored, and a second component of the same type is simply
            // added. Unity's Add sets every parameter's override state when overrides is true, and
            // throws if a component of that type is already in the profile.
            var component = (VolumeComponent)CreateInstance(type);
            components.Add(component);
            return component;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public class ClampedFloatParameter
    {
        private float _value;

        public bool overrideState;
        public float min;
        public float max;

        public ClampedFloatParameter(float value, float min, float max)
        {
            this.min = min;
            this.max = max;
            this.value = value;
        }

        public float value
        {
            get => _value;
            set => _value = Mathf.Clamp(value, min, max);
        }
    }

    public class RTHandle
    {
        public Texture rt = new Texture();

        public static implicit operator Texture(RTHandle handle) => handle?.rt;
    }

    public class CommandBuffer
    {
        public readonly List<(Material material, RTHandle destination)> Draws = new List<(Material, RTHandle)>();
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum CustomPostProcessInjectionPoint
    {
        AfterPostProcess
    }

    public enum LightUnit
    {
        Lux
    }

    public enum SpotLightShape
    {
        Cone,
        Pyramid,
        Box
    }

    public interface IPostProcessComponent
    {
        bool IsActive();
    }

    public abstract class CustomPostProcessVolumeComponent : VolumeComponent
    {
        public virtual CustomPostProcessInjectionPoint injectionPoint => CustomPostProcessInjectionPoint.AfterPostProcess;

        public virtual void Setup()
        {
        }

        public abstract void Render(CommandBuffer cmd, HDCamera camera, RTHandle source, RTHandle destination);
    }

    public class HDCamera
    {
    }

    public static class HDUtils
    {
        public static void DrawFullScreen(CommandBuffer commandBuffer, Material material, RTHandle colorBuffer)
        {
            commandBuffer.Draws.Add((material, colorBuffer));
        }
    }

    public class HDRenderPipelineAsset : ScriptableObject
    {
    }

    public class HDRenderPipelineGlobalSettings : ScriptableObject
    {
        public static HDRenderPipelineGlobalSettings instance { get; } = CreateInstance<HDRenderPipelineGlobalSettings>();

        /// <summary>Assembly-qualified names of the passes run after post processing.</summary>
        internal List<string> afterPostProcessCustomPostProcesses = new List<string>();
    }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public SpotLightShape spotLightShape;
        public bool affectsVolumetric;
        public float volumetricDimmer = 1f;
        public float range = 10f;
        public float lightDimmer = 1f;
        public Vector2 boxSpotSize;
        public float intensity;
        public LightUnit lightUnit;
        public int cullingMask = -1;

        public void SetBoxSpotSize(Vector2 size) => boxSpotSize = size;

        public void SetIntensity(float value, LightUnit unit)
        {
            intensity = value;
            lightUnit = unit;
        }

        public void SetCullingMask(int mask) => cullingMask = mask;
    }

    /// <summary>The render step of a frame.</summary>
    public static class HDRenderPipeline
    {
        private static readonly HashSet<CustomPostProcessVolumeComponent> SetUp = new HashSet<CustomPostProcessVolumeComponent>();
        private static readonly HDCamera Camera = new HDCamera();
        private static readonly RTHandle Source = new RTHandle();
        private static readonly RTHandle Destination = new RTHandle();

        /// <summary>The buffer of the last frame that had a volume to render.</summary>
        public static CommandBuffer LastCommandBuffer { get; private set; }

        /// <summary>
        /// Each pass named in the global settings' after-post-process list takes its component from
        /// the highest-priority global volume; it is set up once and rendered while active.
        /// </summary>
        internal static void Render()
        {
            // Only the single highest-priority global volume counts here. HDRP blends every volume
            // that affects the camera, local ones included, into one stack by priority and weight.
            var volume = Object.Live.OfType<Volume>()
                .Where(v => v.isGlobal && v.isActiveAndEnabled && v.gameObject.InScene && v.sharedProfile != null)
                .OrderByDescending(v => v.priority).FirstOrDefault();
            if (volume == null) return;
            var cmd = new CommandBuffer();
            foreach (string name in HDRenderPipelineGlobalSettings.instance.afterPostProcessCustomPostProcesses)
            {
                var type = Type.GetType(name);
                var pass = volume.sharedProfile.components.FirstOrDefault(c => type != null && type.IsInstanceOfType(c)) as CustomPostProcessVolumeComponent;
                if (pass == null) continue;
                if (SetUp.Add(pass)) pass.Setup();
                if (pass.active && pass is IPostProcessComponent p && p.IsActive()) pass.Render(cmd, Camera, Source, Destination);
            }
            LastCommandBuffer = cmd;
        }
    }
}
