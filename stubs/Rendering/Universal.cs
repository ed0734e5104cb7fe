// Stand-in for the engine (Universal Render Pipeline): volumes, volume overrides and the URP camera and light data, as plain value holders.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public interface IVolumeParameter { bool overrideState { get; set; } }

    /// <summary>A value and whether it overrides; a struct, so copying a component copies its values.</summary>
    public struct VolumeParameter<T> : IVolumeParameter
    {
        public T value;
        public bool overrideState { get; set; }
        public VolumeParameter(T value) { this.value = value; overrideState = false; }
        /// <summary>
        /// Called on a field this changes the component, but on a copy in a local it changes only
        /// that copy; in URP the parameter is a class, so a copy still reaches the component.
        /// </summary>
        public void Override(T x) { overrideState = true; value = x; }
        public static implicit operator T(VolumeParameter<T> p) => p.value;
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        public void SetAllOverridesTo(bool state)
        {
            for (var type = GetType(); type != typeof(VolumeComponent); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.GetValue(this) is IVolumeParameter parameter)
                    {
                        parameter.overrideState = state;
                        field.SetValue(this, parameter);
                    }
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components) if (c is T t) { component = t; return true; }
            component = null;
            return false;
        }
    }

    public class Volume : MonoBehaviour
    {
        VolumeProfile _instance;
        public bool isGlobal = true;
        public VolumeProfile sharedProfile;

        public bool HasInstantiatedProfile() => _instance != null;

        /// <summary>Reading it first gives the volume its own copy of the shared profile.</summary>
        public VolumeProfile profile
        {
            get
            {
                // Without a shared profile this returns null, where URP creates an empty profile.
                if (_instance == null && sharedProfile != null)
                {
                    _instance = ScriptableObject.CreateInstance<VolumeProfile>();
                    _instance.name = sharedProfile.name + " (Instance)";
                    foreach (var c in sharedProfile.components) _instance.components.Add(Instantiate(c));
                }
                return _instance;
            }
            set => _instance = value;
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        Shader _lit;
        public override Shader defaultShader => _lit ??= new Shader("Universal Render Pipeline/Lit");
    }

    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }
    public enum SoftShadowQuality { UsePipelineSettings, Low, Medium, High }
    public enum BloomDownscaleMode { Half, Quarter }
    public enum ScreenSpaceAmbientOcclusionQuality { Low, Medium, High }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing;
        public AntialiasingMode antialiasing;
        public bool renderShadows = true;
    }

    public sealed class UniversalAdditionalLightData : MonoBehaviour
    {
        public SoftShadowQuality softShadowQuality;
    }

    public sealed class Bloom : VolumeComponent
    {
        public VolumeParameter<float> intensity = new(0f);
        public VolumeParameter<BloomDownscaleMode> downscale = new(BloomDownscaleMode.Half);
        public VolumeParameter<int> maxIterations = new(6);
    }

    public sealed class ScreenSpaceAmbientOcclusionVolumeOverride : VolumeComponent
    {
        public float intensity = 1f;
        public ScreenSpaceAmbientOcclusionQuality quality = ScreenSpaceAmbientOcclusionQuality.Medium;
    }
}
