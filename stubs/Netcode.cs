// Stand-in for Netcode for GameObjects (Unity.Netcode): one process is one peer. Named messages
// that it sends are kept for the host to hand on, and the host delivers incoming ones.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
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

        private void Awake() => Singleton = this;

        public void StartHost()
        {
            IsServer = true;
            ConnectedClientsIds.Add(LocalClientId = ServerClientId);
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
        private uint GlobalObjectIdHash;
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }

        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) throw new Exception("Only the server can spawn objects");
            NetworkObjectId = nm.SpawnManager.NextId++;
            IsSpawned = true;
            nm.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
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

        /// <summary>Every named message sent, for the host to hand on.</summary>
        public List<(string Name, ulong[] Recipients, byte[] Bytes)> Sent { get; } = new List<(string, ulong[], byte[])>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced) =>
            SendNamedMessage(name, new[] { clientId }, writer, delivery);

        public void SendNamedMessage(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced) =>
            Sent.Add((name, clientIds.ToArray(), writer.ToArray()));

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
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) => _w = new BinaryWriter(_stream);
        public void WriteValueSafe(in bool value) => _w.Write(value);
        public void WriteValueSafe(in int value) => _w.Write(value);
        public void WriteValueSafe(in ulong value) => _w.Write(value);
        public void WriteValueSafe(string s, bool oneByteChars = false) => _w.Write(s);
        public byte[] ToArray() => _stream.ToArray();
        public void Dispose() => _w.Dispose();
    }

    public class FastBufferReader : IDisposable
    {
        private readonly BinaryReader _r;
        public FastBufferReader(byte[] buffer, Allocator allocator) => _r = new BinaryReader(new MemoryStream(buffer));
        public void ReadValueSafe(out bool value) => value = _r.ReadBoolean();
        public void ReadValueSafe(out int value) => value = _r.ReadInt32();
        public void ReadValueSafe(out ulong value) => value = _r.ReadUInt64();
        public void ReadValueSafe(out string s, bool oneByteChars = false) => s = _r.ReadString();
        public void Dispose() => _r.Dispose();
    }
}
