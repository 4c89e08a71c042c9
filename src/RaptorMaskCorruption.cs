/*
 * Turns a swallowed haunted mask into a delayed kill of one swallowed player and, later, a spawned
 * MaskedPlayerEnemy that mimics that player. The owner of the raptor schedules the victim in
 * Consumed and drives retries from Tick. The server validates requests against its own
 * ServerRecord and asks the victim's own client to kill its player. Once the kill is confirmed,
 * the owner holds the candidate as ready until a regurgitation path calls RequestSpawn. Peers
 * exchange fixed 31-byte packets on a named channel unique to each raptor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Vector3 = UnityEngine.Vector3;

namespace LethalRaptor
{
    public sealed class RaptorMaskCorruption : MonoBehaviour
    {
        /// <summary>
        /// Owner-side progress for one consumed mask, keyed by mask id in _candidates; it moves
        /// from scheduled to Requested to Ready, then to Spawning, and is removed once the server
        /// reports the spawn.
        /// </summary>
        private sealed class Candidate
        {
            internal ulong MaskId;
            internal ulong VictimId;
            internal float DeathAt;
            internal float LastRequest;
            internal bool Requested;
            internal bool Ready;
            internal bool Spawning;
        }

        /// <summary>
        /// Server-side view of the same mask, used to check every kill, acknowledgement and spawn
        /// request against what the server itself registered.
        /// </summary>
        private sealed class ServerRecord
        {
            internal EnemyType EnemyType;
            internal byte MaskType;
            /// <summary>
            /// ulong.MaxValue marks that no victim is bound yet; ServerRequestKill binds the first
            /// victim and rejects later requests naming another.
            /// </summary>
            internal ulong VictimId = ulong.MaxValue;
            internal bool KillRequested;
            internal bool DeathConfirmed;
            internal bool Spawned;
            /// <summary>
            /// Kept so a repeated spawn request resends the configuration for the existing enemy
            /// instead of spawning a second one.
            /// </summary>
            internal ulong SpawnedNetworkId;
        }

        private const byte WireVersion = 1;
        /// <summary>
        /// Op codes carried in the second byte of every packet; Receive dispatches on them
        /// separately for the server and for clients.
        /// </summary>
        private const byte KillRequest = 1, KillVictim = 2, KillAck = 3, Confirmed = 4;
        private const byte SpawnRequest = 5, SpawnConfigured = 6;
        /// <summary>
        /// 31 = version byte + op byte + three 8-byte ids (mask, victim, enemy) + mask type byte +
        /// 4-byte suit, matching the order Send writes them.
        /// </summary>
        private const int PacketBytes = 31;
        /// <summary>
        /// RetrySeconds throttles kill requests, KillRequestTimeout is measured from DeathAt before
        /// a candidate is cancelled, and SpawnRetrySeconds is how long a spawn may go
        /// unacknowledged before the candidate is offered again.
        /// </summary>
        private const float RetrySeconds = 1.25f, KillRequestTimeout = 15f, SpawnRetrySeconds = 5f;
        public RaptorAI AI;
        private readonly Dictionary<ulong, Candidate> _candidates = new Dictionary<ulong, Candidate>();
        /// <summary>
        /// Keeps two masks from picking the same captive; an entry lasts until the candidate is
        /// cancelled or its death is confirmed.
        /// </summary>
        private readonly HashSet<ulong> _reservedVictims = new HashSet<ulong>();
        private readonly Dictionary<ulong, ServerRecord> _serverMasks = new Dictionary<ulong, ServerRecord>();
        /// <summary>
        /// Spawn configurations that arrived before the enemy existed locally, keyed by mask id and
        /// retried every Tick until ConfigureMasked succeeds.
        /// </summary>
        private readonly Dictionary<ulong, (ulong Victim, ulong Enemy, byte Type, int Suit, bool Outside)> _configurePending =
            new Dictionary<ulong, (ulong Victim, ulong Enemy, byte Type, int Suit, bool Outside)>();
        private NetworkManager _network;
        private string _channel = "";
        private bool _ready;
        /// <summary>
        /// ulong.MaxValue means no kill is pending on this client; these hold the server's
        /// KillVictim order so Tick can retry it until _localKillRetryUntil.
        /// </summary>
        private ulong _localKillMask = ulong.MaxValue, _localKillVictim = ulong.MaxValue;
        private float _localKillRetryUntil;
        /// <summary>
        /// Counts only candidates that are confirmed and not already being spawned, so a candidate
        /// in flight is not offered twice.
        /// </summary>
        internal int ReadyCount { get { int n = 0; foreach (var c in _candidates.Values) if (c.Ready && !c.Spawning) n++; return n; } }

        internal void Initialize()
        {
            _network = AI.NetworkManager;
            if (_network == null) return;
            // The raptor's NetworkObjectId is appended so that several raptors each get their own
            // channel and never read each other's packets.
            _channel = "LethalRaptor.Mask.v1." + AI.NetworkObjectId;
            _network.CustomMessagingManager.RegisterNamedMessageHandler(_channel, Receive);
            _ready = true;
        }

        internal bool Consumed(ulong maskId, HauntedMaskItem mask)
        {
            // Accepted only on the owner, for a living raptor, for mask types IsNativeMaskType
            // allows and for a mask not already tracked; any other case returns false.
            if (!_ready || !AI.IsOwner || AI.isEnemyDead || mask == null || maskId == ulong.MaxValue ||
                !RaptorMaskRules.IsNativeMaskType(mask.maskTypeId) || mask.mimicEnemy == null ||
                _candidates.ContainsKey(maskId)) return false;
            var captives = new List<ulong>();
            foreach (SwallowedPlayer entry in AI.Stomach.Roster())
            {
                var p = AI.Stomach.FindPlayer(entry.Id);
                // Skips captives already reserved by another mask and players who are dead or not
                // player-controlled.
                if (!_reservedVictims.Contains(entry.Id) && p != null && p.isPlayerControlled && !p.isPlayerDead) captives.Add(entry.Id);
            }
            if (!RaptorMaskRules.CanCorrupt(captives.Count, mask != null)) return false;
            ulong victim = captives[UnityEngine.Random.Range(0, captives.Count)];
            _reservedVictims.Add(victim);
            // The kill is not immediate: Tick acts only once Time.time reaches DeathAt, five
            // seconds later.
            _candidates[maskId] = new Candidate { MaskId = maskId, VictimId = victim, DeathAt = Time.time + RaptorMaskRules.CorruptionDelaySeconds };
            RaptorPlugin.Log.LogInfo($"[MaskCorruption] {mask.itemProperties?.itemName} mask={maskId} swallowed; " +
                $"selected random captive={victim}; native death scheduled after {RaptorMaskRules.CorruptionDelaySeconds:0}s, type={mask.maskTypeId}.");
            return true;
        }

        /// <summary>
        /// Runs on the server independently of Consumed, so the server holds its own record before
        /// any kill request for this mask can be honoured.
        /// </summary>
        internal void RegisterServerConsumedMask(ulong maskId, HauntedMaskItem mask)
        {
            if (_network == null || !_network.IsServer || !RaptorMaskRules.IsNativeMaskType(mask.maskTypeId) ||
                mask.mimicEnemy == null || _serverMasks.ContainsKey(maskId)) return;
            _serverMasks[maskId] = new ServerRecord { MaskType = (byte)mask.maskTypeId, EnemyType = mask.mimicEnemy };
            RaptorPlugin.Log.LogInfo($"[MaskCorruption] server registered consumed native mask {maskId}, type={mask.maskTypeId}.");
        }

        internal void Tick()
        {
            if (!_ready || AI == null || AI.isEnemyDead) return;
            if (_localKillMask != ulong.MaxValue)
            {
                // The window opened by a KillVictim message lasts four seconds; once it passes,
                // the pending local kill is dropped and the owner's resent request must re-arm it.
                if (Time.time > _localKillRetryUntil) { _localKillMask = _localKillVictim = ulong.MaxValue; }
                else TryKillLocal(_localKillMask, _localKillVictim);
            }
            // Iterates over a copy because successful entries are removed from the dictionary
            // during the loop; this runs on every peer, before the owner-only section.
            foreach (var pending in new List<KeyValuePair<ulong, (ulong Victim, ulong Enemy, byte Type, int Suit, bool Outside)>>(_configurePending))
                if (ConfigureMasked(pending.Value.Enemy, pending.Value.Victim, pending.Value.Type, pending.Value.Suit, pending.Value.Outside)) _configurePending.Remove(pending.Key);
            if (!AI.IsOwner) return;

            foreach (Candidate c in new List<Candidate>(_candidates.Values))
            {
                if (c.Ready)
                {
                    // A spawn request with no reply after five seconds is made eligible again,
                    // since ReadyCount and the release methods skip candidates that are still
                    // Spawning.
                    if (c.Spawning && Time.time - c.LastRequest >= SpawnRetrySeconds)
                    {
                        c.Spawning = false;
                        RaptorPlugin.Log.LogWarning($"[MaskCorruption] no Masked spawn acknowledgement for mask={c.MaskId}; " +
                            "retained pending enemy for a later regurgitation.");
                    }
                    continue;
                }

                if (!c.Requested)
                {
                    PlayerControllerB victimAtDeathTime = AI.Stomach.FindPlayer(c.VictimId);
                    if (Time.time < c.DeathAt) continue;
                    // Checked once, when the delay ends: if the victim has left the stomach or
                    // died, the candidate and its reservation are dropped.
                    if (!RaptorMaskRules.CanKill(Time.time, c.DeathAt, AI.Stomach.IsSwallowed(c.VictimId),
                        victimAtDeathTime != null && victimAtDeathTime.isPlayerControlled && !victimAtDeathTime.isPlayerDead))
                    { CancelCandidate(c, "victim escaped or was already dead before corruption"); continue; }
                    c.Requested = true;
                }
                // The 15-second limit counts from DeathAt, so it covers every retry since the
                // first request.
                if (Time.time - c.DeathAt > KillRequestTimeout)
                {
                    CancelCandidate(c, "player-owned native death did not confirm");
                    continue;
                }
                // LastRequest starts at zero, so the first request goes out at once and later ones
                // at most every 1.25 seconds.
                if (Time.time - c.LastRequest < RetrySeconds) continue;
                c.LastRequest = Time.time;
                // A host that owns the raptor calls the server path directly; other owners send
                // KillRequest over the network.
                if (_network != null && _network.IsServer) ServerRequestKill(c.MaskId, c.VictimId);
                else Send(NetworkManager.ServerClientId, KillRequest, c.MaskId, c.VictimId);
            }
        }

        private void CancelCandidate(Candidate c, string reason)
        {
            _candidates.Remove(c.MaskId);
            _reservedVictims.Remove(c.VictimId);
            RaptorPlugin.Log.LogWarning($"[MaskCorruption] canceled mask={c.MaskId}, victim={c.VictimId}: {reason}");
        }

        private void ServerRequestKill(ulong maskId, ulong victimId)
        {
            // Nothing happens unless the server registered this mask, the death is not yet
            // confirmed and no other victim is bound to it; a repeat for the same victim passes
            // and resends the kill order.
            if (_network == null || !_network.IsServer || AI.isEnemyDead || !_serverMasks.TryGetValue(maskId, out ServerRecord r) ||
                r.DeathConfirmed || (r.KillRequested && r.VictimId != victimId)) return;
            PlayerControllerB victim = AI.Stomach.FindPlayer(victimId);
            if (victim == null || !victim.isPlayerControlled || victim.isPlayerDead || !AI.Stomach.IsSwallowed(victimId)) return;
            r.VictimId = victimId; r.KillRequested = true;
            // The kill always runs on the victim's own client; when that is the host it runs in
            // place, otherwise KillVictim goes to that client only if it is still connected.
            if (victim.actualClientId == NetworkManager.ServerClientId) TryKillLocal(maskId, victimId);
            else if (_network.ConnectedClients.ContainsKey(victim.actualClientId)) Send(victim.actualClientId, KillVictim, maskId, victimId);
        }

        private void TryKillLocal(ulong maskId, ulong victimId)
        {
            if (_network == null || !_network.IsListening) return;
            PlayerControllerB local = StartOfRound.Instance?.localPlayerController;
            // Only the client that owns the victim's player controller acts; any other peer
            // returns.
            if (local == null || local.playerClientId != victimId || !local.IsOwner) return;
            // Dead already means nothing left to retry, so the pending state is cleared without an
            // acknowledgement.
            if (local.isPlayerDead) { _localKillMask = ulong.MaxValue; return; }
            if (!AI.Stomach.IsSwallowed(victimId)) return;
            // Cleared before the kill attempt, so a player who survives it is not retried locally;
            // the owner's periodic request re-arms it through the server.
            _localKillMask = ulong.MaxValue;
            AI.Stomach.PrepareMaskDeath(victimId);
            local.KillPlayer(Vector3.zero, false, CauseOfDeath.Unknown, 0, default(Vector3), false);
            if (!local.isPlayerDead)
            { RaptorPlugin.Log.LogWarning($"[MaskCorruption] player={victimId} resisted native death; server will retry."); return; }
            AI.Stomach.SuppressDigestedBody(victimId);
            // The host confirms directly; any other victim client sends KillAck back to the
            // server.
            if (_network.IsServer) ServerConfirmDeath(maskId, victimId); else Send(NetworkManager.ServerClientId, KillAck, maskId, victimId);
            RaptorPlugin.Log.LogInfo($"[MaskCorruption] native player death confirmed locally: victim={victimId}, mask={maskId}.");
        }

        private void ServerConfirmDeath(ulong maskId, ulong victimId)
        {
            if (_network == null || !_network.IsServer || !_serverMasks.TryGetValue(maskId, out ServerRecord r) ||
                !r.KillRequested || r.VictimId != victimId) return;
            // Makes repeated acknowledgements harmless, so Confirmed reaches the owner at most
            // once per mask.
            if (r.DeathConfirmed) return;
            r.DeathConfirmed = true;
            if (AI.IsOwner) OwnerConfirmDeath(maskId, victimId);
            else Send(AI.OwnerClientId, Confirmed, maskId, victimId);
            RaptorPlugin.Log.LogInfo($"[MaskCorruption] server confirmed victim={victimId}; native Masked held for regurgitation.");
        }

        private void OwnerConfirmDeath(ulong maskId, ulong victimId)
        {
            // The Ready check makes a duplicate Confirmed a no-op.
            if (!AI.IsOwner || !_candidates.TryGetValue(maskId, out Candidate c) || c.VictimId != victimId || c.Ready) return;
            // The reservation is released and the victim leaves the living roster, so later counts
            // of living occupants no longer include them.
            c.Ready = true; _reservedVictims.Remove(victimId); AI.Stomach.RemoveCorruptedCaptive(victimId);
            RaptorPlugin.Log.LogInfo($"[MaskCorruption] victim={victimId} removed from living roster; " +
                $"masked candidate queued mask={maskId}, pending={ReadyCount}.");
        }

        internal bool TryReplaceRegurgitatedPlayer()
        {
            if (!AI.IsOwner || ReadyCount == 0) return false;
            // A ready mask is always ejected when no living player remains; otherwise the roll
            // decides, e.g. roll 0.3 < 0.5 ejects and 0.7 does not.
            if (!RaptorMaskRules.EjectMasked(ReadyCount, AI.Stomach.LivingOccupants, UnityEngine.Random.value)) return false;
            // Takes the first eligible candidate in dictionary order and spawns only one per call.
            foreach (Candidate c in _candidates.Values) if (c.Ready && !c.Spawning) { RequestSpawn(c); return true; }
            return false;
        }

        internal bool ReleaseOneReady(int readyIndex = 0)
        {
            if (!AI.IsOwner || readyIndex < 0) return false;
            foreach (Candidate c in _candidates.Values)
            {
                if (!c.Ready || c.Spawning) continue;
                // readyIndex counts only eligible candidates: with index 1, the first eligible one
                // is skipped and the second is spawned.
                if (readyIndex-- == 0) { RequestSpawn(c); return true; }
            }
            return false;
        }

        internal void EjectAllMasked()
        {
            if (!AI.IsOwner) return;
            // Iterates a copy because the host path through ServerSpawnMasked removes candidates
            // while the loop runs.
            foreach (Candidate c in new List<Candidate>(_candidates.Values)) if (c.Ready && !c.Spawning) RequestSpawn(c);
        }

        private void RequestSpawn(Candidate c)
        {
            // Spawning is set first so ReadyCount drops at once, and LastRequest starts the
            // five-second acknowledgement timer checked in Tick.
            c.Spawning = true; c.LastRequest = Time.time;
            if (_network != null && _network.IsServer) ServerSpawnMasked(c.MaskId, c.VictimId);
            else Send(NetworkManager.ServerClientId, SpawnRequest, c.MaskId, c.VictimId);
            RaptorPlugin.Log.LogInfo($"[MaskCorruption] regurgitation ejecting pending native Masked: mask={c.MaskId}, victim={c.VictimId}.");
        }

        private void ServerSpawnMasked(ulong maskId, ulong victimId)
        {
            if (_network == null || !_network.IsServer || AI.isEnemyDead || !_serverMasks.TryGetValue(maskId, out ServerRecord r) ||
                !r.DeathConfirmed || r.VictimId != victimId) return;
            // A repeat request after a spawn already happened only resends the configuration and
            // clears the owner's candidate.
            if (r.Spawned)
            {
                SendConfigurationToPeers(maskId, r.SpawnedNetworkId, victimId, r.MaskType, AI.Stomach.FindPlayer(victimId)?.currentSuitID ?? 0, AI.isOutside);
                if (AI.IsOwner) _candidates.Remove(maskId);
                return;
            }
            RoundManager round = RoundManager.Instance;
            if (round == null || r.EnemyType == null) return;
            // Tries a point 1.5 m ahead of the mouth point, falls back to the raptor's own
            // position, and searches 7 m around each with the enemy type's area mask.
            Vector3 request = AI.FeedItemMouthPoint + AI.transform.forward * 1.5f;
            int mask = round.GetLayermaskForEnemySizeLimit(r.EnemyType, false, -1);
            if (!NavMesh.SamplePosition(request, out NavMeshHit hit, 7f, mask) && !NavMesh.SamplePosition(AI.transform.position, out hit, 7f, mask))
            {
                RaptorPlugin.Log.LogWarning($"[MaskCorruption] no NavMesh position for Masked from Raptor={AI.NetworkObjectId}; " +
                    $"retaining mask={maskId} to retry when regurgitation resumes.");
                return;
            }
            NetworkObjectReference reference = round.SpawnEnemyGameObject(hit.position, AI.transform.eulerAngles.y, -1, r.EnemyType);
            // Failure leaves Spawned false, so a later regurgitation can retry the spawn.
            if (!reference.TryGet(out NetworkObject net, null) || net == null || !net.IsSpawned || net.GetComponent<MaskedPlayerEnemy>() == null)
            { RaptorPlugin.Log.LogWarning($"[MaskCorruption] native spawn failed for mask={maskId}."); return; }
            // Recorded before configuring, so any repeated request takes the resend branch above.
            r.Spawned = true; r.SpawnedNetworkId = net.NetworkObjectId;
            PlayerControllerB victim = AI.Stomach.FindPlayer(victimId);
            int suit = victim != null ? victim.currentSuitID : 0;
            // The server configures its own copy here; clients receive the same values through
            // SendConfigurationToPeers.
            ConfigureMasked(net.NetworkObjectId, victimId, r.MaskType, suit, AI.isOutside);
            SendConfigurationToPeers(maskId, net.NetworkObjectId, victimId, r.MaskType, suit, AI.isOutside);
            if (AI.IsOwner) _candidates.Remove(maskId);
            RaptorPlugin.Log.LogInfo($"[MaskCorruption] native Masked spawned by server: enemy={net.NetworkObjectId}, " +
                $"victim={victimId}, maskType={r.MaskType}, suit={suit}, position={hit.position}.");
        }

        private void SendConfigurationToPeers(ulong maskId, ulong enemyId, ulong victimId, byte type, int suit, bool outside)
        {
            if (_network == null || !_network.IsServer) return;
            foreach (ulong peer in _network.ConnectedClientsIds) if (peer != NetworkManager.ServerClientId)
                Send(peer, SpawnConfigured, maskId, victimId, enemyId, type, outside ? -suit - 1 : suit);
        }

        /// <summary>
        /// Returns false when the enemy is not yet spawned on this peer or lacks MaskedPlayerEnemy,
        /// which makes the caller queue it for a retry.
        /// </summary>
        private bool ConfigureMasked(ulong netId, ulong playerId, byte maskType, int rawSuit, bool outside)
        {
            if (_network == null || !_network.SpawnManager.SpawnedObjects.TryGetValue(netId, out NetworkObject net)) return false;
            MaskedPlayerEnemy masked = net.GetComponent<MaskedPlayerEnemy>();
            if (masked == null) return false;
            PlayerControllerB player = AI.Stomach.FindPlayer(playerId);
            masked.mimickingPlayer = player;
            masked.allowSpawningWithoutPlayer = player == null;
            masked.SetMaskType(maskType);
            masked.SetEnemyOutside(outside);
            if (player != null)
            {
                // Links the victim's player controller to the new enemy and hides the victim's
                // corpse if one exists.
                player.redirectToEnemy = masked;
                if (player.deadBody != null) player.deadBody.DeactivateBody(false);
            }
            // Negative values are clamped to zero, and a failing SetSuit is logged and does not
            // stop the rest of the setup.
            try { masked.SetSuit(Math.Max(0, rawSuit)); } catch (Exception e) { RaptorPlugin.Log.LogWarning("[MaskCorruption] native mimic suit unavailable: " + RaptorPrivacy.Error(e)); }
            masked.SetVisibilityOfMaskedEnemy();
            return true;
        }

        private void Send(ulong recipient, byte op, ulong maskId, ulong victimId,
            ulong enemyId = ulong.MaxValue, byte maskType = 0, int suit = 0)
        {
            if (_network == null || !_network.IsListening) return;
            using var raw = new MemoryStream(PacketBytes);
            // leaveOpen keeps the MemoryStream usable for ToArray after the writer is disposed and
            // flushed.
            using (var w = new BinaryWriter(raw, Encoding.UTF8, true))
            {
                w.Write(WireVersion); w.Write(op); w.Write(maskId); w.Write(victimId);
                w.Write(enemyId); w.Write(maskType); w.Write(suit);
            }
            using (var writer = new FastBufferWriter(PacketBytes, Allocator.Temp))
            {
                // The staged bytes are copied one by one into a writer sized to exactly
                // PacketBytes.
                foreach (byte b in raw.ToArray()) writer.WriteByteSafe(b);
                _network.CustomMessagingManager.SendNamedMessage(_channel, recipient, writer, NetworkDelivery.Reliable);
            }
        }

        private void Receive(ulong sender, FastBufferReader reader)
        {
            // Any payload whose remaining length is not exactly 31 bytes is ignored before
            // anything is read.
            if (!_ready || _network == null || !_network.IsListening || reader.Length - reader.Position != PacketBytes) return;
            try
            {
                var data = new byte[PacketBytes];
                for (int i = 0; i < data.Length; i++) reader.ReadByteSafe(out data[i]);
                using (var b = new BinaryReader(new MemoryStream(data, false)))
                {
                    if (b.ReadByte() != WireVersion) return;
                    byte op = b.ReadByte(); ulong mask = b.ReadUInt64(); ulong victim = b.ReadUInt64();
                    ulong enemy = b.ReadUInt64(); byte type = b.ReadByte(); int suit = b.ReadInt32();
                    // The sentinel value is never a valid mask or victim id, so such packets are
                    // dropped.
                    if (mask == ulong.MaxValue || victim == ulong.MaxValue) return;
                    if (_network.IsServer)
                    {
                        // The server accepts kill and spawn requests only from the raptor's owner,
                        // and only when it is not the owner itself; KillAck is accepted only from
                        // the client that controls the named victim.
                        if (op == KillRequest && sender == AI.OwnerClientId && !AI.IsOwner) ServerRequestKill(mask, victim);
                        else if (op == KillAck && _serverMasks.TryGetValue(mask, out ServerRecord ack) &&
                            ack.KillRequested && ack.VictimId == victim && AI.Stomach.FindPlayer(victim)?.actualClientId == sender) ServerConfirmDeath(mask, victim);
                        else if (op == SpawnRequest && sender == AI.OwnerClientId && !AI.IsOwner) ServerSpawnMasked(mask, victim);
                        // The server never falls through to the client-side handling below.
                        return;
                    }
                    // Clients act only on messages from the server.
                    if (sender != NetworkManager.ServerClientId) return;
                    if (op == KillVictim)
                    {
                        // Opens a four-second window during which Tick keeps trying the local
                        // kill, e.g. if the victim is not yet marked as swallowed.
                        _localKillMask = mask; _localKillVictim = victim; _localKillRetryUntil = Time.time + 4f;
                        TryKillLocal(mask, victim);
                    }
                    else if (op == Confirmed) OwnerConfirmDeath(mask, victim);
                    else if (op == SpawnConfigured && enemy != ulong.MaxValue && RaptorMaskRules.IsNativeMaskType(type))
                    {
                        bool outside = suit < 0; int rawSuit = outside ? -(suit + 1) : suit;
                        if (!ConfigureMasked(enemy, victim, type, rawSuit, outside)) _configurePending[mask] = (victim, enemy, type, rawSuit, outside);
                        // Reaching the owner as a spawn notice, this ends that mask's candidate so
                        // it is not spawned again.
                        if (AI.IsOwner && _candidates.TryGetValue(mask, out Candidate deferred)) _candidates.Remove(mask);
                    }
                }
            }
            catch (Exception e) when (e is EndOfStreamException || e is OverflowException)
            { RaptorPlugin.Log.LogWarning("[MaskCorruption] rejected malformed message."); }
        }

        private void OnDisable()
        {
            // Unregisters the per-raptor channel and wipes all state, so a re-enabled component
            // must call Initialize again.
            if (_network != null && _ready && _network.CustomMessagingManager != null) _network.CustomMessagingManager.UnregisterNamedMessageHandler(_channel);
            _network = null; _ready = false; _candidates.Clear(); _reservedVictims.Clear(); _serverMasks.Clear(); _configurePending.Clear();
        }
    }

    internal static class RaptorMaskRules
    {
        internal const float CorruptionDelaySeconds = 5f;
        internal const float MaskedRegurgitationChance = .5f;

        /// <summary>
        /// Only these two mask type ids are eligible for corruption.
        /// </summary>
        internal static bool IsNativeMaskType(int maskTypeId) { return maskTypeId == 4 || maskTypeId == 5; }
        internal static bool CanCorrupt(int livingUnreserved, bool validMask) { return livingUnreserved > 0 && validMask; }
        internal static bool CanKill(float now, float scheduledAt, bool stillSwallowed, bool alive)
        { return now >= scheduledAt && stillSwallowed && alive; }
        internal static bool EjectMasked(int readyMasked, int remainingLiving, float roll)
        { return readyMasked > 0 && (remainingLiving == 0 || roll < MaskedRegurgitationChance); }
    }
}
