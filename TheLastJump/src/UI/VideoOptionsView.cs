/*
 * Drives the video options panel. Each of nine stepper rows turns input into a step of -1 or +1.
 * The row's handler then updates either the Display choice or the GraphicsOptions object and
 * redraws the labels. Fill must run before any input, since it binds Graphics and loads the
 * resolution list that ShowDisplay reads. Display is a struct that callers read back after
 * editing. Graphics is the player's options object itself, so graphics steps change it in place.
 */
using System;
using TheLastJump.Settings;
using UnityEngine;
using UnityEngine.UIElements;

namespace TheLastJump.UI
{
    internal sealed class VideoOptionsView : IDisposable
    {
        /// <summary>
        /// Labels are indexed by level value. Presets covers GraphicsOptions Low..Custom (0..4) and
        /// also labels the four effects levels. Each other array has one entry per level its
        /// setting allows.
        /// </summary>
        static readonly string[] Presets = { "Niedrig", "Mittel", "Hoch", "Ultra", "Individuell" };
        static readonly string[] ShadowNames = { "Aus", "Mittel", "Hoch" };
        static readonly string[] TextureNames = { "Viertel", "Halb", "Voll" };
        static readonly string[] EdgeNames = { "Aus", "FXAA", "MSAA 4×" };
        static readonly string[] DistanceNames = { "Kurz", "Mittel", "Weit", "Sehr weit" };
        static readonly string[] ModeNames = { "Beibehalten", "Vollbild", "Rahmenlos", "Fenster" };
        /// <summary>
        /// Frame-rate cycle where 0 shows as the default rate and -1 as unlimited; these are the
        /// values DisplayChoice.IsValid accepts.
        /// </summary>
        static readonly int[] Rates = { 0, 30, 60, 120, 144, -1 };
        readonly DisplayPreview _screen;
        readonly Stepper _mode;
        readonly Stepper _size;
        readonly Stepper _rate;
        readonly Stepper _preset;
        readonly Stepper _shadows;
        readonly Stepper _textures;
        readonly Stepper _edges;
        readonly Stepper _effects;
        readonly Stepper _distance;
        /// <summary>
        /// Sizes offered for the current window mode, replaced by SetDisplay and MoveMode. The list
        /// is empty for Keep or without a display output.
        /// </summary>
        Vector2Int[] _resolutions;

        public DisplayChoice Display { get; private set; }
        public GraphicsOptions Graphics { get; private set; }

        public VideoOptionsView(VisualElement panel, DisplayPreview screen)
        {
            _screen = screen;
            _mode = new Stepper(panel, "window-mode", MoveMode);
            _size = new Stepper(panel, "resolution", MoveResolution);
            _rate = new Stepper(panel, "frame-rate", step =>
            {
                // From 144 (index 4) forward gives index 5, which is -1 (unlimited), and the next
                // step wraps to 0. A rate not in the list gives IndexOf -1, so forward lands on
                // index 0.
                var i = Wrap(Array.IndexOf(Rates, Display.FrameRate) + step, Rates.Length);
                Display = new DisplayChoice(
                    Display.Mode,
                    Display.Width,
                    Display.Height,
                    Rates[i]);
                ShowDisplay();
            });
            _preset = new Stepper(panel, "quality", step =>
            {
                // Custom is treated as High, and the wrap count of 4 keeps the result within
                // Low..Ultra. Custom + 1 gives Ultra, and Ultra + 1 gives Low.
                var current = Graphics.Preset == GraphicsOptions.Custom
                    ? GraphicsOptions.High
                    : Graphics.Preset;
                Graphics.SetPreset(Wrap(current + step, GraphicsOptions.Custom));
                ShowGraphics();
            });
            // Wrap counts match the ranges GraphicsOptions.IsValid checks: three levels for
            // shadows, textures and anti-aliasing, four for effects and distance.
            _shadows = Graphic("shadows", step => Graphics.Shadows = Wrap(Graphics.Shadows + step, 3));
            _textures = Graphic("textures", step => Graphics.Textures = Wrap(Graphics.Textures + step, 3));
            _edges = Graphic("anti-aliasing", step => Graphics.AntiAliasing = Wrap(Graphics.AntiAliasing + step, 3));
            _effects = Graphic("graphics-effects", step => Graphics.Effects = Wrap(Graphics.Effects + step, 4));

            _distance = Graphic("distance", step => Graphics.Distance = Wrap(Graphics.Distance + step, 4));
            if (!screen.Available)
                panel.Q<Label>("display-title").text = "Anzeige im Windows-Spiel";

            // Used by the five detail rows. After one setting changes, RefreshPreset renames the
            // preset, either to Custom or to a preset the values now match again, such as all back
            // at High.
            Stepper Graphic(string name, Action<int> change) =>
                new Stepper(panel, name, step =>
                {
                    change(step);
                    Graphics.RefreshPreset();
                    ShowGraphics();
                });
        }

        /// <summary>
        /// Brings i into 0..count-1 for any i down to -count. Wrap(-1, 4) is 3 and Wrap(4, 4) is 0.
        /// </summary>
        static int Wrap(int i, int count)
        {
            return (i + count) % count;
        }

        public void Fill(PlayerOptions options)
        {
            // Shares the reference, so later steps edit options.Graphics directly.
            Graphics = options.Graphics;
            ShowGraphics();
            SetDisplay(options.Display);
        }

        public void SetDisplay(DisplayChoice choice)
        {
            Display = choice;
            // Loaded before ShowDisplay, which reads its Length.
            _resolutions = _screen.Resolutions(choice.Mode);
            ShowDisplay();
        }

        void ShowGraphics()
        {
            _preset.Show(Presets[Graphics.Preset]);
            _shadows.Show(ShadowNames[Graphics.Shadows]);
            _textures.Show(TextureNames[Graphics.Textures]);
            _edges.Show(EdgeNames[Graphics.AntiAliasing]);
            _effects.Show(Presets[Graphics.Effects]);
            _distance.Show(DistanceNames[Graphics.Distance]);
        }

        void ShowDisplay()
        {
            _mode.Show(ModeNames[(int)Display.Mode], _screen.Available);
            // Keep stores 0 × 0, so the monitor's current size is shown instead. A zero width, as
            // when no output exists, shows as automatic.
            var size = Display.Mode == WindowMode.Keep ? _screen.Current : Display;
            // The row is enabled only when there is more than one size to step through.
            _size.Show(size.Width > 0 ? $"{size.Width} × {size.Height}" : "Automatisch",
                _screen.Available && _resolutions.Length > 1);
            var rate = Display.FrameRate switch
            {
                -1 => "Unbegrenzt",
                0 => "Standard",
                _ => $"{Display.FrameRate} FPS"
            };
            _rate.Show(rate, _screen.Available);
        }

        void MoveMode(int step)
        {
            // Size to carry over; under Keep the real current size is used because the stored one
            // is 0 × 0.
            var current = Display.Mode == WindowMode.Keep ? _screen.Current : Display;
            // Tries modes in the step direction, skipping any non-Keep mode without resolutions.
            // Keep is never skipped, and the fourth attempt wraps back to the current mode.
            for (var attempt = 1; attempt <= ModeNames.Length; attempt++)
            {
                var candidate = (WindowMode)Wrap(
                    (int)Display.Mode + step * attempt, ModeNames.Length);
                var resolutions = _screen.Resolutions(candidate);
                if (candidate != WindowMode.Keep && resolutions.Length == 0)
                    continue;
                var size = new Vector2Int(current.Width, current.Height);
                // If the new mode does not offer the carried-over size, its last listed size is
                // taken. For Keep the list is empty, so the size becomes 0 × 0 as
                // DisplayChoice.IsValid requires.
                if (Array.IndexOf(resolutions, size) < 0)
                    size = resolutions.Length == 0 ? default : resolutions[^1];
                _resolutions = resolutions;
                Display = new DisplayChoice(candidate, size.x, size.y, Display.FrameRate);
                ShowDisplay();
                return;
            }
        }

        void MoveResolution(int step)
        {
            if (_resolutions.Length == 0) return;
            // An unlisted current size gives -1, so a forward step selects the first entry.
            var i = Array.IndexOf(_resolutions, new Vector2Int(Display.Width, Display.Height));
            var size = _resolutions[Wrap(i + step, _resolutions.Length)];
            Display = new DisplayChoice(Display.Mode, size.x, size.y, Display.FrameRate);
            ShowDisplay();
        }

        public void Dispose()
        {
            foreach (var control in new[] { _mode, _size, _rate, _preset, _shadows, _textures,
                _edges, _effects, _distance })
                control.Dispose();
        }

        /// <summary>
        /// One option row: a value button found by name, plus previous and next buttons found by
        /// class in the same parent.
        /// </summary>
        sealed class Stepper : IDisposable
        {
            readonly Button _previous;
            readonly Button _value;
            readonly Button _next;
            readonly Action<int> _step;

            public Stepper(VisualElement panel, string name, Action<int> step)
            {
                _value = panel.Q<Button>(name);
                _previous = _value.parent.Q<Button>(className: "previous");
                _next = _value.parent.Q<Button>(className: "next");
                _step = step;
                // Only the value button takes focus, so keyboard or gamepad navigation lands there
                // and left/right steps the value.
                _previous.focusable = _next.focusable = false;
                _previous.clicked += Previous;
                // Clicking the value itself advances like the next button.
                _value.clicked += Next;
                _next.clicked += Next;
                _value.RegisterCallback<NavigationMoveEvent>(Move);
            }

            public void Show(string value, bool enabled = true)
            {
                _value.text = value;
                // Disables the whole row, arrows included.
                _value.parent.SetEnabled(enabled);
            }

            void Previous() => _step(-1);
            void Next() => _step(1);

            void Move(NavigationMoveEvent evt)
            {
                if (evt.direction == NavigationMoveEvent.Direction.Left) Previous();
                else if (evt.direction == NavigationMoveEvent.Direction.Right) Next();
                else return;
                // Stopping the event keeps left/right from also moving focus; other directions
                // return early and navigate normally.
                evt.StopPropagation();
            }

            public void Dispose()
            {
                _previous.clicked -= Previous;
                _value.clicked -= Next;
                _next.clicked -= Next;
                _value.UnregisterCallback<NavigationMoveEvent>(Move);
            }
        }
    }
}
