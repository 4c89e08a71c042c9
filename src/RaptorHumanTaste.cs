/*
 * Runs a timed per-raptor effect that starts when the owner consumes one of a few items, and
 * mirrors its remaining time to peers over a named custom message. The owner calls Consumed to set
 * the deadline and start the hunt; Tick ends it on expiry and rebroadcasts while it is active.
 * Each packet is 10 bytes: version, op, revision and remaining seconds. The server relays owner
 * packets to other clients and sends state to clients that connect later. Initialize must run
 * first, because _ready gates every path, and OnDisable undoes its registrations.
 */
using System;
using System.IO;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LethalRaptor;

// Human Taste is intentionally instance-state: a Foot/Hand/Heart/Knee belongs
// only to the raptor that grabbed it. One tiny versioned message carries both
// owner truth and the remaining duration; late joiners receive it on connect.
public sealed class RaptorHumanTaste : MonoBehaviour
{
    public RaptorAI AI;

    private const byte WireVersion = 1;
    private const byte StateOp = 1;
    private const float ResendSeconds = 7f;

    private NetworkManager _network;
    private string _channel = "";
    private bool _ready;
    private bool _hadEffect;
    /// <summary>
    /// Absolute local Time.time deadline; the wire carries a relative remaining value instead,
    /// since each peer's Time.time is its own.
    /// </summary>
    private float _expiresAt;
    private float _nextResendAt;
    /// <summary>
    /// Bumped on each owner state change; receivers drop lower revisions, and an equal revision
    /// keeps the earlier deadline.
    /// </summary>
    private uint _revision;

    /// <summary>
    /// Active needs _ready, but Remaining does not, so Remaining can still report time before
    /// initialisation.
    /// </summary>
    internal bool Active => _ready && RaptorHumanTasteRules.Remaining(Time.time, _expiresAt) > 0f;
    internal float Remaining => RaptorHumanTasteRules.Remaining(Time.time, _expiresAt);

    internal void Initialize()
    {
        _network = AI.NetworkManager;
        if (_network == null) return;
        // Appending the network object id gives each raptor its own handler, so instances never
        // read each other's packets.
        _channel = "LethalRaptor.HumanTaste.v1." + AI.NetworkObjectId;
        _network.CustomMessagingManager.RegisterNamedMessageHandler(_channel, Receive);
        _network.OnClientConnectedCallback += Connected;
        _ready = true;
    }

    internal void Consumed(ulong itemId, string itemName)
    {
        if (!_ready || !AI.IsOwner || AI.isEnemyDead ||
            !RaptorHumanTasteRules.IsConsumable(itemName) || itemId == ulong.MaxValue) return;

        AI.WeddingRing?.Cancel("Human Taste consumption");
        // Captured before the deadline moves so the hunt can tell a refresh from a fresh start;
        // eating again resets the deadline to a full 30s rather than adding to it.
        bool wasActive = Active;
        _expiresAt = Time.time + RaptorHumanTasteRules.DurationSeconds;
        _hadEffect = true;
        AI.BeginHumanTasteHunt(wasActive);
        AI.RefreshCandyMovement();
        SendState();
        RaptorPlugin.Log.LogInfo(
            $"[HumanTaste] Raptor={AI.NetworkObjectId} consumed {itemName} " +
            $"(item {itemId}); 30s timed Hunt, 1.70x Hunt speed, 3s tongue cooldown.");
    }

    internal void Tick()
    {
        if (!_ready || AI == null) return;
        bool active = Active;
        // Non-owners only mirror _hadEffect; expiry handling and broadcasting belong to the owner.
        if (!AI.IsOwner) { _hadEffect = active; return; }

        // Runs once per expiry because _hadEffect is cleared; the new revision carries remaining
        // 0, so peers end the effect too.
        if (_hadEffect && !active)
        {
            _hadEffect = false;
            _expiresAt = 0f;
            AI.EndHumanTasteHunt();
            AI.RefreshCandyMovement();
            SendState();
            RaptorPlugin.Log.LogInfo(
                $"[HumanTaste] EXPIRED Raptor={AI.NetworkObjectId}; ordinary Hunt logic restored.");
        }

        // While active, state is rebroadcast every 7s at the same revision; this stops once the
        // effect ends.
        if (active && _network != null && _network.IsListening && Time.time >= _nextResendAt)
        {
            _nextResendAt = Time.time + ResendSeconds;
            BroadcastState();
        }
    }

    private void SendState()
    {
        if (!_ready || _network == null || !_network.IsListening || !AI.IsOwner) return;
        _revision++;
        _nextResendAt = Time.time + ResendSeconds;
        BroadcastState();
    }

    private void BroadcastState()
    {
        if (_network == null || !_network.IsListening) return;
        // The server sends to every client but itself; a client owner sends only to the server,
        // which relays.
        if (_network.IsServer)
        {
            foreach (ulong clientId in _network.ConnectedClientsIds)
                if (clientId != NetworkManager.ServerClientId) Send(clientId);
        }
        else Send(NetworkManager.ServerClientId);
    }

    private void Send(ulong recipient)
    {
        if (_network == null || !_network.IsListening) return;
        // 1+1+4+4 bytes gives the 10-byte payload that Receive requires exactly.
        using var ms = new MemoryStream(10);
        using (var bw = new BinaryWriter(ms, System.Text.Encoding.UTF8, true))
        {
            bw.Write(WireVersion);
            bw.Write(StateOp);
            bw.Write(_revision);
            bw.Write(Remaining);
        }
        var bytes = ms.ToArray();
        using var writer = new FastBufferWriter(bytes.Length, Allocator.Temp, bytes.Length);
        // The FastBufferWriter is sized to the exact byte count, so each WriteByteSafe fits.
        foreach (byte value in bytes) writer.WriteByteSafe(value);
        _network.CustomMessagingManager.SendNamedMessage(
            _channel, recipient, writer, NetworkDelivery.ReliableSequenced);
    }

    private void Connected(ulong client)
    {
        // The owner is skipped because it holds the state itself; before any consumption the
        // revision is still 0, which receivers reject.
        if (!_ready || _network == null || !_network.IsListening || !_network.IsServer ||
            client == NetworkManager.ServerClientId || client == AI.OwnerClientId) return;
        Send(client);
    }

    private void Receive(ulong sender, FastBufferReader reader)
    {
        int size = reader.Length - reader.Position;
        // Any payload that is not exactly 10 bytes is dropped before parsing.
        if (!_ready || _network == null || !_network.IsListening || size != 10) return;
        try
        {
            var bytes = new byte[size];
            for (int i = 0; i < bytes.Length; i++) reader.ReadByteSafe(out bytes[i]);
            using var br = new BinaryReader(new MemoryStream(bytes, false));
            if (br.ReadByte() != WireVersion || br.ReadByte() != StateOp) return;
            uint revision = br.ReadUInt32();
            float remaining = br.ReadSingle();
            // Valid revisions start at 1 because SendState increments before sending; a remaining
            // value above 30s is rejected.
            if (float.IsNaN(remaining) || float.IsInfinity(remaining) ||
                remaining < 0f || remaining > RaptorHumanTasteRules.DurationSeconds || revision == 0u)
                return;

            if (_network.IsServer)
            {
                // Only the current owner authors state; the server merely relays it.
                if (AI.IsOwner || sender != AI.OwnerClientId || revision < _revision) return;
                float incomingEndsAt = Time.time + remaining;
                // For the same revision with a local deadline of now+12 and incoming 11s, the
                // deadline becomes now+11; a newer revision takes the incoming value outright,
                // which lets an expiry with 0 shorten it.
                _expiresAt = revision == _revision
                    ? Mathf.Min(_expiresAt, incomingEndsAt)
                    : incomingEndsAt;
                _revision = revision;
                // The relay skips both the server and the original sender.
                foreach (ulong clientId in _network.ConnectedClientsIds)
                    if (clientId != NetworkManager.ServerClientId && clientId != sender) Send(clientId);
            }
            else
            {
                // Without dedicated-server authority, ignore our own echoed
                // packets and keep the physical owner as the only writer.
                if (AI.IsOwner || sender != NetworkManager.ServerClientId || revision < _revision) return;
                float incomingEndsAt = Time.time + remaining;
                _expiresAt = revision == _revision
                    ? Mathf.Min(_expiresAt, incomingEndsAt)
                    : incomingEndsAt;
                _revision = revision;
            }
            // Keeps _hadEffect in line with the received state, so if this peer later runs the
            // owner path in Tick, an expiry still triggers the end logic.
            _hadEffect = Active;
            RaptorPlugin.Log.LogInfo(
                $"[HumanTaste] peer update Raptor={AI.NetworkObjectId}, " +
                $"remaining={remaining:0.0}s, revision={revision}.");
        }
        catch (Exception ex) when (ex is EndOfStreamException || ex is OverflowException)
        {
            RaptorPlugin.Log.LogWarning("[HumanTaste] malformed state packet ignored.");
        }
    }

    private void OnDisable()
    {
        // Only unsubscribes once Initialize has completed; clearing _ready then halts Tick,
        // sending and receiving.
        if (_network != null && _ready)
        {
            _network.OnClientConnectedCallback -= Connected;
            _network.CustomMessagingManager?.UnregisterNamedMessageHandler(_channel);
        }
        _ready = false;
    }
}
