// Stand-in for Unity Netcode for GameObjects (and Unity.Collections' Allocator), written from
// what SimpleOrbit calls: a network manager with its client ids, clock and disconnect callback,
// network behaviours with the RPC stage field, named messages carried as real bytes through an
// outbox that the host (or a test) delivers, and little-endian buffer writer and reader.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Unity.Collections
{
    /// <summary>
    /// Nothing here goes over a network; every send stays in process, and the comments below mark
    /// only where behaviour departs from Netcode.
    /// </summary>
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public struct NetworkTime
    {
        public double Time;
        public NetworkTime(double time) { Time = time; }
    }

    public class NetworkClient
    {
        public ulong ClientId;
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; set; }

        public bool IsListening { get; set; }
        public bool IsServer { get; set; }
        public ulong LocalClientId { get; set; }
        public readonly Dictionary<ulong, NetworkClient> ConnectedClientsMap = new Dictionary<ulong, NetworkClient>();
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => ConnectedClientsMap;
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public CustomMessagingManager CustomMessagingManager { get; } = new CustomMessagingManager();
        // The shared clock; the host advances it (a client keeps it in step with the server).
        public NetworkTime ServerTime { get; set; }
        public event Action<ulong> OnClientDisconnectCallback;

        public void Connect(ulong clientId) => ConnectedClientsMap[clientId] = new NetworkClient { ClientId = clientId };

        public void Disconnect(ulong clientId)
        {
            ConnectedClientsMap.Remove(clientId);
            OnClientDisconnectCallback?.Invoke(clientId);
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        // Messages sent and not yet carried: (name, target client, bytes).
        public readonly Queue<(string Name, ulong To, byte[] Data)> Outbox = new Queue<(string, ulong, byte[])>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        /// <summary>
        /// The delivery mode is ignored: the bytes are only copied into Outbox, while Netcode
        /// passes them to its transport with that delivery.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            Outbox.Enqueue((messageName, clientId, messageStream.ToArray()));

        // A message arriving from senderClientId; false when nobody listens to that name.
        public bool Receive(string name, ulong senderClientId, byte[] data)
        {
            if (!_handlers.TryGetValue(name, out var h)) return false;
            h(senderClientId, new FastBufferReader(data));
            return true;
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        byte[] _buf;
        int _pos;
        readonly int _max;

        public FastBufferWriter(int size, Unity.Collections.Allocator allocator, int maxSize = -1)
        {
            _buf = new byte[Math.Max(0, size)]; _pos = 0; _max = maxSize < size ? size : maxSize;
        }

        public int Length => _pos;

        void Ensure(int n)
        {
            if (_pos + n <= _buf.Length) return;
            if (_pos + n > _max) throw new OverflowException("Writing past the end of the buffer");
            Array.Resize(ref _buf, Math.Min(_max, Math.Max(_pos + n, _buf.Length * 2)));
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int n = System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
            Ensure(n);
            T v = value;
            MemoryMarshal.Write(_buf.AsSpan(_pos, n), in v);
            _pos += n;
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            int n = size < 0 ? value.Length - offset : size;
            Ensure(n);
            Array.Copy(value, offset, _buf, _pos, n);
            _pos += n;
        }

        public byte[] ToArray() { var a = new byte[_pos]; Array.Copy(_buf, a, _pos); return a; }
        public void Dispose() { _buf = Array.Empty<byte>(); _pos = 0; }
    }

    public struct FastBufferReader : IDisposable
    {
        readonly byte[] _buf;
        int _pos;

        public FastBufferReader(byte[] data) { _buf = data ?? Array.Empty<byte>(); _pos = 0; }

        public int Position => _pos;
        public int Length => _buf.Length;
        public void Seek(int where) => _pos = Math.Clamp(where, 0, _buf.Length);

        void Need(int n)
        {
            if (_pos + n > _buf.Length) throw new OverflowException("Reading past the end of the buffer");
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int n = System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
            Need(n);
            value = MemoryMarshal.Read<T>(_buf.AsSpan(_pos, n));
            _pos += n;
        }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            Need(size);
            Array.Copy(_buf, _pos, value, offset, size);
            _pos += size;
        }

        public void Dispose() { }
    }

    // The stage an RPC body runs in: Send when called by its owner, Execute when replayed.
    public enum __RpcExecStage { Send = 0, Execute = 1 }

    public class NetworkBehaviour : MonoBehaviour
    {
        internal __RpcExecStage __rpc_exec_stage;
        public ulong OwnerClientId { get; set; }
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;

        // The transport's dispatch of a received RPC: the body runs in the Execute stage.
        public void ReceiveRpc(Action body)
        {
            var was = __rpc_exec_stage;
            __rpc_exec_stage = __RpcExecStage.Execute;
            try { body(); } finally { __rpc_exec_stage = was; }
        }

        // True while the body runs as the sender's call, not as a replay.
        protected bool Sending => __rpc_exec_stage == __RpcExecStage.Send;
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; set; }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; set; }
        /// <summary>
        /// A null object gives an id of 0 here, unlike Netcode, which throws for a null or
        /// unspawned object.
        /// </summary>
        public NetworkObjectReference(NetworkObject networkObject) { NetworkObjectId = networkObject != null ? networkObject.NetworkObjectId : 0; }
    }

    public struct ServerRpcReceiveParams { public ulong SenderClientId; }
    public struct ServerRpcParams { public ServerRpcReceiveParams Receive; }
    public struct __RpcParams { public ServerRpcParams Server; }
}
