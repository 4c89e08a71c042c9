/*
 * Coordinates a one-shot wedding-ring activation for one Raptor over a named custom message
 * channel unique to that Raptor's network object id. The owner starts activation from a gulped
 * ring. A server owner claims the round slot at once, while a client owner records a pending
 * request, sends it to the server, and waits for a grant or deny. The server checks that the
 * sender is the owner, then resolves the request or briefly parks it, and replies. Once active,
 * the owner keeps following the feeder and rebroadcasts a revisioned state, which the server
 * validates and relays to other clients; the owner cancels when the target is gone.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LethalRaptor
{
    // Wedding state originates at the Raptor owner and is relayed by the server. The server grants at most
    // one ring activation per moon; an accepted grant starts a persistent protective wedding follow.
    public sealed class RaptorWeddingRing : MonoBehaviour
    {
        /// <summary>
        /// Version is the first byte of every message and the opcode the second; Receive drops any
        /// message whose first byte differs from Version.
        /// </summary>
        private const byte Version = 1, RequestOp = 1, GrantOp = 2, DenyOp = 3, StateOp = 4, CancelPendingOp = 5;
        public RaptorAI AI;
        private NetworkManager _network;
        private string _channel = "";
        private bool _ready, _active;
        /// <summary>
        /// ulong.MaxValue is the "none" sentinel for the protected target and for the owner's
        /// single pending request; a request is pending exactly when _waitingItem is not the
        /// sentinel.
        /// </summary>
        private ulong _targetId = ulong.MaxValue, _waitingItem = ulong.MaxValue, _waitingFeeder = ulong.MaxValue;
        /// <summary>
        /// Only SendState on the owner raises this counter; receivers drop states with a lower
        /// revision, and periodic rebroadcasts reuse the current value.
        /// </summary>
        private uint _revision;
        private float _nextResendAt;
        private const float ResendSeconds = 6f;
        private const float ClaimGraceSeconds = 4f;
        /// <summary>
        /// Time.time at which the pending request was sent; Tick compares it against
        /// OwnerClaimTimeoutSeconds.
        /// </summary>
        private float _waitingAt;
        /// <summary>
        /// This is longer than the server's 4 s ClaimGraceSeconds, so the owner keeps waiting past
        /// the point where the server denies a parked request.
        /// </summary>
        private const float OwnerClaimTimeoutSeconds = 8f;
        /// <summary>
        /// Server-side requests that arrived before the server saw the ring stored, keyed by item
        /// id; Tick resolves each one once the ring shows up, or denies it after ClaimGraceSeconds.
        /// </summary>
        private readonly Dictionary<ulong, PendingClaim> _hostPending = new Dictionary<ulong, PendingClaim>();

        /// <summary>
        /// Requires Initialize to have succeeded; a dead Raptor reports inactive even while _active
        /// is still set.
        /// </summary>
        internal bool Active => _ready && _active && !AI.isEnemyDead;
        internal ulong TargetId => _targetId;
        internal bool Protects(ulong playerId) => RaptorWeddingRingRules.IsProtected(Active, _targetId, playerId);

        /// <summary>
        /// Must run after AI is assigned. Without a NetworkManager the component stays not ready,
        /// and every other entry point returns early. The channel name embeds the network object id
        /// so that each Raptor gets its own handler.
        /// </summary>
        internal void Initialize()
        {
            _network = AI.NetworkManager;
            if (_network == null) return;
            _channel = "LethalRaptor.WeddingRing.v1." + AI.NetworkObjectId;
            _network.CustomMessagingManager.RegisterNamedMessageHandler(_channel, Receive);
            _network.OnClientConnectedCallback += Connected;
            _ready = true;
        }

        /// <summary>
        /// Returns true when activation either happened (server owner) or a request went to the
        /// server (client owner). It returns false for any blocking Raptor state, a sentinel id, an
        /// item that is not a stored wedding ring, an existing activation or pending request, or a
        /// dead or uncontrolled feeder.
        /// </summary>
        internal bool TryActivateFromGulp(ulong itemId, ulong feederId)
        {
            if (!_ready || _network == null || !AI.IsOwner || AI.isEnemyDead || AI.IsRaging ||
                AI.IsHumanTasteActive || AI.IsJetpackFlying || AI.IsFlashStunned || !_network.IsListening ||
                itemId == ulong.MaxValue || feederId == ulong.MaxValue || !AI.ItemEating.IsStoredWeddingRing(itemId))
                return false;
            // Only one activation or pending request can exist at a time, so a second ring eaten
            // in the meantime is refused here.
            if (Active || _waitingItem != ulong.MaxValue) return false;
            PlayerControllerB feeder = AI.Stomach.FindPlayer(feederId);
            if (feeder == null || feeder.isPlayerDead || !feeder.isPlayerControlled) return false;
            // A server owner claims the round slot directly; a client owner must ask the server
            // and receives its answer later in Receive.
            if (_network.IsServer)
            {
                if (!RaptorWeddingRingRound.TryClaim(AI.NetworkObjectId, itemId, feederId)) return false;
                Activate(feederId, itemId);
            }
            else
            {
                _waitingItem = itemId; _waitingFeeder = feederId; _waitingAt = Time.time;
                SendRequest(itemId, feederId);
            }
            return true;
        }

        /// <summary>
        /// Clears any pending request, sets the feeder as target, starts the follow and broadcasts
        /// a new revision. It runs directly on a server owner, or on a client owner when a matching
        /// GrantOp arrives.
        /// </summary>
        private void Activate(ulong feederId, ulong itemId)
        {
            if (!AI.IsOwner || AI.isEnemyDead) return;
            _waitingItem = _waitingFeeder = ulong.MaxValue;
            _active = true; _targetId = feederId;
            AI.TryResumeWeddingFollowing(feederId); SendState();
            RaptorPlugin.Log.LogInfo($"[WeddingRing] ACTIVATE Raptor={AI.NetworkObjectId}; feeder={feederId}, originalRing={itemId}; " +
                "persistent follow, one activation per moon.");
        }

        /// <summary>
        /// Owner only, and handles both states. A pending request is dropped locally and the server
        /// is told to forget its parked copy. An active state is switched off and broadcast.
        /// Nothing here releases the round claim.
        /// </summary>
        internal void Cancel(string cause)
        {
            if (!AI.IsOwner) return;
            if (_waitingItem != ulong.MaxValue)
            {
                ulong item = _waitingItem, feeder = _waitingFeeder;
                _waitingItem = _waitingFeeder = ulong.MaxValue;
                // Recipient 0 is NetworkManager.ServerClientId, so this reaches the server, which
                // removes the matching entry from _hostPending.
                SendBytes(0, CancelPendingOp, item, feeder);
                RaptorPlugin.Log.LogInfo($"[WeddingRing] pending ring {item} abandoned due to {cause}.");
            }
            if (!_active) return;
            _active = false; _targetId = ulong.MaxValue; AI.StopWeddingFollowing(); SendState();
            RaptorPlugin.Log.LogInfo($"[WeddingRing] CANCEL Raptor={AI.NetworkObjectId}; reason={cause}; " +
                "this moon's activation remains spent.");
        }

        /// <summary>
        /// Per-frame driver. It updates the blush on every peer and lets the server resolve parked
        /// requests. On the owner it also handles request timeout, target loss, follow refresh and
        /// a state rebroadcast every ResendSeconds.
        /// </summary>
        internal void Tick()
        {
            if (!_ready || AI == null || _network == null) return;
            AI.PupilEffect?.SetBlush(Active);
            if (_network.IsServer && _hostPending.Count > 0)
            {
                // Iterates over a copy because entries are removed inside the loop, and removing
                // from a Dictionary while enumerating it throws.
                List<KeyValuePair<ulong, PendingClaim>> entries = new List<KeyValuePair<ulong, PendingClaim>>(_hostPending);
                foreach (System.Collections.Generic.KeyValuePair<ulong, PendingClaim> entry in entries)
                {
                    if (AI.ItemEating.IsStoredWeddingRing(entry.Key))
                    {
                        ResolveHostRequest(entry.Value.Sender, entry.Key, entry.Value.Feeder);
                        _hostPending.Remove(entry.Key);
                    }
                    else if (Time.time - entry.Value.At > ClaimGraceSeconds)
                    {
                        // A request parked longer than ClaimGraceSeconds without the ring
                        // appearing is denied; for example, one parked at t=10 is denied on the
                        // first tick after t=14.
                        SendDecision(entry.Value.Sender, DenyOp, entry.Key, entry.Value.Feeder);
                        _hostPending.Remove(entry.Key);
                    }
                }
            }
            if (!AI.IsOwner) return;
            // With no answer after 8 s the owner falls back to ordinary feeding, just as it does
            // on a deny.
            if (_waitingItem != ulong.MaxValue && Time.time - _waitingAt >= OwnerClaimTimeoutSeconds)
            {
                RaptorPlugin.Log.LogWarning("[WeddingRing] server grant timed out; ordinary feeding restored.");
                RejectPending(_waitingItem, _waitingFeeder);
            }
            if (!Active) return;
            PlayerControllerB target = AI.Stomach.FindPlayer(_targetId);
            // The target is rechecked every tick; a missing, dead or uncontrolled player cancels
            // the wedding.
            if (target == null || !target.isPlayerControlled || target.isPlayerDead)
            {
                Cancel("protected player died, disconnected or disappeared");
                return;
            }
            AI.TryResumeWeddingFollowing(_targetId);
            // Rebroadcasts without raising the revision, so receivers treat it as a repeat of the
            // state they already hold.
            if (_network.IsListening && Time.time >= _nextResendAt)
            {
                _nextResendAt = Time.time + ResendSeconds;
                BroadcastState();
            }
        }

        /// <summary>
        /// Ignores answers for any request other than the current one. It restores normal
        /// post-feeding behaviour: a random satisfied state and, if the feeder still exists, a hunt
        /// toward them.
        /// </summary>
        private void RejectPending(ulong itemId, ulong feederId)
        {
            if (_waitingItem != itemId || _waitingFeeder != feederId) return;
            _waitingItem = _waitingFeeder = ulong.MaxValue;
            PlayerControllerB feeder = AI.Stomach.FindPlayer(feederId);
            AI.SetSatisfiedRandom();
            if (feeder != null) AI.TryStartOrRefreshHuntAfterFeeding(feeder);
            RaptorPlugin.Log.LogInfo($"[WeddingRing] ring {itemId} retained as ordinary scrap; round activation unavailable.");
        }

        /// <summary>
        /// Always addressed to client 0, the server.
        /// </summary>
        private void SendRequest(ulong item, ulong player)
        {
            if (_network == null || !_network.IsListening) return;
            SendBytes(0UL, RequestOp, item, player);
        }

        /// <summary>
        /// Grants only when the sender is the Raptor's owner, the server sees the ring stored, the
        /// feeder is alive and controlled, the Raptor is alive, and RaptorWeddingRingRound.TryClaim
        /// succeeds; every other path falls through to a deny.
        /// </summary>
        private void ResolveHostRequest(ulong sender, ulong item, ulong feeder)
        {
            if (_network != null && _network.IsServer && sender == AI.OwnerClientId &&
                AI.ItemEating.IsStoredWeddingRing(item))
            {
                PlayerControllerB player = AI.Stomach.FindPlayer(feeder);
                if (player != null && !player.isPlayerDead && player.isPlayerControlled && !AI.isEnemyDead &&
                    RaptorWeddingRingRound.TryClaim(AI.NetworkObjectId, item, feeder))
                {
                    SendDecision(sender, GrantOp, item, feeder);
                    RaptorPlugin.Log.LogInfo($"[WeddingRing] server GRANT Raptor={AI.NetworkObjectId}; ring={item}; player={feeder}.");
                    return;
                }
            }
            SendDecision(sender, DenyOp, item, feeder);
        }

        private void SendDecision(ulong to, byte kind, ulong item, ulong feeder)
        {
            SendBytes(to, kind, item, feeder);
        }

        /// <summary>
        /// Request, grant, deny and cancel share one 18-byte layout: version and opcode bytes, then
        /// item and player as 8-byte little-endian values written by BinaryWriter. The bytes are
        /// copied one by one into a FastBufferWriter sized exactly 18. Receive tells this layout
        /// apart from the 15-byte state layout by length alone.
        /// </summary>
        private void SendBytes(ulong to, byte opcode, ulong item, ulong player)
        {
            if (_network == null || !_network.IsListening) return;
            using (MemoryStream ms = new MemoryStream(2 + sizeof(ulong) * 2))
            using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8, true))
            { w.Write(Version); w.Write(opcode); w.Write(item); w.Write(player);
                using (FastBufferWriter buffer = new FastBufferWriter(2 + sizeof(ulong) * 2, Allocator.Temp))
                { foreach (byte b in ms.ToArray()) buffer.WriteByteSafe(b);
                    _network.CustomMessagingManager.SendNamedMessage(_channel, to, buffer, NetworkDelivery.Reliable); } }
        }

        /// <summary>
        /// Owner only; each call raises the revision and pushes the next periodic resend
        /// ResendSeconds into the future.
        /// </summary>
        private void SendState()
        {
            if (!_ready || _network == null || !_network.IsListening || !AI.IsOwner) return;
            _revision++;
            _nextResendAt = Time.time + ResendSeconds;
            BroadcastState();
        }
        /// <summary>
        /// A server owner sends to every connected client except itself; a client owner sends only
        /// to the server, which relays the state in Receive.
        /// </summary>
        private void BroadcastState()
        {
            if (_network == null || !_network.IsListening) return;
            if (_network.IsServer)
            {
                foreach (ulong client in _network.ConnectedClientsIds)
                    if (client != NetworkManager.ServerClientId) SendStateTo(client);
            }
            else SendStateTo(NetworkManager.ServerClientId);
        }
        /// <summary>
        /// The state layout is 15 bytes: version, StateOp, a 4-byte revision, a 1-byte active flag
        /// and an 8-byte target.
        /// </summary>
        private void SendStateTo(ulong to)
        {
            if (_network == null || !_network.IsListening) return;
            using (MemoryStream ms = new MemoryStream(2 + sizeof(uint) + sizeof(byte) + sizeof(ulong)))
            using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8, true))
            { w.Write(Version); w.Write(StateOp); w.Write(_revision); w.Write(_active); w.Write(_targetId);
                using (FastBufferWriter buffer = new FastBufferWriter(2 + sizeof(uint) + sizeof(byte) + sizeof(ulong), Allocator.Temp))
                { foreach (byte b in ms.ToArray()) buffer.WriteByteSafe(b);
                    _network.CustomMessagingManager.SendNamedMessage(_channel, to, buffer, NetworkDelivery.Reliable); } }
        }
        /// <summary>
        /// Server only: brings a newly connected client up to date with the current state, skipping
        /// the server and the owner because they already hold it.
        /// </summary>
        private void Connected(ulong client)
        {
            if (!_ready || _network == null || !_network.IsListening || !_network.IsServer ||
                client == NetworkManager.ServerClientId || client == AI.OwnerClientId) return;
            SendStateTo(client);
        }

        /// <summary>
        /// Handles every opcode on the channel. The payload is copied out and reparsed with
        /// BinaryReader. A message is dropped if it is not exactly 15 or 18 bytes, carries a
        /// different version, comes from the wrong sender, or has an opcode that does not fit its
        /// length.
        /// </summary>
        private void Receive(ulong sender, FastBufferReader reader)
        {
            if (!_ready || _network == null || !_network.IsListening) return;
            int length = reader.Length - reader.Position;
            if (length != 2 + sizeof(uint) + sizeof(byte) + sizeof(ulong) &&
                length != 2 + sizeof(ulong) * 2) return;
            try
            {
                byte[] data = new byte[length];
                for (int i = 0; i < length; i++) reader.ReadByteSafe(out data[i]);
                using (BinaryReader r = new BinaryReader(new MemoryStream(data, false)))
                {
                    if (r.ReadByte() != Version) return;
                    byte kind = r.ReadByte();
                    // Server side: a request from the owner is resolved at once if the ring is
                    // already stored here, otherwise it is parked. A repeat request for an item
                    // already parked is ignored, so the first timestamp stands.
                    if (kind == RequestOp && length == 2 + sizeof(ulong) * 2 &&
                        _network.IsServer && sender == AI.OwnerClientId)
                    {
                        ulong itemId = r.ReadUInt64(), feederId = r.ReadUInt64();
                        if (AI.ItemEating.IsStoredWeddingRing(itemId)) ResolveHostRequest(sender, itemId, feederId);
                        else if (!_hostPending.ContainsKey(itemId))
                            _hostPending[itemId] = new PendingClaim { Sender = sender, Feeder = feederId, At = Time.time };
                        return;
                    }
                    // Drops the parked request only if it matches the sender and feeder that
                    // created it.
                    if (kind == CancelPendingOp && length == 2 + sizeof(ulong) * 2 &&
                        _network.IsServer && sender == AI.OwnerClientId)
                    {
                        ulong itemId = r.ReadUInt64(), feederId = r.ReadUInt64();
                        if (_hostPending.TryGetValue(itemId, out PendingClaim pending) &&
                            pending.Sender == sender && pending.Feeder == feederId)
                            _hostPending.Remove(itemId);
                        return;
                    }
                    // Owner side: only a reply from the server that matches the current pending
                    // item and feeder counts; any other reply is ignored.
                    if ((kind == GrantOp || kind == DenyOp) && length == 2 + sizeof(ulong) * 2 &&
                        AI.IsOwner && sender == NetworkManager.ServerClientId)
                    {
                        ulong itemId = r.ReadUInt64(), feederId = r.ReadUInt64();
                        if (_waitingItem != itemId || _waitingFeeder != feederId) return;
                        if (kind == GrantOp) Activate(feederId, itemId);
                        else RejectPending(itemId, feederId);
                        return;
                    }
                    if (kind != StateOp || length != 2 + sizeof(uint) + sizeof(byte) + sizeof(ulong)) return;
                    uint revision = r.ReadUInt32();
                    bool active = r.ReadBoolean();
                    ulong target = r.ReadUInt64();
                    // State sanity rules: revision 0 is never valid and an older revision is
                    // dropped. An active state must carry a real target, and an inactive state
                    // must carry the sentinel.
                    if (revision == 0 || revision < _revision || (active && target == ulong.MaxValue) ||
                        (!active && target != ulong.MaxValue)) return;
                    if (_network.IsServer)
                    {
                        // The server accepts state only from a non-server owner, and accepts an
                        // active state only when RaptorWeddingRingRound.Matches accepts this
                        // Raptor and target.
                        if (AI.IsOwner || sender != AI.OwnerClientId ||
                            (active && !RaptorWeddingRingRound.Matches(AI.NetworkObjectId, target))) return;
                        // The same revision with different content is rejected, so a repeat can
                        // only restate what is held. Example: with revision 3 targeting 5 held, an
                        // incoming 3 targeting 7 is dropped, and an incoming 4 targeting 7 is
                        // applied.
                        if (revision == _revision && (_active != active || _targetId != target)) return;
                        _revision = revision; _active = active; _targetId = target;
                        // Relays the accepted state to every client except the server and the
                        // originating owner.
                        foreach (ulong client in _network.ConnectedClientsIds)
                            if (client != NetworkManager.ServerClientId && client != sender) SendStateTo(client);
                        return;
                    }
                    // Non-owner clients take state only from the server.
                    if (AI.IsOwner || sender != NetworkManager.ServerClientId) return;
                    if (revision == _revision && (_active != active || _targetId != target)) return;
                _revision = revision; _active = active; _targetId = target;
                }
            }
            catch (System.Exception ex) when (ex is EndOfStreamException || ex is System.OverflowException)
            { RaptorPlugin.Log.LogWarning("[WeddingRing] malformed network message ignored."); }
        }
        /// <summary>
        /// Unsubscribes and unregisters the channel, then resets local state so the blush clears
        /// and parked requests are forgotten.
        /// </summary>
        private void OnDisable()
        {
            if (_ready && _network != null)
            { _network.OnClientConnectedCallback -= Connected; _network.CustomMessagingManager?.UnregisterNamedMessageHandler(_channel); }
            _ready = false; _active = false; AI?.PupilEffect?.SetBlush(false);
            _hostPending.Clear();
        }

        /// <summary>
        /// Server-side record of a parked request: who sent it, for which feeder, and when it
        /// arrived.
        /// </summary>
        private struct PendingClaim
        {
            internal ulong Sender;
            internal ulong Feeder;
            internal float At;
        }
    }

    internal static class RaptorWeddingRingRules
    {
        /// <summary>
        /// Trims the name and compares it case-insensitively against two accepted names; null
        /// yields false.
        /// </summary>
        internal static bool IsWeddingRing(string name)
        {
            string normalized = name?.Trim();
            return string.Equals(normalized, "Ring", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "Wedding ring", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The sentinel id never counts as protected, even when it is passed as the candidate.
        /// </summary>
        internal static bool IsProtected(bool active, ulong protectedId, ulong candidateId)
        {
            return active && protectedId != ulong.MaxValue && protectedId == candidateId;
        }
    }
}
