// Stand-in for the engine (Netcode for GameObjects): the network manager with connection approval, connection events and unnamed custom messages over a NetworkTransport.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Buffers.Binary;
using System.Text;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>Moves raw payloads between this program and its peers. Events are raised through
    /// InvokeOnTransportEvent or returned by PollEvent; the manager pumps EarlyUpdate and PostLateUpdate.</summary>
    public abstract class NetworkTransport : MonoBehaviour
    {
        public delegate void TransportEventDelegate(NetworkEvent eventType, ulong clientId, ArraySegment<byte> payload, float receiveTime);
        public event TransportEventDelegate OnTransportEvent;
        protected void InvokeOnTransportEvent(NetworkEvent eventType, ulong clientId, ArraySegment<byte> payload, float receiveTime) =>
            OnTransportEvent?.Invoke(eventType, clientId, payload, receiveTime);

        public abstract ulong ServerClientId { get; }
        public abstract void Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery networkDelivery);
        public abstract NetworkEvent PollEvent(out ulong clientId, out ArraySegment<byte> payload, out float receiveTime);
        public abstract bool StartClient();
        public abstract bool StartServer();
        public abstract void DisconnectRemoteClient(ulong clientId);
        public abstract void DisconnectLocalClient();
        public abstract ulong GetCurrentRtt(ulong clientId);
        public abstract void Shutdown();
        public abstract void Initialize(NetworkManager networkManager = null);

        protected virtual void OnEarlyUpdate() { }
        protected virtual void OnPostLateUpdate() { }
        /// <summary>Receives: run before the frame's scripts.</summary>
        public void EarlyUpdate() => OnEarlyUpdate();
        /// <summary>Flushes resends, acknowledgements and keep-alives: run after the frame's scripts.</summary>
        public void PostLateUpdate() => OnPostLateUpdate();
    }

    public sealed class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        /// <summary>
        /// Nothing in this stub reads the tick rate, and its default is 50 where Netcode for
        /// GameObjects uses 30.
        /// </summary>
        public uint TickRate = 50;
        public bool ConnectionApproval;
        public ushort ProtocolVersion;
        public byte[] ConnectionData = Array.Empty<byte>();
        /// <summary>
        /// Scene management and the same-prefabs check have no effect in this stub; in Netcode for
        /// GameObjects these settings make the server synchronise scenes and compare prefab lists
        /// with joining clients.
        /// </summary>
        public bool EnableSceneManagement = true;
        public bool ForceSamePrefabs = true;
        public bool EnableNetworkLogs = true;
    }

    /// <summary>
    /// Only two connection events exist here; Netcode for GameObjects also tells clients about
    /// other clients through peer connected and peer disconnected events.
    /// </summary>
    public enum ConnectionEvent { ClientConnected, ClientDisconnected = 2 }

    public struct ConnectionEventData
    {
        public ConnectionEvent EventType;
        public ulong ClientId;
    }

    public sealed class CustomMessagingManager
    {
        public delegate void UnnamedMessageDelegate(ulong clientId, FastBufferReader reader);
        public event UnnamedMessageDelegate OnUnnamedMessage;
        readonly NetworkManager _manager;

        internal CustomMessagingManager(NetworkManager manager) => _manager = manager;

        public void SendUnnamedMessage(ulong clientId, FastBufferWriter messageBuffer, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            _manager.SendCustom(clientId, NetworkManager.Unnamed, messageBuffer.ToArray(), networkDelivery);

        internal void Receive(ulong sender, ArraySegment<byte> payload) => OnUnnamedMessage?.Invoke(sender, new FastBufferReader(payload));
    }

    /// <summary>Runs a server (with its own client 0 when hosting) or a client on one NetworkTransport.
    /// Its Update pumps the transport once per frame. Every payload starts with one byte naming the
    /// manager's message: a join request, an approval, a disconnect reason or an unnamed message.</summary>
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        internal const byte Request = 0, Approval = 1, Reason = 2, Unnamed = 3;

        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public sealed class ConnectionApprovalResponse
        {
            /// <summary>
            /// Only Approved, Pending and Reason are read in this stub; CreatePlayerObject spawns
            /// nothing here, whereas Netcode for GameObjects spawns the player prefab for an
            /// approved client when it is set.
            /// </summary>
            public bool Approved, CreatePlayerObject, Pending;
            public string Reason;
        }

        public NetworkConfig NetworkConfig;
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action<NetworkManager, ConnectionEventData> OnConnectionEvent;
        public event Action OnTransportFailure;

        public bool IsListening { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        /// <summary>On a client, the reason the server gave when it refused or dropped this client.</summary>
        public string DisconnectReason { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => _connected;

        NetworkTransport _transport;
        bool _server, _joined;
        ulong _localId, _lastId;
        readonly List<ulong> _connected = new();
        readonly Dictionary<ulong, ulong> _clientOf = new(), _transportOf = new();
        readonly List<(ulong id, ConnectionApprovalResponse response)> _pending = new();

        public bool StartHost()
        {
            if (!Begin(true)) return false;
            var response = new ConnectionApprovalResponse();
            Approve(ServerClientId, NetworkConfig.ConnectionData, response);
            if (response.Approved && !response.Pending) { Connected(ServerClientId); return true; }
            ShutdownNow();
            return false;
        }

        public bool StartClient() => Begin(false);

        bool Begin(bool server)
        {
            if (IsListening || NetworkConfig?.NetworkTransport == null) return false;
            _transport = NetworkConfig.NetworkTransport;
            _server = server;
            _joined = false;
            _localId = _lastId = 0;
            DisconnectReason = null;
            _transport.Initialize(this);
            _transport.OnTransportEvent += TransportEvent;
            if (!(server ? _transport.StartServer() : _transport.StartClient()))
            {
                _transport.OnTransportEvent -= TransportEvent;
                _transport.Shutdown();
                return false;
            }
            CustomMessagingManager = new CustomMessagingManager(this);
            return IsListening = true;
        }

        public void Shutdown()
        {
            if (IsListening) ShutdownInProgress = true;
        }

        public ulong GetTransportIdFromClientId(ulong clientId) =>
            _transportOf.TryGetValue(clientId, out var id) ? id
            : clientId == ServerClientId ? _transport.ServerClientId
            : throw new ArgumentException($"Client {clientId} is not connected.", nameof(clientId));

        public void DisconnectClient(ulong clientId, string reason = null)
        {
            // Called on a client, this returns quietly; Netcode for GameObjects throws instead,
            // since only the server may disconnect remote clients.
            if (!_server || clientId == ServerClientId || !_transportOf.TryGetValue(clientId, out var transportId)) return;
            if (!string.IsNullOrEmpty(reason)) Send(transportId, Reason, Encoding.UTF8.GetBytes(reason), NetworkDelivery.ReliableSequenced);
            _transport.DisconnectRemoteClient(transportId);
            Forget(transportId);
        }

        internal void SendCustom(ulong clientId, byte kind, byte[] body, NetworkDelivery delivery)
        {
            if (!IsListening || ShutdownInProgress) return;
            if (!_server) { if (_joined && clientId == ServerClientId) Send(_transport.ServerClientId, kind, body, delivery); }
            else if (clientId != ServerClientId && _connected.Contains(clientId)) Send(_transportOf[clientId], kind, body, delivery);
        }

        void Send(ulong transportId, byte kind, byte[] body, NetworkDelivery delivery)
        {
            var payload = new byte[1 + body.Length];
            payload[0] = kind;
            body.CopyTo(payload, 1);
            _transport.Send(transportId, payload, delivery);
        }

        void Update()
        {
            if (!IsListening) return;
            if (!ShutdownInProgress)
            {
                _transport.EarlyUpdate();
                while (_transport.PollEvent(out var id, out var payload, out var time) is var kind && kind != NetworkEvent.Nothing)
                    TransportEvent(kind, id, payload, time);
                // Approvals the callback left pending are settled once it clears Pending.
                foreach (var (id, response) in _pending.Where(p => !p.response.Pending).ToList()) Settle(id, response);
            }
            if (ShutdownInProgress) ShutdownNow();
        }

        void LateUpdate()
        {
            if (IsListening) _transport.PostLateUpdate();
        }

        void OnDestroy()
        {
            if (IsListening) ShutdownNow();
        }

        void TransportEvent(NetworkEvent kind, ulong transportId, ArraySegment<byte> payload, float time)
        {
            if (!IsListening || ShutdownInProgress) return;
            if (kind == NetworkEvent.TransportFailure) { OnTransportFailure?.Invoke(); ShutdownInProgress = true; return; }
            if (!_server)
            {
                if (kind == NetworkEvent.Connect)
                {
                    var body = new byte[2 + NetworkConfig.ConnectionData.Length];
                    BinaryPrimitives.WriteUInt16LittleEndian(body, NetworkConfig.ProtocolVersion);
                    NetworkConfig.ConnectionData.CopyTo(body, 2);
                    Send(transportId, Request, body, NetworkDelivery.ReliableSequenced);
                }
                else if (kind == NetworkEvent.Disconnect)
                {
                    // A client that loses or never reaches its server stops.
                    Raise(ConnectionEvent.ClientDisconnected, _localId);
                    ShutdownInProgress = true;
                }
                else if (payload.Count >= 9 && payload[0] == Approval && !_joined)
                {
                    _localId = BinaryPrimitives.ReadUInt64LittleEndian(payload.AsSpan(1));
                    _joined = true;
                    Raise(ConnectionEvent.ClientConnected, _localId);
                }
                else if (payload.Count >= 1 && payload[0] == Reason) DisconnectReason = Encoding.UTF8.GetString(payload.AsSpan(1));
                else if (payload.Count >= 1 && payload[0] == Unnamed && _joined) CustomMessagingManager.Receive(ServerClientId, payload.Slice(1));
                return;
            }
            if (kind == NetworkEvent.Disconnect) { Forget(transportId); return; }
            if (kind != NetworkEvent.Data || payload.Count < 1) return;
            if (_clientOf.TryGetValue(transportId, out var clientId))
            {
                if (payload[0] == Unnamed && _connected.Contains(clientId)) CustomMessagingManager.Receive(clientId, payload.Slice(1));
                return;
            }
            if (payload[0] != Request || payload.Count < 3) return;
            // Each transport connection may ask once; it gets the next client ID whatever the answer.
            clientId = ++_lastId;
            _clientOf[transportId] = clientId;
            _transportOf[clientId] = transportId;
            var response = new ConnectionApprovalResponse();
            if (BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(1)) == NetworkConfig.ProtocolVersion)
                Approve(clientId, payload.Slice(3).ToArray(), response);
            // A pending approval waits here with no time limit; in Netcode for GameObjects the
            // server drops a client that is not approved within the connection buffer timeout.
            _pending.Add((clientId, response));
            if (!response.Pending) Settle(clientId, response);
        }

        void Approve(ulong clientId, byte[] payload, ConnectionApprovalResponse response)
        {
            if (!NetworkConfig.ConnectionApproval) response.Approved = true;
            else ConnectionApprovalCallback?.Invoke(new ConnectionApprovalRequest { ClientNetworkId = clientId, Payload = payload }, response);
        }

        void Settle(ulong clientId, ConnectionApprovalResponse response)
        {
            _pending.RemoveAll(p => p.id == clientId);
            if (!_transportOf.TryGetValue(clientId, out var transportId)) return;
            if (!response.Approved)
            {
                DisconnectClient(clientId, response.Reason);
                return;
            }
            var body = new byte[8];
            BinaryPrimitives.WriteUInt64LittleEndian(body, clientId);
            Send(transportId, Approval, body, NetworkDelivery.ReliableSequenced);
            Connected(clientId);
        }

        void Connected(ulong clientId)
        {
            _connected.Add(clientId);
            Raise(ConnectionEvent.ClientConnected, clientId);
        }

        void Forget(ulong transportId)
        {
            if (!_clientOf.Remove(transportId, out var clientId)) return;
            _transportOf.Remove(clientId);
            _pending.RemoveAll(p => p.id == clientId);
            if (_connected.Remove(clientId)) Raise(ConnectionEvent.ClientDisconnected, clientId);
        }

        void Raise(ConnectionEvent kind, ulong clientId) =>
            OnConnectionEvent?.Invoke(this, new ConnectionEventData { EventType = kind, ClientId = clientId });

        void ShutdownNow()
        {
            if (_server) foreach (var transportId in _clientOf.Keys.ToList()) _transport.DisconnectRemoteClient(transportId);
            else _transport.DisconnectLocalClient();
            _transport.OnTransportEvent -= TransportEvent;
            _transport.Shutdown();
            _connected.Clear(); _clientOf.Clear(); _transportOf.Clear(); _pending.Clear();
            CustomMessagingManager = null;
            IsListening = ShutdownInProgress = _joined = false;
        }
    }
}
