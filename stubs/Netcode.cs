// Stand-in for Unity Netcode for GameObjects: a host and its clients in separate processes over TCP
// on 127.0.0.1, named messages carried as the writer's bytes, and handlers run on the main thread in
// NetworkManager's Update. Frames on the wire: the message name, then the payload's length and bytes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public readonly Dictionary<ulong, NetworkClient> ConnectedClients = new();
        public IReadOnlyList<ulong> ConnectedClientsIds => ConnectedClients.Keys.ToList();
        public readonly CustomMessagingManager CustomMessagingManager;
        public readonly NetworkSpawnManager SpawnManager = new();
        // Wall-clock seconds: one clock that every process on this machine shares.
        public NetworkTime ServerTime => new() { Time = (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds };
        public event Action<ulong> OnClientConnectedCallback, OnClientDisconnectCallback;

        private readonly ConcurrentQueue<Action> inbox = new();
        private readonly Dictionary<ulong, Link> links = new();
        private TcpListener listener;

        private NetworkManager() => CustomMessagingManager = new CustomMessagingManager(this);

        private void Awake()
        {
            if (Singleton == null) Singleton = this;
        }

        private void OnDestroy()
        {
            Shutdown();
            if (Singleton == this) Singleton = null;
        }

        /// <summary>
        /// This takes the port directly, where the library reads it from its transport. Neither
        /// start raises OnClientConnectedCallback for the local process's own id as the library
        /// does, so the example marks those players itself.
        /// </summary>
        public void StartHost(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            IsListening = IsServer = true;
            LocalClientId = ServerClientId;
            ConnectedClients[ServerClientId] = new NetworkClient();
            var accepting = listener;
            new Thread(() => Accept(accepting)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The library's StartClient returns before the connection is made. This one connects at
        /// once and blocks until the host sends the client id, throwing if nothing is listening.
        /// </summary>
        public void StartClient(int port)
        {
            var link = new Link(new TcpClient(IPAddress.Loopback.ToString(), port));
            LocalClientId = link.Reader.ReadUInt64();
            links[ServerClientId] = link;
            IsListening = true;
            IsServer = false;
            new Thread(() => Read(ServerClientId, link)) { IsBackground = true }.Start();
        }

        public void Shutdown()
        {
            IsListening = IsServer = false;
            listener?.Stop();
            foreach (var link in links.Values) link.Tcp.Close();
            links.Clear();
            ConnectedClients.Clear();
        }

        private void Accept(TcpListener accepting)
        {
            // The host is client 0; each client gets the next id.
            for (ulong id = 1; ; id++)
            {
                Link link;
                try
                {
                    link = new Link(accepting.AcceptTcpClient());
                    link.Writer.Write(id);
                }
                catch (Exception) { return; }
                ulong client = id;
                inbox.Enqueue(() =>
                {
                    if (!IsServer) return;
                    links[client] = link;
                    ConnectedClients[client] = new NetworkClient();
                    OnClientConnectedCallback?.Invoke(client);
                });
                new Thread(() => Read(client, link)) { IsBackground = true }.Start();
            }
        }

        private void Read(ulong sender, Link link)
        {
            try
            {
                while (true)
                {
                    string name = link.Reader.ReadString();
                    byte[] data = link.Reader.ReadBytes(link.Reader.ReadInt32());
                    inbox.Enqueue(() => Deliver(sender, name, data));
                }
            }
            catch (Exception) { }
            inbox.Enqueue(() => Lost(sender, link));
        }

        private void Lost(ulong id, Link link)
        {
            if (!links.TryGetValue(id, out var known) || known != link) return;
            links.Remove(id);
            ConnectedClients.Remove(id);
            if (IsServer)
            {
                OnClientDisconnectCallback?.Invoke(id);
                return;
            }
            // A client whose host has gone leaves the lobby.
            Shutdown();
            OnClientDisconnectCallback?.Invoke(LocalClientId);
        }

        private void Deliver(ulong sender, string name, byte[] data)
        {
            if (IsListening) CustomMessagingManager.Dispatch(name, sender, data);
        }

        internal void Send(string name, ulong clientId, byte[] data)
        {
            if (!IsListening) return;
            // A client's message goes to the host; the host's own reaches it in its next Update.
            if (!IsServer) clientId = ServerClientId;
            if (IsServer && clientId == LocalClientId) inbox.Enqueue(() => Deliver(LocalClientId, name, data));
            else if (links.TryGetValue(clientId, out var link)) link.Send(name, data);
        }

        private void Update()
        {
            while (inbox.TryDequeue(out var action)) action();
        }

        private sealed class Link
        {
            internal readonly TcpClient Tcp;
            internal readonly BinaryReader Reader;
            internal readonly BinaryWriter Writer;

            internal Link(TcpClient tcp)
            {
                Tcp = tcp;
                Reader = new BinaryReader(tcp.GetStream(), Encoding.UTF8);
                Writer = new BinaryWriter(tcp.GetStream(), Encoding.UTF8);
            }

            internal void Send(string name, byte[] data)
            {
                try
                {
                    Writer.Write(name);
                    Writer.Write(data.Length);
                    Writer.Write(data);
                }
                // A closed connection is reported by its reader.
                catch (Exception) { }
            }
        }
    }

    public class NetworkClient { }

    public struct NetworkTime
    {
        public double Time;
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream) => manager.Send(name, clientId, messageStream.ToArray());

        public void SendNamedMessageToAll(string name, FastBufferWriter messageStream)
        {
            foreach (var id in manager.ConnectedClientsIds) SendNamedMessage(name, id, messageStream);
        }

        internal void Dispatch(string name, ulong sender, byte[] data)
        {
            if (handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(data));
        }
    }

    /// <summary>A copy writes into the same buffer, as the game's writer does.</summary>
    public struct FastBufferWriter : IDisposable
    {
        private readonly MemoryStream buffer;
        private readonly int capacity;

        public FastBufferWriter(int size, Allocator allocator)
        {
            buffer = new MemoryStream();
            capacity = size;
        }

        public int Length => (int)buffer.Length;

        public void WriteValueSafe<T>(T value) where T : unmanaged => Write(MemoryMarshal.AsBytes(new ReadOnlySpan<T>(ref value)));

        public void WriteValueSafe(string value)
        {
            byte[] text = Encoding.UTF8.GetBytes(value);
            WriteValueSafe(text.Length);
            Write(text);
        }

        private void Write(ReadOnlySpan<byte> bytes)
        {
            if (buffer.Length + bytes.Length > capacity) throw new OverflowException("Writing past the end of the buffer");
            buffer.Write(bytes);
        }

        public byte[] ToArray() => buffer.ToArray();
        /// <summary>
        /// This does nothing, whereas the library's writer frees its buffer on Dispose.
        /// </summary>
        public void Dispose() { }
    }

    public struct FastBufferReader
    {
        private readonly byte[] data;
        private int position;

        public FastBufferReader(byte[] data)
        {
            this.data = data;
            position = 0;
        }

        public int Length => data.Length;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));
        }

        public void ReadValueSafe(out string value)
        {
            ReadValueSafe(out int length);
            value = Encoding.UTF8.GetString(Take(length));
        }

        private ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || position + count > data.Length) throw new OverflowException("Reading past the end of the buffer");
            position += count;
            return data.AsSpan(position - count, count);
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId;
        public bool IsSpawned { get; private set; }

        /// <summary>Stand-in: the scene gives each object the same id in every process.</summary>
        public void Spawn(ulong id)
        {
            NetworkObjectId = id;
            IsSpawned = true;
            NetworkManager.Singleton.SpawnManager.SpawnedObjects[id] = this;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
        public bool IsOwner => NetworkObject != null && NetworkManager.Singleton != null && NetworkObject.OwnerClientId == NetworkManager.Singleton.LocalClientId;
    }
}
