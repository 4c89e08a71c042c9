/*
 * Raises the local player's fear in response to a raptor in three ways: seeing it swallow someone,
 * hearing its rage roar nearby, or being its current rage target. Witness fear comes from two
 * paths keyed on the same tongue shot sequence. ObserveSwallowAnimation caches a sighting while
 * the swallow plays. PlayerSwallowed, fired by the gulp event, either awards fear at once or parks
 * the gulp until a sighting arrives. The rage target is known only on the owner, which sends it to
 * the server over a per-raptor named message; the server relays it, and each copy frightens its
 * own player while the target stays fresh.
 */
using System;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LethalRaptor;

/// <summary>Runtime witness/target fear, synchronized from the raptor's current owner through the server.</summary>
public sealed class RaptorFear : MonoBehaviour
{
    /// <summary>
    /// Must be assigned before Initialize runs, since its NetworkObjectId names the message
    /// channel.
    /// </summary>
    public RaptorAI AI = null!;
    private NetworkManager? _manager;
    private string? _channel;
    private bool _ready;
    /// <summary>
    /// Target id received on non-owner copies; ulong.MaxValue means no target.
    /// </summary>
    private ulong _remoteTargetId = ulong.MaxValue;
    /// <summary>
    /// Time.time of the last Accept, compared against TargetExpirySeconds in Tick to decide whether
    /// the remote target is still trusted.
    /// </summary>
    private float _lastRemoteUpdateAt;
    /// <summary>
    /// Owner-side send state: a changed target goes out at once, and an unchanged non-empty target
    /// is resent every TargetHeartbeatSeconds so receivers don't let it expire.
    /// </summary>
    private ulong _lastSentTarget = ulong.MaxValue;
    private float _nextHeartbeat;
    /// <summary>
    /// Sighting cache: the shot and victim the local player saw being swallowed, valid until
    /// _seenSwallowUntil.
    /// </summary>
    private ulong _seenSwallowShot = ulong.MaxValue;
    private ulong _seenSwallowVictim = ulong.MaxValue;
    private float _seenSwallowUntil;
    /// <summary>
    /// A confirmed gulp not yet seen; a sighting before _pendingGulpUntil still awards fear.
    /// </summary>
    private ulong _pendingGulpShot = ulong.MaxValue;
    private ulong _pendingGulpVictim = ulong.MaxValue;
    private float _pendingGulpUntil;
    /// <summary>
    /// Shot sequence already rewarded, so each swallow frightens a copy's player at most once.
    /// </summary>
    private ulong _lastWitnessFearShot = ulong.MaxValue;
    /// <summary>
    /// Fixed buffer for RaycastNonAlloc; filling all 64 slots is treated as a blocked view.
    /// </summary>
    private readonly RaycastHit[] _witnessHits = new RaycastHit[64];
    private PlayerControllerB? LocalPlayer => StartOfRound.Instance?.localPlayerController;

    /// <summary>
    /// Can run repeatedly: it returns without setting _ready while the network isn't listening, so
    /// PlayerSwallowed and Tick retry it later.
    /// </summary>
    internal void Initialize()
    {
        if (_ready) return;
        _manager = AI.NetworkManager;
        if (_manager == null || !_manager.IsListening || _manager.CustomMessagingManager == null) return;
        // Every peer builds the same name from the network object id, so each raptor has its own
        // handler and the messages of different raptors don't mix.
        _channel = "LethalRaptor.FearTarget.v1." + AI.NetworkObjectId;
        _manager.CustomMessagingManager.RegisterNamedMessageHandler(_channel, Receive);
        _ready = true;
        RaptorPlugin.Log.LogInfo($"[RaptorFear] initialized Raptor={AI.NetworkObjectId}; " +
            $"owner={AI.IsOwner}, server={_manager.IsServer}, localPlayer={LocalPlayer?.playerClientId.ToString() ?? "none"}");
    }

    /// <summary>Called on every player instance from the gulp event. Only the matching live
    /// witness converts that event into temporary fear.</summary>
    internal void PlayerSwallowed(ulong victimId, double swallowedAt)
    {
        if (!_ready) Initialize();
        if (!_ready || AI.isEnemyDead)
        {
            RaptorPlugin.Log.LogWarning($"[RaptorFear] gulp skipped before witness check: Raptor={AI.NetworkObjectId}, " +
                $"victim={victimId}, ready={_ready}, dead={AI.isEnemyDead}");
            return;
        }
        var witness = LocalPlayer;
        // Each copy judges only its own local player as the witness.
        if (!EligibleWitness(witness, victimId))
        {
            if (!AI.IsOwner)
                RaptorPlugin.Log.LogInfo($"[RaptorFear] gulp observer ineligible: Raptor={AI.NetworkObjectId}, " +
                    $"victim={victimId}, local={witness?.playerClientId.ToString() ?? "none"}, " +
                    $"controlled={witness?.isPlayerControlled}, dead={witness?.isPlayerDead}");
            return;
        }
        var tongue = AI.TongueAttack.Snapshot;
        // The gulp counts only if the tongue's current shot is an empty-hand swallow of this same
        // victim in the Swallowing or Recovering phase.
        if (!RaptorFearRules.MatchingCommittedSwallow(
                tongue.Contact == TongueContact.EmptyHand,
                tongue.Phase is TonguePhase.Swallowing or TonguePhase.Recovering,
                tongue.PlayerId, victimId))
        {
            RaptorPlugin.Log.LogInfo($"[RaptorFear] gulp ignored (not current tongue swallow): " +
                $"Raptor={AI.NetworkObjectId}, victim={victimId}, shot={tongue.Sequence}, " +
                $"shotVictim={tongue.PlayerId}, phase={tongue.Phase}, contact={tongue.Contact}");
            return;
        }
        if (_lastWitnessFearShot == tongue.Sequence) return;
        bool seenDuringAnimation = RaptorFearRules.WitnessMemoryMatches(
            _seenSwallowShot, _seenSwallowVictim, _seenSwallowUntil, tongue.Sequence, victimId, Time.time);
        string visibility = "animation-completed";
        // A direct sight check runs only while still Swallowing; in Recovering only a cached
        // sighting counts, and visibility keeps its default text for the log.
        bool seenAtGulp = tongue.Phase == TonguePhase.Swallowing && CanSeeSwallow(witness!, out visibility);
        if (seenDuringAnimation || seenAtGulp)
        {
            AwardWitnessFear(witness!, tongue.Sequence, victimId, seenDuringAnimation);
            return;
        }
        // Otherwise the gulp stays open for 4 seconds, during which ObserveSwallowAnimation can
        // award it once the player sees the swallow.
        _pendingGulpShot = tongue.Sequence;
        _pendingGulpVictim = victimId;
        _pendingGulpUntil = Time.time + 4f;
        RaptorPlugin.Log.LogInfo($"[RaptorFear] confirmed gulp pending visual: observer={witness!.playerClientId}, " +
            $"Raptor={AI.NetworkObjectId}, victim={victimId}, shot={tongue.Sequence}, phase={tongue.Phase}, " +
            $"sight={visibility}, serverAge={AI.NetworkManager.ServerTime.Time - swallowedAt:0.000}s");
    }

    /// <summary>
    /// Marks the shot as rewarded and clears both the pending gulp and the sighting cache, so
    /// neither path can award this shot again.
    /// </summary>
    private void AwardWitnessFear(PlayerControllerB witness, ulong shot, ulong victim, bool animatedSight)
    {
        if (_lastWitnessFearShot == shot) return;
        _lastWitnessFearShot = shot;
        _pendingGulpShot = ulong.MaxValue; _pendingGulpVictim = ulong.MaxValue;
        _seenSwallowShot = ulong.MaxValue; _seenSwallowVictim = ulong.MaxValue;
        witness.JumpToFearLevel(RaptorFearRules.WitnessFear);
        RaptorPlugin.Log.LogInfo($"[RaptorFear] witness={witness.playerClientId} saw player={victim} swallowed " +
            $"by Raptor={AI.NetworkObjectId}, shot={shot}; fear>={RaptorFearRules.WitnessFear}, sawDuringAnimation={animatedSight}");
    }

    /// <summary>
    /// A witness must be controlled, alive, not the victim and not swallowed itself.
    /// </summary>
    private bool EligibleWitness(PlayerControllerB? witness, ulong victimId) => witness != null &&
        witness.isPlayerControlled && !witness.isPlayerDead && witness.playerClientId != victimId &&
        !RaptorCaptiveTargetRegistry.IsSwallowed(witness);

    /// <summary>
    /// Runs every Tick: it records at most one sighting per live memory window and then settles a
    /// matching pending gulp.
    /// </summary>
    private void ObserveSwallowAnimation()
    {
        if (AI.isEnemyDead || AI.TongueAttack == null) return;
        TongueSnapshot tongue = AI.TongueAttack.Snapshot;
        if (tongue.Phase != TonguePhase.Swallowing || tongue.Contact != TongueContact.EmptyHand ||
            tongue.PlayerId == ulong.MaxValue) return;
        PlayerControllerB? witness = LocalPlayer;
        // While a matching sighting is still remembered, the raycast is skipped.
        if (!EligibleWitness(witness, tongue.PlayerId) || RaptorFearRules.WitnessMemoryMatches(
                _seenSwallowShot, _seenSwallowVictim, _seenSwallowUntil, tongue.Sequence, tongue.PlayerId, Time.time)) return;
        if (!CanSeeSwallow(witness!, out string visibility)) return;
        _seenSwallowShot = tongue.Sequence;
        _seenSwallowVictim = tongue.PlayerId;
        // A sighting at Time.time 10.0 stays valid until 14.0.
        _seenSwallowUntil = Time.time + RaptorFearRules.WitnessMemorySeconds;
        RaptorPlugin.Log.LogInfo($"[RaptorFear] visual witness cached: observer={witness!.playerClientId}, " +
            $"Raptor={AI.NetworkObjectId}, shot={tongue.Sequence}, victim={tongue.PlayerId}");
        // A pending gulp is awarded only for the same shot and victim, inside its window, and
        // while the stomach still holds the victim.
        if (_pendingGulpShot == tongue.Sequence && _pendingGulpVictim == tongue.PlayerId &&
            Time.time <= _pendingGulpUntil && AI.Stomach.ContainsPlayer(tongue.PlayerId))
            AwardWitnessFear(witness, tongue.Sequence, tongue.PlayerId, animatedSight: true);
    }

    /// <summary>
    /// Runs the checks from cheapest to dearest (distance, on screen, line of sight) and reports
    /// which one failed through reason.
    /// </summary>
    private bool CanSeeSwallow(PlayerControllerB witness, out string reason)
    {
        Camera? witnessCamera = witness.gameplayCamera;
        if (witnessCamera == null) { reason = "no-camera"; return false; }
        Vector3 target = AI.FeedItemMouthPoint;
        Vector3 eye = witnessCamera.transform.position;
        Vector3 delta = target - eye;
        float squaredRange = delta.sqrMagnitude;
        // Squared values are compared: 30 m becomes 900, so no square root is needed to reject far
        // witnesses.
        if (!RaptorFearRules.WithinRadius(squaredRange, RaptorFearRules.WitnessDistance))
        { reason = "distance"; return false; }
        Vector3 viewport = witnessCamera.WorldToViewportPoint(target);
        // Viewport z at or below zero is behind the camera; x or y outside 0..1 is off screen.
        if (viewport.z <= 0f || viewport.x < 0f || viewport.x > 1f || viewport.y < 0f || viewport.y > 1f)
        { reason = "off-screen"; return false; }
        float range = Mathf.Sqrt(squaredRange);
        // Guards the division that normalizes delta below.
        if (range <= 0.001f) { reason = "same-point"; return true; }
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -5;
        int hitCount = Physics.RaycastNonAlloc(eye, delta / range, _witnessHits, range, mask,
            QueryTriggerInteraction.Ignore);
        // A full buffer may hide further hits, so it counts as blocked.
        if (hitCount == _witnessHits.Length)
        { reason = "too-many-obstacles"; return false; }
        for (int index = 0; index < hitCount; index++)
        {
            Collider collider = _witnessHits[index].collider;
            // The raptor's own colliders, triggers, enemies, players and grabbable items don't
            // block; any other hit does, so the unsorted hit order doesn't matter.
            if (collider == null || collider.isTrigger || collider.transform.IsChildOf(AI.transform) ||
                collider.GetComponentInParent<EnemyAI>() != null ||
                collider.GetComponentInParent<PlayerControllerB>() != null ||
                collider.GetComponentInParent<GrabbableObject>() != null) continue;
            reason = "world-obstacle:" + collider.name;
            return false;
        }
        reason = "visible";
        return true;
    }

    /// <summary>
    /// Each copy checks only its local player, who gets moderate fear within 30 m of the raptor;
    /// nothing happens while truck-resting.
    /// </summary>
    internal void RageTransitionStarted()
    {
        if (!_ready || AI.isEnemyDead || AI.IsTruckResting) return;
        var player = LocalPlayer;
        if (player == null || !player.isPlayerControlled || player.isPlayerDead) return;
        float distanceSquared = (player.transform.position - AI.transform.position).sqrMagnitude;
        if (!RaptorFearRules.WithinRadius(distanceSquared, RaptorFearRules.RageRoarDistance)) return;
        player.JumpToFearLevel(RaptorFearRules.ModerateFear);
        RaptorPlugin.Log.LogInfo($"[RaptorFear] nearby player={player.playerClientId} heard Rage_Start " +
            $"from Raptor={AI.NetworkObjectId}; fear>={RaptorFearRules.ModerateFear}");
    }

    internal void Tick()
    {
        if (!_ready) Initialize();
        if (!_ready || _manager == null || !_manager.IsListening) return;
        ObserveSwallowAnimation();
        // Rage counts only while alive, not truck-resting and in a state ActiveRageState accepts.
        bool rageActive = !AI.isEnemyDead && !AI.IsTruckResting && RaptorFearRules.ActiveRageState(AI.currentBehaviourStateIndex);
        // Only the owner picks a target, and only a live, controlled, unswallowed one; otherwise
        // MaxValue clears it.
        ulong desiredTarget = AI.IsOwner && rageActive && AI.targetPlayer != null &&
            AI.targetPlayer.isPlayerControlled && !AI.targetPlayer.isPlayerDead &&
            !RaptorCaptiveTargetRegistry.IsSwallowed(AI.targetPlayer) ? AI.targetPlayer.playerClientId : ulong.MaxValue;
        // && binds tighter than ||, so this sends on any change, or on a due heartbeat for a
        // non-empty target. Target 2 is resent every 0.3 s; switching to MaxValue sends once and
        // then stops.
        if (AI.IsOwner && (desiredTarget != _lastSentTarget || Time.time >= _nextHeartbeat && desiredTarget != ulong.MaxValue))
        {
            _lastSentTarget = desiredTarget;
            _nextHeartbeat = Time.time + RaptorFearRules.TargetHeartbeatSeconds;
            // An owner that is the server relays directly; a client owner goes through the server.
            if (_manager.IsServer) Relay(desiredTarget); else Send(NetworkManager.ServerClientId, desiredTarget);
        }
        var player = LocalPlayer;
        if (player == null || player.isPlayerDead || !player.isPlayerControlled || !rageActive) return;
        ulong authoritativeTarget = AI.IsOwner ? desiredTarget : _remoteTargetId;
        // Non-owners trust the remote target for 1.2 s after the last update, which spans several
        // missed 0.3 s heartbeats.
        bool fresh = AI.IsOwner || Time.time - _lastRemoteUpdateAt <= RaptorFearRules.TargetExpirySeconds;
        if (RaptorFearRules.OwnTarget(player.playerClientId, authoritativeTarget, rageActive, fresh))
            player.JumpToFearLevel(RaptorFearRules.MaximumFear);
    }

    /// <summary>
    /// Writes 9 bytes: version byte 1, then the 8 bytes of target in BitConverter order, which
    /// Receive rebuilds with ToUInt64.
    /// </summary>
    private void Send(ulong peer, ulong target)
    {
        if (!_ready || _manager == null || _channel == null || !_manager.IsListening) return;
        using var writer = new FastBufferWriter(9, Allocator.Temp, -1);
        writer.WriteByteSafe(1);
        foreach (byte item in BitConverter.GetBytes(target)) writer.WriteByteSafe(item);
        _manager.CustomMessagingManager.SendNamedMessage(_channel, peer, writer,
            NetworkDelivery.ReliableSequenced);
    }
    /// <summary>
    /// Skips the owner, which already knows the target, and applies it locally when the server
    /// isn't the owner.
    /// </summary>
    private void Relay(ulong target)
    {
        if (_manager == null) return;
        foreach (ulong client in _manager.ConnectedClientsIds)
            if (client != NetworkManager.ServerClientId && client != AI.OwnerClientId) Send(client, target);
        if (!AI.IsOwner) Accept(target);
    }
    private void Accept(ulong target) { _remoteTargetId = target; _lastRemoteUpdateAt = Time.time; }
    /// <summary>
    /// Takes exactly 9 bytes. The server accepts only from the owning client and clients only from
    /// the server; owner copies drop everything.
    /// </summary>
    private void Receive(ulong sender, FastBufferReader reader)
    {
        if (!_ready || _manager == null || reader.Length - reader.Position != 9) return;
        if (_manager.IsServer && (sender != AI.OwnerClientId || AI.IsOwner)) return;
        if (!_manager.IsServer && (sender != NetworkManager.ServerClientId || AI.IsOwner)) return;
        reader.ReadByteSafe(out byte version);
        if (version != 1) return;
        var bytes = new byte[8];
        for (int index = 0; index < bytes.Length; index++) reader.ReadByteSafe(out bytes[index]);
        ulong target = BitConverter.ToUInt64(bytes, 0);
        // A non-empty target is dropped unless it names a live, controlled, unswallowed player;
        // MaxValue always passes so a clear gets through.
        if (target != ulong.MaxValue)
        {
            bool live = false;
            foreach (var player in StartOfRound.Instance?.allPlayerScripts ?? Array.Empty<PlayerControllerB>())
                if (player != null && player.playerClientId == target && player.isPlayerControlled &&
                    !player.isPlayerDead && !RaptorCaptiveTargetRegistry.IsSwallowed(player))
                { live = true; break; }
            if (!live) return;
        }
        if (_manager.IsServer) Relay(target); else Accept(target);
    }
    private void OnDestroy()
    {
        // Unregisters only if Initialize finished.
        if (!_ready || _manager == null || _channel == null) return;
        if (_manager.CustomMessagingManager != null)
            _manager.CustomMessagingManager.UnregisterNamedMessageHandler(_channel);
        _ready = false;
    }
}

/// <summary>Pure fear freshness/target policy used by the MonoBehaviour.</summary>
internal static class RaptorFearRules
{
    /// <summary>
    /// Fear levels passed to JumpToFearLevel; witness fear sits between the roar level and the
    /// target level.
    /// </summary>
    internal const float ModerateFear = 0.5f;
    internal const float WitnessFear = 0.7f;
    internal const float MaximumFear = 1f;
    internal const float WitnessDistance = 30f;
    internal const float RageRoarDistance = 30f;
    internal const float TargetHeartbeatSeconds = 0.3f;
    internal const float TargetExpirySeconds = 1.2f;
    internal const double MaximumSwallowEventAgeSeconds = 2.5;
    internal const float WitnessMemorySeconds = 4f;

    /// <summary>
    /// ulong.MaxValue marks an empty cache, which never matches.
    /// </summary>
    internal static bool WitnessMemoryMatches(ulong seenShot, ulong seenVictim, float visibleUntil,
        ulong currentShot, ulong swallowedVictim, float now)
        => seenShot != ulong.MaxValue && seenShot == currentShot && seenVictim == swallowedVictim &&
           now <= visibleUntil;

    /// <summary>
    /// ulong.MaxValue as the shot victim means no player was caught.
    /// </summary>
    internal static bool MatchingCommittedSwallow(bool emptyHand, bool swallowOrRecovery,
        ulong shotVictim, ulong rosterVictim)
        => emptyHand && swallowOrRecovery && shotVictim != ulong.MaxValue && shotVictim == rosterVictim;

    internal static bool ActiveRageState(int state) => state == 2 || state == 3 || state == 4;
    /// <summary>
    /// Rejects unset, future-dated and stale times: now 10.0 with swallowedAt 8.0 gives true, and
    /// 7.0 gives false (3.0 s &gt; 2.5 s).
    /// </summary>
    internal static bool FreshGulp(double now, double swallowedAt) => swallowedAt > 0d &&
        now >= swallowedAt && now - swallowedAt <= MaximumSwallowEventAgeSeconds;
    internal static bool WithinRadius(float squaredDistance, float radius)
        => squaredDistance <= radius * radius;
    /// <summary>
    /// All four conditions must hold, and an empty target never matches a player.
    /// </summary>
    internal static bool OwnTarget(ulong localPlayerId, ulong authoritativeTargetId, bool rageActive, bool fresh)
        => rageActive && fresh && authoritativeTargetId != ulong.MaxValue && localPlayerId == authoritativeTargetId;
}
