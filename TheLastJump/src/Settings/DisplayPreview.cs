/*
 * Runs a display preview cycle over an output. TryBegin applies a choice and sets a deadline, and
 * Poll is called with the current time until the output reports that state. Confirm ends the
 * preview, and FinishSave keeps the display or restores the previous one if saving failed.
 * Cancellations and timeouts go through Restore, whose failure adds a note to the returned
 * message. A running preview or an unfinished save blocks a new start.
 */
using System;
using UnityEngine;

namespace TheLastJump.Settings
{
    /// <summary>
    /// Applies a display choice transactionally. The preceding display mode is restored
    /// if the player cancels or the confirmation deadline expires.
    /// </summary>
    internal sealed class DisplayPreview
    {
        public const double TimeoutSeconds = 12;
        readonly IDisplayOutput _output;
        DisplayChoice _requested;
        double _started;
        bool _awaitingSave;
        /// <summary>
        /// The default output is the Windows display; the internal constructor accepts any
        /// IDisplayOutput.
        /// </summary>
        public DisplayPreview() : this(new WindowsDisplay())
        {
        }

        internal DisplayPreview(IDisplayOutput output)
        {
            _output = output;
        }

        public bool Available => _output.Available;
        /// <summary>
        /// Without an output the current choice reads as the default value.
        /// </summary>
        public DisplayChoice Current =>
            Available ? _output.Current : default;
        public bool Pending { get; private set; }
        public bool Ready { get; private set; }
        public double Deadline { get; private set; }
        public string RestoreMessage { get; private set; }

        public Vector2Int[] Resolutions(WindowMode mode)
        {
            // Keep has no size list of its own, so it and an unavailable output give an empty
            // array.
            return Available && mode != WindowMode.Keep
                ? _output.Resolutions(mode)
                : Array.Empty<Vector2Int>();
        }

        public bool TryApplySaved(DisplayChoice choice, out string message)
        {
            message = null;
            // The all-default choice counts as nothing saved and succeeds without touching the
            // display.
            if (choice.Equals(default))
                return true;
            if (!CanStart(choice, out message))
                return false;
            _output.Apply(choice);
            return true;
        }

        public bool TryBegin(DisplayChoice choice, double now, double seconds, out string message)
        {
            if (!CanStart(choice, out message))
                return false;
            // Requires a finite, non-negative start and a span big enough to move now forward. For
            // example, now 10 with 12 seconds gives a deadline of 22.
            if (!double.IsFinite(now) || !double.IsFinite(now + seconds) ||
                now < 0 || now + seconds <= now)
            {
                message = "Die Vorschau benötigt eine gültige Zeitspanne.";
                return false;
            }

            _requested = choice;
            _started = now;
            Deadline = now + seconds;
            RestoreMessage = null;
            _output.Apply(choice);
            Pending = true;
            // A display that already matches is ready at once; otherwise Poll waits for it.
            Ready = Matches();
            return true;
        }

        public bool Poll(double now, out string message)
        {
            message = null;
            if (!Pending) return true;
            // A non-finite time, time before the start, or reaching the deadline all cancel the
            // preview.
            if (!double.IsFinite(now) || now < _started || now >= Deadline)
                return Cancel("Die Vorschau ist abgelaufen.", out message);
            if (!_output.SameMonitor)
                return Cancel("Der Monitor hat sich geändert. Bitte die Anzeige erneut auswählen.", out message);
            // Once matched, the output must stay matched. A preview with no match within 2 seconds
            // is cancelled: with a start of 10, a poll at 12 without a match reverts.
            if (Matches())
                Ready = true;
            else if (Ready || now - _started >= 2)
                return Cancel("Die gewählte Anzeige wurde nicht übernommen.", out message);
            return true;
        }

        public bool Confirm(double now, out string message)
        {
            // Polling first means an expired or drifted preview is cancelled instead of confirmed.
            if (!Poll(now, out message)) return false;
            if (!Ready)
            {
                message = Pending ? "Die Anzeige wechselt noch." : "Keine aktive Vorschau.";
                return false;
            }
            // Rechecked because the monitor's size list can change while the preview runs.
            if (!Supported(_requested))
                return Cancel("Die Auflösung ist auf diesem Monitor nicht mehr verfügbar.", out message);
            Pending = Ready = false;
            // The display stays applied until FinishSave reports whether the choice was written.
            _awaitingSave = true;
            return true;
        }

        public void FinishSave(bool saved)
        {
            if (!_awaitingSave)
                return;
            // Cleared first, so a second call does nothing.
            _awaitingSave = false;
            if (!saved)
                Restore();
        }

        public void Revert()
        {
            if (!Pending) return;
            Pending = Ready = false;
            Restore();
        }

        void Restore()
        {
            if (!_output.Restore())
                RestoreMessage = "Die vorige Anzeige konnte auf diesem Monitor nicht vollständig wiederhergestellt werden.";
        }

        bool Cancel(string reason, out string message)
        {
            Revert();
            // A failed restore appends its note to the reason.
            message = RestoreMessage == null ? reason : reason + " " + RestoreMessage;
            return false;
        }

        bool CanStart(DisplayChoice choice, out string message)
        {
            // Checks run in order and the first failing message is kept; null means the choice may
            // start.
            message = null;
            {
                if (Pending)
                    message = "Bitte die laufende Vorschau zuerst abschließen.";
                else if (_awaitingSave)
                    message = "Die Anzeige wird noch gespeichert.";
                else if (!Available)
                    message = "Anzeigeänderungen sind nur im Windows-Spiel verfügbar.";
                else if (!choice.IsValid)
                    message = "Die Anzeigeeinstellungen sind ungültig.";
                else if (!Supported(choice))
                    message = $"{choice.Width} × {choice.Height} ist auf diesem Monitor nicht verfügbar.";
            }
            return message == null;
        }

        bool Supported(DisplayChoice choice)
        {
            // Keep needs no size check; other modes need their exact size in the output's list.
            return choice.Mode == WindowMode.Keep ||
                Array.IndexOf(Resolutions(choice.Mode), new Vector2Int(choice.Width, choice.Height)) >= 0;
        }

        bool Matches()
        {
            // Reads the output directly rather than the Available-gated Current. Keep ignores mode
            // and size, and a frame rate of 0 ignores the rate.
            var current = _output.Current;
            return (_requested.Mode == WindowMode.Keep ||
                    (_requested.Mode == current.Mode && _requested.Width == current.Width &&
                     _requested.Height == current.Height)) &&
                   (_requested.FrameRate == 0 || _requested.FrameRate == current.FrameRate);
        }
    }
}
