// Stand-in for the engine (Unity UI Toolkit): panels, UIDocument, UXML layouts (VisualTreeAsset) and USS class rules.
// The host program loads a layout with VisualTreeAsset.FromFile(path). A UIDocument clones it into rootVisualElement
// when enabled and runs a layout pass in LateUpdate: each displayed element fills its parent unless a USS/inline width or
// height (px or %) is given; elements with display: none (and their subtree) get an empty rectangle. Changed rectangles
// raise GeometryChangedEvent. Each frame, in Update, a key press of Escape (gamepad east) sends NavigationCancelEvent and
// an arrow key (d-pad) sends NavigationMoveEvent to the panel's focused element, or to the document's root when none is.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.UIElements
{
    sealed class Panel : IPanel
    {
        public VisualElement visualTree { get; } = new VisualElement { name = "panel-root" };
        public FocusController focusController { get; } = new FocusController();
        int _navigated = -1;
        internal Panel() { visualTree.OwnPanel = this; }

        /// <summary>Once a frame: this frame's navigation presses become events for the focused element, else the root.</summary>
        internal void Navigate(VisualElement root)
        {
            if (_navigated == Time.frameCount) return;
            _navigated = Time.frameCount;
            var pad = Gamepad.current;
            bool Pressed(string key, string button) => Keyboard.current?.TryGetChildControl<ButtonControl>(key).wasPressedThisFrame == true
                || pad?.TryGetChildControl<ButtonControl>(button).wasPressedThisFrame == true;
            void Send(EventBase e) => (focusController.focusedElement ?? root).SendEvent(e);
            if (Pressed("escape", "buttonEast")) Send(NavigationCancelEvent.GetPooled());
            foreach (var (key, button, direction) in new[] {
                ("leftArrow", "dpad/left", NavigationMoveEvent.Direction.Left), ("rightArrow", "dpad/right", NavigationMoveEvent.Direction.Right),
                ("upArrow", "dpad/up", NavigationMoveEvent.Direction.Up), ("downArrow", "dpad/down", NavigationMoveEvent.Direction.Down) })
                if (Pressed(key, button)) Send(NavigationMoveEvent.GetPooled(direction));
        }

        internal void Layout()
        {
            var changed = new List<(VisualElement, Rect)>();
            Arrange(visualTree, new Vector2(Screen.width, Screen.height), false, changed);
            foreach (var (e, old) in changed) e.SendEvent(GeometryChangedEvent.GetPooled(old, e.Layout));
        }

        static void Arrange(VisualElement e, Vector2 room, bool hidden, List<(VisualElement, Rect)> changed)
        {
            hidden |= e.Resolve("display") == "none";
            var size = hidden ? Vector2.zero : new Vector2(Length(e.Resolve("width"), room.x), Length(e.Resolve("height"), room.y));
            var old = e.Layout;
            if (!(old.x == 0f && old.y == 0f && old.width == size.x && old.height == size.y))
            {
                e.Layout = new Rect(0f, 0f, size.x, size.y);
                changed.Add((e, old));
            }
            foreach (var c in e.Children()) Arrange(c, size, hidden, changed);
        }

        static float Length(string value, float room)
        {
            if (value == null) return room;
            var m = Regex.Match(value, @"^(-?[\d.]+)\s*(px|%)?$");
            if (!m.Success) return room;
            var n = float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            return m.Groups[2].Value == "%" ? room * n / 100f : n;
        }
    }

    /// <summary>Documents sharing a PanelSettings share one panel (one tree and one focused element).</summary>
    public class PanelSettings : ScriptableObject
    {
        Panel _panel;
        internal Panel Panel => _panel ??= new Panel();
    }

    public sealed class UIDocument : MonoBehaviour
    {
        TemplateContainer _root;
        Panel _ownPanel;
        public PanelSettings panelSettings { get; set; }
        public VisualTreeAsset visualTreeAsset { get; set; }

        /// <summary>The document's tree, built from visualTreeAsset when first needed while enabled.</summary>
        public VisualElement rootVisualElement
        {
            get
            {
                if (_root == null && enabled && gameObject.activeInHierarchy) Build();
                return _root;
            }
        }

        void Build()
        {
            _root = new TemplateContainer { name = name + "-container" };
            visualTreeAsset?.CloneTree(_root);
            (panelSettings ? panelSettings.Panel : _ownPanel ??= new Panel()).visualTree.Add(_root);
        }

        void OnEnable() { if (_root == null) Build(); }

        void OnDisable()
        {
            _root?.parent?.Remove(_root);
            _root = null;
        }

        void Update() => (_root?.panel as Panel)?.Navigate(_root);

        void LateUpdate() => (_root?.panel as Panel)?.Layout();

        internal override void OnCloned(Component source) { _root = null; _ownPanel = null; }
    }

    /// <summary>A UXML layout. Elements: VisualElement, Label, Button, SliderInt, TextField (others become plain
    /// VisualElements); attributes name, class, text, value, low-value, high-value, focusable, picking-mode, style.
    /// &lt;Style src="x.uss"/&gt; loads a style sheet relative to the UXML file and applies it to the enclosing element.</summary>
    public class VisualTreeAsset : ScriptableObject
    {
        XElement _root;
        string _folder;
        readonly Dictionary<string, StyleSheet> _sheets = new();

        public static VisualTreeAsset FromFile(string path)
        {
            var asset = CreateInstance<VisualTreeAsset>();
            asset.name = Path.GetFileNameWithoutExtension(path);
            asset._root = XDocument.Load(path).Root;
            asset._folder = Path.GetDirectoryName(Path.GetFullPath(path));
            return asset;
        }

        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer();
            CloneTree(container);
            return container;
        }

        public void CloneTree(VisualElement target) => Fill(target, _root);

        void Fill(VisualElement target, XElement node)
        {
            foreach (var child in node.Elements())
            {
                if (child.Name.LocalName == "Style") { target.StyleSheets.Add(Sheet((string)child.Attribute("src"))); continue; }
                var e = Create(child);
                target.Add(e);
                Fill(e, child);
            }
        }

        StyleSheet Sheet(string src)
        {
            src = Regex.Replace(src ?? "", @"^project://database/|\?.*$", "");
            var path = Path.Combine(_folder, src);
            if (!File.Exists(path)) path = Path.Combine(_folder, Path.GetFileName(src));
            if (!_sheets.TryGetValue(path, out var sheet)) _sheets[path] = sheet = StyleSheet.Parse(File.ReadAllText(path));
            return sheet;
        }

        static VisualElement Create(XElement node)
        {
            string Attr(string n) => (string)node.Attribute(n);
            VisualElement e = node.Name.LocalName switch
            {
                "Label" => new Label(),
                "Button" => new Button(),
                "SliderInt" => new SliderInt(),
                "TextField" => new TextField(),
                _ => new VisualElement(),
            };
            e.name = Attr("name");
            foreach (var c in (Attr("class") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
            if (e is TextElement t && Attr("text") != null) t.text = Attr("text");
            if (Attr("focusable") != null) e.focusable = Attr("focusable") == "true";
            if (Attr("picking-mode") == "Ignore") e.pickingMode = PickingMode.Ignore;
            foreach (var (prop, value) in StyleSheet.Declarations(Attr("style") ?? "")) e.SetInline(prop, value);
            if (e is SliderInt s)
            {
                if (Attr("low-value") != null) s.lowValue = int.Parse(Attr("low-value"), CultureInfo.InvariantCulture);
                if (Attr("high-value") != null) s.highValue = int.Parse(Attr("high-value"), CultureInfo.InvariantCulture);
                if (Attr("value") != null) s.SetValueWithoutNotify(int.Parse(Attr("value"), CultureInfo.InvariantCulture));
            }
            if (e is TextField f && Attr("value") != null) f.SetValueWithoutNotify(Attr("value"));
            return e;
        }
    }

    /// <summary>A USS file; only rules whose selectors are single class names (".hidden", ".a, .b") are kept.</summary>
    sealed class StyleSheet
    {
        readonly List<(string Class, string Property, string Value)> _rules = new();

        internal static StyleSheet Parse(string uss)
        {
            var sheet = new StyleSheet();
            uss = Regex.Replace(uss, @"/\*.*?\*/", "", RegexOptions.Singleline);
            foreach (Match rule in Regex.Matches(uss, @"([^{}]+)\{([^}]*)\}"))
                foreach (var selector in rule.Groups[1].Value.Split(',').Select(s => s.Trim()))
                    if (Regex.IsMatch(selector, @"^\.[\w-]+$"))
                        foreach (var (prop, value) in Declarations(rule.Groups[2].Value)) sheet._rules.Add((selector.Substring(1), prop, value));
            return sheet;
        }

        internal static IEnumerable<(string, string)> Declarations(string block) =>
            block.Split(';').Select(d => d.Split(':', 2)).Where(p => p.Length == 2)
                .Select(p => (p[0].Trim().ToLowerInvariant(), p[1].Replace("!important", "").Trim()));

        internal bool TryResolve(List<string> classes, string property, out string value)
        {
            for (int i = _rules.Count - 1; i >= 0; i--)
                if (_rules[i].Property == property && classes.Contains(_rules[i].Class)) { value = _rules[i].Value; return true; }
            value = null;
            return false;
        }
    }
}
