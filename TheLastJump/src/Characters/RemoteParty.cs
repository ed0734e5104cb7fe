/*
 * Tracks the remote copies of up to twelve players, one slot each, with no copy for this screen's
 * own slot. It keeps the two courier rigs it is given, and the three per-slot arrays share the
 * slot index. Dispose disposes each existing copy once; later calls do nothing.
 */
using System;
using UnityEngine;
using TheLastJump.Networking;
using TheLastJump.Rope;

namespace TheLastJump.Characters
{
    /// <summary>The remote copies of the other players in the session.</summary>
    internal sealed partial class RemoteParty : IDisposable
    {
        readonly CourierAnimator _milla, _fenn;
        readonly int _localSlot;
        bool _disposed;

        /// <summary>
        /// The root of the copy for a slot, so the camera can be steered by it. Null while
        /// that slot has no copy.
        /// </summary>
        internal Transform Root(int slot) { return _copies[slot] == null ? null : _copies[slot].Root; }

        readonly RemoteCourier[] _copies = new RemoteCourier[12];
        readonly SeatFrame[] _previous = new SeatFrame[12];
        readonly byte[] _warp = new byte[12];

        /// <param name="localSlot">
        /// This screen's own player, which gets no remote copy.
        /// </param>
        public RemoteParty(int localSlot, CourierAnimator milla, CourierAnimator fenn)
        {
            // Casting to uint turns negative values into large ones, so one comparison rejects
            // both ends of the range.
            if ((uint)localSlot >= 12)
                throw new ArgumentOutOfRangeException(nameof(localSlot));
            if (!milla || !fenn) throw new ArgumentException("Both courier rigs are required.");
            _milla = milla; _fenn = fenn; _localSlot = localSlot;
        }

        /// <summary>
        /// Draws every other player from the sample without meadow or rope context.
        /// </summary>
        public void Present(in MeadowSample sample)
        {
            Present(sample, default, default);
        }

        /// <summary>
        /// Keeps one copy per occupied seat other than this screen's own: a new occupant or a
        /// swap (a changed warp count) snaps a fresh pose, newer confirmed motion is added, and
        /// every copy is shown at the sample's time. Emptied seats lose their copy.
        /// </summary>
        public void Present(in MeadowSample sample, in LiveMeadow live, RopeShape shape)
        {
            var frame = sample.Confirmed;
            for (int slot = 0; slot < _copies.Length; slot++)
            {
                var seat = frame != null && slot < frame.Capacity && slot != _localSlot ? frame[slot] : default;
                if (!seat.Occupied)
                {
                    _copies[slot]?.Dispose();
                    _copies[slot] = null;
                    _previous[slot] = default;
                    continue;
                }
                byte warp = frame.Powers.Tricks.Players[slot].Warp;
                if (_copies[slot] == null || _previous[slot].Assignment != seat.Assignment ||
                    _previous[slot].Courier != seat.Courier)
                {
                    _copies[slot]?.Dispose();
                    _copies[slot] = new RemoteCourier(seat.Courier == Bootstrap.Courier.Milla ? _milla : _fenn, slot);
                    _copies[slot].Reset(seat.Motion);
                }
                else if (_warp[slot] != warp) _copies[slot].Reset(seat.Motion);
                else if (seat.Motion.Seconds > _previous[slot].Motion.Seconds) _copies[slot].Add(seat.Motion);
                _warp[slot] = warp;
                _previous[slot] = seat;
                _copies[slot].Present(sample.Seconds, seat.Motion, live.Clock, shape);
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Empty slots are skipped by the null-conditional call.
            foreach (var c in _copies) c?.Dispose();
        }
    }
}
