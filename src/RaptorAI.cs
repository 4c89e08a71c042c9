/*
 * Drives a networked enemy as a state machine over the State enum. The NetworkObject owner makes
 * every decision, while other clients only present pose and audio and apply claw damage to their
 * own player. Update runs each frame on every client: it removes instances left from an earlier
 * round, ticks the attached feature components and stops early for cruiser rest, egg laying, stun
 * and death. After that it lets the owner start queued TZP, chemical or pickle reactions and
 * steer. DoAIInterval runs the per-state Tick methods, every transition goes through SwitchState,
 * and Roaming picks AI-node legs by path-length scoring against remembered visits and failures.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LethalRaptor
{// CLASS DECLARATION + FIELDS

    /// <summary>
    /// Holds per-feature component references and the private timers and flags they share. Start
    /// calls several components without a null check (Stomach, TongueAttack, ItemEating,
    /// ItemEffects, JetpackFlight, FlashStun, PupilEffect, CandyRush), and its log reads
    /// PosePlayer.RigNodes, so these must be assigned before Start runs or Start throws.
    /// </summary>
    public sealed class RaptorAI : EnemyAI
    {
        /// <summary>
        /// Pose driver for all clip playback. ApplyAnimationForState and FindRigNode do nothing
        /// when it is null, and Mouth_Socket is looked up among its RigNodes.
        /// </summary>
        public RaptorPosePlayer PosePlayer;
        public RaptorTongueAttack TongueAttack;
        public RaptorShotgunAttack ShotgunAttack;
        public RaptorMaskCorruption MaskCorruption;
        public RaptorCadaverContainment CadaverContainment;
        public RaptorStomach Stomach;
        public RaptorItemEating ItemEating;
        public RaptorCruiserCapture Cruiser;
        public RaptorDoorBreaker DoorBreaker;
        public RaptorTruckVisual TruckVisual;
        public RaptorSapsuckerIncubation SapsuckerIncubation;
        public RaptorPillTailTransfer PillTailTransfer;
        /// <summary>
        /// Set on every client while a sapsucker or pill-tail laying holds the body. The first
        /// Update after laying ends clears it and, on the owner, restarts the agent, because the
        /// hold had zeroed its speed.
        /// </summary>
        private bool _wasSapsuckerLaying;
        public RaptorZapGunShield ZapGunShield;
        public RaptorItemEffects ItemEffects;
        public RaptorJetpackFlight JetpackFlight;
        public RaptorSwipeAudio SwipeAudio;
        public RaptorEventAudio EventAudio;
        public RaptorCandyRush CandyRush;
        /// <summary>
        /// _tzpRageQueued is raised by QueueTzpRage and consumed in Update once the tongue is idle;
        /// BeginTzpRage then sets _tzpRageActive, and EndRage clears it. While either flag is set,
        /// StartOrRefreshRage ignores every hit.
        /// </summary>
        private bool _tzpRageQueued;
        private bool _tzpRageActive;
        public RaptorHumanTaste HumanTaste;
        public RaptorWeddingRing WeddingRing;
        /// <summary>
        /// True only while the Hunt is a wedding-ring follow started by TryResumeWeddingFollowing.
        /// Update and TickHunting then ignore the hunt clock. EnterRoaming and any new ordinary
        /// Hunt clear it.
        /// </summary>
        private bool _ringFollowing;
        /// <summary>
        /// Gold-bar state seen on the previous Update, so agent speeds are recomputed only on the
        /// frame a stored gold bar appears or disappears.
        /// </summary>
        private bool _lastGoldStored;
        public RaptorWhoopieSounds WhoopieSounds;
        public RaptorCombatAudio CombatAudio;
        public RaptorFear Fear;
        public RaptorIdleAudio IdleAudio;
        public RaptorFlashStun FlashStun;
        public RaptorPupilEffect PupilEffect;
        public RaptorPlayerReelRagdoll ReelRagdoll;
        /// <summary>
        /// Mouth rig node from PosePlayer. When it is null, the mouth, beak and claw points fall
        /// back to fixed offsets from the root transform.
        /// </summary>
        private Transform _mouthSocket;
        /// <summary>
        /// Round object captured at Start. Update compares the live StartOfRound.Instance against
        /// this reference to detect that the Raptor belongs to an earlier round; the id is used
        /// only in the log line.
        /// </summary>
        private StartOfRound _spawnSession;
        private int _spawnSessionId;
        /// <summary>
        /// Set once old-round removal begins, so the remaining Update calls before Destroy takes
        /// effect return immediately.
        /// </summary>
        private bool _removingOldSessionInstance;
        /// <summary>
        /// Client id of the player whose hit started the current Rage. RefreshRageTarget prefers
        /// this player, and a regurgitation counts as door-breaking Rage only while it is set. Rage
        /// end, TZP start, jetpack flight and the chemical purge clear it.
        /// </summary>
        private ulong? _rageTriggerPlayerId;
        /// <summary>
        /// Item id captured by QueueTzpRage. ulong.MaxValue means none, which is also why
        /// QueueTzpRage rejects that value.
        /// </summary>
        private ulong _tzpQueuedItemId = ulong.MaxValue;
        /// <summary>
        /// Owner-side combo timing. TickRaging sets _comboEndsAt to now + 1.3 s, and when the combo
        /// ends DoAIInterval sets _nextClawAt to now + 0.65 s before another combo may start.
        /// </summary>
        private float _comboEndsAt;
        private float _nextClawAt;
        /// <summary>
        /// Local time at which this client saw ClawCombo begin. TickLocalClawDamage measures its
        /// two hit windows from here, so each client times its own player's damage from what it
        /// observed.
        /// </summary>
        private float _localComboStarted;
        /// <summary>
        /// Start time and measured forward distance of the claw-combo lunge. SwitchState resets
        /// both on entering ClawCombo, and TickClawAdvance caps the distance at
        /// RaptorTuning.ClawAdvanceMaxDistance.
        /// </summary>
        private float _comboAdvanceStartedAt;
        private float _comboAdvanceTravelled;
        /// <summary>
        /// Attacker ids ordered with the most recent last; RegisterAggressor keeps each id at most
        /// once.
        /// </summary>
        private readonly List<ulong> _rageAggressors = new List<ulong>();
        /// <summary>
        /// Player the owner is currently swinging at. TickRaging sets it from
        /// FindReachableClawTarget, and it is used to face and lunge during ClawCombo.
        /// </summary>
        private ulong? _meleeFocusPlayerId;
        /// <summary>
        /// Speed filter fed with measured flat travel. On the owner the samples come from
        /// SampleActualMovement, on other clients from PresentRemoteVisualMotion, and its IsMoving
        /// picks walk or idle clips.
        /// </summary>
        private RaptorMotionGate _motionGate = new RaptorMotionGate();
        private Vector3 _previousWorldPosition;
        private float _previousWorldSampleTime;
        private bool _hasWorldSample;
        /// <summary>
        /// Non-owner only: keeps the moving gait for 0.55 s after any sample the gate reports as
        /// movement, so short gaps between network updates do not flicker to idle.
        /// </summary>
        private float _remoteMotionHoldUntil;
        /// <summary>
        /// Last logged remote gait, 1 for moving and 0 for idle; -1 makes the first
        /// PresentRemoteVisualMotion call log.
        /// </summary>
        private int _previousRemoteGait = -1;
        /// <summary>
        /// Per-combo latches so each of the two claw swings damages the local player at most once.
        /// BeginFlashStun sets both to true, so a stun in mid-combo lands no further hits.
        /// </summary>
        private bool _leftHit;
        private bool _rightHit;
        /// <summary>
        /// Behaviour index seen by the last TickLocalClawDamage call; -1 makes the first call treat
        /// the current state as newly entered.
        /// </summary>
        private int _previousCombatState = -1;
        /// <summary>
        /// Seeded in Start from randomMapSeed + thisEnemyIndex * 7919; for example seed 1000 and
        /// index 2 give 16838. Roam choice, pauses, satisfaction length and regurgitation item
        /// counts all draw from it.
        /// </summary>
        private System.Random _serverRandom;
        /// <summary>
        /// Latch so ReleaseDeadCollision disables colliders only once, although both Update and
        /// KillEnemy call it.
        /// </summary>
        private bool _deathCollisionReleased;
        /// <summary>
        /// Raised by PrepareJetpackExplosion. While it is set, Update only ticks JetpackFlight,
        /// DoAIInterval returns at once, HitEnemy stops before base handling and EndFlashStun
        /// leaves the agent alone.
        /// </summary>
        private bool _jetpackBlastFrozen;
        /// <summary>
        /// True after TransferToShip could not place the agent on a NavMesh. The agent stays
        /// disabled, the base interval is skipped, the base movement flags are cleared every frame,
        /// and MaintainOutdoorNavigation retries every 2 s.
        /// </summary>
        private bool _teleportedToShipWithoutNavMesh;
        /// <summary>
        /// Set when a ship transfer warped the agent but the tongue was busy; the agent stays
        /// stopped until MaintainOutdoorNavigation sees the tongue idle.
        /// </summary>
        private bool _outdoorNavResumePending;
        /// <summary>
        /// Earliest time of the next NavMesh recovery attempt after a transfer without a NavMesh;
        /// each attempt moves it 2 s later.
        /// </summary>
        private float _nextOutdoorNavRecoveryAt;
        /// <summary>
        /// Earliest time TryChooseLocalOutdoorRoamDestination may probe again. Each attempt moves
        /// it 3 s later, and it is reset to 0 when exploration restarts or after a ship transfer.
        /// </summary>
        private float _nextOutdoorRoamRetryAt;
        /// <summary>
        /// Committed roam leg, made of the sampled NavMesh target and the position where it was
        /// chosen.
        /// </summary>
        private bool _hasRoamDestination;
        private Vector3 _roamDestination;
        private Vector3 _roamLegStartPosition;
        /// <summary>
        /// Flat unit heading of recent roaming travel; a zero vector means scoring applies no
        /// heading bias.
        /// </summary>
        private Vector3 _lastRoamDirection;
        /// <summary>
        /// End of a pause after a leg; TickRoamingExploration holds speed at 0 until then.
        /// </summary>
        private float _roamPauseUntil;
        /// <summary>
        /// Stuck check: every RoamStuckCheckSeconds the distance moved from _roamProgressPosition
        /// is compared with RoamStuckMinimumMovement. The first failure repaths the same leg and
        /// the second blacklists it.
        /// </summary>
        private float _roamProgressCheckAt;
        private Vector3 _roamProgressPosition;
        private int _roamRepathAttempts;
        /// <summary>
        /// Loop watchdog over the longer RoamLoopWatchdogSeconds window. Too little net movement
        /// since _roamWatchdogPosition forces an escape leg, even when each single leg made
        /// progress.
        /// </summary>
        private float _roamWatchdogAt;
        private Vector3 _roamWatchdogPosition;
        /// <summary>
        /// Tells the next ChooseRoamDestination to use hard escape selection. The watchdog, the
        /// stuck check, oscillation detection and BeginRoamingExploration(true) set it.
        /// </summary>
        private bool _forceEscapeNextDestination;
        /// <summary>
        /// True while a vanilla StartSearch fallback is running; TickRoamingExploration does
        /// nothing else until StopFallbackRoamSearch clears it.
        /// </summary>
        private bool _roamFallbackSearchActive;
        /// <summary>
        /// Set when a Rage or TZP Rage begins, so the next EnterRoaming discards the old heading
        /// and seeds the current position as visited even if the caller asked for neither.
        /// </summary>
        private bool _resetHeadingWhenRoamingResumes;
        /// <summary>
        /// Id of the committed leg: a node instance id, int.MinValue + i for a local outdoor probe,
        /// or -1 for none. RecordRoamFailure ignores -1, and visits stored with int.MinValue are
        /// skipped by oscillation checks.
        /// </summary>
        private int _roamDestinationNodeId = -1;
        /// <summary>
        /// Used only to log a detection once for each newly seen player.
        /// </summary>
        private ulong? _lastDetectedPlayerId;
        /// <summary>
        /// Hunt target and its deadline. The deadline is +infinity during a wedding-ring follow and
        /// now + 30 s for a HumanTaste lock.
        /// </summary>
        private ulong? _huntTargetId;
        private float _huntEndsAt;
        /// <summary>
        /// Hunt time left when a Rage interrupted the Hunt; EndRage resumes the Hunt for exactly
        /// this long if the target is still valid.
        /// </summary>
        private float _pausedHuntRemaining;
        /// <summary>
        /// Whether ApplyHuntSpacing last decided the target was within claw reach. The Hunting pose
        /// shows idle instead of walking while it is true, and SwitchState clears it for any state
        /// other than Hunting.
        /// </summary>
        private bool _huntHoldingWithinReach;
        /// <summary>
        /// Satisfied until this time. SetSatisfied only extends it, while TZP Rage, jetpack flight,
        /// the chemical purge and HumanTaste reset it to 0.
        /// </summary>
        private float _satisfiedUntil;
        /// <summary>
        /// End of the combat phase of Rage. BeginRagePresentation and the pickle-hit path add the
        /// regurgitation animation length to it, so ejecting does not use up Rage time.
        /// </summary>
        private float _rageEndsAt;
        /// <summary>
        /// End of the Rage_Start windup; TickRageStart moves to Raging once it passes.
        /// </summary>
        private float _rageStartEndsAt;
        /// <summary>
        /// Regurgitation cue bookkeeping: start time, planned item count, and latches that make the
        /// player cue and the item cue fire once. The Begin methods set a latch to true up front
        /// when there is nothing to release.
        /// </summary>
        private float _regurgitationStartedAt;
        private int _regurgitationItemCount;
        private bool _regurgitationPlayerReleased;
        private bool _regurgitationItemsReleased;
        /// <summary>
        /// Deferred requests that Update starts on the owner once the tongue is idle; a chemical
        /// request clears any pending pickle request.
        /// </summary>
        private bool _pickleRegurgitationQueued;
        private bool _chemicalRegurgitationQueued;
        /// <summary>
        /// Chemical purge in progress. The player cue ejects every masked, cadaver and living
        /// occupant, the item cue releases all items, and completion roams and then starts a daze.
        /// </summary>
        private bool _chemicalRegurgitation;
        /// <summary>
        /// Regurgitation that does not lead into Rage by itself, set for pickle and chemical
        /// purges. At completion the pickle path resumes the Hunt, enters RageStart if a hit
        /// arrived meanwhile, or roams.
        /// </summary>
        private bool _nonRageRegurgitation;
        private bool _regurgitationResumeHunt;
        private bool _rageAfterPickleRegurgitation;
        /// <summary>
        /// Bounded memories of finished legs and failed destinations. Visits are capped by count;
        /// failures are capped by count and also expire after RoamFailedDestinationCooldownSeconds.
        /// </summary>
        private readonly List<RoamVisit> _recentRoamVisits = new List<RoamVisit>();
        private readonly List<RoamFailure> _recentRoamFailures = new List<RoamFailure>();

        /// <summary>
        /// Regurgitating counts only while a trigger player is recorded, which a hit sets; pickle
        /// and chemical purges without a hit do not count.
        /// </summary>
        internal bool IsDoorBreakingRage =>
            currentBehaviourStateIndex == (int)State.RageStart ||
            currentBehaviourStateIndex == (int)State.Raging ||
            currentBehaviourStateIndex == (int)State.ClawCombo ||
            (currentBehaviourStateIndex == (int)State.Regurgitating &&
             _rageTriggerPlayerId.HasValue);
        internal bool IsTruckResting =>
            Cruiser != null &&
            Cruiser.IsResting;
        internal bool IsTzpRaging => _tzpRageActive;
        internal bool IsHumanTasteActive => HumanTaste != null && HumanTaste.Active;
        /// <summary>
        /// Requires both the local follow flag and an active ring component.
        /// </summary>
        internal bool IsWeddingFollowing =>
            _ringFollowing && WeddingRing != null && WeddingRing.Active;
        internal bool IsFlashStunned => FlashStun != null && FlashStun.Active;
        internal bool IsJetpackFlying => JetpackFlight != null && JetpackFlight.Active;
        /// <summary>
        /// Drop point for regurgitated items. Without the mouth socket it is 3 m ahead of and 1.25
        /// m above the root.
        /// </summary>
        internal Vector3 FeedItemMouthPoint =>
            _mouthSocket != null
                ? _mouthSocket.position
                : transform.position + transform.forward * 3.0f + Vector3.up * 1.25f;


        /// <summary>
        /// Compared against game time, so it becomes false on its own without any timer tick.
        /// </summary>
        public bool IsSatisfied { get { return Time.time < _satisfiedUntil; } }
        internal bool IsRegurgitating
        {
            get
            {
                return currentBehaviourStateIndex == (int)State.Regurgitating;
            }
        }

        /// <summary>
        /// Includes Regurgitating, so BeginHunt, feeding hunts, pickle purges and ring follows are
        /// refused during any regurgitation, even a non-Rage one.
        /// </summary>
        public bool IsRaging
        {
            get
            {
                return currentBehaviourStateIndex == (int)State.Regurgitating ||
                       currentBehaviourStateIndex == (int)State.RageStart ||
                       currentBehaviourStateIndex == (int)State.Raging ||
                       currentBehaviourStateIndex == (int)State.ClawCombo;
            }
        }

        /// <summary>
        /// Order matters here. The session is captured before base.Start, and HP is set after it so
        /// RaptorTuning.MaxHealth is the value that remains. The seeded generator exists before
        /// BeginRoamingExploration scores candidates. The state index is written directly, not
        /// through SwitchState, so no RPC is sent.
        /// </summary>
        public override void Start()
        {
            _spawnSession = StartOfRound.Instance;
            _spawnSessionId = _spawnSession != null
                ? _spawnSession.GetInstanceID()
                : 0;
            // A live instance that carries hide flags is reset to None and logged; Update repeats
            // the reset before it destroys an old-round instance.
            if (gameObject.hideFlags != HideFlags.None)
            {
                HideFlags oldFlags = gameObject.hideFlags;
                gameObject.hideFlags = HideFlags.None;
                RaptorPlugin.Log.LogInfo(
                    $"[RaptorLifecycle] live instance flags {oldFlags} -> None; " +
                    $"networkId={NetworkObjectId}; " +
                    $"scene='{gameObject.scene.name}'");
            }
            base.Start();
            enemyHP = RaptorTuning.MaxHealth;
            _serverRandom = new System.Random(StartOfRound.Instance.randomMapSeed + thisEnemyIndex * 7919);
            _mouthSocket = FindRigNode("Mouth_Socket");
            if (_mouthSocket == null)
                RaptorPlugin.Log.LogWarning("Raptor Mouth_Socket rig node was not found; claw positioning will use the fallback root offset.");
            currentBehaviourStateIndex = (int)State.Roaming;
            // Every client applies the Roaming agent settings, but only the owner clears base
            // navigation and chooses the first leg, with no forced escape.
            ConfigureAgentFor(State.Roaming);
            if (IsOwner)
            {
                ResetBaseNavigationForRoam();
                BeginRoamingExploration(false);
            }
            // Motion sampling starts from the current position, so the first SampleActualMovement
            // measures a real frame delta instead of a jump from an old position.
            _motionGate = new RaptorMotionGate();
            _previousWorldPosition = transform.position;
            _previousWorldSampleTime = Time.time;
            _hasWorldSample = true;
            // Forced so the first idle or walk clip is applied even though no state change
            // happened.
            ApplyAnimationForState(true);
            Stomach.Initialize();
            // Fear is fetched from this GameObject and replaces any serialized reference; without
            // it the Raptor still runs but logs an error.
            Fear = GetComponent<RaptorFear>();
            if (Fear != null)
            {
                Fear.AI = this;
                Fear.Initialize();
            }
            else
                RaptorPlugin.Log.LogError(
                    $"[RaptorFear] missing on live Raptor={NetworkObjectId}");
            // Components called without ?. are required by this code path; the ?. ones are
            // optional features.
            TongueAttack.Initialize();
            ShotgunAttack?.Initialize();
            MaskCorruption?.Initialize();
            CadaverContainment?.Initialize();
            ItemEating.Initialize();
            Cruiser?.Initialize();
            DoorBreaker?.Initialize();
            SapsuckerIncubation?.Initialize();
            ZapGunShield?.Initialize();
            ItemEffects.Initialize();
            WhoopieSounds?.Initialize();
            JetpackFlight.Initialize();
            FlashStun.Initialize();
            PupilEffect.Initialize();
            CandyRush.Initialize();
            HumanTaste?.Initialize(); WeddingRing?.Initialize();
            // Only reported in the log; ReleaseDeadCollision looks the blocker up again at death.
            bool blockerFound=transform.Find("PlayerBodyBlocker")!=null;
            RaptorPlugin.Log.LogInfo(
                $"Raptor Start completed: networkId={NetworkObjectId}; owner={IsOwner}; " +
                $"position={transform.position}; agentOnNavMesh={agent.isOnNavMesh}; " +
                $"rigNodes={PosePlayer.RigNodes.Length}; " +
                $"collisionRegions={GetComponentsInChildren<EnemyAICollisionDetect>(true).Length}; " +
                $"agentRadius={agent.radius:0.00}; " +
                $"rageStopDistance={GetRageAttackStoppingDistance():0.00}; " +
                $"playerBlocker={blockerFound}.");
            DebugLog($"Spawned. HP={enemyHP}; state={State.Roaming}.");
        }

        // UPDATE + SERVER INTERVAL

        public override void Update()
        {
            // Runs on every client, and the order of checks matters. First come old-round removal,
            // the jetpack-blast freeze, cruiser presentation and base.Update. Then a rest branch
            // that keeps only stomach and item ticks, then the feature ticks, death, the laying
            // hold and the hunt check. Last come owner motion, local claw damage and the
            // owner-only reaction queue and steering.
            if (_removingOldSessionInstance)
            {
                return;
            }
            // The object casts compare references without Unity's destroyed-object null, so a
            // destroyed earlier round still differs from the live one, and a missing live round
            // differs from the stored one.
            if((object)_spawnSession!=null&&(object)StartOfRound.Instance!=_spawnSession)
            {
                StartOfRound activeSessionNow=StartOfRound.Instance;NetworkManager networkManager=NetworkManager;
                // Removal happens when a newer round exists, or when no round exists and
                // networking has stopped. With networking still listening and no round yet, the
                // instance waits.
                if(activeSessionNow!=null||networkManager==null||!networkManager.IsListening)
                {
                    _removingOldSessionInstance=true;
                    RaptorPlugin.Log.LogWarning(
                        $"[RaptorLifecycle] removing prior-session Raptor "+
                        $"id={NetworkObjectId}; oldRound={_spawnSessionId}; "+
                        $"newRound={(activeSessionNow!=null?activeSessionNow.GetInstanceID().ToString():"none")}"
                    );
                    gameObject.hideFlags=HideFlags.None;
                    // Deactivating first stops further callbacks on this object before the
                    // deferred Destroy completes at the end of the frame.
                    gameObject.SetActive(false);
                    Destroy(gameObject);
                    return;
                }
            }
            if (_jetpackBlastFrozen)
            {
                JetpackFlight?.Tick();
                return;
            }

            // Without a NavMesh the base movement flags are cleared every frame before
            // base.Update, so the base class does not try to path with a disabled agent.
            if (IsOwner && _teleportedToShipWithoutNavMesh)
            {
                movingTowardsTargetPlayer = false;
                moveTowardsDestination = false;
            }
            // Cruiser model presentation is local, so it must not wait for
            // the server think interval before reacting to a finished lap.
            Cruiser?.Tick();

            base.Update();
            CombatAudio?.Tick();
            Fear?.Tick();
            SwipeAudio?.Tick();
            EventAudio?.Tick();
            IdleAudio?.Tick();
            // A completed Company Cruiser lap owns the Raptor completely until
            // reassembly. It is hidden during the rest, so pose, combat, item,
            // swallowing, and AI-interval mutations must not compete with it.
            if (IsTruckResting || currentBehaviourStateIndex == (int)State.TruckRest ||
                Cruiser?.IsPreparing == true ||
                Cruiser?.IsReconciling == true)
            {
                // Stops base movement on the owner every frame of the rest. It then presents the
                // windup and the truck visual, driven by the cruiser's rest time (0 when Cruiser
                // is null).
                StopForCruiserRest();
                Cruiser?.PresentCaptureWindup();
                Stomach?.Tick();
                ItemEating?.Tick();
                ItemEffects?.Tick();
                WhoopieSounds?.Tick();
                TruckVisual?.Tick(Cruiser?.RestElapsed ?? 0d);
                return;
            }
            // These feature ticks run before the death check, so they also run on a dead Raptor.
            TongueAttack?.Tick();
            ShotgunAttack?.Tick();
            MaskCorruption?.Tick();
            CadaverContainment?.Tick();
            CadaverContainment?.SpreadInfection();
            Stomach?.Tick();
            ItemEating?.Tick();
            SapsuckerIncubation?.Tick();
            PillTailTransfer?.Tick();
            // Comparing with _lastGoldStored limits RefreshCandyMovement to one call per change;
            // storing a gold bar flips false to true once, and later frames skip it.
            bool goldNow =
                ItemEating != null &&
                ItemEating.HasStoredGoldBar;

            if (goldNow != _lastGoldStored)
            {
                _lastGoldStored = goldNow;

                RefreshCandyMovement();

                RaptorPlugin.Log.LogInfo(
                    $"[GoldBar] Raptor={NetworkObjectId} " +
                    $"penalty={(goldNow ? "20%" : "OFF")}; " +
                    "speed reflects current stomach roster.");
            }

            JetpackFlight?.Tick();

            FlashStun?.Tick();

            // During TZP Rage the owner adds whatever RaptorTzpRules.PauseDelta returns, given
            // this frame's deltaTime and the flash-stun state. The amount goes to the Rage end, to
            // the Rage_Start end while in RageStart, and to CandyRush's TZP hold, so those timers
            // stand still by that amount.
            if (IsOwner && _tzpRageActive)
            {
                float pausedSeconds =
                    RaptorTzpRules.PauseDelta(
                        Time.deltaTime,
                        _tzpRageActive,
                        IsFlashStunned);
                if (pausedSeconds > 0f)
                {
                    _rageEndsAt += pausedSeconds;
                    if (currentBehaviourStateIndex == (int)State.RageStart)
                    {
                        _rageStartEndsAt += pausedSeconds;
                    }
                    CandyRush?.HoldTzpForFlash(pausedSeconds);
                }
            }

            ItemEffects?.Tick();
            WhoopieSounds?.Tick();
            CandyRush?.Tick();
            HumanTaste?.Tick(); WeddingRing?.Tick();
            // Outdoors only: resumes a pending agent start and retries NavMesh recovery after a
            // ship transfer.
            if (IsOwner && !isEnemyDead && isOutside)
                MaintainOutdoorNavigation();

            // A dead Raptor releases its colliders once and stops here, so no hunt, claw or owner
            // logic runs after death.
            if (isEnemyDead)
            {
                ReleaseDeadCollision();
                return;
            }

            // Either laying effect pins the body and plays Egg_Lay on every client; the whole
            // state machine below is skipped for the lay.
            if ((SapsuckerIncubation != null && SapsuckerIncubation.IsLaying) ||
                (PillTailTransfer != null && PillTailTransfer.IsLaying))
            {
                HoldForSapsuckerLaying();
                ApplyAnimationForState(false);
                return;
            }
            if (_wasSapsuckerLaying)
            {
                _wasSapsuckerLaying = false;
                if (IsOwner &&
                    agent != null &&
                    agent.enabled &&
                    agent.isOnNavMesh)
                {
                    // isStopped is cleared before ConfigureAgentFor, so the speed it restores
                    // actually moves the agent again.
                    agent.isStopped = false;
                    ConfigureAgentFor((State)currentBehaviourStateIndex);
                }
            }

            // The owner re-checks the Hunt every frame, not just at the interval. It leaves the
            // Hunt alone while the tongue is busy, so a pull in progress is never cut off by a
            // target change.
            if (IsOwner && !IsFlashStunned && currentBehaviourStateIndex == (int)State.Hunting)
            {
                if (TongueAttack == null || !TongueAttack.Busy)
                {
                    PlayerControllerB huntTarget =
                        ResolvePlayer(_huntTargetId);

                    // HumanTaste never exits to Roaming here: with no eligible player it clears
                    // movement and the path and waits for one.
                    if (IsHumanTasteActive)
                    {
                        targetPlayer = EnsureHumanTasteTarget();
                        if (targetPlayer == null)
                        {
                            movingTowardsTargetPlayer = false;
                            moveTowardsDestination = false;
                            if (agent != null &&
                                agent.enabled &&
                                agent.isOnNavMesh)
                            {
                                agent.ResetPath();
                            }
                        }
                    }
                    else if ((!_ringFollowing && RaptorHuntClock.HasExpired(Time.time,_huntEndsAt))||!IsValidTargetInCurrentArea(huntTarget))
                    {
                        RaptorPlugin.Log.LogInfo(
                            $"[HuntExit] Raptor={NetworkObjectId}; " +
                            $"target=" +
                            $"{(_huntTargetId.HasValue ? _huntTargetId.Value.ToString() : "none")}; " +
                            $"inside={(huntTarget != null && huntTarget.isInsideFactory)}; " +
                            $"raptorOutside={isOutside}; " +
                            $"expired={(!_ringFollowing && RaptorHuntClock.HasExpired(Time.time,_huntEndsAt))}; " +
                            $"returning immediately to Roam with cleared chase path.");

                        EnterRoaming(
                            resetDirectionalBias: true,
                            seedCurrentArea: true);
                    }
                }
            }

            // Only the owner moves the body, so only it lunges during combos, measures real travel
            // for the gait and applies pose here; other clients get their pose from
            // PresentRemoteVisualMotion.
            if (IsOwner)
            {
                TickClawAdvance();
                SampleActualMovement();
                ApplyAnimationForState(false);
            }

            // Runs on every client, because each client damages only its own local player.
            if (!IsJetpackFlying && !IsFlashStunned)
            {
                TickLocalClawDamage();
            }

            // 3. SERVER AI Authority
            if (!IsOwner) return;

            // Queued reactions start in priority order: TZP, then chemical, then pickle, each only
            // once the tongue is idle. Starting one ends this frame's steering.
            if (_tzpRageQueued && !isEnemyDead &&
                (TongueAttack == null || !TongueAttack.Busy))
            {
                BeginTzpRage();
                return;
            }

            if (_chemicalRegurgitationQueued && !isEnemyDead &&
                (TongueAttack == null || !TongueAttack.Busy))
            {
                _chemicalRegurgitationQueued = false;
                BeginChemicalRegurgitation();
                return;
            }

            // RaptorContainedItemRules decides from the queue flag, the tongue state and Rage;
            // when it allows the start, the flag is consumed first.
            if (RaptorContainedItemRules.MayStartPickleReaction(
                    _pickleRegurgitationQueued,
                    TongueAttack != null && TongueAttack.Busy,
                    IsRaging))
            {
                _pickleRegurgitationQueued = false;
                BeginPickleRegurgitation();
                return;
            }

            // Regurgitation owns zero movement until its explicit completion.
            if (currentBehaviourStateIndex == (int)State.Regurgitating)
            {
                // Regurgitation also ticks here every frame, so its cues fire at frame precision
                // instead of waiting for the AI interval.
                TickRegurgitating();
                return;
            }

            // Any base stun or flash stun pins speed to 0 each frame and skips the steering and
            // facing below.
            if (stunNormalizedTimer > 0f ||
                stunnedIndefinitely > 0 ||
                IsFlashStunned)
            {
                if (agent != null && agent.enabled)
                    agent.speed = 0f;
                return;
            }

            if (TongueAttack != null && TongueAttack.Busy)
                return;

            // Wall nudging runs only when no stun, tongue or regurgitation holds the body.
            ApplySoftWallClearance();

            // During Rage_Start the body turns toward the target at rate 10 without moving.
            if (currentBehaviourStateIndex == (int)State.RageStart &&
                targetPlayer != null)
            {
                FaceTargetSmoothly(
                    targetPlayer.transform.position,
                    10f
                );
            }
            else if (currentBehaviourStateIndex == (int)State.Raging ||
                     currentBehaviourStateIndex == (int)State.ClawCombo)
            {
                // Claw states face the melee focus first. Without a valid one, Raging still turns
                // toward the general target once it is within ClawAlignmentAssistRange, which
                // lines it up before FindReachableClawTarget accepts a swing.
                PlayerControllerB focusedTarget =
                    ResolvePlayer(_meleeFocusPlayerId);

                if (IsValidTargetInCurrentArea(focusedTarget))
                    FaceTargetSmoothly(
                        focusedTarget.transform.position,
                        RaptorTuning.ClawAlignmentTurnSpeed
                    );
                else if (currentBehaviourStateIndex == (int)State.Raging &&
                         targetPlayer != null &&
                         FlatDistance(
                             transform.position,
                             targetPlayer.transform.position
                         ) <= RaptorTuning.ClawAlignmentAssistRange)
                    FaceTargetSmoothly(
                        targetPlayer.transform.position,
                        RaptorTuning.ClawAlignmentTurnSpeed
                    );
            }
        }

        // HEARTBEAT STATE MACHINE

        internal void MarkOutdoorAfterShipTeleport()
        {
            // Explicit state setter prevents inside/outside shader, NavMesh,
            // audio, tongue, and roam-code state from diverging after the jump.
            SetEnemyOutside(true);
            // Set by hand, because the Raptor reaches the ship by transfer rather than by walking
            // in.
            isInsidePlayerShip = true;
        }

        /// <summary>
        /// Authority-side transfer onto the ship arrival point. The Raptor is
        /// moved without despawning its NetworkObject, living captives are
        /// retained, and outdoor roaming resumes once navigation is available.
        /// </summary>
        internal void TransferToShip(Transform shipArrival)
        {
            // Owner only and for a living Raptor; a null arrival point does nothing.
            if (!IsOwner || isEnemyDead || shipArrival == null)
                return;

            Vector3 arrivalPoint = shipArrival.position;
            // Roaming, chasing and detection memory are cleared before the move, so no old path or
            // target follows the Raptor to the ship.
            CancelRoamingExploration();
            movingTowardsTargetPlayer = false;
            moveTowardsDestination = false;
            targetPlayer = null;
            _lastDetectedPlayerId = null;
            MarkOutdoorAfterShipTeleport();

            // The NavMesh is searched within 1.5 m of the arrival point, and the Warp is attempted
            // only if a point was found.
            bool foundNavigation = NavMesh.SamplePosition(
                arrivalPoint,
                out NavMeshHit shipHit,
                1.5f,
                NavMesh.AllAreas);

            // The agent is stopped before warping, so a stale path does not move it in the first
            // frame after arrival.
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.ResetPath();
                agent.isStopped = true;
            }

            if (foundNavigation &&
                agent != null &&
                agent.enabled &&
                agent.Warp(shipHit.position) &&
                agent.isOnNavMesh)
            {
                // Successful warp: the agent is marked as waiting to resume, and the block below
                // resumes it at once unless the tongue is busy.
                _teleportedToShipWithoutNavMesh = false;
                _outdoorNavResumePending = true;
            }
            else
            {
                // No compatible surface existed under the injected arrival
                // marker. Keep the authoritative transform valid instead of
                // enabling a disabled Agent at a NavMesh-relative position.
                if (agent != null && agent.enabled)
                    agent.enabled = false;
                transform.position = arrivalPoint;
                _teleportedToShipWithoutNavMesh = true;
                _outdoorNavResumePending = false;
                // The first recovery attempt comes 2 s later, through MaintainOutdoorNavigation.
                _nextOutdoorNavRecoveryAt = Time.time + 2f;
            }

            Vector3 appliedArrival = transform.position;
            // Publish the corrected transform immediately after the
            // authority-side transfer completes, so remote clients do not keep
            // presenting the body at its old position.
            serverPosition = appliedArrival + Vector3.up * 0.08f;
            SyncPositionToClients();
            _previousWorldPosition = appliedArrival;
            // Clearing the sample makes the next SampleActualMovement restart from the new
            // position, so the jump is not read as running.
            _hasWorldSample = false;
            // Allows local outdoor probing right away instead of waiting out an older 3 s
            // throttle.
            _nextOutdoorRoamRetryAt = 0f;

            // A valid Warp resumes the EnemyAI outdoor search/roam routine
            // without requiring a network despawn/spawn cycle.
            if (!_teleportedToShipWithoutNavMesh &&
                agent != null &&
                agent.enabled &&
                agent.isOnNavMesh)
            {
                // A busy tongue keeps the agent stopped; the resume is then
                // picked up by MaintainOutdoorNavigation().
                if (TongueAttack == null || !TongueAttack.Busy)
                {
                    agent.isStopped = false;
                    agent.updateRotation = true;
                    _outdoorNavResumePending = false;
                }
            }
            // Only a roaming Raptor that is on a NavMesh picks a new leg, with a forced escape;
            // other states keep their own logic.
            if (currentBehaviourStateIndex == (int)State.Roaming &&
                !_teleportedToShipWithoutNavMesh)
            {
                ResetBaseNavigationForRoam();
                BeginRoamingExploration(true);
            }

            RaptorPlugin.Log.LogInfo(
                $"[OutdoorNav] SHIP TRANSFER Raptor={NetworkObjectId}; " +
                $"outside={isOutside}, navmesh={(agent != null && agent.enabled && agent.isOnNavMesh)}, " +
                $"agentStopped={(agent != null && agent.enabled && agent.isStopped)}, " +
                $"roamState={currentBehaviourStateIndex}, pendingResume={_outdoorNavResumePending}.");

            RaptorPlugin.Log.LogInfo(
                $"[Teleporter] Raptor {NetworkObjectId} moved onto ship at {appliedArrival}; " +
                $"navigationAvailable={!_teleportedToShipWithoutNavMesh}; " +
                $"livingCaptives={Stomach.LivingOccupants} retained.");
        }


        /// <summary>
        /// Owner only, outdoors, every frame. The first block resumes a warped agent once the
        /// tongue is free. The second, limited to one try per 2 s, looks for NavMesh within 1.5 m
        /// of a Raptor that arrived without one.
        /// </summary>
        private void MaintainOutdoorNavigation()
        {
            // Post-ship-transfer recovery: if the agent is still stopped after
            // a teleport overlapped a busy tongue, resume as soon as it is free.
            if (_outdoorNavResumePending)
            {
                if (TongueAttack == null || !TongueAttack.Busy)
                {
                    if (agent != null && agent.enabled && agent.isOnNavMesh)
                    {
                        agent.isStopped = false;
                        agent.updateRotation = true;
                        _outdoorNavResumePending = false;
                        RaptorPlugin.Log.LogInfo(
                            $"[OutdoorNav] Raptor={NetworkObjectId} agent RESUMED after ship transfer.");
                    }
                }
            }

            if (!_teleportedToShipWithoutNavMesh ||
                Time.time < _nextOutdoorNavRecoveryAt ||
                agent == null ||
                isEnemyDead)
            {
                return;
            }

            _nextOutdoorNavRecoveryAt = Time.time + 2f;

            bool onMesh =
                NavMesh.SamplePosition(
                    transform.position,
                    out NavMeshHit hit,
                    1.5f,
                    NavMesh.AllAreas);

            // A sampled point more than 1.25 m above or below the body is rejected, so the Raptor
            // is not snapped onto a different level.
            if (!onMesh ||
                Mathf.Abs(hit.position.y - transform.position.y) > 1.25f)
            {
                return;
            }

            // The agent is enabled only to try the Warp. A failed Warp, or a position still off
            // the NavMesh, disables it again until the next attempt.
            if (!agent.enabled)
                agent.enabled = true;

            if (!agent.Warp(hit.position) || !agent.isOnNavMesh)
            {
                agent.enabled = false;
                return;
            }

            _teleportedToShipWithoutNavMesh = false;
            agent.isStopped = false;
            agent.updateRotation = true;
            _outdoorNavResumePending = false;
            _hasWorldSample = false;

            RaptorPlugin.Log.LogInfo(
                $"[OutdoorNav] Raptor={NetworkObjectId} recovered navigable outdoor " +
                $"surface at {hit.position}.");

            // Roaming and JetpackFlight resume exploration with an escape leg; other states pick
            // up movement in their own ticks.
            if (currentBehaviourStateIndex == (int)State.Roaming ||
                currentBehaviourStateIndex == (int)State.JetpackFlight)
            {
                BeginRoamingExploration(true);
            }
        }

        /// <summary>
        /// Called from Update and DoAIInterval while laying. Every client records the hold so the
        /// agent restarts afterwards; only the owner stops the agent and clears the path, on each
        /// call, for as long as laying lasts.
        /// </summary>
        private void HoldForSapsuckerLaying()
        {
            _wasSapsuckerLaying = true;
            if (!IsOwner)
                return;

            movingTowardsTargetPlayer = false;
            moveTowardsDestination = false;
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.isStopped = true;
                agent.ResetPath();
                agent.velocity = Vector3.zero;
                agent.speed = 0f;
            }
        }

        /// <summary>
        /// Owner decisions at the base interval. Cruiser phases, the blast freeze and TruckRest
        /// skip everything, laying and flash stun hold the body, and a missing NavMesh skips only
        /// the base call. The current state's tick runs unless jetpack flight, regurgitation, a
        /// base stun or the tongue takes precedence.
        /// </summary>
        public override void DoAIInterval()
        {
            // Jetpack or Truck pre-impact hiding must cancel server thinking,
            // not merely skip clips while the previous state continues to run.
            if (_jetpackBlastFrozen || IsTruckResting ||
                Cruiser?.IsPreparing == true ||
                Cruiser?.IsReconciling == true ||
                Cruiser?.IsPursuing == true ||
                currentBehaviourStateIndex == (int)State.TruckRest)
            {
                // While the cruiser owns the body, the owner still pushes its transform so other
                // clients see where it is.
                if (IsOwner && !isEnemyDead &&
                    (Cruiser?.IsPursuing == true ||
                     Cruiser?.IsPreparing == true ||
                     Cruiser?.IsReconciling == true ||
                     Cruiser?.IsResting == true))
                    SyncPositionToClients();
                return;
            }
            if ((SapsuckerIncubation != null && SapsuckerIncubation.IsLaying) ||
                (PillTailTransfer != null && PillTailTransfer.IsLaying))
            {
                HoldForSapsuckerLaying();
                return;
            }
            if (IsFlashStunned)
            {
                // Regurgitation keeps ticking under a flash stun, so its release cues and
                // completion are not delayed while movement stays frozen.
                if (IsOwner &&
                    currentBehaviourStateIndex == (int)State.Regurgitating)
                {
                    TickRegurgitating();
                }
                FreezeForFlashStun();
                return;
            }

            // Keep the shared EnemyAI interval for its other bookkeeping
            // whenever the agent has a navigable surface.
            if (!_teleportedToShipWithoutNavMesh)
            {
                base.DoAIInterval();
            }

            // Past this point only the living owner acts, and nothing happens once every player is
            // dead.
            if (!IsOwner || isEnemyDead || StartOfRound.Instance.allPlayersDead) return;

            // Jetpack owns the Raptor's authoritative position until its local
            // blast. Do not convert a descent or flight into ordinary Roam.
            if (IsJetpackFlying)
            {
                if (currentBehaviourStateIndex == (int)State.JetpackFlight)
                {
                    TickJetpackFlightRoam();
                }
                return;
            }
            // Checked before the base stun test, so a regurgitation still completes while stunned
            // by other means.
            if (currentBehaviourStateIndex == (int)State.Regurgitating)
            {
                TickRegurgitating();
                return;
            }

            if (stunNormalizedTimer > 0f || stunnedIndefinitely > 0)
            {
                agent.speed = 0f;
                return;
            }

            // A busy tongue suspends the state tick; ResumeAfterTongue is the entry point that
            // reapplies the current state's agent settings afterwards.
            if (TongueAttack != null && TongueAttack.Busy)
            {
                return;
            }

            switch ((State)currentBehaviourStateIndex)
            {
                case State.Roaming: TickRoaming(); break;
                case State.Hunting: TickHunting(); break;
                case State.Regurgitating: TickRegurgitating(); break;
                case State.RageStart: TickRageStart(); break;
                case State.Raging: TickRaging(); break;
                // ClawCombo holds still, then waits 0.65 s before the next combo: a combo begun at
                // t=10 ends at 11.3, and the next may start at 11.95. If the Rage deadline passed
                // meanwhile, Rage ends instead of returning to Raging.
                case State.ClawCombo:
                    agent.speed = 0f;
                    movingTowardsTargetPlayer = false;
                    if (Time.time >= _comboEndsAt)
                    {
                        _nextClawAt = Time.time + 0.65f;
                        if (Time.time >= _rageEndsAt)
                            EndRage();
                        else
                            SwitchState(State.Raging);
                    }
                    break;
                default:
                    // JetpackFlight without an active flight, or any unknown index, lands here and
                    // recovers to Roaming.
                    DebugLog($"Unknown behavior state index {currentBehaviourStateIndex}; recovering to Roaming.");
                    EnterRoaming(true, true);
                    break;
            }
        }

        /// <summary>
        /// Flight drops every hunt, rage and satisfaction memory and cancels the ring, so nothing
        /// resumes afterwards; ExitJetpackFlight returns to plain Roaming.
        /// </summary>
        internal void EnterJetpackFlight()
        {
            if (!IsOwner || isEnemyDead ||
                currentBehaviourStateIndex == (int)State.JetpackFlight)
            {
                return;
            }

            WeddingRing?.Cancel("jetpack flight");
            _rageAggressors.Clear();
            _rageTriggerPlayerId = null;
            _meleeFocusPlayerId = null;
            _lastDetectedPlayerId = null;
            _pausedHuntRemaining = 0f;
            _huntTargetId = null;
            _huntEndsAt = 0f;
            _satisfiedUntil = 0f;
            targetPlayer = null;
            movingTowardsTargetPlayer = false;
            moveTowardsDestination = false;
            _roamPauseUntil = 0f;

            // SwitchState cancels roaming for any state other than Roaming, so the new exploration
            // must start after the switch or it would be wiped.
            SwitchState(State.JetpackFlight);

            if (agent != null &&
                agent.enabled &&
                agent.isOnNavMesh)
            {
                agent.isStopped = false;
            }

            ResetBaseNavigationForRoam();
            BeginRoamingExploration(true);

            RaptorPlugin.Log.LogInfo(
                $"[JetpackFlight] roaming in current area outside={isOutside}, " +
                $"NavMesh={agent.isOnNavMesh}");
        }

        internal void ExitJetpackFlight()
        {
            if (IsOwner && !isEnemyDead &&
                currentBehaviourStateIndex == (int)State.JetpackFlight)
            {
                EnterRoaming(true, true);
            }
        }

        /// <summary>
        /// Reapplies the flight speed each interval so gold-bar changes take effect, and zeroes any
        /// pause so flight never idles between legs.
        /// </summary>
        private void TickJetpackFlightRoam()
        {
            ConfigureAgentFor(State.JetpackFlight);

            movingTowardsTargetPlayer = false;
            targetPlayer = null;
            _roamPauseUntil = 0f;

            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.isStopped = false;
                TickRoamingExploration();
            }
        }

        /// <summary>
        /// Roam steering is destination-based. TickRoamingExploration commits the legs, and
        /// movingTowardsTargetPlayer stays off, so base EnemyAI moves only toward that destination.
        /// </summary>
        private void TickRoaming()
        {
            ConfigureAgentFor(State.Roaming);
            movingTowardsTargetPlayer = false;

            TickRoamingExploration();

            // The scan also overwrites targetPlayer with its result, which is null when nobody is
            // visible within 20 m.
            PlayerControllerB roamingTarget = FindClosestVisiblePlayerInArea(20f);
            if (roamingTarget != null)
            {
                if (_lastDetectedPlayerId != roamingTarget.playerClientId)
                {
                    _lastDetectedPlayerId = roamingTarget.playerClientId;
                    DebugLog(
                        $"Detected player {roamingTarget.playerClientId} in current area; " +
                        $"outside={isOutside}.");
                }

                // Ordinary detections only begin a Hunt when the debug option
                // is enabled; they always allow the tongue attack.
                if (RaptorDevConfig.DebugHuntOnSightEnabled)
                    BeginHunt(roamingTarget);
                // A visible player is offered to the tongue every interval; TongueAttack decides
                // whether a shot actually starts.
                TongueAttack.TryBegin(roamingTarget);
            }
            else
            {
                _lastDetectedPlayerId = null;
            }

            // IntervalSearch() intentionally does NOT run during Roam.

            // Roaming is an ownership/exploration state only. Real movement is
            // intentionally left to EnemyAI.Update()/agent.Update(); the custom
            // interval only chooses the next destination.
        }

        /// <summary>
        /// Refreshes the agent settings and exits when the clock expires, unless HumanTaste or a
        /// ring follow holds the Hunt. It then resolves the target, applies spacing and offers
        /// tongue shots.
        /// </summary>
        private void TickHunting()
        {
            ConfigureAgentFor(State.Hunting);

            if (!IsHumanTasteActive && !_ringFollowing &&
                RaptorHuntClock.HasExpired(Time.time,_huntEndsAt))
            {
                DebugLog("Hunt duration expired.");
                EnterRoaming(resetDirectionalBias: true, seedCurrentArea: true);
                return;
            }

            // HumanTaste may switch to the nearest eligible player; an ordinary Hunt sticks to the
            // stored id.
            PlayerControllerB establishedTarget =
                IsHumanTasteActive
                    ? EnsureHumanTasteTarget()
                    : ResolvePlayer(_huntTargetId);

            if (!IsValidTargetInCurrentArea(establishedTarget))
            {
                if (IsHumanTasteActive)
                {
                    // No eligible player right now. Keep Taste locked and wait.
                    targetPlayer = null;
                    movingTowardsTargetPlayer = false;
                    moveTowardsDestination = false;
                    if (agent != null &&
                        agent.enabled &&
                        agent.isOnNavMesh)
                    {
                        agent.ResetPath();
                    }
                    return;
                }

                DebugLog("Hunt target became invalid or left the current environment.");
                EnterRoaming(true, true);
                return;
            }

            targetPlayer = establishedTarget;
            ApplyHuntSpacing(establishedTarget);

            // Human Taste and the Wedding Ring scan for any visible player for
            // the tongue while keeping the established Hunt target.
            if (IsHumanTasteActive ||
                (WeddingRing != null && WeddingRing.Active))
            {
                PlayerControllerB scanned =
                    FindClosestVisiblePlayerInArea(20f);
                targetPlayer = establishedTarget;
                if (scanned != null)
                    TongueAttack.TryBegin(scanned);
            }
            else if (IsTongueTargetVisible(establishedTarget))
            {
                TongueAttack.TryBegin(establishedTarget);
            }
        }

        /// <summary>
        /// Stops in place when the target is within claw reach with line of sight; otherwise it
        /// follows at Hunt speed, stopping at the rage stopping distance. Logs only when the hold
        /// or follow decision flips.
        /// </summary>
        private void ApplyHuntSpacing(PlayerControllerB huntTarget)
        {
            bool holdWithinReach = CanBeginClawCombo(huntTarget);
            if (_huntHoldingWithinReach != holdWithinReach)
            {
                RaptorPlugin.Log.LogInfo(
                    $"[HuntSpacing] {(holdWithinReach ? "HOLD" : "FOLLOW")} " +
                    $"Raptor={NetworkObjectId}, player={huntTarget.playerClientId}, " +
                    $"rootDistance={FlatDistance(transform.position, huntTarget.transform.position):0.00}m");
            }
            _huntHoldingWithinReach = holdWithinReach;

            if (holdWithinReach)
            {
                // Within claw reach: stop the agent before the next navigation
                // update so no residual advance overshoots the claw range.
                movingTowardsTargetPlayer = false;
                moveTowardsDestination = false;
                agent.speed = 0f;
                if (agent.enabled && agent.isOnNavMesh && agent.hasPath)
                    agent.ResetPath();
                return;
            }

            // Without a usable NavMesh the Raptor does not follow; it stays where it is.
            if (_teleportedToShipWithoutNavMesh || !agent.enabled || !agent.isOnNavMesh)
            {
                movingTowardsTargetPlayer = false;
                moveTowardsDestination = false;
                agent.speed = 0f;
                return;
            }

            // Same follow logic as Rage, but gentler for Hunt.
            agent.stoppingDistance = GetRageAttackStoppingDistance();
            agent.speed = HuntMovementSpeed;
            agent.autoBraking = true; // agent decelerates as it nears
            moveTowardsDestination = true;
            movingTowardsTargetPlayer = true;
        }
        /// <summary>
        /// A closed door between the eye and the collider center counts as not visible. After that,
        /// a linecast against room and default colliders must be clear, with triggers ignored.
        /// </summary>
        private bool IsTongueTargetVisible(PlayerControllerB player)
        {
            if (player.playerCollider == null ||
                TongueAttack == null ||
                TongueAttack.IsClosedDoorBetween(eye.position, player.playerCollider.bounds.center))
            {
                return false;
            }

            return !Physics.Linecast(
                eye.position,
                player.playerCollider.bounds.center,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                QueryTriggerInteraction.Ignore);
        }

        internal void FaceTongueTarget(Vector3 target) =>
            FaceTargetSmoothly(target, 12f);
        /// <summary>
        /// Reapplies the agent settings of whatever state the Raptor is in, since the tongue may
        /// have changed them. A Hunt also retargets and reapplies spacing if its target is still
        /// valid.
        /// </summary>
        internal void ResumeAfterTongue()
        {
            if (isEnemyDead) return;
            State resumedState = (State)currentBehaviourStateIndex;
            ConfigureAgentFor(resumedState);
            if (resumedState == State.Hunting)
            {
                PlayerControllerB huntTarget =
                    ResolvePlayer(_huntTargetId);
                if (IsValidTargetInCurrentArea(huntTarget))
                {
                    targetPlayer = huntTarget;
                    ApplyHuntSpacing(huntTarget);
                }
            }
        }

        /// <summary>
        /// Three cues measured from _regurgitationStartedAt: players or contained monsters at
        /// PlayerReleaseSeconds, items at ItemReleaseSeconds, and completion at CompleteSeconds.
        /// The body is held still with no path for the whole animation.
        /// </summary>
        private void TickRegurgitating()
        {
            // Rage-bound regurgitations keep updating the Rage target so RageStart begins facing
            // the right player; a plain pickle or chemical purge skips this.
            if (!_nonRageRegurgitation || _rageAfterPickleRegurgitation)
                RefreshRageTarget();
            ConfigureAgentFor(State.Regurgitating);
            movingTowardsTargetPlayer = false;
            moveTowardsDestination = false;
            if (agent != null && agent.enabled && agent.isOnNavMesh && agent.hasPath)
                agent.ResetPath();

            if (!_regurgitationPlayerReleased &&
                RaptorRegurgitationPlan.AtCue(
                    Time.time, _regurgitationStartedAt,
                    RaptorRegurgitationPlan.PlayerReleaseSeconds))
            {
                _regurgitationPlayerReleased = true;
                // A chemical purge empties everything. Otherwise one contained monster comes out
                // if any is ready, and one living occupant comes out only when none is.
                if (_chemicalRegurgitation)
                {
                    MaskCorruption?.EjectAllMasked();
                    CadaverContainment?.EjectAll();
                    Stomach?.RegurgitateAllLiving();
                }
                else if (!TryRegurgitateContainedMonster())
                    Stomach?.RegurgitateOne();
                RaptorPlugin.Log.LogInfo(
                    $"[Regurgitate] player release cue at {Time.time - _regurgitationStartedAt:0.00}s (Raptor {NetworkObjectId})");
            }

            if (!_regurgitationItemsReleased &&
                RaptorRegurgitationPlan.AtCue(
                    Time.time, _regurgitationStartedAt,
                    RaptorRegurgitationPlan.ItemReleaseSeconds))
            {
                _regurgitationItemsReleased = true;
                // Chemical purges release every stored item; others release the planned count. The
                // number actually released is logged.
                int actualReleasedItems =
                    ItemEating == null ? 0 :
                    _chemicalRegurgitation
                        ? ItemEating.RegurgitateAllItems(FeedItemMouthPoint)
                        : ItemEating.RegurgitateItems(
                            _regurgitationItemCount,
                            FeedItemMouthPoint);
                RaptorPlugin.Log.LogInfo(
                    $"[Regurgitate] end-of-animation item release={actualReleasedItems}; " +
                    $"remaining={ItemEating?.StoredCount ?? 0} " +
                    $"(Raptor {NetworkObjectId})");
            }

            // Completion is checked on every tick after its cue time, but each branch leaves the
            // state, so it runs once.
            if (RaptorRegurgitationPlan.AtCue(
                Time.time, _regurgitationStartedAt,
                RaptorRegurgitationPlan.CompleteSeconds))
            {
                // Chemical: clears all purge flags and roams, then starts the daze, so the daze
                // runs after the animation rather than during it.
                if (_chemicalRegurgitation)
                {
                    _chemicalRegurgitation = false;
                    _nonRageRegurgitation = false;
                    _regurgitationResumeHunt = false;
                    _rageAfterPickleRegurgitation = false;
                    EnterRoaming(
                        resetDirectionalBias: true,
                        seedCurrentArea: true);
                    // The post-purge daze starts only once the animation ends.
                    FlashStun?.ChemicalDaze();
                    RaptorPlugin.Log.LogInfo(
                        $"[ChemicalJug] REGURGITATE complete for Raptor {NetworkObjectId}; " +
                        "all items/players expelled; ten-second daze now active before normal roaming.");
                    return;
                }
                else if (_nonRageRegurgitation)
                {
                    // The flags are read into locals before being cleared, because the branches
                    // below depend on them.
                    bool resumeHunt = _regurgitationResumeHunt;
                    bool ragePending =
                        _rageAfterPickleRegurgitation;
                    _nonRageRegurgitation = false;
                    _rageAfterPickleRegurgitation = false;
                    _regurgitationResumeHunt = false;
                    // A hit during the pickle purge already set the Rage deadline, so only the
                    // Rage_Start windup is scheduled here.
                    if (ragePending)
                    {
                        _rageStartEndsAt = Time.time + RaptorTuning.RageStartSeconds;
                        SwitchState(State.RageStart);
                        return;
                    }

                    PlayerControllerB resumedTarget =
                        ResolvePlayer(_huntTargetId);
                    // The Hunt resumes only if it was running before, its extended deadline has
                    // not passed and its target is still valid; otherwise the Raptor roams.
                    if (resumeHunt &&
                        Time.time < _huntEndsAt &&
                        IsValidTargetInCurrentArea(resumedTarget))
                    {
                        targetPlayer = resumedTarget;
                        SwitchState(State.Hunting);
                    }
                    else
                        EnterRoaming(
                            resetDirectionalBias: true,
                            seedCurrentArea: true);
                    RaptorPlugin.Log.LogInfo(
                        "[Pickles] non-Rage regurgitation finished; returned to normal behavior.");
                    return;
                }
                // Rage-triggered regurgitation continues into Rage_Start.
                _rageStartEndsAt = Time.time + RaptorTuning.RageStartSeconds;
                SwitchState(State.RageStart);
            }
        }

        /// <summary>
        /// Owner only; refused while dead, during jetpack flight, or for the ulong.MaxValue
        /// sentinel. The rage itself waits in Update until the tongue is idle.
        /// </summary>
        internal void QueueTzpRage(ulong originalItemId)
        {
            if (!IsOwner || isEnemyDead || originalItemId == ulong.MaxValue ||
                IsJetpackFlying)
                return;
            _tzpRageQueued = true;
            _tzpQueuedItemId = originalItemId;
            RaptorPlugin.Log.LogInfo(
                $"[TZP] QUEUED Raptor={NetworkObjectId}; native inhalant=" +
                $"{originalItemId}, waiting for swallowed-item recovery; " +
                $"NO regurgitation.");
        }

        /// <summary>
        /// Rechecks the queue because the state may have changed since queuing. It clears hunt,
        /// attacker and satisfaction memory, so after this TZP Rage EndRage roams unless HumanTaste
        /// is active, and it goes to RageStart with no regurgitation.
        /// </summary>
        private void BeginTzpRage()
        {
            if (!IsOwner || isEnemyDead || !_tzpRageQueued ||
                IsJetpackFlying)
                return;
            ulong tzpSourceId = _tzpQueuedItemId;
            _tzpQueuedItemId = ulong.MaxValue;
            _tzpRageQueued = false;
            _tzpRageActive = true;
            _rageAggressors.Clear();
            _rageTriggerPlayerId = null;
            _meleeFocusPlayerId = null;
            _pausedHuntRemaining = 0f;
            _huntEndsAt = 0f;
            _huntTargetId = null;
            _satisfiedUntil = 0f;
            _resetHeadingWhenRoamingResumes = true;
            _rageStartEndsAt = Time.time + RaptorTuning.RageStartSeconds;
            // Combat ends at whatever RaptorTzpRules.RageEnd computes from now; _nextClawAt at 0
            // lets the first combo start as soon as a target is in reach.
            _rageEndsAt = RaptorTzpRules.RageEnd(Time.time);
            _nextClawAt = 0f;
            movingTowardsTargetPlayer = false;
            moveTowardsDestination = false;
            CancelRoamingExploration();
            if (agent != null && agent.enabled && agent.isOnNavMesh)
                agent.ResetPath();
            // The boost is keyed by the swallowed item id captured before the queue fields were
            // cleared.
            CandyRush?.BeginTzpBoost(tzpSourceId);
            RefreshRageTarget();
            SwitchState(State.RageStart);
            RaptorPlugin.Log.LogInfo(
                $"[TZP] RAGE START Raptor={NetworkObjectId}; " +
                $"Rage_Start={RaptorTuning.RageStartSeconds:0.0}s, then {RaptorTzpRules.CombatSeconds:0}s of " +
                $"nearest-player claw combat, 1.40x speed; " +
                $"storedItems={ItemEating?.StoredCount ?? 0}, " +
                $"livingCaptives={Stomach?.LivingOccupants ?? 0}, " +
                "regurgitation=SUPPRESSED.");
        }

        /// <summary>
        /// The purge waits in Update for the tongue. Any pending pickle request is dropped, so only
        /// the purge runs.
        /// </summary>
        internal void QueueChemicalRegurgitation()
        {
            if (!IsOwner || isEnemyDead)
                return;
            _chemicalRegurgitationQueued = true;
            _pickleRegurgitationQueued = false;
            RaptorPlugin.Log.LogInfo(
                $"[ChemicalJug] full stomach purge queued for Raptor " +
                $"{NetworkObjectId}; waiting for tongue swallow/recovery to " +
                $"complete.");
        }

        // Chooses one currently valid restrained occupant. Living captives are
        // deliberately outside this gate and preserve the existing behavior.
        private bool TryRegurgitateContainedMonster()
        {
            // Ready counts are passed to RaptorContainedMonsterRules.Choose with the living count,
            // a random value in [0, 1] and a random integer below max(1, mask + cadaver), which is
            // 0 when nothing is ready. The chosen kind then releases a random index below its own
            // count.
            int mask = MaskCorruption?.ReadyCount ?? 0;
            int cadaver = CadaverContainment?.ReadyCount ?? 0;
            ContainedMonsterChoice choice =
                RaptorContainedMonsterRules.Choose(
                    mask, cadaver,
                    Stomach?.LivingOccupants ?? 0,
                    UnityEngine.Random.value,
                    UnityEngine.Random.Range(
                        0, Math.Max(1, mask + cadaver)));
            if (choice == ContainedMonsterChoice.Masked)
                return MaskCorruption?.ReleaseOneReady(
                    UnityEngine.Random.Range(0, mask)) ?? false;
            if (choice == ContainedMonsterChoice.Cadaver)
                return CadaverContainment?.ReleaseOne(
                    UnityEngine.Random.Range(0, cadaver)) ?? false;
            return false;
        }

        /// <summary>
        /// Empties everything. The player cue is marked done up front only when there is no living,
        /// masked or cadaver occupant, and the item cue only when nothing is stored; the animation
        /// plays either way.
        /// </summary>
        private void BeginChemicalRegurgitation()
        {
            if (!IsOwner || isEnemyDead)
                return;

            int occupants = Stomach?.LivingOccupants ?? 0;
            int storedItems = ItemEating?.StoredCount ?? 0;
            _chemicalRegurgitation = true;
            _nonRageRegurgitation = true;
            _rageAfterPickleRegurgitation = false;
            _regurgitationResumeHunt = false;
            _regurgitationStartedAt = Time.time;
            _regurgitationPlayerReleased =
                occupants == 0 &&
                (MaskCorruption?.ReadyCount ?? 0) +
                (CadaverContainment?.ReadyCount ?? 0) == 0;
            _regurgitationItemsReleased = storedItems == 0;
            _regurgitationItemCount = storedItems;

            // All hunt and rage memory and every deadline are zeroed, so completion has nothing to
            // resume and goes to Roaming.
            _rageAggressors.Clear();
            _rageTriggerPlayerId = null;
            _meleeFocusPlayerId = null;
            _huntTargetId = null;
            _lastDetectedPlayerId = null;
            _pausedHuntRemaining = 0f;
            _huntEndsAt = _rageEndsAt = _rageStartEndsAt = _comboEndsAt = 0f;
            _satisfiedUntil = 0f;
            targetPlayer = null;
            movingTowardsTargetPlayer = false;
            moveTowardsDestination = false;
            CancelRoamingExploration();
            if (agent != null && agent.enabled && agent.isOnNavMesh)
                agent.ResetPath();
            SwitchState(State.Regurgitating);
            RaptorPlugin.Log.LogInfo(
                $"[ChemicalJug] full REGURGITATE started Raptor={NetworkObjectId}; " +
                $"living={occupants}, storedItems={storedItems}, plannedAll={_regurgitationItemCount}; " +
                "post-animation stunned duration=10 seconds.");
        }

        // Talking Pickles uses the exact Regurgitate animation and cues, but
        // never enters RageStart or the Rage combat loop.
        internal void QueuePickleRegurgitation()
        {
            // Owner only. The start is deferred to Update, where RaptorContainedItemRules decides
            // when it may begin.
            if (IsOwner && !isEnemyDead)
            {
                _pickleRegurgitationQueued = true;
                RaptorPlugin.Log.LogInfo(
                    $"[Pickles] jar eaten; non-Rage regurgitation queued " +
                    $"for Raptor {NetworkObjectId}.");
            }
        }

        private void BeginPickleRegurgitation()
        {
            // Refused during Rage or any regurgitation; an ordinary Hunt in progress is resumed
            // afterwards.
            if (!IsOwner || isEnemyDead || IsRaging)
                return;

            int occupants = Stomach != null ? Stomach.LivingOccupants : 0;
            int storedItems = ItemEating != null ? ItemEating.StoredCount : 0;
            _nonRageRegurgitation = true;
            _rageAfterPickleRegurgitation = false;

            // A Hunt in progress resumes after the animation; its deadline is
            // extended by the animation length.
            _regurgitationResumeHunt =
                currentBehaviourStateIndex == (int)State.Hunting;
            if (_regurgitationResumeHunt)
            {
                // Example: a Hunt with 20 s left still has 20 s left once the CompleteSeconds-long
                // animation ends.
                _huntEndsAt += RaptorRegurgitationPlan.CompleteSeconds;
            }

            _regurgitationStartedAt = Time.time;
            _regurgitationPlayerReleased =
                occupants == 0 &&
                (MaskCorruption?.ReadyCount ?? 0) +
                (CadaverContainment?.ReadyCount ?? 0) == 0;
            _regurgitationItemsReleased = storedItems == 0;
            // The roll is 1 to 3 inclusive, since Next's upper bound is exclusive;
            // ItemCountToRelease turns the roll and the stored count into the planned release.
            _regurgitationItemCount =
                RaptorRegurgitationPlan.ItemCountToRelease(
                    storedItems,
                    _serverRandom.Next(1, 4));
            movingTowardsTargetPlayer = false;
            moveTowardsDestination = false;
            if (agent != null && agent.enabled && agent.isOnNavMesh)
                agent.ResetPath();
            RaptorPlugin.Log.LogInfo(
                $"[Pickles] REGURGITATE started (NO RAGE): Raptor={NetworkObjectId}, " +
                $"living={occupants}, storedItems={storedItems}, " +
                $"willRelease={_regurgitationItemCount}");
            SwitchState(State.Regurgitating);
        }

        /// <summary>
        /// Called only from StartOrRefreshRage after _rageEndsAt was set, which the extension below
        /// relies on. Plays the regurgitation when RaptorRegurgitationPlan.ShouldAnimate approves
        /// or a contained monster is ready; otherwise it goes straight to Rage_Start.
        /// </summary>
        private void BeginRagePresentation()
        {
            if (IsRaging)
                return; // Refreshing a current Rage cannot regurgitate twice.
            // Cleared so that completion follows the Rage branch.
            _nonRageRegurgitation = false;
            int occupants = Stomach != null ? Stomach.LivingOccupants : 0;
            int storedItems = ItemEating != null ? ItemEating.StoredCount : 0;
            if (RaptorRegurgitationPlan.ShouldAnimate(occupants, storedItems) ||
                (MaskCorruption?.ReadyCount ?? 0) +
                (CadaverContainment?.ReadyCount ?? 0) > 0)
            {
                _regurgitationStartedAt = Time.time;
                _regurgitationPlayerReleased =
                    occupants == 0 &&
                    (MaskCorruption?.ReadyCount ?? 0) +
                    (CadaverContainment?.ReadyCount ?? 0) == 0;
                _regurgitationItemsReleased = storedItems == 0;
                _regurgitationItemCount =
                    RaptorRegurgitationPlan.ItemCountToRelease(
                        storedItems,
                        _serverRandom.Next(1, 4));
                // Rage begins immediately after this animation. Extend that
                // combat deadline so the ejection does not consume Rage time.
                _rageEndsAt += RaptorRegurgitationPlan.CompleteSeconds;
                movingTowardsTargetPlayer = false;
                moveTowardsDestination = false;
                if (agent != null && agent.enabled && agent.isOnNavMesh)
                    agent.ResetPath();
                RaptorPlugin.Log.LogInfo(
                    $"[Regurgitate] STARTED Raptor={NetworkObjectId}, living={occupants}, " +
                    $"stored={storedItems}, plannedItems={_regurgitationItemCount}; " +
                    $"playerCue={RaptorRegurgitationPlan.PlayerReleaseSeconds}s, " +
                    $"itemCue={RaptorRegurgitationPlan.ItemReleaseSeconds}s, " +
                    $"duration={RaptorRegurgitationPlan.CompleteSeconds}s");
                SwitchState(State.Regurgitating);
            }
            else
            {
                _rageStartEndsAt = Time.time + RaptorTuning.RageStartSeconds;
                SwitchState(State.RageStart);
            }
        }

        /// <summary>
        /// The windup holds the body still while tracking the target. Raging follows as soon as the
        /// windup deadline passes, even with no target.
        /// </summary>
        private void TickRageStart()
        {
            ConfigureAgentFor(State.RageStart);
            movingTowardsTargetPlayer = false;
            RefreshRageTarget();

            if (Time.time >= _rageStartEndsAt)
                SwitchState(State.Raging);
        }

        /// <summary>
        /// Ends Rage at its deadline; otherwise it refreshes the target and acts on it. It stands
        /// still with no target, swings when the target is in claw reach with line of sight and the
        /// cooldown has passed, and otherwise chases at rage speed with the claw stopping distance.
        /// </summary>
        private void TickRaging()
        {
            ConfigureAgentFor(State.Raging);

            if (Time.time >= _rageEndsAt)
            {
                EndRage();
                return;
            }

            RefreshRageTarget();

            if (targetPlayer == null)
            {
                movingTowardsTargetPlayer = false;
                moveTowardsDestination = false;
                agent.speed = 0f;
                _meleeFocusPlayerId = null;
                if (agent != null && agent.enabled && agent.isOnNavMesh)
                    agent.ResetPath();
                return;
            }

            // Once the target is inside claw reach, keep Raptor stationary
            // until the combo begins. Moving while the arm is extending
            // pushes the claw past the reach box and produces misses.
            PlayerControllerB meleeTarget =
                FindReachableClawTarget();
            // Set to null when the target is not ready for a swing, so Update's facing falls back
            // to targetPlayer within the assist range.
            _meleeFocusPlayerId = meleeTarget?.playerClientId;
            if (meleeTarget != null)
            {
                moveTowardsDestination = false;
                movingTowardsTargetPlayer = false;
                agent.speed = 0f; // Do not push past the reach via remainingDistance.
                if (agent.enabled && agent.isOnNavMesh && agent.hasPath)
                    agent.ResetPath();

                if (Time.time >= _nextClawAt)
                {
                    _comboEndsAt = Time.time + 1.3f;
                    SwitchState(State.ClawCombo);
                    RaptorPlugin.Log.LogInfo(
                        $"[RageMelee] combo started against player {meleeTarget.playerClientId}; " +
                        $"rootDistance={FlatDistance(transform.position, meleeTarget.transform.position):0.00}m; " +
                        "target is within shared claw reach.");
                }
                return;
            }
            // Without a NavMesh the Raptor can still swing at targets that walk into reach, but it
            // never chases.
            if (_teleportedToShipWithoutNavMesh || !agent.enabled || !agent.isOnNavMesh)
            {
                movingTowardsTargetPlayer = false;
                moveTowardsDestination = false;
                agent.speed = 0f;
                return;
            }

            agent.stoppingDistance = GetRageAttackStoppingDistance();
            moveTowardsDestination = true;
            movingTowardsTargetPlayer = true;
        }

        /// <summary>
        /// Owner-only lunge during ClawCombo. Each frame RaptorClawAdvanceRules.ForwardStep picks a
        /// forward step from combo time, frame time, distance already lunged, and the target's
        /// forward and sideways offset; a non-positive step means no move.
        /// </summary>
        private void TickClawAdvance()
        {
            if (!IsOwner || isEnemyDead ||
                currentBehaviourStateIndex != (int)State.ClawCombo ||
                IsFlashStunned || IsJetpackFlying ||
                _teleportedToShipWithoutNavMesh ||
                stunNormalizedTimer > 0f || stunnedIndefinitely > 0 ||
                agent == null || !agent.enabled || !agent.isOnNavMesh)
                return;

            PlayerControllerB target =
                ResolvePlayer(_meleeFocusPlayerId);
            if (!IsValidTargetInCurrentArea(target) ||
                !HasClawLineOfSight(target))
                return;

            Vector3 forward = Flatten(transform.forward);
            if (forward.sqrMagnitude < 0.001f)
                return;
            forward.Normalize();
            Vector3 toTarget =
                Flatten(target.transform.position - transform.position);
            // forwardAmount is the target's distance along the facing and lateral its absolute
            // sideways offset; a target 3 m ahead and 1 m to the left gives 3 and 1.
            float forwardAmount = Vector3.Dot(toTarget, forward);
            float lateral = Mathf.Abs(Vector3.Dot(
                toTarget, Vector3.Cross(Vector3.up, forward)));
            float step = RaptorClawAdvanceRules.ForwardStep(
                Time.time - _comboAdvanceStartedAt,
                Time.deltaTime,
                _comboAdvanceTravelled,
                forwardAmount,
                lateral);
            if (step <= 0f)
                return;

            // Move along the live forward vector and record the measured
            // horizontal progress.
            Vector3 before = agent.nextPosition;
            // Progress is measured from the agent's nextPosition rather than the requested step,
            // so a wall that blocks the move adds nothing. Backward slips count as 0, and the
            // total never exceeds ClawAdvanceMaxDistance.
            agent.Move(forward * step);
            Vector3 moved =
                Flatten(agent.nextPosition - before);
            _comboAdvanceTravelled = Mathf.Min(
                RaptorTuning.ClawAdvanceMaxDistance,
                _comboAdvanceTravelled + Mathf.Max(
                    0f, Vector3.Dot(moved, forward)));
        }

        /// <summary>
        /// Public entry for starting or refreshing an ordinary Hunt; refused for non-owners, for
        /// invalid targets and during any Rage or regurgitation.
        /// </summary>
        public void BeginHunt(PlayerControllerB player)
        {
            if (!IsOwner ||
                !IsValidTargetInCurrentArea(player) ||
                IsRaging)
            {
                return;
            }

            SetHuntTargetAndDeadline(player);
        }

        /// <summary>
        /// Refreshing resets the deadline through RaptorHuntClock.RefreshDeadline and ends a ring
        /// follow. A new Hunt switches state first, so ConfigureAgentFor sets the Hunt speed and
        /// spacing may then lower it to 0 for a target already in reach. A refresh keeps the state,
        /// and with it the current pose and tongue guard.
        /// </summary>
        private void SetHuntTargetAndDeadline(PlayerControllerB player)
        {
            if (IsHumanTasteActive)
                return;

            bool alreadyHunting =
                currentBehaviourStateIndex == (int)State.Hunting;
            _ringFollowing = false;
            _huntTargetId = player.playerClientId;
            _huntEndsAt = RaptorHuntClock.RefreshDeadline(Time.time);
            targetPlayer = player;

            if (!alreadyHunting)
                SwitchState(State.Hunting);
            else
            {
                // Preserve the Tongue locomotion guard and current animation.
                ConfigureAgentFor(State.Hunting);
                if (TongueAttack == null || !TongueAttack.Busy)
                    ApplyHuntSpacing(player);
            }

            if (!alreadyHunting)
            {
                if (TongueAttack == null || !TongueAttack.Busy)
                    ApplyHuntSpacing(player);
            }

            DebugLog(
                $"{(alreadyHunting ? "Refresh" : "Begin")} Hunt -> player " +
                $"{player.playerClientId}; " +
                $"duration={_huntEndsAt - Time.time:0.0}s.");
        }

        /// <summary>
        /// Turns a roaming Raptor into a follower of a ring-protected player, with no deadline.
        /// Every listed condition must be false for it to start, and the follow uses ordinary Hunt
        /// speed and spacing.
        /// </summary>
        internal void TryResumeWeddingFollowing(ulong playerId)
        {
            if (!IsOwner || isEnemyDead || IsHumanTasteActive ||
                IsJetpackFlying || IsFlashStunned || IsRaging ||
                WeddingRing == null || !WeddingRing.Protects(playerId) ||
                currentBehaviourStateIndex != (int)State.Roaming ||
                (TongueAttack != null && TongueAttack.Busy))
            {
                return;
            }
            PlayerControllerB player = ResolvePlayer(playerId);
            if (!IsValidTargetInCurrentArea(player))
                return;
            _ringFollowing = true;
            _huntTargetId = playerId;
            _huntEndsAt = float.PositiveInfinity;
            targetPlayer = player;
            SwitchState(State.Hunting);
            ApplyHuntSpacing(player);
            RaptorPlugin.Log.LogInfo(
                $"[WeddingRing] FOLLOW Raptor={NetworkObjectId}; " +
                $"player={playerId}; area={(isOutside ? "outside" : "facility")}; " +
                "speed=normal Hunt.");
        }

        /// <summary>
        /// Only a follow that was active and is still in Hunting returns to Roaming; elsewhere,
        /// clearing the flag is enough.
        /// </summary>
        internal void StopWeddingFollowing()
        {
            if (!IsOwner)
                return;
            bool wasFollowing=_ringFollowing;
            _ringFollowing=false;
            if(wasFollowing&&
               currentBehaviourStateIndex==(int)State.Hunting)
                EnterRoaming(
                    resetDirectionalBias:true,
                    seedCurrentArea:true
                );
        }

        /// <summary>
        /// Keeps the previous HumanTaste target when asked to and still eligible, otherwise takes
        /// the nearest eligible player, possibly none. The 30 s deadline is stored even during Rage
        /// or regurgitation; those states keep running, and EndRage picks up the lock.
        /// </summary>
        internal void BeginHumanTasteHunt(bool preserveLockedTarget)
        {
            if (!IsOwner || isEnemyDead || IsJetpackFlying)
                return;

            WeddingRing?.Cancel("Human Taste Hunt");

            // Re-gulping refreshes the exact lock. Ordinary Hunt targets are
            // deliberately ignored; Rage and regurgitation keep priority.
            PlayerControllerB locked =
                preserveLockedTarget ? ResolvePlayer(_huntTargetId) : null;
            if (!IsEligibleHumanTasteTarget(locked))
                locked = FindNearestHumanTasteTarget();
            _huntTargetId = locked?.playerClientId;
            _huntEndsAt = Time.time + 30f;
            _pausedHuntRemaining = 0f;
            _satisfiedUntil = 0f;

            if (!IsRaging && !IsRegurgitating)
            {
                if (currentBehaviourStateIndex != (int)State.Hunting)
                    SwitchState(State.Hunting);
                targetPlayer = locked;
                if (locked != null &&
                    (TongueAttack == null || !TongueAttack.Busy))
                    ApplyHuntSpacing(locked);
            }

            RaptorPlugin.Log.LogInfo(
                $"[HumanTaste] LOCK Raptor={NetworkObjectId}; " +
                $"target={(_huntTargetId.HasValue ? _huntTargetId.Value.ToString() : "waiting")}; " +
                $"remaining={HumanTaste?.Remaining:0.0}s; outside={isOutside}.");
        }

        /// <summary>
        /// Eligible means a valid target in the same area whose collider exists and is enabled.
        /// </summary>
        private bool IsEligibleHumanTasteTarget(PlayerControllerB player)
        {
            return IsValidTargetInCurrentArea(player) &&
                player.playerCollider != null && player.playerCollider.enabled;
        }

        /// <summary>
        /// Compares squared distances, which order players the same as real distances without
        /// square roots; on a tie the earlier player in allPlayerScripts wins.
        /// </summary>
        private PlayerControllerB FindNearestHumanTasteTarget()
        {
            if (StartOfRound.Instance == null)
                return null;
            PlayerControllerB best = null;
            float bestDistance = float.MaxValue;
            foreach (PlayerControllerB player in
                     StartOfRound.Instance.allPlayerScripts)
            {
                if (!IsEligibleHumanTasteTarget(player))
                    continue;
                float distance =
                    (transform.position - player.transform.position).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = player;
                }
            }
            return best;
        }

        /// <summary>
        /// Keeps the current id while it is eligible; otherwise switches to the nearest eligible
        /// player, storing null when there is none, and logs only when the id actually changes.
        /// </summary>
        private PlayerControllerB EnsureHumanTasteTarget()
        {
            PlayerControllerB current = ResolvePlayer(_huntTargetId);
            if (IsEligibleHumanTasteTarget(current))
                return current;
            PlayerControllerB next = FindNearestHumanTasteTarget();
            if (_huntTargetId != next?.playerClientId)
            {
                RaptorPlugin.Log.LogInfo(
                    $"[HumanTaste] RETARGET Raptor={NetworkObjectId}; " +
                    $"previous=" +
                    $"{(_huntTargetId.HasValue ? _huntTargetId.Value.ToString() : "none")}; " +
                    $"next={(next != null ? next.playerClientId.ToString() : "waiting")}");
            }
            _huntTargetId = next?.playerClientId;
            return next;
        }

        /// <summary>
        /// Drops the Hunt deadline and any resume intent. A flash-stunned Raptor stays in Hunting
        /// until EndFlashStun, which then roams.
        /// </summary>
        internal void EndHumanTasteHunt()
        {
            if (!IsOwner || isEnemyDead)
                return;
            _pausedHuntRemaining = 0f;
            _huntEndsAt = 0f;
            _regurgitationResumeHunt = false;
            if (currentBehaviourStateIndex == (int)State.Hunting &&
                !IsFlashStunned)
            {
                EnterRoaming(
                    resetDirectionalBias: true,
                    seedCurrentArea: true);
            }
        }

        /// <summary>
        /// Only extends: with satisfaction until t=50, a call at t=40 for 5 s keeps 50, while 15 s
        /// moves it to 55. Negative seconds count as 0.
        /// </summary>
        public void SetSatisfied(float seconds)
        {
            if (!IsOwner) return;

            _satisfiedUntil = Mathf.Max(_satisfiedUntil, Time.time + Mathf.Max(0f, seconds));
            DebugLog($"Satisfied for {Mathf.Max(0f, seconds):0.0}s.");
        }

        /// <summary>
        /// Returns true when the feeder was accepted. During HumanTaste the Hunt target is left
        /// alone but true is still returned.
        /// </summary>
        internal bool TryStartOrRefreshHuntAfterFeeding(PlayerControllerB feeder)
        {
            if (!IsOwner || feeder == null || IsRaging ||
                !IsValidTargetInCurrentArea(feeder))
            {
                RaptorPlugin.Log.LogInfo(
                    "[ItemFeeding] feeder Hunt not started: feeder unavailable, " +
                    "in a different area, or Rage active.");
                return false;
            }

            bool refreshing = currentBehaviourStateIndex == (int)State.Hunting;
            if (!IsHumanTasteActive)
                SetHuntTargetAndDeadline(feeder);
            RaptorPlugin.Log.LogInfo(
                $"[ItemFeeding] Hunt {(refreshing ? "REFRESHED" : "STARTED")} " +
                $"on item gulp: feeder={feeder.playerClientId}; " +
                $"duration={60f:0}s; " +
                $"satisfaction remaining={Mathf.Max(0f, _satisfiedUntil - Time.time):0.0}s " +
                "(tongue cooldown only).");
            return true;
        }

        /// <summary>
        /// Draws a uniform duration between RaptorTuning.SatisfactionMinSeconds and
        /// SatisfactionMaxSeconds from the seeded generator.
        /// </summary>
        public void SetSatisfiedRandom()
        {
            if (!IsOwner) return;
            SetSatisfied(RandomRange(RaptorTuning.SatisfactionMinSeconds, RaptorTuning.SatisfactionMaxSeconds));
        }

        // Routes a flashbang to RaptorFlashStun.NativeFlashbang() with the
        // Raptor's own stun length when this enemy is alive and stunnable.
        // Every other stun request is passed to the base implementation.
        public override void SetEnemyStunned(
            bool setToStunned,
            float setToStunnedTime = 1f,
            PlayerControllerB playerWhoStunned = null
        )
        {
            // A request matching RaptorFlashStunRules.IsFlashbangRequest on a living, stunnable
            // Raptor is replaced. The new stun lasts RaptorFlashStunRules.DurationSeconds
            // normalized by the enemy's stunTimeMultiplier, and the flash component is started.
            if (RaptorFlashStunRules.IsFlashbangRequest(
                    setToStunned, setToStunnedTime) &&
                !isEnemyDead && enemyType != null && enemyType.canBeStunned)
            {
                base.SetEnemyStunned(
                    true,
                    RaptorFlashStunRules.NormalizedSeconds(
                        RaptorFlashStunRules.DurationSeconds,
                        enemyType.stunTimeMultiplier
                    ),
                    playerWhoStunned
                );
                FlashStun?.NativeFlashbang();
                return;
            }
            base.SetEnemyStunned(
                setToStunned,
                setToStunnedTime,
                playerWhoStunned
            );
        }

        // Local pose override: interrupts the tongue, disarms the claw hits
        // and freezes movement for the stun.
        internal void BeginFlashStun()
        {
            // Runs on any client that calls it. The tongue interrupt is told whether this client
            // is the owner, and FreezeForFlashStun acts only on the owner.
            if (TongueAttack != null && TongueAttack.Busy)
                TongueAttack.Interrupt("flash grenade", IsOwner);
            _leftHit = true;
            _rightHit = true;
            FreezeForFlashStun();
            RaptorPlugin.Log.LogInfo(
                $"[FlashStun] POSE Raptor={NetworkObjectId}, owner={IsOwner}, " +
                $"state={currentBehaviourStateIndex}, clip=Stunned_Loop.");
        }

        /// <summary>
        /// Called every interval during the stun, so a path or speed restored elsewhere is frozen
        /// again. isStopped and velocity are set only on a NavMesh; speed is set on any enabled
        /// agent.
        /// </summary>
        internal void FreezeForFlashStun()
        {
            if (!IsOwner || isEnemyDead)
                return;

            // Only movement is frozen; timers and states keep running.
            movingTowardsTargetPlayer = false;
            moveTowardsDestination = false;
            if (agent != null &&
                agent.enabled)
            {
                agent.speed = 0f;
                if (agent.isOnNavMesh)
                {
                    agent.isStopped = true;
                    agent.velocity = Vector3.zero;
                }
            }
        }

        /// <summary>
        /// Clears the base stun timer and restores the pose on every client, then the owner
        /// restarts the agent and picks the state. Jetpack flight resumes exploring, regurgitation
        /// reapplies its hold, a TZP Rage returns to RageStart or Raging, and anything else roams.
        /// </summary>
        internal void EndFlashStun()
        {
            if (stunNormalizedTimer > 0f)
                stunNormalizedTimer = 0f;
            if (PosePlayer != null)
                ApplyAnimationForState(force: true);
            if (!IsOwner || isEnemyDead || _jetpackBlastFrozen)
                return;

            if (agent != null &&
                agent.enabled &&
                agent.isOnNavMesh)
            {
                agent.isStopped = false;
            }

            if (IsJetpackFlying)
            {
                ConfigureAgentFor(State.JetpackFlight);
                if (agent != null &&
                    agent.enabled &&
                    agent.isOnNavMesh)
                {
                    BeginRoamingExploration(true);
                }
                return;
            }

            if (currentBehaviourStateIndex == (int)State.Regurgitating)
            {
                ConfigureAgentFor(State.Regurgitating);
            }
            else if (_tzpRageActive)
            {
                // A TZP Rage interrupted by the flash resumes where it was.
                State resumedState =
                    currentBehaviourStateIndex == (int)State.RageStart
                        ? State.RageStart : State.Raging;
                RefreshRageTarget();
                SwitchState(resumedState);
                CandyRush?.SyncTzpAfterFlash();
                RaptorPlugin.Log.LogInfo(
                    $"[TZP] resumed Rage after flash stun Raptor=" +
                    $"{NetworkObjectId}; remaining=" +
                    $"{Mathf.Max(0f,_rageEndsAt-Time.time):0.0}s.");
            }
            else
            {
                EnterRoaming(
                    resetDirectionalBias: true,
                    seedCurrentArea: true
                );
            }
        }

        public override void OnCollideWithPlayer(Collider other)
        {
            // A jetpack contact detonation consumes the collision; otherwise the base contact
            // handling runs.
            if (other != null && JetpackFlight != null)
            {
                PlayerControllerB hitPlayer =
                    other.GetComponent<PlayerControllerB>() ??
                    other.GetComponentInParent<PlayerControllerB>();
                if (JetpackFlight.TryDetonateOnContact(hitPlayer))
                {
                    return;
                }
            }

            base.OnCollideWithPlayer(other);
        }

        // Every damage source first enters the server-authoritative Zap Gun
        // arbiter. Blocked hits stop here; other hits take the native path.
        public override void HitEnemy(
            int force = 1,
            PlayerControllerB playerWhoHit = null,
            bool playHitSFX = false,
            int hitID = -1
        )
        {
            // A resting Raptor is hidden and takes no damage.
            if (IsTruckResting || currentBehaviourStateIndex == (int)State.TruckRest)
                return;
            // Order matters: rest immunity, then the shield, then jetpack detonation, then
            // base.HitEnemy. Each client that reaches a step runs it, but state changes are
            // owner-only.
            if (ZapGunShield != null &&
                ZapGunShield.TryBlockHit(force, playerWhoHit, hitID))
                return;

            // A hit that gets past the shield cancels the ring on the owner, even if a later step
            // absorbs it.
            if (IsOwner && !isEnemyDead)
                WeddingRing?.Cancel("Raptor hit");
            // Detonate once, before the non-owner early return.
            if (JetpackFlight != null &&
                JetpackFlight.TryDetonateOnHit(playerWhoHit, force))
                return;

            if (_jetpackBlastFrozen)
                return;

            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);

            if (isEnemyDead)
                return;

            // Local HP drops by the hit force on every client that gets here. Only the owner acts
            // at 0, through KillEnemyOnOwnerClient, so the KillEnemy override runs.
            enemyHP -= force;

            if (!IsOwner) return;

            if (enemyHP <= 0)
            {
                CancelRoamingExploration();
                movingTowardsTargetPlayer = false;
                agent.speed = 0f;
                DebugLog("Killed.");
                // Funnel this owned death through Raptor's KillEnemy override.
                KillEnemyOnOwnerClient();
                return;
            }

            // Dying takes precedence: only surviving damage enters RageStart.
            if (IsFlashStunned)
            {
                // A stunned Raptor ignores damage-triggered state transitions.
                return;
            }

            if (IsJetpackFlying)
            {
                RaptorPlugin.Log.LogInfo(
                    $"[JetpackFlight] hit during flight; no Rage: " +
                    $"Raptor={NetworkObjectId}, force={force}, hitID={hitID}");
                return;
            }
            // RaptorTzpRules.SuppressHitRegurgitation decides, from whether a TZP rage is queued
            // or active, whether the hit stops here.
            if (RaptorTzpRules.SuppressHitRegurgitation(
                    _tzpRageActive || _tzpRageQueued))
            {
                return;
            }

            // Hits without a known player never start Rage. RaptorShotgunImpactRules decides from
            // force and hitID whether the hit counts as a shotgun pellet, which skips
            // regurgitation.
            if (playerWhoHit != null)
                StartOrRefreshRage(
                    playerWhoHit,
                    RaptorShotgunImpactRules.IsNativeShotgunPellet(force, hitID)
                );
        }


        /// <summary>
        /// Ignored during TZP, jetpack flight and any chemical purge; during a pickle purge the
        /// attacker is stored and Rage is booked for after the animation. Otherwise it interrupts
        /// the tongue, records the attacker and resets the Rage deadline. It then starts Rage,
        /// pausing any Hunt, or just retargets a Rage already running.
        /// </summary>
        private void StartOrRefreshRage(PlayerControllerB attacker, bool shotgunImpact)
        {
            if (_tzpRageActive || _tzpRageQueued)
                return;
            WeddingRing?.Cancel("Rage triggered");
            if (IsJetpackFlying || _chemicalRegurgitationQueued ||
                _chemicalRegurgitation)
                return; // A hit cannot interrupt or reschedule a jug purge.
            // A Talking Pickles non-Rage regurgitation must not be canceled
            // or replaced. Remember the attacker and start Rage once the
            // animation has finished.
            if (_nonRageRegurgitation && IsRegurgitating)
            {
                // Only the first hit during the purge becomes the trigger player; later hits join
                // the aggressor list.
                if (!_rageAfterPickleRegurgitation)
                    _rageTriggerPlayerId = attacker.playerClientId;
                RegisterAggressor(attacker);
                _rageAfterPickleRegurgitation = true;
                RefreshRageTarget();
                // Rage time starts after the remaining animation. With RageSeconds R, an animation
                // of length C and a hit 1 s in, Rage ends R + C - 1 s from now; the Max keeps a
                // hit after the animation from shortening Rage.
                _rageEndsAt =
                    Time.time + RaptorTuning.RageSeconds +
                    Mathf.Max(0f, RaptorRegurgitationPlan.CompleteSeconds - (Time.time - _regurgitationStartedAt));
                if (_regurgitationResumeHunt)
                    _pausedHuntRemaining =
                        Mathf.Max(0f, _huntEndsAt - Time.time);
                RaptorPlugin.Log.LogInfo(
                    "[Pickles] incoming hit will start Rage AFTER the regurgitation animation.");
                return;
            }

            TongueAttack?.Interrupt("rage started", true);

            // A regurgitation already in progress keeps its trigger player.
            if (!IsRegurgitating)
                _rageTriggerPlayerId = attacker.playerClientId;
            RegisterAggressor(attacker);

            // A refresh restarts the full RageSeconds from now.
            _rageEndsAt = Time.time + RaptorTuning.RageSeconds;

            if (!IsRaging)
            {
                // Remaining Hunt time is saved only when the Rage interrupts a Hunt; from any
                // other state nothing resumes.
                if (currentBehaviourStateIndex == (int)State.Hunting)
                    _pausedHuntRemaining = Mathf.Max(0f, _huntEndsAt - Time.time);
                else
                    _pausedHuntRemaining = 0f;

                _resetHeadingWhenRoamingResumes = true;
                CancelRoamingExploration();
                RefreshRageTarget();
                RaptorPlugin.Log.LogInfo(
                    $"[RageTarget] Raptor={NetworkObjectId}; triggeringPlayer=" +
                    $"{attacker.playerClientId}; lockedTarget={_rageTriggerPlayerId}; " +
                    $"initialState={(State)currentBehaviourStateIndex}");

                DebugLog($"Entering Rage for {RaptorTuning.RageSeconds:0}s; attacker={attacker.playerClientId}.");
                if (shotgunImpact)
                {
                    _rageStartEndsAt = Time.time + RaptorTuning.RageStartSeconds;
                    SwitchState(State.RageStart);
                    RaptorPlugin.Log.LogInfo(
                        $"[RageTarget] shotgun impact Raptor={NetworkObjectId}: " +
                        "Rage_Start without regurgitation; stored items/prey retained.");
                }
                else
                    BeginRagePresentation();
            }
            else
            {
                RefreshRageTarget();
                DebugLog($"Rage refreshed; newest attacker={attacker.playerClientId}; no regurgitation.");
            }
        }

        /// <summary>
        /// Clears the rage memory, then chooses what follows. HumanTaste forces Hunting on its
        /// lock, a paused Hunt with a valid target resumes for its saved time, and anything else
        /// roams.
        /// </summary>
        private void EndRage()
        {
            if (_tzpRageActive)
            {
                _tzpRageActive = false;
                CandyRush?.EndTzpBoost();
                RaptorPlugin.Log.LogInfo(
                    $"[TZP] RAGE COMPLETE Raptor={NetworkObjectId}; " +
                    $"full {RaptorTzpRules.CombatSeconds:0}s combat finished; stomach preserved.");
            }
            DebugLog("Rage expired.");
            _rageAggressors.Clear();
            _rageTriggerPlayerId = null;
            _meleeFocusPlayerId = null;
            targetPlayer = null;
            movingTowardsTargetPlayer = false;
            if (IsHumanTasteActive)
            {
                _pausedHuntRemaining = 0f;
                targetPlayer = EnsureHumanTasteTarget();
                SwitchState(State.Hunting);
                return;
            }
            PlayerControllerB pausedTarget = ResolvePlayer(_huntTargetId);
            if (_pausedHuntRemaining > 0f && IsValidTargetInCurrentArea(pausedTarget))
            {
                _huntEndsAt = Time.time + _pausedHuntRemaining;
                _pausedHuntRemaining = 0f;
                targetPlayer = pausedTarget;
                DebugLog($"Resuming paused Hunt for {_huntEndsAt - Time.time:0.0}s.");
                SwitchState(State.Hunting);
                return;
            }

            _pausedHuntRemaining = 0f;
            EnterRoaming(resetDirectionalBias: true, seedCurrentArea: true);
        }

        /// <summary>
        /// Example: with aggressors [1, 2, 3], a new hit from player 1 gives [2, 3, 1].
        /// </summary>
        private void RegisterAggressor(PlayerControllerB player)
        {
            ulong id = player.playerClientId;

            // Keep a most-recent aggressor list. Refreshing the same
            // attacker intentionally moves it to the end.
            _rageAggressors.Remove(id);
            _rageAggressors.Add(id);
        }

        private void RefreshRageTarget()
        {
            // TZP Rage always prefers the nearest eligible player in the
            // Raptor's current exterior/interior area.
            if (_tzpRageActive)
            {
                // TZP Rage ignores attackers and chases the nearest valid player; logging happens
                // only when the target changes.
                PlayerControllerB tzpTarget =
                    FindNearestValidPlayerInArea();
                if (targetPlayer != tzpTarget)
                {
                    targetPlayer = tzpTarget;
                    RaptorPlugin.Log.LogInfo(
                        $"[TZP] TARGET Raptor={NetworkObjectId}; " +
                        $"nearest={(tzpTarget != null ? tzpTarget.playerClientId.ToString() : "none")}," +
                        $" outside={isOutside}.");
                }
                return;
            }
            // RaptorRageTargetRules.PreferAttacker chooses from the trigger player and the
            // aggressors, judging each by validity in the current area; with no choice, the
            // nearest valid player is used.
            PlayerControllerB target = ResolvePlayer(RaptorRageTargetRules.PreferAttacker(
                _rageTriggerPlayerId, _rageAggressors,
                id => IsValidTargetInCurrentArea(ResolvePlayer(id))));
            if ((object)target == null)
                target = FindNearestValidPlayerInArea();

            if (targetPlayer != target)
            {
                targetPlayer = target;

                if (target != null)
                    DebugLog($"Rage target -> player {target.playerClientId}.");
                else
                    DebugLog("Rage currently has no valid target in this area.");
            }
        }

        /// <summary>
        /// Clears all Hunt and follow state and may forget the heading. It can seed the current
        /// position as a visit with id int.MinValue, which marks the area as recently visited and
        /// keeps oscillation checks off until four real legs follow. Navigation is reset before the
        /// switch, and exploration starts after it.
        /// </summary>
        private void EnterRoaming(bool resetDirectionalBias = false, bool seedCurrentArea = false)
        {
            _ringFollowing = false;
            _huntTargetId = null;
            _huntHoldingWithinReach = false;
            targetPlayer = null;

            bool resetHeading = resetDirectionalBias || _resetHeadingWhenRoamingResumes;
            if (resetHeading)
                _lastRoamDirection = Vector3.zero;

            if (seedCurrentArea || _resetHeadingWhenRoamingResumes)
                RecordRoamVisit(int.MinValue, transform.position);

            ResetBaseNavigationForRoam();
            _resetHeadingWhenRoamingResumes = false;
            SwitchState(State.Roaming);
            // Exploration is forced into escape mode when the heading was reset or the area was
            // seeded.
            BeginRoamingExploration(resetHeading | seedCurrentArea);
        }

        /// <summary>
        /// Single path for transitions. Refused while resting except into TruckRest and for
        /// non-owners. It cancels the ring on any Rage state, drops the hunt hold and roaming when
        /// leaving those states, reapplies agent settings and resets the lunge on ClawCombo, then
        /// sends the index to clients.
        /// </summary>
        private void SwitchState(State state)
        {
            if (IsTruckResting && state != State.TruckRest)
            {
                return; // The vehicle presentation owns the body until reassembly.
            }
            // Only the NetworkObject owner (server) may transition state.
            // A non-owner calling SwitchToBehaviourState writes the int
            // locally, after which OnSynchronize's read
            // `if (currentBehaviourStateIndex != nextBehaviourStateIndex)`
            // is permanently false across later mid-game packets
            // → currentBehaviourState is never updated on that client →
            // Animator is never told. Guarding here makes the precondition
            // (IsOwner) true for every caller.
            if (!IsOwner) return;

            if (state == State.RageStart ||
                state == State.Raging ||
                state == State.ClawCombo)
                WeddingRing?.Cancel("entered Rage");

            if (state != State.Hunting)
                _huntHoldingWithinReach = false;

            if (state != State.Roaming)
            {
                CancelRoamingExploration();
            }

            ConfigureAgentFor(state);

            if (state == State.ClawCombo)
            {
                _comboAdvanceStartedAt = Time.time;
                _comboAdvanceTravelled = 0f;
            }

            // A server owner sets the state locally and broadcasts it; an owner that is not the
            // server uses the base SwitchToBehaviourState instead.
            if (IsServer)
            {
                base.SwitchToBehaviourStateOnLocalClient((int)state);
                base.SwitchToBehaviourClientRpc((int)state);
            }
            else
                base.SwitchToBehaviourState((int)state);
            DebugLog($"State -> {state}.");
        }

        /// <summary>
        /// On any client that calls it, stops the tongue and enters TruckRest: the owner through
        /// SwitchState, which allows TruckRest during rest, and other clients locally only.
        /// TruckVisual then starts.
        /// </summary>
        internal void BeginCruiserRest()
        {   // Terminal visual/navigation rest only.
            if (isEnemyDead)
                return;
            TongueAttack?.Interrupt("Company Cruiser consumed", true);
            StopForCruiserRest();
            if (IsOwner &&
                currentBehaviourStateIndex != (int)State.TruckRest)
            {
                // TruckRest is explicitly exempt from the resting guard in
                // SwitchState.
                SwitchState(State.TruckRest);
            }
            else if (!IsOwner &&
                     currentBehaviourStateIndex != (int)State.TruckRest)
            {
                base.SwitchToBehaviourStateOnLocalClient(
                    (int)State.TruckRest);
            }
            TruckVisual?.Begin();
        }

        /// <summary>
        /// After an aborted capture, the owner restarts the agent. A still-valid Hunt (ring follow,
        /// HumanTaste or unexpired clock) resumes by chasing the target directly; any other case
        /// roams.
        /// </summary>
        internal void ResumeAfterCruiserAbort()
        {
            if (!IsOwner || isEnemyDead || IsTruckResting ||
                currentBehaviourStateIndex == (int)State.TruckRest)
                return;
            if (agent == null || !agent.enabled || !agent.isOnNavMesh ||
                IsFlashStunned)
                return;

            agent.isStopped = false;
            if (currentBehaviourStateIndex == (int)State.Hunting)
            {
                PlayerControllerB target =
                    ResolvePlayer(_huntTargetId);
                if (target != null &&
                    IsValidTargetInCurrentArea(target) &&
                    (_ringFollowing || IsHumanTasteActive ||
                     Time.time < _huntEndsAt))
                {
                    ConfigureAgentFor(State.Hunting);
                    targetPlayer = target;
                    movingTowardsTargetPlayer = true;
                    moveTowardsDestination = false;
                    agent.SetDestination(target.transform.position);
                    return;
                }
            }
            EnterRoaming(
                resetDirectionalBias: true,
                seedCurrentArea: true);
        }

        /// <summary>
        /// Owner only; Update calls it every frame of the rest, so it holds the agent even if
        /// something restarts it.
        /// </summary>
        internal void StopForCruiserRest()
        {
            if (!IsOwner) return;
            CancelRoamingExploration();
            movingTowardsTargetPlayer = false;
            moveTowardsDestination = false;
            targetPlayer = null;
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.isStopped = true;
                if (agent.hasPath)
                    agent.ResetPath();
                agent.speed = 0f;
            }
        }

        /// <summary>
        /// Per-state agent tuning. Hold states (RageStart, ClawCombo, Regurgitating, TruckRest) set
        /// speed 0, and moving states apply the rush and gold adjustments. TruckRest leaves
        /// acceleration, turn rate and stopping distance as they were, and flight turns autoBraking
        /// off so the agent does not slow near each waypoint.
        /// </summary>
        private void ConfigureAgentFor(State state)
        {
            switch (state)
            {
                case State.JetpackFlight:
                    agent.speed =
                        RaptorStoredUtilityRules.GoldSpeed(
                            RaptorJetpackRules.FlightSpeed,
                            ItemEating != null &&
                            ItemEating.HasStoredGoldBar);
                    agent.acceleration = RaptorJetpackRules.FlightAcceleration;
                    agent.angularSpeed = RaptorJetpackRules.FlightAngularSpeed;
                    agent.stoppingDistance = 0.15f;
                    agent.autoBraking = false;
                    break;
                case State.Roaming:
                    agent.autoBraking = true;
                    agent.speed = RushSpeed(RaptorTuning.RoamSpeed);
                    agent.acceleration = RaptorTuning.RoamAcceleration;
                    agent.angularSpeed = RaptorTuning.RoamAngularSpeed;
                    agent.stoppingDistance = RaptorTuning.DefaultStoppingDistance;
                    break;
                case State.Hunting:
                    agent.speed = HuntMovementSpeed;
                    agent.acceleration = RaptorTuning.HuntAcceleration;
                    agent.angularSpeed = RaptorTuning.HuntAngularSpeed;
                    agent.stoppingDistance = GetRageAttackStoppingDistance();
                    agent.autoBraking = true;
                    break;
                case State.TruckRest:
                    agent.speed = 0f;
                    agent.autoBraking = true;
                    break;
                case State.RageStart:
                case State.ClawCombo:
                    agent.speed = 0f;
                    agent.acceleration = RaptorTuning.RageAcceleration;
                    agent.angularSpeed = RaptorTuning.RageAngularSpeed;
                    agent.stoppingDistance = RaptorTuning.DefaultStoppingDistance;
                    break;
                case State.Regurgitating:
                    agent.speed = 0f;
                    agent.acceleration = RaptorTuning.RageAcceleration;
                    agent.angularSpeed = RaptorTuning.RageAngularSpeed;
                    agent.stoppingDistance = RaptorTuning.DefaultStoppingDistance; break;
                case State.Raging:
                    agent.speed = RushSpeed(RaptorTuning.RageSpeed);
                    agent.acceleration = RaptorTuning.RageAcceleration;   // hard jump to Rage velocity
                    agent.angularSpeed = RaptorTuning.RageAngularSpeed;
                    agent.stoppingDistance = GetRageAttackStoppingDistance();
                    agent.autoBraking = true;
                    break;
            }
        }

        /// <summary>
        /// RaptorTuning.HuntSpeed through the CandyRush and gold adjustments, then
        /// RaptorHumanTasteRules.Speed with the HumanTaste flag.
        /// </summary>
        private float HuntMovementSpeed =>
            RaptorHumanTasteRules.Speed(
                RushSpeed(RaptorTuning.HuntSpeed),IsHumanTasteActive);

        /// <summary>
        /// CandyRush adjusts the base speed only when it is present; the gold rule then applies on
        /// top.
        /// </summary>
        private float RushSpeed(float normal) =>
            RaptorStoredUtilityRules.GoldSpeed(
                CandyRush != null ? CandyRush.Adjust(normal) : normal,
                ItemEating != null && ItemEating.HasStoredGoldBar);

        /// <summary>
        /// Clip playback rate for walking and running: 1, or RaptorCandyRushRules.SpeedMultiplier
        /// while CandyRush is active, then the gold rule, then the HumanTaste rule only while
        /// hunting.
        /// </summary>
        private float MovementAnimationMultiplier =>
            RaptorHumanTasteRules.Speed(
                RaptorStoredUtilityRules.GoldSpeed(
                    CandyRush != null && CandyRush.Active
                        ? RaptorCandyRushRules.SpeedMultiplier : 1f,
                    ItemEating != null && ItemEating.HasStoredGoldBar),
                IsHumanTasteActive &&
                currentBehaviourStateIndex ==
                    (int)State.Hunting);

        /// <summary>
        /// Re-applies the current state's speed after rush or gold changes. It is skipped when the
        /// agent sits at about 0 speed, so holds, pauses and windups are not restarted; states
        /// without a case keep their speed.
        /// </summary>
        internal void RefreshCandyMovement()
        {
            if (!IsOwner || isEnemyDead || agent == null ||
                !agent.enabled || agent.speed <= 0.01f)
            {
                return;
            }
            switch ((State)currentBehaviourStateIndex)
            {
                case State.Roaming:
                    agent.speed = RushSpeed(RaptorTuning.RoamSpeed);
                    break;
                case State.Hunting:
                    agent.speed = HuntMovementSpeed;
                    break;
                case State.Raging:
                    agent.speed = RushSpeed(RaptorTuning.RageSpeed);
                    break;
                case State.JetpackFlight:
                    agent.speed = RaptorStoredUtilityRules.GoldSpeed(
                        RaptorJetpackRules.FlightSpeed,
                        ItemEating != null && ItemEating.HasStoredGoldBar);
                    break;
            }
        }

        /// <summary>
        /// Steers sideways away from walls using eight horizontal raycasts, left and right from
        /// four points: lower and upper height, ahead of and behind the root along the travel
        /// direction. Each hit gives more pressure the closer the wall is.
        /// </summary>
        private void ApplySoftWallClearance()
        {
            if (agent == null ||
                !agent.enabled ||
                !agent.isOnNavMesh ||
                StartOfRound.Instance == null ||
                agent.speed <= 0.01f)
            {
                return;
            }

            State state = (State)currentBehaviourStateIndex;

            if (state == State.Regurgitating ||
                state == State.RageStart ||
                state == State.ClawCombo)
            {
                return;
            }

            // Roaming stops nudging once the destination or the path end is within the arrival
            // release distance, so it can settle on the target.
            if ((state == State.Roaming ||
                 state == State.JetpackFlight) &&
                _hasRoamDestination)
            {
                bool reachedDestination =
                    Vector3.Distance(transform.position, _roamDestination) <= RaptorTuning.WallClearanceArrivalReleaseDistance;

                bool nearPathEnd =
                    !agent.pathPending &&
                    agent.hasPath &&
                    agent.remainingDistance <= RaptorTuning.WallClearanceArrivalReleaseDistance;

                if (reachedDestination || nearPathEnd)
                    return;
            }

            // The direction comes from the agent's desired velocity, or from the body's facing
            // when that is nearly zero; if both are near zero there is no nudge.
            Vector3 forward = agent.desiredVelocity;
            forward.y = 0f;

            if (forward.sqrMagnitude < 0.01f)
            {
                forward = transform.forward;
                forward.y = 0f;
            }

            if (forward.sqrMagnitude < 0.01f)
                return;

            forward.Normalize();

            Vector3 right =
                Vector3.Cross(Vector3.up, forward);

            right = right.normalized;

            float leftPressure = 0f;
            float rightPressure = 0f;

            Vector3 center =
                transform.position;

            // Waist and upper height, front and rear.
            Vector3 lowerFront =
                center + Vector3.up * RaptorTuning.WallClearanceLowerHeight + forward * RaptorTuning.WallClearanceForwardProbeOffset;

            Vector3 lowerRear =
                center + Vector3.up * RaptorTuning.WallClearanceLowerHeight - forward * RaptorTuning.WallClearanceRearProbeOffset;

            Vector3 upperFront =
                center + Vector3.up * RaptorTuning.WallClearanceUpperHeight + forward * RaptorTuning.WallClearanceForwardProbeOffset;

            Vector3 upperRear =
                center + Vector3.up * RaptorTuning.WallClearanceUpperHeight - forward * RaptorTuning.WallClearanceRearProbeOffset;

            AccumulateWallPressures(
                lowerFront,
                right,
                ref leftPressure,
                ref rightPressure);

            AccumulateWallPressures(
                lowerRear,
                right,
                ref leftPressure,
                ref rightPressure);

            AccumulateWallPressures(
                upperFront,
                right,
                ref leftPressure,
                ref rightPressure);

            AccumulateWallPressures(
                upperRear,
                right,
                ref leftPressure,
                ref rightPressure);

            // Example: one right ray hitting at 0.525 m gives right pressure 1 - 0.525/1.05 = 0.5,
            // and steer (0 - 0.5) * 0.25 = -0.125 pushes toward the left. Eight rays can sum to 2,
            // which is clamped to 1.
            float steer =
                Mathf.Clamp(
                    (leftPressure - rightPressure) * 0.25f,
                    -1f,
                    1f);

            // A steer under 0.02 in magnitude, a total pressure imbalance under 0.08, is ignored.
            if (Mathf.Abs(steer) < 0.02f)
                return;

            float lateralSpeed;

            if (state == State.Hunting)
            {
                lateralSpeed = RaptorTuning.WallClearanceHuntNudgeSpeed;
            }
            else if (state == State.Raging)
            {
                lateralSpeed = RaptorTuning.WallClearanceRageNudgeSpeed;
            }
            else
            {
                lateralSpeed = RaptorTuning.WallClearanceRoamNudgeSpeed;
            }

            // The sidestep goes through agent.Move, scaled by the state's nudge speed after the
            // rush and gold adjustments, and by frame time.
            agent.Move(
                right *
                (steer *
                RushSpeed(lateralSpeed) *
                Time.deltaTime));
        }

        private void AccumulateWallPressures(
            Vector3 origin,
            Vector3 right,
            ref float leftPressure,
            ref float rightPressure)
        {
            const float SensorDistance =
                1.05f;

            rightPressure +=
                SampleWallPressure(
                    origin,
                    right,
                    SensorDistance);

            leftPressure +=
                SampleWallPressure(
                    origin,
                    -right,
                    SensorDistance);
        }

        /// <summary>
        /// Returns 1 at contact and 0 at the sensor range or with no hit; a hit at half the
        /// distance gives 0.5.
        /// </summary>
        private float SampleWallPressure(
            Vector3 origin,
            Vector3 direction,
            float distance)
        {
            if (Physics.Raycast(
                    origin,
                    direction,
                    out RaycastHit hit,
                    distance,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                    QueryTriggerInteraction.Ignore))
            {
                return 1f -
                       Mathf.Clamp01(hit.distance / distance);
            }

            return 0f;
        }

        /// <summary>
        /// Resets all leg bookkeeping and timers, stops any fallback search and picks the first leg
        /// at once; the flag forces escape selection for that leg.
        /// </summary>
        private void BeginRoamingExploration(bool forceInitialEscape = false)
        {
            if (!IsOwner || isEnemyDead)
                return;

            StopFallbackRoamSearch();
            ClearRoamDestination(resetPath: true);
            _roamPauseUntil = 0f;
            _roamRepathAttempts = 0;
            _forceEscapeNextDestination = forceInitialEscape;
            _roamProgressPosition = transform.position;
            _roamProgressCheckAt = Time.time + RaptorTuning.RoamStuckCheckSeconds;
            _roamWatchdogPosition = transform.position;
            _roamWatchdogAt = Time.time + RaptorTuning.RoamLoopWatchdogSeconds;
            _nextOutdoorRoamRetryAt = 0f;

            ChooseRoamDestination(forceInitialEscape);
        }

        /// <summary>
        /// Drops the leg and any fallback search without choosing a new leg; used whenever another
        /// state takes the body.
        /// </summary>
        private void CancelRoamingExploration()
        {
            ClearRoamDestination(resetPath: true);
            StopFallbackRoamSearch();
            _roamPauseUntil = 0f;
            _roamRepathAttempts = 0;
            _forceEscapeNextDestination = false;
        }

        /// <summary>
        /// Leg management, in order: a pause holds speed at 0, an active fallback search waits, the
        /// watchdog may force an escape, and a missing leg is chosen. Then an arrived leg
        /// completes, a partial or invalid path is blacklisted and replaced, and the stuck check
        /// repaths or blacklists.
        /// </summary>
        private void TickRoamingExploration()
        {
            if (agent == null ||
                !agent.enabled ||
                !agent.isOnNavMesh)
            {
                return;
            }

            if (Time.time < _roamPauseUntil)
            {
                agent.speed = 0f;
                return;
            }

            if (_roamFallbackSearchActive)
            {
                // Keep exactly one vanilla search alive until its own
                // interval generates a fresh destination. Do not call
                // StartSearch every second.
                return;
            }

            if (Time.time >= _roamWatchdogAt)
            {
                float netProgress =
                    Vector3.Distance(transform.position, _roamWatchdogPosition);

                if (netProgress < RaptorTuning.RoamLoopMinimumDisplacement)
                {
                    DebugLog(
                        $"Roam watchdog: only {netProgress:0.0}m net progress in " +
                        $"{RaptorTuning.RoamLoopWatchdogSeconds:0}s; forcing a long exploratory leg.");

                    _forceEscapeNextDestination = true;
                    ClearRoamDestination(resetPath: true);
                }

                _roamWatchdogPosition = transform.position;
                _roamWatchdogAt = Time.time + RaptorTuning.RoamLoopWatchdogSeconds;
            }

            if (!_hasRoamDestination)
            {
                ChooseRoamDestination(_forceEscapeNextDestination);
                return;
            }

            float distanceToDestination =
                Vector3.Distance(transform.position, _roamDestination);

            // Arrival means a complete path with remaining distance within RoamArrivalDistance, or
            // no path while already that close.
            bool finalEndpointPathComplete =
                !agent.pathPending &&
                agent.hasPath &&
                agent.pathStatus == NavMeshPathStatus.PathComplete &&
                agent.remainingDistance <= RaptorTuning.RoamArrivalDistance;


            bool noPathButAlreadyNearby =
                !agent.pathPending &&
                !agent.hasPath &&
                distanceToDestination <= RaptorTuning.RoamArrivalDistance;

            if (finalEndpointPathComplete || noPathButAlreadyNearby)
            {
                CompleteRoamLeg();
                return;
            }

            // A path that turned partial or invalid after it was committed is recorded as failed,
            // and a new leg is chosen with escape selection.
            if (!agent.pathPending &&
                (agent.pathStatus == NavMeshPathStatus.PathPartial ||
                 agent.pathStatus == NavMeshPathStatus.PathInvalid))
            {
                DebugLog(
                    $"Committed roam path became {agent.pathStatus}; blacklisting the destination temporarily.");
                RecordRoamFailure(_roamDestinationNodeId, _roamDestination);
                ClearRoamDestination(resetPath: true);
                ChooseRoamDestination(true);
                return;
            }

            if (Time.time >= _roamProgressCheckAt)
            {
                float checkpointProgress =
                    Vector3.Distance(transform.position, _roamProgressPosition);

                if (checkpointProgress < RaptorTuning.RoamStuckMinimumMovement)
                {
                    // The first failed check repaths to the same target through the base
                    // destination; the next consecutive failure blacklists it and forces an
                    // escape.
                    if (_roamRepathAttempts == 0)
                    {
                        _roamRepathAttempts = 1;

                        agent.ResetPath();

                        // Set the base destination explicitly so the roam path
                        // remains authoritative after this retry.
                        bool accepted = SetDestinationToPosition(_roamDestination, false);

                        DebugLog(
                            $"Roam progress check: moved only {checkpointProgress:0.00}m; " +
                            $"repathing committed leg (accepted={accepted}).");
                    }
                    else
                    {
                        DebugLog(
                            "Roam progress check: still stuck after repath; blacklisting destination and " +
                            "forcing exploration escape.");

                        RecordRoamFailure(_roamDestinationNodeId, _roamDestination);
                        _forceEscapeNextDestination = true;
                        ClearRoamDestination(resetPath: true);
                    }
                }
                else
                {
                    // Enough progress updates the heading from the actual displacement when it is
                    // more than 0.2 m, and resets the repath count.
                    Vector3 observed =
                        Flatten(transform.position - _roamProgressPosition);

                    if (observed.sqrMagnitude > 0.04f)
                        _lastRoamDirection = observed.normalized;

                    _roamRepathAttempts = 0;
                }

                _roamProgressPosition = transform.position;
                _roamProgressCheckAt = Time.time + RaptorTuning.RoamStuckCheckSeconds;
            }
        }

        /// <summary>
        /// The heading at arrival comes from velocity above 0.2 m/s, or else from the whole leg if
        /// it covered more than 1 m. The visit is recorded, oscillation is checked, and the next
        /// leg is chosen at once unless a random pause starts, which never happens in jetpack
        /// flight.
        /// </summary>
        private void CompleteRoamLeg()
        {
            Vector3 arrivalVelocity =
                agent != null ? Flatten(agent.velocity) : Vector3.zero;

            if (arrivalVelocity.sqrMagnitude > 0.04f)
                _lastRoamDirection = arrivalVelocity.normalized;
            else
            {
                Vector3 direct =
                    Flatten(transform.position - _roamLegStartPosition);

                if (direct.sqrMagnitude > 1f)
                    _lastRoamDirection = direct.normalized;
            }

            RecordRoamVisit(_roamDestinationNodeId, _roamDestination);

            bool oscillating = DetectRecentRoamOscillation();

            DebugLog(
                $"Completed roam leg to node {_roamDestinationNodeId}; " +
                $"recent destinations={_recentRoamVisits.Count}; oscillation={oscillating}.");

            ClearRoamDestination(resetPath: true);

            _forceEscapeNextDestination = oscillating;

            if (oscillating)
            {
                DebugLog(
                    "Detected repeated A<->B/local destination oscillation; " +
                    "next leg will use hard escape selection.");
            }

            // Small pause only after a completed leg; never while traveling.
            if (!IsJetpackFlying &&
                _serverRandom.NextDouble() < RaptorTuning.RoamPauseChance)
            {
                float pause = RandomRange(RaptorTuning.RoamPauseMinSeconds, RaptorTuning.RoamPauseMaxSeconds);
                _roamPauseUntil = Time.time + pause;
                agent.speed = 0f;

                DebugLog($"Roam pause for {pause:0.0}s before continuing exploration.");
                return;
            }

            ChooseRoamDestination(oscillating);
        }

        /// <summary>
        /// Builds candidates from the area's AI nodes. Each node needs a NavMesh point within
        /// RoamNodeSampleRadius, a small enough vertical offset, and a complete path of at least
        /// two corners and 0.1 m before it is scored. Escape selection draws from the longest
        /// routes, normal selection from the highest scores, each from a random top pool.
        /// </summary>
        private void ChooseRoamDestination(bool forceEscape)
        {
            if (!IsOwner ||
                isEnemyDead ||
                agent == null ||
                !agent.enabled ||
                !agent.isOnNavMesh)
            {
                return;
            }

            GameObject[] allNodes =
                RoundManager.Instance == null
                    ? Array.Empty<GameObject>()
                    : isOutside
                        ? RoundManager.Instance.outsideAINodes
                        : RoundManager.Instance.insideAINodes;

            // With no nodes, outdoors falls back to local probing and indoors to the vanilla
            // search.
            if (allNodes == null ||
                allNodes.Length == 0)
            {
                if (isOutside)
                {
                    TryChooseLocalOutdoorRoamDestination("no outside AI nodes");
                    return;
                }

                DebugLog("No inside AI nodes were available for exploration; falling back to vanilla search.");
                StartFallbackRoamSearch();
                return;
            }

            PruneRoamVisits();
            PruneRoamFailures();

            List<RoamCandidate> candidates =
                new List<RoamCandidate>();

            bool availableLongRoute = false;
            int verticalRejects = 0;
            int unreachableRejects = 0;

            for (int i = 0; i < allNodes.Length; i++)
            {
                GameObject node = allNodes[i];

                if (node == null)
                    continue;

                if (!NavMesh.SamplePosition(
                        node.transform.position,
                        out NavMeshHit navHit,
                        RaptorTuning.RoamNodeSampleRadius,
                        agent.areaMask))
                {
                    continue;
                }

                if (Mathf.Abs(navHit.position.y - node.transform.position.y) >
                    RaptorTuning.RoamNodeSampleMaxVerticalOffset)
                {
                    verticalRejects++;
                    continue;
                }

                NavMeshPath path = new NavMeshPath();

                if (!agent.CalculatePath(
                        navHit.position,
                        path) ||
                    path.status != NavMeshPathStatus.PathComplete ||
                    path.corners.Length < 2)
                {
                    unreachableRejects++;
                    continue;
                }

                float pathDistance = CalculatePathDistance(path);

                if (pathDistance < 0.1f)
                    continue;

                Vector3 firstDirection =
                    FirstFlatPathDirection(path);

                // The node's instance id identifies it in the visit and failure memory.
                int nodeId = node.GetInstanceID();

                float score = ScoreRoamCandidate(
                    nodeId,
                    navHit.position,
                    pathDistance,
                    firstDirection,
                    allNodes);

                if (pathDistance >= RaptorTuning.RoamEscapeMinimumPathDistance)
                    availableLongRoute = true;

                candidates.Add(new RoamCandidate
                {
                    Position = navHit.position,
                    NodeId = nodeId,
                    PathDistance = pathDistance,
                    FirstDirection = firstDirection,
                    Score = score
                });
            }

            if (candidates.Count == 0)
            {
                if (isOutside)
                {
                    TryChooseLocalOutdoorRoamDestination(
                        $"outside nodes unreachable={unreachableRejects}, verticalRejects={verticalRejects}");
                    return;
                }

                DebugLog(
                    $"No complete exploration path could be built to any inside AI node; " +
                    $"verticalRejects={verticalRejects}, unreachable={unreachableRejects}; falling back to vanilla search.");

                StartFallbackRoamSearch();
                return;
            }

            bool hardEscape = forceEscape;
            RoamCandidate chosen;
            int pool;

            // Escape filtering relaxes step by step: fresh areas without recent failures first,
            // narrowed to long routes when any long route exists. If nothing is left, any
            // candidate without failures; if still nothing, every candidate.
            if (hardEscape)
            {
                List<RoamCandidate> escape =
                    candidates.FindAll(candidate =>
                        !WasAreaRecentlyVisited(candidate.Position) &&
                        !WasDestinationRecentlyFailed(
                            candidate.NodeId,
                            candidate.Position));

                if (availableLongRoute)
                {
                    List<RoamCandidate> longRoute =
                        escape.FindAll(candidate =>
                            candidate.PathDistance >= RaptorTuning.RoamEscapeMinimumPathDistance);

                    if (longRoute.Count > 0)
                        escape = longRoute;
                }

                if (escape.Count == 0)
                {
                    escape = candidates.FindAll(candidate =>
                        !WasDestinationRecentlyFailed(
                            candidate.NodeId,
                            candidate.Position));
                }

                if (escape.Count == 0)
                    escape = candidates;

                // Longest path first, ties broken by score; the pick is random among the top
                // RoamEscapeTopCandidateCount.
                escape.Sort(
                    (a, b) =>
                    {
                        int byDistance =
                            b.PathDistance.CompareTo(a.PathDistance);

                        if (byDistance != 0)
                            return byDistance;

                        return b.Score.CompareTo(a.Score);
                    });

                pool =
                    Mathf.Min(RaptorTuning.RoamEscapeTopCandidateCount, escape.Count);

                chosen =
                    escape[_serverRandom.Next(pool)];
            }
            else
            {
                // Normal selection picks at random among the top RoamTopCandidateCount scores, so
                // a high score favours a candidate but does not guarantee it.
                candidates.Sort(
                    (a, b) => b.Score.CompareTo(a.Score));

                pool =
                    Mathf.Min(RaptorTuning.RoamTopCandidateCount, candidates.Count);

                chosen =
                    candidates[_serverRandom.Next(pool)];
            }

            bool accepted =
                SetDestinationToPosition(
                    chosen.Position,
                    false);

            // A rejected destination is blacklisted and the vanilla search takes over, instead of
            // trying the next candidate.
            if (!accepted)
            {
                RecordRoamFailure(
                    chosen.NodeId,
                    chosen.Position);

                DebugLog($"NavMeshAgent rejected roam destination node {chosen.NodeId}; destination blacklisted, falling back to vanilla search.");
                StartFallbackRoamSearch();
                return;
            }

            // Commits the leg and restarts the stuck check from here.
            _hasRoamDestination = true;
            _roamDestination = chosen.Position;
            _roamDestinationNodeId = chosen.NodeId;
            _roamLegStartPosition = transform.position;
            _roamProgressPosition = transform.position;
            _roamProgressCheckAt = Time.time + RaptorTuning.RoamStuckCheckSeconds;
            _roamRepathAttempts = 0;
            _forceEscapeNextDestination = false;

            DebugLog(
                $"Roam/base destination synchronized -> node {chosen.NodeId}; " +
                $"baseDestination={destination}; moveTowardsDestination={moveTowardsDestination}; " +
                $"movingTowardsTargetPlayer={movingTowardsTargetPlayer}.");

            DebugLog(
                $"Roam destination -> node {chosen.NodeId}; path={chosen.PathDistance:0.0}m; " +
                $"score={chosen.Score:0.0}; topPool={pool}; forcedEscape={hardEscape}; " +
                $"currentY={transform.position.y:0.0}; targetY={chosen.Position.y:0.0}; " +
                $"verticalRejects={verticalRejects}; unreachable={unreachableRejects}.");
        }


        /// <summary>
        /// Scoring record for one possible leg.
        /// </summary>
        private sealed class RoamCandidate
        {
            public Vector3 Position;
            public int NodeId;
            public float PathDistance;
            public Vector3 FirstDirection;
            public float Score;
        }

        /// <summary>
        /// One finished leg; a NodeId of int.MinValue marks a seeded visit.
        /// </summary>
        private readonly struct RoamVisit
        {
            public readonly int NodeId;
            public readonly Vector3 Position;
            public readonly float Time;

            public RoamVisit(int nodeId, Vector3 position, float time)
            {
                NodeId = nodeId;
                Position = position;
                Time = time;
            }
        }

        /// <summary>
        /// One failed destination, which expires after RoamFailedDestinationCooldownSeconds.
        /// </summary>
        private readonly struct RoamFailure
        {
            public readonly int NodeId;
            public readonly Vector3 Position;
            public readonly float Time;

            public RoamFailure(int nodeId, Vector3 position, float time)
            {
                NodeId = nodeId;
                Position = position;
                Time = time;
            }
        }

        /// <summary>
        /// These values are the behaviour indices that SwitchState sends and every client compares,
        /// so renumbering them changes what remote clients see.
        /// </summary>
        internal enum State
        {
            Roaming = 0,
            Hunting = 1,
            RageStart = 2,
            Raging = 3,
            ClawCombo = 4,
            Regurgitating = 5,
            JetpackFlight = 6,
            TruckRest = 7
        }

        /// <summary>
        /// Outdoor fallback when AI nodes fail: 16 probes around the body from a random start
        /// angle, 22.5 degrees apart. Every third index probes at 12 m, other even indices at 5 m
        /// and odd ones at 8 m (i = 0..5 gives 12, 8, 5, 12, 5, 8). Each point must sit within 1.5
        /// m vertically, be reachable and pass RaptorOutdoorRules.IsUsefulLocalPath.
        /// </summary>
        private void TryChooseLocalOutdoorRoamDestination(string reason)
        {
            if (!isOutside ||
                agent == null ||
                !agent.enabled ||
                !agent.isOnNavMesh ||
                Time.time < _nextOutdoorRoamRetryAt)
            {
                return;
            }

            // Limited to one probe round per 3 s, whether or not it succeeds.
            _nextOutdoorRoamRetryAt = Time.time + 3f;

            List<RoamCandidate> candidates = new List<RoamCandidate>();
            Vector3 origin = transform.position;
            float initialAngle = RandomRange(-Mathf.PI, Mathf.PI);

            for (int i = 0; i < 16; i++)
            {
                float angle = initialAngle + Mathf.PI * 2f * i / 16f;
                float distance =
                    i % 3 == 0 ? 12f :
                    i % 2 == 0 ? 5f :
                    8f;

                Vector3 probe = origin + new Vector3(
                    Mathf.Cos(angle),
                    0f,
                    Mathf.Sin(angle)) * distance;

                if (!NavMesh.SamplePosition(
                        probe,
                        out NavMeshHit hit,
                        1.5f,
                        agent.areaMask))
                {
                    continue;
                }

                if (Mathf.Abs(hit.position.y - origin.y) > 1.5f)
                    continue;

                NavMeshPath path = new NavMeshPath();
                if (!agent.CalculatePath(hit.position, path) ||
                    path.status != NavMeshPathStatus.PathComplete)
                {
                    continue;
                }

                float pathDistance = CalculatePathDistance(path);
                if (!RaptorOutdoorRules.IsUsefulLocalPath(
                        pathDistance, path.corners.Length, 1.5f))
                {
                    continue;
                }

                // Probe index i gives id int.MinValue + i in the visit and failure memory; the
                // empty node array means local probes get no frontier bonus.
                int id = int.MinValue + i;
                Vector3 firstDirection = FirstFlatPathDirection(path);
                float score = ScoreRoamCandidate(
                    id, hit.position, pathDistance, firstDirection,
                    Array.Empty<GameObject>());

                candidates.Add(new RoamCandidate
                {
                    Position = hit.position,
                    NodeId = id,
                    PathDistance = pathDistance,
                    FirstDirection = firstDirection,
                    Score = score
                });
            }

            if (candidates.Count == 0)
            {
                RaptorPlugin.Log.LogInfo(
                    $"[OutdoorNav] Raptor={NetworkObjectId} no reachable local roam leg ({reason}); " +
                    "staying on walkable surface and retaining attacks.");
                return;
            }

            candidates.Sort((a, b) => b.Score.CompareTo(a.Score));
            RoamCandidate chosen =
                candidates[_serverRandom.Next(
                    Mathf.Min(RaptorTuning.RoamTopCandidateCount, candidates.Count))];

            // A rejected local leg is blacklisted, and the next attempt waits for the 3 s limit.
            if (!SetDestinationToPosition(chosen.Position, false))
            {
                RecordRoamFailure(chosen.NodeId, chosen.Position);
                return;
            }

            _hasRoamDestination = true;
            _roamDestination = chosen.Position;
            _roamDestinationNodeId = chosen.NodeId;
            _roamLegStartPosition = origin;
            _roamProgressPosition = origin;
            _roamProgressCheckAt = Time.time + RaptorTuning.RoamStuckCheckSeconds;
            _roamRepathAttempts = 0;
            _forceEscapeNextDestination = false;

            RaptorPlugin.Log.LogInfo(
                $"[OutdoorNav] Raptor={NetworkObjectId} LOCAL roam path=" +
                $"{chosen.PathDistance:0.0}m at {chosen.Position}; " +
                $"{reason}; candidateCount={candidates.Count}.");
        }

        /// <summary>
        /// Score is random jitter plus a path-length term, visit and failure penalties, a heading
        /// term and a frontier bonus. Paths under RoamHardShortPathDistance take a flat penalty,
        /// and up to RoamPreferredMinPathDistance the bonus ramps from 0 to 14. In the preferred
        /// band it peaks at 25 at 21 m and falls 5 per 9 m, so 30 m scores 20; beyond the band it
        /// is 20 minus 0.25 per extra metre, never below 6.
        /// </summary>
        private float ScoreRoamCandidate(
            int nodeId,
            Vector3 position,
            float pathDistance,
            Vector3 firstDirection,
            GameObject[] allNodes)
        {
            float score =
                (float)_serverRandom.NextDouble() * RaptorTuning.RoamRandomScoreJitter;

            // A nearby local position does not count as exploration.
            if (pathDistance < RaptorTuning.RoamHardShortPathDistance)
            {
                score -= RaptorTuning.RoamShortPathPenalty;
            }
            else if (pathDistance < RaptorTuning.RoamPreferredMinPathDistance)
            {
                float t = Mathf.InverseLerp(RaptorTuning.RoamHardShortPathDistance, RaptorTuning.RoamPreferredMinPathDistance, pathDistance);
                score += Mathf.Lerp(0f, 14f, t);
            }
            else if (pathDistance <= RaptorTuning.RoamPreferredMaxPathDistance)
            {
                float preferred = 21f;
                float spread = 9f;

                score +=
                    25f - Mathf.Abs(pathDistance - preferred) /
                    Mathf.Max(0.1f, spread) * 5f;
            }
            else
            {
                score += Mathf.Max(6f, 20f - (pathDistance - RaptorTuning.RoamPreferredMaxPathDistance) * 0.25f);
            }

            score += RecentVisitPenalty(nodeId, position);
            score += RecentFailurePenalty(nodeId, position);

            // Heading term: a path that turns back past RoamReverseDotThreshold loses in
            // proportion to the dot product, a clearly forward path (dot above 0.2) gains
            // RoamForwardBonus times the dot, and anything between gets nothing.
            if (_lastRoamDirection.sqrMagnitude > 0.1f &&
                firstDirection.sqrMagnitude > 0.1f)
            {
                float directionAgreement =
                    Vector3.Dot(
                        _lastRoamDirection,
                        firstDirection);

                if (directionAgreement < RaptorTuning.RoamReverseDotThreshold)
                {
                    score -= RaptorTuning.RoamReversePenalty *
                             Mathf.Abs(directionAgreement);
                }
                else if (directionAgreement > 0.2f)
                {
                    score += RaptorTuning.RoamForwardBonus * directionAgreement;
                }
            }

            // Prefer genuinely fresh pockets, while still allowing nearby
            // frontier nodes if that is where the navmesh continues.
            int freshNearbyNodes =
                CountFreshNearbyNodes(position, allNodes);

            score += Mathf.Min(RaptorTuning.RoamFrontierBonusCap, freshNearbyNodes * RaptorTuning.RoamFrontierBonusPerNode);

            return score;
        }

        /// <summary>
        /// For each remembered visit, an id match on the newest visit returns -1000 at once.
        /// Matches on the two before it add -350 times recency, with recency floored at 0.35, and
        /// older matches add -140 times recency. A visit in the same area adds -100 times recency,
        /// where recency falls from 1 to 0 over RoamRecentAreaCooldownSeconds. The current leg's
        /// own node gets a further -1000.
        /// </summary>
        private float RecentVisitPenalty(int nodeId, Vector3 position)
        {
            float penalty = 0f;

            for (int i = 0; i < _recentRoamVisits.Count; i++)
            {
                RoamVisit visit = _recentRoamVisits[i];

                float age =
                    Mathf.Max(0f, Time.time - visit.Time);

                float recency =
                    1f - Mathf.Clamp01(age / RaptorTuning.RoamRecentAreaCooldownSeconds);

                int fromNewest =
                    _recentRoamVisits.Count - 1 - i;

                if (visit.NodeId == nodeId)
                {
                    if (fromNewest == 0)
                        return -1000f;

                    if (fromNewest <= 2)
                    {
                        penalty -=
                            350f *
                            Mathf.Max(0.35f, recency);
                    }
                    else
                    {
                        penalty -=
                            140f * recency;
                    }
                }

                if (IsSameRoamArea(
                        position,
                        visit.Position,
                        RaptorTuning.RoamRecentAreaRadius))
                {
                    penalty -=
                        100f * recency;
                }
            }

            if (_hasRoamDestination &&
                nodeId == _roamDestinationNodeId)
            {
                penalty -= 1000f;
            }

            return penalty;
        }

        /// <summary>
        /// Failures older than the cooldown are skipped. Others subtract
        /// RoamFailedDestinationPenalty for an id match and 325 for the same area, each scaled by
        /// recency with a floor of 0.25, so a failure stays costly until it expires.
        /// </summary>
        private float RecentFailurePenalty(int nodeId, Vector3 position)
        {
            float penalty = 0f;

            for (int i = 0; i < _recentRoamFailures.Count; i++)
            {
                RoamFailure failure =
                    _recentRoamFailures[i];

                float age =
                    Mathf.Max(0f, Time.time - failure.Time);

                if (age > RaptorTuning.RoamFailedDestinationCooldownSeconds)
                    continue;

                float recency =
                    1f - Mathf.Clamp01(age / RaptorTuning.RoamFailedDestinationCooldownSeconds);

                if (failure.NodeId == nodeId)
                {
                    penalty -=
                        RaptorTuning.RoamFailedDestinationPenalty *
                        Mathf.Max(0.25f, recency);
                }

                if (IsSameRoamArea(
                        position,
                        failure.Position,
                        RaptorTuning.RoamFailedDestinationRadius))
                {
                    penalty -=
                        325f *
                        Mathf.Max(0.25f, recency);
                }
            }

            return penalty;
        }

        /// <summary>
        /// True if an unexpired failure has the same id or lies in the same area. Escape selection
        /// uses it as a hard filter, unlike the soft penalty in scoring.
        /// </summary>
        private bool WasDestinationRecentlyFailed(
            int nodeId,
            Vector3 position)
        {
            for (int i = 0; i < _recentRoamFailures.Count; i++)
            {
                RoamFailure failure =
                    _recentRoamFailures[i];

                if (Time.time - failure.Time > RaptorTuning.RoamFailedDestinationCooldownSeconds)
                    continue;

                if (failure.NodeId == nodeId ||
                    IsSameRoamArea(
                        position,
                        failure.Position,
                        RaptorTuning.RoamFailedDestinationRadius))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Counts nodes within RoamFrontierRadius on the same level that are not in a recently
        /// visited area, stopping at RoamFrontierNodeCountCap.
        /// </summary>
        private int CountFreshNearbyNodes(
            Vector3 position,
            GameObject[] allNodes)
        {
            int count = 0;

            for (int i = 0; i < allNodes.Length; i++)
            {
                GameObject node = allNodes[i];

                if (node == null)
                    continue;

                if (!IsSameRoamArea(
                        node.transform.position,
                        position,
                        RaptorTuning.RoamFrontierRadius))
                {
                    continue;
                }

                if (!WasAreaRecentlyVisited(
                        node.transform.position))
                {
                    count++;

                    if (count >= RaptorTuning.RoamFrontierNodeCountCap)
                        break;
                }
            }

            return count;
        }

        /// <summary>
        /// Same-area test against visits still within RoamRecentAreaCooldownSeconds.
        /// </summary>
        private bool WasAreaRecentlyVisited(Vector3 position)
        {
            for (int i = 0; i < _recentRoamVisits.Count; i++)
            {
                RoamVisit visit = _recentRoamVisits[i];

                if (Time.time - visit.Time > RaptorTuning.RoamRecentAreaCooldownSeconds)
                    continue;

                if (IsSameRoamArea(
                        position,
                        visit.Position,
                        RaptorTuning.RoamRecentAreaRadius))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Appends the visit and drops the oldest beyond RoamRememberedDestinationCount, so list
        /// order is visit order.
        /// </summary>
        private void RecordRoamVisit(int nodeId, Vector3 position)
        {
            _recentRoamVisits.Add(
                new RoamVisit(
                    nodeId,
                    position,
                    Time.time));

            while (_recentRoamVisits.Count > RaptorTuning.RoamRememberedDestinationCount)
                _recentRoamVisits.RemoveAt(0);
        }
        private void RecordRoamFailure(int nodeId, Vector3 position)
        {
            // -1 marks "no destination"; never record it as a failure.
            if (nodeId == -1) return;
            // Capped at RoamRememberedFailureCount, oldest dropped first.
            _recentRoamFailures.Add(
                new RoamFailure(
                    nodeId,
                    position,
                    Time.time));

            while (_recentRoamFailures.Count > RaptorTuning.RoamRememberedFailureCount)
                _recentRoamFailures.RemoveAt(0);
        }

        /// <summary>
        /// Detects A-B-A-B in the last four visits: first and third match, second and fourth match,
        /// and the first two lie at least RoamOscillationMinimumSpan apart. It then checks
        /// A-B-C-A-B-C in the last six. A match is the same node id or the same area within
        /// RoamOscillationMatchRadius, and any seeded int.MinValue visit in a window disables that
        /// window's check.
        /// </summary>
        private bool DetectRecentRoamOscillation()
        {
            if (_recentRoamVisits.Count < 4)
                return false;

            int count = _recentRoamVisits.Count;

            RoamVisit a = _recentRoamVisits[count - 4];
            RoamVisit b = _recentRoamVisits[count - 3];
            RoamVisit c = _recentRoamVisits[count - 2];
            RoamVisit d = _recentRoamVisits[count - 1];

            if (a.NodeId == int.MinValue ||
                b.NodeId == int.MinValue ||
                c.NodeId == int.MinValue ||
                d.NodeId == int.MinValue)
            {
                return false;
            }

            bool ac =
                a.NodeId == c.NodeId ||
                IsSameRoamArea(
                    a.Position,
                    c.Position,
                    RaptorTuning.RoamOscillationMatchRadius);

            bool bd =
                b.NodeId == d.NodeId ||
                IsSameRoamArea(
                    b.Position,
                    d.Position,
                    RaptorTuning.RoamOscillationMatchRadius);

            bool abAreDifferent =
                Vector3.Distance(a.Position, b.Position) >= RaptorTuning.RoamOscillationMinimumSpan;

            if (ac && bd && abAreDifferent)
                return true;

            // Also detect A->B->C->A->B->C, a common circular
            // local loop in tightly spaced interior nodes.
            if (count >= 6)
            {
                RoamVisit e = _recentRoamVisits[count - 6];
                RoamVisit f = _recentRoamVisits[count - 5];
                RoamVisit g = _recentRoamVisits[count - 4];
                RoamVisit h = _recentRoamVisits[count - 3];
                RoamVisit i = _recentRoamVisits[count - 2];
                RoamVisit j = _recentRoamVisits[count - 1];

                if (e.NodeId != int.MinValue &&
                    f.NodeId != int.MinValue &&
                    g.NodeId != int.MinValue &&
                    h.NodeId != int.MinValue &&
                    i.NodeId != int.MinValue &&
                    j.NodeId != int.MinValue)
                {
                    bool eh =
                        e.NodeId == h.NodeId ||
                        IsSameRoamArea(e.Position, h.Position, RaptorTuning.RoamOscillationMatchRadius);

                    bool fi =
                        f.NodeId == i.NodeId ||
                        IsSameRoamArea(f.Position, i.Position, RaptorTuning.RoamOscillationMatchRadius);

                    bool gj =
                        g.NodeId == j.NodeId ||
                        IsSameRoamArea(g.Position, j.Position, RaptorTuning.RoamOscillationMatchRadius);

                    if (eh && fi && gj)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Trims by count only; the readers apply visit expiry through their own time checks.
        /// </summary>
        private void PruneRoamVisits()
        {
            while (_recentRoamVisits.Count > RaptorTuning.RoamRememberedDestinationCount)
                _recentRoamVisits.RemoveAt(0);
        }

        /// <summary>
        /// Removes failures past their cooldown, then trims by count.
        /// </summary>
        private void PruneRoamFailures()
        {
            _recentRoamFailures.RemoveAll(failure =>
                Time.time - failure.Time > RaptorTuning.RoamFailedDestinationCooldownSeconds);

            while (_recentRoamFailures.Count > RaptorTuning.RoamRememberedFailureCount)
                _recentRoamFailures.RemoveAt(0);
        }

        /// <summary>
        /// Also points the base destination at the current position and turns off destination
        /// movement, so base EnemyAI stops steering toward the old leg.
        /// </summary>
        private void ClearRoamDestination(bool resetPath)
        {
            _hasRoamDestination = false;
            _roamDestinationNodeId = -1;
            _roamRepathAttempts = 0;

            moveTowardsDestination = false;
            destination = transform.position;

            if (resetPath &&
                agent != null &&
                agent.enabled &&
                agent.isOnNavMesh)
            {
                agent.ResetPath();
            }
        }

        /// <summary>
        /// Clears both base movement flags and the destination before roaming, so leftover chase or
        /// search targets in base EnemyAI do not pull the agent; the old values are only logged.
        /// </summary>
        private void ResetBaseNavigationForRoam()
        {
            Vector3 oldDestination = destination;
            bool oldMoveTowardsDestination = moveTowardsDestination;
            bool oldMovingTowardsTargetPlayer = movingTowardsTargetPlayer;

            movingTowardsTargetPlayer = false;
            moveTowardsDestination = false;
            destination = transform.position;

            if (agent != null && agent.enabled && agent.isOnNavMesh)
                agent.ResetPath();

            DebugLog(
                $"Base navigation reset for Roam: oldDestination={oldDestination}; " +
                $"oldMoveTowardsDestination={oldMoveTowardsDestination}; " +
                $"oldMovingTowardsPlayer={oldMovingTowardsTargetPlayer}; newDestination={destination}.");
        }

        /// <summary>
        /// Starts one vanilla search from the current position; the active flag prevents restarting
        /// it while it runs.
        /// </summary>
        private void StartFallbackRoamSearch()
        {
            if (_roamFallbackSearchActive ||
                !IsOwner ||
                isEnemyDead)
            {
                return;
            }

            ResetBaseNavigationForRoam();
            StartSearch(transform.position);
            _roamFallbackSearchActive = true;
        }

        /// <summary>
        /// Stops the search started by StartFallbackRoamSearch, using the base currentSearch.
        /// </summary>
        private void StopFallbackRoamSearch()
        {
            if (!_roamFallbackSearchActive)
                return;

            StopSearch(currentSearch, true);
            _roamFallbackSearchActive = false;
        }

        /// <summary>
        /// Same area means within RoamSameLevelVerticalTolerance in height and within the given
        /// horizontal radius.
        /// </summary>
        private static bool IsSameRoamArea(
            Vector3 a,
            Vector3 b,
            float horizontalRadius)
        {
            return Mathf.Abs(a.y - b.y) <= RaptorTuning.RoamSameLevelVerticalTolerance &&
                   FlatDistance(a, b) <= horizontalRadius;
        }

        /// <summary>
        /// Sum of corner-to-corner lengths; 0 with fewer than two corners.
        /// </summary>
        private static float CalculatePathDistance(NavMeshPath path)
        {
            float distance = 0f;
            Vector3[] corners = path.corners;

            for (int i = 1; i < corners.Length; i++)
            {
                distance += Vector3.Distance(
                    corners[i - 1],
                    corners[i]);
            }

            return distance;
        }

        /// <summary>
        /// Direction from the first corner to the first later corner more than 0.2 m away on the
        /// flat plane, so a tiny first segment does not set the heading.
        /// </summary>
        private static Vector3 FirstFlatPathDirection(NavMeshPath path)
        {
            Vector3[] corners = path.corners;

            if (corners.Length < 2)
                return Vector3.zero;

            for (int i = 1; i < corners.Length; i++)
            {
                Vector3 direction =
                    Flatten(corners[i] - corners[0]);

                if (direction.sqrMagnitude > 0.04f)
                    return direction.normalized;
            }

            return Vector3.zero;
        }

        private static Vector3 Flatten(Vector3 value)
        {
            value.y = 0f;
            return value;
        }

        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            return Flatten(a - b).magnitude;
        }

        // TARGETING

        private PlayerControllerB FindClosestVisiblePlayerInArea(float maxRange)
        {
            // Picks the nearest player strictly inside maxRange who is valid in this area, has an
            // enabled collider and is not ring-protected. The player must also not be behind a
            // closed door and have a clear line from the eye; distance is checked first, so
            // farther players skip the raycasts.
            PlayerControllerB closest = null;
            float closestDistance = maxRange;

            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (!IsValidTargetInCurrentArea(player) ||
                    player.playerCollider == null ||
                    !player.playerCollider.enabled)
                {
                    continue;
                }

                // Players protected by the Wedding Ring are never picked up.
                if (WeddingRing != null && WeddingRing.Protects(player.playerClientId))
                {
                    continue;
                }

                float distance = Vector3.Distance(transform.position, player.transform.position);
                if (distance >= closestDistance)
                    continue;

                // Skip players behind a closed door.
                if (TongueAttack != null &&
                    TongueAttack.IsClosedDoorBetween(
                        eye.position,
                        player.playerCollider.bounds.center))
                {
                    continue;
                }

                if (Physics.Linecast(
                        eye.position,
                        player.playerCollider.bounds.center,
                        StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                        QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                closest = player;
                closestDistance = distance;
            }

            // Side effect: targetPlayer is set to the result, including null.
            targetPlayer = closest;
            return closest;
        }

        /// <summary>
        /// Nearest valid player by straight-line distance, with no visibility test; null when there
        /// is none.
        /// </summary>
        private PlayerControllerB FindNearestValidPlayerInArea()
        {
            PlayerControllerB closest = null;
            float closestDistance = float.MaxValue;

            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (!IsValidTargetInCurrentArea(player))
                    continue;

                float distance = Vector3.Distance(transform.position, player.transform.position);
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closest = player;
                }
            }

            return closest;
        }

        /// <summary>
        /// Valid means controlled, alive, in the same inside or outside area according to
        /// RaptorOutdoorRules, not in a special interaction animation, and not swallowed.
        /// </summary>
        internal bool IsValidTargetInCurrentArea(PlayerControllerB player)
        {
            return player != null &&
                   player.isPlayerControlled &&
                   !player.isPlayerDead &&
                   RaptorOutdoorRules.IsInSameArea(
                       isOutside, player.isInsideFactory) &&
                   !player.inSpecialInteractAnimation &&
                   // Swallowed players are never targets.
                   (Stomach == null ||
                    !Stomach.IsSwallowed(player.playerClientId));
        }

        /// <summary>
        /// Linear lookup by client id; null for no id, no round or no match.
        /// </summary>
        private static PlayerControllerB ResolvePlayer(ulong? playerId)
        {
            if (!playerId.HasValue || StartOfRound.Instance == null)
                return null;

            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player != null && player.playerClientId == playerId.Value)
                    return player;
            }

            return null;
        }

        /// <summary>
        /// Uniform float in [min, max) from the seeded generator.
        /// </summary>
        private float RandomRange(float min, float max)
        {
            return min + (float)_serverRandom.NextDouble() * (max - min);
        }

        /// <summary>
        /// Turns only around the vertical axis. Slerp's t is turnRate * deltaTime, for example 10 *
        /// 0.016 = 0.16 of the remaining angle per frame, and Slerp clamps t above 1. Points closer
        /// than 1 cm are ignored.
        /// </summary>
        private void FaceTargetSmoothly(Vector3 worldPosition, float turnRate)
        {
            Vector3 direction = worldPosition - transform.position;
            direction.y = 0f;

            if (direction.sqrMagnitude < 0.0001f)
                return;

            Quaternion lookRotation =
                Quaternion.LookRotation(direction.normalized, Vector3.up);

            transform.rotation =
                Quaternion.Slerp(
                    transform.rotation,
                    lookRotation,
                    turnRate * Time.deltaTime);
        }

        /// <summary>
        /// Owner gait source: feeds the flat distance and elapsed time since the last sample into
        /// the gate. A cleared sample restarts from the current position without feeding the gate,
        /// and zero elapsed time is skipped.
        /// </summary>
        private void SampleActualMovement()
        {
            if (_motionGate == null)
                _motionGate = new RaptorMotionGate();

            Vector3 currentPosition = transform.position;
            float now = Time.time;

            if (!_hasWorldSample)
            {
                _previousWorldPosition = currentPosition;
                _previousWorldSampleTime = now;
                _hasWorldSample = true;
                return;
            }

            float seconds = now - _previousWorldSampleTime;
            if (seconds <= 0f)
                return;

            float travelled = FlatDistance(_previousWorldPosition, currentPosition);

            _motionGate.Sample(travelled, seconds);

            _previousWorldPosition = currentPosition;
            _previousWorldSampleTime = now;
        }

        /// <summary>
        /// Non-owner reset of the gait filter, its hold and the gait log.
        /// </summary>
        internal void ResetRemoteVisualMotion()
        {
            if (IsOwner)
                return;

            _motionGate = new RaptorMotionGate();
            _remoteMotionHoldUntil = 0f;
            _previousRemoteGait = -1;
        }

        /// <summary>
        /// Non-owner gait. Any sample the gate reports true extends the moving hold to 0.55 s from
        /// now, and the gait counts as moving while the hold lasts or the gate says moving. Changes
        /// are logged, and the pose is reapplied on every call.
        /// </summary>
        internal void PresentRemoteVisualMotion(float travelled, float seconds)
        {
            if (IsOwner || isEnemyDead)
                return;

            if (_motionGate == null)
                _motionGate = new RaptorMotionGate();

            bool previousGait =
                Time.time < _remoteMotionHoldUntil ||
                _motionGate.IsMoving;

            if (_motionGate.Sample(travelled, seconds))
                _remoteMotionHoldUntil = Time.time + 0.55f;

            bool currentGait =
                Time.time < _remoteMotionHoldUntil ||
                _motionGate.IsMoving;

            if (currentGait != previousGait || _previousRemoteGait < 0)
            {
                _previousRemoteGait = currentGait ? 1 : 0;
                RaptorPlugin.Log.LogInfo(
                    $"[RemoteMotion] Raptor={NetworkObjectId} gait=" +
                    $"{(currentGait ? "moving" : "idle")}, smoothedSpeed=" +
                    $"{_motionGate.FilteredSpeed:0.00}m/s, behaviour=" +
                    $"{currentBehaviourStateIndex}");
            }

            // Apply the pose for the reported motion right away instead of
            // waiting for a later behavior-state transition.
            ApplyAnimationForState(false);
        }
        /// <summary>
        /// Non-owner flight pose, applied only while both the state and the jetpack component say
        /// flight.
        /// </summary>
        internal void PresentRemoteJetpackAnimation()
        {
            // Non-owners present the jetpack flight pose themselves.
            if (IsOwner || isEnemyDead || PosePlayer == null ||
                currentBehaviourStateIndex != (int)State.JetpackFlight ||
                JetpackFlight == null || !JetpackFlight.Active)
                return;
            ApplyAnimationForState(false);
        }

        /// <summary>
        /// Priority: the laying pose first, using pill-tail elapsed time when it is laying,
        /// otherwise sapsucker. Then no change while the tongue is busy, then the stun loop, then
        /// the state clip. Non-owners also count as moving during the remote hold.
        /// </summary>
        private void ApplyAnimationForState(bool force)
        {
            if (PosePlayer == null)
                return;

            if ((SapsuckerIncubation != null &&
                 SapsuckerIncubation.IsLaying) ||
                (PillTailTransfer != null &&
                 PillTailTransfer.IsLaying))
            {
                PosePlayer.PlayAt(
                    "Egg_Lay",
                    false,
                    (PillTailTransfer != null &&
                     PillTailTransfer.IsLaying)
                        ? PillTailTransfer.LayElapsedSeconds
                        : SapsuckerIncubation.LayElapsedSeconds);
                return;
            }

            if (TongueAttack != null && TongueAttack.Busy)
                return;
            if (IsFlashStunned)
            {
                PosePlayer.Play(
                    "Stunned_Loop",
                    loop: true,
                    blendSeconds: 0.12f,
                    speed: 1f);
                return;
            }

            bool moving =
                _motionGate != null &&
                (_motionGate.IsMoving ||
                 (!IsOwner && Time.time < _remoteMotionHoldUntil));

            switch ((State)currentBehaviourStateIndex)
            {
                case State.Roaming:
                    PosePlayer.Play(
                        moving ? "Walk_Creepy" : "Idle_Loop",
                        loop: true,
                        blendSeconds: 0.12f,
                        speed: moving ? MovementAnimationMultiplier : 1f);
                    break;

                case State.Hunting:
                    // Owners idle while holding within claw reach; non-owners do not know about
                    // that hold and go by motion alone.
                    bool walking =
                        (IsOwner ? !_huntHoldingWithinReach : true) && moving;
                    PosePlayer.Play(
                        walking ? "Walk_Creepy" : "Idle_Loop",
                        loop: true,
                        blendSeconds: 0.12f,
                        speed: walking ? MovementAnimationMultiplier : 1f);
                    break;

                case State.Regurgitating:
                    PosePlayer.Play(
                        "Regurgitate",
                        loop: false,
                        blendSeconds: 0.06f,
                        speed: 1f
                    );
                    break;

                case State.RageStart:
                    PosePlayer.Play(
                        "Rage_Start",
                        loop: false,
                        blendSeconds: 0.06f,
                        speed: 1f
                    );
                    break;

                case State.Raging:
                    // Run playback is RageAnimationPlaybackRate times the movement multiplier.
                    if (moving)
                    {
                        // The run speed scales with the same movement
                        // multiplier as the agent speed.
                        PosePlayer.Play(
                            "Run_Creepy",
                            loop: true,
                            blendSeconds: 0.08f,
                            speed: RaptorTuning.RageAnimationPlaybackRate * MovementAnimationMultiplier);
                    }
                    else
                    {
                        PosePlayer.Play(
                            "Idle_Loop",
                            loop: true,
                            blendSeconds: 0.12f,
                            speed: 1.0f);
                    }
                    break;

                case State.ClawCombo:
                    PosePlayer.Play(
                        "Claw_Swipe_Combo",
                        loop: false,
                        blendSeconds: 0.05f,
                        speed: 1.0f);
                    break;

                case State.JetpackFlight:
                    if (JetpackFlight != null)
                        JetpackFlight.PlayAuthored(
                            PosePlayer, JetpackFlight.IsTakeoff);
                    break;
            }
        }

        // Stops and hides the body the instant the jetpack blast starts, so
        // the corpse never skates through the explosion. Only local motion,
        // colliders and renderer visibility are altered.
        internal void PrepareJetpackExplosion()
        {
            // Runs once on any client that calls it. Only the owner stops navigation, while every
            // caller hides all renderers and disables all colliders under this object.
            if (_jetpackBlastFrozen)
                return;
            _jetpackBlastFrozen = true;

            if (IsOwner)
            {
                CancelRoamingExploration();

                movingTowardsTargetPlayer = false;
                moveTowardsDestination = false;

                if (agent != null && agent.enabled && agent.isOnNavMesh)
                {
                    agent.isStopped = true;
                    agent.velocity = Vector3.zero;
                }
            }

            foreach (Renderer renderer in
                     GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null)
                    renderer.enabled = false;
            }

            // Removing the visible corpse also removes its hit/body colliders
            // in the same frame, so blast overlap queries cannot damage it a
            // second time.
            foreach (Collider collider in
                     GetComponentsInChildren<Collider>(true))
            {
                if (collider != null)
                    collider.enabled = false;
            }
        }

        /// <summary>
        /// Disables every enabled non-trigger collider, then the colliders on each
        /// EnemyAICollisionDetect, and turns off collision on the PlayerBodyBlocker rigidbody.
        /// Triggers that are not on a detector stay enabled.
        /// </summary>
        private void ReleaseDeadCollision()
        {
            if (_deathCollisionReleased || !isEnemyDead)
                return;

            _deathCollisionReleased = true;

            int solidDisabled = 0;
            int damageDisabled = 0;

            Collider[] bodyColliders =
                GetComponentsInChildren<Collider>(true);

            for (int i = 0; i < bodyColliders.Length; i++)
            {
                Collider collider = bodyColliders[i];

                if (collider == null ||
                    !collider.enabled ||
                    collider.isTrigger)
                {
                    continue;
                }

                collider.enabled = false;
                solidDisabled++;
            }

            EnemyAICollisionDetect[] detectors =
                GetComponentsInChildren<EnemyAICollisionDetect>(true);

            for (int i = 0; i < detectors.Length; i++)
            {
                EnemyAICollisionDetect detector = detectors[i];

                if (detector == null)
                    continue;

                Collider[] detectorColliders = detector.GetComponents<Collider>();

                for (int j = 0; j < detectorColliders.Length; j++)
                {
                    Collider collider = detectorColliders[j];

                    if (collider == null || !collider.enabled)
                        continue;

                    collider.enabled = false;
                    damageDisabled++;
                }
            }

            // The player body blocker stops colliding so the corpse is passable.
            Transform bodyBlocker = transform.Find("PlayerBodyBlocker");
            if (bodyBlocker != null)
            {
                Rigidbody blockerBody = bodyBlocker.GetComponent<Rigidbody>();
                if (blockerBody != null)
                    blockerBody.detectCollisions = false;
            }

            // ScanNode is deliberately left enabled.
            RaptorPlugin.Log.LogInfo(
                $"[DeadCollision] Black Vulture Raptor={NetworkObjectId} " +
                $"corpse is passable; solidDisabled={solidDisabled}, " +
                $"damageCollidersDisabled={damageDisabled}, " +
                $"scanPreserved={(transform.Find("ScanNode") != null)}");
        }

        /// <summary>
        /// Order: rest immunity, death audio once, then owner-side ring cancel, cadaver ejection
        /// and flight end. Every caller stops the tongue and aborts the cruiser, the owner releases
        /// stomach and items, then base.KillEnemy runs. Only if the base marked the enemy dead are
        /// colliders released, movement stopped and Death_Flop played, which is skipped after a
        /// jetpack blast.
        /// </summary>
        public override void KillEnemy(bool destroy = false)
        {   // A resting Raptor cannot be killed until the Company Cruiser
            // rest has ended.
            if (IsTruckResting || currentBehaviourStateIndex == (int)State.TruckRest)
                return;
            if (!isEnemyDead)
                EventAudio?.PlayDeathOnce();
            if (IsOwner)
                WeddingRing?.Cancel("Raptor death");
            if (IsOwner)
                CadaverContainment?.EjectAll();
            if (IsOwner && IsJetpackFlying)
                JetpackFlight.EndFlight("death");
            TongueAttack?.Interrupt("death", true);
            // A Raptor killed mid-preparation or mid-reconciliation must not
            // remain hidden forever; native EnemyAI bookkeeping continues.
            Cruiser?.AbortIfPreparingForDeath();
            _pickleRegurgitationQueued = false;

            if (IsOwner)
            {
                // Release living prey and stored items before the native death.
                Stomach?.ReleaseAll("raptor death");
                ItemEating?.ReleaseAll("raptor death");
            }

            base.KillEnemy(destroy);

            if (isEnemyDead)
            {
                ReleaseDeadCollision();
                movingTowardsTargetPlayer = false;
                if (agent != null && agent.enabled)
                    agent.speed = 0f;

                // A jetpack blast keeps its own death presentation.
                if (!_jetpackBlastFrozen && PosePlayer != null)
                    PosePlayer.Play("Death_Flop", loop: false, blendSeconds: 0.08f, speed: 1f);
            }
        }

        /// <summary>
        /// Linear lookup by exact name among PosePlayer.RigNodes; null if the node is missing.
        /// </summary>
        private Transform FindRigNode(string name)
        {
            if (PosePlayer == null || PosePlayer.RigNodes == null)
                return null;

            foreach (Transform t in PosePlayer.RigNodes)
            {
                if (t != null && t.name == name)
                    return t;
            }

            return null;
        }

        /// <summary>
        /// Mouth position dropped to the root's height, or
        /// RaptorTuning.ClawFallbackBeakForwardOffset ahead of the root.
        /// </summary>
        private Vector3 GetBeakGroundPoint()
        {
            if (_mouthSocket != null)
            {
                Vector3 p = _mouthSocket.position;
                p.y = transform.position.y;
                return p;
            }

            return transform.position + transform.forward * RaptorTuning.ClawFallbackBeakForwardOffset;
        }

        private Vector3 GetClawAttackGroundPoint()
        {
            // Mouth_Socket is head-centered, not a separate claw bone, so the
            // claw origin sits slightly in front of it.
            return GetBeakGroundPoint() + transform.forward * RaptorTuning.ClawAttackForwardLead;
        }

        /// <summary>
        /// Flat distance from the root to the claw point, minus ClawStopDistanceInset, clamped to
        /// the claw stopping range. A reach under 0.25 m or over 7 m is replaced by 4.1 m; with an
        /// inset of 0.5 that gives 3.6 before clamping.
        /// </summary>
        private float GetRageAttackStoppingDistance()
        {
            // Stop just short of the claw origin, clamped to the claw range.
            Vector3 root = transform.position;
            root.y = 0f;
            Vector3 claw = GetClawAttackGroundPoint();
            claw.y = 0f;
            float reach = Vector3.Distance(root, claw);
            float fallbackReach = 4.1f;
            if (reach < 0.25f || reach > 7f)
                reach = fallbackReach;
            return Mathf.Clamp(reach - RaptorTuning.ClawStopDistanceInset, RaptorTuning.ClawMinimumStoppingDistance, RaptorTuning.ClawMaximumStoppingDistance);
        }

        /// <summary>
        /// The line from the mouth, or from 1.8 m above the root, to 1.1 m above the player's feet
        /// must be clear of room and default colliders.
        /// </summary>
        private bool HasClawLineOfSight(PlayerControllerB player)
        {
            Vector3 castOrigin =
                _mouthSocket != null
                    ? _mouthSocket.position
                    : transform.position + Vector3.up * 1.8f;

            return !Physics.Linecast(
                castOrigin,
                player.transform.position + Vector3.up * 1.1f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Rejects invalid targets and height differences above ClawVerticalTolerance. It then
        /// passes the forward offset, the signed side offset and the flat distance from the claw
        /// point to RaptorMeleeRules.WithinReach, and a flat-zero facing falls back to world
        /// forward.
        /// </summary>
        private bool IsWithinClawReach(PlayerControllerB player)
        {
            if (!IsValidTargetInCurrentArea(player))
                return false;

            Vector3 playerPosition = player.transform.position;

            if (Mathf.Abs(playerPosition.y - transform.position.y) > RaptorTuning.ClawVerticalTolerance)
                return false;

            Vector3 forward = Flatten(transform.forward);

            if (forward.sqrMagnitude < 0.0001f)
                forward = Vector3.forward;

            forward.Normalize();

            Vector3 toPlayer =
                Flatten(playerPosition - transform.position);

            float forwardAmount =
                Vector3.Dot(toPlayer, forward);

            float sideAmount =
                Vector3.Dot(
                    toPlayer,
                    Vector3.Cross(Vector3.up, forward));

            float distanceFromClawOrigin = FlatDistance(
                playerPosition, GetClawAttackGroundPoint());
            return RaptorMeleeRules.WithinReach(
                forwardAmount, sideAmount, distanceFromClawOrigin);
        }

        /// <summary>
        /// The same test runs on both sides: the owner uses it to start a combo and each client to
        /// take damage, so a swing started in range hits only if the player is still in range at
        /// hit time.
        /// </summary>
        private bool CanBeginClawCombo(PlayerControllerB player)
        {
            return IsWithinClawReach(player) && HasClawLineOfSight(player);
        }

        private bool CanReceiveClawDamage(PlayerControllerB player)
        {
            return IsWithinClawReach(player) && HasClawLineOfSight(player);
        }

        /// <summary>
        /// Only the current targetPlayer is considered; other players in reach are ignored.
        /// </summary>
        private PlayerControllerB FindReachableClawTarget()
        {
            if (!CanBeginClawCombo(targetPlayer))
                return null;

            return targetPlayer;
        }

        /// <summary>
        /// Each client times its own player's damage from the moment it saw ClawCombo start. The
        /// first swing lands once between 0.3 and about 0.567 s, and the second between about 0.533
        /// and 0.833 s if the player survived. The windows overlap, so one frame near 0.55 s can
        /// apply both. Nothing lands during a base stun, or while the player is out of reach or
        /// line of sight at that moment.
        /// </summary>
        private void TickLocalClawDamage()
        {
            int state = currentBehaviourStateIndex;
            if (state != _previousCombatState)
            {
                _previousCombatState = state;
                if (state == (int)State.ClawCombo)
                {
                    _localComboStarted = Time.time;
                    _leftHit = false;
                    _rightHit = false;
                }
            }
            if (state != (int)State.ClawCombo ||
                stunNormalizedTimer > 0f ||
                stunnedIndefinitely > 0)
            {
                return;
            }

            PlayerControllerB local =
                GameNetworkManager.Instance != null
                    ? GameNetworkManager.Instance.localPlayerController
                    : null;

            if (local == null ||
                !local.IsOwner ||
                !CanReceiveClawDamage(local))
            {
                return;
            }

            float elapsed =
                Time.time - _localComboStarted;

            float firstMin =
                0.3f;
            float firstMax =
                0.56666666f;

            float secondMin =
                0.53333336f;
            float secondMax =
                0.8333333f;

            if (!_leftHit &&
                elapsed >= firstMin &&
                elapsed <= firstMax)
            {
                _leftHit = true;

                local.DamagePlayer(
                    RaptorTuning.ClawDamage,
                    hasDamageSFX: true,
                    callRPC: true,
                    causeOfDeath: CauseOfDeath.Mauling,
                    deathAnimation: 0);
            }

            if (!_rightHit &&
                !local.isPlayerDead &&
                elapsed >= secondMin &&
                elapsed <= secondMax)
            {
                _rightHit = true;

                local.DamagePlayer(
                    RaptorTuning.ClawDamage,
                    hasDamageSFX: true,
                    callRPC: true,
                    causeOfDeath: CauseOfDeath.Mauling,
                    deathAnimation: 0);
            }
        }
        /// <summary>
        /// Writes only when the VerboseAILogging setting exists and is enabled.
        /// </summary>
        private static void DebugLog(string message)
        {
            if (RaptorDevConfig.VerboseAILogging != null &&
                RaptorDevConfig.VerboseAILogging.Value)
            {
                RaptorPlugin.Log.LogInfo("[RaptorAI] " + message);
            }
        }
    }

}
