/*
 * Builds a Netcode NetworkManager at runtime for either side of an invite-only group and exposes
 * it as raw byte messages. The host approves a connection by invitation and seat count and parks
 * it as pending until it connects. It then asks the Joining handler to accept the peer, and
 * Departed fires only for peers that were accepted. Start must be called once after construction.
 * Connected gates all sending and receiving, and Failure keeps the first failure seen. CloseGroup
 * disconnects guests, Drained reports when every accepted guest has gone, and BeginShutdown and
 * Dispose stop and destroy the manager.
 */
using System;
using System.Collections.Generic;
using TheLastJump.Bootstrap;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace TheLastJump.Networking
{
    internal sealed class MeadowLink : IDisposable
    {
        const string ListenFailure = "Gruppe konnte nicht geöffnet werden. Prüfe die Adresse und Port 7777 (UDP und TCP).";

        readonly byte[] _invitation;
        readonly NetworkManager _manager;
        readonly NetworkTransport _transport;
        readonly bool _host;
        readonly int _capacity;
        readonly bool _background;

        bool _closing;
        bool _draining;
        bool _disposed;
        bool _joined;

        internal event Func<ulong, Courier, JoinResult> Joining;
        internal event Action<ulong> Departed;
        internal event Action<ulong, ArraySegment<byte>> Message;
        internal string Failure { get; private set; }
        /// <summary>
        /// Turns false while draining or closing and after any failure, so Send and Receive go
        /// quiet as soon as CloseGroup runs.
        /// </summary>
        internal bool Connected => _joined && !_closing && !_draining && Failure == null
            && _manager && _manager.IsListening && !_manager.ShutdownInProgress;

        /// <summary>
        /// Peers approved but not yet connected, with the courier read from their invitation. They
        /// count toward the seat limit so approvals still in flight are included.
        /// </summary>
        readonly Dictionary<ulong, Courier> _pending = new();
        byte[] _incoming = new byte[MeadowPacket.MaxLength];
        /// <summary>
        /// Peers the Joining handler accepted. Only these raise Departed and count for Drained.
        /// </summary>
        readonly HashSet<ulong> _accepted = new();

        internal MeadowLink(ConnectionChoice choice, Courier courier, int capacity)
        {
            _host = choice.Host;
            _capacity = capacity;
            _background = Application.runInBackground;
            _invitation = choice.Invitation();

            var root = new GameObject("The Last Jump • Gruppe");
            // The object is kept inactive while components are added and configured, so they awake
            // only once NetworkConfig is set.
            root.SetActive(false);
            _manager = root.AddComponent<NetworkManager>();
            if (_host)
            {
                // The host listens on both a plain driver and a WebSocket driver, so native and
                // browser guests can join. A client uses WebSockets only in a WebGL build.
                var crossplay = root.AddComponent<CrossplayTransport>();
                crossplay.Configure(Driver(root, choice, false), Driver(root, choice, true));
                _transport = crossplay;
            }
            else
            {
                _transport = Driver(root, choice,
                    Application.platform == RuntimePlatform.WebGLPlayer);
            }

            _manager.NetworkConfig = new NetworkConfig
            {
                NetworkTransport = _transport,
                TickRate = 30,
                ConnectionApproval = true,
                ProtocolVersion = GroupInvitation.Protocol,
                ConnectionData = GroupInvitation.Create(choice, courier),
                EnableSceneManagement = false,
                ForceSamePrefabs = false,
                EnableNetworkLogs = false
            };

            root.SetActive(true);
        }

        static UnityTransport Driver(GameObject root, ConnectionChoice choice, bool web)
        {
            var driver = root.AddComponent<UnityTransport>();
            driver.UseWebSockets = web;
            // Overrides any command-line connection settings. Only the host passes a listen
            // address.
            driver.SetConnectionData(
                true,
                choice.Address,
                choice.Port,
                choice.Host ? choice.Address : null);
            // Up to six attempts of 1 s each, so a client gives up after about 6 s. A silent peer
            // counts as gone after 8 s.
            driver.ConnectTimeoutMS = 1000;
            driver.MaxConnectAttempts = 6;
            driver.DisconnectTimeoutMS = 8000;
            return driver;
        }

        internal void Start()
        {
            if (_host)
            {
                // Approval runs only on the host. All handlers are attached before starting so no
                // early event is missed.
                _manager.ConnectionApprovalCallback = Approve;
            }

            _manager.OnConnectionEvent += ConnectionChanged;
            _manager.OnTransportFailure += Lost;
            bool started = _host ? _manager.StartHost() : _manager.StartClient();
            if (!started)
            {
                // A failed start is recorded like a lost transport, and the message handler is
                // never registered.
                Lost();
                return;
            }

            _manager.CustomMessagingManager.OnUnnamedMessage += Receive;
            if (_host)
            {
                // The host counts as joined at once; a client waits for its ClientConnected event.
                _joined = true;
            }
        }

        void Approve(
            NetworkManager.ConnectionApprovalRequest request,
            NetworkManager.ConnectionApprovalResponse response)
        {
            // Starts from a rejection, so each early return refuses the peer. The host's own
            // connection is always approved.
            response.CreatePlayerObject = false;
            response.Pending = false;
            response.Approved = false;
            ulong peer = request.ClientNetworkId;
            if (peer == NetworkManager.ServerClientId)
            {
                response.Approved = true;
                return;
            }
            if (_closing || _draining || !GroupInvitation.Matches(_invitation, request.Payload, out Courier courier))
            {
                response.Reason = "invitation";
                return;
            }
            // The seat check counts the host, accepted and pending peers. With capacity 4, 2
            // accepted and 1 pending, the sum is 4 and the request is refused. A peer that is
            // already pending is refused too.
            if (1 + _accepted.Count + _pending.Count >= _capacity || _pending.ContainsKey(peer))
            {
                response.Reason = "capacity";
                return;
            }

            _pending.Add(peer, courier);
            response.Approved = true;
        }

        void ConnectionChanged(NetworkManager sender, ConnectionEventData change)
        {
            if (_closing)
            {
                return;
            }

            ulong peer = change.ClientId;
            if (change.EventType == ConnectionEvent.ClientConnected)
            {
                if (!_host)
                {
                    _joined = true;
                    return;
                }
                if (peer == NetworkManager.ServerClientId)
                {
                    return;
                }

                // A peer that connects with no pending entry is disconnected. So is one the
                // handler does not accept, including when no handler is subscribed.
                if (_pending.Remove(peer, out Courier courier) && Joining?.Invoke(peer, courier) == JoinResult.Accepted)
                {
                    _accepted.Add(peer);
                    return;
                }

                sender.DisconnectClient(peer, "capacity");
                return;
            }

            if (change.EventType == ConnectionEvent.ClientDisconnected)
            {
                if (!_host)
                {
                    // The client keeps only the first notice, built from the server's disconnect
                    // reason and whether it had already joined.
                    Failure ??= GroupInvitation.Notice(sender.DisconnectReason, _joined);
                    return;
                }
                if (peer == NetworkManager.ServerClientId)
                {
                    // The host seeing its own client disconnect counts as losing the group.
                    Lost();
                    return;
                }

                // Clears a peer that left before connecting finished. Departed fires only for
                // accepted peers.
                _pending.Remove(peer);
                if (_accepted.Remove(peer))
                {
                    Departed?.Invoke(peer);
                }
            }
        }

        void Lost()
        {
            Failure ??= _host ? ListenFailure : GroupInvitation.Notice(null, _joined);
        }

        internal int Ping(ulong peer)
        {
            if (!Connected)
            {
                return -1;
            }

            ulong rtt = _transport.GetCurrentRtt(peer);
            // An RTT of zero, or one beyond int range, is reported as −1, the same as having no
            // connection.
            return rtt <= int.MaxValue && rtt > 0 ? (int)rtt : -1;
        }

        void Receive(ulong peer, FastBufferReader reader)
        {
            int length = reader.Length - reader.Position;
            // Drops empty or oversize messages and ones from the wrong direction. The host ignores
            // its own server id, and a client ignores anything not from the server.
            if (!Connected || length <= 0 || length > _incoming.Length || _host == (peer == NetworkManager.ServerClientId))
            {
                return;
            }

            reader.ReadBytesSafe(ref _incoming, length);
            // The segment wraps a shared buffer that the next message overwrites, so handlers must
            // copy whatever they keep.
            Message?.Invoke(peer, new ArraySegment<byte>(_incoming, 0, length));
        }

        internal void Send(ulong peer, byte[] payload, int count, bool reliable = false)
        {
            if (!Connected || count <= 0 || count > MeadowPacket.MaxLength)
            {
                return;
            }

            using var writer = new FastBufferWriter(count, Allocator.Temp);
            writer.WriteBytesSafe(payload, count);
            // Unreliable by default. Reliable sends use sequenced delivery, so they arrive in
            // order.
            _manager.CustomMessagingManager.SendUnnamedMessage(
                peer,
                writer,
                reliable ? NetworkDelivery.ReliableSequenced : NetworkDelivery.Unreliable);
        }

        internal bool CloseGroup()
        {
            if (!_host || !Connected || _accepted.Count == 0)
            {
                return false;
            }

            // Set first so that Approve refuses newcomers and Connected turns false, which stops
            // Send and Receive during the drain.
            _draining = true;
            var guests = _manager.ConnectedClientsIds;
            for (int index = guests.Count - 1; index >= 0; index--)
            {
                if (guests[index] != NetworkManager.ServerClientId)
                {
                    _manager.DisconnectClient(guests[index], "closed");
                }
            }

            return true;
        }

        /// <summary>
        /// Becomes true once the ClientDisconnected event of every accepted guest has arrived.
        /// </summary>
        internal bool Drained => _accepted.Count == 0;

        /// <summary>
        /// True when the manager object is gone, or when it has stopped listening and finished
        /// shutting down.
        /// </summary>
        internal bool Stopped => !_manager || (!_manager.IsListening && !_manager.ShutdownInProgress);

        internal void BeginShutdown()
        {
            if (_closing)
            {
                return;
            }

            // Makes repeat calls do nothing. Handlers are detached before Shutdown, so events
            // raised while stopping never reach the group.
            _closing = true;
            if (!_manager)
            {
                return;
            }

            _manager.OnConnectionEvent -= ConnectionChanged;
            _manager.OnTransportFailure -= Lost;
            if (_manager.CustomMessagingManager is not null)
            {
                _manager.CustomMessagingManager.OnUnnamedMessage -= Receive;
            }

            if (_manager.IsListening && !_manager.ShutdownInProgress)
            {
                _manager.Shutdown();
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            BeginShutdown();
            // Restores the runInBackground value captured at construction.
            Application.runInBackground = _background;
            if (_manager)
            {
                UnityEngine.Object.Destroy(_manager.gameObject);
            }
        }
    }
}
