// Stand-in for Netcode for GameObjects. It is not Netcode: there is no transport. Every named
// message sent is kept in an outbox that the host reads, nothing is looped back to the sender, and
// a message from another player arrives when the host calls Receive. Only the members that the
// plugin, the example and the tests call.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        Reliable
    }

    /// <summary>
    /// The local end of the network: host or client.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; } = new CustomMessagingManager();
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

        private void Awake()
        {
            Singleton = this;
        }

        public bool StartHost()
        {
            IsServer = IsListening = true;
            LocalClientId = ServerClientId;
            return true;
        }

        /// <summary>
        /// Joins as the first client after the host.
        /// </summary>
        public bool StartClient()
        {
            IsListening = true;
            LocalClientId = 1;
            return true;
        }

        public void Shutdown()
        {
            IsServer = IsListening = false;
        }
    }

    /// <summary>
    /// The spawned network objects by id.
    /// </summary>
    public class NetworkSpawnManager
    {
        internal ulong LastId;

        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
    }

    /// <summary>
    /// Named messages: sends go to the outbox, receives run the registered handler.
    /// </summary>
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        /// <summary>
        /// Each message sent: its name, its target (null for everyone) and its bytes.
        /// </summary>
        public List<(string Name, ulong? Target, byte[] Bytes)> Outbox { get; } = new List<(string, ulong?, byte[])>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.Reliable)
        {
            Outbox.Add((messageName, clientId, messageStream.ToArray()));
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.Reliable)
        {
            Outbox.Add((messageName, null, messageStream.ToArray()));
        }

        /// <summary>
        /// A message from another player arrives; returns false when no handler is registered.
        /// </summary>
        public bool Receive(string messageName, ulong senderClientId, byte[] bytes)
        {
            if (!_handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler))
            {
                return false;
            }
            handler(senderClientId, new FastBufferReader(bytes, Allocator.Temp));
            return true;
        }
    }

    /// <summary>
    /// Writes unmanaged values; writing past its size throws, as in Netcode.
    /// </summary>
    public class FastBufferWriter : IDisposable
    {
        private readonly byte[] _buffer;
        private int _position;

        public FastBufferWriter(int size, Allocator allocator)
        {
            _buffer = new byte[size];
        }

        public unsafe void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            if (_position + sizeof(T) > _buffer.Length)
            {
                throw new OverflowException("Writing past the end of the buffer");
            }
            fixed (byte* p = &_buffer[_position])
            {
                *(T*)p = value;
            }
            _position += sizeof(T);
        }

        public byte[] ToArray()
        {
            byte[] bytes = new byte[_position];
            Array.Copy(_buffer, bytes, _position);
            return bytes;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Reads unmanaged values in the order they were written.
    /// </summary>
    public class FastBufferReader
    {
        private readonly byte[] _buffer;
        private int _position;

        public FastBufferReader(byte[] buffer, Allocator allocator)
        {
            _buffer = buffer;
        }

        public unsafe void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            if (_position + sizeof(T) > _buffer.Length)
            {
                throw new OverflowException("Reading past the end of the buffer");
            }
            fixed (byte* p = &_buffer[_position])
            {
                value = *(T*)p;
            }
            _position += sizeof(T);
        }
    }

    /// <summary>
    /// An object known to every player under one id once spawned.
    /// </summary>
    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }

        public void Spawn(bool destroyWithScene = false)
        {
            NetworkSpawnManager spawnManager = NetworkManager.Singleton.SpawnManager;
            NetworkObjectId = ++spawnManager.LastId;
            spawnManager.SpawnedObjects[NetworkObjectId] = this;
        }
    }

    /// <summary>
    /// A reference to a spawned network object that can be sent.
    /// </summary>
    public struct NetworkObjectReference
    {
        private readonly ulong _networkObjectId;

        public NetworkObjectReference(NetworkObject networkObject)
        {
            _networkObjectId = networkObject.NetworkObjectId;
        }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkManager = networkManager ?? NetworkManager.Singleton;
            return networkManager.SpawnManager.SpawnedObjects.TryGetValue(_networkObjectId, out networkObject);
        }
    }

    /// <summary>
    /// A script on a network object.
    /// </summary>
    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsOwner { get; set; }
    }
}
