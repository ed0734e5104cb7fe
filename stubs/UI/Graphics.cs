// Stand-in for the engine (uGUI): Canvas, CanvasGroup, Font, text enums and the UnityEngine.UI graphics the HUD builds.
// There is no renderer; Text measures its preferred size from approximate sans-serif glyph advances of the font.
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }

        /// <summary>Approximate advance of a glyph in ems for a proportional sans-serif face.</summary>
        internal static float Advance(char c) =>
            c == ' ' || "ijl|!.,:;'`".IndexOf(c) >= 0 ? 0.28f
            : "frt()[]{}\"/-".IndexOf(c) >= 0 ? 0.36f
            : "mwMW".IndexOf(c) >= 0 ? 0.86f
            : char.IsUpper(c) ? 0.68f
            : char.IsDigit(c) || char.IsLower(c) ? 0.55f
            : 0.6f;
    }

    /// <summary>A uGUI canvas; its scaleFactor is set by a CanvasScaler on the same object.</summary>
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public static class GUIUtility
    {
        /// <summary>The system clipboard; the host program may set it to simulate a copy.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Canvas canvas => GetComponentInParent<Canvas>(true);
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;

        string[] Lines() => (supportRichText ? Regex.Replace(text ?? "", @"</?(b|i|size|color|material|quad)(=[^>]*)?>", "") : text ?? "").Split('\n');

        /// <summary>Width of the widest line without wrapping; 0 without a font.</summary>
        public float preferredWidth => font == null ? 0f :
            Lines().Max(l => l.Sum(Font.Advance)) * fontSize * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 1.06f : 1f);

        /// <summary>Line count times the line height (1.15 em); 0 without a font.</summary>
        public float preferredHeight => font == null ? 0f : Lines().Length * fontSize * 1.15f;
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : MonoBehaviour
    {
        public Vector2 referenceResolution { get; set; } = new(800f, 600f);
        public float matchWidthOrHeight { get; set; }

        /// <summary>Scale with screen size: blends the width and height ratios logarithmically.</summary>
        void Update()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas.renderMode == RenderMode.WorldSpace) return;
            float w = System.MathF.Log2(Screen.width / referenceResolution.x), h = System.MathF.Log2(Screen.height / referenceResolution.y);
            canvas.scaleFactor = Mathf.Pow(2f, Mathf.Lerp(w, h, matchWidthOrHeight));
        }
    }

    public class Shadow : MonoBehaviour
    {
        public Color effectColor { get; set; } = new(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new(1f, -1f);
    }
}
