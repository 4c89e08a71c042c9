/*
 * Runs a raptor's tongue attack as a phase machine that Tick advances every frame, and the phases
 * are Idle, Warning, Flying, Contact, Reeling, Swallowing, Retracting, Recovering and Cooldown.
 * Only the owner picks a target in TryBegin, steps the phases and sweeps the tongue through
 * physics. All progress sits in one TongueSnapshot: Sequence counts shots and Revision counts
 * changes within a shot. The owner sends the snapshot out through Publish and the other peers take
 * it in through AcceptSnapshot, so every peer draws the same pose, tongue tip, sounds and prey
 * proxies from it. Initialize must succeed first, because every entry point returns early while
 * _ready is false.
 */
using GameNetcodeStuff;
using System;
using Unity.Netcode;
using UnityEngine;

namespace LethalRaptor
{
    /// <summary>
    /// Sealed component; Initialize is called on it explicitly, and the attack state lives entirely
    /// in the private fields below.
    /// </summary>
    public sealed class RaptorTongueAttack : MonoBehaviour
    {
        /// <summary>
        /// Read throughout with no null check, so it must be set before Initialize, which reads
        /// AI.OwnerClientId.
        /// </summary>
        public RaptorAI AI;
        public RaptorTongueVisual Visual;
        /// <summary>
        /// Plays the one-shot attack sound. When it is null, PlayTongueAttackIfNeeded stays silent
        /// and nothing else fails.
        /// </summary>
        public AudioSource AttackSource;
        /// <summary>
        /// On the owner this is the live state that Tick changes. On other peers AcceptSnapshot
        /// replaces the whole value whenever a newer snapshot arrives.
        /// </summary>
        private TongueSnapshot _state;
        private RaptorTongueNetwork _network;
        /// <summary>
        /// Only meaningful during Warning. Launch, FireStoredShotgun, Interrupt and any transition
        /// into Cooldown or Idle set it back to null.
        /// </summary>
        private PlayerControllerB _warningTarget;
        private RaptorSnareFleaVisual _fleaVisual;
        private RaptorTulipSnakeVisual _snakeVisual;
        /// <summary>
        /// ulong.MaxValue means "no object" for every id field here and for the snapshot's
        /// PlayerId, ItemId and EnemyId.
        /// </summary>
        private ulong _warningFleaId = ulong.MaxValue;
        /// <summary>
        /// Set at launch from the warning flea id. While set, the flight never falls back to the
        /// player or a snake, and Classify ignores tulip snakes completely.
        /// </summary>
        private ulong _fleaTargetAtLaunch = ulong.MaxValue;
        private ulong _warningSnakeId = ulong.MaxValue;
        /// <summary>
        /// Locked snake id from launch. While set, Classify only accepts that one snake, and losing
        /// it turns the shot into a miss.
        /// </summary>
        private ulong _snakeTargetAtLaunch = ulong.MaxValue;
        /// <summary>
        /// Fixed buffer for the sphere cast. When a query fills all 64 slots, Sweep reruns the
        /// allocating version so no hit is dropped.
        /// </summary>
        private readonly RaycastHit[] _hits = new RaycastHit[64];
        private readonly RaptorTongueDoorCover _doorCover = new RaptorTongueDoorCover();
        /// <summary>
        /// Same rule as _hits, but for the starting overlap test in Sweep.
        /// </summary>
        private readonly Collider[] _overlaps = new Collider[64];
        /// <summary>
        /// These four fields store the Sequence of the shot that last played each sound. Tick calls
        /// the players every frame, and comparing against Sequence keeps each sound to at most once
        /// per shot.
        /// </summary>
        private ulong _lastChirp = ulong.MaxValue;
        private ulong _lastPlayerGulpSound = ulong.MaxValue;
        private ulong _lastItemSwallowSound = ulong.MaxValue;
        private ulong _lastTongueAttackSound = ulong.MaxValue;
        /// <summary>
        /// Cooldown length for the current shot, taken from RaptorHumanTasteRules with a base of 1.
        /// TryBegin, Interrupt and the Cooldown phase all read it.
        /// </summary>
        private float _currentRecoveryCooldown = 1f;
        private bool _ready;
        private bool _movementPaused;
        /// <summary>
        /// The four _old fields hold the agent and movement flags as they were when PauseMovement
        /// first paused, so unpausing can put them back exactly.
        /// </summary>
        private bool _oldUpdateRotation;
        private bool _oldStopped;
        private bool _oldMoving;
        private bool _oldDestination;
        /// <summary>
        /// Last owner client seen. Tick compares it each frame and interrupts the shot when
        /// ownership moves.
        /// </summary>
        private ulong _owner;
        /// <summary>
        /// Server time after which Publish runs again even without a phase change. It keeps
        /// non-owners up to date while a shot or captives exist.
        /// </summary>
        private double _nextHeartbeat;
        /// <summary>
        /// Item caught by the tongue and waiting to be stored at the gulp, together with the player
        /// who held it. Both go back to MaxValue when the item is stored, expires or is cleared.
        /// </summary>
        private ulong _pendingItemId = ulong.MaxValue;
        private ulong _pendingFeederId = ulong.MaxValue;
        /// <summary>
        /// Tongue tip position computed by Present while the tongue is out. It holds its last value
        /// in the other phases.
        /// </summary>
        private Vector3 _visualTip;
        /// <summary>
        /// Reset when Reeling ends. It makes the Swallowing gulp run once, and it tells Present
        /// whether a held item was swallowed during Recovering.
        /// </summary>
        private bool _gulped;
        /// <summary>
        /// Server time of the item gulp. TryCompletePendingItem gives up 4 seconds after it, and a
        /// value of 0 counts as expired.
        /// </summary>
        private double _pendingItemGulpAt;
        private bool _pendingItemGulpReached;
        /// <summary>
        /// Time.time before which door-block log lines are suppressed.
        /// </summary>
        private float _nextDoorBlockLog;

        /// <summary>
        /// Tests a zero-radius segment against closed doors without logging. The door distance is
        /// thrown away.
        /// </summary>
        internal bool IsClosedDoorBetween(Vector3 start, Vector3 end)
        {
            float distance;
            return _doorCover.Blocks(start, end, 0f, out distance);
        }

        /// <summary>
        /// Same door test as IsClosedDoorBetween, but it logs the blocking phase and door distance
        /// at most once every 2 seconds, however many calls in between return true.
        /// </summary>
        private bool IsShotBlockedByDoor(Vector3 start, Vector3 end, string phase)
        {
            float distance;
            if (!_doorCover.Blocks(start, end, 0f, out distance))
                return false;
            if (Time.time >= _nextDoorBlockLog)
            {
                _nextDoorBlockLog = Time.time + 2f;
                RaptorPlugin.Log.LogInfo($"[TongueDoor] blocked {phase}, Raptor={AI.NetworkObjectId}, doorDistance={distance:0.00}m");
            }
            return true;
        }

        /// <summary>
        /// True from the moment a held item is caught until ClearPendingItem. TryBegin refuses new
        /// shots during that time.
        /// </summary>
        private bool PendingItemFeeding { get { return _pendingItemId != ulong.MaxValue; } }
        internal TongueSnapshot Snapshot { get { return _state; } }
        /// <summary>
        /// The range check depends on the declared order of TonguePhase. Reeling and Swallowing are
        /// listed separately, so they count as busy wherever they sit in that order.
        /// </summary>
        internal bool Busy { get { return _ready && ((_state.Phase >= TonguePhase.Warning && _state.Phase <= TonguePhase.Recovering) || _state.Phase == TonguePhase.Reeling || _state.Phase == TonguePhase.Swallowing); } }
        /// <summary>
        /// Rage and death hide the tongue even mid-shot. Swallowing and Recovering are not
        /// included, so the tongue mesh is shown only while it is out.
        /// </summary>
        internal bool ShowExtendedTongue { get { return _ready && !AI.isEnemyDead && !AI.IsRaging && ((_state.Phase >= TonguePhase.Flying && _state.Phase <= TonguePhase.Retracting) || _state.Phase == TonguePhase.Reeling); } }
        internal Vector3 VisualTip { get { return _visualTip; } }
        /// <summary>
        /// Server network time, so the owner and the other peers measure phase ages against the
        /// same clock.
        /// </summary>
        private double Now { get { return AI.NetworkManager.ServerTime.Time; } }

        /// <summary>
        /// A player counts as a target only if controlled, alive, reachable in the raptor's current
        /// area, not in a special interact animation, with an enabled collider, and not protected
        /// by the wedding ring.
        /// </summary>
        private bool ValidPlayer(PlayerControllerB p)
        {
            return p != null && p.isPlayerControlled && !p.isPlayerDead && AI.IsValidTargetInCurrentArea(p) && !p.inSpecialInteractAnimation && p.playerCollider != null && p.playerCollider.enabled && (AI.WeddingRing == null || !AI.WeddingRing.Protects(p.playerClientId));
        }
        /// <summary>
        /// Sets up the visual, records the owner and builds the network link. Any exception leaves
        /// _ready false, so Tick, TryBegin, Interrupt and AcceptSnapshot all do nothing, and the
        /// raptor carries on with its normal AI.
        /// </summary>
        internal void Initialize()
        {
            try
            {
                Visual.Initialize();
                _owner = AI.OwnerClientId;
                // Sequence starts at its default, so the first TryBegin makes shot 1.
                _state = new TongueSnapshot { Phase = TonguePhase.Idle, PlayerId = ulong.MaxValue, ItemId = ulong.MaxValue, EnemyId = ulong.MaxValue };
                _network = new RaptorTongueNetwork(this); _ready = true;
                RaptorPlugin.Log.LogInfo("Tongue capture ready: unchanged slim 0.1.24 mesh, empty-hand player reel and swallow.");
            }
            catch (Exception ex) { _ready = false; _network?.Dispose(); _network = null; Visual.Restore(); RaptorPlugin.Log.LogError("Tongue setup failed; baseline AI remains available. " + RaptorPrivacy.Error(ex)); }
        }
        /// <summary>
        /// Owner-only entry point that starts a Warning against a player. It returns without
        /// changing anything whenever a guard fails.
        /// </summary>
        internal void TryBegin(PlayerControllerB player)
        {
            // A satisfied raptor only attacks while human taste is active or while it follows the
            // wedding ring holder. Stun, rage, jetpack flight, death, a busy tongue or a pending
            // item also block the shot.
            if (!_ready || !AI.IsOwner || Busy || PendingItemFeeding || AI.IsRaging || AI.IsJetpackFlying || (AI.IsSatisfied && !AI.IsHumanTasteActive && !AI.IsWeddingFollowing) || AI.isEnemyDead || AI.stunNormalizedTimer > 0f || AI.stunnedIndefinitely > 0 || !ValidPlayer(player)) return;
            // Cooldown is not counted as busy, so this check keeps a new shot from starting before
            // _currentRecoveryCooldown has passed.
            if (_state.Phase == TonguePhase.Cooldown && Now - _state.PhaseAt < _currentRecoveryCooldown) return;
            if (Vector3.Distance(AI.transform.position, player.transform.position) > RaptorTuning.TongueRange) return;
            Vector3 from = AI.eye.position; Bounds b = player.playerCollider.bounds;
            // A closed door between the eye and the player's collider center stops the shot before
            // any state changes.
            if (IsShotBlockedByDoor(from, b.center, "acquisition")) return;
            _warningTarget = player;
            // A snare flea on the player takes precedence. The tulip snake is looked up only when
            // no flea is attached.
            _warningFleaId = RaptorSnareFleaConsumption.FindAttached(player, ulong.MaxValue)?.NetworkObjectId ?? ulong.MaxValue;
            _warningSnakeId = _warningFleaId != ulong.MaxValue ? ulong.MaxValue :
                RaptorTulipSnakeConsumption.FindAttached(player, ulong.MaxValue)?.NetworkObjectId ?? ulong.MaxValue;
            _fleaTargetAtLaunch = _snakeTargetAtLaunch = ulong.MaxValue;
            // The cooldown is fixed when the shot starts, so a change in human taste mid-shot does
            // not alter this shot's cooldown.
            _currentRecoveryCooldown = RaptorHumanTasteRules.Cooldown(AI.IsHumanTasteActive, 1f);
            ShotgunItem shotgun = AI.ItemEating?.FindLoadedShotgun();
            double now = Now;
            // Sequence goes up by one and Revision restarts at 1, and AcceptSnapshot's ordering
            // depends on this. Contact is Shotgun, with ItemId holding the shotgun's id, only when
            // no flea or snake was found and a loaded shotgun is stored.
            _state = new TongueSnapshot { Sequence = _state.Sequence + 1, Revision = 1, Phase = TonguePhase.Warning, StartedAt = now, PhaseAt = now, PlayerId = player.playerClientId, Contact = _warningFleaId == ulong.MaxValue && _warningSnakeId == ulong.MaxValue && shotgun != null ? TongueContact.Shotgun : TongueContact.None, ItemId = _warningFleaId == ulong.MaxValue && _warningSnakeId == ulong.MaxValue && shotgun != null ? shotgun.NetworkObjectId : ulong.MaxValue, EnemyId = ulong.MaxValue };
            // Movement pauses before Publish so the raptor already stands still as the warning
            // goes out, and the chirp plays on the owner right away.
            PauseMovement(true); Publish(); ChirpIfNeeded(); Log("warning for player " + player.playerClientId);
            if (_warningFleaId != ulong.MaxValue) RaptorPlugin.Log.LogInfo($"[SnareFlea] warning Raptor={AI.NetworkObjectId} victim={player.playerClientId} flea={_warningFleaId}");
            else if (_warningSnakeId != ulong.MaxValue) RaptorPlugin.Log.LogInfo($"[TulipSnake] warning Raptor={AI.NetworkObjectId} victim={player.playerClientId} snake={_warningSnakeId}");
        }
        /// <summary>
        /// Runs on every peer each frame. The owner advances phases and everyone presents the
        /// current snapshot.
        /// </summary>
        internal void Tick()
        {
            if (!_ready) return;
            // Item eating sees the snapshot before this frame's changes, on owners and non-owners
            // alike.
            AI.ItemEating?.HandleTongueSnapshot(_state);
            // Retries storing a gulped item each frame, so the item can still be stored after the
            // shot has moved on or been interrupted.
            if (AI.IsOwner) TryCompletePendingItem();
            // The new owner sends the interruption. A peer that lost ownership only resets its
            // local state.
            if (_owner != AI.OwnerClientId) { _owner = AI.OwnerClientId; Interrupt("authority changed", AI.IsOwner); }
            // While the raptor cannot attack, Tick returns before presentation. It still sends
            // heartbeats for captives so stomach state keeps syncing.
            if (AI.isEnemyDead || AI.IsRaging || AI.IsJetpackFlying || AI.stunNormalizedTimer > 0f || AI.stunnedIndefinitely > 0 || StartOfRound.Instance == null || StartOfRound.Instance.allPlayersDead) { if (Busy) Interrupt("rage, stun, death or round end", AI.IsOwner); if (AI.IsOwner && AI.Stomach.HasCaptives && Now >= _nextHeartbeat) Publish(); return; }
            // Any shot still busy 10 seconds after StartedAt is interrupted whatever phase it is
            // in.
            double now = Now; if (Busy && now - _state.StartedAt > 10d) { Interrupt("expired sequence", AI.IsOwner); return; }
            if (AI.IsOwner)
            {
                switch (_state.Phase)
                {
                    // During Warning the target can gain or lose a flea or snake. Each change
                    // clears any shotgun contact and raises Revision so peers draw the new prey.
                    case TonguePhase.Warning:
                        if (!ValidPlayer(_warningTarget)) Interrupt("target unavailable", true);
                        else if (IsShotBlockedByDoor(AI.eye.position,
                            _warningTarget.playerCollider.bounds.center, "warning")) Interrupt("closed door during warning", true);
                        else
                        {
                            // Looks for a newly attached flea only while none is tracked yet.
                            CentipedeAI attachedFlea = _warningFleaId == ulong.MaxValue ?
                                RaptorSnareFleaConsumption.FindAttached(_warningTarget, ulong.MaxValue) : null;
                            if (attachedFlea != null)
                            {
                                _warningFleaId = attachedFlea.NetworkObjectId;
                                _warningSnakeId = ulong.MaxValue;
                                // A flea that attaches during the warning replaces a planned
                                // shotgun shot with an ordinary tongue shot.
                                _state.Contact = TongueContact.None;
                                _state.ItemId = ulong.MaxValue;
                                _state.Revision++;
                                Publish();
                                RaptorPlugin.Log.LogInfo($"[SnareFlea] victim={_warningTarget.playerClientId} " +
                                    $"flea={_warningFleaId} attached mid-warning; overriding ordinary contact");
                            }
                            // Once a flea is tracked, losing it ends the warning instead of
                            // falling back to the player.
                            if (_warningFleaId != ulong.MaxValue)
                            {
                                CentipedeAI flea = RaptorSnareFleaConsumption.FindAttached(
                                    _warningTarget, _warningFleaId);
                                if (flea == null) Interrupt("snare flea detached during warning", true);
                                else AI.FaceTongueTarget(flea.transform.position);
                            }
                            else
                            {
                                // Searches any snake on the target, since the id passed is
                                // MaxValue. The branches below decide whether to adopt it.
                                FlowerSnakeEnemy warningSnake = RaptorTulipSnakeConsumption.FindAttached(
                                    _warningTarget, ulong.MaxValue);
                                if (_warningSnakeId == ulong.MaxValue && warningSnake != null)
                                {
                                    _warningSnakeId = warningSnake.NetworkObjectId;
                                    _state.Contact = TongueContact.None;
                                    _state.ItemId = ulong.MaxValue;
                                    _state.Revision++;
                                    Publish();
                                    RaptorPlugin.Log.LogInfo($"[TulipSnake] victim={_warningTarget.playerClientId} " +
                                        $"snake={_warningSnakeId} acquired during warning");
                                }
                                else if (_warningSnakeId != ulong.MaxValue && warningSnake != null &&
                                    _warningSnakeId != warningSnake.NetworkObjectId &&
                                    RaptorTulipSnakeRules.IsNonController(warningSnake.clingPosition))
                                {
                                    _warningSnakeId = warningSnake.NetworkObjectId;
                                    _state.Contact = TongueContact.None;
                                    _state.ItemId = ulong.MaxValue;
                                    _state.Revision++;
                                    Publish();
                                    RaptorPlugin.Log.LogInfo($"[TulipSnake] victim={_warningTarget.playerClientId} " +
                                        $"snake={_warningSnakeId} acquired during warning");
                                }
                                // The raptor keeps turning toward the flea, the snake or the
                                // player's collider center until launch, so the aim follows the
                                // target during the warning.
                                if (_warningSnakeId != ulong.MaxValue)
                                {
                                    FlowerSnakeEnemy snake = RaptorTulipSnakeConsumption.FindAttached(
                                        _warningTarget, _warningSnakeId);
                                    if (snake == null) Interrupt("tulip snake detached during warning", true);
                                    else AI.FaceTongueTarget(snake.transform.position);
                                }
                                else AI.FaceTongueTarget(_warningTarget.playerCollider.bounds.center);
                            }
                            // At the end of the warning, a shotgun contact fires the stored
                            // shotgun and anything else launches the tongue.
                            if (now - _state.PhaseAt >= RaptorTuning.TongueWarningSeconds)
                            {
                                if (_state.Contact == TongueContact.Shotgun) FireStoredShotgun();
                                else Launch();
                            }
                        }
                        break;
                    case TonguePhase.Flying: AdvanceFlight(now); break;
                    // Contact is only a short display pause at the hit point before retracting.
                    case TonguePhase.Contact: if (now - _state.PhaseAt >= RaptorTuning.TongueContactDisplaySeconds) Transition(TonguePhase.Retracting); break;
                    // The reel lasts 0.22 s, the same span Present uses to pull the tip back.
                    // _gulped is reset here so each swallow gulps once.
                    case TonguePhase.Reeling: if (now - _state.PhaseAt >= RaptorTuning.TonguePlayerReelSeconds) { Transition(TonguePhase.Swallowing); _gulped = false; } break;
                    // The gulp happens once, TongueGulpAtSeconds into Swallowing, and the phase
                    // ends after a swallow time chosen by contact type.
                    case TonguePhase.Swallowing:
                        if (!_gulped && now - _state.PhaseAt >= RaptorTuning.TongueGulpAtSeconds)
                        {
                            _gulped = true;
                            // For a held item, only the gulp time is recorded here.
                            // TryCompletePendingItem stores the item now or on a later Tick within
                            // 4 seconds.
                            if (_state.Contact == TongueContact.HeldItem)
                            {
                                _pendingItemGulpAt = now;
                                _pendingItemGulpReached = true;
                                TryCompletePendingItem();
                            }
                            else if (_state.Contact == TongueContact.EmptyHand)
                            {
                                // The player is looked up again at the gulp, so someone who died
                                // or disconnected during the reel is not swallowed.
                                PlayerControllerB p = AI.Stomach.FindPlayer(_state.PlayerId);
                                if (p != null && !p.isPlayerDead && p.isPlayerControlled)
                                {
                                    AI.Stomach.Swallow(p);
                                    Log("living player swallowed: " + p.playerClientId);
                                }
                            }
                            else if (_state.Contact == TongueContact.TulipSnake)
                            {
                                // Flea and snake gulps only set satisfaction. Nothing is stored
                                // and no player is captured.
                                AI.SetSatisfiedRandom();
                                RaptorPlugin.Log.LogInfo($"[TulipSnake] gulp completed snake={_state.EnemyId}; " +
                                    "20-40s satisfaction; no player capture or stored item/fullness/Hunt");
                            }
                            else if (_state.Contact == TongueContact.SnareFlea)
                            {
                                AI.SetSatisfiedRandom();
                                RaptorPlugin.Log.LogInfo($"[SnareFlea] gulp completed for " +
                                    $"flea={_state.EnemyId}; normal feeding satisfaction applied; " +
                                    "no player/item capture or Hunt");
                            }
                        }
                        // Example: a snare flea contact waits TongueSnareFleaSwallowSeconds, a
                        // tulip snake waits TongueTulipSnakeSwallowSeconds, and every other
                        // contact waits TongueSwallowSeconds.
                        if (now - _state.PhaseAt >= (_state.Contact == TongueContact.SnareFlea ? RaptorTuning.TongueSnareFleaSwallowSeconds : _state.Contact == TongueContact.TulipSnake ? RaptorTuning.TongueTulipSnakeSwallowSeconds : RaptorTuning.TongueSwallowSeconds)) Transition(TonguePhase.Recovering);
                        break;
                    // Retraction ends once the pulled-back length reaches the distance flown. With
                    // a distance of 6 and a retract velocity of 12, that takes 0.5 s.
                    case TonguePhase.Retracting: if ((now - _state.PhaseAt) * RaptorTuning.TongueRetractVelocity >= _state.Distance) Transition(TonguePhase.Recovering); break;
                    case TonguePhase.Recovering: if (now - _state.PhaseAt >= RaptorTuning.TongueRecoveryAnimationSeconds) Transition(TonguePhase.Cooldown); break;
                    // Reaching Idle clears the warning and launch ids, ends the proxies and
                    // releases the tongue pose through Transition.
                    case TonguePhase.Cooldown: if (now - _state.PhaseAt >= _currentRecoveryCooldown) Transition(TonguePhase.Idle); break;
                }
                // Between phase changes, the owner publishes at the heartbeat rate while the
                // tongue is busy or captives exist.
                if (Busy || AI.Stomach.HasCaptives) if (now >= _nextHeartbeat) Publish();
            }
            // Sounds and pose run on every peer from the same snapshot. The once-per-Sequence
            // guards keep repeated frames from replaying sounds.
            ChirpIfNeeded(); PlayTongueAttackIfNeeded(now); Present(now);
            AI.ItemEating?.PresentTongueItem(_state, Visual.Muzzle, AI.FeedItemMouthPoint, now);
            // Proxy visuals are created or ended from the snapshot, so non-owners also build them
            // when a flea or snake contact arrives.
            TrackFleaVisual();
            _fleaVisual?.Present(_state, Visual.Muzzle, AI.FeedItemMouthPoint, now);
            TrackSnakeVisual();
            _snakeVisual?.Present(_state, Visual.Muzzle, AI.FeedItemMouthPoint, now);
            // Non-owners cannot pause, because PauseMovement returns early for them, but a pause
            // left over from earlier ownership can still be released.
            PauseMovement(Busy);
        }

        /// <summary>
        /// Fires the stored shotgun from the mouth instead of sending the tongue. The shot goes
        /// straight to Recovering, skipping flight.
        /// </summary>
        private void FireStoredShotgun()
        {
            if (!ValidPlayer(_warningTarget)) { Interrupt("shotgun target unavailable", true); return; }
            ShotgunItem shotgun = AI.ItemEating?.GetStoredShotgun(_state.ItemId);
            if (shotgun == null || shotgun.shellsLoaded <= 0) { Interrupt("shotgun removed or emptied during warning", true); return; }
            // Poses the jaw at the values Present reaches at the end of Warning (.4 and .8/3)
            // before Visual.Muzzle is read as the origin.
            AI.PosePlayer.SampleTongue(0.4f, 0.8f / 3f);
            Vector3 origin = Visual.Muzzle; Vector3 direction = _warningTarget.playerCollider.bounds.center - origin;
            // A dot product of zero or less means the target is level with or behind the raptor's
            // facing, and a near-zero vector has no direction.
            if (direction.sqrMagnitude < .000001f || Vector3.Dot(direction, AI.transform.forward) <= 0f) { Interrupt("shotgun target behind mouth", true); return; }
            if (IsShotBlockedByDoor(origin, origin + direction, "shotgun launch")) { Interrupt("closed door at shotgun launch", true); return; }
            _state.Origin = origin; _state.Direction = direction.normalized;
            // Shells left after this shot are capped at 2. Example: 2 loaded leaves 1, and 1
            // loaded leaves 0.
            _state.ShotgunShellsRemaining = (byte)Mathf.Clamp(shotgun.shellsLoaded - 1, 0, 2);
            // When the authoritative fire fails, the shot is interrupted and no phase change is
            // published.
            if (AI.ShotgunAttack == null || !AI.ShotgunAttack.FireAuthoritative(_state)) { Interrupt("shotgun native fire unavailable", true); return; }
            // Non-owners call ReceiveShot when they accept a Shotgun snapshot in Recovering, so
            // this publish is what replays the shot on their side.
            _warningTarget = null; _state.Phase = TonguePhase.Recovering; _state.PhaseAt = Now; _state.Revision++;
            Publish();
            Log("shotgun fired from mouth; remaining=" + _state.ShotgunShellsRemaining);
        }
        /// <summary>
        /// Locks the tongue direction at the end of Warning and starts Flying. Once a flea or snake
        /// was chosen during the warning, losing it aborts the shot instead of switching to the
        /// player.
        /// </summary>
        private void Launch()
        {
            if (!ValidPlayer(_warningTarget)) { Interrupt("target unavailable at launch", true); return; }
            // Same pose as FireStoredShotgun, so the muzzle origin matches the end-of-warning jaw
            // position.
            AI.PosePlayer.SampleTongue(.4f, .8f / 3f); Vector3 origin = Visual.Muzzle;
            CentipedeAI warningFlea = _warningFleaId != ulong.MaxValue ?
                RaptorSnareFleaConsumption.FindAttached(_warningTarget, _warningFleaId) : null;
            FlowerSnakeEnemy warningSnake = _warningSnakeId != ulong.MaxValue ?
                RaptorTulipSnakeConsumption.FindAttached(_warningTarget, _warningSnakeId) : null;
            if (_warningFleaId != ulong.MaxValue && warningFlea == null)
            { Interrupt("snare flea detached before launch", true); return; }
            if (_warningSnakeId != ulong.MaxValue && warningSnake == null)
            { Interrupt("tulip snake detached before launch", true); return; }
            // Aims at the flea first, then the snake, then the player's collider center.
            Vector3 target = warningFlea != null ? warningFlea.transform.position :
                warningSnake != null ? warningSnake.transform.position : _warningTarget.playerCollider.bounds.center;
            Vector3 direction = target - origin;
            if (direction.sqrMagnitude < .000001f || Vector3.Dot(direction, AI.transform.forward) <= 0f) { Interrupt("target behind the mouth at launch", true); return; }
            if (IsShotBlockedByDoor(origin, origin + direction, "launch")) { Interrupt("closed door at launch", true); return; }
            // Origin and direction stay fixed for the whole flight. AdvanceFlight and Present only
            // change how far along this line the tip is.
            _state.Origin = origin; _state.Direction = direction.normalized; _state.Distance = 0f;
            _state.Contact = TongueContact.None; _state.EnemyId = ulong.MaxValue;
            // Warning ids move into the launch ids, which then steer Classify and the contact
            // rules in AdvanceFlight.
            _fleaTargetAtLaunch = _warningFleaId; _warningFleaId = ulong.MaxValue;
            _snakeTargetAtLaunch = _warningSnakeId; _warningSnakeId = ulong.MaxValue;
            _warningTarget = null;
            Transition(TonguePhase.Flying);
            // Called directly so the owner hears the attack sound on the launch frame, before the
            // next Tick.
            PlayTongueAttackIfNeeded(Now);
            Log("launch; direction locked");
        }
        /// <summary>
        /// Works out how far the tongue should be by now and sweeps the gap in steps of at most 1.
        /// Example: after 0.3 s at velocity 20, the target is 6; from a distance of 4.5 the sweeps
        /// cover 1 and then 0.5.
        /// </summary>
        private void AdvanceFlight(double now)
        {
            float target = Mathf.Min(RaptorTuning.TongueMaxTravel, (float)(now - _state.PhaseAt) * RaptorTuning.TongueVelocity);
            // Brings physics up to date with moved transforms so the overlap and cast queries see
            // where players and enemies stand this frame.
            Physics.SyncTransforms();
            while (_state.Distance < target)
            {
                float step = Mathf.Min(1f, target - _state.Distance);
                Vector3 center = _state.Origin + _state.Direction * _state.Distance;
                if (Sweep(center, step, out float stop, out PlayerControllerB hitPlayer, out CentipedeAI hitFlea,
                    out FlowerSnakeEnemy hitSnake))
                {
                    // The distance stops at the hit point, which later fixes the retract and reel
                    // lengths.
                    _state.Distance += stop;
                    if (hitFlea != null || hitSnake != null || hitPlayer != null)
                    {
                        // The player involved is the hit player, or else the one the hit flea or
                        // snake clings to.
                        PlayerControllerB fleaPlayer = hitPlayer ?? hitFlea?.clingingToPlayer ??
                            hitSnake?.clingingToPlayer;
                        // With no direct flea hit, the flea locked at launch is still taken if it
                        // clings to that player.
                        CentipedeAI flea = hitFlea ?? RaptorSnareFleaConsumption.FindAttached(
                            fleaPlayer, _fleaTargetAtLaunch);
                        // A flea counts when it was hit directly or when it clings to the player
                        // that was hit.
                        if (flea != null && (hitPlayer == null || flea.clingingToPlayer == hitPlayer))
                        {
                            _state.PlayerId = flea.clingingToPlayer.playerClientId;
                            _state.ItemId = ulong.MaxValue;
                            _state.EnemyId = flea.NetworkObjectId;
                            _state.Contact = TongueContact.SnareFlea;
                            RaptorPlugin.Log.LogInfo($"[SnareFlea] contact Raptor={AI.NetworkObjectId} " +
                                $"shot={_state.Sequence} victim={_state.PlayerId} flea={_state.EnemyId}; " +
                                "requesting authenticated server-side native death");
                            try { _fleaVisual = new RaptorSnareFleaVisual(flea, _state.Sequence); }
                            catch (Exception ex) { RaptorPlugin.Log.LogWarning("[SnareFlea] cosmetic proxy failed: " + RaptorPrivacy.Error(ex)); }
                            Transition(TonguePhase.Reeling);
                            return;
                        }
                        // A flea was locked at launch but no matching flea was found, so the shot
                        // misses rather than grabbing the player.
                        if (_fleaTargetAtLaunch != ulong.MaxValue)
                        {
                            _state.Contact = TongueContact.Miss;
                            Log("snare flea detached in flight; never falling back to player");
                            Transition(TonguePhase.Retracting);
                            return;
                        }
                        FlowerSnakeEnemy snakeTarget = RaptorTulipSnakeConsumption.FindAttached(
                            fleaPlayer, _snakeTargetAtLaunch) ?? hitSnake;
                        // A snake that cannot be consumed on its own turns the contact into a
                        // miss.
                        if (snakeTarget != null && !RaptorTulipSnakeConsumption.CanConsumeSafely(snakeTarget))
                        {
                            _state.Contact = TongueContact.Miss;
                            Log("tulip snake flight controller still carries other snakes; no group detachment");
                            Transition(TonguePhase.Retracting);
                            return;
                        }
                        // A snake counts when it clings to the involved player, or no player is
                        // involved, and it is the locked snake if one was locked.
                        if (snakeTarget != null && (fleaPlayer == null ||
                            snakeTarget.clingingToPlayer == fleaPlayer) &&
                            (_snakeTargetAtLaunch == ulong.MaxValue ||
                            snakeTarget.NetworkObjectId == _snakeTargetAtLaunch))
                        {
                            _state.PlayerId = snakeTarget.clingingToPlayer.playerClientId;
                            _state.ItemId = ulong.MaxValue;
                            _state.EnemyId = snakeTarget.NetworkObjectId;
                            _state.Contact = TongueContact.TulipSnake;
                            RaptorPlugin.Log.LogInfo($"[TulipSnake] contact Raptor={AI.NetworkObjectId} " +
                                $"shot={_state.Sequence} victim={_state.PlayerId} snake={_state.EnemyId}; " +
                                "requesting validated native single-snake death");
                            try { _snakeVisual = new RaptorTulipSnakeVisual(snakeTarget, _state.Sequence); }
                            catch (Exception ex) { RaptorPlugin.Log.LogWarning("[TulipSnake] cosmetic proxy failed: " + RaptorPrivacy.Error(ex)); }
                            Transition(TonguePhase.Reeling);
                            return;
                        }
                        if (_snakeTargetAtLaunch != ulong.MaxValue)
                        {
                            _state.Contact = TongueContact.Miss;
                            Log("tulip snake detached in flight; never swallowing player or held item");
                            Transition(TonguePhase.Retracting);
                            return;
                        }
                        // Plain player hit. Contact becomes HeldItem or EmptyHand, and human taste
                        // can force EmptyHand even while the player holds something.
                        if (hitPlayer != null)
                        {
                            _state.PlayerId = hitPlayer.playerClientId;
                            GrabbableObject held = hitPlayer.currentlyHeldObjectServer;
                            bool isHolding = hitPlayer.isHoldingObject && held != null;
                            // Only a spawned network object can be stored. An unspawned held item
                            // gives HeldItem with no ItemId, so the shot shows Contact instead of
                            // reeling.
                            bool heldSpawned = isHolding && held.NetworkObject != null && held.NetworkObject.IsSpawned;
                            bool humanTasteForcesPlayer = RaptorHumanTasteRules.ShouldForcePlayerCapture(AI.IsHumanTasteActive, isHolding);
                            _state.Contact = isHolding && !humanTasteForcesPlayer ? TongueContact.HeldItem : TongueContact.EmptyHand;
                            _state.ItemId = heldSpawned && !humanTasteForcesPlayer ? held.NetworkObjectId : ulong.MaxValue;
                            if (humanTasteForcesPlayer) Log($"[HumanTaste] ignoring held item to devour player {hitPlayer.playerClientId}");
                            // Arms the pending item for the gulp. _pendingItemGulpReached stays
                            // false until Swallowing reaches the gulp.
                            if (heldSpawned && !humanTasteForcesPlayer) { _pendingItemId = _state.ItemId; _pendingFeederId = hitPlayer.playerClientId; _pendingItemGulpReached = false; _pendingItemGulpAt = 0d; }
                        }
                    }
                    else _state.Contact = TongueContact.Cover;
                    // A hit that Sweep classified as cover, with no player, flea or snake, was set
                    // to Cover just above.
                    Log("contact=" + _state.Contact + "; distance=" + _state.Distance.ToString("0.00") + "m; player=" + (hitPlayer != null ? hitPlayer.playerClientId.ToString() : "none"));
                    // Only EmptyHand and a spawned HeldItem reel in. Cover, an unspawned held item
                    // or an unmatched hit pause in Contact and then retract. Flea and snake
                    // contacts already transitioned to Reeling above.
                    Transition(_state.Contact == TongueContact.EmptyHand ||
                        (_state.Contact == TongueContact.HeldItem && _state.ItemId != ulong.MaxValue) ?
                        TonguePhase.Reeling : TonguePhase.Contact);
                    // Lets item eating see the caught item in the same frame instead of waiting
                    // for the next Tick.
                    if (_state.Contact == TongueContact.HeldItem && _state.ItemId != ulong.MaxValue)
                        AI.ItemEating?.HandleTongueSnapshot(_state);
                    return;
                }
                _state.Distance += step;
            }
            // The loop ends without a hit only once the computed travel is swept, so reaching the
            // cap here means a miss.
            if (_state.Distance >= RaptorTuning.TongueMaxTravel) { _state.Contact = TongueContact.Miss; Log("miss at maximum travel"); Transition(TonguePhase.Retracting); }
        }
        /// <summary>
        /// Returns true on a hit and sets stop to the distance along this step. Player, flea and
        /// snake all null means cover. Overlaps at the start count as a hit at distance 0.
        /// </summary>
        private bool Sweep(Vector3 from, float distance, out float stop, out PlayerControllerB player, out CentipedeAI flea, out FlowerSnakeEnemy snake)
        {
            stop = Mathf.Infinity; player = null; flea = null; snake = null;
            // Triggers are included because player and enemy colliders may be triggers. Classify
            // filters out the triggers that do not count.
            int startCount = Physics.OverlapSphereNonAlloc(from, RaptorTuning.TongueCollisionRadius, _overlaps, ~0, QueryTriggerInteraction.Collide);
            // When the buffer is full, it reruns the allocating query so no overlap is lost.
            Collider[] overlaps = startCount == _overlaps.Length
                ? Physics.OverlapSphere(from, RaptorTuning.TongueCollisionRadius, ~0, QueryTriggerInteraction.Collide) : _overlaps;
            if (!ReferenceEquals(overlaps, _overlaps)) startCount = overlaps.Length;
            for (int i = 0; i < startCount; i++)
            {
                if (!Classify(overlaps[i], out PlayerControllerB candidatePlayer, out CentipedeAI candidateFlea,
                    out FlowerSnakeEnemy candidateSnake)) continue;
                int candidatePriority = Priority(candidatePlayer, candidateFlea, candidateSnake);
                int currentPriority = Priority(player, flea, snake);
                // At the start point, a later overlap replaces the current one only when it has a
                // higher Priority number. Cover therefore wins over a flea, a flea over a snake,
                // and a snake over a player.
                if (stop <= 0f && candidatePriority <= currentPriority) continue;
                stop = 0f; player = candidatePlayer; flea = candidateFlea; snake = candidateSnake;
            }
            // A closed door right at the start point turns any overlap into cover.
            if (stop == 0f)
            {
                if (_doorCover.Blocks(from, from + _state.Direction * distance,
                    RaptorTuning.TongueCollisionRadius, out float doorStop) && doorStop <= 0.0001f)
                { player = null; flea = null; snake = null; }
                return true;
            }
            int count = Physics.SphereCastNonAlloc(from, RaptorTuning.TongueCollisionRadius, _state.Direction, _hits, distance, ~0, QueryTriggerInteraction.Collide);
            // Same full-buffer fallback as the overlap query.
            RaycastHit[] hits = count == _hits.Length ? Physics.SphereCastAll(from, RaptorTuning.TongueCollisionRadius, _state.Direction, distance, ~0, QueryTriggerInteraction.Collide) : _hits;
            if (!ReferenceEquals(hits, _hits)) count = hits.Length;
            for (int i = 0; i < count; i++)
            {
                if (!Classify(hits[i].collider, out PlayerControllerB candidatePlayer, out CentipedeAI candidateFlea,
                    out FlowerSnakeEnemy candidateSnake)) continue;
                float candidateDistance = hits[i].distance;
                int candidatePriority = Priority(candidatePlayer, candidateFlea, candidateSnake);
                int currentPriority = Priority(player, flea, snake);
                // A closer hit always wins. Hits within .0001 of the current stop are decided by
                // the higher Priority number, as in the overlap loop.
                if (candidateDistance >= stop - .0001f &&
                    (Mathf.Abs(candidateDistance - stop) > .0001f || candidatePriority <= currentPriority))
                    continue;
                stop = candidateDistance; player = candidatePlayer; flea = candidateFlea; snake = candidateSnake;
            }
            // A door at or before the nearest hit stops the tongue there and counts as cover.
            if (_doorCover.Blocks(from, from + _state.Direction * distance,
                RaptorTuning.TongueCollisionRadius, out float beamStop) && beamStop <= stop + .0001f)
            { stop = beamStop; player = null; flea = null; snake = null; }
            return !float.IsPositiveInfinity(stop);
        }
        /// <summary>
        /// Higher numbers win ties in Sweep: 4 for cover (all null), 3 for a flea, 2 for a snake, 1
        /// for a player.
        /// </summary>
        private static int Priority(PlayerControllerB player, CentipedeAI flea, FlowerSnakeEnemy snake)
        {
            if (player == null && flea == null && snake == null) return 4;
            if (flea != null) return 3;
            return snake != null ? 2 : 1;
        }
        /// <summary>
        /// Returns true for a valid attached flea, an acceptable snake, a valid player's own
        /// collider, or solid level geometry. For geometry all outs stay null, which Sweep treats
        /// as cover.
        /// </summary>
        private bool Classify(Collider collider, out PlayerControllerB player, out CentipedeAI flea,
            out FlowerSnakeEnemy snake)
        {
            player = null; flea = null; snake = null;
            // Disabled colliders and any collider under the raptor's own transform never stop the
            // tongue.
            if (collider == null || !collider.enabled || collider.transform.IsChildOf(AI.transform)) return false;
            CentipedeAI snareFlea = collider.GetComponentInParent<CentipedeAI>();
            // A flea counts only while it is attached to a player who is still a valid target.
            if (snareFlea != null && RaptorSnareFleaConsumption.IsAttached(snareFlea, snareFlea.clingingToPlayer) && ValidPlayer(snareFlea.clingingToPlayer))
            { flea = snareFlea; return true; }
            FlowerSnakeEnemy tulipSnake = collider.GetComponentInParent<FlowerSnakeEnemy>();
            // While a flea is locked, snakes are ignored. While a snake is locked, only that snake
            // matches.
            if (_fleaTargetAtLaunch == ulong.MaxValue && tulipSnake != null &&
                RaptorTulipSnakeConsumption.IsAttached(tulipSnake, tulipSnake.clingingToPlayer) &&
                ValidPlayer(tulipSnake.clingingToPlayer) &&
                (_snakeTargetAtLaunch == ulong.MaxValue ||
                tulipSnake.NetworkObjectId == _snakeTargetAtLaunch))
            { snake = tulipSnake; return true; }
            foreach (PlayerControllerB candidate in StartOfRound.Instance.allPlayerScripts)
            {
                if (candidate == null || collider != candidate.playerCollider) continue;
                // An invalid player's collider returns false, so the tongue passes through that
                // player.
                if (!ValidPlayer(candidate)) return false; player = candidate; return true;
            }
            // Other triggers, non-collider parts of players, items and enemies let the tongue pass
            // through.
            if (collider.isTrigger || collider.GetComponentInParent<PlayerControllerB>() != null || collider.GetComponentInParent<GrabbableObject>() != null || collider.GetComponentInParent<EnemyAI>() != null) return false;
            // Whatever is left stops the tongue only if its layer is in the round's
            // colliders-and-room mask.
            return (StartOfRound.Instance.collidersAndRoomMaskAndDefault & (1 << collider.gameObject.layer)) != 0;
        }
        /// <summary>
        /// Drives the jaw pose and tongue tip from the snapshot and the phase age, the same way on
        /// every peer.
        /// </summary>
        private void Present(double now)
        {
            float age = Mathf.Max(0f, (float)(now - _state.PhaseAt));
            switch (_state.Phase)
            {
                case TonguePhase.Warning:
                    {
                        // The jaw opens over the warning. At half the warning time, t is .2 and
                        // both values are .2. At the end the first is .4 and the second is capped
                        // at .8/3.
                        float t = .4f * Mathf.Clamp01(age / RaptorTuning.TongueWarningSeconds);
                        AI.PosePlayer.SampleTongue(t, Mathf.Min(t, .8f / 3f));
                        break;
                    }
                case TonguePhase.Flying:
                case TonguePhase.Contact:
                case TonguePhase.Retracting:
                case TonguePhase.Reeling:
                    AI.PosePlayer.SampleTongue(.4f, .4f);
                    // Flying grows at TongueVelocity up to the max travel, Retracting shrinks at
                    // the retract velocity, and Reeling shrinks in step with reel progress.
                    // Example: distance 4, halfway through the reel, gives a length of 2.
                    float extended = _state.Phase == TonguePhase.Flying ? Mathf.Min(RaptorTuning.TongueMaxTravel, age * RaptorTuning.TongueVelocity) :
                        _state.Phase == TonguePhase.Retracting ? Mathf.Max(0f, _state.Distance - age * RaptorTuning.TongueRetractVelocity) :
                        _state.Phase == TonguePhase.Reeling ? _state.Distance * (1f - Mathf.Clamp01(age / RaptorTuning.TonguePlayerReelSeconds)) :
                        _state.Distance;
                    _visualTip = _state.Origin + _state.Direction * extended;
                    break;
                case TonguePhase.Swallowing:
                    // Checking ClipName starts the swallow clip once instead of restarting it
                    // every frame.
                    if (AI.PosePlayer.ClipName != "Swallow_Pelican") AI.PosePlayer.Play("Swallow_Pelican", false, .05f);
                    PlayPlayerGulpIfNeeded(now);
                    PlayItemSwallowIfNeeded(now);
                    break;
                case TonguePhase.Recovering:
                    if (_state.Contact == TongueContact.Shotgun)
                    { AI.PosePlayer.Play("Idle_Loop", true, .12f); break; }
                    // Recoveries after a swallow go straight to idle. A miss, cover, interruption
                    // or unswallowed item plays the jaw closing over
                    // TongueRecoveryAnimationSeconds.
                    if (_state.Contact == TongueContact.SnareFlea ||
                        _state.Contact == TongueContact.TulipSnake ||
                        _state.Contact == TongueContact.EmptyHand ||
                        (_state.Contact == TongueContact.HeldItem && _gulped))
                    { AI.PosePlayer.Play("Idle_Loop", true, .12f); break; }
                    float t2 = Mathf.Clamp01(age / RaptorTuning.TongueRecoveryAnimationSeconds);
                    AI.PosePlayer.SampleTongue(Mathf.Lerp(.4f, 1.4f, t2), Mathf.Lerp(1.0666667f, 1.4f, t2)); break;
                // Idle and Cooldown release the tongue pose.
                default: AI.PosePlayer.ReleaseTongue(); break;
            }
        }
        /// <summary>
        /// Owner-side phase change that stamps PhaseAt, raises Revision and publishes every time.
        /// </summary>
        private void Transition(TonguePhase next)
        {
            _state.Phase = next; _state.PhaseAt = Now; _state.Revision++;
            // Cooldown or Idle ends the shot, clearing targets, proxies, pose, mesh and the
            // movement pause.
            if (next == TonguePhase.Cooldown || next == TonguePhase.Idle)
            { _warningTarget = null; _warningFleaId = ulong.MaxValue;
                _fleaTargetAtLaunch = ulong.MaxValue; _warningSnakeId = ulong.MaxValue;
                _snakeTargetAtLaunch = ulong.MaxValue;
                EndFleaVisual(); EndSnakeVisual(); AI.PosePlayer.ReleaseTongue(); Visual.Restore(); PauseMovement(false); }
            Publish();
        }
        /// <summary>
        /// Ends any shot and drops into Cooldown. Only the owner raises Revision and sends, so a
        /// non-owner's local reset is overwritten by the owner's next snapshot.
        /// </summary>
        internal void Interrupt(string reason, bool send = true)
        {
            if (!_ready) return; bool wasBusy = Busy; _warningTarget = null; _warningFleaId = ulong.MaxValue;
            _fleaTargetAtLaunch = ulong.MaxValue; _warningSnakeId = ulong.MaxValue;
            _snakeTargetAtLaunch = ulong.MaxValue;
            EndFleaVisual(); EndSnakeVisual();
            // A pending item whose gulp was already reached is kept, so TryCompletePendingItem can
            // still store it after the interruption.
            if (!_pendingItemGulpReached) ClearPendingItem(); _state.Contact = TongueContact.Interrupted; _state.EnemyId = ulong.MaxValue; _currentRecoveryCooldown = RaptorHumanTasteRules.Cooldown(AI.IsHumanTasteActive, 1f); _state.Phase = TonguePhase.Cooldown; _state.PhaseAt = Now;
            if (AI.IsOwner) _state.Revision++; AI.PosePlayer.ReleaseTongue(); Visual.Restore(); PauseMovement(false);
            // Only an interruption of a busy shot stops creature audio and logs. Interrupting
            // during Cooldown or Idle stays quiet.
            if (wasBusy) { AI.creatureSFX.Stop(); Log("interrupted: " + reason); }
            if (send && AI.IsOwner) Publish();
        }
        /// <summary>
        /// Pausing saves the agent and movement flags once and stops the agent. Unpausing restores
        /// them and calls ResumeAfterTongue.
        /// </summary>
        private void PauseMovement(bool pause)
        {
            // Non-owners never pause, but unpausing still runs for them. A missing, disabled or
            // off-mesh agent is left alone.
            if (pause && !AI.IsOwner || AI.agent == null || !AI.agent.enabled || !AI.agent.isOnNavMesh) return;
            if (pause && !_movementPaused) { _oldUpdateRotation = AI.agent.updateRotation; _oldStopped = AI.agent.isStopped; _oldMoving = AI.movingTowardsTargetPlayer; _oldDestination = AI.moveTowardsDestination; _movementPaused = true; AI.agent.isStopped = true; AI.agent.updateRotation = false; AI.movingTowardsTargetPlayer = false; AI.moveTowardsDestination = false; AI.agent.speed = 0f; }
            else if (!pause && _movementPaused) { _movementPaused = false; AI.agent.isStopped = _oldStopped; AI.agent.updateRotation = _oldUpdateRotation; AI.movingTowardsTargetPlayer = _oldMoving; AI.moveTowardsDestination = _oldDestination; AI.ResumeAfterTongue(); }
        }

        private void PlayTongueAttackIfNeeded(double now)
        {
            // Shotgun shots have no tongue attack sound.
            if (_lastTongueAttackSound == _state.Sequence ||
                _state.Contact == TongueContact.Shotgun ||
                AttackSource == null || RaptorPlugin.TongueAttackSound == null) return;
            if (_state.Phase != TonguePhase.Flying && _state.Phase != TonguePhase.Contact &&
                _state.Phase != TonguePhase.Reeling && _state.Phase != TonguePhase.Retracting &&
                _state.Phase != TonguePhase.Swallowing) return;
            // The sound plays only from .15 s before to .9 s after the warning's end, so a peer
            // that sees a shot late does not play it.
            double age = now - (_state.StartedAt + RaptorTuning.TongueWarningSeconds);
            if (age < -.15d || age > .9d) return;
            _lastTongueAttackSound = _state.Sequence;
            AttackSource.PlayOneShot(RaptorPlugin.TongueAttackSound);
        }

        /// <summary>
        /// The gulp sound plays for swallowed players, fleas and snakes, at most once per shot.
        /// </summary>
        private void PlayPlayerGulpIfNeeded(double now)
        {
            if ((_state.Contact != TongueContact.EmptyHand &&
                _state.Contact != TongueContact.SnareFlea &&
                _state.Contact != TongueContact.TulipSnake) ||
                _lastPlayerGulpSound == _state.Sequence) return;
            // Skipped when first seen more than .75 s into Swallowing, which covers peers that
            // receive the phase late.
            if (now - _state.PhaseAt > .75d) return;
            if (_state.Contact == TongueContact.EmptyHand)
            {
                PlayerControllerB player = AI.Stomach.FindPlayer(_state.PlayerId);
                // The gulp is skipped when the swallowed player is gone, dead or no longer
                // controlled.
                if (player == null || !player.isPlayerControlled || player.isPlayerDead) return;
            }
            else if (_state.EnemyId == ulong.MaxValue) return;
            AudioClip clip = RaptorPlugin.PlayerGulp;
            if (clip == null || AI.creatureSFX == null) return;
            _lastPlayerGulpSound = _state.Sequence;
            AI.creatureSFX.PlayOneShot(clip, 3f);
            RaptorPlugin.Log.LogInfo($"[PreyGulpAudio] Raptor={AI.NetworkObjectId}, contact={_state.Contact}, shot={_state.Sequence}; Swallow_Pelican start");
        }

        /// <summary>
        /// Item gulp sound, played once per shot and only within the first .75 s of Swallowing.
        /// </summary>
        private void PlayItemSwallowIfNeeded(double now)
        {
            if (_state.Contact != TongueContact.HeldItem || _state.ItemId == ulong.MaxValue ||
                _lastItemSwallowSound == _state.Sequence) return;
            if (now - _state.PhaseAt > .75d) return;
            GrabbableObject item = AI.ItemEating?.Resolve(_state.ItemId);
            if (item == null) return;
            string itemName = item.itemProperties?.itemName;
            // Pickles and the chemical jug use the bad swallow clip, and every other item uses the
            // normal clip.
            bool badSound = RaptorContainedItemRules.IsPickles(itemName) ||
                RaptorContainedItemRules.IsChemicalJug(itemName);
            AudioClip clip = badSound ? RaptorPlugin.BadItemSwallow : RaptorPlugin.ItemSwallow;
            if (clip == null || AI.creatureSFX == null) return;
            _lastItemSwallowSound = _state.Sequence;
            AI.creatureSFX.PlayOneShot(clip, 2f);
            RaptorPlugin.Log.LogInfo($"[ItemSwallowAudio] Raptor={AI.NetworkObjectId}, item={_state.ItemId}, " +
                $"shot={_state.Sequence}, bad={badSound}; Swallow_Pelican start");
        }

        /// <summary>
        /// Chirps once per shot, and only when the warning is first seen before its time is up. A
        /// peer that gets the warning late marks it done without playing.
        /// </summary>
        private void ChirpIfNeeded()
        {
            if (_state.Phase != TonguePhase.Warning || _lastChirp == _state.Sequence) return;
            _lastChirp = _state.Sequence;
            if (Now - _state.PhaseAt < RaptorTuning.TongueWarningSeconds)
            {
                // A stored air horn's warning clip replaces the normal chirp.
                AudioClip shotgunCommand = AI.ItemEating?.FindStoredAirHornWarning();
                AudioClip warning = shotgunCommand != null ? shotgunCommand : RaptorPlugin.TongueWarning;
                if (warning != null) AI.creatureSFX.PlayOneShot(warning);
            }
        }
        /// <summary>
        /// Publishes the snapshot with the current stomach roster, digested stages and pill state,
        /// and sets the next heartbeat .2 s ahead when busy or 2 s ahead otherwise.
        /// </summary>
        private void Publish()
        {
            _nextHeartbeat = Now + (Busy ? .2d : 2d); _state.Captives = AI.Stomach.Roster(); _state.DigestedStages = AI.Stomach.DigestedStages;
            _state.PillStage = AI.PillTailTransfer?.Stage ?? 0;
            _state.PillStartedAt = AI.PillTailTransfer?.StartedAt ?? 0d;
            _network?.Publish(_state);
        }
        /// <summary>
        /// Non-owners accept only a newer shot, or the same shot with a higher Revision. Older or
        /// repeated snapshots are ignored.
        /// </summary>
        internal bool AcceptSnapshot(TongueSnapshot snapshot)
        {
            if (!_ready || AI.IsOwner || snapshot.Sequence < _state.Sequence || (snapshot.Sequence == _state.Sequence && snapshot.Revision <= _state.Revision)) return false;
            _state = snapshot;
            TrackFleaVisual();
            TrackSnakeVisual();
            AI.PillTailTransfer?.Sync(snapshot.PillStage, snapshot.PillStartedAt);
            AI.Stomach.Sync(snapshot.Captives, snapshot.DigestedStages);
            // The shotgun replay runs when a Shotgun snapshot in Recovering is accepted. Because
            // of the ordering check above, each Revision is accepted once.
            if (snapshot.Contact == TongueContact.Shotgun && snapshot.Phase == TonguePhase.Recovering)
                AI.ShotgunAttack?.ReceiveShot(snapshot);
            return true;
        }
        /// <summary>
        /// Passes a digestion death to the network link, and does nothing when the link was never
        /// made or was disposed.
        /// </summary>
        internal void ReportDigestionDeath(ulong playerId)
        { _network?.ReportDigestionDeath(playerId); }
        /// <summary>
        /// Owner-only. Refreshes the captive target registry and republishes with a raised Revision
        /// so other peers accept the new roster.
        /// </summary>
        internal void PublishRosterChange()
        {
            if (!_ready || !AI.IsOwner) return;
            RaptorCaptiveTargetRegistry.Refresh(AI.Stomach); _state.Revision++; Publish();
        }
        /// <summary>
        /// Stores a gulped item once the gulp is reached. Failed attempts are retried on later
        /// Ticks until the item is stored or expires.
        /// </summary>
        private void TryCompletePendingItem()
        {
            if (!AI.IsOwner || !PendingItemFeeding || !_pendingItemGulpReached) return;
            // Death, rage, a missing gulp time or more than 4 s since the gulp drops the pending
            // item and leaves it in the game.
            if (AI.isEnemyDead || AI.IsRaging || _pendingItemGulpAt <= 0d || Now - _pendingItemGulpAt > 4d) { RaptorPlugin.Log.LogWarning($"[ItemFeeding] item {_pendingItemId} not captured before expiry; item remains in game."); ClearPendingItem(); return; }
            if (AI.ItemEating != null && AI.ItemEating.TryStoreOnGulp(_pendingItemId, _pendingFeederId)) ClearPendingItem();
        }
        /// <summary>
        /// Resets all pending item fields together so PendingItemFeeding and the gulp flag cannot
        /// disagree.
        /// </summary>
        private void ClearPendingItem()
        { _pendingItemId = _pendingFeederId = ulong.MaxValue; _pendingItemGulpReached = false; _pendingItemGulpAt = 0d; }

        /// <summary>
        /// Keeps the flea proxy matched to the snapshot. It exists only while a flea contact reels
        /// or swallows, and a different flea or shot replaces it.
        /// </summary>
        private void TrackFleaVisual()
        {
            bool shouldExist = _state.Contact == TongueContact.SnareFlea && _state.EnemyId != ulong.MaxValue &&
                (_state.Phase == TonguePhase.Reeling || _state.Phase == TonguePhase.Swallowing);
            if (_fleaVisual != null &&
                (!shouldExist || _fleaVisual.FleaId != _state.EnemyId || _fleaVisual.ShotSequence != _state.Sequence))
                EndFleaVisual();
            if (!shouldExist || _fleaVisual != null) return;
            // Non-owners resolve the flea from the id, and nothing is built if it cannot be found.
            CentipedeAI flea = RaptorSnareFleaConsumption.Resolve(AI, _state.EnemyId);
            if (flea == null) return;
            try { _fleaVisual = new RaptorSnareFleaVisual(flea, _state.Sequence); }
            catch (Exception ex) { RaptorPlugin.Log.LogWarning("[SnareFlea] cosmetic proxy failed: " + RaptorPrivacy.Error(ex)); }
        }
        private void EndFleaVisual()
        { _fleaVisual?.Dispose(); _fleaVisual = null; }

        /// <summary>
        /// Same rule as TrackFleaVisual, for the tulip snake proxy.
        /// </summary>
        private void TrackSnakeVisual()
        {
            bool shouldExist = _state.Contact == TongueContact.TulipSnake && _state.EnemyId != ulong.MaxValue &&
                (_state.Phase == TonguePhase.Reeling || _state.Phase == TonguePhase.Swallowing);
            if (_snakeVisual != null && (!shouldExist || _snakeVisual.SnakeId != _state.EnemyId ||
                _snakeVisual.ShotSequence != _state.Sequence))
                EndSnakeVisual();
            if (!shouldExist || _snakeVisual != null) return;
            FlowerSnakeEnemy snake = RaptorTulipSnakeConsumption.Resolve(AI, _state.EnemyId);
            if (snake == null) return;
            try { _snakeVisual = new RaptorTulipSnakeVisual(snake, _state.Sequence); }
            catch (Exception ex) { RaptorPlugin.Log.LogWarning("[TulipSnake] cosmetic proxy failed: " + RaptorPrivacy.Error(ex)); }
        }
        private void EndSnakeVisual()
        { _snakeVisual?.Dispose(); _snakeVisual = null; }
        /// <summary>
        /// Verbose lines are tagged with the shot Sequence, and logging happens only while
        /// VerboseAILogging is on.
        /// </summary>
        private void Log(string message)
        { if (RaptorDevConfig.VerboseAILogging.Value) RaptorPlugin.Log.LogInfo("[Tongue #" + _state.Sequence + "] " + message); }
        /// <summary>
        /// Resets the shot locally without publishing, restores a paused agent without calling
        /// ResumeAfterTongue, then disposes the network link and marks the component not ready.
        /// </summary>
        private void OnDisable()
        {
            if (_ready)
            {
                ClearPendingItem(); _warningTarget = null; _warningFleaId = ulong.MaxValue; _fleaTargetAtLaunch = ulong.MaxValue;
                _warningSnakeId = ulong.MaxValue; _snakeTargetAtLaunch = ulong.MaxValue;
                EndFleaVisual(); EndSnakeVisual();
                _state.Phase = TonguePhase.Idle;
                // AI and Visual are null-checked here, unlike elsewhere, so teardown also works
                // when references are already gone.
                if (AI != null && AI.PosePlayer != null) AI.PosePlayer.ReleaseTongue(); if (Visual != null) Visual.Restore();
                if (_movementPaused && AI != null && AI.agent != null && AI.agent.enabled && AI.agent.isOnNavMesh) { AI.agent.isStopped = _oldStopped; AI.agent.updateRotation = _oldUpdateRotation; AI.movingTowardsTargetPlayer = _oldMoving; AI.moveTowardsDestination = _oldDestination; }
                _movementPaused = false;
            }
            // Proxies are ended again outside the ready check, so ones built before a failed setup
            // are also disposed.
            EndFleaVisual();
            EndSnakeVisual();
            _network?.Dispose(); _network = null; _ready = false;
        }
    }
}
