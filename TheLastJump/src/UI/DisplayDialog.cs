/*
 * Runs a UI Toolkit confirmation panel around a DisplayPreview so a new display choice can be kept
 * or undone. Open asks the preview to begin with the start time and a 12-second window; if that
 * fails, it reports the message at once and shows nothing. Tick must then be called repeatedly
 * with real time: it polls the preview, enables Keep once the preview is ready and updates the
 * countdown. The Undo and Keep buttons or cancel navigation end the dialog through Close, which
 * hides the panel and passes the accepted flag and message to the finish callback.
 */
using System;
using TheLastJump.Settings;
using UnityEngine;
using UnityEngine.UIElements;

namespace TheLastJump.UI
{
    internal sealed class DisplayDialog : IDisposable
    {
        private readonly VisualElement _dialog;
        private readonly Label _remaining;
        private readonly Button _undo, _keep;
        private readonly Action<bool, string> _finish;
        private readonly DisplayPreview _screen;
        /// <summary>
        /// The last whole-second value written, so the label is only rewritten when the value
        /// changes.
        /// </summary>
        private int _seconds;

        public DisplayDialog(VisualElement root, DisplayPreview screen, Action<bool, string> finish)
        {
            _screen = screen;
            _finish = finish;
            _dialog = root.Q("confirmation");
            _remaining = _dialog.Q<Label>("remaining");
            _undo = _dialog.Q<Button>("undo-display");
            _keep = _dialog.Q<Button>("keep-display");
            _undo.clicked += Undo;
            _keep.clicked += Keep;
            _dialog.RegisterCallback<NavigationCancelEvent>(Cancel);
        }

        public void Open(DisplayChoice choice)
        {
            double now = Time.realtimeSinceStartupAsDouble;
            if (!_screen.TryBegin(choice, now, DisplayPreview.TimeoutSeconds, out string message))
            {
                _finish(false, message);
                return;
            }
            // Resetting to 0 makes the first Tick write the label.
            _seconds = 0;
            _dialog.RemoveFromClassList("hidden");
            Tick(now);
            _undo.Focus();
        }

        public void Tick(double now)
        {
            if (!_screen.Pending) return;
            // A failed poll ends the dialog as not accepted, with the preview's message.
            if (!_screen.Poll(now, out string message))
            {
                Close(false, message);
                return;
            }
            if (_keep.enabledSelf != _screen.Ready) _keep.SetEnabled(_screen.Ready);
            // Rounding up means 11.2 seconds left shows as 12.
            int seconds = (int)Math.Ceiling(_screen.Deadline - now);
            if (seconds == _seconds) return;
            _seconds = seconds;
            _remaining.text = $"Zur bisherigen Anzeige in {seconds} s";
        }

        private void Undo()
        {
            // Ignored when nothing is pending, so a second click or cancel does not revert again.
            if (!_screen.Pending) return;
            _screen.Revert();
            Close(false, _screen.RestoreMessage);
        }

        private void Cancel(NavigationCancelEvent evt)
        {
            evt.StopPropagation();
            Undo();
        }

        private void Keep()
        {
            if (!_screen.Ready) return;
            bool accepted = _screen.Confirm(Time.realtimeSinceStartupAsDouble, out string message);
            Close(accepted, message);
        }

        private void Close(bool accepted, string message)
        {
            _dialog.AddToClassList("hidden");
            _finish(accepted, message);
        }

        public void Dispose()
        {
            // Any pending change is reverted and the save finished as false before the handlers
            // are removed.
            _screen.Revert();
            _screen.FinishSave(false);
            _undo.clicked -= Undo;
            _keep.clicked -= Keep;
            _dialog.UnregisterCallback<NavigationCancelEvent>(Cancel);
        }
    }
}
