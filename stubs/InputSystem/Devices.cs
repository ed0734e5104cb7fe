// Stand-in for the engine (Unity Input System): keyboard, mouse and gamepad driven by the host, and the per-frame InputSystem.Update().
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputDevice : InputControl
    {
        internal InputDevice(string name) : base(name, null) { }

        /// <summary>Host input: the change shows after the next InputSystem.Update().</summary>
        public void Press(string control) => Set(control, 1f);
        public void Release(string control) => Set(control, 0f);

        public void Set(string control, float value)
            => (TryGetChildControl<AxisControl>(control) ?? throw Unknown(control)).Set(value);

        public void Set(string control, Vector2 value)
        {
            var stick = TryGetChildControl<Vector2Control>(control) ?? throw Unknown(control);
            stick.x.Set(value.x);
            stick.y.Set(value.y);
        }

        ArgumentException Unknown(string control) => new(name + " has no control \"" + control + "\".");
    }

    public class Keyboard : InputDevice
    {
        const string Named = "space enter tab backquote quote semicolon comma period slash backslash leftBracket rightBracket minus equals "
            + "leftShift rightShift leftAlt rightAlt leftCtrl rightCtrl leftMeta rightMeta contextMenu escape leftArrow rightArrow upArrow downArrow "
            + "backspace pageDown pageUp home end insert delete capsLock numLock printScreen scrollLock pause "
            + "numpadEnter numpadDivide numpadMultiply numpadPlus numpadMinus numpadPeriod numpadEquals";

        public static Keyboard current => InputSystem.Current<Keyboard>();

        public Keyboard() : base("Keyboard")
        {
            var names = Named.Split(' ').ToList();
            for (char letter = 'a'; letter <= 'z'; letter++) names.Add(letter.ToString());
            for (int i = 0; i <= 9; i++) names.AddRange(new[] { i.ToString(), "numpad" + i });
            for (int i = 1; i <= 24; i++) names.Add("f" + i);
            for (int i = 1; i <= 5; i++) names.Add("OEM" + i);
            foreach (var key in names) new KeyControl(key, this);
            Either("shift", "leftShift", "rightShift");
            Either("ctrl", "leftCtrl", "rightCtrl");
            Either("alt", "leftAlt", "rightAlt");
        }

        // The combined control reads as pressed while either side is.
        void Either(string name, string left, string right)
        {
            var a = Key(left);
            var b = Key(right);
            new ButtonControl(name, this, p => Math.Max(a.Read(p), b.Read(p)));
        }

        KeyControl Key(string name) => TryGetChildControl<KeyControl>(name);

        public KeyControl escapeKey => Key("escape");
        public KeyControl cKey => Key("c");
        public KeyControl leftShiftKey => Key("leftShift");
        public KeyControl rightShiftKey => Key("rightShift");
        public ButtonControl shiftKey => TryGetChildControl<ButtonControl>("shift");
        public ButtonControl ctrlKey => TryGetChildControl<ButtonControl>("ctrl");
    }

    public class Mouse : InputDevice
    {
        public static Mouse current => InputSystem.Current<Mouse>();

        public Mouse() : base("Mouse")
        {
            position = new Vector2Control("position", this);
            delta = new Vector2Control("delta", this, resets: true);
            scroll = new Vector2Control("scroll", this, resets: true);
            foreach (var button in new[] { "leftButton", "rightButton", "middleButton", "forwardButton", "backButton" })
                new ButtonControl(button, this);
        }

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl rightButton => TryGetChildControl<ButtonControl>("rightButton");

        /// <summary>Host input: adds to this frame's delta (and the position); several calls before one Update sum up.</summary>
        public void Move(Vector2 by)
        {
            delta.x.Set(by.x, true);
            delta.y.Set(by.y, true);
            position.x.Set(by.x, true);
            position.y.Set(by.y, true);
        }

        /// <summary>Host input: adds to this frame's scroll; it reads zero again one update later.</summary>
        public void Scroll(Vector2 by)
        {
            scroll.x.Set(by.x, true);
            scroll.y.Set(by.y, true);
        }
    }

    public class Gamepad : InputDevice
    {
        public static Gamepad current => InputSystem.Current<Gamepad>();

        public Gamepad() : base("Gamepad")
        {
            foreach (var button in new[] { "buttonSouth", "buttonEast", "buttonWest", "buttonNorth", "leftShoulder", "rightShoulder",
                "leftTrigger", "rightTrigger", "leftStickPress", "rightStickPress", "select", "start" })
                new ButtonControl(button, this);
            new DpadControl("dpad", this);
            new Vector2Control("leftStick", this);
            new Vector2Control("rightStick", this);
        }

        public ButtonControl startButton => TryGetChildControl<ButtonControl>("start");
    }

    public static class InputSystem
    {
        /// <summary>
        /// The device list starts with one keyboard and one mouse and no gamepad, whatever the host
        /// has attached; in Unity it holds the devices the platform reports.
        /// </summary>
        static readonly List<InputDevice> s_Devices = new() { new Keyboard(), new Mouse() };
        internal static readonly List<InputAction> Enabled = new();
        static readonly List<IObserver<InputControl>> s_AnyButton = new();

        public static IReadOnlyList<InputDevice> devices => s_Devices;
        internal static int updateCount { get; private set; }

        /// <summary>Reports each button that went down in an update; disposing the subscription stops it.</summary>
        public static IObservable<InputControl> onAnyButtonPress { get; } = new AnyButton();

        public static TDevice AddDevice<TDevice>() where TDevice : InputDevice, new()
        {
            var device = new TDevice();
            s_Devices.Add(device);
            return device;
        }

        public static void RemoveDevice(InputDevice device) => s_Devices.Remove(device);

        /// <summary>
        /// The current device is only the last one of its type in the list; Unity also makes a
        /// device current when it receives input, which never happens in this stub.
        /// </summary>
        internal static TDevice Current<TDevice>() where TDevice : InputDevice => s_Devices.OfType<TDevice>().LastOrDefault();

        /// <summary>PlayerLoop.Tick calls this once per frame before Update: commits host input, then reports presses and runs action callbacks.</summary>
        public static void Update()
        {
            updateCount++;
            foreach (var device in s_Devices) device.Commit();
            var pressed = s_Devices.SelectMany(d => d.AllControls())
                .Where(c => c is ButtonControl b && b.Derive == null && b.wasPressedThisFrame).ToList();
            foreach (var control in pressed)
                foreach (var observer in s_AnyButton.ToArray()) observer.OnNext(control);
            foreach (var action in Enabled.ToArray()) action.Tick();
        }

        /// <summary>Controls named by a path such as "&lt;Keyboard&gt;/space" or "&lt;Gamepad&gt;/dpad/up" on every matching device.</summary>
        internal static IEnumerable<InputControl> Resolve(string path)
        {
            // Only paths shaped like <Layout>/child/... are read, with the layout matched against
            // the device's class names up to InputControl; usages, wildcards and device names,
            // which Unity's control paths allow, yield nothing here.
            var end = string.IsNullOrEmpty(path) || path[0] != '<' ? -1 : path.IndexOf('>');
            if (end < 0) yield break;
            var layout = path.Substring(1, end - 1);
            var rest = path.Substring(end + 1).TrimStart('/');
            foreach (var device in s_Devices.ToArray())
                for (var type = device.GetType(); type != typeof(InputControl); type = type.BaseType)
                    if (type.Name.Equals(layout, StringComparison.OrdinalIgnoreCase))
                    {
                        var control = device.TryGetChildControl(rest);
                        if (control != null) yield return control;
                        break;
                    }
        }

        sealed class AnyButton : IObservable<InputControl>
        {
            public IDisposable Subscribe(IObserver<InputControl> observer)
            {
                s_AnyButton.Add(observer);
                return new Subscription(observer);
            }
        }

        sealed class Subscription : IDisposable
        {
            readonly IObserver<InputControl> _observer;
            public Subscription(IObserver<InputControl> observer) => _observer = observer;
            public void Dispose() => s_AnyButton.Remove(_observer);
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public static class Observable
    {
        public static IDisposable Call<TValue>(this IObservable<TValue> source, Action<TValue> action)
            => source.Subscribe(new Caller<TValue>(action));

        sealed class Caller<TValue> : IObserver<TValue>
        {
            readonly Action<TValue> _action;
            public Caller(Action<TValue> action) => _action = action;
            public void OnNext(TValue value) => _action(value);
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }
    }
}
