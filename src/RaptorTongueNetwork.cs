/*
 * Synchronizes one raptor's tongue-attack state across the network over named messages scoped to
 * that raptor's network object id. A non-host owner publishes a snapshot to the server. The server
 * validates it, hands it to the attack, relays it to every other client and runs its consumption
 * handlers. A snapshot is a fixed-layout binary record followed by zero to 32 captive entries, and
 * the receiver checks its length, layout and contents before accepting it. A second channel
 * carries digestion-death reports from the dying player through the server to the owner. The
 * server derives the victim's identity from the connection the message arrived on.
 */
using System;
using System.IO;
using System.Text;
using Unity.Netcode;
using UnityEngine;

namespace LethalRaptor
{
    // Private named-message channel for the tongue attack state. It uses no
    // RPCs and no NetworkVariables.
    internal sealed class RaptorTongueNetwork : IDisposable
    {
        /// <summary>
        /// Version byte written first in every snapshot; Receive discards any snapshot that starts
        /// with a different value.
        /// </summary>
        private const byte Protocol = 7;
        /// <summary>
        /// Fixed size of a snapshot without captives; each captive then adds 17 bytes, made up of
        /// an 8-byte id, an 8-byte time and a 1-byte compartment.
        /// </summary>
        private const int BaseBytes = 95; // 1+8+4+1+1+8+8+12+12+4+8+8+8+1+1+1+1+8
        /// <summary>
        /// Upper bound on captives per snapshot, enforced both when writing and when reading.
        /// </summary>
        private const int MaxCaptives = 32;

        private readonly RaptorTongueAttack _attack;
        private readonly NetworkManager _manager;
        private readonly string _channel;
        // Digestion death reports: victim client → host, and host → owner.
        private readonly string _digestionChannel;
        private readonly RaptorSnareFleaConsumption _fleaConsumption;
        private readonly RaptorTulipSnakeConsumption _snakeConsumption;
        private bool _disposed;

        internal RaptorTongueNetwork(RaptorTongueAttack attack)
        {
            _attack = attack;
            _manager = attack.AI.NetworkManager;
            // Appending the network object id gives each raptor its own channel, so handlers for
            // different raptors never see each other's messages.
            _channel = "LethalRaptor.Tongue.v7."
                + attack.AI.NetworkObjectId;
            // Consumption is handled on the server only.
            if (_manager.IsServer)
            {
                _fleaConsumption = new RaptorSnareFleaConsumption(attack.AI);
                _snakeConsumption = new RaptorTulipSnakeConsumption(attack.AI);
            }
            _digestionChannel = "LethalRaptor.DigestDeath.v2."
                + attack.AI.NetworkObjectId;
            // Handlers are registered for the object's lifetime and removed in Dispose; a second
            // instance for the same raptor would register the same channel names.
            _manager.CustomMessagingManager.RegisterNamedMessageHandler(_channel, Receive);
            _manager.CustomMessagingManager.RegisterNamedMessageHandler(
                _digestionChannel, ReceiveDigestionDeath);
            // Used to send the current state to clients that join after an attack has started.
            _manager.OnClientConnectedCallback += Connected;
        }

        /// <summary>
        /// On the server the snapshot is relayed directly. On a client it goes only to the server,
        /// which decides whether to pass it on.
        /// </summary>
        internal void Publish(TongueSnapshot snapshot)
        {
            if (_disposed || !_manager.IsListening)
            {
                return;
            }

            if (_manager.IsServer)
            {
                Relay(snapshot);
            }
            else
            {
                Send(snapshot, NetworkManager.ServerClientId);
            }
        }

        /// <summary>
        /// Sends to every connected client except the server and the owner, then runs the
        /// server-only consumption handlers. On clients those handlers are null, so the ?. calls do
        /// nothing.
        /// </summary>
        private void Relay(TongueSnapshot snapshot)
        {
            // Never reflect a client's attack back to that client or to its
            // owner. The host owner already applies it synchronously.
            foreach (ulong client in _manager.ConnectedClientsIds)
            {
                if (client != NetworkManager.ServerClientId && client != _attack.AI.OwnerClientId)
                {
                    Send(snapshot, client);
                }
            }

            _fleaConsumption?.TryConsume(snapshot);
            _snakeConsumption?.TryConsume(snapshot);
        }

        private void Send(TongueSnapshot s, ulong client)
        {
            // Any captives beyond MaxCaptives are dropped from the message rather than rejected,
            // and the count byte records only the captives actually written.
            int captiveCount = Math.Min(s.Captives?.Length ?? 0, MaxCaptives);
            // Example: 3 captives give 95 + 3 * 17 = 146 bytes, which is the exact length Receive
            // requires.
            int expected = BaseBytes + captiveCount * 17;
            using MemoryStream ms = new MemoryStream(expected);
            // leaveOpen is true so disposing the writer leaves the MemoryStream usable for
            // GetBuffer below.
            using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8, true))
            {
                w.Write(Protocol);
                w.Write(s.Sequence);
                w.Write(s.Revision);
                w.Write((byte)s.Phase);
                w.Write((byte)s.Contact);
                w.Write(s.StartedAt);
                w.Write(s.PhaseAt);
                WriteVector(w, s.Origin);
                WriteVector(w, s.Direction);
                w.Write(s.Distance);
                w.Write(s.PlayerId);
                w.Write(s.ItemId);
                w.Write(s.EnemyId);
                w.Write(s.ShotgunShellsRemaining);
                w.Write((byte)captiveCount);
                w.Write(s.DigestedStages);
                w.Write(s.PillStage);
                w.Write(s.PillStartedAt);
                for (int i = 0; i < captiveCount; i++)
                {
                    w.Write(s.Captives[i].Id);
                    w.Write(s.Captives[i].Since);
                    w.Write((byte)s.Captives[i].Compartment);
                }
            }

            // GetBuffer exposes the stream's backing array without copying; only the first
            // expected bytes are forwarded.
            byte[] raw = ms.GetBuffer();
            using FastBufferWriter buffer = new FastBufferWriter(
                expected, Unity.Collections.Allocator.Temp);
            foreach (byte b in raw.AsSpan(0, expected))
            {
                buffer.WriteByteSafe(b);
            }
            _manager.CustomMessagingManager.SendNamedMessage(
                _channel, client, buffer, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Rejects a payload whose length is not 95 plus a whole number of 17-byte captives, up to
        /// 32 of them. A length of 112 means one captive, while 113 is rejected.
        /// </summary>
        private void Receive(ulong sender, FastBufferReader reader)
        {
            int length = reader.Length - reader.Position;
            if (_disposed || length < BaseBytes || length > BaseBytes + MaxCaptives * 17
                || (length - BaseBytes) % 17 != 0)
            {
                return;
            }

            // The server accepts snapshots only from a remote owner. Clients accept them only from
            // the server and ignore them if they own the raptor themselves, because the owner's
            // own state already comes from its attack.
            if (_manager.IsServer)
            {
                // A host-owned trigger (or a client reflected from the host)
                // must never enter the relay path a second time.
                if (sender != _attack.AI.OwnerClientId || _attack.AI.IsOwner)
                {
                    return;
                }
            }
            else if (sender != NetworkManager.ServerClientId || _attack.AI.IsOwner)
            {
                return;
            }

            try
            {
                // The payload is copied into a managed array so BinaryReader can parse it with the
                // same layout Send used.
                byte[] raw = new byte[length];
                for (int i = 0; i < raw.Length; i++)
                {
                    reader.ReadByteSafe(out raw[i]);
                }

                using BinaryReader r = new BinaryReader(new MemoryStream(raw, false));
                if (r.ReadByte() != Protocol)
                {
                    return;
                }

                TongueSnapshot s = new TongueSnapshot
                {
                    Sequence = r.ReadUInt64(),
                    Revision = r.ReadUInt32(),
                    Phase = (TonguePhase)r.ReadByte(),
                    Contact = (TongueContact)r.ReadByte(),
                    StartedAt = r.ReadDouble(),
                    PhaseAt = r.ReadDouble(),
                    Origin = ReadVector(r),
                    Direction = ReadVector(r),
                    Distance = r.ReadSingle(),
                    PlayerId = r.ReadUInt64(),
                    ItemId = r.ReadUInt64(),
                    EnemyId = r.ReadUInt64(),
                    ShotgunShellsRemaining = r.ReadByte()
                };
                int captiveCount = r.ReadByte();
                s.DigestedStages = r.ReadByte();
                s.PillStage = r.ReadByte();
                s.PillStartedAt = r.ReadDouble();
                // The captive count inside the payload must agree with the byte length checked
                // earlier; if it does not, the message is dropped.
                if (captiveCount > MaxCaptives || raw.Length != BaseBytes + captiveCount * 17)
                {
                    return;
                }

                s.Captives = new SwallowedPlayer[captiveCount];
                for (int i = 0; i < captiveCount; i++)
                {
                    s.Captives[i] = new SwallowedPlayer
                    {
                        Id = r.ReadUInt64(),
                        Since = r.ReadDouble(),
                        Compartment = (CaptiveCompartment)r.ReadByte()
                    };
                }

                if (!Valid(s))
                {
                    return;
                }

                // Only a snapshot the attack accepts is relayed onward, so a stale or rejected
                // update stops at the server.
                if (_attack.AcceptSnapshot(s) && _manager.IsServer)
                {
                    Relay(s);
                }
            }
            catch (Exception ex) when (ex is EndOfStreamException || ex is OverflowException)
            {
                RaptorPlugin.Log.LogWarning(
                    "Rejected a truncated tongue state message.");
            }
        }

        private static bool Finite(double value)
        {
            return !(double.IsNaN(value) || double.IsInfinity(value));
        }

        private static bool Finite(Vector3 value)
        {
            return Finite(value.x) && Finite(value.y) && Finite(value.z);
        }

        /// <summary>
        /// Rejects enum values outside their defined range, non-finite numbers, an origin farther
        /// than 1e6 units from zero, and a distance outside [0, 30.001]. It also checks that the
        /// fields fit the contact kind, with ulong.MaxValue marking an absent player, item or enemy
        /// id.
        /// </summary>
        private static bool Valid(TongueSnapshot snapshot)
        {
            if ((byte)snapshot.Phase > (byte)TonguePhase.Returning
                || (byte)snapshot.Contact > (byte)TongueContact.TulipSnake
                || !Finite(snapshot.StartedAt) || !Finite(snapshot.PhaseAt)
                || !Finite(snapshot.Origin) || !Finite(snapshot.Direction)
                || !Finite(snapshot.Distance)
                || snapshot.Origin.sqrMagnitude > 1e12f
                || snapshot.Distance < 0.0f || snapshot.Distance > 30.001f)
            {
                return false;
            }
            // Direction must be nearly unit length in these phases: a length of 1.01 squares to
            // 1.0201, and |1.0201 - 1| = .0201 exceeds .02, so the snapshot is rejected.
            if ((snapshot.Phase >= TonguePhase.Flying
                    && snapshot.Phase <= TonguePhase.Retracting
                    || snapshot.Phase == TonguePhase.Reeling)
                && Mathf.Abs(snapshot.Direction.sqrMagnitude - 1.0f) > .02f)
            {
                return false;
            }
            if (snapshot.DigestedStages > 4
                || snapshot.ShotgunShellsRemaining > 2
                || snapshot.PillStage > 2
                || !Finite(snapshot.PillStartedAt) || snapshot.PillStartedAt < 0.0)
            {
                return false;
            }
            if (snapshot.Contact == TongueContact.SnareFlea
                || snapshot.Contact == TongueContact.TulipSnake)
            {
                // These contacts need an enemy and a player, carry no item and
                // are not valid while the tongue is still in flight.
                if (snapshot.EnemyId == ulong.MaxValue || snapshot.PlayerId == ulong.MaxValue
                    || snapshot.ItemId != ulong.MaxValue || snapshot.Phase == TonguePhase.Warning
                    || snapshot.Phase == TonguePhase.Flying
                    || snapshot.Phase == TonguePhase.Contact
                    || snapshot.Phase == TonguePhase.Retracting)
                {
                    return false;
                }
            }
            else if (snapshot.EnemyId != ulong.MaxValue)
            {
                return false;
            }
            // A shotgun contact needs an item and is valid only in Warning, Recovering, Cooldown
            // or Ready.
            if (snapshot.Contact == TongueContact.Shotgun)
            {
                if (snapshot.ItemId == ulong.MaxValue || snapshot.Phase
                        != TonguePhase.Warning && snapshot.Phase != TonguePhase.Recovering
                        && snapshot.Phase != TonguePhase.Cooldown
                        && snapshot.Phase != TonguePhase.Ready)
                {
                    return false;
                }
            }
            if (snapshot.Captives != null)
            {
                if (snapshot.Captives.Length > MaxCaptives)
                {
                    return false;
                }
                // Each captive needs a real id, a finite time and a compartment no later than
                // Stomach. The pairwise loop rejects duplicate ids, which takes at most 32 * 31 /
                // 2 comparisons.
                for (int i = 0; i < snapshot.Captives.Length; i++)
                {
                    var captive = snapshot.Captives[i];
                    if (captive.Id == ulong.MaxValue || !Finite(captive.Since)
                        || (byte)captive.Compartment > (byte)CaptiveCompartment.Stomach)
                    {
                        return false;
                    }
                    for (int j = i + 1; j < snapshot.Captives.Length; j++)
                    {
                        if (captive.Id == snapshot.Captives[j].Id)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        // Local victim → host report of a death during digestion. The host
        // resolves the sender's identity before touching stomach state.
        internal void ReportDigestionDeath(ulong victimId)
        {
            if (_disposed || !_manager.IsListening)
            {
                return;
            }
            // Only the dead local player can report their own death, and only when their actual
            // client id matches this connection.
            GameNetcodeStuff.PlayerControllerB local = StartOfRound.Instance?.localPlayerController;
            if (local == null || local.playerClientId != victimId
                || !local.isPlayerDead || local.actualClientId != _manager.LocalClientId)
            {
                return;
            }
            // The owner applies the death directly. A host that does not own the raptor forwards
            // it only if the stomach holds this victim. Any other client sends a one-byte request,
            // and the server fills in the identity itself.
            if (_attack.AI.IsOwner)
            {
                _attack.AI.Stomach.AcceptAuthenticatedDigestionDeath(
                    victimId, local.actualClientId);
                return;
            }
            if (_manager.IsServer)
            {
                if (_attack.AI.Stomach.HasDigestingVictim(victimId))
                {
                    RelayDigestionDeath(victimId, local.actualClientId);
                }
                return;
            }
            using FastBufferWriter w = new FastBufferWriter(
                1, Unity.Collections.Allocator.Temp);
            w.WriteByteSafe((byte)209);
            _manager.CustomMessagingManager.SendNamedMessage(
                _digestionChannel, NetworkManager.ServerClientId, w,
                NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Server-to-owner message made of a kind byte, the victim's player slot and its transport
        /// id. BitConverter uses the machine's byte order, and the receiver decodes with
        /// BitConverter in the same way.
        /// </summary>
        private void RelayDigestionDeath(ulong victimId, ulong transportId)
        {
            if (!_manager.IsServer || _attack.AI.IsOwner)
            {
                return;
            }
            using FastBufferWriter w = new FastBufferWriter(
                1 + 8 + 8, Unity.Collections.Allocator.Temp);
            w.WriteByteSafe((byte)210);
            foreach (byte b in BitConverter.GetBytes(victimId))
            {
                w.WriteByteSafe(b);
            }
            foreach (byte b in BitConverter.GetBytes(transportId))
            {
                w.WriteByteSafe(b);
            }
            _manager.CustomMessagingManager.SendNamedMessage(
                _digestionChannel, _attack.AI.OwnerClientId, w,
                NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Maps a transport id to a player slot. The id must be the server's own or belong to a
        /// connected client, and it must match some player's actualClientId. playerSlot stays
        /// ulong.MaxValue when no match is found.
        /// </summary>
        private bool TryResolveSender(ulong transportId, out ulong playerSlot)
        {
            playerSlot = ulong.MaxValue;
            if (!_manager.IsServer || StartOfRound.Instance == null)
            {
                return false;
            }
            bool connected = transportId == NetworkManager.ServerClientId;
            if (!connected)
            {
                foreach (ulong c in _manager.ConnectedClientsIds)
                {
                    if (c == transportId)
                    {
                        connected = true;
                        break;
                    }
                }
            }
            if (!connected)
            {
                return false;
            }
            foreach (GameNetcodeStuff.PlayerControllerB candidate
                in StartOfRound.Instance.allPlayerScripts)
            {
                if (candidate != null && candidate.actualClientId == transportId)
                {
                    playerSlot = candidate.playerClientId;
                    return true;
                }
            }
            return false;
        }

        private void ReceiveDigestionDeath(ulong sender, FastBufferReader reader)
        {
            if (_disposed || !_manager.IsListening)
            {
                return;
            }
            int length = reader.Length - reader.Position;
            // On the server a report must be exactly one byte with the expected kind, from a
            // connection that resolves to a player currently being digested. The payload itself
            // carries no victim id.
            if (_manager.IsServer)
            {
                // Resolve identity from the wire slot; sender is the transport id,
                // which differs from playerClientId for remote players.
                if (length != 1 || !TryResolveSender(sender, out ulong victimId)
                    || !_attack.AI.Stomach.HasDigestingVictim(victimId))
                {
                    return;
                }
                reader.ReadByteSafe(out byte kind);
                if (kind != 209)
                {
                    return;
                }
                // When the host owns the raptor it applies the death itself; otherwise it forwards
                // the resolved slot and the sender's transport id to the owner.
                if (_attack.AI.IsOwner)
                {
                    _attack.AI.Stomach.AcceptAuthenticatedDigestionDeath(
                        victimId, sender);
                    return;
                }
                RelayDigestionDeath(victimId, sender);
                return;
            }
            // The owner accepts only 17-byte relays that come from the server, and it trusts the
            // slot and transport id the server resolved.
            if (sender != NetworkManager.ServerClientId || !_attack.AI.IsOwner
                || length != 1 + 8 + 8)
            {
                return;
            }
            reader.ReadByteSafe(out byte messageKind);
            if (messageKind != 210)
            {
                return;
            }
            byte[] v = new byte[8];
            byte[] t = new byte[8];
            for (int i = 0; i < v.Length; i++)
            {
                reader.ReadByteSafe(out v[i]);
            }
            for (int i = 0; i < t.Length; i++)
            {
                reader.ReadByteSafe(out t[i]);
            }
            ulong playerSlot = BitConverter.ToUInt64(v, 0);
            ulong transportId = BitConverter.ToUInt64(t, 0);
            _attack.AI.Stomach.AcceptAuthenticatedDigestionDeath(
                playerSlot, transportId);
        }

        private static void WriteVector(BinaryWriter writer, Vector3 v)
        {
            writer.Write(v.x);
            writer.Write(v.y);
            writer.Write(v.z);
        }

        private static Vector3 ReadVector(BinaryReader reader)
        {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        /// <summary>
        /// Sends the current snapshot to a client that has just connected. The server and the owner
        /// are skipped because they are never relay targets.
        /// </summary>
        private void Connected(ulong client)
        {
            if (_disposed || !_manager.IsServer || client == NetworkManager.ServerClientId
                || client == _attack.AI.OwnerClientId)
            {
                return;
            }
            Send(_attack.Snapshot, client);
        }

        /// <summary>
        /// Safe to call more than once. After it runs, the handlers, Publish and
        /// ReportDigestionDeath all return early because _disposed is set.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (_manager != null)
            {
                _manager.OnClientConnectedCallback -= Connected;
                _manager.CustomMessagingManager?.UnregisterNamedMessageHandler(_channel);
                _manager.CustomMessagingManager?.UnregisterNamedMessageHandler(_digestionChannel);
            }
        }
    }
}
