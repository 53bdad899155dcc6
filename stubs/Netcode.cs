// Stand-in for the networking (Unity.Netcode): with no other peer, sent messages are kept in Sent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Unity.Collections { public enum Allocator { Temp } }

namespace Unity.Netcode
{
    /// <summary>
    /// IsOwner is settable here; in Netcode it is read-only and follows the object's owner.
    /// </summary>
    public class NetworkBehaviour : MonoBehaviour { public bool IsOwner { get; set; } }
    public class NetworkObject : MonoBehaviour { internal uint GlobalObjectIdHash; }
    public class NetworkConfig { public readonly List<GameObject> Prefabs = new(); }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton => FindObjectOfType<NetworkManager>();
        public bool IsServer, IsListening;
        public readonly List<ulong> ConnectedClientsIds = [ServerClientId];
        public readonly NetworkConfig NetworkConfig = new();
        public readonly CustomMessagingManager CustomMessagingManager = new();
        public void AddNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.Add(prefab);
    }

    public class CustomMessagingManager
    {
        readonly Dictionary<string, Action<ulong, FastBufferReader>> handlers = new();
        public readonly List<(string Name, ulong[] To, byte[] Bytes)> Sent = new();
        public void RegisterNamedMessageHandler(string name, Action<ulong, FastBufferReader> handler) => handlers[name] = handler;
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter stream) => SendNamedMessage(name, [clientId], stream);
        public void SendNamedMessage(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter stream) => Sent.Add((name, clientIds.ToArray(), stream.ToArray()));
        public void Receive(string name, ulong senderClientId, byte[] bytes) => handlers[name](senderClientId, new FastBufferReader(bytes));
    }

    public sealed class FastBufferWriter(int size, Collections.Allocator allocator) : IDisposable
    {
        readonly List<byte> written = new();
        public byte[] ToArray() => written.ToArray();
        public void Dispose() { }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            if (written.Count + Unsafe.SizeOf<T>() > size) throw new OverflowException("Writing past the end of the buffer");
            var bytes = new byte[Unsafe.SizeOf<T>()];
            MemoryMarshal.Write(bytes, in value);
            written.AddRange(bytes);
        }
    }

    public sealed class FastBufferReader(byte[] bytes)
    {
        int position;
        /// <summary>
        /// Reading past the end throws ArgumentOutOfRangeException from MemoryMarshal here, where
        /// Netcode's ReadValueSafe throws OverflowException.
        /// </summary>
        public void ReadValueSafe<T>(out T value) where T : unmanaged { value = MemoryMarshal.Read<T>(bytes.AsSpan(position)); position += Unsafe.SizeOf<T>(); }
    }
}
