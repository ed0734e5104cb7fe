// Stand-in for the engine (Unity renderers): Renderer, MeshRenderer, SkinnedMeshRenderer and SpriteRenderer keep their settings; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public class Renderer : Component
    {
        internal Dictionary<int, object> _block = new();
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public int sortingOrder { get; set; }

        /// <summary>The property block's values are copied; later changes to the block need another call.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) => _block = new Dictionary<int, object>(properties._values);

        /// <summary>Bounds in model space; the world bounds enclose them after this object's transform.</summary>
        internal virtual Bounds LocalBounds => default;

        public Bounds bounds
        {
            get
            {
                var local = LocalBounds;
                var world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return world;
            }
        }

        internal override void OnCloned(Component source) => _block = new Dictionary<int, object>(_block);
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Dictionary<int, float> _weights = new();
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBounds => sharedMesh ? sharedMesh.bounds : default;
        public float GetBlendShapeWeight(int index) => _weights.TryGetValue(index, out var w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => _weights[index] = value;
        internal override void OnCloned(Component source) { base.OnCloned(source); _weights = new Dictionary<int, float>(_weights); }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        internal override Bounds LocalBounds => sprite ? sprite.bounds : default;
    }
}
