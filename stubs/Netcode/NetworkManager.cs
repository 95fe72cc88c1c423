/*
 * Stand-in for Netcode for GameObjects (Unity.Netcode.NetworkManager, CustomMessagingManager,
 * NetworkBehaviour, NetworkObject, NetworkDelivery). Named messages travel over one TCP connection
 * per client on loopback; the host is client 0. Received messages wait in a queue until the frame
 * takes them in. Alone, the host runs without listening.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using StandIn;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        readonly NetworkManager _nm;
        internal CustomMessagingManager(NetworkManager nm) { _nm = nm; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) => _nm.Transmit(clientId, messageName, messageStream.ToArray());

        internal void Receive(ulong sender, string name, byte[] data)
        {
            if (!_handlers.TryGetValue(name, out var handler)) return;
            using var reader = new FastBufferReader(data, Allocator.Temp);
            handler(sender, reader);
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        const string Hello = "__hello";

        sealed class Peer
        {
            public ulong id;
            public TcpClient tcp;
            public BinaryWriter writer;
        }

        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => IsServer ? _clients.Keys.Prepend(ServerClientId).ToList() : new List<ulong>();
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        /// <summary>The host's choice of id for a machine that connects; else the next unused one.</summary>
        public Func<ulong> ClientIdForNewConnection;

        readonly ConcurrentQueue<Action> _inbox = new ConcurrentQueue<Action>();
        readonly Dictionary<ulong, Peer> _clients = new Dictionary<ulong, Peer>();
        Peer _server;
        TcpListener _listener;
        bool _welcomed;

        void Awake() => Singleton = this;

        void OnDestroy()
        {
            Shutdown();
            if (Singleton == this) Singleton = null;
        }

        /// <summary>Runs as the host; with a port, other machines can connect on 127.0.0.1:port.</summary>
        public void StartHost(int port = 0)
        {
            IsServer = true;
            LocalClientId = ServerClientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            if (port <= 0) return;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient tcp = _listener.AcceptTcpClient();
                        _inbox.Enqueue(() => Accept(tcp));
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Joins the host on 127.0.0.1:port and waits until it has given this machine its id.</summary>
        public void StartClient(int port)
        {
            CustomMessagingManager = new CustomMessagingManager(this);
            _server = Open(new TcpClient("127.0.0.1", port), ServerClientId);
            DateTime giveUp = DateTime.UtcNow.AddSeconds(10);
            // Only the welcome is taken in here; what follows it waits for the frames.
            while (!_welcomed)
            {
                if (DateTime.UtcNow > giveUp) throw new TimeoutException("The host did not answer.");
                if (_inbox.TryDequeue(out var action)) action();
                else Thread.Sleep(5);
            }
        }

        public void Shutdown()
        {
            _listener?.Stop();
            foreach (var p in _clients.Values.Append(_server).Where(p => p != null)) p.tcp.Close();
            _clients.Clear();
            _server = null;
        }

        Peer Open(TcpClient tcp, ulong id)
        {
            tcp.NoDelay = true;
            var peer = new Peer { id = id, tcp = tcp, writer = new BinaryWriter(tcp.GetStream()) };
            new Thread(() =>
            {
                try
                {
                    var r = new BinaryReader(tcp.GetStream());
                    while (true)
                    {
                        string name = r.ReadString();
                        byte[] data = r.ReadBytes(r.ReadInt32());
                        _inbox.Enqueue(() => Deliver(peer, name, data));
                    }
                }
                catch (Exception) { _inbox.Enqueue(() => Drop(peer)); }
            }) { IsBackground = true }.Start();
            return peer;
        }

        void Accept(TcpClient tcp)
        {
            ulong id = ClientIdForNewConnection?.Invoke() ?? (_clients.Keys.DefaultIfEmpty(ServerClientId).Max() + 1);
            Peer peer = Open(tcp, id);
            _clients[id] = peer;
            Write(peer, Hello, BitConverter.GetBytes(id));
            OnClientConnectedCallback?.Invoke(id);
        }

        /// <summary>A connection that ended: the host forgets the client and tells the game.</summary>
        void Drop(Peer peer)
        {
            // A client that loses the host raises nothing here, since its own table is empty;
            // Netcode raises the disconnect callback on the client too.
            if (_clients.GetValueOrDefault(peer.id) != peer) return;
            _clients.Remove(peer.id);
            OnClientDisconnectCallback?.Invoke(peer.id);
        }

        void Deliver(Peer from, string name, byte[] data)
        {
            if (name == Hello)
            {
                LocalClientId = BitConverter.ToUInt64(data, 0);
                _welcomed = true;
                return;
            }
            CustomMessagingManager?.Receive(IsServer ? from.id : ServerClientId, name, data);
        }

        /// <summary>The host sends to a connected client, a client only to the host; anything else goes nowhere.</summary>
        internal void Transmit(ulong to, string name, byte[] data)
        {
            Peer peer = IsServer ? (_clients.TryGetValue(to, out var p) ? p : null) : to == ServerClientId ? _server : null;
            if (peer != null) Write(peer, name, data);
        }

        void Write(Peer peer, string name, byte[] data)
        {
            try
            {
                peer.writer.Write(name);
                peer.writer.Write(data.Length);
                peer.writer.Write(data);
                peer.writer.Flush();
            }
            catch (IOException) { _inbox.Enqueue(() => Drop(peer)); }
        }

        /// <summary>Takes in the messages received since the last frame.</summary>
        internal void Poll()
        {
            while (_inbox.TryDequeue(out var action)) action();
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
    }

    public class NetworkObject : MonoBehaviour
    {
        /// <summary>
        /// Only logs here; Netcode's Spawn registers the object and replicates it to the clients.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            Engine.Log($"[Net] Spawned network object {name} at {transform.position}");
        }
    }
}
