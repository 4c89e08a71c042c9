/*
 * Watches the ship's normal teleporters and, when a beam targets a player held in a living
 * Raptor's stomach, decides whether the beam carries the player out or moves the Raptor to the
 * ship instead. Each frame, Pump scans the teleporters for beam signals (a reflected coroutine
 * field, the cooldown value and the button state), passes them to a per-teleporter watcher, and
 * routes new beams to OnNormalButton. The server rolls the outcome, stores a Decision and
 * broadcasts it over a named message; clients rebuild the same Decision from that packet. Every
 * peer then times its own Decision list against the beam start, cancelling the vanilla coroutine,
 * arming the belly effect, guarding extraction and finally completing the outcome. Digestion
 * notices use the same channel with a different first byte, relayed from the Raptor's owner
 * through the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using GameNetcodeStuff;

namespace LethalRaptor
{
    /// <summary>
    /// Runs as one hidden, persistent instance created by Install. All of its state is per peer:
    /// each machine keeps its own decisions and timers, and only the Decision packets keep them in
    /// agreement.
    /// </summary>
    public sealed class RaptorTeleporterBridge : MonoBehaviour
    {
        /// <summary>
        /// One pending outcome for a teleporter beam whose target is swallowed. Teleporter and
        /// Raptor hold NetworkObjectIds, while Victim holds a playerClientId. The bool flags only
        /// ever go from false to true, except WarpRaptor.
        /// </summary>
        private sealed class Decision
        {
            public ulong Teleporter;
            public ulong Victim;
            public ulong Raptor;
            /// <summary>
            /// True means the Raptor is moved and the victim stays inside. CompleteDecision can
            /// still clear it when the Raptor is truck-resting at completion.
            /// </summary>
            public bool WarpRaptor;
            /// <summary>
            /// Time.time of the beam start. Every delay, guard, completion and pruning check
            /// measures the age from this value.
            /// </summary>
            public float BeamStartedAt;
            public bool BeamCancelled;
            public bool GuardApplied;
            public bool Resolved;
            public bool BellyBeamArmed;
        }
        private static RaptorTeleporterBridge _instance;
        /// <summary>
        /// Both packet kinds share this channel name, so every peer must register the identical
        /// string to receive them.
        /// </summary>
        private const string Channel = "LethalRaptor.Teleporter.v2";
        /// <summary>
        /// The first byte selects the packet kind. OnMessage also checks the length, which is 26
        /// bytes for a decision and 17 for digestion.
        /// </summary>
        private const byte DecisionPacket = 169;
        private const byte DigestionPacket = 217;
        /// <summary>
        /// A second beam signal from the same teleporter within this many seconds of the recorded
        /// start counts as the same press.
        /// </summary>
        private const float DuplicateButtonSeconds = 0.7f;
        /// <summary>
        /// Looked up once by reflection because the field is not public. It is null if the field
        /// does not exist, and then only the cooldown and button signals can reveal a beam.
        /// </summary>
        private static readonly System.Reflection.FieldInfo BeamCoroutineField =
            typeof(ShipTeleporter).GetField(
                "beamUpPlayerCoroutine",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Public);
        private static readonly System.Reflection.FieldInfo CooldownField =
            typeof(ShipTeleporter).GetField(
                "cooldownTime",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Public);
        /// <summary>
        /// Entries stay here after they resolve until they age past DecisionLifetimeSeconds.
        /// Resolved entries are skipped by the tick but still count in the client-side duplicate
        /// check.
        /// </summary>
        private readonly List<Decision> _decisions = new List<Decision>();
        /// <summary>
        /// Maps a teleporter id to the Time.time of its last accepted press. Clients also record
        /// presses here so an incoming server decision can be backdated to the local beam start.
        /// </summary>
        private readonly Dictionary<ulong, float> _beamStarts = new Dictionary<ulong, float>();
        /// <summary>
        /// One watcher per normal teleporter, keyed by network id, so signal history persists
        /// between scans. The map is cleared whenever the network session changes.
        /// </summary>
        private readonly Dictionary<ulong, RaptorTeleporterBeamWatcher> _beamWatchers =
            new Dictionary<ulong, RaptorTeleporterBeamWatcher>();
        /// <summary>
        /// The frame guard lets both Update and the dev-controller hook call Pump, while the work
        /// still runs only once per frame.
        /// </summary>
        private int _lastPumpFrame = -1;
        private string _lastPumpSource = "none";

        private NetworkManager _network;
        private bool _reportedNetworkReady;
        private bool _reportedFirstTick;
        private bool _reportedMissingBeamField;
        private bool _reportedBeamReadFailure;
        private bool _reportedCooldownReadFailure;
        /// <summary>
        /// Game-time throttle for the teleporter scan, which searches the scene with
        /// FindObjectsOfType.
        /// </summary>
        private float _nextBeamObservationAt;
        private float _nextHeartbeatAt;
        private int _pumpFrames;
        private float _nextPumpErrorLogAt;

        /// <summary>
        /// Idempotent: returns at once when an instance exists. HideAndDontSave together with
        /// DontDestroyOnLoad keeps the host object alive and out of the hierarchy across scene
        /// loads.
        /// </summary>
        internal static void Install()
        {
            if (_instance != null)
            {
                return;
            }
            var host = new GameObject("LethalRaptorTeleporterBridge");
            host.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(host);
            host.SetActive(true);
            _instance = host.AddComponent<RaptorTeleporterBridge>();
            RaptorPlugin.Log.LogInfo(
                "[Teleporter] Observer installed: " +
                $"activeSelf={host.activeSelf}, activeInHierarchy={host.activeInHierarchy}, " +
                $"scene='{host.scene.name}', componentEnabled={_instance.enabled}; " +
                $"coroutineField={BeamCoroutineField != null}, cooldownField={CooldownField != null}. " +
                "Vanilla inverse teleporter unaffected.");
        }

        private void Awake()
        {
            RaptorPlugin.Log.LogInfo("[Teleporter] Observer Awake.");
        }

        private void OnEnable()
        {
            // Schedules the first heartbeat 12 real seconds after the component is enabled.
            _nextHeartbeatAt = Time.realtimeSinceStartup + 12f;
            RaptorPlugin.Log.LogInfo(
                $"[Teleporter] Live-beam observer ACTIVE: enabled={enabled}, " +
                $"active={gameObject.activeInHierarchy}, scene='{gameObject.scene.name}'.");
        }

        private void Start()
        {
            RaptorPlugin.Log.LogInfo("[Teleporter] Observer Start completed.");
        }

        private void OnDisable()
        {
            RaptorPlugin.Log.LogWarning("[Teleporter] Observer DISABLED.");
        }

        private void Update()
        {
            try
            {
                Pump("bridge-update");
            }
            catch (Exception error)
            {
                ReportPumpFailure(error);
            }
        }

        /// <summary>
        /// A second entry point into the same tick. Because Pump returns early once the frame has
        /// been pumped, calling this and Update in the same frame does the work only once.
        /// </summary>
        internal static void PumpFromDevController()
        {
            if (_instance != null)
            {
                try
                {
                    _instance.Pump("dev-controller-update");
                }
                catch (Exception error)
                {
                    _instance.ReportPumpFailure(error);
                }
            }
        }

        /// <summary>
        /// Logs at most one tick failure every 8 real seconds, so an exception that repeats every
        /// frame does not flood the log.
        /// </summary>
        private void ReportPumpFailure(Exception error)
        {
            if (Time.realtimeSinceStartup < _nextPumpErrorLogAt)
            {
                return;
            }
            _nextPumpErrorLogAt = Time.realtimeSinceStartup + 8f;
            RaptorPlugin.Log.LogError(
                $"[Teleporter] Observer tick failed (throttled): {RaptorPrivacy.Error(error)}");
        }

        /// <summary>
        /// Order matters here. EnsureNetwork runs first so the scan and decisions see the current
        /// session; it may clear all state. The scan then runs at most every 0.05 s of game time,
        /// decisions advance every frame, and old entries are pruned last.
        /// </summary>
        private void Pump(string source)
        {
            if (_lastPumpFrame == Time.frameCount)
            {
                return;
            }
            _lastPumpFrame = Time.frameCount;
            _lastPumpSource = source;
            _pumpFrames++;
            if (!_reportedFirstTick)
            {
                _reportedFirstTick = true;
                RaptorPlugin.Log.LogInfo(
                    $"[Teleporter] First observer tick: source={source}, " +
                    $"frame={Time.frameCount}, timeScale={Time.timeScale:F2}.");
            }
            EnsureNetwork();
            // Decision timing uses scaled game time, while heartbeat and error throttles use real
            // time.
            float now = Time.time;
            if (now >= _nextBeamObservationAt)
            {
                _nextBeamObservationAt = now + 0.05f;
                try
                {
                    ObserveLiveBeams(now);
                }
                catch (Exception error)
                {
                    RaptorPlugin.Log.LogError(
                        $"[Teleporter] Observer scan failed: {RaptorPrivacy.Error(error)}");
                }
            }
            if (Time.realtimeSinceStartup >= _nextHeartbeatAt)
            {
                _nextHeartbeatAt = Time.realtimeSinceStartup + 12f;
                NetworkManager network = NetworkManager.Singleton;
                RaptorPlugin.Log.LogInfo(
                    $"[Teleporter] Observer heartbeat: frames={_pumpFrames}, " +
                    $"source={_lastPumpSource}, networkSingleton={network != null}, " +
                    $"listening={network != null && network.IsListening}, " +
                    $"messageHandlerReady={_network != null}, normalTeleporters={_beamWatchers.Count}, " +
                    $"pendingDecisions={_decisions.Count}.");
            }
            foreach (var d in _decisions)
            {
                if (d.Resolved)
                {
                    continue;
                }
                // Retried every frame, because the Raptor or its ItemEffects may not be found yet
                // when the decision is created.
                TryArmBellyBeam(d);
                ShipTeleporter teleporter = FindTeleporter(d.Teleporter);
                if (teleporter == null)
                {
                    continue;
                }
                // During the delay window the cancel is repeated each frame. A vanilla coroutine
                // that starts after the decision, such as a client's local beam starting late, is
                // therefore also stopped. CancelVanillaBeam does nothing when no coroutine exists.
                if (d.WarpRaptor)
                {
                    if (now - d.BeamStartedAt < RaptorTeleporterRules.BeamDelaySeconds)
                    {
                        CancelVanillaBeam(teleporter, d);
                    }
                }
                else if (!d.GuardApplied &&
                    RaptorTeleporterRules.ShouldGuardExtraction(now - d.BeamStartedAt))
                {
                    RaptorAI guarded = FindRaptor(d.Raptor);
                    if (guarded != null)
                    {
                        guarded.Stomach.ExpectTeleporterExtraction(d.Victim);
                        d.GuardApplied = true;
                        RaptorPlugin.Log.LogInfo(
                            $"[Teleporter] Guard active: victim={d.Victim} " +
                            $"Raptor={d.Raptor}; native beam nearing completion.");
                    }
                }
                // CompleteDecision can return without resolving when the Raptor is missing, so
                // completion is retried each frame until the decision is pruned.
                if (RaptorTeleporterRules.BeamHasCompleted(now - d.BeamStartedAt))
                {
                    CompleteDecision(d, teleporter);
                }
            }
            // Pruning uses age alone. An unresolved decision older than the lifetime is dropped
            // without any outcome.
            _decisions.RemoveAll(d => now - d.BeamStartedAt > RaptorTeleporterRules.DecisionLifetimeSeconds);
            // ToArray copies the stale keys first, because removing from a Dictionary while
            // enumerating it throws.
            foreach (ulong stale in _beamStarts.Where(p => now - p.Value > RaptorTeleporterRules.DecisionLifetimeSeconds)
                .Select(p => p.Key).ToArray())
            {
                _beamStarts.Remove(stale);
            }
        }

        private void OnDestroy()
        {
            if (_network != null && _network.CustomMessagingManager != null)
            {
                _network.CustomMessagingManager
                    .UnregisterNamedMessageHandler(Channel);
            }
            _network = null;
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// There are four cases. A ready manager that is already registered changes nothing, and a
        /// non-ready manager with nothing registered also changes nothing. Any other case (the
        /// session was lost, or a different manager appeared) unregisters the old handler and
        /// clears every per-session collection, then registers on the new manager if it is ready.
        /// For example, leaving a session makes IsListening false, which drops the handler and
        /// decisions; the next session's manager gets a fresh registration.
        /// </summary>
        private void EnsureNetwork()
        {
            NetworkManager network = NetworkManager.Singleton;
            bool ready = network != null && network.IsListening &&
                network.CustomMessagingManager != null;
            if (ready && network == _network)
            {
                return;
            }
            if (!ready && _network == null)
            {
                return;
            }
            if (_network != null && _network.CustomMessagingManager != null)
            {
                _network.CustomMessagingManager
                    .UnregisterNamedMessageHandler(Channel);
                RaptorPlugin.Log.LogInfo(
                    "[Teleporter] Previous named-message handler unregistered.");
            }
            _network = null;
            _decisions.Clear();
            _beamStarts.Clear();
            _beamWatchers.Clear();
            // Resetting these makes the next Pump rescan at once and log the scan summary again
            // for the new session.
            _nextBeamObservationAt = 0f;
            _reportedNetworkReady = false;
            if (!ready)
            {
                return;
            }
            NetworkManager registeredNetwork = network;
            registeredNetwork.CustomMessagingManager.RegisterNamedMessageHandler(
                Channel, OnMessage);
            _network = registeredNetwork;
            RaptorPlugin.Log.LogInfo(
                "[Teleporter] Named-message handler ACTIVE: " +
                $"server={registeredNetwork.IsServer}, host={registeredNetwork.IsHost}, " +
                $"listening={registeredNetwork.IsListening}.");
        }

        /// <summary>
        /// Inverse and unspawned teleporters are skipped. For each remaining teleporter, the three
        /// raw signals go to its watcher, which decides whether they show a new beam; a new beam is
        /// then routed to OnNormalButton.
        /// </summary>
        private void ObserveLiveBeams(float now)
        {
            ShipTeleporter[] teleporters = FindObjectsOfType<ShipTeleporter>();
            if (!_reportedNetworkReady)
            {
                _reportedNetworkReady = true;
                RaptorPlugin.Log.LogInfo(
                    $"[Teleporter] Observer scanning: teleporters={teleporters.Length}, " +
                    $"networkReady={_network != null}, " +
                    $"coroutineField={BeamCoroutineField != null}, " +
                    $"cooldownField={CooldownField != null}.");
            }
            if (BeamCoroutineField == null && !_reportedMissingBeamField)
            {
                _reportedMissingBeamField = true;
                RaptorPlugin.Log.LogWarning(
                    "[Teleporter] Coroutine field absent; cooldown/button signals remain active.");
            }
            foreach (ShipTeleporter teleporter in teleporters)
            {
                if (teleporter == null || teleporter.isInverseTeleporter ||
                    !teleporter.IsSpawned)
                {
                    continue;
                }
                ulong networkId = teleporter.NetworkObjectId;
                Coroutine beam = GetVanillaBeam(teleporter);
                float cooldown = GetCooldown(teleporter);
                bool? buttonInteractable = GetButtonInteractable(teleporter);
                if (!_beamWatchers.TryGetValue(
                    networkId, out RaptorTeleporterBeamWatcher watcher))
                {
                    _beamWatchers.Add(
                        networkId, watcher = new RaptorTeleporterBeamWatcher());
                    RaptorPlugin.Log.LogInfo(
                        $"[Teleporter] Monitoring normal teleporter={networkId}, " +
                        $"spawned={teleporter.IsSpawned}, cooldown={cooldown:F2}, " +
                        $"coroutinePresent={beam != null}, buttonInteractable={buttonInteractable}, " +
                        $"server={_network != null && _network.IsServer}.");
                }
                RaptorTeleporterBeamSignals signals =
                    watcher.ObserveSignals(beam, cooldown, buttonInteractable, now);
                if (signals != RaptorTeleporterBeamSignals.None)
                {
                    RaptorPlugin.Log.LogInfo(
                        $"[Teleporter] NATIVE BEAM detected: " +
                        $"signals={signals}, teleporter={networkId}, cooldown={cooldown:F2}, " +
                        $"buttonInteractable={buttonInteractable}, hasCoroutine={beam != null}, " +
                        $"networkReady={_network != null}.");
                    // Without messaging, no decision could be shared, so the beam is left to
                    // vanilla behaviour and only logged.
                    if (_network == null)
                    {
                        RaptorPlugin.Log.LogWarning(
                            "[Teleporter] Beam detected but network messaging is not yet ready; not changing vanilla behavior.");
                        continue;
                    }
                    // The catch keeps one teleporter's failure from stopping the scan of the rest.
                    try
                    {
                        OnNormalButton(teleporter);
                    }
                    catch (Exception error)
                    {
                        RaptorPlugin.Log.LogError(
                            "[Teleporter] Native beam callback failed; vanilla remains active: " +
                            RaptorPrivacy.Error(error));
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the field is missing, when it holds no Coroutine, or when the read
        /// throws. A read failure is logged only once per instance.
        /// </summary>
        private static Coroutine GetVanillaBeam(ShipTeleporter teleporter)
        {
            if (BeamCoroutineField == null)
            {
                return null;
            }
            try
            {
                return BeamCoroutineField.GetValue(teleporter) as Coroutine;
            }
            catch (Exception error)
            {
                if (_instance != null && !_instance._reportedBeamReadFailure)
                {
                    _instance._reportedBeamReadFailure = true;
                    RaptorPlugin.Log.LogWarning(
                        "[Teleporter] beamUpPlayerCoroutine read failed: " +
                        RaptorPrivacy.Error(error));
                }
                return null;
            }
        }

        /// <summary>
        /// Returns NaN when the field is missing, holds something other than a float, or cannot be
        /// read. Every ordered comparison against NaN is false.
        /// </summary>
        private static float GetCooldown(ShipTeleporter teleporter)
        {
            try
            {
                return CooldownField?.GetValue(teleporter) is float value
                    ? value
                    : float.NaN;
            }
            catch (Exception error)
            {
                if (_instance != null && !_instance._reportedCooldownReadFailure)
                {
                    _instance._reportedCooldownReadFailure = true;
                    RaptorPlugin.Log.LogWarning(
                        "[Teleporter] cooldownTime read failed: " +
                        RaptorPrivacy.Error(error));
                }
                return float.NaN;
            }
        }

        /// <summary>
        /// Returns null when there is no button trigger or when reading it throws, so the caller
        /// can tell "unknown" apart from false.
        /// </summary>
        private static bool? GetButtonInteractable(ShipTeleporter teleporter)
        {
            try
            {
                return teleporter.buttonTrigger != null
                    ? teleporter.buttonTrigger.interactable
                    : (bool?)null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Called on both server and clients. The server creates decisions, while a client only
        /// realigns or cancels against decisions already received from the server.
        /// </summary>
        private void OnNormalButton(ShipTeleporter teleporter)
        {
            if (teleporter == null || teleporter.isInverseTeleporter)
            {
                return;
            }
            EnsureNetwork();
            if (_network == null || !_network.IsListening ||
                StartOfRound.Instance == null || StartOfRound.Instance.shipIsLeaving)
            {
                return;
            }
            ulong teleportId = teleporter.NetworkObjectId;
            float now = Time.time;
            // Example: if a press was recorded at 10.0 and another signal arrives at 10.4, the gap
            // of 0.4 is under 0.7, so the signal is treated as the same press. It only re-cancels
            // an existing Raptor-outcome decision. A signal at 10.8 counts as a new press.
            if (_beamStarts.TryGetValue(teleportId, out float started) &&
                now - started < DuplicateButtonSeconds)
            {
                Decision selected = _decisions.FirstOrDefault(d =>
                    d.Teleporter == teleportId && d.WarpRaptor && !d.Resolved);
                if (selected != null)
                {
                    CancelVanillaBeam(teleporter, selected);
                }
                return;
            }
            // Recorded before any decision checks, on clients too. OnMessage reads this time to
            // backdate a decision packet that arrives after the local beam started.
            _beamStarts[teleportId] = now;
            var target = StartOfRound.Instance.mapScreen != null
                ? StartOfRound.Instance.mapScreen.targetedPlayer
                : null;
            RaptorAI captor = target != null ? FindCaptor(target.playerClientId) : null;
            RaptorPlugin.Log.LogInfo(
                $"[Teleporter] NATIVE TARGET: server={_network.IsServer}, " +
                $"teleporter={teleportId}, target={(target != null ? target.playerClientId.ToString() : "null")}, " +
                "captor=" + (captor != null ? captor.NetworkObjectId.ToString() : "none") + ", " +
                $"beamStarted={GetVanillaBeam(teleporter) != null}.");
            // If the server's decision already arrived, its start is moved to this local press so
            // the client's timers follow its own beam. A Raptor outcome also stops the local
            // coroutine.
            if (!_network.IsServer)
            {
                Decision local = _decisions.FirstOrDefault(d =>
                    d.Teleporter == teleportId && !d.Resolved);
                if (local != null)
                {
                    local.BeamStartedAt = now;
                    if (local.WarpRaptor)
                    {
                        CancelVanillaBeam(teleporter, local);
                    }
                }
                return;
            }
            // The server only decides when the targeted player is alive and a living Raptor
            // reports that player as swallowed. Otherwise the vanilla beam runs untouched.
            if (target == null || target.isPlayerDead || captor == null ||
                !captor.Stomach.IsSwallowed(target.playerClientId))
            {
                return;
            }
            // Allows at most one unresolved decision per teleporter.
            if (_decisions.Any(d => d.Teleporter == teleportId && !d.Resolved))
            {
                return;
            }
            var decision = new Decision
            {
                Teleporter = teleportId,
                Victim = target.playerClientId,
                Raptor = captor.NetworkObjectId,
                WarpRaptor = RaptorTeleporterRules.TeleportRaptor(
                    UnityEngine.Random.Range(0, RaptorTeleporterRules.RandomOutcomes), captor.IsTruckResting),
                BeamStartedAt = now
            };
            _decisions.Add(decision);
            RaptorPlugin.Log.LogInfo(
                $"[Teleporter] SERVER DECISION: victim={decision.Victim}, " +
                $"Raptor={decision.Raptor}, outcome={(decision.WarpRaptor ? "RAPTOR (25%)" : captor.IsTruckResting ? "PLAYER (TRUCK LOCK)" : "PLAYER (75%)")}; " +
                "3-second beam timer started.");
            // The decision is broadcast before the local effects, so clients receive it as early
            // as possible.
            BroadcastDecision(decision);
            TryArmBellyBeam(decision);
            if (decision.WarpRaptor)
            {
                CancelVanillaBeam(teleporter, decision);
            }
        }

        /// <summary>
        /// The effect lasts until BeamStartedAt plus BeamDelaySeconds. Nothing is done once that
        /// time has passed, and the latch is set only when ShowTeleporterBeamUntil reports success,
        /// so failed attempts are retried on later frames.
        /// </summary>
        private static void TryArmBellyBeam(Decision decision)
        {
            if (decision.BellyBeamArmed)
            {
                return;
            }
            RaptorAI raptor = FindRaptor(decision.Raptor);
            if (raptor == null || raptor.ItemEffects == null)
            {
                return;
            }
            float revealUntil = decision.BeamStartedAt + RaptorTeleporterRules.BeamDelaySeconds;
            if (Time.time >= revealUntil)
            {
                return;
            }
            if (!raptor.ItemEffects.ShowTeleporterBeamUntil(revealUntil))
            {
                return;
            }
            decision.BellyBeamArmed = true;
            RaptorPlugin.Log.LogInfo(
                "[TeleporterVFX] Blue belly beam armed: " +
                $"Raptor={decision.Raptor}, victim={decision.Victim}, " +
                $"outcome={(decision.WarpRaptor ? "RAPTOR" : "PLAYER")}, " +
                $"remaining={revealUntil - Time.time:F2}s.");
        }

        /// <summary>
        /// Returns the first living Raptor whose stomach holds the victim, or null if none does.
        /// </summary>
        private static RaptorAI FindCaptor(ulong victim)
        {
            foreach (RaptorAI ai in FindObjectsOfType<RaptorAI>())
            {
                if (ai != null && !ai.isEnemyDead && ai.Stomach != null &&
                    ai.Stomach.IsSwallowed(victim))
                {
                    return ai;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null for a dead Raptor as well as a missing one, so decisions about a dead
        /// Raptor cannot complete.
        /// </summary>
        private static RaptorAI FindRaptor(ulong networkId)
        {
            foreach (RaptorAI ai in FindObjectsOfType<RaptorAI>())
            {
                if (ai != null && ai.NetworkObjectId == networkId && !ai.isEnemyDead)
                {
                    return ai;
                }
            }
            return null;
        }

        /// <summary>
        /// Excludes inverse teleporters even when the id matches.
        /// </summary>
        private static ShipTeleporter FindTeleporter(ulong networkId)
        {
            foreach (ShipTeleporter teleporter in FindObjectsOfType<ShipTeleporter>())
            {
                if (teleporter != null && teleporter.NetworkObjectId == networkId &&
                    !teleporter.isInverseTeleporter)
                {
                    return teleporter;
                }
            }
            return null;
        }

        /// <summary>
        /// Nulling the field after StopCoroutine makes later reads by GetVanillaBeam and the
        /// watcher see no beam. The log is written only once per decision, however often this runs.
        /// </summary>
        private static void CancelVanillaBeam(ShipTeleporter teleporter, Decision decision)
        {
            Coroutine beam = GetVanillaBeam(teleporter);
            if (beam == null)
            {
                return;
            }
            teleporter.StopCoroutine(beam);
            BeamCoroutineField?.SetValue(teleporter, null);
            if (!decision.BeamCancelled)
            {
                decision.BeamCancelled = true;
                RaptorPlugin.Log.LogInfo(
                    $"[Teleporter] Raptor outcome: cancelled vanilla " +
                    $"player-teleport coroutine for victim={decision.Victim}; belly stays occupied.");
            }
        }

        /// <summary>
        /// Linear search of the round's player scripts by client id. Returns null when no round
        /// exists.
        /// </summary>
        private static PlayerControllerB FindPlayer(ulong id)
        {
            if (StartOfRound.Instance == null)
            {
                return null;
            }
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player != null && player.playerClientId == id)
                {
                    return player;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs independently on every peer that holds the decision. A missing Raptor leaves the
        /// decision unresolved so it is retried. A leaving ship resolves it with no effect. A
        /// truck-resting Raptor turns a pending warp into a player extraction.
        /// </summary>
        private void CompleteDecision(Decision decision, ShipTeleporter teleporter)
        {
            RaptorAI ai = FindRaptor(decision.Raptor);
            if (ai == null)
            {
                RaptorPlugin.Log.LogWarning(
                    $"[Teleporter] Beam finished but Raptor={decision.Raptor} " +
                    "not yet available; retrying within decision window.");
                return;
            }
            if (StartOfRound.Instance == null || StartOfRound.Instance.shipIsLeaving)
            {
                decision.Resolved = true;
                RaptorPlugin.Log.LogWarning(
                    "[Teleporter] Outcome cancelled because round/ship is shutting down.");
                return;
            }
            if (decision.WarpRaptor && ai.IsTruckResting)
            {
                decision.WarpRaptor = false;
                RaptorPlugin.Log.LogInfo(
                    "[Teleporter] truck-rest lock overrode pending Raptor warp " +
                    $"Raptor={ai.NetworkObjectId}; extracting player {decision.Victim} instead");
            }
            // Only the owner moves the Raptor, and only while the victim is still inside.
            // Non-owners just update their outdoor state. The decision resolves either way.
            if (decision.WarpRaptor)
            {
                if (ai.IsOwner && ai.Stomach.IsSwallowed(decision.Victim))
                {
                    ai.TransferToShip(teleporter.teleporterPosition);
                }
                else if (!ai.IsOwner)
                {
                    ai.MarkOutdoorAfterShipTeleport();
                }
                decision.Resolved = true;
                RaptorPlugin.Log.LogInfo(
                    $"[Teleporter] Raptor beam COMPLETE: Raptor={decision.Raptor}, " +
                    $"ownerMoved={ai.IsOwner}, victimStillInside={ai.Stomach.IsSwallowed(decision.Victim)}.");
                return;
            }
            // Called again even if the guard step ran earlier, so the extraction is expected on
            // peers where the guard was never reached before completion.
            ai.Stomach.ExpectTeleporterExtraction(decision.Victim);
            ai.Stomach.CompleteTeleporterExtractionLocally(decision.Victim);
            PlayerControllerB local = StartOfRound.Instance.localPlayerController;
            // TeleportPlayer acts on the local controller, so only the victim's own machine moves
            // the player to the ship.
            bool localVictim = local != null &&
                local.playerClientId == decision.Victim && !local.isPlayerDead;
            if (localVictim && teleporter.teleporterPosition != null)
            {
                // These location flags are set before the teleport so the arriving player counts
                // as inside the ship.
                local.isInsideFactory = false;
                local.isInElevator = true;
                local.isInHangarShipRoom = true;
                local.TeleportPlayer(teleporter.teleporterPosition.position, true, 160f, false, true);
                RaptorPlugin.Log.LogInfo(
                    $"[Teleporter] PLAYER ARRIVED: victim={decision.Victim}, " +
                    $"shipPosition={local.transform.position}; local capture restored.");
            }
            // The && short-circuit means a non-owner never calls ReleaseTeleportedPlayer and
            // always reports false.
            bool ownerReleased = ai.IsOwner && ai.Stomach.ReleaseTeleportedPlayer(decision.Victim);
            decision.Resolved = true;
            RaptorPlugin.Log.LogInfo(
                $"[Teleporter] Player beam COMPLETE: victim={decision.Victim}, " +
                $"localVictim={localVictim}, ownerReleased={ownerReleased}, " +
                $"remainingLiving={ai.Stomach.LivingOccupants}; no Rage/Hunt/regurgitation triggered.");
        }

        /// <summary>
        /// Layout is 26 bytes: [0] DecisionPacket, [1..8] teleporter id, [9..16] victim id,
        /// [17..24] Raptor id, [25] 1 for a Raptor warp or 0 for a player extraction. OnMessage
        /// reads the same offsets with BitConverter.
        /// </summary>
        private void BroadcastDecision(Decision selected)
        {
            if (_network == null || !_network.IsServer)
            {
                return;
            }
            byte[] data = new byte[26];
            data[0] = DecisionPacket;
            Buffer.BlockCopy(BitConverter.GetBytes(selected.Teleporter), 0, data, 1, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(selected.Victim), 0, data, 9, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(selected.Raptor), 0, data, 17, 8);
            data[25] = (byte)(selected.WarpRaptor ? 1 : 0);
            SendToPeers(data);
        }

        /// <summary>
        /// The server sends to every connected client except its own id, while a client sends only
        /// to the server. The Temp-allocated writer is disposed by the using block after all sends.
        /// </summary>
        private void SendToPeers(byte[] data)
        {
            if (_network == null || !_network.IsListening)
            {
                return;
            }
            using (var writer = new FastBufferWriter(data.Length, Unity.Collections.Allocator.Temp))
            {
                foreach (byte value in data)
                {
                    writer.WriteByteSafe(value);
                }
                if (_network.IsServer)
                {
                    foreach (ulong peer in _network.ConnectedClientsIds)
                    {
                        if (peer != NetworkManager.ServerClientId)
                        {
                            _network.CustomMessagingManager
                                .SendNamedMessage(Channel, peer, writer);
                        }
                    }
                }
                else
                {
                    _network.CustomMessagingManager
                        .SendNamedMessage(Channel, NetworkManager.ServerClientId, writer);
                }
            }
        }

        /// <summary>
        /// Only the Raptor's owner reports. It suppresses the body locally, then sends a 17-byte
        /// packet: [0] DigestionPacket, [1..8] Raptor id, [9..16] victim id. An owning server sends
        /// straight to clients, while an owning client sends to the server, which relays it.
        /// </summary>
        internal static void NotifyDigested(RaptorAI raptor, ulong victimId)
        {
            if (raptor == null || !raptor.IsOwner || _instance == null)
            {
                return;
            }
            _instance.EnsureNetwork();
            raptor.Stomach.SuppressDigestedBody(victimId);
            byte[] data = new byte[17];
            data[0] = DigestionPacket;
            Buffer.BlockCopy(BitConverter.GetBytes(raptor.NetworkObjectId), 0, data, 1, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(victimId), 0, data, 9, 8);
            _instance.SendToPeers(data);
        }

        /// <summary>
        /// Any payload that is not exactly 26 or 17 bytes long is ignored before the bytes are
        /// copied.
        /// </summary>
        private void OnMessage(ulong sender, FastBufferReader reader)
        {
            if (_network == null || !_network.IsListening)
            {
                return;
            }
            int remaining = reader.Length - reader.Position;
            if (remaining != 26 && remaining != 17)
            {
                return;
            }
            byte[] data = new byte[remaining];
            for (int i = 0; i < remaining; i++)
            {
                reader.ReadByteSafe(out data[i]);
            }
            byte packet = data[0];
            // A decision is accepted only on a client, only from the server, and only with a warp
            // flag of 0 or 1.
            if (packet == DecisionPacket && remaining == 26 && !_network.IsServer &&
                sender == NetworkManager.ServerClientId && data[25] <= 1)
            {
                ulong tel = BitConverter.ToUInt64(data, 1);
                ulong victim = BitConverter.ToUInt64(data, 9);
                ulong raptor = BitConverter.ToUInt64(data, 17);
                float now = Time.time;
                // Drops a repeat: a decision for the same teleporter and victim that started less
                // than 0.7 s ago.
                if (_decisions.Any(d => d.Teleporter == tel && d.Victim == victim &&
                    now - d.BeamStartedAt < DuplicateButtonSeconds))
                {
                    return;
                }
                // A local press within the last 2 s becomes the start time, so the timers follow
                // the local beam. Example: a press at 20.0 and a packet at 20.3 give a start of
                // 20.0 and a beam age of 0.30 s. Without a recent press, the start is now.
                float start = _beamStarts.TryGetValue(tel, out float known) &&
                    now - known < 2f ? known : now;
                Decision decision = new Decision
                {
                    Teleporter = tel,
                    Victim = victim,
                    Raptor = raptor,
                    WarpRaptor = data[25] == 1,
                    BeamStartedAt = start
                };
                _decisions.Add(decision);
                TryArmBellyBeam(decision);
                RaptorPlugin.Log.LogInfo(
                    $"[Teleporter] CLIENT DECISION: victim={victim}, " +
                    $"Raptor={raptor}, outcome={(decision.WarpRaptor ? "RAPTOR" : "PLAYER")}, " +
                    $"beamAge={now - start:F2}s.");
                ShipTeleporter teleporter = FindTeleporter(tel);
                if (decision.WarpRaptor && teleporter != null)
                {
                    CancelVanillaBeam(teleporter, decision);
                }
            }
            else if (packet == DigestionPacket && remaining == 17)
            {
                ulong raptorId = BitConverter.ToUInt64(data, 1);
                ulong victim = BitConverter.ToUInt64(data, 9);
                RaptorAI raptor = FindRaptor(raptorId);
                if (raptor == null)
                {
                    return;
                }
                // The server accepts a digestion notice only from the Raptor's owner. It applies
                // the notice, then relays the unchanged bytes to every client.
                if (_network.IsServer)
                {
                    if (sender != raptor.OwnerClientId)
                    {
                        return;
                    }
                    raptor.Stomach.SuppressDigestedBody(victim);
                    SendToPeers(data);
                }
                else if (sender == NetworkManager.ServerClientId)
                {
                    raptor.Stomach.SuppressDigestedBody(victim);
                }
            }
        }
    }
}
