/*
 * Shows one other player as an animated copy driven by received motion frames. The constructor
 * builds an inactive root and a display coloured for its slot. Reset and Add feed frames into a
 * MotionHistory; Apply moves the root, activates it on its first pose and hands the display the
 * time elapsed since the last pose shown. Dispose deactivates and destroys the root, after which
 * Reset throws and Add returns false.
 */
using System;
using UnityEngine;
using TheLastJump.Networking;

namespace TheLastJump.Characters
{
    internal sealed partial class RemoteCourier : IDisposable
    {
        private readonly CourierAnimator _display;
        private readonly int _slot;
        RunAlignment _run;
        /// <summary>
        /// Seconds stamp of the last pose passed to the display, used to work out the next pose's
        /// elapsed time.
        /// </summary>
        double _shown;
        bool _holding;

        internal Transform Root { get; private set; }
        readonly MotionHistory _history = new();

        internal RemoteCourier(CourierAnimator model, int slot = 0)
        {
            if (!model) throw new ArgumentNullException(nameof(model));
            _slot = slot;
            var gameObject = new GameObject("Remote courier");
            // Stays hidden until Apply shows the first pose.
            gameObject.SetActive(false);
            Root = gameObject.transform; _display = model.CreateDisplay(Root);
            _display.GetComponent<CourierColours>().Wear(slot);
        }

        /// <summary>Restarts ordering and snaps to a freshly arrived confirmed frame.</summary>
        internal void Reset(in MotionFrame first)
        {
            if (!Root) throw new ObjectDisposedException(nameof(RemoteCourier));
            _history.Reset(first); _run = default; Apply(first, first.Position, true);
        }

        /// <summary>Adds one confirmed motion frame; ordering is independent of display pacing.</summary>
        internal bool Add(in MotionFrame frame) => Root && _history.Add(frame);

        /// <summary>Shows the copy at a display time without seat, meadow or rope context.</summary>
        internal bool Present(double displaySeconds)
        {
            return Present(displaySeconds, default, default, default);
        }

        /// <summary>
        /// Shows the interpolated pose at a display time; with a confirmed frame and a live clock
        /// the run alignment adds its short lead toward the latest confirmed motion.
        /// </summary>
        internal bool Present(double displaySeconds, in MotionFrame confirmed, double liveSeconds,
            in TheLastJump.Rope.RopeShape shape)
        {
            if (!Root || !_history.TrySample(displaySeconds, out var pose)) return false;
            var position = confirmed.Seconds > 0
                ? _run.Position(pose, confirmed, liveSeconds, shape) : pose.Position;
            Apply(pose, position, false);
            return true;
        }

        private void Apply(in MotionFrame pose, Vector3 position, bool snap)
        {
            Root.SetPositionAndRotation(position, Quaternion.Euler(0, pose.Yaw, 0));
            if (!Root.gameObject.activeSelf) Root.gameObject.SetActive(true);
            if (_holding) _display.HoldPose(false);
            _holding = false;
            _display.Present(
                pose.State, pose.GroundSpeed, pose.VerticalSpeed,
                snap ? 0f : (float)(pose.Seconds - _shown), snap);
            _shown = pose.Seconds;
        }

        public void Dispose()
        {
            if (!Root) return;
            // Deactivated first because Destroy takes effect only at the end of the frame.
            Root.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(Root.gameObject);
            Root = null;
        }
    }
}
