// Stand-in for Unity Netcode for GameObjects' NetworkManager, messaging, spawn manager and time: one process is the host (server and local client).
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode {
/// <summary>
/// Only three of the library's delivery modes exist here; the library also has Unreliable and
/// UnreliableSequenced.
/// </summary>
public enum NetworkDelivery { Reliable, ReliableSequenced, ReliableFragmentedSequenced }

public class NotServerException : Exception {
    public NotServerException(string message) : base(message) {}
}

public class NotListeningException : Exception {
    public NotListeningException(string message) : base(message) {}
}

public class SpawnStateException : Exception {
    public SpawnStateException(string message) : base(message) {}
}

public struct NetworkTime {
    internal NetworkTime(double timeSec) {
        Time = timeSec;
    }

    public double Time { get; }
}

public class NetworkClient {
}

public class NetworkManager : MonoBehaviour {
    public const ulong ServerClientId = 0;

    private readonly List<ulong> m_ClientIds = new List<ulong>();
    private readonly Dictionary<ulong, NetworkClient> m_Clients = new Dictionary<ulong, NetworkClient>();
    private double m_StartedAt;
    private ulong m_NextClientId;

    public static NetworkManager Singleton { get; private set; }

    // This process is the host, whose local client is the server's.
    public ulong LocalClientId => ServerClientId;
    public bool IsServer { get; private set; }
    public bool IsHost { get; private set; }
    public bool IsListening { get; private set; }
    public CustomMessagingManager CustomMessagingManager { get; private set; }
    public NetworkSpawnManager SpawnManager { get; private set; }
    public IReadOnlyList<ulong> ConnectedClientsIds => m_ClientIds;
    public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => m_Clients;
    public NetworkTime ServerTime => new NetworkTime(IsListening ? Time.timeAsDouble - m_StartedAt : 0d);

    public event Action<ulong> OnClientConnectedCallback;
    public event Action<ulong> OnClientDisconnectCallback;

    private void Awake() {
        if (Singleton == null) Singleton = this;
    }

    // Destroying the manager shuts the host down: spawned objects are despawned first.
    private void OnDestroy() {
        if (IsListening) {
            try {
                SpawnManager.DespawnAll();
            } finally {
                IsServer = IsHost = IsListening = false;
                m_ClientIds.Clear();
                m_Clients.Clear();
                CustomMessagingManager = null;
                SpawnManager = null;
            }
        }
        if (Singleton == this) Singleton = null;
    }

    public bool StartHost() {
        if (IsListening) {
            Debug.LogWarning("[Netcode] Cannot start host while an instance is already running");
            return false;
        }
        Singleton = this;
        SpawnManager = new NetworkSpawnManager(this);
        CustomMessagingManager = new CustomMessagingManager(this);
        IsServer = IsHost = IsListening = true;
        m_StartedAt = Time.timeAsDouble;
        m_NextClientId = ServerClientId + 1;
        AddClient(ServerClientId);
        OnClientConnectedCallback?.Invoke(ServerClientId);
        // Objects already in the scene are spawned as scene objects, as the host's start sweep does.
        foreach (var networkObject in FindObjectsOfType<NetworkObject>()) {
            if (!networkObject.IsSpawned) SpawnManager.SpawnObject(networkObject, ServerClientId, true);
        }
        return true;
    }

    // Stand-in only: a remote client joins the host (there is no transport here). What the host sends it is
    // kept in CustomMessagingManager.SentToRemoteClients; CustomMessagingManager.DeliverFromClient plays its messages in.
    public ulong ConnectRemoteClient() {
        if (!IsServer || !IsListening) throw new NotServerException("Only a listening server accepts clients.");
        ulong clientId = m_NextClientId++;
        AddClient(clientId);
        OnClientConnectedCallback?.Invoke(clientId);
        return clientId;
    }

    private void AddClient(ulong clientId) {
        m_ClientIds.Add(clientId);
        m_Clients[clientId] = new NetworkClient();
    }
}

public class CustomMessagingManager {
    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    // Stand-in only: a named message the host sent to a remote client.
    public readonly struct SentNamedMessage {
        public readonly string Name;
        public readonly ulong ClientId;
        public readonly byte[] Payload;

        public SentNamedMessage(string name, ulong clientId, byte[] payload) {
            Name = name;
            ClientId = clientId;
            Payload = payload;
        }
    }

    private const int NonFragmentedMessageMaxSize = 1300;
    private const int MessageHeaderSize = 8;
    private readonly NetworkManager m_NetworkManager;
    private readonly Dictionary<ulong, HandleNamedMessageDelegate> m_Handlers = new Dictionary<ulong, HandleNamedMessageDelegate>();

    // Stand-in only: what was sent to remote clients, oldest first.
    public readonly List<SentNamedMessage> SentToRemoteClients = new List<SentNamedMessage>();

    internal CustomMessagingManager(NetworkManager networkManager) {
        m_NetworkManager = networkManager;
    }

    public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) {
        m_Handlers[Hash(name)] = callback;
    }

    public void UnregisterNamedMessageHandler(string name) {
        m_Handlers.Remove(Hash(name));
    }

    public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) {
        if (!m_NetworkManager.IsListening) throw new NotListeningException("NetworkManager is not listening.");
        byte[] message = Serialize(messageName, messageStream.ToArray(), networkDelivery);
        if (clientId == m_NetworkManager.LocalClientId) {
            Invoke(m_NetworkManager.LocalClientId, message);
        } else if (m_NetworkManager.ConnectedClients.ContainsKey(clientId)) {
            var payload = new byte[message.Length - sizeof(ulong)];
            Buffer.BlockCopy(message, sizeof(ulong), payload, 0, payload.Length);
            SentToRemoteClients.Add(new SentNamedMessage(messageName, clientId, payload));
        }
    }

    // Stand-in only: a named message arriving from a connected remote client, handled as the host handles it.
    public void DeliverFromClient(ulong senderClientId, string messageName, byte[] payload, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) {
        if (!m_NetworkManager.ConnectedClients.ContainsKey(senderClientId)) return;
        Invoke(senderClientId, Serialize(messageName, payload, networkDelivery));
    }

    private static byte[] Serialize(string messageName, byte[] payload, NetworkDelivery delivery) {
        int maxSize = delivery == NetworkDelivery.ReliableFragmentedSequenced ? int.MaxValue : NonFragmentedMessageMaxSize - MessageHeaderSize;
        using var writer = new FastBufferWriter(Math.Min(maxSize, sizeof(ulong) + payload.Length), Allocator.Temp, maxSize);
        writer.WriteValueSafe(Hash(messageName));
        writer.WriteBytesSafe(payload);
        return writer.ToArray();
    }

    private void Invoke(ulong sender, byte[] message) {
        using var reader = new FastBufferReader(message, Allocator.None);
        reader.ReadValueSafe(out ulong hash);
        if (!m_Handlers.TryGetValue(hash, out var handler)) return;
        try {
            handler(sender, reader);
        } catch (Exception e) {
            Debug.LogException(e);
        }
    }

    // 32-bit FNV-1a of the name, carried as the message's 8-byte hash the way the library's 32-bit hash is.
    private static ulong Hash(string name) {
        // Registering and sending both hash through here, so they match each other, but the
        // library computes named-message hashes with xxHash, so the numbers differ from a real
        // host's.
        uint hash = 2166136261;
        foreach (char c in name) {
            hash = (hash ^ (byte)c) * 16777619;
            hash = (hash ^ (byte)(c >> 8)) * 16777619;
        }
        return hash;
    }
}

public class NetworkSpawnManager {
    public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    private ulong m_NetworkObjectIdCounter;

    internal NetworkSpawnManager(NetworkManager networkManager) {
        NetworkManager = networkManager;
    }

    public NetworkManager NetworkManager { get; }

    internal void SpawnObject(NetworkObject networkObject, ulong ownerClientId, bool sceneObject) {
        if (networkObject.IsSpawned) throw new SpawnStateException("Object is already spawned");
        networkObject.NetworkManagerOwner = NetworkManager;
        networkObject.NetworkObjectId = ++m_NetworkObjectIdCounter;
        networkObject.OwnerClientId = ownerClientId;
        networkObject.IsSceneObject = sceneObject;
        networkObject.IsSpawned = true;
        SpawnedObjects[networkObject.NetworkObjectId] = networkObject;
        networkObject.InvokeBehaviourNetworkSpawn();
    }

    internal void DespawnObject(NetworkObject networkObject, bool destroyGameObject) {
        if (!SpawnedObjects.TryGetValue(networkObject.NetworkObjectId, out var spawned) || spawned != networkObject) {
            Debug.LogWarning($"Trying to destroy object {networkObject.NetworkObjectId} but it doesn't seem to exist anymore!");
            return;
        }
        networkObject.InvokeBehaviourNetworkDespawn();
        networkObject.IsSpawned = false;
        SpawnedObjects.Remove(networkObject.NetworkObjectId);
        if (destroyGameObject && networkObject.gameObject != null) UnityEngine.Object.Destroy(networkObject.gameObject);
    }

    internal void ChangeOwnership(NetworkObject networkObject, ulong clientId) {
        if (!NetworkManager.IsServer) throw new NotServerException("Only the server can change ownership");
        if (!networkObject.IsSpawned) throw new SpawnStateException("Object is not spawned");
        networkObject.OwnerClientId = clientId;
        networkObject.InvokeBehaviourOwnershipChanged();
    }

    internal void DespawnAll() {
        foreach (var networkObject in new List<NetworkObject>(SpawnedObjects.Values)) {
            if (networkObject != null && networkObject.IsSpawned) DespawnObject(networkObject, !networkObject.IsSceneObject);
        }
    }
}
}
