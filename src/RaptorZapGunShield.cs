/*
 * Lets a Raptor whose item store holds a spawned, unheld PatcherTool absorb player hits, play a
 * counter-shock effect, and make the attacker drop a held shovel. TryBlockHit returns the block
 * decision, and only on the server does it also call AuthorizeHit. AuthorizeHit numbers the event,
 * plays it, and sends a fixed 34-byte packet to every other client over a channel unique to this
 * Raptor. Receive validates that packet before replaying the effect, and the peer whose local
 * player struck queues the weapon id for Update to discard through the game's own inventory call.
 * Initialize must run before messages flow, and OnDisable unregisters the channel and clears
 * state.
 */
using GameNetcodeStuff;
using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LethalRaptor
{
    public sealed class RaptorZapGunShield : MonoBehaviour
    {
        public RaptorAI AI;

        private const byte Version = 1;
        private const byte CounterShockOp = 1;
        /// <summary>
        /// Send and Receive both use these offsets: op at 0, version at 1, sequence at 2 to 5,
        /// player at 6 to 13, weapon at 14 to 21, and position x, y, z at 22, 26 and 30, for 34
        /// bytes in total.
        /// </summary>
        private const int PacketSize = 1 + 1 + 4 + 8 + 8 + 12; // op version seq attacker weapon position
        private string _channel = "";
        private NetworkManager _net;
        private bool _ready;
        private uint _sequence;
        /// <summary>
        /// This is the highest sequence a client has accepted; it starts at 0, and because Receive
        /// always rejects sequence 0, the first usable server sequence is 1.
        /// </summary>
        private uint _lastClientSequence;
        /// <summary>
        /// ulong.MaxValue means no drop is pending; the same value travels in packets when the
        /// attacker held no spawned shovel.
        /// </summary>
        private ulong _pendingWeapon = ulong.MaxValue;
        private float _dropExpiresAt;
        /// <summary>
        /// Update compares against this frame so the drop never runs in the frame that queued it.
        /// </summary>
        private int _dropQueuedAtFrame;

        /// <summary>
        /// AI must be assigned first; with no NetworkManager the shield stays unready, so
        /// TryBlockHit still blocks but never broadcasts.
        /// </summary>
        internal void Initialize()
        {
            _net = AI.NetworkManager;
            if (_net == null) return;
            // The channel carries the network object id, so each Raptor listens
            // on its own channel.
            _channel = "LethalRaptor.ZapShield.v1." + AI.NetworkObjectId;
            _net.CustomMessagingManager.RegisterNamedMessageHandler(_channel, Receive);
            _ready = true;
        }

        /// <summary>
        /// Returns true when the hit is absorbed. A block from a null player, or one on a
        /// non-server peer, returns true without calling AuthorizeHit.
        /// </summary>
        internal bool TryBlockHit(int force, PlayerControllerB player, int hitID)
        {
            if (AI == null || AI.isEnemyDead || AI.ItemEating == null) return false;
            if (!RaptorZapGunRules.BlocksHit(HasStoredNativeZapGun(), player != null,
                force, hitID)) return false;
            if (_ready && _net != null && _net.IsListening && _net.IsServer && player != null)
                AuthorizeHit(player);
            return true;
        }

        /// <summary>
        /// A stored id counts only if it resolves to a spawned PatcherTool that no player or enemy
        /// holds; the first match ends the scan.
        /// </summary>
        private bool HasStoredNativeZapGun()
        {
            foreach (var id in AI.ItemEating.StoredItemIds)
            {
                var item = AI.ItemEating.Resolve(id);
                if (item is PatcherTool && item.NetworkObject != null &&
                    item.NetworkObject.IsSpawned && !item.isHeld &&
                    !item.isHeldByEnemy && !item.heldByPlayerOnServer &&
                    item.playerHeldBy == null)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the point on the Raptor's enabled hit colliders closest to a spot 1.3 above the
        /// attacker, comparing squared distances. With no enabled collider, it returns a point 1.4
        /// above the Raptor's origin.
        /// </summary>
        private static Vector3 ImpactPosition(RaptorAI ai, PlayerControllerB player)
        {
            Vector3 origin = player.transform.position + Vector3.up * 1.3f;
            Vector3 fallback = ai.transform.position + Vector3.up * 1.4f;
            float nearest = float.MaxValue;
            foreach (var detect in ((MonoBehaviour)ai).GetComponentsInChildren<EnemyAICollisionDetect>(true))
            {
                var col = detect.GetComponent<Collider>();
                if (col == null || !col.enabled) continue;
                Vector3 point = col.ClosestPoint(origin);
                float distance = (point - origin).sqrMagnitude;
                if (distance < nearest) { nearest = distance; fallback = point; }
            }
            return fallback;
        }

        private void AuthorizeHit(PlayerControllerB attacker)
        {
            // Any failed guard returns before the sequence advances, so no event is numbered or
            // sent.
            if (_net == null || !_net.IsServer || AI.isEnemyDead || !HasStoredNativeZapGun())
                return;

            ulong player = attacker.playerClientId;
            GrabbableObject weapon = attacker.currentlyHeldObjectServer;
            // Only a spawned Shovel yields a real id; any other held item sends ulong.MaxValue,
            // which QueueWeaponDrop ignores.
            ulong weaponId = weapon is Shovel && weapon.NetworkObject != null && weapon.NetworkObject.IsSpawned
                ? weapon.NetworkObjectId : ulong.MaxValue;
            Vector3 position = ImpactPosition(AI, attacker);
            // Wraps past uint.MaxValue and skips 0, because Receive rejects sequence 0.
            unchecked { _sequence++; if (_sequence == 0) _sequence = 1; }

            RaptorZapGunEffects.Play(position, AI);
            // The server never sends to itself, so when the host's own player struck, the drop is
            // queued here instead of through Receive.
            bool localTarget = StartOfRound.Instance?.localPlayerController?.playerClientId == player;
            if (localTarget) QueueWeaponDrop(weaponId);
            foreach (ulong client in _net.ConnectedClientsIds)
                if (client != NetworkManager.ServerClientId)
                    Send(client, _sequence, player, weaponId, position);

            RaptorPlugin.Log.LogInfo($"[ZapShield] BLOCK Raptor={AI.NetworkObjectId}; " +
                $"player={player}; meleeHit=1; droppedWeaponId={weaponId}; " +
                "storedZapGun=TRUE; HP/Rage/regurgitation suppressed.");
        }

        private void Send(ulong receiver, uint sequence, ulong player, ulong itemId, Vector3 position)
        {
            if (_net == null || !_net.IsListening) return;
            // BitConverter writes in machine byte order and Receive reads it back the same way;
            // for example, sequence 5 fills bytes 2 to 5.
            using (var writer = new FastBufferWriter(PacketSize, Allocator.Temp))
            {
                byte[] packet = new byte[PacketSize];
                packet[0] = CounterShockOp; packet[1] = Version;
                Buffer.BlockCopy(BitConverter.GetBytes(sequence), 0, packet, 2, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(player), 0, packet, 6, 8);
                Buffer.BlockCopy(BitConverter.GetBytes(itemId), 0, packet, 14, 8);
                Buffer.BlockCopy(BitConverter.GetBytes(position.x), 0, packet, 22, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(position.y), 0, packet, 26, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(position.z), 0, packet, 30, 4);
                foreach (byte value in packet) writer.WriteByteSafe(value);
                // ReliableSequenced delivery keeps events in order, which fits the strictly
                // increasing sequence check in Receive.
                _net.CustomMessagingManager.SendNamedMessage(_channel, receiver, writer,
                    NetworkDelivery.ReliableSequenced);
            }
        }

        private void Receive(ulong sender, FastBufferReader reader)
        {
            // Accepts only on non-server peers, only from the server id, and only when exactly 34
            // unread bytes remain; anything else is dropped silently.
            if (!_ready || _net == null || !_net.IsListening || _net.IsServer ||
                sender != NetworkManager.ServerClientId || reader.Length - reader.Position != PacketSize) return;
            try
            {
                byte[] packet = new byte[PacketSize];
                for (int i = 0; i < packet.Length; i++)
                    reader.ReadByteSafe(out packet[i]);
                // An unknown op or version is discarded without touching _lastClientSequence.
                if (packet[0] != CounterShockOp || packet[1] != Version) return;
                uint sequence = BitConverter.ToUInt32(packet, 2);
                // Replayed or reordered visual effects are discarded.
                if (sequence == 0u || sequence <= _lastClientSequence) return;
                ulong player = BitConverter.ToUInt64(packet, 6);
                ulong itemId = BitConverter.ToUInt64(packet, 14);
                Vector3 position = new Vector3(
                    BitConverter.ToSingle(packet, 22), BitConverter.ToSingle(packet, 26),
                    BitConverter.ToSingle(packet, 30));
                // A position that is NaN, infinite, or more than 14 units from this Raptor is
                // rejected before the sequence is recorded, so a later valid packet with a higher
                // number still applies.
                if (!Finite(position) || Vector3.Distance(position, AI.transform.position) > 14f) return;
                _lastClientSequence = sequence;
                RaptorZapGunEffects.Play(position, AI);
                if (StartOfRound.Instance?.localPlayerController?.playerClientId == player) QueueWeaponDrop(itemId);
            }
            catch (Exception error) when (error is OverflowException || error is System.IO.EndOfStreamException)
            {
                // Only overflow and end-of-stream read errors are caught here; any other exception
                // propagates.
                RaptorPlugin.Log.LogWarning("[ZapShield] malformed host event ignored.");
            }
        }

        private static bool Finite(Vector3 point)
        {
            return !float.IsNaN(point.x) && !float.IsInfinity(point.x) &&
                   !float.IsNaN(point.y) && !float.IsInfinity(point.y) &&
                   !float.IsNaN(point.z) && !float.IsInfinity(point.z);
        }

        private void QueueWeaponDrop(ulong id)
        {
            // The sentinel means there is no shovel, so nothing is queued and any earlier pending
            // drop stays unchanged.
            if (id == ulong.MaxValue) return;
            _pendingWeapon = id;
            // Update cancels the request once Time.time passes this deadline.
            _dropExpiresAt = Time.time + RaptorZapGunRules.WeaponDropGraceSeconds;
            _dropQueuedAtFrame = Time.frameCount;
        }

        private void Update()
        {
            // Returns early while nothing is pending or during the frame that queued the drop.
            if (_pendingWeapon == ulong.MaxValue || Time.frameCount <= _dropQueuedAtFrame) return;
            if (Time.time > _dropExpiresAt || AI == null || AI.isEnemyDead)
            { _pendingWeapon = ulong.MaxValue; return; }
            var player = StartOfRound.Instance?.localPlayerController;
            // A missing, non-owned or dead local player leaves the request pending until it
            // expires.
            if (player == null || !player.IsOwner || player.isPlayerDead) return;
            var held = player.currentlyHeldObjectServer;
            // If nothing is held or the held item no longer matches the queued id and shovel
            // check, the request is cancelled rather than dropping something else.
            if (held == null || held.NetworkObject == null ||
                !RaptorZapGunRules.MatchesDrop(_pendingWeapon, held.NetworkObjectId, held is Shovel) ||
                !player.isHoldingObject) { _pendingWeapon = ulong.MaxValue; return; }
            // Wait until the grab animation has finished before dropping.
            if (player.isGrabbingObjectAnimation) return;
            ulong originalWeapon = _pendingWeapon;
            try
            {
                // Keep placement native so the owner's inventory RPCs stay authoritative.
                player.DiscardHeldObject(false, null, Vector3.zero, true);
                _pendingWeapon = ulong.MaxValue;
                RaptorPlugin.Log.LogInfo($"[ZapShield] DISARM player={player.playerClientId}; " +
                    $"original melee weapon={originalWeapon} dropped via native inventory RPC.");
            }
            catch (Exception error)
            {
                // Keep the pending native drop so a later frame can complete it.
                RaptorPlugin.Log.LogWarning("[ZapShield] native disarm deferred: " +
                    RaptorPrivacy.Error(error));
            }
        }

        private void OnDisable()
        {
            // Because _ready and _net are cleared here, a re-enabled shield needs Initialize again
            // before it can send or receive.
            if (_ready && _net != null) _net.CustomMessagingManager?.UnregisterNamedMessageHandler(_channel);
            _ready = false; _pendingWeapon = ulong.MaxValue; _net = null;
        }
    }
}
