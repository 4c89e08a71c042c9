/*
 * Watches one naturally born GiantKiwiAI adult and, each frame, keeps its indoor AI-node area
 * confirmed, may restore its native watched threat and log melee diagnostics, then periodically
 * prompts the native react-to-attack routine with the nearest targetable player. Initialize must
 * run before the first Update; otherwise the null kiwi makes Update destroy the component.
 * ConfirmBirthArea can later change the indoor flag, which resets area readiness so the next
 * EnsureBirthArea runs at once. The watch recovery and attack diagnostics are internal, so they
 * can be driven from elsewhere; Update calls them only when RaptorSapsuckerBirth reports no native
 * update hook installed. Destroying the component also destroys the nest anchor it was handed.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace LethalRaptor;

/// <summary>
/// Per-instance diagnostics/startup cleanup for natural Sapsucker births.
/// It deliberately does not write an aggressive enemy behavior state on
/// arbitrary netcode frames. Instead it gives the shared native AI a confirmed
/// agent/node area and native attack cadence, while the native melee animation,
/// HP, collision and kill-player RPCs remain responsible for actual damage.
/// </summary>
public sealed class RaptorBornSapsuckerMarker : MonoBehaviour
{
    /// <summary>
    /// The adult this component serves. A null or dead kiwi makes Update remove the component, and
    /// the recovery and diagnostic methods ignore any other kiwi passed in.
    /// </summary>
    private GiantKiwiAI? _kiwi;
    private GameObject? _nestAnchor;
    /// <summary>
    /// Time.time at Initialize. The birth grace in both Update and RecoverNativeWatchedThreat is
    /// measured from this value.
    /// </summary>
    private float _bornAt;
    /// <summary>
    /// Earliest time of the next player scan. It starts at the end of the birth grace and then
    /// advances 0.85 s per scan.
    /// </summary>
    private float _nextThreatScan;
    /// <summary>
    /// One log throttle shared by Update's no-target, rejected, prompt and failure notices.
    /// </summary>
    private float _nextNotice;
    private bool _bornIndoors;
    /// <summary>
    /// True once GetAINodes has produced at least one node. A failed refresh or a change of the
    /// indoor flag clears it.
    /// </summary>
    private bool _areaReady;
    /// <summary>
    /// Throttles EnsureBirthArea to at most one attempt per second.
    /// </summary>
    private float _nextAreaCheck;
    private float _nextAreaNotice;
    private float _nextMeleeNotice;
    private float _nextRecoveryNotice;
    /// <summary>
    /// Count of watched-threat restorations. It appears only in log lines.
    /// </summary>
    private int _nativeWatchRecoveries;

    /// <summary>
    /// Only a real change of the flag matters. It marks the area unready and zeroes the check time,
    /// so the next EnsureBirthArea runs immediately. Repeating the same value keeps the current
    /// readiness.
    /// </summary>
    internal void ConfirmBirthArea(bool bornIndoors)
    {
        if (_bornIndoors != bornIndoors)
        {
            _bornIndoors = bornIndoors;
            _areaReady = false;
            _nextAreaCheck = 0f;
        }
    }

    /// <summary>
    /// Example: called at Time.time 100 with grace G, the first area check runs on the next Update
    /// and the first player scan at 100 + G.
    /// </summary>
    internal void Initialize(GiantKiwiAI kiwi, GameObject anchor, bool bornIndoors)
    {
        _kiwi = kiwi;
        _nestAnchor = anchor;
        _bornAt = Time.time;
        _nextThreatScan = _bornAt + RaptorSapsuckerThreatRules.BirthGraceSeconds;
        _bornIndoors = bornIndoors;
        _nextAreaCheck = _bornAt;
    }

    /// <summary>
    /// Runs at most once per second. RaptorSapsuckerIndoorRules.NeedsRefresh decides from the birth
    /// flag, the current outdoor flag and readiness whether any refresh is needed.
    /// </summary>
    private void EnsureBirthArea(GiantKiwiAI kiwi)
    {
        if (Time.time < _nextAreaCheck) return;
        _nextAreaCheck = Time.time + 1f;
        if (!RaptorSapsuckerIndoorRules.NeedsRefresh(
                _bornIndoors, kiwi.isOutside, _areaReady)) return;

        try
        {
            // The outdoor flag is cleared before GetAINodes is called, so the node refresh runs
            // with the kiwi marked as indoors.
            kiwi.isOutside = false;
            kiwi.GetAINodes();
            NavMeshAgent agent = kiwi.agent;
            bool navReady = agent != null && agent.enabled && agent.isOnNavMesh;
            // Readiness depends only on having nodes. An agent off the NavMesh still counts as
            // ready but keeps the log interval short.
            _areaReady = kiwi.allAINodes != null && kiwi.allAINodes.Length > 0;
            if (Time.time >= _nextAreaNotice)
            {
                // The next notice comes after 30 s when both nodes and agent are ready, otherwise
                // after 5 s, so a bad state keeps being reported.
                _nextAreaNotice = Time.time + (_areaReady && navReady ? 30f : 5f);
                RaptorPlugin.Log.LogInfo(
                    $"[SapsuckerBirth] indoor AI adult={kiwi.NetworkObjectId} " +
                    $"owner={kiwi.OwnerClientId} " +
                    $"outdoorFlag={kiwi.isOutside} " +
                    $"indoorNodes={kiwi.allAINodes?.Length ?? 0} " +
                    $"navReady={navReady} " +
                    $"navStatus={(navReady ? agent!.pathStatus.ToString() : "unavailable")}; " +
                    "original EnemyType untouched.");
                if (!navReady && kiwi.IsOwner)
                    RaptorPlugin.Log.LogWarning(
                        $"[SapsuckerBirth] adult={kiwi.NetworkObjectId} lacks a valid " +
                        "NavMesh agent indoors; inspect birth position and NavMesh before " +
                        "changing native movement.");
            }
        }
        catch (Exception e)
        {
            // A failure clears readiness, which makes RecoverNativeWatchedThreat return early
            // until a later check succeeds.
            _areaReady = false;
            if (Time.time >= _nextAreaNotice)
            {
                _nextAreaNotice = Time.time + 5f;
                RaptorPlugin.Log.LogWarning(
                    "[SapsuckerBirth] native indoor AI-node refresh failed: " +
                    RaptorPrivacy.Error(e));
            }
        }
    }

    /// <summary>
    /// Recovers the native HUD target used by its melee attack. Some Sapsuckers
    /// complete a lay with threat HUD cleared while their attack timer is
    /// already ready. Populating the fields the unpatched attack prepare
    /// routine consumes lets the native animation/hitbox/RPCs do the damage.
    /// </summary>
    internal void RecoverNativeWatchedThreat(GiantKiwiAI kiwi)
    {
        // Acts only for the indoor-born kiwi given to Initialize, and only once its node area is
        // ready.
        if (!_bornIndoors || _kiwi != kiwi || kiwi == null || !_areaReady) return;
        // Both reflected field handles must exist, because one is read and the other written
        // below.
        if (RaptorSapsuckerBirth.NativeWatchingThreat == null ||
            RaptorSapsuckerBirth.NativeAttackingThreat == null) return;
        // Restoration applies only in behaviour state 2, indoors, alive and not stunned.
        if (kiwi.currentBehaviourStateIndex != 2 || kiwi.isOutside ||
            kiwi.isEnemyDead || kiwi.stunNormalizedTimer > 0f) return;
        if (Time.time < _bornAt + RaptorSapsuckerThreatRules.BirthGraceSeconds) return;
        // Only the owner needs a working agent. Non-owners skip this check.
        if (kiwi.IsOwner &&
            (kiwi.agent == null || !kiwi.agent.enabled || !kiwi.agent.isOnNavMesh)) return;

        try
        {
            // An existing watched threat is never overwritten.
            if (RaptorSapsuckerBirth.NativeWatchingThreat.GetValue(kiwi) is IVisibleThreat)
                return;
            IVisibleThreat? threat = RaptorSapsuckerBirth.NativeAttackingThreat
                .GetValue(kiwi) as IVisibleThreat;
            PlayerControllerB? player = null;
            Transform? transform = threat?.GetThreatTransform();
            if (transform != null)
                player = transform.GetComponent<PlayerControllerB>()
                         ?? transform.GetComponentInParent<PlayerControllerB>();
            // If the attacking threat is missing or does not resolve to a player through its
            // transform or a parent, targetPlayer is used as both the threat and the player.
            if (player == null)
            {
                IVisibleThreat? candidate = kiwi.targetPlayer;
                if (candidate != null)
                {
                    threat = candidate;
                    transform = candidate.GetThreatTransform();
                    player = kiwi.targetPlayer;
                }
            }
            if (threat == null || player == null || transform == null) return;
            Transform? look = threat.GetThreatLookTransform();
            if (look == null || kiwi.eye == null) return;
            // The squared distance is passed as-is to CanRestore, and the square root is taken
            // only for the log.
            float distanceSqr = (transform.position - kiwi.transform.position).sqrMagnitude;
            bool targetable = player.isPlayerControlled &&
                !player.isPlayerDead && !player.isInHangarShipRoom &&
                !threat.IsThreatDead() && player != kiwi.abandonedThreat &&
                kiwi.PlayerIsTargetable(player, false, false, true);
            if (!RaptorSapsuckerMeleeRules.CanRestore(
                    _bornIndoors, _areaReady, kiwi.isOutside,
                    kiwi.currentBehaviourStateIndex == 2, targetable,
                    distanceSqr)) return;
            StartOfRound? round = StartOfRound.Instance;
            // A missing StartOfRound, or any hit on its collider/room/default mask between the eye
            // and the threat's look point, aborts the restore. Trigger colliders are ignored.
            if (round == null || Physics.Linecast(kiwi.eye.position, look.position,
                    round.collidersAndRoomMaskAndDefault,
                    QueryTriggerInteraction.Ignore)) return;

            // This reflective write is the only change the method makes to the kiwi. Damage is
            // left to the native attack that reads this field.
            RaptorSapsuckerBirth.NativeWatchingThreat.SetValue(kiwi, threat);
            _nativeWatchRecoveries++;
            if (Time.time >= _nextRecoveryNotice)
            {
                _nextRecoveryNotice = Time.time + 5f;
                RaptorPlugin.Log.LogInfo(
                    $"[SapsuckerBirth] MELEE RECOVER adult={kiwi.NetworkObjectId} " +
                    $"owner={kiwi.IsOwner}/{kiwi.OwnerClientId} " +
                    $"player={player.playerClientId} " +
                    $"distance={Mathf.Sqrt(distanceSqr):0.00}m " +
                    $"state={kiwi.currentBehaviourStateIndex} " +
                    $"restores={_nativeWatchRecoveries}; native animator and " +
                    "damage remain authoritative.");
            }
        }
        catch (Exception e)
        {
            if (Time.time >= _nextRecoveryNotice)
            {
                _nextRecoveryNotice = Time.time + 5f;
                Exception error = e.InnerException ?? e;
                RaptorPlugin.Log.LogWarning(
                    $"[SapsuckerBirth] newborn melee watched-target recovery failed: " +
                    RaptorPrivacy.Error(error));
            }
        }
    }

    /// <summary>
    /// Read-only diagnostics, at most one log per 4 s. The throttle advances before the try, so a
    /// failing read also waits 4 s.
    /// </summary>
    internal void ReportNativeAttackAnimation(GiantKiwiAI kiwi)
    {
        if (!_bornIndoors || _kiwi != kiwi || kiwi == null ||
            kiwi.currentBehaviourStateIndex != 2 || Time.time < _nextMeleeNotice)
            return;
        _nextMeleeNotice = Time.time + 4f;
        try
        {
            bool watching = RaptorSapsuckerBirth.NativeWatchingThreat
                ?.GetValue(kiwi) is IVisibleThreat;
            bool attacking = RaptorSapsuckerBirth.NativeAttackingThreat
                ?.GetValue(kiwi) is IVisibleThreat;
            bool attackingFlag = kiwi.creatureAnimator != null &&
                                 kiwi.creatureAnimator.GetBool("Attacking");
            // A missing handle or a non-float value becomes NaN, which is printed as is.
            float delay = RaptorSapsuckerBirth.NativeAttackDelay?.GetValue(kiwi)
                          is float f ? f : float.NaN;
            PlayerControllerB? target = kiwi.targetPlayer;
            // -1 marks "no target" in the log.
            float distance = target != null
                ? Vector3.Distance(kiwi.transform.position, target.transform.position)
                : -1f;
            string state = kiwi.creatureAnimator != null
                ? kiwi.creatureAnimator.GetCurrentAnimatorStateInfo(0)
                    .shortNameHash.ToString()
                : "noAnimator";
            RaptorPlugin.Log.LogInfo(
                $"[SapsuckerBirth] MELEE DIAG adult={kiwi.NetworkObjectId} " +
                $"owner={kiwi.IsOwner}/{kiwi.OwnerClientId} state={kiwi.currentBehaviourStateIndex} " +
                $"watching={watching} attackingThreat={attacking} " +
                $"target={(target != null ? target.playerClientId.ToString() : "none")} " +
                $"distance={distance:0.00}m delay={delay:0.00}s " +
                $"animatorAttacking={attackingFlag} animStateHash={state} " +
                $"recoveries={_nativeWatchRecoveries}; no custom damage.");
        }
        catch (Exception e)
        {
            RaptorPlugin.Log.LogWarning(
                "[SapsuckerBirth] native melee animation diagnostics unavailable: " +
                RaptorPrivacy.Error(e));
        }
    }

    /// <summary>
    /// Order per frame: self-removal check, area refresh, fallback recovery and diagnostics, then a
    /// throttled player scan and native prompt.
    /// </summary>
    private void Update()
    {
        GiantKiwiAI? kiwi = _kiwi;
        if (kiwi == null || kiwi.isEnemyDead)
        {
            // Removing the component triggers OnDestroy, which also destroys the nest anchor.
            Destroy(this);
            return;
        }

        EnsureBirthArea(kiwi);
        // Recovery and diagnostics run here only as the fallback path when the native update hook
        // is not installed.
        if (!RaptorSapsuckerBirth.NativeUpdateHookInstalled)
        {
            RecoverNativeWatchedThreat(kiwi);
            ReportNativeAttackAnimation(kiwi);
        }

        bool navReady = kiwi.agent != null && kiwi.agent.enabled &&
                        kiwi.agent.isOnNavMesh;
        if (!RaptorSapsuckerIndoorRules.CanAttemptNativeAttack(
                _bornIndoors, _areaReady, kiwi.isOutside, navReady))
            return;

        if (Time.time < _nextThreatScan) return;
        // The throttle advances before the owner and network checks, so a non-owner also waits the
        // full 0.85 s between evaluations.
        _nextThreatScan = Time.time + 0.85f;

        bool owner = kiwi.IsOwner;
        bool netReady = kiwi.NetworkObject != null &&
                        kiwi.NetworkObject.IsSpawned;
        bool stunned = kiwi.stunNormalizedTimer > 0f;
        bool inNativeAttackState = kiwi.currentBehaviourStateIndex == 2;
        bool birthGraceOver = Time.time >= _bornAt + RaptorSapsuckerThreatRules.BirthGraceSeconds;
        // CanPrompt combines ownership, spawn state, death, stun, behaviour state 2 and the end of
        // the birth grace.
        if (!RaptorSapsuckerThreatRules.CanPrompt(
                owner, netReady, kiwi.isEnemyDead, stunned,
                inNativeAttackState, birthGraceOver)) return;
        if (RaptorSapsuckerBirth.NativeReactToAttack == null) return;

        // This is the same native player-prompt route used by the vanilla
        // aggressive Kiwi, not a custom bite. It deliberately excludes the
        // native permanent aggression flag, which is part of the egg/juvenile
        // AI and therefore also part of what made the adult wander/chitter.
        // The unpatched native attack animation handles collision and damage.
        PlayerControllerB? best = null;
        // 484 is 22 squared, so only players closer than 22 m can be chosen. All comparisons use
        // squared distances.
        float bestDistance = 484f;
        PlayerControllerB?[]? players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null) return;
        Vector3 kiwiPos = kiwi.transform.position;
        foreach (PlayerControllerB? candidate in players)
        {
            if (candidate == null) continue;
            float candidateDistance = (candidate.transform.position - kiwiPos).sqrMagnitude;
            if (!RaptorSapsuckerThreatRules.IsCandidate(
                    candidate.isPlayerControlled && !candidate.isPlayerDead,
                    candidate.isInHangarShipRoom, candidate != null,
                    candidateDistance)) continue;
            // Strict less-than means that at equal distance the earlier entry in allPlayerScripts
            // is kept.
            if (candidateDistance >= bestDistance) continue;
            // The native targetable check is reached only for candidates that pass the rules and
            // would improve on the current best distance.
            if (!kiwi.PlayerIsTargetable(candidate, false, false, true)) continue;
            best = candidate;
            bestDistance = candidateDistance;
        }
        if (best == null)
        {
            if (Time.time >= _nextNotice)
            {
                _nextNotice = Time.time + 10f;
                RaptorPlugin.Log.LogInfo(
                    $"[SapsuckerBirth] adult={kiwi.NetworkObjectId} no native-targetable " +
                    "players in range; " +
                    $"bornIndoor={_bornIndoors} kiwiOutside={kiwi.isOutside}, " +
                    $"navReady={navReady}.");
            }
            return;
        }

        if (!kiwi.PlayerIsTargetable(best, false, false, true))
        {
            if (Time.time >= _nextNotice)
            {
                _nextNotice = Time.time + 5f;
                RaptorPlugin.Log.LogWarning(
                    $"[SapsuckerBirth] adult={kiwi.NetworkObjectId} rejected " +
                    $"client={best.playerClientId} inside={best.isInsideFactory} " +
                    $"bornIndoor={_bornIndoors} kiwiOutside={kiwi.isOutside}; " +
                    "no native attack invoked.");
            }
            return;
        }

        try
        {
            // Calls the native reaction through reflection with the chosen player and true as its
            // two arguments. No damage is applied here.
            RaptorSapsuckerBirth.NativeReactToAttack.Invoke(
                kiwi, new object[] { best, true });
            if (Time.time > _nextNotice)
            {
                _nextNotice = Time.time + 10f;
                RaptorPlugin.Log.LogInfo(
                    $"[SapsuckerBirth] native threat prompt adult={kiwi.NetworkObjectId} " +
                    $"target={best.playerClientId} " +
                    $"targetInside={best.isInsideFactory}, " +
                    $"distance={Mathf.Sqrt(bestDistance):0.0}m, " +
                    $"owner={kiwi.OwnerClientId}, state={kiwi.currentBehaviourStateIndex}, " +
                    $"pathStatus={(navReady && kiwi.agent != null ? kiwi.agent.pathStatus.ToString() : "none")}; " +
                    "actual collision/damage must be confirmed in game.");
            }
        }
        catch (Exception e)
        {
            if (Time.time > _nextNotice)
            {
                _nextNotice = Time.time + 10f;
                Exception error = e.InnerException ?? e;
                RaptorPlugin.Log.LogWarning(
                    $"[SapsuckerBirth] native threat-response invocation failed " +
                    $"(no custom damage attempted): {RaptorPrivacy.Error(error)}");
            }
        }
    }

    /// <summary>
    /// The component owns the nest anchor and destroys it with itself, whether it removes itself or
    /// is destroyed from elsewhere.
    /// </summary>
    private void OnDestroy()
    {
        if (_nestAnchor != null) Destroy(_nestAnchor);
        _nestAnchor = null;
        _kiwi = null;
    }
}
