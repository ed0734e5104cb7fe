/*
 * Builds and checks join requests for a group and turns rejection reasons into player-facing text.
 * A request is 13 bytes: a courier byte then the 12-byte token from the connection choice.
 */
using System;
using TheLastJump.Bootstrap;

namespace TheLastJump.Networking
{
    // A join request is the courier byte followed by the group's invitation token.
    internal static class GroupInvitation
    {
        internal const ushort Protocol = 7;
        const int TokenSize = 12;
        internal const string Invalid = "invitation", Full = "capacity", Closed = "closed";

        internal static byte[] Create(in ConnectionChoice choice, Courier courier)
        {
            var message = new byte[1 + TokenSize];
            message[0] = (byte)courier;
            choice.Invitation().CopyTo(message, 1);
            return message;
        }

        internal static bool Matches(ReadOnlySpan<byte> expected, ReadOnlySpan<byte> payload, out Courier courier)
        {
            courier = default;
            // Only courier bytes 0 and 1 pass; any other length for the token or the payload fails
            // before comparison.
            if (expected.Length != TokenSize || payload.Length != 1 + TokenSize || payload[0] > 1) return false;
            var difference = 0;
            // The XOR differences are ORed over all 12 bytes, so the loop does not stop at the
            // first mismatch and the result is 0 only if every byte matches.
            for (var i = 0; i < TokenSize; i++) difference |= expected[i] ^ payload[i + 1];
            if (difference != 0) return false;
            courier = (Courier)payload[0];
            return true;
        }

        /// <summary>
        /// Known reason codes map to fixed messages; any other reason reports a lost host if the
        /// guest had joined and an unreachable group otherwise.
        /// </summary>
        internal static string Notice(string reason, bool joined) => reason switch
        {
            Invalid => "Der Lobbycode passt nicht zu dieser Gruppe. Bitte neu kopieren.",
            Full => "Diese Gruppe ist bereits voll.",
            Closed => "Der Host hat die Gruppe geschlossen.",
            _ => joined ? "Die Verbindung zum Host wurde unterbrochen." : "Gruppe nicht erreichbar. Bitte prüfe den Lobbycode und die Netzwerkverbindung.",
        };
    }
}
