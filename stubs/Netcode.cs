// Stand-in for Netcode for GameObjects (Unity.Netcode): one process is one peer. A host given a Port
// listens on localhost and clients join it there; named messages, spawns and despawns cross that
// connection and are handled in the receiver's frame loop. Every named message sent is also kept.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Netcode for GameObjects also has Reliable and UnreliableSequenced delivery modes. Here the
    /// delivery argument of SendNamedMessage is ignored, and every message goes over one TCP
    /// stream, whereas Netcode hands the mode to its transport.
    /// </summary>
    public enum NetworkDelivery { Unreliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public List<ulong> ConnectedClientsIds { get; } = new List<ulong>();
        public NetworkConfig NetworkConfig { get; } = new NetworkConfig();
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public CustomMessagingManager CustomMessagingManager { get; } = new CustomMessagingManager();
        /// <summary>The port on localhost that the host listens on and a client joins; 0 for none.</summary>
        public int Port;
        internal Transport Transport;

        private void Awake() => Singleton = this;

        /// <summary>Hands on what the other peers sent since the last frame.</summary>
        private void Update() => Transport?.Dispatch();

        /// <summary>
        /// StartHost returns nothing here and, with no Port, sets up no transport at all. Netcode's
        /// StartHost returns a bool and always starts its transport.
        /// </summary>
        public void StartHost()
        {
            IsServer = true;
            ConnectedClientsIds.Add(LocalClientId = ServerClientId);
            if (Port > 0) Transport = Transport.Listen(this);
        }

        /// <summary>Joins the host on localhost's Port, under the id that the host gives.</summary>
        public void StartClient()
        {
            Transport = Transport.Join(this, out ulong clientId);
            StartClient(clientId);
        }

        /// <summary>Joins as the client with the given id.</summary>
        public void StartClient(ulong clientId)
        {
            IsServer = false;
            LocalClientId = clientId;
        }

        public void AddNetworkPrefab(GameObject prefab)
        {
            if (prefab.GetComponent<NetworkObject>() == null) throw new Exception($"{prefab.name} has no NetworkObject");
            NetworkConfig.Prefabs.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
        }
    }

    public class NetworkConfig { public NetworkPrefabs Prefabs { get; } = new NetworkPrefabs(); }
    public class NetworkPrefabs { public List<NetworkPrefab> Prefabs { get; } = new List<NetworkPrefab>(); }
    public class NetworkPrefab { public GameObject Prefab; }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
        internal ulong NextId = 1;
    }

    public class NetworkObject : MonoBehaviour
    {
        internal uint GlobalObjectIdHash;
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }

        /// <summary>Spawns the object on the host and on each client.</summary>
        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager nm = NetworkManager.Singleton;
            // Netcode throws its NotServerException here, while this stub throws a plain
            // Exception. The destroyWithScene argument is ignored.
            if (nm == null || !nm.IsServer) throw new Exception("Only the server can spawn objects");
            Spawned(nm.SpawnManager.NextId++);
            nm.Transport?.Spawn(this);
        }

        internal void Spawned(ulong id)
        {
            NetworkObjectId = id;
            IsSpawned = true;
            NetworkManager.Singleton.SpawnManager.SpawnedObjects[id] = this;
        }

        /// <summary>A spawned object destroyed on the host goes on the clients too.</summary>
        private void OnDestroy()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (!IsSpawned || nm == null) return;
            IsSpawned = false;
            nm.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            if (nm.IsServer) nm.Transport?.Despawn(NetworkObjectId);
        }
    }

    /// <summary>
    /// The connection between this peer and the others: one TCP connection a client, with the host
    /// on localhost. A message is a kind byte and its values; what arrives is read on a background
    /// thread and waits for the frame loop.
    /// </summary>
    internal class Transport
    {
        private enum Kind : byte { Named, Spawn, Despawn }

        private readonly NetworkManager _manager;
        /// <summary>The host's clients by id, or a client's host under ServerClientId.</summary>
        private readonly Dictionary<ulong, Stream> _peers = new Dictionary<ulong, Stream>();
        private readonly ConcurrentQueue<Action> _arrived = new ConcurrentQueue<Action>();

        private Transport(NetworkManager manager) => _manager = manager;

        /// <summary>Listens on localhost; each client that joins is told its id (1, 2, ...).</summary>
        internal static Transport Listen(NetworkManager manager)
        {
            var transport = new Transport(manager);
            var listener = new TcpListener(Dns.GetHostAddresses("localhost")[0], manager.Port);
            listener.Start();
            Background(() =>
            {
                for (ulong next = 1; ; next++)
                {
                    ulong id = next;
                    NetworkStream stream = listener.AcceptTcpClient().GetStream();
                    stream.Write(BitConverter.GetBytes(id), 0, sizeof(ulong));
                    transport._arrived.Enqueue(() => transport.Connected(id, stream));
                    transport.Receive(id, stream);
                }
            });
            return transport;
        }

        internal static Transport Join(NetworkManager manager, out ulong clientId)
        {
            NetworkStream stream = new TcpClient("localhost", manager.Port).GetStream();
            clientId = new BinaryReader(stream).ReadUInt64();
            var transport = new Transport(manager);
            transport._peers[NetworkManager.ServerClientId] = stream;
            transport.Receive(NetworkManager.ServerClientId, stream);
            Console.WriteLine($"[Netcode] joined the host on port {manager.Port} as client {clientId}");
            return transport;
        }

        private static void Background(Action run) => new Thread(() => run()) { IsBackground = true }.Start();

        /// <summary>Runs what has arrived, in the order it came.</summary>
        internal void Dispatch()
        {
            while (_arrived.TryDequeue(out Action handle)) handle();
        }

        private void Connected(ulong id, Stream stream)
        {
            _peers[id] = stream;
            _manager.ConnectedClientsIds.Add(id);
            Console.WriteLine($"[Netcode] client {id} joined");
            foreach (NetworkObject obj in _manager.SpawnManager.SpawnedObjects.Values.ToList())
                Send(id, Kind.Spawn, w => WriteSpawn(w, obj));
        }

        private void Receive(ulong peer, Stream stream) => Background(() =>
        {
            var r = new BinaryReader(stream);
            try
            {
                while (true)
                {
                    switch ((Kind)r.ReadByte())
                    {
                        case Kind.Named:
                            string name = r.ReadString();
                            byte[] bytes = r.ReadBytes(r.ReadInt32());
                            _arrived.Enqueue(() => _manager.CustomMessagingManager.Deliver(name, peer, bytes));
                            break;
                        case Kind.Spawn:
                            uint hash = r.ReadUInt32();
                            ulong spawnId = r.ReadUInt64();
                            var position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                            var rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                            _arrived.Enqueue(() => SpawnCopy(hash, spawnId, position, rotation));
                            break;
                        case Kind.Despawn:
                            ulong despawnId = r.ReadUInt64();
                            _arrived.Enqueue(() =>
                            {
                                if (_manager.SpawnManager.SpawnedObjects.TryGetValue(despawnId, out NetworkObject obj))
                                    UnityEngine.Object.Destroy(obj.gameObject);
                            });
                            break;
                    }
                }
            }
            catch (Exception) { /* the connection has closed */ }
            _arrived.Enqueue(() => Disconnected(peer));
        });

        private void Disconnected(ulong peer)
        {
            _peers.Remove(peer);
            _manager.ConnectedClientsIds.Remove(peer);
            Console.WriteLine(peer == NetworkManager.ServerClientId ? "[Netcode] the host has gone" : $"[Netcode] client {peer} left");
        }

        /// <summary>Makes this peer's copy of a spawned object from the registered prefab with its hash.</summary>
        private void SpawnCopy(uint hash, ulong id, Vector3 position, Quaternion rotation)
        {
            NetworkPrefab prefab = _manager.NetworkConfig.Prefabs.Prefabs.FirstOrDefault(p => p.Prefab.GetComponent<NetworkObject>().GlobalObjectIdHash == hash);
            if (prefab == null)
            {
                Console.WriteLine($"[Netcode] no prefab with hash {hash}, so object {id} isn't spawned");
                return;
            }
            GameObject copy = UnityEngine.Object.Instantiate(prefab.Prefab, position, rotation, null);
            copy.SetActive(true);
            copy.GetComponent<NetworkObject>().Spawned(id);
        }

        private static void WriteSpawn(BinaryWriter w, NetworkObject obj)
        {
            Vector3 p = obj.transform.position;
            Quaternion q = obj.transform.rotation;
            w.Write(obj.GlobalObjectIdHash);
            w.Write(obj.NetworkObjectId);
            foreach (float f in new[] { p.x, p.y, p.z, q.x, q.y, q.z, q.w }) w.Write(f);
        }

        internal void Spawn(NetworkObject obj)
        {
            foreach (ulong peer in _peers.Keys.ToList()) Send(peer, Kind.Spawn, w => WriteSpawn(w, obj));
        }

        /// <summary>The host tells its clients that an object has gone; a client asks the host to despawn it.</summary>
        internal void Despawn(ulong id)
        {
            foreach (ulong peer in _peers.Keys.ToList()) Send(peer, Kind.Despawn, w => w.Write(id));
        }

        internal void SendNamed(string name, IEnumerable<ulong> recipients, byte[] bytes)
        {
            foreach (ulong peer in recipients) Send(peer, Kind.Named, w => { w.Write(name); w.Write(bytes.Length); w.Write(bytes); });
        }

        private void Send(ulong peer, Kind kind, Action<BinaryWriter> write)
        {
            if (!_peers.TryGetValue(peer, out Stream stream)) return;
            var message = new MemoryStream();
            using (var w = new BinaryWriter(message)) { w.Write((byte)kind); write(w); }
            byte[] bytes = message.ToArray();
            try { stream.Write(bytes, 0, bytes.Length); }
            catch (IOException) { /* the peer has gone; its receiver tells of it */ }
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
    }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public class CustomMessagingManager
    {
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        /// <summary>Every named message sent, whether or not a peer is connected to take it.</summary>
        public List<(string Name, ulong[] Recipients, byte[] Bytes)> Sent { get; } = new List<(string, ulong[], byte[])>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced) =>
            SendNamedMessage(name, new[] { clientId }, writer, delivery);

        public void SendNamedMessage(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] bytes = writer.ToArray();
            Sent.Add((name, clientIds.ToArray(), bytes));
            NetworkManager.Singleton?.Transport?.SendNamed(name, clientIds, bytes);
        }

        /// <summary>Hands an incoming named message to its handler; false when none is registered.</summary>
        public bool Deliver(string name, ulong sender, byte[] bytes)
        {
            if (!_handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) return false;
            using var reader = new FastBufferReader(bytes, Allocator.Temp);
            handler(sender, reader);
            return true;
        }
    }

    public class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryWriter _w;
        /// <summary>
        /// The size, allocator and maxSize arguments are ignored, and the buffer grows without
        /// limit. Netcode's FastBufferWriter has a fixed capacity, and its WriteValueSafe throws
        /// OverflowException once a write would go past maxSize.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) => _w = new BinaryWriter(_stream);
        public void WriteValueSafe(in bool value) => _w.Write(value);
        public void WriteValueSafe(in int value) => _w.Write(value);
        public void WriteValueSafe(in ulong value) => _w.Write(value);
        /// <summary>
        /// The string is written with BinaryWriter's 7-bit length prefix and UTF-8 bytes, and
        /// oneByteChars is ignored. The bytes therefore differ from Netcode's layout, and only this
        /// stub's reader reads them back.
        /// </summary>
        public void WriteValueSafe(string s, bool oneByteChars = false) => _w.Write(s);
        public byte[] ToArray() => _stream.ToArray();
        public void Dispose() => _w.Dispose();
    }

    public class FastBufferReader : IDisposable
    {
        private readonly BinaryReader _r;
        /// <summary>
        /// Reading past the end throws EndOfStreamException from BinaryReader, where Netcode's
        /// ReadValueSafe throws OverflowException.
        /// </summary>
        public FastBufferReader(byte[] buffer, Allocator allocator) => _r = new BinaryReader(new MemoryStream(buffer));
        public void ReadValueSafe(out bool value) => value = _r.ReadBoolean();
        public void ReadValueSafe(out int value) => value = _r.ReadInt32();
        public void ReadValueSafe(out ulong value) => value = _r.ReadUInt64();
        public void ReadValueSafe(out string s, bool oneByteChars = false) => s = _r.ReadString();
        public void Dispose() => _r.Dispose();
    }
}
