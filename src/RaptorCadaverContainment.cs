/*
 * Intercepts Cadaver infection outcomes for players swallowed by a raptor: a standby Bloom from
 * the native Cadaver pool is reserved and hidden, then released near the raptor's mouth later.
 * CaptureNativeBurst records the victim and clears its native infection state, then either
 * reserves directly on the server or sends a Claim to the server. ServerReserve takes and hides a
 * Bloom and broadcasts Hold. ReleaseOne and EjectAll on the raptor's owner reach ServerRelease
 * directly or through a ReleaseRequest message, and the server then bursts the Bloom and
 * broadcasts Release. Initialize must run first, because it registers the per-raptor message
 * channel and sets the ready flag that CaptureNativeBurst, Tick and Receive check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LethalRaptor
{
    /// <summary>
    /// All per-victim state is keyed by player client id. A victim moves from intercepted, to held
    /// with a reserved Bloom, to released.
    /// </summary>
    public sealed class RaptorCadaverContainment : MonoBehaviour
    {
        /// <summary>
        /// Most members read this without a null check, so it must be assigned before Initialize or
        /// any other call.
        /// </summary>
        public RaptorAI AI;
        /// <summary>
        /// Victims with a reserved Bloom network id. The server fills it in ServerReserve and
        /// clients mirror it from Hold messages. An entry is removed once its release is performed
        /// or received.
        /// </summary>
        readonly Dictionary<ulong, Pending> _held = new Dictionary<ulong, Pending>();
        /// <summary>
        /// Victims intercepted on this peer, whether or not a Bloom is reserved yet. The server
        /// retries reservation for these each second, and an entry is cleared only when its release
        /// is presented.
        /// </summary>
        readonly HashSet<ulong> _localIntercepted = new HashSet<ulong>();
        /// <summary>
        /// Server record of completed releases. Tick replays these to clients every three seconds,
        /// and entries are only cleared in OnDisable.
        /// </summary>
        readonly Dictionary<ulong, (ulong Bloom, Vector3 Position, Vector3 Rotation, bool Outside)> _releases =
            new Dictionary<ulong, (ulong, Vector3, Vector3, bool)>();
        /// <summary>
        /// Client releases whose Bloom or victim could not be resolved yet. Tick retries them until
        /// PresentRelease succeeds.
        /// </summary>
        readonly Dictionary<ulong, (ulong Bloom, Vector3 Position, Vector3 Rotation, bool Outside)> _deferredRelease =
            new Dictionary<ulong, (ulong, Vector3, Vector3, bool)>();
        /// <summary>
        /// Bloom ids already burst on this peer. Repeated Release replays therefore do not burst a
        /// Bloom twice.
        /// </summary>
        readonly HashSet<ulong> _presentedReleased = new HashSet<ulong>();
        NetworkManager _network;
        /// <summary>
        /// Empty until Initialize builds the per-raptor channel name.
        /// </summary>
        string _channel = "";
        /// <summary>
        /// Cached native controller, filled by FindGrowth, CaptureNativeBurst or the weed-killer
        /// cure.
        /// </summary>
        CadaverGrowthAI _growth;
        bool _ready;
        /// <summary>
        /// Each holds the Time.time before which its gated action is skipped.
        /// </summary>
        float _nextScan, _nextReplay, _nextReserveRetry, _nextMissingBloomWarning, _nextSpread;

        /// <summary>
        /// Receive checks the Version byte. Clients send Claim and ReleaseRequest to the server,
        /// and the server sends Hold and Release to clients.
        /// </summary>
        const byte Version = 1, Claim = 1, Hold = 2, ReleaseRequest = 3, Release = 4;
        // version+opcode+two 64-bit handles + six floats + outside flag.
        const int PacketSize = 1 + 1 + 16 + 24 + 1;

        /// <summary>
        /// One held victim and the Bloom reserved for it.
        /// </summary>
        sealed class Pending
        {
            internal ulong Victim, Bloom;
            /// <summary>
            /// Set when a release is requested so the same victim is not requested twice. Tick
            /// clears it on the owner if no answer comes within five seconds.
            /// </summary>
            internal bool Releasing;
            internal float LastRequest;
        }

        /// <summary>
        /// True as soon as the victim is intercepted, even before a Bloom is reserved.
        /// </summary>
        internal bool HasReservation(ulong id)
        {
            return _held.ContainsKey(id) || _localIntercepted.Contains(id);
        }

        /// <summary>
        /// Uses the same filter as ReleaseOne and EjectAll: dead and not already releasing. A valid
        /// readyIndex for ReleaseOne is therefore 0 to ReadyCount - 1.
        /// </summary>
        internal int ReadyCount
        {
            get
            {
                int count = 0;
                foreach (Pending p in _held.Values) if (!p.Releasing && IsDead(p.Victim)) count++;
                return count;
            }
        }

        /// <summary>
        /// Gives false when the stomach or the player lookup yields null, so unknown victims never
        /// count as ready.
        /// </summary>
        bool IsDead(ulong id)
        {
            PlayerControllerB p = AI.Stomach?.FindPlayer(id);
            return p != null && p.isPlayerDead;
        }

        /// <summary>
        /// Without a NetworkManager it returns before setting _ready, which leaves the component
        /// inert. The channel name includes the raptor's network id, so each raptor has its own
        /// handler.
        /// </summary>
        internal void Initialize()
        {
            _network = AI.NetworkManager;
            if (_network == null) return;
            _channel = "LethalRaptor.Cadaver.v1." + AI.NetworkObjectId;
            _network.CustomMessagingManager.RegisterNamedMessageHandler(_channel, Receive);
            _ready = true;
        }

        /// <summary>
        /// A mask death prepared in the stomach takes precedence, and CaptureNativeBurst backs off
        /// for such a victim.
        /// </summary>
        internal bool MaskDeathWins(ulong id)
        {
            return AI.Stomach != null && AI.Stomach.IsMaskDeathPrepared(id);
        }

        /// <summary>
        /// Decides whether a death becomes a Bloom. The checks run in order: excluded causes, the
        /// Mouthdog rule, an existing infection, the forced bloomOnDeath flag, then a random roll.
        /// </summary>
        internal bool EligibleOnDeath(CadaverGrowthAI growth, PlayerControllerB p, CauseOfDeath cause)
        {
            // Non-biological/system endings never enter Bloom. A Mouthdog death only
            // converts with the dedicated cause code.
            if ((int)cause == -1 || cause == CauseOfDeath.Drowning ||
                cause == CauseOfDeath.Gunshots)
                return false;
            if (p.enemyWaitingForBodyRagdoll != null && p.enemyWaitingForBodyRagdoll.enemyType != null &&
                p.enemyWaitingForBodyRagdoll.enemyType.enemyName == "MouthDog" &&
                (int)cause != 200)
                return false;
            // The player client id indexes the infection array, so a missing entry or an
            // uninfected player is never eligible.
            PlayerInfection infection = FindInfection(growth, p.playerClientId);
            if (infection == null || !infection.infected) return false;
            // A forced Bloom skips the roll.
            if (infection.bloomOnDeath) return true;
            // Roll the native death chance, with a boost to the infection meter.
            double chance = 1.0;
            // Chance stays 1.0 if the reflected random is missing or throws, and then only a meter
            // of at least 0.85 passes.
            try
            {
                // Reads a private field by name, so a renamed field yields null rather than an
                // exception.
                System.Random random = typeof(CadaverGrowthAI)
                    .GetField("playerDeathChanceRandom", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.GetValue(growth) as System.Random;
                if (random != null) chance = random.NextDouble();
            }
            catch (Exception e)
            {
                RaptorPlugin.Log.LogWarning("[Cadaver] death chance random unavailable: " +
                                            RaptorPrivacy.Error(e));
            }
            // For example, a meter of 0.5 gives 0.65. A roll of 0.6 converts the death and a roll
            // of 0.7 does not.
            return infection.infectionMeter + .15f >= chance;
        }

        /// <summary>
        /// Returns null when the array is missing or the id is past its end. The comparison is done
        /// as ulong before indexing.
        /// </summary>
        static PlayerInfection FindInfection(CadaverGrowthAI growth, ulong id)
        {
            PlayerInfection[] values = growth.playerInfections;
            return values == null || id >= (ulong)values.Length ? null : values[id];
        }

        /// <summary>
        /// Returns the cached controller when it is still alive; Unity's null check also treats a
        /// destroyed object as null. Otherwise it scans the scene at most once per second and
        /// returns null between scans.
        /// </summary>
        CadaverGrowthAI FindGrowth()
        {
            if (_growth != null) return _growth;
            if (Time.time < _nextScan) return null;
            _nextScan = Time.time + 1f;
            _growth = UnityEngine.Object.FindObjectOfType<CadaverGrowthAI>();
            return _growth;
        }

        /// <summary>
        /// Safe to call repeatedly. The counter is only decremented while infected is still true,
        /// and the flowers are nulled after destruction.
        /// </summary>
        internal void CompleteNativeInfectionCleanup(CadaverGrowthAI growth, ulong victim)
        {
            PlayerInfection infection = FindInfection(growth, victim);
            if (infection == null) return;
            // Clear the infection state and remove its flower visuals.
            if (infection.infected)
            {
                infection.infected = false;
                try
                {
                    FieldInfo infectedCountField = typeof(CadaverGrowthAI)
                        .GetField("numberOfInfected", BindingFlags.Instance | BindingFlags.NonPublic);
                    object value = infectedCountField?.GetValue(growth);
                    // Decrements the private infected count through reflection and clamps it at
                    // zero. A failure is logged and does not stop the flower cleanup.
                    if (value is int n) infectedCountField.SetValue(growth, Math.Max(0, n - 1));
                }
                catch (Exception e) { RaptorPlugin.Log.LogWarning("[Cadaver] infection-count cleanup: " + RaptorPrivacy.Error(e)); }
            }
            if (infection.backFlowers != null)
            {
                UnityEngine.Object.Destroy(infection.backFlowers);
                infection.backFlowers = null;
            }
        }

        /// <summary>
        /// Entry point for a native infection burst or an eligible death of a swallowed player.
        /// </summary>
        internal void CaptureNativeBurst(CadaverGrowthAI growth, PlayerControllerB player, bool naturalBurst)
        {
            if (!_ready || player == null || AI.Stomach == null) return;
            ulong victim = player.playerClientId;
            if (MaskDeathWins(victim)) return;
            if (!_localIntercepted.Add(victim)) return; // Each captive is intercepted only once.
            // Caches the controller passed in, which spares FindGrowth a scene scan.
            _growth = growth;
            CompleteNativeInfectionCleanup(growth, victim);
            // On a natural burst the owning, still living player is killed here; otherwise the
            // death is only prepared.
            if (naturalBurst && player.IsOwner && !player.isPlayerDead)
            {
                // The stomach is prepared before KillPlayer runs, and the digested body is
                // suppressed after it.
                AI.Stomach.PrepareCadaverDeath(victim);
                player.KillPlayer(Vector3.zero, false, CauseOfDeath.Suffocation, 0, default(Vector3), false);
                AI.Stomach.SuppressDigestedBody(victim);
            }
            else AI.Stomach.PrepareCadaverDeath(victim);
            // A client sends Claim only when it owns the victim. Receive then checks that the
            // sender is that player's client.
            if (_network != null && _network.IsServer) ServerReserve(victim);
            else if (_network != null && _network.IsListening && player.IsOwner)
                Send(NetworkManager.ServerClientId, Claim, victim);
            RaptorPlugin.Log.LogInfo("[Cadaver] intercepted native " + (naturalBurst ? "infection burst" : "eligible death") +
                $", Raptor={AI.NetworkObjectId}, captive={victim}; no immediate Bloom spawned.");
        }

        /// <summary>
        /// Returns true if the victim is held after the call. A victim must be swallowed unless
        /// already held, and a repeated call for a held victim returns true without reserving a
        /// second Bloom.
        /// </summary>
        bool ServerReserve(ulong victim)
        {
            if (_network == null || !_network.IsServer || AI.Stomach == null ||
                (!AI.Stomach.IsSwallowed(victim) && !_held.ContainsKey(victim)))
                return false;
            if (_held.ContainsKey(victim)) return true;
            CadaverGrowthAI growth = FindGrowth();
            if (growth == null || growth.bloomEnemies == null) return false;
            // Take the first spawned standby Bloom from the native pool that has not burst yet.
            CadaverBloomAI bloom = null;
            // Takes the first match in the pool's list order.
            foreach (CadaverBloomAI instance in growth.bloomEnemies)
                if (instance != null && instance.NetworkObject != null && instance.NetworkObject.IsSpawned
                    && !instance.hasBurst) { bloom = instance; break; }
            if (bloom == null)
            {
                // The warning is rate-limited to once every five seconds, and Tick keeps retrying
                // the reservation meanwhile.
                if (Time.time >= _nextMissingBloomWarning)
                {
                    _nextMissingBloomWarning = Time.time + 5f;
                    RaptorPlugin.Log.LogWarning($"[Cadaver] no standby Bloom available for captive={victim}; awaiting native prefab.");
                }
                return false;
            }
            ulong bloomId = bloom.NetworkObjectId;
            // Marking the Bloom as burst keeps it out of later pool searches.
            bloom.hasBurst = true;
            HideReservedBloom(bloom);
            _held[victim] = new Pending { Victim = victim, Bloom = bloomId };
            // Each connected client except the server itself is told about the hold. Tick replays
            // the same message every three seconds for clients that missed it.
            foreach (ulong client in _network.ConnectedClientsIds)
                if (client != NetworkManager.ServerClientId)
                    Send(client, Hold, victim, bloomId);
            RaptorPlugin.Log.LogInfo($"[Cadaver] HELD native Bloom={bloomId}, victim={victim}, Raptor={AI.NetworkObjectId}; " +
                                     "waiting for regurgitation, no new enemy spawned.");
            return true;
        }

        /// <summary>
        /// Periodic upkeep that does nothing until the component is ready and the network is
        /// listening.
        /// </summary>
        internal void Tick()
        {
            if (!_ready || _network == null || !_network.IsListening) return;
            // Iterates a copy because successful entries are removed inside the loop.
            foreach (KeyValuePair<ulong, (ulong, Vector3, Vector3, bool)> entry in
                     new List<KeyValuePair<ulong, (ulong, Vector3, Vector3, bool)>>(_deferredRelease))
                if (PresentRelease(entry.Key, entry.Value.Item1, entry.Value.Item2, entry.Value.Item3, entry.Value.Item4))
                    _deferredRelease.Remove(entry.Key);

            foreach (Pending p in _held.Values)
            {
                // On a client the reserved Bloom may not be spawned yet, and it is skipped until
                // it is.
                if (_network.SpawnManager.SpawnedObjects.TryGetValue(p.Bloom, out NetworkObject obj))
                {
                    CadaverBloomAI bloom = obj.GetComponent<CadaverBloomAI>();
                    // Keep every held Bloom marked as burst and hidden on each tick.
                    if (bloom != null && !bloom.hasBurst)
                    {
                        bloom.hasBurst = true;
                        HideReservedBloom(bloom);
                    }
                }
            }

            if (_network.IsServer)
            {
                if (Time.time >= _nextReserveRetry)
                {
                    // Reservation retries run at most once per second.
                    _nextReserveRetry = Time.time + 1f;
                    // Retry intercepted captives that have no reserved Bloom yet.
                    foreach (ulong id in new List<ulong>(_localIntercepted))
                        if (!_held.ContainsKey(id)) ServerReserve(id);
                }
                if (Time.time >= _nextReplay)
                {
                    // Every three seconds, all holds and completed releases are resent. Clients
                    // tolerate repeats because AcceptHold overwrites its entry and PresentRelease
                    // skips Blooms already presented.
                    _nextReplay = Time.time + 3f;
                    foreach (ulong client in _network.ConnectedClientsIds)
                        if (client != NetworkManager.ServerClientId)
                        {
                            foreach (Pending p in _held.Values) Send(client, Hold, p.Victim, p.Bloom);
                            foreach (KeyValuePair<ulong, (ulong Bloom, Vector3 Position, Vector3 Rotation, bool Outside)> release in _releases)
                                Send(client, Release, release.Key, release.Value.Bloom,
                                    release.Value.Position, release.Value.Rotation, release.Value.Outside);
                        }
                }
            }
            // Reopen a release request that has gone unanswered for five seconds.
            if (AI.IsOwner)
                foreach (Pending p in _held.Values)
                    if (p.Releasing && Time.time - p.LastRequest > 5f)
                        p.Releasing = false;
            // Dead captives still in the stomach are removed from the roster.
            if (AI.IsOwner && ReadyCount > 0 && AI.Stomach != null)
                foreach (Pending pending in new List<Pending>(_held.Values))
                    if (IsDead(pending.Victim) && AI.Stomach.IsSwallowed(pending.Victim))
                        AI.Stomach.RemoveCorruptedCaptive(pending.Victim);
        }

        /// <summary>
        /// Runs on the server at most once per second. At least two living, player-controlled
        /// captives are required, and at least one of them must be infected.
        /// </summary>
        internal void SpreadInfection()
        {
            if (_network == null || !_network.IsServer || Time.time < _nextSpread ||
                AI.isEnemyDead || AI.Stomach == null) return;
            _nextSpread = Time.time + 1f;
            CadaverGrowthAI growth = FindGrowth();
            if (growth == null) return;
            // Collects only living, player-controlled captives, and notes whether any of them is
            // infected.
            List<PlayerControllerB> captives = new List<PlayerControllerB>();
            bool infectious = false;
            foreach (SwallowedPlayer swallowed in AI.Stomach.Roster())
            {
                PlayerControllerB p = AI.Stomach.FindPlayer(swallowed.Id);
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                captives.Add(p);
                if (FindInfection(growth, swallowed.Id)?.infected ?? false) infectious = true;
            }
            // For example, three captives with one infected lead to InfectPlayer calls for the
            // other two.
            if (!infectious || captives.Count < 2) return;
            foreach (PlayerControllerB p in captives)
            {
                // A missing infection entry counts as infected here, so that captive is skipped.
                if (FindInfection(growth, p.playerClientId)?.infected ?? true) continue;
                // The infection is applied locally and then sent to clients by RPC.
                growth.InfectPlayer(p, false, false);
                growth.InfectPlayerRpc((int)p.playerClientId, false, false);
                RaptorPlugin.Log.LogInfo($"[Cadaver] stomach spread: Raptor={AI.NetworkObjectId}, " +
                                         $"infected captive={p.playerClientId} via native Cadaver RPC.");
            }
        }

        /// <summary>
        /// Returns how many captives were cured. Unlike FindGrowth, this scans the scene
        /// immediately when nothing is cached.
        /// </summary>
        internal int CureLivingCaptivesFromWeedKiller()
        {
            if (_network == null || !_network.IsServer || AI.Stomach == null || AI.isEnemyDead) return 0;
            CadaverGrowthAI growth = _growth != null ? _growth : UnityEngine.Object.FindObjectOfType<CadaverGrowthAI>();
            if (growth == null)
            {
                RaptorPlugin.Log.LogInfo($"[WeedKiller] Raptor={AI.NetworkObjectId}: " +
                                         "no active native Cadaver controller; no infected captives to cure.");
                return 0;
            }
            _growth = growth;
            PlayerInfection[] infections = growth.playerInfections;
            if (infections == null) return 0;
            int cured = 0;
            // Living captives only.
            foreach (SwallowedPlayer swallowed in AI.Stomach.Roster())
            {
                PlayerControllerB player = AI.Stomach.FindPlayer(swallowed.Id);
                // Skips dead or uncontrolled captives and any id beyond the infection array, so
                // the cast to int below stays in range.
                if (player == null || player.isPlayerDead || !player.isPlayerControlled ||
                    swallowed.Id >= (ulong)infections.Length) continue;
                int id = (int)swallowed.Id;
                PlayerInfection infection = infections[id];
                // RaptorWeedKillerRules decides from the native infection fields whether a cure is
                // needed.
                if (infection == null || !RaptorWeedKillerRules.NeedsNativeCure(
                        true, true, infection.infected, infection.infectionMeter,
                        infection.burstMeter, infection.severe, infection.emittingSpores)) continue;
                // A failure for one captive is logged and the loop goes on with the next.
                try
                {
                    // Call both the local visual/state method and its native client RPC.
                    growth.CurePlayer(id);
                    growth.CurePlayerRpc(id);
                    cured++;
                    RaptorPlugin.Log.LogInfo($"[WeedKiller] cured captive={swallowed.Id}, " +
                                             $"Raptor={AI.NetworkObjectId}; native cure/RPC replicated.");
                }
                catch (Exception e)
                {
                    RaptorPlugin.Log.LogWarning($"[WeedKiller] failed to cure captive={swallowed.Id}: " +
                                                RaptorPrivacy.Error(e));
                }
            }
            return cured;
        }

        /// <summary>
        /// Picks the readyIndex-th ready entry in dictionary order. With A dead, B releasing and C
        /// dead, index 1 skips A, passes B and releases C. Returns false when no such entry exists.
        /// </summary>
        internal bool ReleaseOne(int readyIndex = 0)
        {
            if (!AI.IsOwner || readyIndex < 0) return false;
            foreach (Pending p in _held.Values)
            {
                if (p.Releasing || !IsDead(p.Victim)) continue;
                if (readyIndex-- > 0) continue;
                p.Releasing = true;
                p.LastRequest = Time.time;
                // The loop returns right after this call, so ServerRelease removing the entry from
                // _held cannot disturb the enumeration.
                if (_network != null && _network.IsServer) ServerRelease(p.Victim, p.Bloom);
                else Send(NetworkManager.ServerClientId, ReleaseRequest, p.Victim, p.Bloom);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Requests release of every ready victim at once.
        /// </summary>
        internal void EjectAll()
        {
            if (!AI.IsOwner) return;
            // Iterates a copy because ServerRelease removes entries from _held during the loop.
            foreach (Pending p in new List<Pending>(_held.Values))
            {
                if (p.Releasing || !IsDead(p.Victim)) continue;
                p.Releasing = true;
                p.LastRequest = Time.time;
                if (_network != null && _network.IsServer) ServerRelease(p.Victim, p.Bloom);
                else Send(NetworkManager.ServerClientId, ReleaseRequest, p.Victim, p.Bloom);
            }
        }

        /// <summary>
        /// Acts only when the victim is held, the Bloom id matches the reservation and the victim
        /// is dead. Otherwise it returns without changes.
        /// </summary>
        void ServerRelease(ulong victim, ulong bloom)
        {
            if (_network == null || !_network.IsServer || !_held.TryGetValue(victim, out Pending p) || p.Bloom != bloom ||
                !IsDead(victim)) return;
            _network.SpawnManager.SpawnedObjects.TryGetValue(bloom, out NetworkObject obj);
            CadaverBloomAI instance = obj == null ? null : obj.GetComponent<CadaverBloomAI>();
            if (instance == null) return;
            // Sample the NavMesh in front of the mouth first, then around the Raptor itself.
            Vector3 target = AI.FeedItemMouthPoint + AI.transform.forward * 1.5f;
            // Falls back to -1, all areas, when RoundManager is missing.
            int mask = RoundManager.Instance?.GetLayermaskForEnemySizeLimit(instance.enemyType, false, -1) ?? -1;
            if (!NavMesh.SamplePosition(target, out NavMeshHit hit, 7f, mask) &&
                !NavMesh.SamplePosition(AI.transform.position, out hit, 7f, mask))
            {
                RaptorPlugin.Log.LogWarning($"[Cadaver] no NavMesh at Raptor={AI.NetworkObjectId}; holding native Bloom={bloom} for retry.");
                // Clearing Releasing lets a later ReleaseOne or EjectAll try again.
                p.Releasing = false;
                return;
            }
            // Only the raptor's yaw is kept.
            Vector3 rotation = new Vector3(0f, AI.transform.eulerAngles.y, 0f); bool outsideState = AI.isOutside;
            // Bursts locally first. Then the victim leaves _held, the release is recorded for
            // replay, and it is broadcast to every client.
            PresentRelease(victim, bloom, hit.position, rotation, outsideState);
            _held.Remove(victim); _releases[victim] = (bloom, hit.position, rotation, outsideState);
            foreach (ulong client in _network.ConnectedClientsIds)
                if (client != NetworkManager.ServerClientId)
                    Send(client, Release, victim, bloom, hit.position, rotation, outsideState);
            RaptorPlugin.Log.LogInfo($"[Cadaver] RELEASE native Bloom={bloom}, victim={victim}, " +
                                     $"position={hit.position}, Raptor={AI.NetworkObjectId}.");
        }

        /// <summary>
        /// Returns true when the Bloom was already presented or bursts now. It returns false when
        /// the Bloom is not spawned, the victim is unknown or the burst throws, and callers then
        /// defer and retry.
        /// </summary>
        bool PresentRelease(ulong victim, ulong bloom, Vector3 position, Vector3 rotation, bool outside)
        {
            if (_presentedReleased.Contains(bloom)) return true;
            if (_network == null || !_network.SpawnManager.SpawnedObjects.TryGetValue(bloom, out NetworkObject obj))
                return false;
            CadaverBloomAI instance = obj.GetComponent<CadaverBloomAI>();
            PlayerControllerB victimObject = AI.Stomach?.FindPlayer(victim);
            if (instance == null || victimObject == null) return false;
            // The native burst handles the visual release of the Bloom.
            try
            {
                instance.BurstForth(victimObject, false, position, rotation);
                instance.SetEnemyOutside(outside);
                _presentedReleased.Add(bloom);
                // Dropping the victim from the intercepted set ends the server's reservation
                // retries for it.
                _localIntercepted.Remove(victim);
                return true;
            }
            catch (Exception e)
            {
                RaptorPlugin.Log.LogWarning($"[Cadaver] native release deferred Bloom={bloom}: {RaptorPrivacy.Error(e)}");
                return false;
            }
        }

        /// <summary>
        /// Client mirror of ServerReserve. A replayed Hold overwrites the Bloom id, and the native
        /// infection is cleaned up here too.
        /// </summary>
        void AcceptHold(ulong victim, ulong bloom)
        {
            if (!_held.ContainsKey(victim)) _held[victim] = new Pending { Victim = victim, Bloom = bloom };
            else _held[victim].Bloom = bloom;
            _localIntercepted.Add(victim);
            CadaverGrowthAI growth = FindGrowth();
            if (growth != null) CompleteNativeInfectionCleanup(growth, victim);
            if (_network != null && _network.SpawnManager.SpawnedObjects.TryGetValue(bloom, out NetworkObject obj) &&
                obj.GetComponent<CadaverBloomAI>() is CadaverBloomAI reserved)
            { reserved.hasBurst = true; HideReservedBloom(reserved); }
        }

        // Keep a reserved standby Bloom inert and invisible until ServerRelease chooses its
        // position: special animation on, agent off, meshes hidden.
        static void HideReservedBloom(CadaverBloomAI bloom)
        {
            if (bloom == null) return;
            try
            {
                bloom.inSpecialAnimation = true;
                if (bloom.agent != null && bloom.agent.enabled) bloom.agent.enabled = false;
                bloom.EnableEnemyMesh(false, false, false);
            }
            catch (Exception e) { RaptorPlugin.Log.LogWarning("[Cadaver] standby Bloom cosmetic suspension failed: " + RaptorPrivacy.Error(e)); }
        }

        /// <summary>
        /// An omitted bloom is sent as ulong.MaxValue, which Receive treats as no Bloom.
        /// </summary>
        void Send(ulong client, byte op, ulong victim, ulong bloom = ulong.MaxValue,
                  Vector3 position = default, Vector3 rotation = default, bool outside = false)
        {
            if (_network == null || !_network.IsListening) return;
            // BinaryWriter writes little-endian data: 8 bytes per ulong, 4 per float and 1 per
            // bool, in the order Receive reads them back.
            using (MemoryStream ms = new MemoryStream(PacketSize))
            using (BinaryWriter binary = new BinaryWriter(ms, Encoding.UTF8, true))
            {
                // Deliberately no diagnostic/stage/reason strings; only protocol constants and handles.
                binary.Write(Version);
                binary.Write(op);
                binary.Write(victim);
                binary.Write(bloom);
                binary.Write(position.x);
                binary.Write(position.y);
                binary.Write(position.z);
                binary.Write(rotation.x);
                binary.Write(rotation.y);
                binary.Write(rotation.z);
                binary.Write(outside);
                // The bytes are copied one by one into a temporary FastBufferWriter of the same
                // size, which is disposed once the message is sent.
                FastBufferWriter writer = new FastBufferWriter(PacketSize, Allocator.Temp);
                using (writer)
                {
                    foreach (byte value in ms.ToArray()) writer.WriteByteSafe(value);
                    _network.CustomMessagingManager.SendNamedMessage(_channel, client, writer,
                        NetworkDelivery.Reliable);
                }
            }
        }

        /// <summary>
        /// Drops messages of the wrong size or version. The server accepts Claim only from the
        /// victim's own client and ReleaseRequest only from the raptor's owner, and clients accept
        /// messages only from the server.
        /// </summary>
        void Receive(ulong sender, FastBufferReader buffer)
        {
            if (!_ready || _network == null || !_network.IsListening || buffer.Length - buffer.Position != PacketSize) return;
            try
            {
                byte[] payload = new byte[PacketSize];
                for (int index = 0; index < payload.Length; index++) buffer.ReadByteSafe(out payload[index]);
                using (BinaryReader b = new BinaryReader(new MemoryStream(payload, false)))
                {
                    if (b.ReadByte() != Version) return;
                    byte op = b.ReadByte(); ulong victim = b.ReadUInt64(), bloom = b.ReadUInt64();
                    Vector3 position = new Vector3(b.ReadSingle(), b.ReadSingle(), b.ReadSingle());
                    Vector3 rotation = new Vector3(b.ReadSingle(), b.ReadSingle(), b.ReadSingle());
                    bool outside = b.ReadBoolean();
                    if (_network.IsServer)
                    {
                        if (op == Claim && AI.Stomach != null && AI.Stomach.IsSwallowed(victim) &&
                            AI.Stomach.FindPlayer(victim)?.actualClientId == sender)
                        { CadaverGrowthAI growth = FindGrowth(); PlayerInfection infection = growth != null ? FindInfection(growth, victim) : null;
                          // A claim is honored only when the victim is infected, has a positive
                          // meter or is flagged to bloom on death.
                          if (infection != null && (infection.infected || infection.infectionMeter > 0f || infection.bloomOnDeath))
                          { _localIntercepted.Add(victim); ServerReserve(victim); } }
                        else if (op == ReleaseRequest && sender == AI.OwnerClientId && bloom != ulong.MaxValue)
                            ServerRelease(victim, bloom);
                    }
                    else if (sender == NetworkManager.ServerClientId)
                    {
                        if (op == Hold && bloom != ulong.MaxValue) AcceptHold(victim, bloom);
                        else if (op == Release && bloom != ulong.MaxValue)
                        { _held.Remove(victim); if (!PresentRelease(victim, bloom, position, rotation, outside))
                          _deferredRelease[victim] = (bloom, position, rotation, outside); }
                    }
                }
            }
            catch (Exception e) when (e is EndOfStreamException || e is OverflowException)
            { RaptorPlugin.Log.LogWarning("[Cadaver] rejected malformed containment message."); }
        }

        /// <summary>
        /// Unregisters the channel and clears all state. _ready turns false, so Tick and Receive
        /// stop until Initialize runs again.
        /// </summary>
        void OnDisable()
        {
            if (_network != null && _ready && _network.CustomMessagingManager != null)
                _network.CustomMessagingManager.UnregisterNamedMessageHandler(_channel);
            _network = null; _ready = false; _held.Clear(); _localIntercepted.Clear(); _deferredRelease.Clear(); _releases.Clear();
            _presentedReleased.Clear();
        }
    }
}
