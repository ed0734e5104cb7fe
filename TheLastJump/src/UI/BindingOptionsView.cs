/*
 * Builds a UI Toolkit grid of rebinding buttons, one row per command with a keyboard cell and, for
 * most commands, a gamepad cell, and lets the player rebind a cell by clicking it. Capture opens
 * the capture panel, disables the form and subscribes Pressed to any button press. Pressed only
 * records the control and its frame. Tick, which must run every frame, later applies that control
 * through Draft.TryAssign and then either shows the error or refreshes the labels and closes the
 * panel. Cancel undoes the capture state, and Dispose also unhooks the cancel button and empties
 * the rows.
 */
using System;
using System.Collections.Generic;
using TheLastJump.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.UIElements;

namespace TheLastJump.UI
{
    /// <summary>Listens for the next key or button, ignoring the press that opened the capture and any press after Escape or Start.</summary>
    internal sealed class BindingOptionsView : IDisposable
    {
        private readonly VisualElement _form;
        private readonly VisualElement _rows;
        private readonly VisualElement _capture;
        private readonly Label _heading;
        private readonly Label _current;
        private readonly Label _prompt;
        private readonly Label _error;
        private readonly Label _tip;
        /// <summary>
        /// Original text of the tip label, restored by Fill after a power-up notice has replaced
        /// it.
        /// </summary>
        private readonly string _instruction;
        private readonly Button _cancel;
        private readonly List<Cell> _cells = new();
        /// <summary>
        /// Handle from onAnyButtonPress; it is set only while a capture is open, and Cancel
        /// disposes it.
        /// </summary>
        private IDisposable _listening;
        /// <summary>
        /// The cell being rebound; null means no capture is open, which Capture, Pressed and Cancel
        /// all check.
        /// </summary>
        private Cell _active;
        /// <summary>
        /// The press recorded by Pressed and the frame it arrived in; Tick acts on it only once
        /// Time.frameCount has moved past that frame.
        /// </summary>
        private InputControl _picked;
        private int _inputFrame;

        /// <summary>The form's working copy of the bindings.</summary>
        public FieldBindings Draft { get; private set; }
        /// <summary>Standard controls, used to mark bindings that differ from them.</summary>
        private readonly FieldBindings _defaults = new FieldBindings();

        /// <summary>Creates every binding row once, with a keyboard cell and, where available, a gamepad cell.</summary>
        public BindingOptionsView(VisualElement root)
        {
            _form = root.Q("preferences");
            _rows = root.Q("binding-rows");
            // Finds the tip by its USS class rather than by element name.
            _tip = _form.Q<Label>(null, "binding-tip");
            _instruction = _tip.text;
            _capture = root.Q("binding-capture");
            _heading = _capture.Q<Label>("binding-heading");
            _current = _capture.Q<Label>("binding-current");
            _prompt = _capture.Q<Label>("binding-prompt");
            _error = _capture.Q<Label>("binding-error");
            _cancel = _capture.Q<Button>("binding-cancel");
            _cancel.clicked += Cancel;

            // The four movement commands pass pad: false and get only a keyboard cell; the other
            // six get both.
            Add(FieldCommand.Up, "up", "Vorwärts", pad: false);
            Add(FieldCommand.Left, "left", "Nach links", pad: false);
            Add(FieldCommand.Down, "down", "Rückwärts", pad: false);
            Add(FieldCommand.Right, "right", "Nach rechts", pad: false);
            Add(FieldCommand.Jump, "jump", "Springen");
            Add(FieldCommand.Sprint, "sprint", "Sprinten");
            Add(FieldCommand.Power, "power", "Power-up aktivieren");
            Add(FieldCommand.StartRound, "start", "Bär ansprechen");
            Add(FieldCommand.Stats, "stats", "Statistik");
            Add(FieldCommand.ReturnToMenu, "menu", "Zum Hauptmenü");
        }

        private void Add(FieldCommand command, string id, string title, bool pad = true)
        {
            var row = new VisualElement();
            row.AddToClassList("binding-line");
            var name = new Label(title);
            name.AddToClassList("binding-name");
            row.Add(name);
            _rows.Add(row);
            // The keyboard cell is added before the gamepad cell, so each row reads name,
            // keyboard, gamepad, and _cells keeps the same order.
            Create(false);
            void Create(bool gamepad)
            {
                var cell = new Cell(command, title, gamepad);
                // Produces element names such as "key-jump" and "pad-jump".
                cell.Key.name = (gamepad ? "pad-" : "key-") + id;
                cell.Key.AddToClassList("binding-cell");
                // The lambda captures this cell, so a click opens capture for exactly this command
                // and device.
                cell.Key.clicked += () => Capture(cell);
                row.Add(cell.Key);
                _cells.Add(cell);
            }
            if (pad) Create(true);
        }

        /// <summary>Refreshes every key or button label and the change badges from the given bindings.</summary>
        public void Fill(FieldBindings bindings)
        {
            Draft = bindings;
            // Resetting the tip here clears any earlier power-up notice; Tick sets its notice
            // after calling Fill so that it survives.
            _tip.text = _instruction;
            foreach (var cell in _cells)
            {
                cell.Key.text = Draft.Label(cell.Command, cell.Pad);
                // The badge compares label text with a fresh default set, so a binding whose label
                // matches the default shows as unchanged.
                cell.Key.EnableInClassList("changed", cell.Key.text != _defaults.Label(cell.Command, cell.Pad));
            }
        }

        private void Capture(Cell cell)
        {
            // A click while another capture is open is ignored, so only one capture runs at a
            // time.
            if (_active != null) return;
            _active = cell;
            _heading.text = cell.Title;
            _current.text = (cell.Pad ? "Gamepad" : "Tastatur") + "   ·   " + cell.Key.text;
            _prompt.text = cell.Pad ? "Drücke den gewünschten Knopf." : "Drücke die gewünschte Taste.";
            _error.AddToClassList("hidden");
            _cancel.text = cell.Pad ? "Start   ·   Abbrechen" : "Esc   ·   Abbrechen";
            // Disabling the form keeps the other cells from being clicked while the capture panel
            // is open.
            _form.SetEnabled(false);
            _capture.RemoveFromClassList("hidden");
            _capture.Focus();
            _listening = InputSystem.onAnyButtonPress.Call(Pressed);
        }

        private static bool Cancels(InputControl control)
        {
            // Escape and Start cancel no matter which device the active cell belongs to.
            return control.device is Keyboard keyboard && control == keyboard.escapeKey
                || control.device is Gamepad gamepad && control == gamepad.startButton;
        }

        private void Pressed(InputControl control)
        {
            // Only the first press counts; later presses are dropped until Tick has consumed it.
            if (_active == null || _picked != null) return;
            // For example, a gamepad cell ignores every keyboard key except Escape, and a keyboard
            // cell ignores every gamepad button except Start.
            if (!Cancels(control) && (_active.Pad ? control.device is not Gamepad : control.device is not Keyboard)) return;
            _picked = control;
            _inputFrame = Time.frameCount;
        }

        /// <summary>Applies a deliberate key or button after the capture frame ends; Escape or Start abandons the attempt.</summary>
        public void Tick()
        {
            // A press is never applied in the frame in which it was detected.
            if (_picked == null || _inputFrame == Time.frameCount) return;
            var control = _picked;
            _picked = null;
            if (!Cancels(control))
            {
                // The power-up label is read before assigning, so Tick can tell when rebinding
                // another command moved the power-up to a different control.
                var power = Draft.Label(FieldCommand.Power, _active.Pad);
                // On failure the panel stays open with the message shown, and because _picked is
                // already cleared, the next press is tried.
                if (!Draft.TryAssign(_active.Command, _active.Pad, control, out var problem))
                {
                    _error.text = problem;
                    _error.RemoveFromClassList("hidden");
                    return;
                }
                Fill(Draft);
                var newPower = Draft.Label(FieldCommand.Power, _active.Pad);
                // The notice appears only when a different command's assignment changed the
                // power-up label.
                if (_active.Command != FieldCommand.Power && power != newPower)
                    _tip.text = "Power-up jetzt mit " + newPower + " aktivieren.";
            }
            // Reached after a successful assignment as well as after Escape or Start, so both
            // close the capture.
            Cancel();
        }

        private void Cancel()
        {
            // This guard lets Dispose and the cancel button call Cancel when no capture is open.
            if (_active == null) return;
            var cell = _active;
            _active = null;
            _picked = null;
            _listening.Dispose();
            _listening = null;
            _capture.AddToClassList("hidden");
            _form.SetEnabled(true);
            // Focus goes back to the cell that was being rebound.
            cell.Key.Focus();
        }

        /// <summary>Stops capture, removes the callback and clears the rows.</summary>
        public void Dispose()
        {
            Cancel();
            _cancel.clicked -= Cancel;
            _rows.Clear();
            _cells.Clear();
        }

        /// <summary>
        /// One clickable binding button, tied to a command, its display title and whether it edits
        /// the gamepad binding.
        /// </summary>
        private sealed class Cell
        {
            public readonly FieldCommand Command;
            public readonly string Title;
            public readonly bool Pad;
            public readonly Button Key = new Button();
            public Cell(FieldCommand command, string title, bool pad)
            {
                Command = command;
                Title = title;
                Pad = pad;
            }
        }
    }
}
