/*
 * Runs one host over two Unity transports at once, a native UDP driver and a browser WebSocket
 * driver, and presents them to Netcode as a single transport. Events from either driver go through
 * Forward, which turns each driver's local connection ID into a shared client ID and pushes the
 * event up at once, so PollEvent has nothing to return. Send, disconnect and RTT calls use the
 * reverse route table to reach the right driver. The order is Configure, then Initialize, then
 * StartServer; Shutdown undoes all three and empties both maps.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace TheLastJump.Networking
{
    // One host answers native UDP clients and browser WebSockets.
    // Each driver's connection IDs are mapped onto one shared counter that
    // starts above the server ID, so a mapped ID never aliases it.
    internal sealed class CrossplayTransport : NetworkTransport
    {
        /// <summary>
        /// The server keeps ID 0; mapped client IDs come from ++_nextId, so the first connection
        /// gets 1.
        /// </summary>
        override public ulong ServerClientId => default;

        /// <summary>
        /// Must run before Initialize, which calls both drivers without checking them.
        /// </summary>
        internal void Configure(UnityTransport udp, UnityTransport web) => (_udp, _web) = (udp, web);

        override public void Initialize(NetworkManager networkManager = null)
        {
            if (_initialized) return;
            _manager = networkManager;
            _udp.Initialize();
            _web.Initialize();
            _udp.OnTransportEvent += NativeEvent;
            _web.OnTransportEvent += BrowserEvent;
            _initialized = true;
        }

        override public bool StartServer()
        {
            if (!_initialized || _listening) return false;
            // Because of &&, the browser driver is not started if UDP fails; any failure runs
            // Shutdown, which also clears _initialized, so Initialize must be called again before
            // a retry.
            try { return _listening = _udp.StartServer() && _web.StartServer(); }
            finally { if (!_listening) Shutdown(); }
        }

        private void NativeEvent(NetworkEvent type, ulong id, ArraySegment<byte> payload, float time) => Forward(_udp, type, id, payload, time);
        private void BrowserEvent(NetworkEvent type, ulong id, ArraySegment<byte> payload, float time) => Forward(_web, type, id, payload, time);

        private void Forward(UnityTransport driver, NetworkEvent type, ulong local, ArraySegment<byte> payload, float time)
        {
            // A driver-wide failure has no connection to map, so it is reported against the server
            // ID.
            if (type == NetworkEvent.TransportFailure) { InvokeOnTransportEvent(type, ServerClientId, payload, time); return; }
            var key = (driver, local);
            ulong id;
            // Each connect takes a fresh ID; Dictionary.Add throws if the same driver and local ID
            // connect again without a disconnect in between.
            if (type == NetworkEvent.Connect) { id = ++_nextId; _ids.Add(key, id); _routes.Add(id, key); }
            else if (!_ids.TryGetValue(key, out id)) return;
            // Events for an unmapped connection were dropped above; a disconnect removes both
            // directions of the mapping before the event is raised.
            if (type == NetworkEvent.Disconnect) { _ids.Remove(key); _routes.Remove(id); }
            InvokeOnTransportEvent(type, id, payload, time);
        }

        override public void Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery delivery)
        {
            if (_routes.TryGetValue(clientId, out var route)) route.driver.Send(route.local, payload, delivery);
        }

        override public void DisconnectRemoteClient(ulong clientId)
        {
            // Removing the route first means the disconnect event the driver raises later finds no
            // mapping and is dropped in Forward.
            if (!_routes.Remove(clientId, out var route)) return;
            _ids.Remove(route);
            route.driver.DisconnectRemoteClient(route.local);
        }

        override public ulong GetCurrentRtt(ulong clientId)
        {
            // Netcode passes its own client ID here, so it is first turned into the transport ID
            // the route table uses; with no manager the value is used as is.
            var id = _manager ? _manager.GetTransportIdFromClientId(clientId) : clientId;
            return _routes.TryGetValue(id, out var route) ? route.driver.GetCurrentRtt(route.local) : 0;
        }

        /// <summary>
        /// Both drivers are pumped only while listening, so a failed or stopped server sends and
        /// receives nothing.
        /// </summary>
        protected override void OnEarlyUpdate() { if (_listening) _udp.EarlyUpdate(); if (_listening) _web.EarlyUpdate(); }
        protected override void OnPostLateUpdate() { if (_listening) _udp.PostLateUpdate(); if (_listening) _web.PostLateUpdate(); }

        /// <summary>
        /// Events are pushed through InvokeOnTransportEvent as drivers raise them, so polling
        /// always reports nothing.
        /// </summary>
        override public NetworkEvent PollEvent(out ulong clientId, out ArraySegment<byte> payload, out float receiveTime)
        { clientId = 0; payload = default; receiveTime = 0; return NetworkEvent.Nothing; }

        // Clients never start a transport in this mode.
        override public bool StartClient() => false;
        override public void DisconnectLocalClient() { }

        override public void Shutdown()
        {
            if (!_initialized) return;
            // _nextId is not reset here, so IDs keep rising across restarts and never reuse
            // earlier values.
            _listening = _initialized = false;
            _udp.OnTransportEvent -= NativeEvent;
            _web.OnTransportEvent -= BrowserEvent;
            _udp.Shutdown(); _web.Shutdown();
            _ids.Clear(); _routes.Clear();
            _manager = null;
        }

        private readonly Dictionary<(UnityTransport, ulong), ulong> _ids = new Dictionary<(UnityTransport, ulong), ulong>();
        private readonly Dictionary<ulong, (UnityTransport driver, ulong local)> _routes = new Dictionary<ulong, (UnityTransport, ulong)>();
        private ulong _nextId;
        private NetworkManager _manager;
        private UnityTransport _udp, _web;
        private bool _initialized, _listening;
    }
}
