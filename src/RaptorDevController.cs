/*
 * Binds the mod's configuration entries and installs one persistent controller object whose
 * per-frame Update pumps the teleporter bridge and captive-target registry, then logs prefab
 * validity once the network manager, round manager and host facility entry each become available.
 * RaptorDevConfig.Bind has to run before any of its entry properties are read, because they stay
 * null until then. Install creates the carrier at most once, guarded by a static instance field.
 * The test-spawn path is reached only through Update's hotkey check, which is gated by
 * TestHotkeysEnabled.
 */
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Extras;
using LethalLib.Modules;
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Serialization;
using UnityEngine.InputSystem;
using Unity.Netcode;

namespace LethalRaptor
{
    /// <summary>
    /// Holds the mod's config entries; every ConfigEntry property is null until Bind assigns it.
    /// </summary>
    static class RaptorDevConfig
    {
        internal static ConfigEntry<bool> DebugHuntOnSight { get; private set; }
        internal static ConfigEntry<bool> VerboseAILogging { get; private set; }
        internal static ConfigEntry<bool> EnableTestHotkeys { get; private set; }
        /// <summary>
        /// Returns false no matter what the saved EnableTestHotkeys entry holds, and both Update
        /// and TrySpawnTestRaptor check this property rather than the entry.
        /// </summary>
        internal static bool TestHotkeysEnabled => false;
        /// <summary>
        /// Like TestHotkeysEnabled, this is a fixed false that does not depend on the
        /// DebugHuntOnSight entry.
        /// </summary>
        internal static bool DebugHuntOnSightEnabled => false;
        internal static ConfigEntry<bool> ProtectSwallowedPlayersFromEnemies { get; private set; }
        internal static ConfigEntry<bool> ProtectSwallowedPlayersFromTurrets { get; private set; }
        internal static ConfigEntry<bool> ProtectSwallowedPlayersFromTheEar { get; private set; }
        internal static ConfigEntry<float> TongueShaftThickness { get; private set; }
        internal static ConfigEntry<float> TongueTipThickness { get; private set; }
        internal static ConfigEntry<float> SwallowedVoiceHearingDistance { get; private set; }

        /// <summary>
        /// Each config.Bind call creates or loads a section/key pair, and a value already saved in
        /// the file takes precedence over the default given here.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            ProtectSwallowedPlayersFromEnemies = config.Bind("Compatibility",
                "ProtectSwallowedPlayersFromEnemies", true,
                "Exclude swallowed belly and pill-tail players from ordinary vanilla and modded EnemyAI targeting, including line-of-sight and collision checks. Turrets are handled by a separate setting.");
            ProtectSwallowedPlayersFromTurrets = config.Bind("Compatibility",
                "ProtectSwallowedPlayersFromTurrets", true,
                "Prevent vanilla V81 turrets from detecting, tracking, or damaging swallowed belly/pill-tail players. Clear pre-existing turret locks using the game's own server-authoritative network RPCs. Independent of the general EnemyAI compatibility toggle.");
            ProtectSwallowedPlayersFromTheEar = config.Bind("Compatibility",
                "ProtectSwallowedPlayersFromTheEar", true,
                "Optional compatibility with Kestrel42's The Ear v1.0.3. Blocks direct networked grabs/attacks and cancels active executions against swallowed belly/pill-tail players. Does NOT suppress noise detection; The Ear remains free to investigate actual sounds. Independent of general enemy and turret protection.");
            // The AcceptableValueRange limits this value to 3–30 metres, and its default comes
            // from RaptorSwallowedVoice rather than a literal.
            SwallowedVoiceHearingDistance = config.Bind("Stomach Audio",
                "SwallowedVoiceHearingDistance", RaptorSwallowedVoice.DefaultHearingDistance,
                new ConfigDescription("Maximum hearing distance in metres for a swallowed player's muffled voice (and the development dummy echo while swallowed). Default 16m; normal voices are unchanged. Lower values make the belly quieter from farther away; no effect on network voice routing.",
                    new AcceptableValueRange<float>(3f, 30f)));
            // Earlier development builds used 8m. If the untouched old registry
            // value is detected, migrate the default/live entry to the new default
            // instead of forcing a developer/player to guess a hidden config name.
            if (Mathf.Approximately(SwallowedVoiceHearingDistance.Value, 8f))
                SwallowedVoiceHearingDistance.Value = RaptorSwallowedVoice.DefaultHearingDistance;
            EnableTestHotkeys = config.Bind("Development",
                "EnableTestHotkeys", false,
                "Development builds: host-only F8/Shift+F8 test spawn. In production these keys are disabled regardless of an existing saved config value.");
            DebugHuntOnSight = config.Bind("Development",
                "DebugHuntOnSight", false,
                "Development-only: when true, the owning client/host puts the raptor into Hunt when it sees a player in tongue range. Leave false for intended gameplay; normal Hunt begins only after feeding or a marked-player event.");
            VerboseAILogging = config.Bind("Development",
                "VerboseAILogging", false,
                "Log raptor AI target/state transitions for testing.");
            // Both tongue thickness entries are limited to 0.25–1.0, where 1.0 is the full-size
            // appearance.
            TongueShaftThickness = config.Bind("Tongue Visuals",
                "ShaftThickness", 0.5f,
                new ConfigDescription("Visible tongue shaft thickness relative to the previous full-shot model (1.0 = old appearance). Adjust for the next game launch.",
                    new AcceptableValueRange<float>(0.25f, 1.0f)));
            TongueTipThickness = config.Bind("Tongue Visuals",
                "TipThickness", 0.65f,
                new ConfigDescription("Visible tongue tip/bulb thickness (1.0 = old appearance). Only the appearance changes, not the collision radius.",
                    new AcceptableValueRange<float>(0.25f, 1.0f)));
        }
    }

    // One dedicated lifecycle component lives on a deliberate DontDestroyOnLoad
    // carrier.
    sealed class RaptorDevController : MonoBehaviour
    {
        /// <summary>
        /// Set by Install and checked on entry, so a second Install call returns without creating
        /// another carrier.
        /// </summary>
        private static RaptorDevController _instance;
        /// <summary>
        /// These three flags latch so each readiness message is logged once; only the facility flag
        /// is cleared again, in ReportLifecycleWhenReady.
        /// </summary>
        private bool _reportedNetworkReady;
        private bool _reportedRoundManagerReady;
        private bool _reportedFacilityReady;
        /// <summary>
        /// Remembers whether F8 was down on the previous frame, so a press can be detected as a
        /// rising edge.
        /// </summary>
        private bool _f8Held;

        internal static void Install()
        {
            if (_instance != null)
                return;
            var carrier = new GameObject("LethalRaptorDevController");
            // HideAndDontSave keeps the carrier out of the hierarchy view and out of saved scenes,
            // and DontDestroyOnLoad lets it survive scene changes so Update keeps running across
            // levels.
            carrier.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(carrier);
            carrier.SetActive(true);
            // AddComponent on an active object runs the component's OnEnable before this line
            // assigns _instance.
            _instance = carrier.AddComponent<RaptorDevController>();
            RaptorPlugin.Log.LogInfo(
                $"Dedicated raptor dev controller installed: activeSelf={carrier.activeSelf}, " +
                $"activeInHierarchy={carrier.activeInHierarchy}, scene='{carrier.scene.name}'.");
        }

        private void OnEnable()
        {
            RaptorPlugin.Log.LogInfo(
                "Dedicated raptor lifecycle controller enabled" +
                (RaptorDevConfig.TestHotkeysEnabled ? "; development hotkeys available." : "; test spawning disabled."));
        }

        private void Start()
        {
            RaptorPlugin.Log.LogInfo(
                $"Dedicated raptor dev controller Start completed. InputSystem keyboard detected={Keyboard.current != null}.");
        }

        /// <summary>
        /// The pumps and lifecycle reporting run every frame before the hotkey gate, so they keep
        /// working when test hotkeys are off.
        /// </summary>
        private void Update()
        {
            RaptorTeleporterBridge.PumpFromDevController();
            RaptorCaptiveTargetRegistry.Pump();
            ReportLifecycleWhenReady();

            if (!RaptorDevConfig.TestHotkeysEnabled)
            {
                // Clearing the held flag means that if hotkeys later become enabled while F8 is
                // already down, the first enabled frame counts as a new press.
                _f8Held = false;
                return;
            }

            bool f8Spawn = false;
            bool shiftDown = false;
            bool f8Down = false;
            var keyboard = Keyboard.current;
            if (keyboard != null)
            {
                shiftDown = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
                f8Down = keyboard.f8Key.isPressed;
                // A spawn triggers either on Input System's wasPressedThisFrame or on a rising
                // edge against _f8Held; for example, F8 up last frame and down now gives
                // f8Down=true, _f8Held=false, so f8Spawn=true.
                f8Spawn = keyboard.f8Key.wasPressedThisFrame || (f8Down && !_f8Held);
            }
            _f8Held = f8Down;

            bool legacyF8 = false;
            // The legacy Input API throws InvalidOperationException when the old input handling is
            // disabled, so the exception is swallowed and legacyF8 stays false.
            try { legacyF8 = UnityEngine.Input.GetKeyDown(KeyCode.F8); }
            catch (InvalidOperationException) { }
            if (!f8Spawn && !legacyF8)
            {
                return;
            }

            RaptorPlugin.Log.LogInfo(
                $"F8 detected by dedicated controller: InputSystem={f8Spawn}; legacy={legacyF8}; keyboard={keyboard != null}.");
            // Shift selects the outdoor spawn variant; both key paths call the same method.
            TrySpawnTestRaptor(shiftDown);
        }

        /// <summary>
        /// Does nothing until plugin registration succeeded, then logs each readiness stage once
        /// and validates the prefab again at each stage.
        /// </summary>
        private void ReportLifecycleWhenReady()
        {
            if (!RaptorPlugin.RegistrationReady)
                return;

            if (!_reportedNetworkReady && GameNetworkManager.Instance != null)
            {
                _reportedNetworkReady = true;
                ReportLifecycle("GameNetworkManager ready");
            }

            var roundManager = RoundManager.Instance;
            if (!_reportedRoundManagerReady && roundManager != null)
            {
                _reportedRoundManagerReady = true;
                ReportLifecycle("RoundManager ready");
            }

            var localPlayer = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : null;
            // The facility report needs this instance to be the server and the local player to be
            // alive inside the factory.
            if (roundManager != null && roundManager.IsServer && localPlayer != null &&
                !localPlayer.isPlayerDead && localPlayer.isInsideFactory)
            {
                if (!_reportedFacilityReady)
                {
                    _reportedFacilityReady = true;
                    RaptorPlugin.Log.LogInfo(
                        $"Host entered facility. Registration ready={RaptorPlugin.RegistrationReady}; " +
                        $"test hotkeys={RaptorDevConfig.TestHotkeysEnabled}; keyboard detected={Keyboard.current != null}.");
                    try
                    {
                        RaptorPrefabFactory.ValidateSource(RaptorPlugin.RaptorEnemyType);
                        RaptorPlugin.Log.LogInfo(
                            RaptorDevConfig.TestHotkeysEnabled
                                ? "Prefab survived scene loading; F8 test spawner ready."
                                : "Prefab survived scene loading; natural spawning ready, test spawning disabled.");
                    }
                    catch (Exception ex)
                    {
                        RaptorPlugin.Log.LogError(
                            "Prefab validation after scene loading failed: " + RaptorPrivacy.Error(ex));
                    }
                }
            }
            else
            {
                // Resetting here means leaving the facility, dying or losing the round manager
                // lets the next facility entry log and validate again.
                _reportedFacilityReady = false;
            }
        }

        /// <summary>
        /// Runs its checks in order: registration, hotkey gate, host and location, prefab validity,
        /// no other live raptor, then a navigation point. Every refusal is only logged through Tip,
        /// and any exception, including the one thrown after a bad spawn, is caught and logged.
        /// </summary>
        private static void TrySpawnTestRaptor(bool outdoor = false)
        {
            RaptorPlugin.Log.LogInfo(outdoor
                ? "Shift+F8 outdoor Cruiser-test spawn requested."
                : "F8 test spawn requested.");
            try
            {
                if (!RaptorPlugin.RegistrationReady)
                {
                    Tip("Raptor registration failed. See LogOutput.log for the startup error.");
                    return;
                }
                if (!RaptorDevConfig.TestHotkeysEnabled)
                {
                    Tip("Test hotkeys are disabled in LethalRaptor.cfg.");
                    return;
                }

                var roundManager = RoundManager.Instance;
                var localPlayer = GameNetworkManager.Instance != null
                    ? GameNetworkManager.Instance.localPlayerController
                    : null;
                // Comparing isInsideFactory with outdoor makes plain F8 (outdoor=false) require
                // the host inside the facility and Shift+F8 (outdoor=true) require the host
                // outside. Both are refused while the ship phase is active.
                if (roundManager == null || !roundManager.IsServer || localPlayer == null ||
                    localPlayer.isPlayerDead || localPlayer.isInsideFactory == outdoor ||
                    StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
                {
                    Tip(outdoor
                        ? "Only a living outdoor host may spawn a Cruiser-test Raptor with Shift+F8."
                        : "Only the host can spawn a test raptor, while alive inside the facility.");
                    return;
                }

                RaptorPrefabFactory.ValidateSource(RaptorPlugin.RaptorEnemyType);

                // FindObjectsOfTypeAll also returns inactive objects and assets, so only active,
                // living raptors count, and a single one blocks the spawn.
                foreach (var existing in Resources.FindObjectsOfTypeAll<RaptorAI>())
                {
                    if (existing != null && existing.gameObject.activeInHierarchy && !existing.isEnemyDead)
                    {
                        RaptorPlugin.Log.LogWarning("[RaptorLifecycle] F8 blocked by active Raptor " +
                            $"id={existing.NetworkObjectId}; listedInRound={roundManager.SpawnedEnemies.Contains(existing)}");
                        Tip("An active raptor already exists. Defeat it or restart the round before spawning another.");
                        return;
                    }
                }

                // Samples a point 7 units ahead of the host within a 4-unit radius; outdoor spawns
                // accept any NavMesh area, while indoor spawns use the round manager's mask for
                // this enemy's size.
                if (!NavMesh.SamplePosition(localPlayer.transform.position + (localPlayer.transform.forward * 7f),
                        out var hit, 4f, outdoor
                            ? NavMesh.AllAreas
                            : roundManager.GetLayermaskForEnemySizeLimit(RaptorPlugin.RaptorEnemyType, false, -1)))
                {
                    Tip(outdoor
                        ? "No nearby outdoor NavMesh. Move closer to flat walkable terrain."
                        : "No nearby navigation surface was found. Try a larger room.");
                    return;
                }

                RaptorPlugin.Log.LogInfo($"Spawning test raptor at {hit.position}.");
                // Adding 180 degrees to the host's yaw makes the raptor face back toward the host.
                var spawnRef = roundManager.SpawnEnemyGameObject(
                    hit.position,
                    localPlayer.transform.eulerAngles.y + 180f,
                    -1,
                    RaptorPlugin.RaptorEnemyType);

                // Treats the spawn as failed unless the returned reference resolves to a spawned,
                // active network object with an enabled RaptorAI, throwing so the catch block
                // reports it.
                if (!spawnRef.TryGet(out var spawned) || !spawned.IsSpawned ||
                    !spawned.gameObject.activeInHierarchy || spawned.GetComponent<RaptorAI>() == null ||
                    !spawned.GetComponent<RaptorAI>().enabled)
                {
                    throw new InvalidOperationException(
                        "The spawn call did not return an active networked raptor with enabled AI.");
                }

                // The outdoor flag and the Cruiser's outside mode are set only after the spawn has
                // been verified.
                if (outdoor)
                {
                    var outsideController = spawned.GetComponent<RaptorAI>();
                    if (outsideController != null)
                    {
                        outsideController.isOutside = true;
                        outsideController.Cruiser?.DevSetOutside();
                    }
                }

                // Adds the spawn to the round's enemy power and the type's spawn count, because
                // this spawn goes straight to SpawnEnemyGameObject.
                roundManager.currentEnemyPower += RaptorPlugin.RaptorEnemyType.PowerLevel;
                RaptorPlugin.RaptorEnemyType.numberSpawned++;
                RaptorPlugin.Log.LogInfo(
                    $"F8 network spawn succeeded: id={spawned.NetworkObjectId}; position={spawned.transform.position}.");
                Tip(outdoor
                    ? "Outdoor test Raptor spawned; approach a Company Cruiser to trigger the truck swallow."
                    : "Test raptor spawned. Hit it with a shovel to test rage and claw attacks.");
            }
            catch (Exception ex)
            {
                RaptorPlugin.Log.LogError("F8 raptor spawn failed: " + RaptorPrivacy.Error(ex));
                Tip("Raptor spawn failed. The error type was written to LogOutput.log.");
            }
        }

        /// <summary>
        /// Logs the stage with the prefab description whether validation passes or throws, so a bad
        /// prefab is reported instead of stopping Update.
        /// </summary>
        private static void ReportLifecycle(string stage)
        {
            try
            {
                RaptorPrefabFactory.ValidateSource(RaptorPlugin.RaptorEnemyType);
                RaptorPlugin.Log.LogInfo(stage + ": raptor prefab valid. " +
                    RaptorPrefabFactory.DescribeSource(RaptorPlugin.RaptorEnemyType));
            }
            catch (Exception ex)
            {
                RaptorPlugin.Log.LogError(stage + ": raptor prefab INVALID. " +
                    RaptorPrefabFactory.DescribeSource(RaptorPlugin.RaptorEnemyType) +
                    "\n" + RaptorPrivacy.Error(ex));
            }
        }

        private void OnDisable()
        {
        }

        /// <summary>
        /// Tips go only to the plugin log as info lines, with no in-game display.
        /// </summary>
        private static void Tip(string text)
        {
            RaptorPlugin.Log.LogInfo(text);
        }
    }
}
