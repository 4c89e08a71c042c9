/*
 * Runs a replicated, multi-step protocol in which a Raptor captures a nearby vehicle, swallowing
 * the players in it and storing the cargo on it. `_phase` moves from 0 (idle or pursuing) to 1
 * (preparing), and from there to 2 (resting after a commit) or to 3 (rolling back). The owner of
 * the Raptor searches and asks for a capture. The server chooses the players and cargo, freezes
 * the vehicle and collects a Prepared reply from each peer, then asks the owner to commit. The
 * owner swallows the players and stores the cargo one by one, reporting progress. After the commit
 * the server waits for every peer to detach the cargo and then despawns the vehicle. On failure,
 * Abort and RolledBack messages undo partial commits and AbortFinal returns everyone to idle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LethalRaptor
{
    public sealed class RaptorCruiserCapture : MonoBehaviour
    {
        public RaptorAI AI;
        private NetworkManager _network;
        private string _channel = "";
        private const byte Protocol = 2;
        /// <summary>
        /// Operation codes carried in the second byte of every packet. Both ends must agree on
        /// these values and on `Protocol`, because a packet whose first byte differs from
        /// `Protocol` is dropped in `Receive`.
        /// </summary>
        private const byte Request = 1, Prepare = 2, Prepared = 3, Commit = 4, Committed = 5;
        private const byte Complete = 6, Abort = 7, Snapshot = 8, DevOutdoor = 9;
        private const byte Detached = 10, Removed = 11, Rejected = 12, RolledBack = 13;
        private const byte Progress = 14;
        private const byte AbortFinal = 15;
        /// <summary>
        /// `MaxCargo` and `MaxPlayers` also bound the wire format: each count is written as one
        /// byte, and `Receive` derives its accepted packet sizes from these limits.
        /// </summary>
        private const int MaxCargo = 64;
        private const int MaxPlayers = 32;
        private const float DetectionRadius = 34f, CaptureDistance = 6.5f;
        private const float PreparationTimeout = 11f, CommitTimeout = 8f, RollbackTimeout = 6f;
        private const float TongueChirpSeconds = 0.5f, CruiserWindupSeconds = 1.5f;
        /// <summary>
        /// Static, so it is shared by every Raptor in the process. It maps a vehicle's network id
        /// to the id of the Raptor holding it, so that `BeginOnServer` refuses a vehicle another
        /// Raptor is already capturing. An entry is removed only by the Raptor that owns it.
        /// </summary>
        private static readonly Dictionary<ulong, ulong> Reservations = new Dictionary<ulong, ulong>();
        /// <summary>
        /// 0 = idle or pursuing, 1 = preparing, 2 = resting after a commit, 3 = rolling back; the
        /// internal properties below read these values.
        /// </summary>
        private byte _phase;
        /// <summary>
        /// `_nextAttemptId` is only incremented on the server. Attempt ids therefore rise
        /// monotonically per Raptor, and `_lastAbortedAttempt` can reject stale packets with a
        /// single comparison.
        /// </summary>
        private ulong _attemptId, _nextAttemptId, _lastAbortedAttempt, _ownerAtBegin;
        private double _startedAt;
        private ulong _vehicleId = ulong.MaxValue;
        private VehicleController _vehicle;
        private readonly List<ulong> _players = new List<ulong>();
        private readonly List<ulong> _items = new List<ulong>();
        private readonly HashSet<ulong> _prepared = new HashSet<ulong>();
        private readonly HashSet<ulong> _participants = new HashSet<ulong>();
        private readonly HashSet<ulong> _detached = new HashSet<ulong>();
        private readonly HashSet<ulong> _committedPlayers = new HashSet<ulong>();
        private readonly HashSet<ulong> _committedItems = new HashSet<ulong>();
        /// <summary>
        /// Maps each captured player slot to the actual network client id recorded when the capture
        /// began. `ValidatePassenger` and the server's check of owner reports compare against it,
        /// so a slot taken over by another client is treated as invalid.
        /// </summary>
        private readonly Dictionary<ulong, ulong> _playerTransports = new Dictionary<ulong, ulong>();
        private Rigidbody _localBody;
        /// <summary>
        /// The body's kinematic flag before the freeze; `RestoreLocal` writes it back.
        /// </summary>
        private bool _originalKinematic;
        private double _deadline, _commitDeadline, _rollbackDeadline, _nextAbortRetry, _releaseVehicleAt;
        private double _nextSearch, _nextSnapshot, _lastRequest;
        private bool _ownerConfirmed, _ownerCommitted, _commitRequested, _ownerRejected, _vehicleRemoved;
        /// <summary>
        /// Attempt for which `PrepareLocal` last succeeded. It makes preparing idempotent, so the
        /// repeated Prepare messages and tick retries do no extra work.
        /// </summary>
        private ulong _preparedAttemptId = ulong.MaxValue;
        /// <summary>
        /// Vehicle whose rigidbody is currently frozen on this machine, or `ulong.MaxValue` if
        /// none. `RestoreLocal` only acts when given this id.
        /// </summary>
        private ulong _frozenVehicleId = ulong.MaxValue;
        private bool _pursuing, _devOutdoor;
        private bool _warningSoundPlayed;
        private double _stageAt, _nextCommitRetry, _nextDetachRetry;
        private double _nextRemovalReport;

        internal bool IsResting { get { return _phase == 2; } }
        internal bool IsPreparing { get { return _phase == 1; } }
        internal bool IsReconciling { get { return _phase == 3; } }
        /// <summary>
        /// Lets a dying Raptor cancel a capture before anything is committed. The server aborts
        /// directly; an owning client rejects, which sends Rejected to the server. Nothing happens
        /// outside phase 1.
        /// </summary>
        internal void AbortIfPreparingForDeath()
        {
            if (_phase != 1 || _network == null) return;
            if (_network.IsServer) BeginAbortServer("Raptor death interrupted preparation");
            else if (AI.IsOwner) RejectOwner("Raptor death interrupted preparation");
        }
        internal bool IsPursuing { get { return _phase == 0 && _pursuing; } }
        /// <summary>
        /// Seconds since the committed rest began, measured on the server clock. It is zero outside
        /// phase 2 and never negative, even if a client's server-time estimate trails the
        /// `_startedAt` it was sent.
        /// </summary>
        internal double RestElapsed { get { return _network != null && _phase == 2 ? Math.Max(0d, _network.ServerTime.Time - _startedAt) : 0d; } }

        /// <summary>
        /// Animates the tongue during preparation from the time elapsed since `_stageAt`, and plays
        /// the warning sound once per attempt. For the first 0.5 s both parameters ramp up from
        /// zero. Example: at 0.25 s, c = 0.5, which gives (0.2, 0.2). At 0.5 s the values reach
        /// (0.4, 0.26666668). Over the next 1.0 s both are lerped to 1.35. Example: at 1.0 s, v =
        /// 0.5, which gives about (0.875, 0.808). After `CruiserWindupSeconds` both stay at 1.35.
        /// </summary>
        internal void PresentCaptureWindup()
        {
            if (_phase != 1 || _network == null || AI.PosePlayer == null) return;
            float elapsed = Mathf.Max(0f, (float)(_network.ServerTime.Time - _stageAt));
            // `_warningSoundPlayed` is reset whenever a new attempt starts or ends, so each
            // capture warns exactly once even though this runs every frame.
            if (!_warningSoundPlayed)
            {
                _warningSoundPlayed = true;
                if (RaptorPlugin.TongueWarning != null && AI.creatureSFX != null) AI.creatureSFX.PlayOneShot(RaptorPlugin.TongueWarning);
            }
            const float held = 0.4f;
            float c = Mathf.Clamp01(elapsed / TongueChirpSeconds);
            if (elapsed < TongueChirpSeconds)
            {
                AI.PosePlayer.SampleTongue(held * c,
                    Mathf.Min(held * c, 0.26666668f));
                return;
            }
            float v = Mathf.Clamp01((elapsed - TongueChirpSeconds) / (CruiserWindupSeconds - TongueChirpSeconds));
            AI.PosePlayer.SampleTongue(
                Mathf.Lerp(held, 1.35f, v),
                Mathf.Lerp(0.26666668f, 1.35f, v));
        }

        /// <summary>
        /// Must run before any capture traffic: without a registered handler the peers cannot
        /// receive Prepare, Commit or Abort. Including the Raptor's network object id in the
        /// channel name gives each Raptor its own message stream, so several Raptors never see each
        /// other's packets.
        /// </summary>
        internal void Initialize()
        {
            _network = AI.NetworkManager;
            if (_network == null) return;
            _channel = "LethalRaptor.Cruiser.v2." + AI.NetworkObjectId;
            _network.CustomMessagingManager.RegisterNamedMessageHandler(_channel, Receive);
            _network.OnClientConnectedCallback += Connected;
            _network.OnClientDisconnectCallback += Disconnected;
            RaptorPlugin.Log.LogInfo("[Cruiser] capture observer registered Raptor=" + AI.NetworkObjectId +
                "; owner=" + AI.IsOwner + ", server=" + _network.IsServer);
        }

        /// <summary>
        /// Server-only test hook that marks the Raptor as outdoors, allowing it to target vehicles,
        /// and tells each connected client to do the same. `Connected` replays this to clients that
        /// join later.
        /// </summary>
        internal void DevSetOutside()
        {
            if (_network == null || !_network.IsServer || !_network.IsListening) return;
            _devOutdoor = true; AI.isOutside = true;
            foreach (ulong client in _network.ConnectedClientsIds) if (client != NetworkManager.ServerClientId) Send(client, DevOutdoor, ulong.MaxValue, 0d);
            RaptorPlugin.Log.LogInfo("[CruiserTest] outdoor Raptor=" + AI.NetworkObjectId + "; Shift+F8 dev spawn");
        }

        /// <summary>
        /// Cleans up when the Raptor goes away mid-capture. The server tells peers to abort, the
        /// owner releases anything it has already swallowed or stored, the frozen rigidbody gets
        /// its kinematic flag back, and this Raptor's reservation is dropped. The handler is
        /// unregistered last, because the earlier steps may still send messages.
        /// </summary>
        private void OnDestroy()
        {
            if (_network == null) return;
            _network.OnClientConnectedCallback -= Connected;
            _network.OnClientDisconnectCallback -= Disconnected;
            if (_network.IsServer && (_phase == 1 || _phase == 3)) foreach (ulong client in _network.ConnectedClientsIds)
                    if (client != NetworkManager.ServerClientId) Send(client, Abort, _vehicleId, _stageAt);
            if ((_phase == 1 || _phase == 3) && AI.IsOwner) RollbackOwner();
            if ((_phase == 1 || _phase == 3) && _frozenVehicleId != ulong.MaxValue) RestoreLocal(_frozenVehicleId);
            if (_network.IsServer && _vehicleId != ulong.MaxValue && Reservations.TryGetValue(_vehicleId, out ulong owner) && owner == AI.NetworkObjectId) Reservations.Remove(_vehicleId);
            if (_network.CustomMessagingManager != null && !string.IsNullOrEmpty(_channel)) _network.CustomMessagingManager.UnregisterNamedMessageHandler(_channel);
        }

        /// <summary>
        /// Brings a client that joins mid-capture into the current state. During an unconfirmed
        /// preparation it becomes a participant whose Prepared reply is awaited. During rest it is
        /// removed from `_detached`, so the vehicle is not despawned before it detaches the cargo.
        /// During a rollback it is told to abort.
        /// </summary>
        private void Connected(ulong client)
        {
            if (_network == null || !_network.IsServer) return;
            if (_devOutdoor) Send(client, DevOutdoor, ulong.MaxValue, 0d);
            if (_phase == 1 && !_ownerConfirmed) { _participants.Add(client); Send(client, Prepare, _vehicleId, _stageAt, _players, _items); }
            else if (_phase == 2) { _detached.Remove(client); Send(client, _vehicleRemoved ? Removed : Complete, _vehicleId, _startedAt, _players, _items); }
            else if (_phase == 3) { Send(client, Abort, _vehicleId, _stageAt); }
        }

        private void Disconnected(ulong client)
        {
            if (_network == null || !_network.IsServer) return;
            _participants.Remove(client); _prepared.Remove(client); _detached.Remove(client);
            if (_phase == 1)
            {
                // Losing the Raptor's owner or any captured passenger makes the commit impossible
                // to complete as planned, so preparation is aborted.
                if (client == _ownerAtBegin || _playerTransports.Values.Contains(client))
                {
                    BeginAbortServer("capture owner/passenger disconnected");
                    // Moving the rollback deadline to now lets the next `Tick` take ownership on
                    // the server at once, instead of waiting `RollbackTimeout` for a client that
                    // is gone.
                    if (client == _ownerAtBegin && _phase == 3) _rollbackDeadline = _network.ServerTime.Time;
                }
            }
            else if (_phase == 3 && client == _ownerAtBegin) _rollbackDeadline = _network.ServerTime.Time;
        }

        /// <summary>
        /// Advances the state machine on a polling schedule; every retry here is driven by
        /// timestamps on the server clock. Phase 2 handles detaching and despawning, phase 3
        /// retries the rollback, phase 1 gathers Prepared replies and sends Commit, and otherwise
        /// the owner pursues the nearest vehicle.
        /// </summary>
        internal void Tick()
        {
            if (_network == null || !_network.IsListening) return;
            if (_phase == 2)
            {
                double now = _network.ServerTime.Time;
                // The server never despawns before `_releaseVehicleAt`, 0.6 s after the commit,
                // and never before each connected client has reported Detached. The server marks
                // itself detached here.
                if (_network.IsServer && !_vehicleRemoved && now >= _releaseVehicleAt)
                {
                    _detached.Add(NetworkManager.ServerClientId);
                    if (EveryPeerDetached())
                    {
                        VehicleController car = FindVehicle(_vehicleId);
                        if (car != null && StartOfRound.Instance != null && StartOfRound.Instance.attachedVehicle == car)
                        {
                            // A magnet-attached vehicle stays spawned; removal is retried
                            // once the magnet lets go.
                            if (now >= _nextRemovalReport)
                            {
                                // `_nextRemovalReport` also paces the Complete resends below; here
                                // it limits the postponement warning to one every 5 s.
                                _nextRemovalReport = now + 5d;
                                RaptorPlugin.Log.LogWarning("[Cruiser] vehicle became magnet-attached; postponing network removal");
                            }
                        }
                        else
                        {
                        // Despawning is what ends `Tick`'s removal branch: `_vehicleRemoved` stops
                        // the retries, and Removed tells each client to stop sending Detached.
                        if (car != null && car.NetworkObject != null && car.NetworkObject.IsSpawned) car.NetworkObject.Despawn();
                        _vehicleRemoved = true;
                        if (Reservations.TryGetValue(_vehicleId, out ulong owner) && owner == AI.NetworkObjectId) Reservations.Remove(_vehicleId);
                        foreach (ulong client in _network.ConnectedClientsIds) if (client != NetworkManager.ServerClientId)
                                Send(client, Removed, _vehicleId, _startedAt, _players, _items);
                        RaptorPlugin.Log.LogInfo("[Cruiser] safely despawned vehicle=" + _vehicleId +
                            "; players=" + _players.Count + "; cargo=" + _items.Count);
                        }
                    }
                    else if (now >= _nextRemovalReport)
                    {
                        // Clients that have not detached yet are re-sent Complete every 1.5 s, in
                        // case the earlier message was lost.
                        _nextRemovalReport = now + 1.5d;
                        foreach (ulong client in _network.ConnectedClientsIds) if (client != NetworkManager.ServerClientId && !_detached.Contains(client))
                                Send(client, Complete, _vehicleId, _startedAt, _players, _items);
                    }
                }
                // A client detaches its local copy of the cargo only once every captured item
                // exists locally and is held by no one. It then reports Detached, repeating every
                // 1.2 s until Removed arrives.
                if (!_network.IsServer && !_vehicleRemoved && now >= _nextDetachRetry &&
                    AllCapturedCargoSpawnedLocally())
                {
                    _nextDetachRetry = now + 1.2d;
                    if (AI.ItemEating != null) AI.ItemEating.DetachCruiserCargo(_items);
                    Send(NetworkManager.ServerClientId, Detached, _vehicleId, _startedAt);
                }
                // Every 4 s the server re-broadcasts the rest state, so a peer that missed
                // Complete or Removed still converges.
                if (_network.IsServer && now >= _nextSnapshot)
                {
                    _nextSnapshot = now + 4d;
                    foreach (ulong client in _network.ConnectedClientsIds) if (client != NetworkManager.ServerClientId)
                            Send(client, _vehicleRemoved ? Removed : Complete, _vehicleId, _startedAt, _players, _items);
                }
                return;
            }
            if (_phase == 3)
            {
                // An owning client keeps trying to release its captives every 0.85 s and sends
                // RolledBack only after `RollbackOwner` reports that everything was released.
                if (!_network.IsServer && AI.IsOwner && _network.ServerTime.Time >= _nextAbortRetry)
                {
                    _nextAbortRetry = _network.ServerTime.Time + 0.85d;
                    if (RollbackOwner()) Send(NetworkManager.ServerClientId, RolledBack, _vehicleId, _stageAt);
                }
                if (_network.IsServer)
                {
                    double now = _network.ServerTime.Time;
                    // When the server owns the Raptor it rolls back locally and finishes at once.
                    // Otherwise it re-sends Abort to the original owner every 0.85 s.
                    if (AI.IsOwner) { if(RollbackOwner()) FinishAbortServer(); }
                    else if (now >= _nextAbortRetry) { _nextAbortRetry = now + .85d; if(_network.ConnectedClientsIds.Contains(_ownerAtBegin)) Send(_ownerAtBegin, Abort, _vehicleId, _stageAt); }
                    // If the owner has not rolled back by the deadline, the server takes ownership
                    // of the Raptor. Once it owns it, the branch above rolls back locally. The
                    // deadline is pushed `RollbackTimeout` further, in case ownership did not
                    // change.
                    if (_phase == 3 && now >= _rollbackDeadline && !AI.IsOwner)
                    {
                        if (AI.NetworkObject != null && AI.NetworkObject.IsSpawned) { try { AI.NetworkObject.ChangeOwnership(NetworkManager.ServerClientId); } catch (Exception e) { RaptorPlugin.Log.LogWarning("[Cruiser] owner recovery: " + RaptorPrivacy.Error(e)); } }
                        _rollbackDeadline = now + RollbackTimeout;
                    }
                }
                return;
            }
            if (_phase == 1)
            {
                double now = _network.ServerTime.Time;
                // Clients retry their local freeze every 0.65 s until it succeeds for this
                // attempt. This covers an exception while the local passenger was being removed
                // from the vehicle.
                if (!_network.IsServer && _preparedAttemptId != _attemptId && now >= _nextDetachRetry)
                {
                    _nextDetachRetry = now + .65d;
                    if (PrepareLocal(_vehicleId)) Send(NetworkManager.ServerClientId, Prepared, _vehicleId, _stageAt);
                }
                if (_network.IsServer)
                {
                    if (AI.isEnemyDead) { BeginAbortServer("Raptor died during preparation"); return; }
                    // `_deadline` is 11 s after the preparation began. The timeout applies only
                    // until the owner is confirmed; after that the commit deadline takes over.
                    if (!_ownerConfirmed && now > _deadline) { BeginAbortServer("preparation timeout"); return; }
                    // Confirmation needs a Prepared reply from each participant that is still
                    // connected, and no captured item may be held by anyone. The owner then has
                    // `CommitTimeout`, 8 s, to acknowledge.
                    if (!_ownerConfirmed && EveryPeerPrepared() && AllCargoReleased())
                    {
                        _ownerConfirmed = true; _commitRequested = true; _commitDeadline = now + CommitTimeout; _nextCommitRetry = 0d;
                    }
                    if (_commitRequested && now > _commitDeadline) { BeginAbortServer("commit acknowledgement timeout"); return; }
                    // Commit is not sent until 1.5 s after the stage began, so the windup
                    // animation can finish. It is then resent every 0.85 s until the owner
                    // finishes or the deadline passes.
                    if (_commitRequested && now >= _nextCommitRetry && now - _stageAt >= CruiserWindupSeconds)
                    {
                        _nextCommitRetry = now + .85d;
                        if (AI.IsOwner) CommitOwner();
                        else Send(_ownerAtBegin, Commit, _vehicleId, _stageAt, _players, _items);
                    }
                }
                // Re-asserts the freeze every tick during preparation, in case something else
                // switched the body back to non-kinematic.
                if (_localBody != null && !_localBody.isKinematic) _localBody.isKinematic = true;
                return;
            }
            // Pursuit runs only on the owner, and only while the Raptor is alive, outdoors and not
            // busy with any of these other behaviours; otherwise it is flagged as not pursuing.
            if (!AI.IsOwner || AI.isEnemyDead || !AI.isOutside || AI.IsRaging || AI.IsJetpackFlying || AI.IsRegurgitating || AI.IsFlashStunned ||
                AI.SapsuckerIncubation?.HasIncubationOrPending == true || AI.PillTailTransfer?.Active == true || AI.TongueAttack?.Busy == true)
            { _pursuing = false; return; }
            if (_network.ServerTime.Time < _nextSearch) return;
            // Vehicles are searched for at most every 0.65 s, because `NearestCruiser` scans every
            // `VehicleController` in the scene.
            _nextSearch = _network.ServerTime.Time + .65d;
            VehicleController target = NearestCruiser();
            _pursuing = target != null;
            if (target == null) return;
            // Beyond 6.5 units the Raptor walks slowly toward the nearest NavMesh point within 12
            // units of the vehicle. If no such point exists it simply waits for the next search.
            if (Vector3.Distance(AI.transform.position, target.transform.position) > CaptureDistance)
            {
                if (AI.agent != null && AI.agent.enabled && AI.agent.isOnNavMesh && NavMesh.SamplePosition(target.transform.position, out NavMeshHit hit, 12f, AI.agent.areaMask))
                {
                    AI.agent.isStopped = false; AI.agent.speed = 1.2f; AI.agent.SetDestination(hit.position);
                }
                return;
            }
            // Requests are limited to one every 2 s. A client sends Request with attempt id 0; the
            // server accepts it only from the Raptor's current owner.
            if (_network.ServerTime.Time - _lastRequest < 2d) return;
            _lastRequest = _network.ServerTime.Time;
            if (_network.IsServer) BeginOnServer(target.NetworkObjectId); else Send(NetworkManager.ServerClientId, Request, target.NetworkObjectId, 0d);
        }

        /// <summary>
        /// Returns the closest targetable vehicle strictly within `DetectionRadius`. A vehicle
        /// exactly 34 units away is skipped, and on a tie the first one found is kept.
        /// </summary>
        private VehicleController NearestCruiser()
        {
            VehicleController best = null;
            float bestDistance = DetectionRadius;
            foreach (VehicleController car in UnityEngine.Object.FindObjectsOfType<VehicleController>())
            {
                if (!CanTarget(car)) continue;
                float distance = Vector3.Distance(car.transform.position, AI.transform.position);
                if (distance >= bestDistance) continue;
                best = car; bestDistance = distance;
            }
            return best;
        }

        /// <summary>
        /// A vehicle is targetable only if it is spawned, active, not destroyed, has a main
        /// rigidbody, sits in a valid scene and is not the one on the magnet, and only while this
        /// Raptor is alive and outdoors.
        /// </summary>
        private bool CanTarget(VehicleController car)
        {
            return car != null && car.isActiveAndEnabled && car.NetworkObject != null && car.NetworkObject.IsSpawned && !car.carDestroyed &&
                car.mainRigidbody != null && AI.isOutside && !AI.isEnemyDead &&
                (StartOfRound.Instance == null || StartOfRound.Instance.attachedVehicle != car) &&
                car.gameObject.scene.IsValid();
        }
        /// <summary>
        /// Looks up a vehicle by network id through the spawn manager. It returns null for
        /// `ulong.MaxValue`, for ids that are not spawned, and for objects without a
        /// `VehicleController` on themselves or a child.
        /// </summary>
        private VehicleController FindVehicle(ulong id)
        {
            NetworkSpawnManager spawns = _network != null ? _network.SpawnManager : null;
            if (spawns == null || id == ulong.MaxValue || !spawns.SpawnedObjects.TryGetValue(id, out NetworkObject no) || no == null) return null;
            return no.GetComponent<VehicleController>() ?? no.GetComponentInChildren<VehicleController>();
        }

        /// <summary>
        /// Box colliders are tested in the box's local space, so rotated boxes are handled exactly.
        /// Any other collider counts a point as inside when `ClosestPoint` lies within `tolerance`
        /// of it; Unity returns the point itself when it is already inside the collider.
        /// </summary>
        private static bool Inside(Collider region, Vector3 position, float tolerance = .12f)
        {
            if (region == null) return false;
            if (region is BoxCollider box)
            {
                Vector3 local = box.transform.InverseTransformPoint(position) - box.center;
                Vector3 extents = box.size * 0.5f;
                return RaptorCruiserRules.InLocalBox(local.x, local.y, local.z,
                    extents.x, extents.y, extents.z, tolerance);
            }
            return Vector3.Distance(region.ClosestPoint(position), position) <= tolerance;
        }

        /// <summary>
        /// Prefers the item-drop collider as the cargo area and falls back to the vehicle's physics
        /// collider.
        /// </summary>
        private Collider CargoRegion(VehicleController vehicle)
        {
            if (vehicle.physicsRegion == null) return null;
            return vehicle.physicsRegion.itemDropCollider != null ? vehicle.physicsRegion.itemDropCollider : vehicle.physicsRegion.physicsCollider;
        }

        /// <summary>
        /// Fills `_players` and `_items` for a capture and returns whether the capture fits.
        /// Players are the driver, the passenger and anyone whose point half a unit above the feet
        /// lies in the cargo area or vehicle body. Items are released objects on the truck, or the
        /// object a gathered player is currently holding. A false result leaves the lists partially
        /// filled, but `BeginOnServer` then does not start a capture.
        /// </summary>
        private bool Gather(VehicleController car)
        {
            _players.Clear(); _items.Clear(); HashSet<ulong> set = new HashSet<ulong>();
            Add(car.currentDriver); Add(car.currentPassenger);
            Collider cargoRegion = CargoRegion(car);
            Collider vehicleBody = car.physicsRegion != null ? car.physicsRegion.physicsCollider : null;
            Transform rigidRegion = car.physicsRegion != null ? car.physicsRegion.physicsTransform : null;
            if (cargoRegion == null)
            {
                // Without a cargo area the positions of players and items cannot be judged, so the
                // capture is refused.
                RaptorPlugin.Log.LogWarning("[Cruiser] no cargo-region collider; refusing unsafe truck capture");
                return false;
            }
            StartOfRound round = StartOfRound.Instance;
            if (round != null) foreach (PlayerControllerB p in round.allPlayerScripts)
                    if (p != null && (Inside(cargoRegion, p.transform.position + Vector3.up*.5f) ||
                                      Inside(vehicleBody, p.transform.position + Vector3.up*.5f))) Add(p);
            // Both limits are checked before the scan of spawned objects, which is expensive.
            if (_players.Count > MaxPlayers ||
                !AI.Stomach.CanSwallowCruiserPlayers(_players.Count)) return false;
            if (_network == null || _network.SpawnManager == null) return false;
            HashSet<ulong> cargoSeen = new HashSet<ulong>();
            foreach (System.Collections.Generic.KeyValuePair<ulong, NetworkObject> pair in
                     _network.SpawnManager.SpawnedObjects)
            {
                // Every spawned network object is a candidate except the vehicle itself. Items
                // this Raptor has already stored are excluded, so no item is captured twice.
                if (pair.Key == car.NetworkObjectId) continue;
                NetworkObject networkObject = pair.Value;
                if (networkObject == null) continue;
                GrabbableObject item = networkObject.GetComponent<GrabbableObject>() ??
                    networkObject.GetComponentInChildren<GrabbableObject>();
                if (item == null || item.NetworkObject == null || !item.NetworkObject.IsSpawned ||
                    !RaptorCruiserRules.IndependentCargoObject(pair.Key, car.NetworkObjectId,
                        item.NetworkObject.NetworkObjectId) ||
                    AI.ItemEating.IsStored(pair.Key)) continue;
                bool released = !item.isHeld && !item.isHeldByEnemy &&
                    item.playerHeldBy == null && !item.heldByPlayerOnServer;
                // The item must be the rider's current held object, and the rider must already be
                // in `set`. Players are gathered before the scan, so a rider who was not gathered
                // never pulls items in.
                bool heldByGatheredRider = item.playerHeldBy != null &&
                    set.Contains(item.playerHeldBy.playerClientId) &&
                    item.playerHeldBy.currentlyHeldObjectServer == item;
                // An item counts as on the truck when it lies in the cargo area, or when it is
                // parented under the vehicle's physics transform, even if it sits outside the
                // collider.
                bool truckOwned = Inside(cargoRegion, item.transform.position, 0.12f) ||
                    (rigidRegion != null && item.transform.IsChildOf(rigidRegion));
                // Accept released cargo on the truck, or cargo held by a gathered passenger.
                if ((released && truckOwned || heldByGatheredRider) &&
                    cargoSeen.Add(pair.Key)) _items.Add(pair.Key);
            }
            // Sorting gives deterministic order. Every peer then receives the same lists, and the
            // owner commits players and items in that order.
            _items.Sort();
            _players.Sort();
            return RaptorCruiserRules.CapacityAllows(0, _items.Count, MaxCargo) &&
                AI.ItemEating.CanStoreCruiserCargo(_items.Count);
            // Skips null, uncontrolled, dead or already-swallowed players. `set` removes
            // duplicates, so a driver who also stands in the cargo area is listed once.
            void Add(PlayerControllerB p)
            { if (p != null && p.isPlayerControlled && !p.isPlayerDead && !AI.Stomach.ContainsPlayer(p.playerClientId) && set.Add(p.playerClientId)) _players.Add(p.playerClientId); }
        }

        /// <summary>
        /// Starts an attempt on the server after re-checking everything the owner checked. The
        /// distance limit here is 8 units, looser than the owner's 6.5, so movement while the
        /// request travels does not reject it.
        /// </summary>
        private void BeginOnServer(ulong vehicleId)
        {
            if (_network == null || !_network.IsServer || _phase != 0 || AI.IsRaging || AI.IsJetpackFlying || AI.IsRegurgitating || AI.isEnemyDead || !AI.isOutside || AI.TongueAttack?.Busy == true) return;
            VehicleController car = FindVehicle(vehicleId);
            if (!CanTarget(car) || Reservations.ContainsKey(vehicleId) || Vector3.Distance(AI.transform.position, car.transform.position) > 8f) return;
            if (!Gather(car)) return;
            // Increments skip zero, because attempt id 0 marks Request and DevOutdoor packets and
            // `Receive` drops any other packet that carries it.
            _vehicleId = vehicleId; _attemptId = ++_nextAttemptId; if (_attemptId == 0) _attemptId = ++_nextAttemptId;
            _ownerAtBegin = AI.OwnerClientId;
            _playerTransports.Clear();
            // Each player slot must belong to a connected client. Otherwise the attempt is dropped
            // before any state changes, apart from `_vehicleId` being reset, and `_phase` stays 0.
            foreach (ulong slot in _players)
            {
                PlayerControllerB passenger = Player(slot);
                if (passenger == null || !_network.ConnectedClientsIds.Contains(passenger.actualClientId))
                { _vehicleId = ulong.MaxValue; return; }
                _playerTransports[slot] = passenger.actualClientId;
            }
            _committedPlayers.Clear(); _committedItems.Clear();
            _participants.Clear();
            // Every client connected at this moment is a participant that must reply Prepared.
            // Clients that join during the preparation are added in `Connected`.
            foreach (ulong client in _network.ConnectedClientsIds) _participants.Add(client);
            _pursuing = false;
            _warningSoundPlayed = false;
            if (AI.IsOwner) AI.FaceTongueTarget(car.transform.position + Vector3.up * 1.1f);
            // The reservation is taken and every per-attempt flag is reset in one step before the
            // local freeze. If the freeze fails, `BeginAbortServer` therefore finds a consistent
            // phase-1 state to roll back.
            Reservations[vehicleId] = AI.NetworkObjectId; _phase = 1; _stageAt = _network.ServerTime.Time; _deadline = _stageAt + PreparationTimeout; _vehicle = car; _prepared.Clear(); _detached.Clear(); _ownerConfirmed=_ownerCommitted=_ownerRejected=_commitRequested=_vehicleRemoved=false;
            if (!PrepareLocal(vehicleId)) { BeginAbortServer("vehicle became unavailable during local freeze"); return; }
            // The server counts as prepared once its own freeze succeeds; the other participants
            // must reply.
            _prepared.Add(NetworkManager.ServerClientId);
            foreach (ulong client in _participants) if (client != NetworkManager.ServerClientId) Send(client, Prepare, vehicleId, _stageAt, _players, _items);
            RaptorPlugin.Log.LogInfo("[Cruiser] PREPARE vehicle=" + vehicleId + ", players=" + _players.Count + ", cargo=" + _items.Count +
                "; Raptor=" + AI.NetworkObjectId);
        }

        /// <summary>
        /// Freezes the vehicle on this machine and removes the local player from it if that player
        /// is a captured passenger. It returns true once per attempt and again on every later call
        /// for that attempt. A false result means it should be retried.
        /// </summary>
        private bool PrepareLocal(ulong id)
        {
            if (_preparedAttemptId == _attemptId) return true;
            VehicleController car = FindVehicle(id);
            if (car == null) return false;
            // The rigidbody is captured and frozen only when the frozen vehicle changes, so
            // `_originalKinematic` always holds the value from before the first freeze, not the
            // already-frozen state.
            if (_frozenVehicleId != id)
            {
                _frozenVehicleId = id; _localBody = car.mainRigidbody;
                if (_localBody != null)
                {
                    _originalKinematic = _localBody.isKinematic;
                    // Velocities are cleared only when the body was moving under physics before
                    // being made kinematic.
                    if (!_originalKinematic) { _localBody.velocity = Vector3.zero; _localBody.angularVelocity = Vector3.zero; }
                    _localBody.isKinematic = true;
                }
            }
            PlayerControllerB local = StartOfRound.Instance?.localPlayerController;
            if (local != null && _players.Contains(local.playerClientId))
            {
                try
                {
                    if (car.localPlayerInControl) car.LoseControlOfVehicle();
                    if (car.localPlayerInPassengerSeat) car.OnPassengerExit();
                    local.CancelSpecialTriggerAnimations();
                    // A captured item in the local player's hands is dropped. This lets
                    // `AllCargoReleased` pass on the server, which waits until no captured item is
                    // held.
                    if (local.currentlyHeldObjectServer != null && _items.Contains(local.currentlyHeldObjectServer.NetworkObjectId))
                        local.DiscardHeldObject(false);
                }
                catch (Exception e) { RaptorPlugin.Log.LogWarning("[Cruiser] local passenger cleanup retry needed: " + RaptorPrivacy.Error(e)); return false; }
            }
            _preparedAttemptId = _attemptId;
            return true;
        }
        /// <summary>
        /// True only when every connected client, the server included, is in `_detached`. An empty
        /// connection list counts as detached.
        /// </summary>
        private bool EveryPeerDetached()
        {
            if (_network == null) return false;
            foreach (ulong client in _network.ConnectedClientsIds) if (!_detached.Contains(client)) return false;
            return true;
        }
        /// <summary>
        /// Used by clients before they detach: every captured item must be spawned here and held by
        /// no player.
        /// </summary>
        private bool AllCapturedCargoSpawnedLocally()
        {
            NetworkSpawnManager spawns = _network != null ? _network.SpawnManager : null;
            if (spawns == null) return false;
            foreach (ulong id in _items)
            {
                if (!spawns.SpawnedObjects.TryGetValue(id, out NetworkObject networkObject) || networkObject == null) return false;
                GrabbableObject item = networkObject.GetComponent<GrabbableObject>() ?? networkObject.GetComponentInChildren<GrabbableObject>();
                if (item == null || item.isHeld || item.playerHeldBy != null || item.heldByPlayerOnServer) return false;
            }
            return true;
        }

        /// <summary>
        /// Only participants that are still connected are required. A participant that leaves
        /// without being the owner or a passenger does not block the commit.
        /// </summary>
        private bool EveryPeerPrepared()
        {
            if (_network == null) return false;
            foreach (ulong client in _participants) if (_network.ConnectedClientsIds.Contains(client) && !_prepared.Contains(client)) return false;
            return true;
        }

        /// <summary>
        /// Stricter than `AllCapturedCargoSpawnedLocally`: an item held by an enemy also blocks
        /// confirmation on the server.
        /// </summary>
        private bool AllCargoReleased()
        {
            NetworkSpawnManager spawns = _network != null ? _network.SpawnManager : null;
            if (spawns == null) return false;
            foreach (ulong id in _items)
            {
                if (!spawns.SpawnedObjects.TryGetValue(id, out NetworkObject networkObject) || networkObject == null) return false;
                GrabbableObject item = networkObject.GetComponent<GrabbableObject>() ?? networkObject.GetComponentInChildren<GrabbableObject>();
                if (item == null || item.isHeld || item.isHeldByEnemy || item.playerHeldBy != null || item.heldByPlayerOnServer) return false;
            }
            return true;
        }

        /// <summary>
        /// Finds a player by slot id, not by network client id.
        /// </summary>
        private PlayerControllerB Player(ulong id)
        {
            StartOfRound round = StartOfRound.Instance;
            return round == null ? null : round.allPlayerScripts.FirstOrDefault(p => p != null && p.playerClientId == id);
        }

        /// <summary>
        /// Clients tell the server what has been committed so far. If the attempt later aborts, the
        /// server knows what must be rolled back.
        /// </summary>
        private void ReportProgress()
        {
            if (_network == null || _network.IsServer) return;
            Send(NetworkManager.ServerClientId, Progress, _vehicleId, _stageAt,
                _committedPlayers.ToArray(), _committedItems.ToArray());
        }
        /// <summary>
        /// A passenger is valid only while alive, controlled, still played by the client recorded
        /// at the start, and that client is connected.
        /// </summary>
        private bool ValidatePassenger(ulong slot)
        {
            PlayerControllerB p = Player(slot);
            return p != null && p.isPlayerControlled && !p.isPlayerDead &&
                _playerTransports.TryGetValue(slot, out ulong transport) && p.actualClientId == transport &&
                _network != null && _network.ConnectedClientsIds.Contains(transport);
        }
        /// <summary>
        /// Marks the attempt rejected so `CommitOwner` stops. The server aborts directly; a client
        /// sends Rejected with its partial commits so the server records them before aborting.
        /// </summary>
        private void RejectOwner(string why)
        {
            if (_network == null || _phase != 1) return;
            _ownerRejected = true;
            RaptorPlugin.Log.LogWarning("[Cruiser] OWNER REJECT attempt=" + _attemptId + ": " + why);
            if (_network.IsServer) BeginAbortServer(why);
            else Send(NetworkManager.ServerClientId, Rejected, _vehicleId, _stageAt, _committedPlayers.ToArray(), _committedItems.ToArray());
        }
        /// <summary>
        /// Performs the commit on the owner, resuming after retries. Everything committed earlier
        /// must still be in the stomach or in storage. Capacity is checked only for what remains.
        /// Players are swallowed and items stored one at a time, each followed by a progress
        /// report. When everything is in, the cargo is detached and Committed is sent.
        /// </summary>
        private void CommitOwner()
        {
            if (_network == null || !AI.IsOwner || _phase != 1 || _ownerRejected)
                return;
            // A repeated Commit after a finished commit only resends the acknowledgement, covering
            // a lost Committed message.
            if (_ownerCommitted)
            {
                if (_network.IsServer) CompleteServer();
                else Send(NetworkManager.ServerClientId, Committed, _vehicleId, _stageAt,
                    _committedPlayers.ToArray(), _committedItems.ToArray());
                return;
            }
            int remainingPlayers = _players.Count - _committedPlayers.Count;
            int remainingItems = _items.Count - _committedItems.Count;
            if (!AI.Stomach.CanSwallowCruiserPlayers(remainingPlayers) ||
                !AI.ItemEating.CanStoreCruiserCargo(remainingItems))
            { RejectOwner("remaining capacity unavailable"); return; }
            foreach (ulong slot in _players)
            {
                if (_committedPlayers.Contains(slot))
                {
                    if (AI.Stomach.ContainsPlayer(slot)) continue;
                    RejectOwner("prior passenger commit disappeared"); return;
                }
                if (!ValidatePassenger(slot)) { RejectOwner("passenger invalid/dead/disconnected"); return; }
            }
            foreach (ulong id in _items)
            {
                if (_committedItems.Contains(id))
                {
                    if (AI.ItemEating.IsStored(id)) continue;
                    RejectOwner("prior cargo commit disappeared"); return;
                }
                GrabbableObject item = AI.ItemEating.Resolve(id);
                if (item == null || item.NetworkObject == null || !item.NetworkObject.IsSpawned)
                { RejectOwner("cargo despawned/unavailable"); return; }
                if (item.isHeld || item.isHeldByEnemy || item.playerHeldBy != null ||
                    item.heldByPlayerOnServer) return;
            }
            foreach (ulong slot in _players)
            {
                if (!_committedPlayers.Contains(slot))
                {
                    if (!ValidatePassenger(slot)) { RejectOwner("passenger changed during commit"); return; }
                    // Each swallow is verified through `ContainsPlayer`, not assumed, before it is
                    // recorded as committed.
                    AI.Stomach.Swallow(Player(slot));
                    if (!AI.Stomach.ContainsPlayer(slot)) { RejectOwner("passenger swallow failed"); return; }
                    _committedPlayers.Add(slot);
                    ReportProgress();
                }
            }
            foreach (ulong id in _items)
            {
                if (!_committedItems.Contains(id))
                {
                    if (!AI.ItemEating.TryStoreCruiserCargo(id))
                    { RejectOwner("cargo store failed id=" + id); return; }
                    _committedItems.Add(id);
                    ReportProgress();
                }
            }
            _ownerCommitted = true;
            AI.ItemEating.DetachCruiserCargo(_items);
            if (_network.IsServer) CompleteServer();
            else Send(NetworkManager.ServerClientId, Committed, _vehicleId, _stageAt,
                _committedPlayers.ToArray(), _committedItems.ToArray());
            RaptorPlugin.Log.LogInfo("[Cruiser] OWNER COMMIT attempt=" + _attemptId + " players=" + _players.Count +
                ", cargo=" + _items.Count + "; truck=" + _vehicleId);
        }

        /// <summary>
        /// Accepted only while preparing, after the commit was requested, and while this Raptor
        /// still holds the vehicle's reservation. The vehicle is not released before 0.6 s have
        /// passed; the server counts as detached, and every other peer must report Detached before
        /// despawning.
        /// </summary>
        private void CompleteServer()
        {
            if (_network == null || !_network.IsServer || _phase != 1 || !_commitRequested || !Reservations.TryGetValue(_vehicleId, out ulong owner) || owner != AI.NetworkObjectId) return;
            _phase = 2; _startedAt = _network.ServerTime.Time; if (AI.PosePlayer != null) AI.PosePlayer.ReleaseTongue();
            _releaseVehicleAt = _startedAt + .6d;
            _nextRemovalReport = 0d;
            _detached.Clear(); _detached.Add(NetworkManager.ServerClientId); AI.BeginCruiserRest();
            if (AI.ItemEating != null) AI.ItemEating.DetachCruiserCargo(_items);
            foreach (ulong client in _network.ConnectedClientsIds) if (client != NetworkManager.ServerClientId) Send(client, Complete, _vehicleId, _startedAt, _players, _items);
            RaptorPlugin.Log.LogInfo("[Cruiser] COMMITTED attempt=" + _attemptId + " truck=" + _vehicleId + "; permanent invulnerable rest Raptor=" + AI.NetworkObjectId);
        }

        /// <summary>
        /// Releases everything this Raptor holds from the attempt and returns true only when
        /// nothing is left. Actual stomach and storage contents are first merged into the committed
        /// sets, which covers commits whose progress report never arrived. Each entry is removed
        /// once released. On the first failed release it returns false, and the rest stays queued
        /// for the next retry.
        /// </summary>
        private bool RollbackOwner()
        {
            if (!AI.IsOwner) return false;
            // Released captives and cargo appear 1.2 units above the vehicle, or 1 unit above the
            // Raptor if the vehicle reference is gone.
            Vector3 release = _vehicle != null ? _vehicle.transform.position + Vector3.up * 1.2f : AI.transform.position + Vector3.up;
            foreach (ulong id in _players) if (AI.Stomach.ContainsPlayer(id)) _committedPlayers.Add(id);
            foreach (ulong id in _items) if (AI.ItemEating.IsStored(id)) _committedItems.Add(id);
            foreach (ulong id in _committedPlayers.ToArray()) if (AI.Stomach.ContainsPlayer(id) && !AI.Stomach.ReleaseCruiserCaptive(id)) return false; else _committedPlayers.Remove(id);
            foreach (ulong id in _committedItems.ToArray()) if (AI.ItemEating.IsStored(id) && !AI.ItemEating.ReleaseCruiserCargo(id, release)) return false; else _committedItems.Remove(id);
            _ownerCommitted=false;
            return true;
        }

        /// <summary>
        /// Only a preparation can be aborted; once phase 2 begins the capture is final. The server
        /// switches to rollback, unfreezes its copy, tells peers to abort, and finishes at once
        /// when it owns the Raptor and the rollback succeeds.
        /// </summary>
        private void BeginAbortServer(string why)
        {
            if (_network == null || !_network.IsServer || _phase != 1) return;
            _phase = 3; _ownerRejected = true; _rollbackDeadline = _network.ServerTime.Time + RollbackTimeout; _nextAbortRetry=0d;
            RaptorPlugin.Log.LogWarning("[Cruiser] rollback requested attempt=" + _attemptId + " vehicle=" + _vehicleId + ": " + why +
                "; committed players=" + _committedPlayers.Count + ", cargo=" + _committedItems.Count);
            RestoreLocal(_vehicleId);
            foreach (ulong client in _network.ConnectedClientsIds) if (client != NetworkManager.ServerClientId) Send(client, Abort, _vehicleId, _stageAt);
            if (AI.IsOwner && RollbackOwner()) FinishAbortServer();
        }

        /// <summary>
        /// Closes a rollback. Packets for this attempt or any earlier one are ignored from now on.
        /// Peers are told AbortFinal, and the reservation and every attempt list are cleared.
        /// </summary>
        private void FinishAbortServer()
        {
            if (_network == null || !_network.IsServer || _phase != 3) return;
            ulong id = _vehicleId;
            // `Math.Max` keeps the value from going down; this matters when a later attempt was
            // already recorded.
            _lastAbortedAttempt = Math.Max(_lastAbortedAttempt, _attemptId);
            foreach (ulong client in _network.ConnectedClientsIds)
                if (client != NetworkManager.ServerClientId) Send(client, AbortFinal, id, _stageAt);
            _phase = 0; _vehicleId = ulong.MaxValue;
            _warningSoundPlayed = false;
            // Suppress immediate reselection after a rolled-back capture.
            _pursuing = false; _nextSearch = _network.ServerTime.Time + 4d;
            _lastRequest = _network.ServerTime.Time;
            if (Reservations.TryGetValue(id, out ulong owner) && owner == AI.NetworkObjectId) Reservations.Remove(id);
            RestoreLocal(id); if (AI.PosePlayer != null) AI.PosePlayer.ReleaseTongue(); if(!AI.isEnemyDead) AI.PosePlayer?.Play("Idle_Loop", true, .08f); AI.ResumeAfterCruiserAbort();
            _players.Clear(); _items.Clear(); _playerTransports.Clear(); _prepared.Clear(); _participants.Clear(); _committedPlayers.Clear(); _committedItems.Clear(); _ownerConfirmed=_ownerCommitted=_commitRequested=_ownerRejected=false;
            RaptorPlugin.Log.LogInfo("[Cruiser] ABORT FINISHED attempt=" + _attemptId + ", vehicle=" + id + "; original truck preserved");
        }

        /// <summary>
        /// Undoes `PrepareLocal` only for the vehicle that was actually frozen. Clearing
        /// `_preparedAttemptId` lets a future attempt freeze again.
        /// </summary>
        private void RestoreLocal(ulong vehicleId)
        {
            if (_frozenVehicleId != vehicleId) return;
            if (_localBody != null) _localBody.isKinematic = _originalKinematic;
            _preparedAttemptId = ulong.MaxValue; _frozenVehicleId = ulong.MaxValue; _localBody = null;
        }

        // Every capture packet carries the ID of its attempt; packets for a
        // mismatched or already aborted attempt are ignored on receipt.
        private void Send(ulong target, byte op, ulong vehicleId, double at,
            IReadOnlyList<ulong> players = null, IReadOnlyList<ulong> items = null)
        {
            // Packet layout: protocol byte, op byte, vehicle id, attempt id, time (26 bytes), then
            // a player count followed by id/transport pairs, then an item count followed by item
            // ids. Request and DevOutdoor carry attempt id 0. Players without a recorded transport
            // are written with `ulong.MaxValue`.
            if (_network == null || !_network.IsListening) return;
            using MemoryStream ms = new MemoryStream(); using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8, true))
            {
                w.Write(Protocol); w.Write(op); w.Write(vehicleId); w.Write(op == Request || op == DevOutdoor ? 0UL : _attemptId); w.Write(at);
                w.Write((byte)Math.Min(players != null ? players.Count : 0, MaxPlayers));
                if (players != null) foreach (ulong id in players.Take(MaxPlayers)) { w.Write(id); w.Write(_playerTransports.TryGetValue(id, out ulong transport) ? transport : unchecked((ulong)-1)); }
                w.Write((byte)Math.Min(items != null ? items.Count : 0, MaxCargo));
                if (items != null) foreach (ulong id in items.Take(MaxCargo)) w.Write(id);
            }
            byte[] data = ms.ToArray(); using (FastBufferWriter writer = new FastBufferWriter(data.Length, Unity.Collections.Allocator.Temp))
                { foreach (byte b in data) writer.WriteByteSafe(b); _network.CustomMessagingManager.SendNamedMessage(_channel, target, writer); }
        }
        /// <summary>
        /// Validates the packet size and layout before acting. The 28 bytes are the header plus two
        /// zero counts; 1052 bytes are 28 + 32×16 + 64×8. The item list must end exactly at the
        /// packet's end. The server accepts only the current attempt, and only peers send Prepared
        /// and Detached; all other ops must come from the owner recorded at the start. Clients
        /// accept only packets from the server.
        /// </summary>
        private void Receive(ulong sender, FastBufferReader reader)
        {
            if (_network == null || !AI.isActiveAndEnabled) return;
            int n = reader.Length - reader.Position; if (n < 28 || n > 1052) return;
            try
            {
                byte[] data = new byte[n]; for (int i=0;i<n;i++) reader.ReadByteSafe(out data[i]);
                using MemoryStream ms=new MemoryStream(data); using BinaryReader r=new BinaryReader(ms);
                if (r.ReadByte()!=Protocol) return; byte op=r.ReadByte(); ulong vehicleId=r.ReadUInt64(); ulong attemptId=r.ReadUInt64(); double at=r.ReadDouble();
                int players=r.ReadByte(); if (players>MaxPlayers||ms.Position+players*16+1>n) return; var incomingPlayers=new List<ulong>(); var incomingTransports=new Dictionary<ulong,ulong>();
                // A repeated player id makes `TryAdd` fail and the whole packet is dropped.
                for(int i=0;i<players;i++){ulong id=r.ReadUInt64();ulong transport=r.ReadUInt64();if(!incomingTransports.TryAdd(id,transport))return;incomingPlayers.Add(id);}
                int items=r.ReadByte(); if(items>MaxCargo||ms.Position+items*8!=n)return; var incomingItems=new List<ulong>(); for(int i=0;i<items;i++) incomingItems.Add(r.ReadUInt64());

                if (op==Request && _network.IsServer && sender==AI.OwnerClientId && attemptId==0) { BeginOnServer(vehicleId); return; }
                if (op==DevOutdoor && sender==NetworkManager.ServerClientId && attemptId==0) { AI.isOutside=true; return; }
                // Any packet that is not a Request or DevOutdoor must carry a real attempt id
                // newer than the last aborted one, so delayed Abort, Commit or Complete packets
                // cannot revive an attempt that has already ended.
                if (attemptId==0 || attemptId <= _lastAbortedAttempt) return;
                if (_network.IsServer)
                {
                    if (attemptId != _attemptId || vehicleId != _vehicleId) return;
                    if (op==Prepared && _phase==1 && _participants.Contains(sender)) { _prepared.Add(sender); return; }
                    if (op==Detached && _phase==2 && !_vehicleRemoved && _network.ConnectedClientsIds.Contains(sender)) { _detached.Add(sender); return; }
                    if (sender != _ownerAtBegin || !_network.ConnectedClientsIds.Contains(sender)) return;
                    if ((op==Progress || op==Rejected || op==Committed)&&_phase==1)
                    {
                        // An owner report is ignored unless every player matches this attempt with
                        // the same transport and every item belongs to the capture without
                        // repeats. Committed entries are merged as a union, so repeated or
                        // out-of-order reports are harmless.
                        if (incomingPlayers.Any(id=>!_players.Contains(id)||incomingTransports[id]!=_playerTransports[id]) ||
                            incomingItems.Any(id=>!_items.Contains(id)) ||
                            incomingItems.Count!=incomingItems.Distinct().Count()) return;
                        foreach(ulong id in incomingPlayers)_committedPlayers.Add(id);foreach(ulong id in incomingItems)_committedItems.Add(id);
                        if(op==Rejected){BeginAbortServer("owner rejected participant or cargo");return;}
                        // Completion needs the full lists, so a Committed report for only part of
                        // the capture is just recorded, not completed.
                        if(op==Committed && _commitRequested && incomingPlayers.Count==_players.Count && incomingItems.Count==_items.Count){CompleteServer();return;}
                    }
                    // The owner reports RolledBack with empty lists, because `RollbackOwner` has
                    // removed everything it released.
                    if (op==RolledBack && _phase==3 && incomingPlayers.Count==0 && incomingItems.Count==0) FinishAbortServer();
                    return;
                }
                if (sender != NetworkManager.ServerClientId) return;
                // A client adopts the server's lists on its first Prepare. A repeated Prepare for
                // the same attempt only retries the local freeze and the Prepared reply.
                if (op==Prepare && (_phase==0 || (_phase==1 && attemptId==_attemptId)))
                {
                    if(_phase==0){ _phase=1; _vehicleId=vehicleId; _attemptId=attemptId; _stageAt=at; _ownerCommitted=_ownerRejected=_vehicleRemoved=false;
                        _warningSoundPlayed = false;
                        _players.Clear();_players.AddRange(incomingPlayers);_items.Clear();_items.AddRange(incomingItems);
                        _playerTransports.Clear();foreach(System.Collections.Generic.KeyValuePair<ulong,ulong> kv in incomingTransports)
                            _playerTransports.Add(kv.Key,kv.Value);_committedPlayers.Clear();_committedItems.Clear(); }
                    if (PrepareLocal(vehicleId)) Send(NetworkManager.ServerClientId, Prepared, vehicleId, at);
                    else RaptorPlugin.Log.LogWarning("[Cruiser] peer not prepared for attempt=" + attemptId + "; retrying");
                }
                else if (op==Commit && AI.IsOwner && _phase==1 && _attemptId==attemptId && _vehicleId==vehicleId)
                { _commitRequested=true; CommitOwner(); }
                else if (op==Abort && (_phase==1 || _phase==3) && _attemptId==attemptId && _vehicleId==vehicleId)
                {
                    // The owner stays in phase 3 until AbortFinal, because it may still hold
                    // captives. Other peers have nothing to undo, so they record the attempt as
                    // aborted and go straight to idle.
                    _phase=3; _ownerRejected=true; bool restoredCargo = !AI.IsOwner || RollbackOwner(); RestoreLocal(vehicleId);
                    if (AI.IsOwner) { if (restoredCargo) Send(NetworkManager.ServerClientId, RolledBack, vehicleId, at); }
                    else { _lastAbortedAttempt=Math.Max(_lastAbortedAttempt,attemptId); _phase=0;_vehicleId=ulong.MaxValue;_players.Clear();_items.Clear();_playerTransports.Clear();_warningSoundPlayed=false; }
                    AI.PosePlayer?.ReleaseTongue(); if(!AI.isEnemyDead) AI.PosePlayer?.Play("Idle_Loop", true, .08f); if(AI.IsOwner)return; AI.ResumeAfterCruiserAbort();
                }
                else if ((op==Complete || op==Snapshot || op==Removed) && vehicleId!=ulong.MaxValue && !double.IsNaN(at) && at>=0 && (_phase==0 || (_phase==1 && attemptId==_attemptId))
                          && attemptId > _lastAbortedAttempt)
                {
                    // A client that missed Prepare, or is still preparing, moves directly into the
                    // rest state from the lists the server sends. Resting starts only on the first
                    // such message.
                    bool wasRest = _phase == 2; _phase = 2; _vehicleId = vehicleId; _attemptId = attemptId; _startedAt = at;
                    if (op==Removed) _vehicleRemoved = true;
                    _players.Clear();_players.AddRange(incomingPlayers);_items.Clear();_items.AddRange(incomingItems);
                    _playerTransports.Clear();foreach(System.Collections.Generic.KeyValuePair<ulong,ulong> kv in incomingTransports)
                        _playerTransports.Add(kv.Key,kv.Value);
                    if (!wasRest) AI.BeginCruiserRest();
                    // Clearing `_nextDetachRetry` makes the next tick try to detach immediately,
                    // unless the vehicle is already gone.
                    if (!_vehicleRemoved) _nextDetachRetry = 0d;
                }
                else if (op==AbortFinal && (_phase==3 || (_phase == 1 && !AI.IsOwner)) && _attemptId==attemptId && _vehicleId==vehicleId)
                {
                    _lastAbortedAttempt = Math.Max(_lastAbortedAttempt,attemptId);
                    RestoreLocal(vehicleId); _phase=0;_vehicleId=ulong.MaxValue;_players.Clear();_items.Clear();_committedPlayers.Clear();_committedItems.Clear();_playerTransports.Clear();_ownerConfirmed=_ownerCommitted=_ownerRejected=_commitRequested=false;
                    _warningSoundPlayed=false;
                    // The owner pauses searching for 4 s after an aborted capture, so it does not
                    // immediately target the same vehicle again.
                    _nextSearch = _network.ServerTime.Time + 4d;
                    AI.ResumeAfterCruiserAbort();
                }
                else if (op==Removed && _phase==2 && attemptId==_attemptId && vehicleId==_vehicleId) _vehicleRemoved=true;
            }
            catch (Exception e) { RaptorPlugin.Log.LogWarning("[Cruiser] rejected malformed capture message: " + RaptorPrivacy.Error(e)); }
        }
    }
}
