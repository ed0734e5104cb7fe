// Stand-in for the engine (Unity materials and textures): Shader, Material, MaterialPropertyBlock, Texture2D and Sprite hold their values; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new();
        internal Shader(string name) { this.name = name; }
        /// <summary>The same name always gives the same id, so name and id access reach the same value.</summary>
        public static int PropertyToID(string name)
        {
            lock (Ids) { if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1; return id; }
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> _values;
        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; _values = new(); }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; enableInstancing = source.enableInstancing;
            _values = new(source._values);
        }
        public void SetFloat(string name, float value) => _values[Shader.PropertyToID(name)] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => _values[id] = value;
        public Texture GetTexture(int id) => _values.TryGetValue(id, out var v) ? v as Texture : null;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> _values = new();
        public void SetFloat(string name, float value) => _values[Shader.PropertyToID(name)] = value;
        public void SetColor(int id, Color value) => _values[id] = value;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        Color32[] _pixels;
        public TextureFormat format { get; }
        public bool isReadable { get; private set; } = true;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            // The mipChain and linear arguments are ignored here, whereas Unity uses them to
            // allocate mip levels and pick the colour space.
            this.width = width; this.height = height; this.format = format;
            _pixels = new Color32[width * height];
        }
        public void SetPixels32(Color32[] colors)
        {
            // This stub throws InvalidOperationException for an unreadable texture, where Unity
            // throws UnityException.
            if (!isReadable) throw new System.InvalidOperationException("Texture '" + name + "' is not readable.");
            if (colors.Length != _pixels.Length) throw new System.ArgumentException("SetPixels32 needs width × height colours.");
            colors.CopyTo(_pixels, 0);
        }
        /// <summary>Marking it no longer readable drops the CPU copy of the pixels.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // Nothing is uploaded and updateMipmaps is ignored, unlike Unity, where Apply copies
            // pixel changes to the GPU.
            if (makeNoLongerReadable) { isReadable = false; _pixels = null; }
        }
    }


    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>Pivot in pixels from the rect's lower-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds => new Bounds(
            new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        /// <summary>The pivot argument is normalised to the rect (0.5, 0.5 is the centre).</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit,
                name = texture ? texture.name : "" };
    }
}
