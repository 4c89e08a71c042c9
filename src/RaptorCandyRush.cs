/*
 * Keeps a per-raptor speed boost in step across the network. The owner starts it when the raptor
 * eats Candy or Red soda, or when a TZP boost begins. Timers are sent as seconds remaining rather
 * than absolute times, so each peer rebuilds its expiry from its own Time.time. Packets travel on
 * a named message channel unique to the raptor. A client owner sends to the server, which relays
 * to the other clients; a server owner sends to every client. Initialize must run first because
 * _ready gates every method, and Tick must run each frame to expire the boost, drive pupil
 * dilation and resend state every seven seconds.
 */
using System;
using System.IO;
using System.Text;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LethalRaptor;

public sealed class RaptorCandyRush : MonoBehaviour
{
    public RaptorAI AI = null!;

    private const byte WireVersion = 3;
    private const byte StateOp = 1;
    private const float ResendSeconds = 7f;
    private string _channel = "";
    private NetworkManager? _network;
    private bool _ready;
    /// <summary>
    /// Holds whether the boost was active at the last check, so the owner's Tick handles the
    /// transition to expired only once.
    /// </summary>
    private bool _hadEffect;
    /// <summary>
    /// Marks a boost started by TZP; its expiry is not capped at the 30-second candy duration.
    /// </summary>
    private bool _tzpSource;
    private float _expiresAt;
    private float _sugarExpiresAt;
    private float _nextResendAt;
    /// <summary>
    /// Incremented on each state change; receivers drop packets with a lower revision.
    /// </summary>
    private uint _revision;

    internal bool Active => _ready && RaptorCandyRushRules.Remaining(Time.time, _expiresAt, RaptorCandyRushRules.MaxWireDurationSeconds) > 0f;
    internal float Remaining => RaptorCandyRushRules.Remaining(Time.time, _expiresAt, RaptorCandyRushRules.MaxWireDurationSeconds);
    /// <summary>
    /// The smallest of the overall remaining time, 30 seconds and the sugar timer. For example,
    /// with 45 s of TZP boost left and candy eaten 10 s ago, this gives min(45, 30, 20) = 20.
    /// </summary>
    internal float SugarRemaining => Active ? Mathf.Max(0f, Mathf.Min(Remaining, RaptorCandyRushRules.DurationSeconds, _sugarExpiresAt - Time.time)) : 0f;
    internal bool SugarAudioActive => Active && SugarRemaining > 0f;
    internal bool TzpAudioActive => Active && _tzpSource;
    internal float Adjust(float baseSpeed) => RaptorCandyRushRules.Speed(baseSpeed, Active);

    internal void Initialize()
    {
        _network = AI.NetworkManager;
        if (_network == null) return;
        // Including the NetworkObjectId gives each raptor its own handler; every peer must build
        // the same name for messages to arrive.
        _channel = "LethalRaptor.CandyRush.v2." + AI.NetworkObjectId;
        _network.CustomMessagingManager.RegisterNamedMessageHandler(_channel, Receive);
        _network.OnClientConnectedCallback += Connected;
        _ready = true;
    }

    internal void Consumed(ulong itemId, string itemName)
    {
        if (!_ready || !AI.IsOwner || AI.isEnemyDead || !RaptorCandyRushRules.IsConsumable(itemName) || itemId == ulong.MaxValue) return;
        // During an active TZP boost, candy leaves the longer TZP expiry alone and only restarts
        // the sugar timer. Otherwise it sets a fresh 30-second expiry.
        if (!_tzpSource || !Active) _expiresAt = Time.time + RaptorCandyRushRules.DurationSeconds;
        _sugarExpiresAt = Time.time + RaptorCandyRushRules.DurationSeconds;
        _hadEffect = true;
        AI.RefreshCandyMovement();
        SendState();
        RaptorPlugin.Log.LogInfo($"[CandyRush] Raptor={AI.NetworkObjectId} consumed {itemName} (item {itemId}); speed=1.40x for 30s; normal attacks/states preserved.");
    }

    internal void BeginTzpBoost(ulong itemId)
    {
        if (!_ready || !AI.IsOwner || AI.isEnemyDead || itemId == ulong.MaxValue) return;
        _tzpSource = true;
        _expiresAt = Time.time + RaptorTzpRules.FullBoostSeconds;
        _hadEffect = true;
        AI.RefreshCandyMovement();
        SendState();
        RaptorPlugin.Log.LogInfo($"[TZP] CandyRush 1.40x START Raptor={AI.NetworkObjectId}; initial={RaptorTzpRules.FullBoostSeconds:0.0}s including Rage_Start; pupil dilation enabled.");
    }

    /// <summary>
    /// Pushes the expiry back by delta, pausing the countdown, without sending anything;
    /// SyncTzpAfterFlash sends the result once afterward.
    /// </summary>
    internal void HoldTzpForFlash(float delta)
    {
        if (_tzpSource && _ready && AI.IsOwner && delta > 0f) _expiresAt += delta;
    }

    internal void SyncTzpAfterFlash()
    {
        if (_tzpSource && _ready && AI.IsOwner && Active) SendState();
    }

    /// <summary>
    /// Clears the candy timers as well as the TZP boost, so any candy effect stacked on top ends at
    /// the same moment.
    /// </summary>
    internal void EndTzpBoost()
    {
        if (!_tzpSource || !_ready || !AI.IsOwner) return;
        _tzpSource = false;
        _expiresAt = 0f;
        _sugarExpiresAt = 0f;
        _hadEffect = false;
        AI.RefreshCandyMovement();
        SendState();
        AI.PupilEffect?.SetDilated(false);
    }

    internal void Tick()
    {
        if (!_ready || AI == null) return;
        bool active = Active;
        AI.PupilEffect?.SetDilated(active);
        // Non-owners never expire or send. They only mirror the active state, which comes from
        // packets and the local clock.
        if (!AI.IsOwner)
        {
            _hadEffect = active;
            return;
        }
        // Fires once, when an owner's boost runs out, and sends the zeroed state so peers drop the
        // boost right away instead of waiting for their own clocks.
        if (_hadEffect && !active)
        {
            _hadEffect = false;
            _tzpSource = false;
            _expiresAt = 0f;
            _sugarExpiresAt = 0f;
            AI.RefreshCandyMovement();
            SendState();
            RaptorPlugin.Log.LogInfo($"[CandyRush] EXPIRED Raptor={AI.NetworkObjectId}; speeds and pupils restored.");
        }
        // Resends while active even when nothing has changed; the revision stays the same, and
        // receivers accept an equal revision.
        if (active && _network != null && _network.IsListening && Time.time >= _nextResendAt)
        {
            _nextResendAt = Time.time + ResendSeconds;
            BroadcastState();
        }
    }

    private void SendState()
    {
        if (!_ready || _network == null || !_network.IsListening || !AI.IsOwner) return;
        // Only real state changes bump the revision and restart the resend timer; periodic resends
        // go through BroadcastState directly.
        _revision++;
        _nextResendAt = Time.time + ResendSeconds;
        BroadcastState();
    }

    private void BroadcastState()
    {
        if (_network == null || !_network.IsListening) return;
        // The server sends to every client but itself; a client can only reach the server, which
        // then relays.
        if (_network.IsServer)
        {
            foreach (var client in _network.ConnectedClientsIds)
                if (client != NetworkManager.ServerClientId) Send(client);
        }
        else Send(NetworkManager.ServerClientId);
    }

    private void Send(ulong recipient)
    {
        if (_network == null || !_network.IsListening) return;
        // The payload is 15 bytes: version (1) + op (1) + revision (4) + remaining (4) + sugar
        // remaining (4) + TZP flag (1).
        using var memory = new MemoryStream(15);
        using (var raw = new BinaryWriter(memory, Encoding.UTF8, true))
        {
            raw.Write(WireVersion);
            raw.Write(StateOp);
            raw.Write(_revision);
            raw.Write(Remaining);
            raw.Write(SugarRemaining);
            raw.Write((byte)(_tzpSource && Active ? 1 : 0));
        }
        using var writer = new FastBufferWriter(15, Allocator.Temp);
        // Copies the serialized bytes one at a time into the Netcode buffer, which was sized to
        // the same 15 bytes.
        foreach (var b in memory.ToArray()) writer.WriteByteSafe(b);
        _network.CustomMessagingManager.SendNamedMessage(_channel, recipient, writer, NetworkDelivery.ReliableSequenced);
    }

    private void Connected(ulong client)
    {
        // A newly connected client gets the current state from the server at once. The host and
        // the raptor's owner are skipped.
        if (!_ready || _network == null || !_network.IsListening || !_network.IsServer || client == NetworkManager.ServerClientId || client == AI.OwnerClientId) return;
        Send(client);
    }

    private void Receive(ulong sender, FastBufferReader reader)
    {
        int amount = reader.Length - reader.Position;
        // Any payload that is not exactly 15 bytes is dropped before reading.
        if (!_ready || _network == null || !_network.IsListening || amount != 15) return;
        try
        {
            byte[] raw = new byte[amount];
            for (int i = 0; i < raw.Length; i++) reader.ReadByteSafe(out raw[i]);
            using var binary = new BinaryReader(new MemoryStream(raw, false));
            if (binary.ReadByte() != WireVersion || binary.ReadByte() != StateOp) return;
            uint revision = binary.ReadUInt32();
            float remaining = binary.ReadSingle();
            float sugarRemaining = binary.ReadSingle();
            byte tzp = binary.ReadByte();
            // The TZP flag must be 0 or 1, and a TZP packet must carry positive remaining time.
            if (tzp > 1 || (tzp == 1 && remaining <= 0f)) return;
            // Timers must be finite and in range. The sugar time may exceed the overall time by at
            // most 0.1 s. Revision 0 is rejected; SendState increments before sending, so its
            // first packet carries 1.
            if (float.IsNaN(remaining) || float.IsInfinity(remaining) || remaining < 0f || remaining > RaptorCandyRushRules.MaxWireDurationSeconds ||
                float.IsNaN(sugarRemaining) || float.IsInfinity(sugarRemaining) || sugarRemaining < 0f || sugarRemaining > RaptorCandyRushRules.DurationSeconds ||
                sugarRemaining > remaining + 0.1f || revision == 0U) return;
            if (_network.IsServer)
            {
                // The server accepts state only from the raptor's owner, and only when it does not
                // own the raptor itself. It then relays to every client except the sender, using
                // its own freshly computed Remaining.
                if (AI.IsOwner || sender != AI.OwnerClientId || revision < _revision) return;
                _revision = revision;
                _expiresAt = Time.time + remaining;
                _sugarExpiresAt = Time.time + sugarRemaining;
                _tzpSource = tzp == 1;
                foreach (var client in _network.ConnectedClientsIds)
                    if (client != NetworkManager.ServerClientId && client != sender) Send(client);
            }
            else
            {
                // A client accepts state only from the server, never directly from another client.
                if (AI.IsOwner || sender != NetworkManager.ServerClientId || revision < _revision) return;
                _revision = revision;
                _expiresAt = Time.time + remaining;
                _sugarExpiresAt = Time.time + sugarRemaining;
                _tzpSource = tzp == 1;
            }
            // Aligning _hadEffect with the received state keeps the owner-only expiry branch in
            // Tick from firing on peers.
            _hadEffect = Active;
            AI.PupilEffect?.SetDilated(Active);
            RaptorPlugin.Log.LogInfo($"[CandyRush] peer update Raptor={AI.NetworkObjectId}, remaining={remaining:0.0}s, revision={revision}.");
        }
        catch (Exception error) when (error is EndOfStreamException || error is OverflowException)
        {
            RaptorPlugin.Log.LogWarning("[CandyRush] malformed state packet ignored.");
        }
    }

    /// <summary>
    /// Unregisters the channel and the connect callback and stops all ticking and sending; reuse
    /// would need another Initialize call.
    /// </summary>
    private void OnDisable()
    {
        if (_network != null && _ready)
        {
            _network.OnClientConnectedCallback -= Connected;
            _network.CustomMessagingManager?.UnregisterNamedMessageHandler(_channel);
        }
        AI?.PupilEffect?.SetDilated(false);
        _ready = false;
    }
}
