/*
 * Lets a raptor enemy smash closed doors while it is raging or flying, with the server deciding
 * each break and telling the clients about it. The owning instance either polls nearby door locks
 * on a short timer or is called from the native door-open hooks, and then proposes a break. The
 * server checks the rules and the distance, records the door id with an outward direction in
 * _broken, applies the break and sends Break messages over a per-raptor named-message channel.
 * Applying a break spawns a short-lived physics copy of the door's leaf meshes, adds a marker that
 * keeps the original door's renderers, colliders, interact triggers and navmesh obstacles
 * disabled, and opens the door as an enemy. Clients that join later send Sync and receive a Replay
 * for each recorded break; breaks for doors not yet spawned locally are queued until the door
 * resolves or 45 seconds pass.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace LethalRaptor;

/// <summary>Physical door breaching.
/// The owning host creates manufactured debris from the native door mesh and
/// opens that authoritative door as a guaranteed scene-obstruction fallback.
/// Locked doors still break; the base-game lock remains a normal-interaction
/// restriction rather than a predator invulnerability rule.</summary>
public sealed class RaptorDoorBreaker : MonoBehaviour
{
    /// <summary>
    /// Must be set before Initialize; it supplies the network manager, ids, ownership and the rage,
    /// flight, resting and dead flags that every rule reads.
    /// </summary>
    public RaptorAI AI = null!;
    /// <summary>
    /// First byte of every packet; Receive drops any packet whose first byte differs.
    /// </summary>
    private const byte Protocol = 2;
    /// <summary>
    /// Operation codes for the second byte: Request and RequestNativeOpen go to the server, Sync
    /// asks the server for replays, and Break and Replay go from the server to clients.
    /// </summary>
    private const byte Request = 1;
    private const byte Break = 2;
    private const byte Sync = 3;
    private const byte Replay = 4;
    private const byte RequestNativeOpen = 5;
    /// <summary>
    /// 1 version byte + 1 operation byte + 8 id bytes + three 4-byte floats = 22; Receive rejects
    /// any other remaining length.
    /// </summary>
    private const int PacketLength = 22;
    /// <summary>
    /// Contact radius in metres from the raptor to the door root; the server allows TouchRadius +
    /// ServerDistanceTolerance = 4.25 when it re-checks a request.
    /// </summary>
    private const float TouchRadius = 3f;
    private const float KnockbackImpulse = 20f;
    /// <summary>
    /// The owner scans at most every 0.06 s, and re-runs FindObjectsOfType for the door list at
    /// most every DoorRefreshInterval (0.45 s).
    /// </summary>
    private const float SearchInterval = 0.06f;
    private const float DoorRefreshInterval = 0.45f;
    private const float ServerDistanceTolerance = 1.25f;

    private NetworkManager? _network;
    /// <summary>
    /// Stays empty until Initialize builds it, so OnDestroy unregisters only a handler that was
    /// registered.
    /// </summary>
    private string _channel = "";
    private float _nextSearch;
    private float _nextRefresh;
    private DoorLock[] _doors = Array.Empty<DoorLock>();
    /// <summary>
    /// Door network id → outward break direction. On the server this is the record replayed to
    /// syncing clients; on clients it rejects a second Break or Replay for the same door.
    /// </summary>
    private readonly Dictionary<ulong, Vector3> _broken = new();
    /// <summary>
    /// Door id → time before which the owner will not propose that door again, giving the server
    /// 0.75 s to answer.
    /// </summary>
    private readonly Dictionary<ulong, float> _pending = new();
    /// <summary>
    /// Breaks received for door ids that ResolveDoor cannot yet find locally.
    /// </summary>
    private readonly Dictionary<ulong, DeferredBreak> _unapplied = new();

    private readonly struct DeferredBreak
    {
        /// <summary>
        /// ReplayOnly marks entries from Replay, which are applied without debris; Expires is the
        /// receive time plus 45 s.
        /// </summary>
        internal readonly Vector3 Direction; internal readonly bool ReplayOnly; internal readonly float Expires;
        internal DeferredBreak(Vector3 direction, bool replay, float expires)
        { Direction = direction; ReplayOnly = replay; Expires = expires; }
    }

    internal void Initialize()
    {
        // Without a network manager every later path exits early, because each one checks
        // _network.
        _network = AI.NetworkManager;
        if (_network == null) return;
        _channel = "LethalRaptor.Doors.v2." + AI.NetworkObjectId;
        // Registered before a client sends Sync, so the Replay answers have a handler to arrive
        // at.
        _network.CustomMessagingManager.RegisterNamedMessageHandler(_channel, Receive);
        // Recipient 0 is the server client id; the server itself skips this because it already
        // holds _broken.
        if (!_network.IsServer) Send(0, Sync, 0, Vector3.zero);
        RaptorPlugin.Log.LogInfo($"[DoorBreak] Raptor={AI.NetworkObjectId} contact-based debris + guaranteed door clearance; owner={AI.IsOwner}");
    }

    private void OnDestroy()
    {
        if (_network != null && _network.CustomMessagingManager != null && _channel.Length != 0)
            _network.CustomMessagingManager.UnregisterNamedMessageHandler(_channel);
    }

    private void Update()
    {
        if (_network == null || !_network.IsListening || !AI.isActiveAndEnabled) return;
        // Iterates a copy because entries are removed inside the loop; a door that resolves is
        // broken with debris unless the entry came from a Replay, and an entry that has expired is
        // dropped.
        if (_unapplied.Count > 0)
            foreach (var pair in new List<KeyValuePair<ulong, DeferredBreak>>(_unapplied))
            {
                DoorLock? waitingDoor = ResolveDoor(pair.Key);
                if (waitingDoor != null) { ApplyBreak(waitingDoor, pair.Value.Direction, !pair.Value.ReplayOnly); _unapplied.Remove(pair.Key); }
                else if (Time.time > pair.Value.Expires) _unapplied.Remove(pair.Key);
            }
        // Non-owners only drain the deferred queue; door scanning and proposing happen on the
        // owner alone.
        if (!AI.IsOwner || Time.time < _nextSearch) return;
        _nextSearch = Time.time + SearchInterval;
        if (!CanBreakNow()) return;
        if (Time.time >= _nextRefresh) { _doors = FindObjectsOfType<DoorLock>(); _nextRefresh = Time.time + DoorRefreshInterval; }
        foreach (DoorLock? door in _doors)
        {
            // A door whose _pending time is still in the future is skipped, so the owner does not
            // resend a request while the server's answer is outstanding.
            if (door == null || !door.IsSpawned || IsOpen(door) ||
                _broken.ContainsKey(door.NetworkObjectId) ||
                _pending.TryGetValue(door.NetworkObjectId, out float expires) && expires > Time.time)
                continue;
            // Stops at the first door in contact, so each scan proposes at most one break.
            if (AtContact(door, TouchRadius)) { Propose(door, false); return; }
        }
    }

    private bool CanBreakNow() => RaptorDoorBreakRules.CanBreak(AI.IsDoorBreakingRage, AI.IsJetpackFlying,
        AI.IsTruckResting, AI.isEnemyDead);
    /// <summary>Native AnimatedObjectTrigger colliders only call open everywhere.
    /// Server authorizes its authoritative AI; only existing rage/flight rules and
    /// never locks/switches/debug toggles.</summary>
    internal bool TryBreakOnNativeEnemyTrigger(DoorLock door)
    {
        if (door == null || _network == null) return false;
        ulong id = door.NetworkObjectId;
        if (!RaptorDoorBreakRules.CanBreakNativeCollider(_network.IsServer, _network.IsListening,
            AI.isActiveAndEnabled, door.IsSpawned, IsOpen(door),
            _broken.ContainsKey(id), AI.IsDoorBreakingRage, AI.IsJetpackFlying, AI.IsTruckResting,
            AI.isEnemyDead))
            return false;
        // Passing the AI's own owner id satisfies the sender check inside TryAuthorize.
        TryAuthorize(id, AI.OwnerClientId, nativeOpen: true, colliderProven: true);
        return _broken.ContainsKey(id);
    }

    /// <summary>Before the native hinge animation moves the leaf toward the
    /// Raptor. Only existing rage/flight authority participates; normal
    /// interactions and AI switches retain the native open animation.</summary>
    internal bool TryBreakBeforeNativeAnimation(DoorLock door)
    {
        // Doors that are already open are left to the native path.
        if (door == null || IsOpen(door)) return false;
        return TryBreakInsteadOfOpening(door);
    }

    internal bool TryBreakInsteadOfOpening(DoorLock door)
    {
        // Uses the distance-only contact check with no facing test. On a client the result is true
        // as soon as a request is sent, even though the server may still reject it.
        if (_network == null || !_network.IsListening || !AI.IsOwner ||
            door == null || !door.IsSpawned ||
            _broken.ContainsKey(door.NetworkObjectId) || !CanBreakNow() ||
            !AtNativeContact(door, TouchRadius))
            return false;
        Propose(door, nativeOpen: true);
        return true;
    }

    private void Propose(DoorLock door, bool nativeOpen)
    {
        ulong id = door.NetworkObjectId;
        // Blocks re-proposal of this door for 0.75 s.
        _pending[id] = Time.time + 0.75f;
        // A host authorizes at once; a client sends the request to the server, which runs the same
        // checks.
        if (_network!.IsServer) TryAuthorize(id, AI.OwnerClientId, nativeOpen);
        else Send(0, nativeOpen ? RequestNativeOpen : Request, id, Vector3.zero);
    }

    private static Transform? GetDoorRoot(DoorLock door)
        => door.NetworkObject != null ? door.NetworkObject.transform : null;
    /// <summary>Native and already-broken predicates. A local/client mirror may
    /// still have isDoorOpened=false while the authoritative leaf is gone.</summary>
    internal static bool IsOpen(DoorLock door)
    {
        // Checks in order: the break marker (it covers clients whose native flag lags behind), the
        // reflected isDoorOpened field, then the trigger's boolValue.
        Transform? root = GetDoorRoot(door);
        if (root != null && root.GetComponent<RaptorBrokenDoorMarker>() != null)
            return true;
        // The field is looked up once by reflection; if DoorLock has no such field the check is
        // skipped.
        if (NativeDoorOpenedField != null && NativeDoorOpenedField.GetValue(door) is bool raw && raw)
            return true;
        var trigger = door.GetComponent<AnimatedObjectTrigger>();
        return trigger != null && trigger.boolValue;
    }
    private bool AtContact(DoorLock door, float radius)
    {
        Transform? root = GetDoorRoot(door);
        if (root == null) return false;
        // delta is not normalized, so the facing dot is the forward projection in metres: a door 2
        // m directly behind gives -2 and fails, a door 2 m to the side gives 0 and passes, and one
        // 0.2 m behind gives -0.2 and passes.
        Vector3 delta = root.position - AI.transform.position;
        return RaptorDoorBreakRules.AtContact(true, delta.magnitude,
            Vector3.Dot(AI.transform.forward, delta), radius);
    }
    private bool AtNativeContact(DoorLock door, float radius)
    {
        Transform? root = GetDoorRoot(door);
        return root != null && RaptorDoorBreakRules.AtNativeContact(
            Vector3.Distance(root.position, AI.transform.position), radius);
    }
    private DoorLock? ResolveDoor(ulong id)
    {
        // Returns null when there is no spawn manager, the id is not spawned, or the object has
        // been destroyed.
        if (_network?.SpawnManager?.SpawnedObjects is not { } spawned ||
            !spawned.TryGetValue(id, out NetworkObject obj) || obj == null) return null;
        // Looks on the network object first, then in its children, including inactive ones.
        return obj.GetComponent<DoorLock>() ?? obj.GetComponentInChildren<DoorLock>(true);
    }

    private void TryAuthorize(ulong id, ulong sender, bool nativeOpen, bool colliderProven = false)
    {
        // Only the server acts, and only for requests from the raptor's owner that meet the break
        // rules for a door not yet broken.
        if (_network == null || !_network.IsServer || sender != AI.OwnerClientId ||
            AI.isEnemyDead || AI.IsTruckResting || (!AI.IsDoorBreakingRage && !AI.IsJetpackFlying) ||
            _broken.ContainsKey(id)) return;
        DoorLock? door = ResolveDoor(id);
        // A native-open request may target a door that already reads as open, since the native
        // open may have started; the collider path skips the distance check.
        if (door == null || !door.IsSpawned ||
            (!nativeOpen && IsOpen(door)) ||
            (!colliderProven && !(nativeOpen ? AtNativeContact(door, TouchRadius + ServerDistanceTolerance) : AtContact(door, TouchRadius + ServerDistanceTolerance)))) return;
        Transform? root = GetDoorRoot(door);
        if (root == null) return;
        // Example: a door root 3 m along +x gives (1,0,0); adding 0.12 up and normalizing gives
        // about (0.993, 0.119, 0), a slight upward toss.
        Vector3 outward = root.position - AI.transform.position;
        // A squared length under 0.001 (about 3 cm) has no usable direction, so the raptor's
        // forward is used instead.
        if (outward.sqrMagnitude < 0.001f) outward = AI.transform.forward;
        outward = (outward.normalized + Vector3.up * 0.12f).normalized;
        // The record is added before the break is applied and broadcast, so any duplicate request
        // that arrives later is rejected.
        _broken.Add(id, outward); _pending.Remove(id);
        ApplyBreak(door, outward, true);
        // The server's own client is skipped because ApplyBreak has already run locally.
        foreach (ulong client in _network.ConnectedClientsIds) if (client != NetworkManager.ServerClientId) Send(client, Break, id, outward);
        RaptorPlugin.Log.LogInfo($"[DoorBreak] Raptor={AI.NetworkObjectId} broke door={id}, "
            + "source=" + (colliderProven ? "native-collider" : nativeOpen ? "native-contact" : "proximity-contact") + ", "
            + $"mode={(AI.IsJetpackFlying ? "flight" : "rage")}, impulse={KnockbackImpulse}; cleared native obstruction");
    }

    private void ApplyBreak(DoorLock door, Vector3 direction, bool createDebris)
    {
        Transform? root = GetDoorRoot(door);
        // The marker makes a second apply a no-op.
        if (root == null || root.GetComponent<RaptorBrokenDoorMarker>() != null) return;
        // Debris must be built before the marker runs, because ShouldUseDoorMesh keeps only
        // renderers that are still active and enabled.
        GameObject? debris = createDebris ? CreateFlyingDebris(root, direction) : null;
        var marker = root.gameObject.AddComponent<RaptorBrokenDoorMarker>();
        marker.DisableOriginalDoor(root);
        if (_network != null && _network.IsServer)
            RaptorPlugin.Log.LogInfo($"[DoorBreak] cleared scene root='{root.name}', "
                + $"renderers={marker.RendererCount}, colliders={marker.ColliderCount}, "
                + $"obstacles={marker.ObstacleCount}, visualDebris={debris != null}");
        // Also opens the native door, so its own state reads as open, as the summary above
        // describes.
        door.OpenDoorAsEnemy(true);
        if (debris == null && createDebris)
            RaptorPlugin.Log.LogWarning($"[DoorBreak] no renderable debris for door {door.NetworkObjectId}; "
                + "the original was still cleared so the doorway cannot remain blocked.");
    }

    private GameObject? CreateFlyingDebris(Transform nativeRoot, Vector3 direction)
    {
        // Includes inactive children; ShouldUseDoorMesh then filters them out by their active and
        // enabled state.
        MeshRenderer[] meshes = nativeRoot.GetComponentsInChildren<MeshRenderer>(true);
        SkinnedMeshRenderer[] skinned = nativeRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        var group = new GameObject("Raptor_Door_Detached_Debris");
        // The group matches the root's pose with unit scale; each piece copies its renderer's
        // world pose and lossy scale before being parented with world position kept.
        group.transform.SetPositionAndRotation(nativeRoot.position, nativeRoot.rotation);
        group.transform.localScale = Vector3.one;
        int selected = 0, ignored = 0;
        List<string> chosen = new();
        // Starts at the infinities so that the first GrowBounds call sets real values.
        Vector3 min = new(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
        Vector3 max = new(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
        foreach (MeshRenderer renderer in meshes)
        {
            if (renderer == null) continue;
            Mesh? mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null || !ShouldUseDoorMesh(renderer, mesh.name)) { ignored++; continue; }
            var piece = new GameObject("Detached_" + renderer.name);
            piece.transform.SetPositionAndRotation(renderer.transform.position, renderer.transform.rotation);
            piece.transform.localScale = renderer.transform.lossyScale;
            piece.transform.SetParent(group.transform, true);
            var debrisFilter = piece.AddComponent<MeshFilter>(); debrisFilter.sharedMesh = mesh;
            var debrisRenderer = piece.AddComponent<MeshRenderer>(); debrisRenderer.sharedMaterials = renderer.sharedMaterials;
            CopyRendererProperties(renderer, debrisRenderer);
            GrowBounds(renderer.bounds, group.transform, ref min, ref max);
            chosen.Add(renderer.name + "/" + mesh.name); selected++;
        }
        foreach (SkinnedMeshRenderer renderer in skinned)
        {
            if (renderer == null || renderer.sharedMesh == null || !ShouldUseDoorMesh(renderer, renderer.sharedMesh.name)) { ignored++; continue; }
            var piece = new GameObject("Detached_" + renderer.name);
            piece.transform.SetPositionAndRotation(renderer.transform.position, renderer.transform.rotation);
            piece.transform.localScale = renderer.transform.lossyScale;
            piece.transform.SetParent(group.transform, true);
            // A skinned mesh is baked into a new mesh in its current pose so that a plain
            // MeshRenderer can draw it.
            var filter = piece.AddComponent<MeshFilter>(); var baked = new Mesh(); renderer.BakeMesh(baked); filter.sharedMesh = baked;
            var meshRenderer = piece.AddComponent<MeshRenderer>(); meshRenderer.sharedMaterials = renderer.sharedMaterials;
            CopyRendererProperties(renderer, meshRenderer);
            GrowBounds(renderer.bounds, group.transform, ref min, ref max);
            chosen.Add(renderer.name + "/" + renderer.sharedMesh.name); selected++;
        }
        RaptorPlugin.Log.LogInfo($"[DoorBreak] debris renderers selected={selected}, ignored={ignored}, " +
            $"nativeRoot='{nativeRoot.name}', selected=[{string.Join(",", chosen)}]");
        // With no qualifying piece, the empty group is destroyed and null is returned; ApplyBreak
        // then logs a warning but still clears the door.
        if (selected == 0) { Object.Destroy(group); return null; }
        var bounds = group.AddComponent<BoxCollider>();
        bounds.center = (min + max) * 0.5f;
        Vector3 size = max - min;
        // Each axis is at least 0.12 so that a thin leaf still gets a box of some depth.
        bounds.size = new Vector3(Mathf.Max(0.12f, size.x), Mathf.Max(0.12f, size.y), Mathf.Max(0.12f, size.z));
        // The box starts disabled and EnableDebrisCollision turns it on after 0.18 s, so it does
        // not collide while the impulse carries it away from where it spawned.
        bounds.enabled = false;
        var body = group.AddComponent<Rigidbody>();
        body.isKinematic = false; body.useGravity = true; body.constraints = RigidbodyConstraints.None;
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        body.AddForce(direction * KnockbackImpulse, ForceMode.Impulse);
        // The spin axis is horizontal and perpendicular to the throw; its strength is 2 × the
        // horizontal part of direction.
        body.AddTorque(Vector3.Cross(Vector3.up, direction) * 2f, ForceMode.Impulse);
        StartCoroutine(EnableDebrisCollision(bounds));
        // The debris removes itself 2.75 s after the break.
        Object.Destroy(group, 2.75f);
        var source = nativeRoot.GetComponent<AudioSource>();
        if (source != null && source.clip != null) source.Play();
        return group;
    }

    /// <summary>Copies the renderer-wide and per-material property blocks,
    /// which are not carried over by sharedMaterials.</summary>
    private static void CopyRendererProperties(Renderer source, Renderer target)
    {
        // One block is reused: the renderer-wide properties are read first, then it is cleared
        // before each per-material read so that values do not carry over.
        var properties = new MaterialPropertyBlock();
        source.GetPropertyBlock(properties);
        if (!properties.isEmpty) target.SetPropertyBlock(properties);
        for (int index = 0; index < source.sharedMaterials.Length; index++)
        {
            properties.Clear();
            source.GetPropertyBlock(properties, index);
            if (!properties.isEmpty) target.SetPropertyBlock(properties, index);
        }
    }
    private static bool ShouldUseDoorMesh(Renderer renderer, string meshName)
    {
        Vector3 size = renderer.bounds.size;
        if (!RaptorDoorBreakRules.IsDoorLeafCandidate(renderer.name, meshName,
            renderer.gameObject.activeInHierarchy, renderer.enabled, size.y,
            Mathf.Max(size.x, size.z))) return false;
        // Also rejects any renderer whose material uses the error shader.
        foreach (Material material in renderer.sharedMaterials)
            if (material != null && material.shader != null && material.shader.name.IndexOf(
                "InternalErrorShader", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        return true;
    }

    private System.Collections.IEnumerator EnableDebrisCollision(BoxCollider collider)
    {
        // Runs on this component, so it stops if the breaker is destroyed; the null check covers a
        // group already destroyed.
        yield return new WaitForSeconds(0.18f);
        if (collider != null) collider.enabled = true;
    }

    private static readonly FieldInfo? NativeDoorOpenedField = typeof(DoorLock).GetField(
        "isDoorOpened", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

    private static void GrowBounds(Bounds bounds, Transform root, ref Vector3 min, ref Vector3 max)
    {
        Vector3 a = bounds.min, b = bounds.max;
        // The three low bits of i pick min or max for x, y and z, giving all eight corners; for
        // example, i = 5 (binary 101) gives (b.x, a.y, b.z).
        for (int i = 0; i < 8; i++)
        {
            // Each world-space corner is moved into group-local space, so the box fits the pieces
            // in the group's own frame.
            Vector3 point = root.InverseTransformPoint(new Vector3((i & 1) == 0 ? a.x : b.x,
                (i & 2) == 0 ? a.y : b.y, (i & 4) == 0 ? a.z : b.z));
            min = Vector3.Min(min, point);
            max = Vector3.Max(max, point);
        }
    }

    private void Send(ulong recipient, byte operation, ulong id, Vector3 impulseDirection)
    {
        if (_network == null || !_network.IsListening) return;
        using var writer = new FastBufferWriter(PacketLength, Allocator.Temp);
        writer.WriteByteSafe(Protocol); writer.WriteByteSafe(operation);
        // The id is written low byte first; for example, 0x0102 becomes 02 01 followed by six zero
        // bytes.
        for (int index = 0; index < 8; index++) writer.WriteByteSafe((byte)(id >> (8 * index)));
        writer.WriteValueSafe(in impulseDirection.x); writer.WriteValueSafe(in impulseDirection.y); writer.WriteValueSafe(in impulseDirection.z);
        // Sent reliable and sequenced, so the messages on this channel arrive in order.
        _network.CustomMessagingManager.SendNamedMessage(_channel, recipient, writer, NetworkDelivery.ReliableSequenced);
    }

    private void Receive(ulong sender, FastBufferReader reader)
    {
        // The length check runs before any read, so every later safe read stays within the packet.
        if (_network == null || !AI.isActiveAndEnabled || reader.Length - reader.Position != PacketLength) return;
        reader.ReadByteSafe(out byte version); reader.ReadByteSafe(out byte operation);
        if (version != Protocol) return;
        // Rebuilds the id in the same low-byte-first order that Send wrote it.
        ulong id = 0; for (int index = 0; index < 8; index++) { reader.ReadByteSafe(out byte raw); id |= (ulong)raw << (8 * index); }
        reader.ReadValueSafe(out float dx); reader.ReadValueSafe(out float dy); reader.ReadValueSafe(out float dz);
        var impulseOnClient = new Vector3(dx, dy, dz);
        // Only the server answers Sync, and only for a connected sender; it replies with one
        // Replay for each recorded break.
        if (operation == Sync && _network.IsServer && _network.ConnectedClientsIds.Contains(sender))
        {
            foreach (var item in _broken) Send(sender, Replay, item.Key, item.Value);
            return;
        }
        if (operation == Request || operation == RequestNativeOpen)
        { if (_network.IsServer) TryAuthorize(id, sender, operation == RequestNativeOpen); return; }
        // Break and Replay are accepted only from the server, and only once per door id.
        if ((operation != Break && operation != Replay) || sender != NetworkManager.ServerClientId || _broken.ContainsKey(id)) return;
        // The door is recorded even when it cannot be resolved yet, so a duplicate that arrives
        // later is ignored.
        _broken.Add(id, impulseOnClient); _pending.Remove(id);
        DoorLock? door = ResolveDoor(id);
        if (door != null) ApplyBreak(door, impulseOnClient, operation == Break);
        else _unapplied[id] = new DeferredBreak(impulseOnClient, operation == Replay, Time.time + 45f);
    }

}

/// <summary>Keeps a broken door's renderers, colliders, interaction triggers and
/// navmesh obstacles disabled.
/// It deliberately does not toggle gameObject; the native root may be the authoritative manager.</summary>
public sealed class RaptorBrokenDoorMarker : MonoBehaviour
{
    /// <summary>
    /// Captured once at break time, including inactive children, and kept for re-enforcement.
    /// </summary>
    private Renderer[] _renderers = Array.Empty<Renderer>();
    private Collider[] _colliders = Array.Empty<Collider>();
    private InteractTrigger[] _interact = Array.Empty<InteractTrigger>();
    private NavMeshObstacle[] _obstacles = Array.Empty<NavMeshObstacle>();
    internal int RendererCount => _renderers.Length; internal int ColliderCount => _colliders.Length; internal int ObstacleCount => _obstacles.Length;

    internal void DisableOriginalDoor(Transform root)
    {
        // Components added under the root after this call are not in the arrays and so are not
        // disabled.
        _renderers = root.GetComponentsInChildren<Renderer>(true);
        _colliders = root.GetComponentsInChildren<Collider>(true);
        _interact = root.GetComponentsInChildren<InteractTrigger>(true);
        _obstacles = root.GetComponentsInChildren<NavMeshObstacle>(true);
        EnforceClearance();
    }
    /// <summary>
    /// Runs again every frame, turning back off anything re-enabled earlier in the frame.
    /// </summary>
    private void LateUpdate() => EnforceClearance();
    private void EnforceClearance()
    {
        foreach (Renderer renderer in _renderers) if (renderer != null && renderer.enabled) renderer.enabled = false;
        foreach (Collider collider in _colliders) if (collider != null && collider.enabled) collider.enabled = false;
        foreach (InteractTrigger trigger in _interact) if (trigger != null && trigger.interactable) trigger.interactable = false;
        foreach (NavMeshObstacle obstacle in _obstacles) if (obstacle != null && obstacle.enabled) obstacle.enabled = false;
    }
}

/// <summary>Pure door-leaf predicates for models with several MeshRenderer
/// children (Vanilla's center leaf and encased panel are separate meshes).</summary>
internal static class RaptorDoorBreakRules
{
    /// <summary>
    /// Example: raging = true, flying = false, resting = false and dead = false gives true; resting
    /// = true makes it false whatever the other flags are.
    /// </summary>
    internal static bool CanBreak(bool raging, bool flying, bool resting, bool dead)
        => !dead && !resting && (raging || flying);

    /// <summary>
    /// Adds the server, network, spawn, open and already-broken checks to CanBreak.
    /// </summary>
    internal static bool CanBreakNativeCollider(bool server, bool listening, bool active,
        bool spawned, bool open, bool broken, bool raging, bool flying, bool resting, bool dead)
        => server && listening && active && spawned && !open && !broken &&
            CanBreak(raging, flying, resting, dead);

    internal static bool IsDoorLeafCandidate(string name, string mesh, bool active, bool enabled,
        float height, float width)
    {
        // Rejects anything shorter than 0.45 or narrower than 0.28, where width is the larger of
        // the x and z bounds.
        if (!active || !enabled || height < 0.45f || width < 0.28f) return false;
        // The renderer and mesh names are joined and lowercased, so a listed word anywhere in
        // either name rejects the renderer.
        string identity = (name + " " + mesh).ToLowerInvariant();
        string[] utilityNames = { "scannode", "scan_node", "gizmo", "trigger", "collider",
            "navmesh", "debug", "healthbar", "health_bar", "progressbar", "progress_bar",
            "indicator", "doorframe", "door_frame", "textmesh", "outline", "lockedicon",
            "lockindicator", "lightbar", "light_bar", "doorhandle", "door_handle" };
        foreach (string utility in utilityNames)
            if (identity.Contains(utility)) return false;
        return true;
    }

    /// <summary>Distance-only contact check used by the native door-open paths.</summary>
    internal static bool AtNativeContact(float distance, float radius)
        => distance <= radius;
    /// <summary>
    /// closed is passed as true by its caller here; a facingDot of -0.25 or more allows doors to
    /// the side and only just behind.
    /// </summary>
    internal static bool AtContact(bool closed, float distance, float facingDot, float radius)
        => closed && distance <= radius && facingDot >= -0.25f;
}
