// Stand-in for the engine (Unity Input System): action assets, maps, actions and bindings evaluated on every InputSystem.Update().
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        /// <summary>Null keeps path; an empty string leaves the binding without a control.</summary>
        public string overridePath { get; set; }
        public string effectivePath => overridePath ?? path;
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
    }

    public class InputActionAsset : ScriptableObject
    {
        readonly List<InputActionMap> _maps = new();

        public IReadOnlyList<InputActionMap> actionMaps => _maps;

        public InputActionMap AddActionMap(string name)
        {
            var map = new InputActionMap(name);
            _maps.Add(map);
            return map;
        }

        /// <summary>
        /// Only names are matched here, ignoring case, both for maps and for FindAction within a
        /// map; Unity also accepts an action or map id and a "map/action" path.
        /// </summary>
        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
            => _maps.Find(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase))
                ?? (throwIfNotFound ? throw new ArgumentException("No action map \"" + nameOrId + "\".") : null);
    }

    public sealed class InputActionMap : IDisposable
    {
        readonly List<InputAction> _actions = new();

        public InputActionMap(string name) => this.name = name;

        public string name { get; }
        public IReadOnlyList<InputAction> actions => _actions;
        public event Action<InputAction.CallbackContext> actionTriggered;

        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            var action = new InputAction(name, type) { actionMap = this };
            if (binding != null) action.AddBinding(binding);
            _actions.Add(action);
            return action;
        }

        public InputAction FindAction(string nameOrId, bool throwIfNotFound = false)
            => _actions.Find(a => string.Equals(a.name, nameOrId, StringComparison.OrdinalIgnoreCase))
                ?? (throwIfNotFound ? throw new ArgumentException("No action \"" + nameOrId + "\" in " + name + ".") : null);

        /// <summary>Sets overridePath on every binding whose authored path matches and returns how many matched.</summary>
        public int ApplyBindingOverride(InputBinding bindingOverride)
        {
            var count = 0;
            foreach (var action in _actions) count += action.Override(bindingOverride);
            return count;
        }

        /// <summary>An unattached copy with the same actions, bindings and overrides.</summary>
        public InputActionMap Clone()
        {
            var copy = new InputActionMap(name);
            foreach (var action in _actions)
                copy.AddAction(action.name, action.type)._bindings.AddRange(action._bindings);
            return copy;
        }

        public void Enable() => _actions.ForEach(a => a.Enable());
        public void Disable() => _actions.ForEach(a => a.Disable());
        public void Dispose() => Disable();

        internal void Raise(InputAction.CallbackContext context) => actionTriggered?.Invoke(context);
    }

    public sealed class InputAction
    {
        internal readonly List<InputBinding> _bindings = new();
        Vector2 _value;
        InputControl _control;
        InputActionPhase _phase = InputActionPhase.Disabled;
        bool _pressed;
        int _pressedAt = -1;

        public InputAction(string name = null, InputActionType type = InputActionType.Value)
        {
            this.name = name;
            this.type = type;
        }

        public string name { get; }
        public InputActionType type { get; }
        public InputActionMap actionMap { get; internal set; }
        public IReadOnlyList<InputBinding> bindings => _bindings;
        public bool enabled => _phase != InputActionPhase.Disabled;

        public void AddBinding(string path) => _bindings.Add(new InputBinding { path = path });

        /// <summary>Starts a composite ("2DVector" with up/down/left/right, or "1DAxis" with negative/positive) whose parts follow via With.</summary>
        public CompositeSyntax AddCompositeBinding(string composite)
        {
            _bindings.Add(new InputBinding { path = composite, isComposite = true });
            return new CompositeSyntax(this);
        }

        public readonly struct CompositeSyntax
        {
            readonly InputAction _action;
            internal CompositeSyntax(InputAction action) => _action = action;

            public CompositeSyntax With(string name, string binding)
            {
                _action._bindings.Add(new InputBinding { name = name, path = binding, isPartOfComposite = true });
                return this;
            }
        }

        internal int Override(InputBinding match)
        {
            var count = 0;
            for (int i = 0; i < _bindings.Count; i++)
            {
                if (!string.Equals(_bindings[i].path, match.path, StringComparison.OrdinalIgnoreCase)) continue;
                var binding = _bindings[i];
                binding.overridePath = match.overridePath;
                _bindings[i] = binding;
                count++;
            }
            return count;
        }

        public void Enable()
        {
            if (enabled) return;
            _phase = InputActionPhase.Waiting;
            InputSystem.Enabled.Add(this);
            // A button already held when enabling must be released and pressed again; values report on the next update.
            _value = type == InputActionType.Button ? Evaluate(out _control) : default;
            _pressed = _value.magnitude >= ButtonControl.PressPoint;
        }

        public void Disable()
        {
            if (!enabled) return;
            InputSystem.Enabled.Remove(this);
            var wasActive = _phase != InputActionPhase.Waiting;
            _phase = InputActionPhase.Disabled;
            _value = default;
            _pressed = false;
            if (wasActive) Raise(InputActionPhase.Canceled);
        }

        public TValue ReadValue<TValue>() where TValue : struct
            => typeof(TValue) == typeof(Vector2) ? (TValue)(object)_value : (TValue)(object)_value.x;

        public bool IsPressed() => _pressed;
        public bool WasPressedThisFrame() => _pressedAt == InputSystem.updateCount;

        internal void Tick()
        {
            var previous = _value;
            _value = Evaluate(out var control);
            if (control != null) _control = control;
            var magnitude = _value.magnitude;
            var pressed = magnitude >= ButtonControl.PressPoint;
            if (pressed && !_pressed) _pressedAt = InputSystem.updateCount;
            var wasPressed = _pressed;
            _pressed = pressed;
            // PassThrough actions take the Value path below, so they go through Started and
            // Canceled and keep only the strongest binding, while Unity performs a pass-through
            // action on every value change of every bound control.
            if (type == InputActionType.Button)
            {
                if (pressed && !wasPressed) { Raise(InputActionPhase.Started); Raise(InputActionPhase.Performed); }
                else if (!pressed && _phase == InputActionPhase.Performed) Raise(InputActionPhase.Canceled);
            }
            else if (_value != previous)
            {
                if (magnitude > 0f)
                {
                    if (_phase == InputActionPhase.Waiting) Raise(InputActionPhase.Started);
                    Raise(InputActionPhase.Performed);
                }
                else if (_phase != InputActionPhase.Waiting) Raise(InputActionPhase.Canceled);
            }
        }

        /// <summary>
        /// Callbacks go out only through the map's actionTriggered, so an action outside a map
        /// reports to no one. Unity's InputAction also has its own started, performed and canceled
        /// events, which this class does not have.
        /// </summary>
        void Raise(InputActionPhase phase)
        {
            if (enabled) _phase = phase == InputActionPhase.Canceled ? InputActionPhase.Waiting : phase;
            actionMap?.Raise(new CallbackContext(this, _control, phase));
        }

        // The most actuated binding wins; a composite counts as one binding reported through its strongest part.
        Vector2 Evaluate(out InputControl strongest)
        {
            Vector2 best = default;
            strongest = null;
            for (int i = 0; i < _bindings.Count; i++)
            {
                var binding = _bindings[i];
                if (!binding.isComposite)
                {
                    foreach (var control in InputSystem.Resolve(binding.effectivePath))
                        Take(Read(control), control, ref best, ref strongest);
                    continue;
                }
                var parts = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                InputControl part = null;
                var partValue = 0f;
                while (i + 1 < _bindings.Count && _bindings[i + 1].isPartOfComposite)
                {
                    var piece = _bindings[++i];
                    foreach (var control in InputSystem.Resolve(piece.effectivePath))
                    {
                        var value = Read(control).magnitude;
                        parts[piece.name] = Math.Max(parts.GetValueOrDefault(piece.name), value);
                        if (value > partValue) { partValue = value; part = control; }
                    }
                }
                float P(string name) => parts.GetValueOrDefault(name);
                var combined = string.Equals(binding.path, "1DAxis", StringComparison.OrdinalIgnoreCase)
                    ? new Vector2(P("positive") - P("negative"), 0f)
                    : new Vector2(P("right") - P("left"), P("up") - P("down")).normalized;
                Take(combined, part, ref best, ref strongest);
            }
            return best;
        }

        static Vector2 Read(InputControl control) => control switch
        {
            Vector2Control stick => stick.ReadValue(),
            AxisControl axis => new Vector2(axis.ReadValue(), 0f),
            _ => default,
        };

        static void Take(Vector2 value, InputControl control, ref Vector2 best, ref InputControl strongest)
        {
            if (value.magnitude <= best.magnitude) return;
            best = value;
            strongest = control;
        }

        /// <summary>
        /// Unlike Unity's context, this one carries no ReadValue, time or interaction; a callback
        /// reads the value through action.ReadValue instead.
        /// </summary>
        public readonly struct CallbackContext
        {
            internal CallbackContext(InputAction action, InputControl control, InputActionPhase phase)
            {
                this.action = action;
                this.control = control;
                this.phase = phase;
            }

            public InputAction action { get; }
            public InputControl control { get; }
            public InputActionPhase phase { get; }
            public bool started => phase == InputActionPhase.Started;
            public bool performed => phase == InputActionPhase.Performed;
            public bool canceled => phase == InputActionPhase.Canceled;
        }
    }
}
