/*
 * The player's choice of group: hosting on one of this PC's IPv4 addresses, or joining with a
 * lobby code. The code carries everything a guest needs: the host address, the port and the
 * 12-byte invitation token, plus two check bytes, as 32 characters of Crockford base 32 in four
 * groups. The default value means offline play.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace TheLastJump.Networking
{
    internal readonly struct ConnectionChoice
    {
        internal const ushort GamePort = 7777;
        const int TokenSize = 12, AddressSize = 4, BodySize = AddressSize + 2 + TokenSize, CodeBytes = BodySize + 2;
        const string Digits = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        readonly byte[] _token;

        internal string Code { get; }
        internal string Address { get; }
        internal ushort Port { get; }
        internal bool Host { get; }
        internal bool Online => _token != null;

        ConnectionChoice(IPAddress address, ushort port, byte[] token, bool host)
        {
            Address = address.ToString();
            Port = port;
            Host = host;
            _token = token;
            var bytes = new byte[CodeBytes];
            address.TryWriteBytes(bytes, out _);
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(AddressSize), port);
            token.CopyTo(bytes, AddressSize + 2);
            Check(bytes).CopyTo(bytes.AsSpan(BodySize));
            Code = Encode(bytes);
        }

        /// <summary>
        /// A copy of the token a guest must present; empty when offline.
        /// </summary>
        internal byte[] Invitation() => (byte[])_token?.Clone() ?? Array.Empty<byte>();

        /// <summary>
        /// This PC only (loopback) first, then every IPv4 address of an active network adapter.
        /// </summary>
        internal static string[] HostAddresses()
        {
            var addresses = new List<string> { IPAddress.Loopback.ToString() };
            try
            {
                foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (var unicast in adapter.GetIPProperties().UnicastAddresses)
                    {
                        var address = unicast.Address;
                        // Self-assigned 169.254.x.x addresses reach no group.
                        if (address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(address)
                            || address.GetAddressBytes()[0] == 169 && address.GetAddressBytes()[1] == 254) continue;
                        if (!addresses.Contains(address.ToString())) addresses.Add(address.ToString());
                    }
                }
            }
            catch (NetworkInformationException) { }
            return addresses.ToArray();
        }

        internal static bool TryHost(string address, out ConnectionChoice choice, out string error)
        {
            choice = default;
            if (!IPAddress.TryParse(address ?? string.Empty, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
            {
                error = "Bitte wähle eine gültige IPv4-Adresse.";
                return false;
            }
            if (Array.IndexOf(HostAddresses(), ip.ToString()) < 0)
            {
                error = "Diese Adresse gehört nicht (mehr) zu diesem PC. Bitte wähle sie neu aus.";
                return false;
            }
            choice = new ConnectionChoice(ip, GamePort, RandomNumberGenerator.GetBytes(TokenSize), true);
            error = null;
            return true;
        }

        internal static bool TryJoin(string code, out ConnectionChoice choice, out string error)
        {
            choice = default;
            var bytes = Decode(code ?? string.Empty);
            if (bytes == null)
            {
                error = string.IsNullOrWhiteSpace(code) ? "Bitte gib einen Lobbycode ein." : "Der Lobbycode ist unvollständig oder enthält ungültige Zeichen.";
                return false;
            }
            var address = new IPAddress(bytes.AsSpan(0, AddressSize));
            var port = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(AddressSize));
            if (!Check(bytes).SequenceEqual(bytes.AsSpan(BodySize)) || port == 0 || address.Equals(IPAddress.Any))
            {
                error = "Der Lobbycode ist fehlerhaft. Bitte kopiere ihn erneut.";
                return false;
            }
            choice = new ConnectionChoice(address, port, bytes.AsSpan(AddressSize + 2, TokenSize).ToArray(), false);
            error = null;
            return true;
        }

        static ReadOnlySpan<byte> Check(byte[] bytes) => SHA256.HashData(bytes.AsSpan(0, BodySize)).AsSpan(0, 2);

        // 20 bytes are 160 bits, exactly 32 digits of five bits, shown in groups of eight.
        static string Encode(byte[] bytes)
        {
            var text = new System.Text.StringBuilder();
            for (var i = 0; i < CodeBytes * 8 / 5; i++)
            {
                if (i > 0 && i % 8 == 0) text.Append('-');
                text.Append(Digits[Bits(bytes, i * 5)]);
            }
            return text.ToString();
        }

        /// <summary>
        /// Ignores case, spaces and dashes, and reads O as 0 and I or L as 1; null unless exactly
        /// 32 digits remain.
        /// </summary>
        static byte[] Decode(string code)
        {
            var bytes = new byte[CodeBytes];
            var bit = 0;
            foreach (var c in code.ToUpperInvariant())
            {
                if (c is '-' || char.IsWhiteSpace(c)) continue;
                var digit = Digits.IndexOf(c switch { 'O' => '0', 'I' or 'L' => '1', _ => c });
                if (digit < 0 || bit >= CodeBytes * 8) return null;
                for (var b = 4; b >= 0; b--, bit++)
                    if ((digit >> b & 1) != 0) bytes[bit / 8] |= (byte)(0x80 >> bit % 8);
            }
            return bit == CodeBytes * 8 ? bytes : null;
        }

        static int Bits(byte[] bytes, int start)
        {
            var value = 0;
            for (var bit = start; bit < start + 5; bit++) value = value << 1 | bytes[bit / 8] >> 7 - bit % 8 & 1;
            return value;
        }
    }
}
