// Stand-in for the engine (Unity Input System): controls whose state the host sets and InputSystem.Update() commits once per frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        readonly List<InputControl> _children = new();

        internal InputControl(string name, InputControl parent)
        {
            this.name = name;
            displayName = name;
            this.parent = parent;
            device = parent == null ? (InputDevice)this : parent.device;
            parent?._children.Add(this);
        }

        public string name { get; }
        /// <summary>Keyboard-layout label; the host may set it (e.g. "Z" on the "w" key for AZERTY).</summary>
        public string displayName { get; set; }
        public InputControl parent { get; }
        public InputDevice device { get; }
        public IReadOnlyList<InputControl> children => _children;

        /// <summary>Walks child names separated by '/', ignoring case, e.g. "dpad/up".</summary>
        public InputControl TryGetChildControl(string path)
        {
            InputControl control = this;
            // Only exact child names separated by '/' are matched here; in Unity the path may also
            // use wildcards, usages and layouts, which find nothing in this stub.
            foreach (var part in path.Split('/'))
            {
                control = control._children.Find(c => string.Equals(c.name, part, StringComparison.OrdinalIgnoreCase));
                if (control == null) return null;
            }
            return control == this ? null : control;
        }

        public TControl TryGetChildControl<TControl>(string path) where TControl : InputControl
            => TryGetChildControl(path) as TControl;

        // Moves pending host state into the current frame, keeping the last frame for edge detection.
        internal virtual void Commit()
        {
            foreach (var child in _children) child.Commit();
        }

        internal IEnumerable<InputControl> AllControls()
        {
            yield return this;
            foreach (var child in _children)
                foreach (var control in child.AllControls()) yield return control;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl
    {
        float _pending, _current, _previous;
        // Synthetic controls (combined Shift, d-pad axes) compute their value from others and cannot be set.
        internal readonly Func<bool, float> Derive;
        // Delta-style controls accumulate between updates and drop back to zero afterwards.
        internal readonly bool Resets;

        internal AxisControl(string name, InputControl parent, Func<bool, float> derive = null, bool resets = false)
            : base(name, parent)
        {
            Derive = derive;
            Resets = resets;
        }

        public float ReadValue() => Read(false);
        internal float Read(bool previous) => Derive != null ? Derive(previous) : previous ? _previous : _current;

        internal void Set(float value, bool add = false)
        {
            if (Derive != null) throw new InvalidOperationException(name + " is synthetic and follows other controls.");
            _pending = add ? _pending + value : value;
        }

        internal override void Commit()
        {
            _previous = _current;
            _current = _pending;
            if (Resets) _pending = 0f;
            base.Commit();
        }
    }

    public class ButtonControl : AxisControl
    {
        /// <summary>
        /// The press point is fixed at 0.5 here; in Unity each button can set its own press point
        /// and otherwise uses the default press point from the input settings, which is also 0.5.
        /// </summary>
        internal const float PressPoint = 0.5f;

        internal ButtonControl(string name, InputControl parent, Func<bool, float> derive = null)
            : base(name, parent, derive) { }

        public bool isPressed => Read(false) >= PressPoint;
        public bool wasPressedThisFrame => isPressed && Read(true) < PressPoint;
        public bool wasReleasedThisFrame => !isPressed && Read(true) >= PressPoint;
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(string name, InputControl parent, Func<bool, float> derive = null)
            : base(name, parent, derive) { }
    }

    public class Vector2Control : InputControl
    {
        public AxisControl x { get; protected set; }
        public AxisControl y { get; protected set; }

        internal Vector2Control(string name, InputControl parent, bool resets = false, bool derived = false)
            : base(name, parent)
        {
            if (derived) return;
            x = new AxisControl("x", this, null, resets);
            y = new AxisControl("y", this, null, resets);
        }

        public Vector2 ReadValue() => new Vector2(x.ReadValue(), y.ReadValue());
    }

    public class DpadControl : Vector2Control
    {
        internal DpadControl(string name, InputControl parent) : base(name, parent, derived: true)
        {
            up = new ButtonControl("up", this);
            down = new ButtonControl("down", this);
            left = new ButtonControl("left", this);
            right = new ButtonControl("right", this);
            x = new AxisControl("x", this, p => right.Read(p) - left.Read(p));
            y = new AxisControl("y", this, p => up.Read(p) - down.Read(p));
        }

        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }
    }
}
