// Stand-in for the engine (Unity Transport adapter for Netcode): a real UDP transport, or with UseWebSockets a
// stream transport over TCP on the same port, carrying connects, reliable ordered and unreliable payloads,
// keep-alives with round-trip times, time-outs and disconnects between programs over this machine's network.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Unity.Netcode.Transports.UTP
{
    /// <summary>
    /// Every packet starts with its kind: Hello asks to connect and Welcome answers it, Loose carries
    /// an unreliable payload, Ordered a numbered reliable one (a data or a close marker) that is resent
    /// until an Ack covers it, Ping and Pong measure the round trip, and Bye ends a connection at once.
    /// Over TCP each packet travels behind a two-byte length. The server gives connections IDs from 1;
    /// a client sees its server as ServerClientId 0.
    /// </summary>
    public class UnityTransport : NetworkTransport
    {
        public bool UseWebSockets;
        public int ConnectTimeoutMS = 1000;
        public int MaxConnectAttempts = 60;
        public int DisconnectTimeoutMS = 30000;

        const byte Hello = 1, Welcome = 2, Loose = 3, Ordered = 4, Ack = 5, Ping = 6, Pong = 7, Bye = 8;
        const byte DataMark = 0, CloseMark = 1;
        const int PingMs = 500, ResendMs = 200, CloseMs = 2000;

        sealed class Peer
        {
            public ulong Id;
            public EndPoint Address;
            public Socket Stream;
            public byte[] Incoming = new byte[4096];
            public int Filled;
            public bool Up, Closing, AckDue;
            public long Heard, Pinged, ClosedAt;
            public uint NextOut = 1, NextIn = 1;
            public double Rtt;
            public readonly List<(uint seq, byte[] packet, long sent)> Unacked = new();
            public readonly Dictionary<uint, byte[]> Early = new();
        }

        string _address, _listen;
        ushort _port;
        Socket _udp, _listener, _dialing;
        Task _dial;
        bool _server, _running;
        readonly Dictionary<ulong, Peer> _peers = new();
        readonly Dictionary<EndPoint, Peer> _byAddress = new();
        Peer _host;
        ulong _lastId;
        int _attempts;
        long _attemptAt;
        readonly byte[] _buffer = new byte[65536];
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static long Now => Clock.ElapsedMilliseconds;

        public override ulong ServerClientId => 0;

        /// <summary>The client connects to ipv4Address:port; a server listens on listenAddress (or ipv4Address) at port.</summary>
        public void SetConnectionData(bool forceOverrideCommandLineArgs, string ipv4Address, ushort port, string listenAddress = null) =>
            (_address, _port, _listen) = (ipv4Address, port, listenAddress);

        /// <summary>
        /// Does nothing in this stub, while Unity Transport reads its settings and prepares its
        /// network driver here.
        /// </summary>
        public override void Initialize(NetworkManager networkManager = null) { }

        public override bool StartServer()
        {
            if (_running || !IPAddress.TryParse(_listen ?? _address, out var ip)) return false;
            try
            {
                var socket = new Socket(ip.AddressFamily, UseWebSockets ? SocketType.Stream : SocketType.Dgram, UseWebSockets ? ProtocolType.Tcp : ProtocolType.Udp);
                if (UseWebSockets) _listener = socket; else _udp = socket;
                socket.Bind(new IPEndPoint(ip, _port));
                if (UseWebSockets) socket.Listen(16);
                socket.Blocking = false;
            }
            catch (SocketException) { Shutdown(); return false; }
            return _running = _server = true;
        }

        public override bool StartClient()
        {
            if (_running || !IPAddress.TryParse(_address, out var ip)) return false;
            try
            {
                if (!UseWebSockets)
                {
                    _udp = new Socket(ip.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                    _udp.Bind(new IPEndPoint(ip.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
                    _udp.Blocking = false;
                }
            }
            catch (SocketException) { Shutdown(); return false; }
            _host = new Peer { Id = ServerClientId, Address = new IPEndPoint(ip, _port), Heard = Now };
            _attempts = 0;
            _attemptAt = Now - ConnectTimeoutMS;
            _server = false;
            return _running = true;
        }

        public override void Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery networkDelivery)
        {
            if (Find(clientId) is not { Up: true, Closing: false } peer) return;
            // Only Unreliable goes out as a loose packet, so UnreliableSequenced travels here
            // reliably and in order, whereas Unity Transport sends it unreliably and drops packets
            // that arrive late.
            if (networkDelivery == NetworkDelivery.Unreliable)
            {
                var packet = new byte[1 + payload.Count];
                packet[0] = Loose;
                payload.AsSpan().CopyTo(packet.AsSpan(1));
                Raw(peer, packet);
            }
            else Queue(peer, DataMark, payload);
        }

        public override NetworkEvent PollEvent(out ulong clientId, out ArraySegment<byte> payload, out float receiveTime)
        { clientId = 0; payload = default; receiveTime = 0; return NetworkEvent.Nothing; }

        /// <summary>Sends a reliable close marker after anything still queued; no event is raised here.</summary>
        public override void DisconnectRemoteClient(ulong clientId)
        {
            if (!_server || Find(clientId) is not { Closing: false } peer) return;
            if (!peer.Up) { Drop(peer); return; }
            Queue(peer, CloseMark, default);
            peer.Closing = true;
            peer.ClosedAt = Now;
        }

        public override void DisconnectLocalClient()
        {
            if (_host == null) return;
            Raw(_host, new[] { Bye });
            Drop(_host);
        }

        public override ulong GetCurrentRtt(ulong clientId) => Find(clientId) is { } peer ? (ulong)Math.Ceiling(peer.Rtt) : 0;

        public override void Shutdown()
        {
            // Last resends and a Bye let peers hear the end at once instead of timing out.
            foreach (var peer in Peers())
            {
                foreach (var (_, packet, _) in peer.Unacked) Raw(peer, packet);
                if (peer.Up) Raw(peer, new[] { Bye });
                Drop(peer);
            }
            _udp?.Dispose(); _listener?.Dispose(); _dialing?.Dispose();
            _udp = _listener = _dialing = null;
            _dial = null;
            _running = false;
        }

        protected override void OnEarlyUpdate()
        {
            if (!_running) return;
            try
            {
                while (_listener != null && _listener.Poll(0, SelectMode.SelectRead))
                {
                    var stream = _listener.Accept();
                    stream.Blocking = stream.NoDelay = true;
                    var peer = new Peer { Id = ++_lastId, Stream = stream, Heard = Now };
                    _peers[peer.Id] = peer;
                }
                if (_dial is { IsCompleted: true } && _host != null)
                {
                    if (_dial.IsCompletedSuccessfully) { _host.Stream = _dialing; _dialing.NoDelay = true; Raw(_host, new[] { Hello }); }
                    else _dialing.Dispose();
                    _dial = null; _dialing = null;
                }
                while (_running && _udp != null && _udp.Available > 0)
                {
                    EndPoint from = new IPEndPoint(_udp.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                    int length;
                    try { length = _udp.ReceiveFrom(_buffer, ref from); }
                    catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset) { continue; }
                    var peer = _server ? Known(from, _buffer[0]) : from.Equals(_host?.Address) ? _host : null;
                    if (peer != null && length > 0) Handle(peer, new ArraySegment<byte>(_buffer, 0, length));
                }
                foreach (var peer in Peers()) if (peer.Stream != null) ReadStream(peer);
            }
            catch (SocketException) { InvokeOnTransportEvent(NetworkEvent.TransportFailure, ServerClientId, default, Seconds); }
        }

        protected override void OnPostLateUpdate()
        {
            if (!_running) return;
            var now = Now;
            if (_host is { Up: false } && now - _attemptAt >= ConnectTimeoutMS) Dial();
            foreach (var peer in Peers())
            {
                if (peer.AckDue)
                {
                    var ack = new byte[5];
                    ack[0] = Ack;
                    BinaryPrimitives.WriteUInt32LittleEndian(ack.AsSpan(1), peer.NextIn);
                    Raw(peer, ack);
                    peer.AckDue = false;
                }
                for (var i = 0; i < peer.Unacked.Count; i++)
                    if (now - peer.Unacked[i].sent >= ResendMs) { Raw(peer, peer.Unacked[i].packet); peer.Unacked[i] = peer.Unacked[i] with { sent = now }; }
                if (peer.Up && now - peer.Pinged >= PingMs)
                {
                    var ping = new byte[9];
                    ping[0] = Ping;
                    BinaryPrimitives.WriteInt64LittleEndian(ping.AsSpan(1), now);
                    Raw(peer, ping);
                    peer.Pinged = now;
                }
                // A closing connection ends once its close marker is acknowledged or after a grace time.
                if (peer.Closing && (peer.Unacked.Count == 0 || now - peer.ClosedAt > CloseMs)) { Raw(peer, new[] { Bye }); Drop(peer); }
                else if (peer != _host && now - peer.Heard > DisconnectTimeoutMS) Lost(peer);
                else if (peer == _host && peer.Up && now - peer.Heard > DisconnectTimeoutMS) Lost(peer);
            }
        }

        /// <summary>One connect attempt per ConnectTimeoutMS; after MaxConnectAttempts the client reports a disconnect.</summary>
        void Dial()
        {
            if (_attempts++ >= MaxConnectAttempts) { Lost(_host); return; }
            _attemptAt = Now;
            if (!UseWebSockets) { Raw(_host, new[] { Hello }); return; }
            if (_host.Stream != null || _dial != null) return;
            _dialing = new Socket(((IPEndPoint)_host.Address).AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            _dial = _dialing.ConnectAsync(_host.Address);
        }

        /// <summary>A UDP sender becomes a connection only by saying Hello.</summary>
        Peer Known(EndPoint from, byte kind)
        {
            if (_byAddress.TryGetValue(from, out var peer) || kind != Hello) return peer;
            peer = new Peer { Id = ++_lastId, Address = from, Heard = Now };
            _peers[peer.Id] = peer;
            _byAddress[from] = peer;
            return peer;
        }

        void ReadStream(Peer peer)
        {
            try
            {
                if (peer.Stream.Available == 0)
                {
                    // Readable with nothing to read means the other side closed the stream.
                    if (peer.Stream.Poll(0, SelectMode.SelectRead)) Lost(peer);
                    return;
                }
                var read = peer.Stream.Receive(_buffer);
                if (peer.Filled + read > peer.Incoming.Length) Array.Resize(ref peer.Incoming, Math.Max(peer.Incoming.Length * 2, peer.Filled + read));
                Array.Copy(_buffer, 0, peer.Incoming, peer.Filled, read);
                peer.Filled += read;
                var start = 0;
                while (peer.Filled - start >= 2 && BinaryPrimitives.ReadUInt16LittleEndian(peer.Incoming.AsSpan(start)) is var size && peer.Filled - start - 2 >= size)
                {
                    var packet = peer.Incoming.AsSpan(start + 2, size).ToArray();
                    start += 2 + size;
                    if (size > 0) Handle(peer, packet);
                    if (peer.Stream == null) return;
                }
                Array.Copy(peer.Incoming, start, peer.Incoming, 0, peer.Filled - start);
                peer.Filled -= start;
            }
            catch (SocketException) { Lost(peer); }
        }

        void Handle(Peer peer, ArraySegment<byte> packet)
        {
            if (peer.Stream == null && peer.Address == null) return;
            peer.Heard = Now;
            var kind = packet[0];
            if (_server && kind == Hello)
            {
                Raw(peer, new[] { Welcome });
                if (!peer.Up && !peer.Closing) { peer.Up = true; Raise(NetworkEvent.Connect, peer, default); }
                return;
            }
            // A client counts as connected on the first answer from its server.
            if (!_server && !peer.Up && kind != Bye) { peer.Up = true; Raise(NetworkEvent.Connect, peer, default); }
            if (!peer.Up) return;
            switch (kind)
            {
                case Loose when !peer.Closing:
                    Raise(NetworkEvent.Data, peer, packet.Slice(1));
                    break;
                case Ordered when packet.Count >= 6:
                    var seq = BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(1));
                    peer.AckDue = true;
                    if (seq >= peer.NextIn) peer.Early.TryAdd(seq, packet.Slice(5).ToArray());
                    while (peer.Up && peer.Early.Remove(peer.NextIn, out var message))
                    {
                        peer.NextIn++;
                        if (message[0] == CloseMark) Lost(peer);
                        else if (!peer.Closing) Raise(NetworkEvent.Data, peer, new ArraySegment<byte>(message, 1, message.Length - 1));
                    }
                    break;
                case Ack when packet.Count >= 5:
                    var next = BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(1));
                    peer.Unacked.RemoveAll(u => u.seq < next);
                    break;
                case Ping when packet.Count >= 9:
                    var pong = packet.ToArray();
                    pong[0] = Pong;
                    Raw(peer, pong);
                    break;
                case Pong when packet.Count >= 9:
                    var sample = Now - BinaryPrimitives.ReadInt64LittleEndian(packet.AsSpan(1));
                    peer.Rtt = peer.Rtt == 0 ? Math.Max(sample, 0.5) : peer.Rtt * 0.875 + sample * 0.125;
                    break;
                case Bye:
                    Lost(peer);
                    break;
            }
        }

        void Queue(Peer peer, byte mark, ArraySegment<byte> payload)
        {
            var packet = new byte[6 + payload.Count];
            packet[0] = Ordered;
            var seq = peer.NextOut++;
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(1), seq);
            packet[5] = mark;
            payload.AsSpan().CopyTo(packet.AsSpan(6));
            peer.Unacked.Add((seq, packet, Now));
            Raw(peer, packet);
        }

        void Raw(Peer peer, byte[] packet)
        {
            try
            {
                if (peer.Stream != null)
                {
                    var framed = new byte[2 + packet.Length];
                    BinaryPrimitives.WriteUInt16LittleEndian(framed, (ushort)packet.Length);
                    packet.CopyTo(framed, 2);
                    peer.Stream.Send(framed);
                }
                else if (_udp != null && peer.Address != null) _udp.SendTo(packet, peer.Address);
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>The other side went away: the connection is dropped and, if it was open, reported.</summary>
        void Lost(Peer peer)
        {
            var report = peer.Up && !peer.Closing || peer == _host;
            Drop(peer);
            if (report) Raise(NetworkEvent.Disconnect, peer, default);
        }

        void Drop(Peer peer)
        {
            peer.Up = false;
            peer.Closing = true;
            peer.Stream?.Dispose();
            peer.Stream = null;
            peer.Address = peer == _host ? null : peer.Address;
            if (peer == _host) { _host = null; _dialing?.Dispose(); _dialing = null; _dial = null; return; }
            _peers.Remove(peer.Id);
            if (peer.Address != null) _byAddress.Remove(peer.Address);
            peer.Address = null;
        }

        void Raise(NetworkEvent kind, Peer peer, ArraySegment<byte> payload) => InvokeOnTransportEvent(kind, peer.Id, payload, Seconds);

        List<Peer> Peers() => _server ? _peers.Values.ToList() : _host == null ? new List<Peer>() : new List<Peer> { _host };

        Peer Find(ulong id) => _server ? _peers.GetValueOrDefault(id) : id == ServerClientId ? _host : null;

        static float Seconds => (float)Clock.Elapsed.TotalSeconds;
    }
}
