/*
 * Runs the host side of a round: it routes link events and guest packets into a HostGroup, sends
 * one state packet for each 1/30 s of accumulated time, reports the worst guest ping and drives
 * the lobby control for admitting waiting guests. Slot 0 is never addressed, so every loop here
 * walks slots 1 to capacity−1. Each tick writes one shared packet body into a reused buffer. Only
 * the per-guest address fields are rewritten before each send.
 */
using System;
using TheLastJump.Bootstrap;
using TheLastJump.GameModes;
using TheLastJump.Player;
using UnityEngine;

namespace TheLastJump.Networking
{
    // Fixed 30-Hz host broadcaster.
    internal sealed class MeadowHost
    {
        /// <summary>
        /// Deflection needed to step the selection. The stick must then fall below NeutralThreshold
        /// before it can step again, so holding it moves one guest, not one per frame.
        /// </summary>
        const float ChangeThreshold = 0.6F;
        const float NeutralThreshold = 0.3F;

        readonly MeadowParty _party;
        readonly ScoreChase _game;
        readonly HostGroup _group;
        readonly MeadowLink _link;
        readonly MeadowFrame _frame = new();
        readonly byte[] _message = new byte[MeadowPacket.MaxLength];
        /// <summary>
        /// Scratch list of connected guests not yet in the round, refilled on every ManageGuests
        /// call. It is sized to capacity, but since slot 0 is skipped it never fills.
        /// </summary>
        readonly int[] _waiting;

        int _lastSlot = -1;
        int _selected;
        uint _sequence;
        double _credit;
        bool _cycling;
        int _lastSelected;
        int _lastCount;
        Courier _lastCourier;
        string _label;

        internal MeadowHost(MeadowParty party, ScoreChase game, MeadowLink link)
        {
            _party = party;
            _game = game;
            _group = new HostGroup(party, game, Unity.Netcode.NetworkManager.ServerClientId);
            _link = link;
            _waiting = new int[party.Capacity];
            link.Joining += _group.Join;
            link.Departed += peer => _group.Remove(peer);
            link.Message += Receive;
        }

        void Receive(ulong sender, ArraySegment<byte> message)
        {
            // Packets of exactly 9 or 21 bytes go to Activate; every other length goes to
            // ReceiveInput.
            if (message.Count == PowerPacket.RequestLength || message.Count == TrickPacket.RequestLength)
            {
                _group.Activate(sender, message.AsSpan());
                return;
            }

            _group.ReceiveInput(sender, message.AsSpan());
        }

        internal void SendTick(double seconds, double step)
        {
            if (_party.Count == 1 || !_link.Connected)
            {
                return;
            }

            // Accumulates ticks owed at 30 Hz. For example, a step of 0.05 s adds 1.5, one frame
            // is sent and 0.5 carries over. The 1e-6 lets a sum such as 0.9999999 count as a due
            // tick.
            _credit += step * 30;
            if (_credit + 1e-6 < 1)
            {
                return;
            }

            // Removes every whole tick, so at most one frame goes out per call even after a long
            // step. A step of 0.1 s gives 3, one send and 0 left over.
            _credit -= Math.Floor(_credit + 1e-6);
            _group.Capture(seconds, _frame);

            Span<byte> buffer = _message;
            // The body is written once per tick. Address then overwrites only the slot and that
            // guest's acknowledged input sequence, so it must run after Write and before each
            // Send.
            int length = MeadowPacket.Write(buffer, ++_sequence, _frame);
            for (int slot = 1; slot < _party.Capacity; slot++)
            {
                if (_group.PeerAt(slot) is not { } destination)
                {
                    continue;
                }

                MeadowPacket.Address(buffer, slot, _party[slot].Controls.LastSequence);
                _link.Send(destination, _message, length);
            }
        }

        internal int MaxPing()
        {
            // Stays −1 when no guest is connected or no ping is available.
            int ping = -1;
            for (int slot = 1; slot < _party.Capacity; slot++)
            {
                if (_group.PeerAt(slot) is { } peer)
                {
                    ping = Math.Max(ping, _link.Ping(peer));
                }
            }

            return ping;
        }

        internal string ManageGuests(bool open, FieldInput input, string code)
        {
            // Copying takes the whole frame: it also blanks the stick and suppresses Start, so one
            // press cannot both copy and admit.
            bool copying = open && input.CopyPressed;
            if (copying)
            {
                GUIUtility.systemCopyBuffer = code;
            }

            int waitingCount = 0;
            for (int slot = 1; slot < _party.Capacity; slot++)
            {
                if (_group.PeerAt(slot).HasValue && !_game.IsPlaying(slot))
                {
                    _waiting[waitingCount++] = slot;
                }
            }

            if (waitingCount == 0 || !_game.CanAdmit)
            {
                // Resetting means the next time guests wait, the selection starts at the first of
                // them.
                _selected = 0;
                return null;
            }

            float direction = open && !copying ? input.Move.x : 0;
            if (!_cycling && Mathf.Abs(direction) >= ChangeThreshold)
            {
                _selected += direction > 0 ? 1 : -1;
                _cycling = true;
            }
            else if (Mathf.Abs(direction) < NeutralThreshold)
            {
                _cycling = false;
            }

            // Wraps into range. For example, −1 with 3 waiting gives 2, and a stale index of 4
            // after guests leave, with 2 waiting, folds to 0.
            _selected = (_selected + waitingCount) % waitingCount;
            int slotIndex = _waiting[_selected];
            if (open && input.StartPressed && !copying)
            {
                _group.Admit(_group.PeerAt(slotIndex).Value);
                return null;
            }

            // The label is rebuilt only when something shown changes, so no new string is made
            // each frame. For example, slot 2 as the second of three waiting reads as its courier,
            // then "3", then "2/3".
            if (slotIndex != _lastSlot || _party[slotIndex].Courier != _lastCourier || _lastCount != waitingCount || _lastSelected != _selected)
            {
                _lastSlot = slotIndex;
                _lastCourier = _party[slotIndex].Courier;
                _lastCount = waitingCount;
                _lastSelected = _selected;
                string name = $"{_lastCourier} {slotIndex + 1}";
                _label = waitingCount > 1 ? $"{name}  ·  {_selected + 1}/{waitingCount}" : name;
            }

            return _label;
        }
    }
}
