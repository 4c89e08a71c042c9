/*
 * Keeps a timed stun, from a flashbang or a chemical daze, and mirrors it across peers over a
 * per-raptor named message. The state is a local deadline plus a revision counter: the owner bumps
 * the revision on each start or clear and broadcasts it; the server applies it and forwards it to
 * other clients; receivers ignore revisions not newer than their own. SetRemaining maps a duration
 * onto the AI's stun timer and begin/end hooks. Tick keeps the owner's raptor frozen, resends
 * periodically and ends the stun on expiry. The server also hands the latest revision to newly
 * connecting clients.
 */
using System;
using System.IO;
using System.Text;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LethalRaptor;

/// <summary>Temporary flashbang state, kept outside Status/sync generation.
/// The owner drives a ten-second stun and replicates it through the server.</summary>
public sealed class RaptorFlashStun : MonoBehaviour
{
    private const byte WireVersion = 1;
    private const byte StateOp = 1;
    public RaptorAI AI = null!;
    private NetworkManager? _network;
    private string _channel = "";
    /// <summary>
    /// Local Time.time deadline; zero means no stun.
    /// </summary>
    private float _expiresAt;
    private float _nextResendAt;
    /// <summary>
    /// Starts far in the past so the first flash isn't throttled.
    /// </summary>
    private float _lastNativeFlashAt = -100f;
    private bool _ready;
    /// <summary>
    /// Pairs BeginFlashStun with EndFlashStun, so each is called once per stun.
    /// </summary>
    private bool _wasActive;
    /// <summary>
    /// Zero means nothing has been sent yet, and Broadcast and Connected send nothing until it
    /// rises.
    /// </summary>
    private uint _revision;
    internal bool Active => RaptorFlashStunRules.Remaining(Time.time, _expiresAt) > 0f &&
        AI != null && !AI.isEnemyDead;
    internal float Remaining => RaptorFlashStunRules.Remaining(Time.time, _expiresAt);

    internal void Initialize()
    {
        _network = AI.NetworkManager;
        if (_network == null) return;
        _channel = "LethalRaptor.FlashStun.v1." + AI.NetworkObjectId;
        _network.CustomMessagingManager.RegisterNamedMessageHandler(_channel, Receive);
        _network.OnClientConnectedCallback += Connected;
        _ready = true;
        RaptorPlugin.Log.LogInfo($"[FlashStun] Initialized Raptor={AI.NetworkObjectId}, owner={AI.IsOwner}.");
    }

    /// <summary>Owner transaction: a later start simply updates this one deadline.</summary>
    internal void NativeFlashbang()
    {
        if (AI == null || AI.isEnemyDead || AI.enemyType == null || !AI.enemyType.canBeStunned) return;
        if (Time.time - _lastNativeFlashAt < 0.2f) return;
        _lastNativeFlashAt = Time.time;
        if (AI.IsOwner)
        {
            AI.WeddingRing?.Cancel("native flashbang");
        }
        SetRemaining(RaptorFlashStunRules.DurationSeconds);
        if (AI.IsOwner && _ready)
        {
            _revision++;
            _nextResendAt = Time.time + RaptorFlashStunRules.StateResendSeconds;
            Broadcast();
            RaptorPlugin.Log.LogInfo($"[FlashStun] HOST/OWNER START Raptor={AI.NetworkObjectId}; " +
                $"10.0s, revision={_revision}; " +
                "normal movement and attacks suspended.");
        }
    }

    /// <summary>Owner-only Chemical Jug daze, using the same stun state.</summary>
    internal void ChemicalDaze()
    {
        if (!_ready || AI == null || !AI.IsOwner || AI.isEnemyDead) return;
        SetRemaining(10f);
        _revision++;
        _nextResendAt = Time.time + RaptorFlashStunRules.StateResendSeconds;
        Broadcast();
        RaptorPlugin.Log.LogInfo($"[ChemicalJug] ten-second daze START Raptor={AI.NetworkObjectId}; " +
            $"revision={_revision}, owner={AI.IsOwner}.");
    }

    /// <summary>
    /// Invalid values are ignored. A positive value sets the deadline, raises the stun timer,
    /// begins the stun once and replays the pose; zero ends an active stun.
    /// </summary>
    private void SetRemaining(float remaining)
    {
        if (!RaptorFlashStunRules.IsValidRemaining(remaining)) return;
        bool begin = !_wasActive && remaining > 0f;
        _expiresAt = remaining > 0f ? Time.time + remaining : 0f;
        if (remaining > 0f)
        {
            float normalized = RaptorFlashStunRules.NormalizedSeconds(
                remaining, AI.enemyType != null ? AI.enemyType.stunTimeMultiplier : 1f);
            // Max keeps a longer existing stun from being shortened.
            AI.stunNormalizedTimer = Mathf.Max(AI.stunNormalizedTimer, normalized);
            if (begin)
            {
                _wasActive = true;
                AI.BeginFlashStun();
            }
            AI.PosePlayer?.Play("Stunned_Loop", loop: true, 0.12f);
        }
        else if (_wasActive)
        {
            _wasActive = false;
            AI.EndFlashStun();
        }
    }

    /// <summary>Runs every network tick. The owner keeps the stunned raptor frozen and periodically resends
    /// the state; on expiry every copy ends the stun and the owner broadcasts an ordered clear revision.</summary>
    internal void Tick()
    {
        if (!_ready || AI == null) return;
        // On death the state is cleared without calling EndFlashStun.
        if (AI.isEnemyDead) { _expiresAt = 0f; _wasActive = false; return; }
        if (Active)
        {
            if (AI.IsOwner)
            {
                // Reassert the frozen path every tick while the stun is open.
                AI.FreezeForFlashStun();
                if (_network != null && _network.IsListening && Time.time >= _nextResendAt)
                {
                    _nextResendAt = Time.time + RaptorFlashStunRules.StateResendSeconds;
                    Broadcast();
                }
            }
        }
        else if (_wasActive)
        {
            // On expiry every copy ends its own stun; the owner then sends a new revision carrying
            // the cleared deadline so peers settle on the same state.
            _wasActive = false;
            // Only the owner broadcasts the clear revision.
            _expiresAt = 0f;
            AI.EndFlashStun();
            if (AI.IsOwner)
            {
                _revision++;
                Broadcast();
                RaptorPlugin.Log.LogInfo($"[FlashStun] COMPLETE Raptor={AI.NetworkObjectId}; " +
                    "ordinary locomotion/animation restored.");
            }
        }
    }

    /// <summary>
    /// Gives a newly connected client the current revision, if any exists, so it doesn't miss a
    /// stun already in progress.
    /// </summary>
    private void Connected(ulong client)
    {
        if (!_ready || _network == null || !_network.IsListening || !_network.IsServer ||
            client == NetworkManager.ServerClientId || _revision == 0) return;
        Send(client);
    }

    private void Broadcast()
    {
        if (_network == null || !_network.IsListening || _revision == 0) return;
        if (_network.IsServer)
        {
            foreach (ulong client in _network.ConnectedClientsIds)
                if (client != NetworkManager.ServerClientId) Send(client);
        }
        else Send(NetworkManager.ServerClientId);
    }

    /// <summary>
    /// Packs 10 bytes: version, op, revision (uint32) and remaining seconds (float). The time left
    /// is sent rather than the deadline, because Time.time is local to each peer.
    /// </summary>
    private void Send(ulong to)
    {
        if (_network == null || !_network.IsListening) return;
        using var memory = new MemoryStream(10);
        using (var writer = new BinaryWriter(memory, Encoding.UTF8, true))
        {
            writer.Write(WireVersion);
            writer.Write(StateOp);
            writer.Write(_revision);
            writer.Write(Remaining);
        }
        using var buffer = new FastBufferWriter(10, Allocator.Temp, -1);
        foreach (byte item in memory.ToArray()) buffer.WriteByteSafe(item);
        _network.CustomMessagingManager.SendNamedMessage(_channel, to, buffer,
            NetworkDelivery.Reliable);
    }

    /// <summary>
    /// Takes exactly 10 bytes and only strictly newer revisions: with 3 held, 3 is ignored and 4 is
    /// applied. The server accepts only from the owning client and forwards to every client except
    /// the sender.
    /// </summary>
    private void Receive(ulong sender, FastBufferReader reader)
    {
        if (!_ready || _network == null || !_network.IsListening ||
            reader.Length - reader.Position != 10 || AI.isEnemyDead) return;
        try
        {
            var bytes = new byte[10];
            for (int index = 0; index < bytes.Length; index++) reader.ReadByteSafe(out bytes[index]);
            using var stream = new MemoryStream(bytes, false);
            using var binary = new BinaryReader(stream);
            if (binary.ReadByte() != WireVersion || binary.ReadByte() != StateOp) return;
            uint revision = binary.ReadUInt32();
            float remaining = binary.ReadSingle();
            if (revision == 0 || !RaptorFlashStunRules.IsValidRemaining(remaining)) return;
            if (_network.IsServer)
            {
                if (AI.IsOwner || sender != AI.OwnerClientId || revision <= _revision) return;
                _revision = revision;
                SetRemaining(remaining);
                foreach (ulong client in _network.ConnectedClientsIds)
                    if (client != NetworkManager.ServerClientId && client != sender) Send(client);
            }
            else
            {
                if (AI.IsOwner || sender != NetworkManager.ServerClientId || revision <= _revision) return;
                _revision = revision;
                SetRemaining(remaining);
            }
            RaptorPlugin.Log.LogInfo($"[FlashStun] SYNC Raptor={AI.NetworkObjectId}, " +
                $"remaining={remaining:0.00}s, revision={revision}.");
        }
        catch (Exception error) when (error is EndOfStreamException or OverflowException)
        {
            RaptorPlugin.Log.LogWarning("[FlashStun] malformed state packet ignored.");
        }
    }

    /// <summary>
    /// Detaches the handlers and clears the local state without calling EndFlashStun.
    /// </summary>
    private void OnDisable()
    {
        if (_ready && _network != null)
        {
            _network.OnClientConnectedCallback -= Connected;
            _network.CustomMessagingManager?.UnregisterNamedMessageHandler(_channel);
        }
        _ready = false;
        _expiresAt = 0f;
        _wasActive = false;
    }
}
