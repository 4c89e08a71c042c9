// Stand-in for Netcode's NetworkObject, NetworkBehaviour, NetworkObjectReference and NetworkVariable: spawn state, ownership and values kept on the host.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode {
public sealed class NetworkObject : MonoBehaviour {
    internal NetworkManager NetworkManagerOwner;
    private List<NetworkBehaviour> m_ChildNetworkBehaviours;

    public NetworkManager NetworkManager => NetworkManagerOwner != null ? NetworkManagerOwner : NetworkManager.Singleton;
    public ulong NetworkObjectId { get; internal set; }
    public ulong OwnerClientId { get; internal set; }
    public bool IsSpawned { get; internal set; }
    public bool IsSceneObject { get; internal set; }
    public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

    internal List<NetworkBehaviour> ChildNetworkBehaviours {
        get {
            if (m_ChildNetworkBehaviours != null) return m_ChildNetworkBehaviours;
            m_ChildNetworkBehaviours = new List<NetworkBehaviour>();
            foreach (var behaviour in GetComponentsInChildren<NetworkBehaviour>(true)) {
                if (behaviour.NetworkObject == this) m_ChildNetworkBehaviours.Add(behaviour);
            }
            return m_ChildNetworkBehaviours;
        }
    }

    /// <summary>
    /// destroyWithScene is ignored here; in the library it decides whether the object is destroyed
    /// when its scene unloads.
    /// </summary>
    public void Spawn(bool destroyWithScene = false) {
        var manager = NetworkManager;
        if (manager == null || !manager.IsListening) throw new NotListeningException("Start the host before spawning.");
        if (!manager.IsServer) throw new NotServerException("Only the server spawns.");
        manager.SpawnManager.SpawnObject(this, NetworkManager.ServerClientId, false);
    }

    public void Despawn(bool destroy = true) {
        if (!IsSpawned) {
            Debug.LogError("Object is not spawned!");
            return;
        }
        if (!NetworkManager.IsServer) throw new NotServerException("Only the server despawns.");
        NetworkManager.SpawnManager.DespawnObject(this, destroy);
    }

    public void ChangeOwnership(ulong newOwnerClientId) {
        var manager = NetworkManager;
        if (manager == null || manager.SpawnManager == null) throw new NotListeningException("NetworkManager is not listening.");
        manager.SpawnManager.ChangeOwnership(this, newOwnerClientId);
    }

    internal void InvokeBehaviourNetworkSpawn() {
        m_ChildNetworkBehaviours = null;
        var children = ChildNetworkBehaviours;
        foreach (var behaviour in children) {
            if (behaviour.gameObject.activeInHierarchy) behaviour.InternalOnNetworkSpawn();
            else Debug.LogWarning($"{behaviour.gameObject.name} is disabled! Netcode for GameObjects does not support spawning disabled NetworkBehaviours! The {behaviour.GetType().Name} component was skipped during spawn!");
        }
        foreach (var behaviour in children) {
            if (behaviour.gameObject.activeInHierarchy) behaviour.VisibleOnNetworkSpawn();
        }
    }

    internal void InvokeBehaviourNetworkDespawn() {
        foreach (var behaviour in ChildNetworkBehaviours) behaviour.InternalOnNetworkDespawn();
    }

    internal void InvokeBehaviourOwnershipChanged() {
        // Only the cached properties are refreshed here; the library also calls OnLostOwnership
        // and OnGainedOwnership on the behaviours, which this stub does not declare.
        foreach (var behaviour in ChildNetworkBehaviours) behaviour.UpdateNetworkProperties();
    }

    private void OnDestroy() {
        // A spawned object destroyed on the host is despawned first, as the library does.
        var manager = NetworkManager;
        if (manager == null || manager.SpawnManager == null || !IsSpawned) return;
        if (manager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out var spawned) && spawned == this) {
            manager.SpawnManager.DespawnObject(this, false);
        }
    }
}

public abstract class NetworkBehaviour : MonoBehaviour {
    private NetworkObject m_NetworkObject;
    private bool m_VarInit;
    private List<NetworkVariableBase> m_NetworkVariableFields;

    protected internal List<NetworkVariableBase> NetworkVariableFields => m_NetworkVariableFields ??= new List<NetworkVariableBase>();

    public NetworkManager NetworkManager {
        get {
            var networkObject = NetworkObject;
            return networkObject != null && networkObject.NetworkManager != null ? networkObject.NetworkManager : NetworkManager.Singleton;
        }
    }

    public NetworkObject NetworkObject {
        get {
            if (m_NetworkObject != null) return m_NetworkObject;
            for (var current = transform; current != null; current = current.parent) {
                var found = current.GetComponent<NetworkObject>();
                if (found != null) return m_NetworkObject = found;
            }
            return null;
        }
    }

    public bool IsOwner { get; private set; }
    public bool IsServer { get; private set; }
    public bool IsSpawned { get; private set; }
    public ulong NetworkObjectId { get; private set; }
    public ulong OwnerClientId { get; private set; }

    public virtual void OnNetworkSpawn() {}

    public virtual void OnNetworkDespawn() {}

    public virtual void OnDestroy() {}

    protected virtual void __initializeVariables() {}

    // Names only label variables in the library's diagnostics; nothing here reads them.
    protected void __nameNetworkVariable(NetworkVariableBase variable, string varName) {}

    internal void InitializeVariables() {
        if (m_VarInit) return;
        m_VarInit = true;
        __initializeVariables();
    }

    internal void UpdateNetworkProperties() {
        var networkObject = NetworkObject;
        if (networkObject == null) {
            NetworkObjectId = OwnerClientId = 0;
            IsOwner = IsServer = false;
            return;
        }
        NetworkObjectId = networkObject.NetworkObjectId;
        OwnerClientId = networkObject.OwnerClientId;
        IsOwner = networkObject.IsOwner;
        var manager = NetworkManager;
        IsServer = manager != null && manager.IsListening && manager.IsServer;
    }

    internal void InternalOnNetworkSpawn() {
        IsSpawned = true;
        InitializeVariables();
        UpdateNetworkProperties();
    }

    internal void VisibleOnNetworkSpawn() {
        try {
            OnNetworkSpawn();
        } catch (Exception e) {
            Debug.LogException(e);
        }
    }

    internal void InternalOnNetworkDespawn() {
        IsSpawned = false;
        UpdateNetworkProperties();
        try {
            OnNetworkDespawn();
        } catch (Exception e) {
            Debug.LogException(e);
        }
    }

}

public struct NetworkObjectReference {
    private ulong m_NetworkObjectId;

    public NetworkObjectReference(NetworkObject networkObject) {
        if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
        if (!networkObject.IsSpawned) throw new ArgumentException("Only a spawned object can be referenced.");
        m_NetworkObjectId = networkObject.NetworkObjectId;
    }

    public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null) {
        networkObject = Resolve(this, networkManager);
        return networkObject != null;
    }

    private static NetworkObject Resolve(NetworkObjectReference reference, NetworkManager networkManager = null) {
        var manager = networkManager != null ? networkManager : NetworkManager.Singleton;
        if (manager == null || manager.SpawnManager == null) return null;
        manager.SpawnManager.SpawnedObjects.TryGetValue(reference.m_NetworkObjectId, out var networkObject);
        return networkObject;
    }

    public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
}

public enum NetworkVariableReadPermission { Everyone }

public enum NetworkVariableWritePermission { Server }

// The only writer here is the host, which is also the server, so the permissions are never refused.
public abstract class NetworkVariableBase {
    /// <summary>
    /// Does nothing here, whereas the library binds the variable to its behaviour.
    /// </summary>
    public void Initialize(NetworkBehaviour networkBehaviour) {}
}

public class NetworkVariable<T> : NetworkVariableBase {
    public delegate void OnValueChangedDelegate(T previousValue, T newValue);

    public OnValueChangedDelegate OnValueChanged;
    private protected T m_InternalValue;

    public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server) {
        m_InternalValue = value;
    }

    public virtual T Value {
        get => m_InternalValue;
        set {
            if (EqualityComparer<T>.Default.Equals(m_InternalValue, value)) return;
            T previous = m_InternalValue;
            m_InternalValue = value;
            OnValueChanged?.Invoke(previous, m_InternalValue);
        }
    }
}
}
