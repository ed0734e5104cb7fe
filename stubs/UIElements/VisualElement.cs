// Stand-in for the engine (Unity UI Toolkit): the element tree, USS classes, enabled state, focus, queries and controls.
// Host helpers beyond Unity's API: displayedInHierarchy (no element up the tree has display: none, from inline style or
// a USS class rule) and Button.Click() (focuses the button and raises `clicked` when it is enabled and displayed).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Elements keep their children, classes, callbacks and inline style values in plain lists and
    /// string maps, and recompute their enabled state, displayed state and panel by walking parent
    /// links on each read. Events run synchronously inside SendEvent.
    /// </summary>
    public enum PickingMode { Position, Ignore }
    public enum DisplayStyle { Flex, None }
    public enum StyleKeyword { Undefined, Null }

    public struct StyleEnum<T> where T : struct
    {
        public T value;
        public StyleKeyword keyword;
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T> { keyword = k };
    }

    public struct Scale
    {
        public Scale(Vector3 scale) { value = scale; }
        public Vector3 value { get; set; }
    }

    /// <summary>Inline style of an element; inline values win over USS class rules.</summary>
    public interface IStyle
    {
        Scale scale { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
    }

    sealed class InlineStyle : IStyle
    {
        internal readonly Dictionary<string, string> Values = new();
        public Scale scale { get; set; } = new Scale(Vector3.one);
        public StyleEnum<DisplayStyle> display
        {
            get => Values.TryGetValue("display", out var v) ? (v == "none" ? DisplayStyle.None : DisplayStyle.Flex) : StyleKeyword.Null;
            set { if (value.keyword != StyleKeyword.Undefined) Values.Remove("display"); else Values["display"] = value.value == DisplayStyle.None ? "none" : "flex"; }
        }
    }

    public class VisualElement
    {
        readonly List<VisualElement> _children = new();
        readonly List<string> _classes = new();
        readonly List<(Type Type, Delegate Callback, TrickleDown Phase)> _callbacks = new();
        readonly InlineStyle _style = new();
        internal readonly List<StyleSheet> StyleSheets = new();
        internal Panel OwnPanel;
        internal Rect Layout = new(float.NaN, float.NaN, float.NaN, float.NaN);

        public string name { get; set; }
        public VisualElement parent { get; private set; }
        public int childCount => _children.Count;
        public IEnumerable<VisualElement> Children() => _children.ToArray();
        public bool focusable { get; set; }
        public PickingMode pickingMode { get; set; }
        public IStyle style => _style;
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);
        public void SetEnabled(bool value) => enabledSelf = value;
        public IPanel panel { get { var e = this; while (e.parent != null) e = e.parent; return e.OwnPanel; } }
        /// <summary>Rectangle from the last layout pass, relative to the parent (NaN before the first pass).</summary>
        public Rect layout => Layout;
        /// <summary>
        /// Always spans the whole layout rectangle at the origin, whereas Unity's contentRect
        /// subtracts padding and border.
        /// </summary>
        public Rect contentRect => new(0f, 0f, Layout.width, Layout.height);

        /// <summary>Host helper: false when this element or an ancestor resolves to display: none.</summary>
        public bool displayedInHierarchy => Resolve("display") != "none" && (parent == null || parent.displayedInHierarchy);

        public void Add(VisualElement child)
        {
            child.parent?.Remove(child);
            child.parent = this;
            _children.Add(child);
        }

        /// <summary>
        /// Removing an element that is not a child silently does nothing here, unlike Unity, which
        /// throws an ArgumentException.
        /// </summary>
        public void Remove(VisualElement child)
        {
            if (!_children.Remove(child)) return;
            var focus = panel?.focusController;
            for (var e = focus?.focusedElement; e != null; e = e.parent) if (e == child) { focus.focusedElement = null; break; }
            child.parent = null;
        }

        public void Clear() { foreach (var c in _children.ToArray()) Remove(c); }

        public void AddToClassList(string className) { if (!_classes.Contains(className)) _classes.Add(className); }
        public void RemoveFromClassList(string className) => _classes.Remove(className);
        public void EnableInClassList(string className, bool enable) { if (enable) AddToClassList(className); else RemoveFromClassList(className); }
        public bool ClassListContains(string className) => _classes.Contains(className);

        /// <summary>Takes focus when in a panel, focusable, enabled and displayed.</summary>
        public void Focus()
        {
            var p = panel;
            if (p != null && focusable && enabledInHierarchy && displayedInHierarchy) p.focusController.focusedElement = this;
        }

        public void RegisterCallback<T>(EventCallback<T> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where T : EventBase<T>, new()
        {
            var entry = (typeof(T), (Delegate)callback, useTrickleDown);
            if (!_callbacks.Contains(entry)) _callbacks.Add(entry);
        }

        public void UnregisterCallback<T>(EventCallback<T> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where T : EventBase<T>, new() =>
            _callbacks.Remove((typeof(T), callback, useTrickleDown));

        /// <summary>Dispatches the event to its target (this element when unset): trickle-down, target, bubble-up.</summary>
        public void SendEvent(EventBase e)
        {
            e.target ??= this;
            var path = new List<VisualElement>();
            for (var p = e.target.parent; p != null; p = p.parent) path.Add(p);
            if (e.tricklesDown) for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--) path[i].Call(e, TrickleDown.TrickleDown);
            if (e.isPropagationStopped) return;
            e.target.Call(e, TrickleDown.TrickleDown);
            e.target.Call(e, TrickleDown.NoTrickleDown);
            if (e.bubbles) foreach (var p in path) { if (e.isPropagationStopped) break; p.Call(e, TrickleDown.NoTrickleDown); }
        }

        void Call(EventBase e, TrickleDown phase)
        {
            foreach (var (type, callback, p) in _callbacks.ToArray()) if (p == phase && type == e.GetType()) e.Invoke(callback);
        }

        /// <summary>Value of a style property: inline first, then the last matching class rule of the nearest style sheet.</summary>
        internal string Resolve(string property)
        {
            if (_style.Values.TryGetValue(property, out var inline)) return inline;
            for (var e = this; e != null; e = e.parent)
                for (int s = e.StyleSheets.Count - 1; s >= 0; s--)
                    if (e.StyleSheets[s].TryResolve(_classes, property, out var value)) return value;
            return null;
        }

        internal void SetInline(string property, string value) => _style.Values[property] = value;

        internal void Collect<T>(string name, string className, List<T> found) where T : VisualElement
        {
            if (this is T t && (name == null || this.name == name) && (className == null || ClassListContains(className))) found.Add(t);
            foreach (var c in _children) c.Collect(name, className, found);
        }
    }

    public static class UQueryExtensions
    {
        /// <summary>All matching elements, this one included, in depth-first order.</summary>
        public static List<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            // Returns a filled list, whereas Unity's Query returns a UQueryBuilder that needs
            // ToList() or First() to run.
            var found = new List<T>();
            e.Collect(name, className, found);
            return found;
        }
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            e.Query<T>(name, className).FirstOrDefault();
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => e.Q<VisualElement>(name, className);
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
    }

    public sealed class FocusController
    {
        public VisualElement focusedElement { get; internal set; }
    }

    public class TemplateContainer : VisualElement { }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public Button() { focusable = true; }
        public event Action clicked;

        /// <summary>Host helper for a pointer click: ignored unless enabled and displayed; focuses the button first.</summary>
        public bool Click()
        {
            if (!enabledInHierarchy || !displayedInHierarchy) return false;
            Focus();
            clicked?.Invoke();
            return true;
        }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not VisualElement e) return false;
            e.RegisterCallback(callback);
            return true;
        }
        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not VisualElement e) return false;
            e.UnregisterCallback(callback);
            return true;
        }
    }

    /// <summary>Setting value sends a ChangeEvent (when attached to a panel and the value changes); SetValueWithoutNotify does not.</summary>
    public abstract class BaseField<T> : VisualElement, INotifyValueChanged<T>
    {
        protected T rawValue;
        protected BaseField() { focusable = true; }
        public virtual T value
        {
            get => rawValue;
            set
            {
                var old = rawValue;
                SetValueWithoutNotify(value);
                if (panel == null || EqualityComparer<T>.Default.Equals(old, rawValue)) return;
                SendEvent(ChangeEvent<T>.GetPooled(old, rawValue));
            }
        }
        public virtual void SetValueWithoutNotify(T newValue) => rawValue = newValue;
    }

    public class SliderInt : BaseField<int>
    {
        int _low, _high = 10;
        public int lowValue { get => _low; set { _low = value; SetValueWithoutNotify(rawValue); } }
        public int highValue { get => _high; set { _high = value; SetValueWithoutNotify(rawValue); } }
        public override void SetValueWithoutNotify(int newValue) =>
            rawValue = Math.Clamp(newValue, Math.Min(_low, _high), Math.Max(_low, _high));
    }

    public class TextField : BaseField<string>
    {
        public TextField() { rawValue = ""; }
        public override void SetValueWithoutNotify(string newValue) => rawValue = newValue ?? "";
    }
}
