// Stand-in for the engine (Unity cameras, lights and graphics settings): Camera, Light, RenderSettings, QualitySettings, SystemInfo, Cursor and GraphicsSettings hold values; nothing is drawn.
using System.Linq;
using UnityEngine.Rendering.Universal;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera tagged "MainCamera", as the engine finds it.</summary>
        public static Camera main =>
            FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool allowMSAA { get; set; } = true;
        /// <summary>The camera renders to the whole screen.</summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;
    }

    public sealed class Light : Behaviour { }

    public static class RenderSettings
    {
        public static Light sun { get; set; }
        public static float fogDensity { get; set; } = 0.01f;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int globalTextureMipmapLimit { get; set; }
    }

    public static class SystemInfo
    {
        /// <summary>Memoryless render textures need a tile-based GPU; the stand-in has no GPU at all.</summary>
        public static bool canStoreMemorylessTextures => false;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}

namespace UnityEngine.Rendering
{
    public abstract class RenderPipelineAsset : ScriptableObject
    {
        public virtual Shader defaultShader => null;
    }

    public static class GraphicsSettings
    {
        /// <summary>The game is built for the Universal pipeline, so that is the default.</summary>
        public static RenderPipelineAsset defaultRenderPipeline { get; set; } = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }
}
