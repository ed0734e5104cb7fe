/*
 * Binds network peers to party seats and gives each seat an assignment number that guest messages
 * must carry. Join, Admit and Remove change the seat table; ReceiveInput, AcceptInput and Activate
 * accept a message only from a known guest seat whose current assignment matches. Capture hands
 * the assignment table to the replicated frame.
 */
using System;
using TheLastJump.Bootstrap;
using TheLastJump.GameModes;
using TheLastJump.PowerUps;
using UnityEngine;

namespace TheLastJump.Networking
{
    // Maps peers to seats, hands out assignments, and filters their input.
    internal sealed class HostGroup
    {
        public int SeatOf(ulong peer)
        {
            // Empty seats hold null, which never equals a peer ID.
            for (var i = 0; i < _peers.Length; i++)
                if (_peers[i] == peer) return i;
            return -1;
        }

        internal ulong? PeerAt(int slot) => _peers[slot];

        public uint AssignmentOf(ulong peer)
        {
            var slot = SeatOf(peer);
            return slot < 0 ? 0 : _assignments[slot];
        }

        public JoinResult Join(ulong peer, Courier courier)
        {
            if (SeatOf(peer) >= 0) return JoinResult.AlreadyPresent;
            if (courier != Courier.Milla && courier != Courier.Fenn) return JoinResult.UnknownCourier;
            // Guests take the first seat from 1 on with no peer and no runner that the party also
            // accepts.
            for (var i = 1; i < _party.Capacity; i++)
            {
                if (_peers[i] != null || _party[i] != null) continue;
                if (!_party.Join(i, courier, _game.CanStart)) continue;
                _peers[i] = peer;
                Assign(i);
                return JoinResult.Accepted;
            }
            return JoinResult.Full;
        }

        private void Assign(int slot)
        {
            // Assignments increase by one and wrap from uint.MaxValue to 2, never yielding 0,
            // which marks an empty seat, or 1, which the host holds from the start.
            _lastAssignment = _lastAssignment == uint.MaxValue ? 2 : _lastAssignment + 1;
            _assignments[slot] = _lastAssignment;
        }

        public bool ReceiveInput(ulong sender, ReadOnlySpan<byte> message) =>
            MeadowMessages.TryReadInput(message, out var assignment, out var frame) &&
            AcceptInput(sender, assignment, in frame);

        internal bool Activate(ulong sender, ReadOnlySpan<byte> message)
        {
            var slot = SeatOf(sender);
            // Unknown peers (-1) and the host seat (0) cannot send activations.
            if (slot <= 0) return false;
            if (PowerPacket.TryRequest(message, out var assignment, out var pickup))
                return _assignments[slot] == assignment && _game.Activate(slot, pickup);
            if (TrickPacket.TryRequest(message, out assignment, out pickup, out var target, out var aim))
            {
                if (_assignments[slot] != assignment || _game.Effects is not { } effects) return false;
                var held = effects.Status(slot).Held;
                // The held trick byte must be at least 4, and a target must be given exactly when
                // the trick is single-target.
                if ((byte)held < 4 || TrickRules.Single(held) != (target != 0u)) return false;
                var victim = -1;
                if (target != 0u)
                {
                    // The target is found by its assignment among seats with a peer; if several
                    // match, the last seat wins.
                    for (var i = 0; i < _peers.Length; i++)
                        if (_peers[i] != null && _assignments[i] == target) victim = i;
                    if (victim < 0) return false;
                }
                return _party.Activate(slot, pickup, new TrickAim(aim, victim));
            }
            return false;
        }

        // Input counts only from a known guest seat carrying its current
        // assignment while that seat may compete.
        public bool AcceptInput(ulong sender, uint assignment, in ControlFrame frame)
        {
            var slot = SeatOf(sender);
            return slot > 0 && _assignments[slot] == assignment
                && _game.CanCompete(slot) && _party.AcceptInput(slot, in frame);
        }

        // Admission renews the seat's assignment and marks it playing.
        public bool Admit(ulong peer)
        {
            var slot = SeatOf(peer);
            if (slot <= 0 || _game.IsPlaying(slot) || !_game.CanAdmit) return false;
            // A new assignment means messages stamped with the seat's earlier number are rejected
            // from now on.
            Assign(slot);
            _game.SetPlaying(slot, true);
            return true;
        }

        public bool Remove(ulong peer)
        {
            var s = SeatOf(peer);
            if (s <= 0) return false;
            // The seat's assignment is left in place; only the peer link is cleared so the seat
            // can be joined again.
            _party.Leave(s);
            _peers[s] = null;
            return true;
        }

        private readonly MeadowParty _party;
        private readonly ScoreChase _game;
        private readonly ulong?[] _peers;
        private readonly uint[] _assignments;
        private uint _lastAssignment = 1;

        // Seat 0 belongs to the host.
        public HostGroup(MeadowParty party, ScoreChase game, ulong hostId)
        {
            _party = party;
            _game = game;
            // Both tables are sized to the party; seat 0 starts with the host peer and assignment
            // 1.
            _peers = new ulong?[party.Capacity];
            _peers[0] = hostId;
            _assignments = new uint[party.Capacity];
            _assignments[0] = _lastAssignment;
        }

        public void Capture(double seconds, MeadowFrame destination) =>
            destination.Capture(seconds, _game, _party, _assignments);
    }
}
