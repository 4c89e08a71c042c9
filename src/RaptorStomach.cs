/*
 * Keeps one Raptor's roster of swallowed players and turns it into belly shape, concealment,
 * muffled voices, a captive camera and digestion damage on each client. Only the AI owner changes
 * the roster, through Swallow, the release paths, digestion-death recording and the owner part of
 * Tick, and it announces each change through PublishRosterChange; other clients mirror the roster
 * in Sync. Tick then hides each captive and muffles its voice, while LateUpdate drives the belly
 * blendshapes and, for the local player, freezes input, moves them into the belly or tail, applies
 * digestion damage and orbits the camera. State is captured before it is changed and restored by
 * Unhide, RestoreLocal or OnDisable. Initialize must run first, because most entry points return
 * early until _ready is set.
 */
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalRaptor;

/// <summary>
/// The high execution order makes Unity run this component's LateUpdate after scripts with lower
/// order values, so the belly weights, player position and camera pose set here are written after
/// theirs in the same frame.
/// </summary>
[DefaultExecutionOrder(32000)]
public sealed class RaptorStomach : MonoBehaviour
{
    /// <summary>
    /// The owning Raptor. Its IsOwner decides who may change the roster, and its network server
    /// time is the clock (Now) for roster timestamps and digestion scheduling.
    /// </summary>
    public RaptorAI AI;
    /// <summary>
    /// The renderer whose shared mesh carries Belly_Size, Belly_Axle and the bulge blendshapes;
    /// while it is null, UpdateBelly does nothing.
    /// </summary>
    public SkinnedMeshRenderer BellyRenderer;
    /// <summary>
    /// The stored-axle flag that went with the last axle weight written; UpdateBelly compares it
    /// with _lastAxleApplied so the weight and its log line change only when either value changes.
    /// </summary>
    private bool _lastAxleItemPresent;
    /// <summary>
    /// The mesh that the current indices were resolved against; UpdateBelly rebinds when the
    /// renderer's sharedMesh is no longer this exact object.
    /// </summary>
    private Mesh? _boundBellyMesh;
    /// <summary>
    /// Set only when Belly_Size and every bulge name resolved on _boundBellyMesh; bulges are
    /// applied only while it is true.
    /// </summary>
    private bool _bulgeBindingValid;
    /// <summary>
    /// Server time before which a new binding attempt is not made, so a failing bind is retried at
    /// most once a second.
    /// </summary>
    private double _nextBulgeBindingRetryAt;
    /// <summary>
    /// Belly stages kept by players digested to death, capped at 4. The count outlives their roster
    /// entries, is zeroed only by ReleaseAll and is overwritten on non-owners by Sync.
    /// </summary>
    private byte _digestedStages;
    /// <summary>
    /// How long a captive may be seen dead on the owner, or a reported digestion death may wait,
    /// before the entry is dropped.
    /// </summary>
    private const double DigestionDeathGraceSeconds = 3d;
    /// <summary>
    /// Voice anchor for remote belly captives, in the Raptor's local space, used when the Raptor is
    /// not truck-resting.
    /// </summary>
    private static readonly Vector3 BellyVoiceRootLocal = new Vector3(-0.09f, 1.47f, 0.85f);

    /// <summary>
    /// Belly_Size index on the bound mesh; while it is -1, UpdateBelly returns before writing any
    /// weight.
    /// </summary>
    public int BellyShapeIndex = -1;
    private int _axleShapeIndex = -1;
    /// <summary>
    /// The axle weight last written; each bind resets it to -1 so the weight is compared afresh
    /// against the new mesh.
    /// </summary>
    private float _lastAxleApplied = -1f;
    /// Body-renderer blendshape indices for the eight traveling bulges (set by
    /// BindLiveBellyShapes; -1 = unbound on this build's model, skip).
    public int[] BulgeShapeIndices = { -1, -1, -1, -1, -1, -1, -1, -1 };
    /// <summary>
    /// Owner-side server time at which each captive was first seen dead; Tick drops the captive
    /// once DigestionDeathGraceSeconds have passed since then.
    /// </summary>
    private readonly Dictionary<ulong, double> _observedDeadAt = new();
    /// <summary>
    /// Digestion deaths reported by a victim's client before the owner sees the player dead. Each
    /// entry keeps the exact controller instance and transport id so identity can be checked again,
    /// plus the time of the report.
    /// </summary>
    private readonly Dictionary<ulong, (PlayerControllerB Player, ulong TransportId, double ObservedAt)> _pendingDigestionDeaths = new();
    /// <summary>
    /// The stage and living count last logged; starting at -1 makes the first UpdateBelly log, and
    /// can open the bulge report window.
    /// </summary>
    private int _lastBellyStage = -1, _lastLivingOccupants = -1;

    /// Binds belly-synth blendshapes to the LIVE renderer. Called from Initialize
    /// and retried from UpdateBelly. Never merely "cache indices": a swapped
    /// renderer mesh recalculates every binding.
    private bool BindLiveBellyShapes()
    {
        // The mesh is read from the live renderer on every call, and the valid flag is cleared
        // before any lookup, so a failed bind never leaves an earlier binding marked usable.
        Mesh mesh = BellyRenderer != null ? BellyRenderer.sharedMesh : null;
        _boundBellyMesh = mesh;
        _bulgeBindingValid = false;
        // With no mesh, both main indices become -1 and UpdateBelly stops after its retry check;
        // bulge indices keep their old values but are never used because the valid flag stays
        // false.
        if (mesh == null) { BellyShapeIndex = -1; _axleShapeIndex = -1; RaptorPlugin.Log.LogWarning("[BellyMotion] live Raptor has no body renderer/mesh; bulges unavailable."); return false; }
        BellyShapeIndex = mesh.GetBlendShapeIndex("Belly_Size");
        _axleShapeIndex = mesh.GetBlendShapeIndex("Belly_Axle");
        _lastAxleApplied = -1f;
        // The index array is resized to the bulge name list so each name has its own slot; an
        // array of any other length would not line up with the names.
        if (BulgeShapeIndices == null || BulgeShapeIndices.Length != RaptorBellyBulges.Names.Length)
        {
            BulgeShapeIndices = new int[RaptorBellyBulges.Names.Length];
        }
        int bulgeBound = 0;
        for (int i = 0; i < RaptorBellyBulges.Names.Length; i++)
        {
            BulgeShapeIndices[i] = mesh.GetBlendShapeIndex(RaptorBellyBulges.Names[i]);
            if (BulgeShapeIndices[i] >= 0) bulgeBound++;
        }
        // Binding is valid only when Belly_Size and all bulge names resolve. For example, with
        // eight names of which seven are found, Belly_Size still drives the size, but bulges stay
        // off until a later bind finds all eight.
        _bulgeBindingValid = BellyShapeIndex >= 0 && bulgeBound == RaptorBellyBulges.Names.Length;
        if (_bulgeBindingValid)
            RaptorPlugin.Log.LogInfo($"[BellyMotion] live mesh bound: Raptor={AI.NetworkObjectId}, mesh='{mesh.name}', " +
                $"Belly_Size={BellyShapeIndex}, bulgeIndices=[{string.Join(",", BulgeShapeIndices)}], " +
                $"all={bulgeBound}/{RaptorBellyBulges.Names.Length}. Animation renderer READY.");
        else
            RaptorPlugin.Log.LogWarning($"[BellyMotion] live mesh binding FAILED: Raptor={AI.NetworkObjectId}, " +
                $"mesh='{mesh.name}', blendShapes={mesh.blendShapeCount}, Belly_Size={BellyShapeIndex}, " +
                $"bulges={bulgeBound}/{RaptorBellyBulges.Names.Length}.");
        return _bulgeBindingValid;
    }

    /// <summary>
    /// Smoothed Belly_Size weight in percent, eased toward stage × 25 by UpdateBelly.
    /// </summary>
    private float _bellyWeight;
    /// <summary>
    /// Server times that limit the bulge motion log to one line per 1.5 s, for 8 s after living
    /// prey first appear.
    /// </summary>
    private double _nextBulgeMotionReportAt, _bulgeMotionReportUntil;
    /// <summary>
    /// Time.time deadline for the tail exit of the player named by _tailLayExitId.
    /// </summary>
    private float _tailLayExitUntil;

    /// <summary>
    /// The local player's position when the current reel began; the reel interpolates from here to
    /// the mouth.
    /// </summary>
    private Vector3 _reelFrom;
    /// <summary>
    /// The roster, mapping player id to the server time of swallowing. It holds both compartments;
    /// the belly is the set of keys that are not in _tailCaptives.
    /// </summary>
    private readonly Dictionary<ulong, double> _captives = new();
    /// <summary>
    /// Roster ids that sit in the tail. These players take no digestion damage and do not count
    /// toward BellyStage.
    /// </summary>
    private readonly HashSet<ulong> _tailCaptives = new();
    /// <summary>
    /// Player id due to be placed behind the Raptor after laying; ulong.MaxValue means none.
    /// </summary>
    private ulong _tailLayExitId = ulong.MaxValue;
    /// <summary>
    /// Per-captive record of everything changed to conceal that player, so Unhide can put it back.
    /// </summary>
    private readonly Dictionary<ulong, HiddenAppearance> _hidden = new();
    /// <summary>
    /// Original renderer, collider, nameplate, attachment, particle and voice state of one captive,
    /// plus flags for the components AddVoiceMuffle added and must later destroy.
    /// </summary>
    private sealed class HiddenAppearance
    {
        public SkinnedMeshRenderer[] Renderers = Array.Empty<SkinnedMeshRenderer>();
        public bool[] Enabled = Array.Empty<bool>();
        public Collider? Body;
        public bool BodyEnabled;
        public AudioLowPassFilter? Filter;
        public RaptorSwallowedVoiceDsp? VoiceDsp;
        /// <summary>
        /// True when AddVoiceMuffle added the DSP component itself, so RemoveVoiceMuffle destroys
        /// it instead of only deactivating it.
        /// </summary>
        public bool VoiceDspCreated;
        public bool VoiceDspLogged;
        public float VoiceDspActivatedAt;
        public bool VoiceDspSilentLogged;
        /// <summary>
        /// True when the low-pass filter was added here; otherwise FilterEnabled, FilterCutoff and
        /// FilterResonanceQ hold the existing filter's values to put back.
        /// </summary>
        public bool FilterCreated;
        public bool FilterEnabled;
        public float FilterCutoff;
        public AudioSource? VoiceSource;
        /// <summary>
        /// Filled when the voice is first muffled; VoiceOriginalCaptured guards every later use of
        /// it.
        /// </summary>
        public RaptorVoiceAudioState VoiceOriginal = default!;
        public bool VoiceOriginalCaptured;
        public Vector3 VoiceOriginalPosition;
        /// <summary>
        /// Set once UpdateRemoteVoiceAnchors has moved the source, so RemoveVoiceMuffle knows to
        /// move it back to VoiceOriginalPosition.
        /// </summary>
        public bool VoicePositionAdjusted;
        /// <summary>
        /// Set after the warning about a source that cannot be moved, so the warning appears once
        /// per muffle capture.
        /// </summary>
        public bool VoiceRelocationUnsafeLogged;
        public OccludeAudio? VoiceOcclusion;
        public bool VoiceOcclusionOverriding;
        public float VoiceOcclusionCutoff;
        public float FilterResonanceQ;
        public PlayerControllerB? VoicePlayer;
        public bool VoiceMuffleOriginal;
        public PlayerVoiceIngameSettings? VoiceIngameSettings;
        public bool VoiceOriginal2D;
        public RaptorCapturedNameplate Nameplate = default!;
        public RaptorCapturedCadaverFlowers? CadaverFlowers;
        public RaptorCapturedPlayerAttachments Attachments = default!;
        public RaptorTeleporterParticleMask BeamMask = default!;
    }

    /// <summary>
    /// Attachment captures handed over during the reel, before Hide has run for that player. Hide
    /// adopts them, and Tick restores any whose player has left the roster.
    /// </summary>
    private readonly Dictionary<ulong, RaptorCapturedPlayerAttachments> _earlyReelAttachments = new();
    /// <summary>
    /// Particle masks whose restore waits until RestoreAt, so the teleporter beam can finish before
    /// the player's particles return.
    /// </summary>
    private readonly Dictionary<ulong, (RaptorTeleporterParticleMask Mask, float RestoreAt)> _beamRestorePending = new();
    /// <summary>
    /// The tongue snapshot sequence of the current reel; ulong.MaxValue makes the next reel frame
    /// take a fresh _reelFrom.
    /// </summary>
    private ulong _reelSequence = ulong.MaxValue;

    /// <summary>
    /// The local player's body, two LOD and arms renderers with their pre-capture enabled flags, in
    /// the same index order as HiddenAppearance.Renderers.
    /// </summary>
    private readonly SkinnedMeshRenderer?[] _localRenderers = new SkinnedMeshRenderer?[4];
    private readonly bool[] _localRendererEnabled = new bool[4];
    /// <summary>
    /// Input flags and controller, collider and camera state of the local player before capture;
    /// RestoreLocal writes them back.
    /// </summary>
    private CharacterController? _capturedController;
    private bool _moveDisabled, _lookDisabled, _interactDisabled, _specialAnimation;
    private bool _controllerEnabled, _controllerDetectCollisions, _colliderEnabled;
    /// <summary>
    /// The local player this stomach currently holds; while it is non-null, the captured fields
    /// above describe that player.
    /// </summary>
    private PlayerControllerB? _controlled;
    private Vector3 _cameraPosition;
    private Quaternion _cameraRotation;
    private Transform? _capturedLocalVisor;
    private Camera? _capturedVisorCamera;
    private bool _visorsOriginalActive;
    private bool _visorCameraOriginalEnabled;
    /// <summary>
    /// Orbit camera angles in degrees; pitch stays within the tuning limits.
    /// </summary>
    private float _orbitYaw;
    private float _orbitPitch;
    /// <summary>
    /// Reused hit buffer for the camera obstruction sphere cast; hits beyond 32 are not considered.
    /// </summary>
    private readonly RaycastHit[] _orbitObstacles = new RaycastHit[32];
    /// <summary>
    /// Server time of the local player's next digestion tick; 0 means unscheduled, and the next
    /// belly frame schedules it.
    /// </summary>
    private double _nextDigestAt;
    /// <summary>
    /// Keeps the local digestion-death report to the owner to one per capture.
    /// </summary>
    private bool _digestionDeathReportedLocally;
    /// <summary>
    /// Server time of the last local digestion tick; a death within 2 s of it still counts as a
    /// digestion death.
    /// </summary>
    private double _lastLocalDigestDamageAt = double.NegativeInfinity;
    /// <summary>
    /// While paused, the regeneration timer saved before the swallow is held for
    /// RestoreLocalBellyRegeneration.
    /// </summary>
    private bool _bellyRegenerationPaused;
    private float _regenerationTimerBeforeSwallow;
    /// <summary>
    /// Time.time deadlines during which a local death belongs to the Mask or cadaver path and must
    /// not be reported as digestion.
    /// </summary>
    private float _maskDeathPreparedUntil;
    private float _cadaverDeathPreparedUntil;
    /// <summary>
    /// Set by Initialize and cleared by OnDisable; most entry points do nothing while it is false.
    /// </summary>
    private bool _ready;
    private bool _reportedBellyCamera;
    /// <summary>
    /// Created on the first belly frame and restored and dropped by RestoreLocal.
    /// </summary>
    private RaptorStomachView? _localStomachView;
    /// <summary>
    /// Players whose corpses each Tick keeps hidden; only ReleaseAll clears this set.
    /// </summary>
    private readonly HashSet<ulong> _digestedVictimIds = new();
    /// <summary>
    /// The single player under teleporter-extraction protection, and its Time.time deadline; a
    /// later extraction replaces both.
    /// </summary>
    private ulong _teleporterExtractedId = ulong.MaxValue;
    private float _teleporterExtractedUntil;

    /// <summary>
    /// Network server time, shared by roster timestamps, digestion schedules and the pending-death
    /// grace. Effect deadlines use the local Time.time instead.
    /// </summary>
    private double Now => AI.NetworkManager.ServerTime.Time;

    /// <summary>
    /// Marks the stomach ready, registers it with the captive target registry and binds the belly
    /// shapes against the live renderer.
    /// </summary>
    internal void Initialize()
    {
        _ready = true;
        RaptorCaptiveTargetRegistry.Refresh(this);
        BindLiveBellyShapes();
    }

    internal bool IsSwallowed(ulong id) => _captives.ContainsKey(id);
    /// <summary>
    /// A player is digesting when they are on the roster but not in the tail.
    /// </summary>
    internal bool HasDigestingVictim(ulong id) => _captives.ContainsKey(id) && !_tailCaptives.Contains(id);
    internal bool IsInTail(ulong id) => _captives.ContainsKey(id) && _tailCaptives.Contains(id);
    /// <summary>
    /// Counts tail ids that are still on the roster and whose player is found, controlled and
    /// alive; missing or dead players are left out.
    /// </summary>
    internal int TailOccupants
    {
        get
        {
            int count = 0;
            foreach (ulong id in _tailCaptives)
            {
                var player = FindPlayer(id);
                if (_captives.ContainsKey(id) && player != null &&
                    player.isPlayerControlled && !player.isPlayerDead) count++;
            }
            return count;
        }
    }
    /// <summary>
    /// Counts roster ids outside the tail whose player is found, controlled and alive, so dead
    /// belly captives still waiting for removal are not included.
    /// </summary>
    internal int LivingBellyOccupants
    {
        get
        {
            int count = 0;
            foreach (ulong id in _captives.Keys)
                if (!_tailCaptives.Contains(id))
                {
                    var player = FindPlayer(id);
                    if (player != null && player.isPlayerControlled && !player.isPlayerDead) count++;
                }
            return count;
        }
    }
    /// Owner-only: moves every living belly occupant into the tail compartment.
    internal int TransferLivingBellyToTail()
    {
        if (!_ready || AI == null || !AI.IsOwner) return 0;
        int moved = 0;
        foreach (ulong id in _captives.Keys)
        {
            if (_tailCaptives.Contains(id)) continue;
            var player = FindPlayer(id);
            if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
            if (_tailCaptives.Add(id)) moved++;
        }
        if (moved > 0) AI.TongueAttack.PublishRosterChange();
        return moved;
    }

    /// Owner-only: releases every tail occupant for laying; the local player
    /// among them is placed behind the Raptor on release.
    internal int ReleaseAllTailForLay()
    {
        if (!_ready || AI == null || !AI.IsOwner) return 0;
        var occupants = new List<ulong>(_tailCaptives);
        foreach (ulong id in occupants)
        {
            if (StartOfRound.Instance?.localPlayerController?.playerClientId == id)
                ArmTailLayExit(id);
            _tailCaptives.Remove(id);
            _captives.Remove(id);
            _observedDeadAt.Remove(id);
            _pendingDigestionDeaths.Remove(id);
        }
        if (occupants.Count > 0) AI.TongueAttack.PublishRosterChange();
        return occupants.Count;
    }

    /// <summary>
    /// Gives RestoreLocal 3.5 seconds of Time.time to place this player behind the Raptor instead
    /// of at the usual release point.
    /// </summary>
    private void ArmTailLayExit(ulong id)
    {
        _tailLayExitId = id;
        _tailLayExitUntil = Time.time + 3.5f;
    }

    /// Owner-only removal of a dead captive without counting it as digested.
    internal bool RemoveCorruptedCaptive(ulong victimId)
    {
        if (!_ready || !AI.IsOwner || !_captives.Remove(victimId)) return false;
        _tailCaptives.Remove(victimId);
        _observedDeadAt.Remove(victimId);
        _pendingDigestionDeaths.Remove(victimId);
        AI.TongueAttack.PublishRosterChange();
        RaptorPlugin.Log.LogInfo($"[MaskCorruption] removed dead captive={victimId}; retained digested stages remain {_digestedStages}.");
        return true;
    }

    /// Host-side intent immediately precedes native same-player-ID cleanup. The
    /// death itself remains native; this only marks the local victim.
    internal void PrepareMaskDeath(ulong victimId)
    {
        var local = StartOfRound.Instance?.localPlayerController;
        if (local == null || local.playerClientId != victimId) return;
        _lastLocalDigestDamageAt = double.NegativeInfinity;
        _nextDigestAt = 0;
        _maskDeathPreparedUntil = Time.time + 5f;
    }
    /// <summary>
    /// True only on the victim's own client while its Mask window is open.
    /// </summary>
    internal bool IsMaskDeathPrepared(ulong id) =>
        StartOfRound.Instance?.localPlayerController is { } player &&
        player.playerClientId == id && Time.time < _maskDeathPreparedUntil;

    /// <summary>
    /// The same local preparation as PrepareMaskDeath for the cadaver path; both LateUpdate and
    /// FinishLocalDigestionDeath respect this window.
    /// </summary>
    internal void PrepareCadaverDeath(ulong victimId)
    {
        var player = StartOfRound.Instance?.localPlayerController;
        if (player == null || player.playerClientId != victimId) return;
        _lastLocalDigestDamageAt = double.NegativeInfinity;
        _nextDigestAt = 0;
        _cadaverDeathPreparedUntil = Time.time + 5f;
    }
    internal bool HasCaptives => _captives.Count > 0;
    /// <summary>
    /// Living, controlled players in both compartments, unlike LivingBellyOccupants, which leaves
    /// out the tail.
    /// </summary>
    internal int LivingOccupants
    {
        get
        {
            int count = 0;
            foreach (ulong id in _captives.Keys)
            {
                var player = FindPlayer(id);
                if (player != null && player.isPlayerControlled && !player.isPlayerDead) count++;
            }
            return count;
        }
    }

    /// Digested players have left the roster; this separate count keeps their
    /// retained stages.
    internal int RetainedDigestedStages => _digestedStages;
    /// 0 belly-empty, 4 belly-packed: belly occupants plus retained digested stages.
    internal int BellyStage
    {
        get
        {
            int filledStages = _captives.Count - _tailCaptives.Count + _digestedStages;
            return Math.Min(4, filledStages);
        }
    }

    /// <summary>
    /// Runs from LateUpdate on every client. It rebinds the mesh when needed, eases the size
    /// weight, then applies bulges and the axle weight and logs state changes.
    /// </summary>
    private void UpdateBelly()
    {
        if (BellyRenderer == null) return;
        if (!_bulgeBindingValid || !ReferenceEquals(_boundBellyMesh, BellyRenderer.sharedMesh))
        {
            // Every retry re-resolves the AI's current sharedMesh identity. Cached
            // blendshape indexes from a prior mesh must never drive a swapped one.
            if (Now >= _nextBulgeBindingRetryAt)
            {
                // The retry time is advanced before binding, so retries stay one second apart
                // whether or not the bind succeeds.
                _nextBulgeBindingRetryAt = Now + 1;
                BindLiveBellyShapes();
            }
        }
        if (BellyShapeIndex < 0) return;

        int occupancy = BellyStage;
        int livingOccupants = LivingBellyOccupants;
        // Each stage adds 25 percent, so stage 2 targets 50 and stage 4 targets 100. At 110 per
        // second, easing from 50 to 100 takes about 0.45 s.
        float target = occupancy * 25f;
        _bellyWeight = Mathf.MoveTowards(_bellyWeight, target, 110f * Time.deltaTime);
        // Visual node scaling is layered over, never consumed as, the authored blendshape.
        float visualWeight = AI != null && AI.SapsuckerIncubation != null
            ? AI.SapsuckerIncubation.Render(BellyRenderer, _bellyWeight)
            : _bellyWeight;
        BellyRenderer.SetBlendShapeWeight(BellyShapeIndex, visualWeight);
        // Bulges receive the unscaled weight, the living belly count, the death flag and the
        // server time, and are skipped until every bulge shape is bound.
        if (_bulgeBindingValid) RaptorBellyBulges.Apply(BellyRenderer, BulgeShapeIndices, _bellyWeight,
            livingOccupants, AI != null && AI.isEnemyDead, Now);
        if (_axleShapeIndex >= 0)
        {
            // The axle counts only while the Raptor is alive and its item eating reports a stored
            // axle item.
            bool storedAxle = AI != null && !AI.isEnemyDead && AI.ItemEating != null &&
                AI.ItemEating.HasStoredAxleItem;
            var axleWeight = RaptorAxleRules.Weight(storedAxle, occupancy);
            // Writes only on a change, so the blendshape and log line update once per change; the
            // logged fullness is the stage plus one, out of five.
            if (_lastAxleApplied != axleWeight || _lastAxleItemPresent != storedAxle)
            {
                BellyRenderer.SetBlendShapeWeight(_axleShapeIndex, axleWeight);
                _lastAxleApplied = axleWeight;
                _lastAxleItemPresent = storedAxle;
                RaptorPlugin.Log.LogInfo($"[BellyAxle] Raptor={AI?.NetworkObjectId}, " +
                    $"storedEligible={storedAxle}, fullness={occupancy + 1}/5, weight={axleWeight:0}%");
            }
        }
        // Logs whenever the stage or the living count changes. Going from no living prey to some
        // opens an 8 s window of bulge motion reports.
        if (_lastBellyStage != occupancy || _lastLivingOccupants != livingOccupants)
        {
            if (livingOccupants > 0 && _lastLivingOccupants <= 0)
            {
                _nextBulgeMotionReportAt = Now;
                _bulgeMotionReportUntil = Now + 8;
            }
            _lastBellyStage = occupancy;
            _lastLivingOccupants = livingOccupants;
            RaptorPlugin.Log.LogInfo($"[Belly] living={livingOccupants}, retained-digested={RetainedDigestedStages}; " +
                $"stage={occupancy}/4, targetWeight={target:0}, bulging={(livingOccupants > 0 && AI != null && !AI.isEnemyDead && _bulgeBindingValid ? "ON" : "OFF (unbound or no living prey)")}");
        }

        if (livingOccupants > 0 && Now <= _bulgeMotionReportUntil && Now >= _nextBulgeMotionReportAt)
        {
            _nextBulgeMotionReportAt = Now + 1.5;
            // Report what the renderer actually reads at THIS instant, so a flat
            // "alive but frozen" cannot be mistaken for driver failure.
            if (_bulgeBindingValid && BulgeShapeIndices[0] >= 0 && BulgeShapeIndices[4] >= 0)
                RaptorPlugin.Log.LogInfo($"[BellyMotion] AI={AI!.NetworkObjectId} t={(Now % 6):0.00}s " +
                    $"size={_bellyWeight:0.0}% L01={BellyRenderer.GetBlendShapeWeight(BulgeShapeIndices[0]):0.0}% " +
                    $"R01={BellyRenderer.GetBlendShapeWeight(BulgeShapeIndices[4]):0.0}% " +
                    $"rendererActive={BellyRenderer.enabled && BellyRenderer.gameObject.activeInHierarchy}");
            else
                RaptorPlugin.Log.LogWarning("[BellyMotion] Live renderer's bulge indices are unbound; check preceding live mesh binding diagnostics.");
        }
    }

    /// <summary>
    /// Linear search of all player scripts by client id. It returns null when there is no round or
    /// no match, which the owner's Tick treats as the player being gone.
    /// </summary>
    internal PlayerControllerB? FindPlayer(ulong id)
    {
        if (StartOfRound.Instance == null) return null;
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
            if (player != null && player.playerClientId == id) return player;
        return null;
    }

    // ---------------- Diagnostic compatibility/snapshots ----------------
    internal byte DigestedStages => _digestedStages;
    /// <summary>
    /// Snapshot of the roster with swallow time and compartment for each entry, in dictionary
    /// enumeration order.
    /// </summary>
    internal SwallowedPlayer[] Roster()
    {
        var result = new SwallowedPlayer[_captives.Count];
        int index = 0;
        foreach (var captive in _captives)
            result[index++] = new SwallowedPlayer
            {
                Id = captive.Key,
                Since = captive.Value,
                Compartment = _tailCaptives.Contains(captive.Key) ? CaptiveCompartment.Tail : CaptiveCompartment.Belly,
            };
        return result;
    }

    internal bool ContainsPlayer(ulong id) => _captives.ContainsKey(id);

    /// Company Cruiser readiness for existing occupants plus the players about
    /// to land, within the 32-slot cap.
    internal bool CanSwallowCruiserPlayers(int count)
    {
        return _ready && RaptorCruiserRules.CapacityAllows(_captives.Count, count, 32);
    }

    /// Cruiser DeathRider aborted before its fatal force-death. Withdraw only
    /// the host's cinematic capture; ForceDeath remains the lethal fail-closed path.
    internal bool ReleaseCruiserCaptive(ulong id)
    {
        if (!_ready || !AI.IsOwner || !_captives.ContainsKey(id)) return false;
        Release(id, "aborted Company Cruiser capture");
        return !_captives.ContainsKey(id);
    }

    /// Owner adds a living player to the shared roster.
    internal void Swallow(PlayerControllerB player)
    {
        if (!_ready || !AI.IsOwner || player == null || player.isPlayerDead || !player.isPlayerControlled || _captives.ContainsKey(player.playerClientId) || _captives.Count >= 32) return;
        _captives[player.playerClientId] = Now;
        AI.Fear?.PlayerSwallowed(player.playerClientId, _captives[player.playerClientId]);
        AI.SetSatisfiedRandom();
        AI.TongueAttack.PublishRosterChange();
        RaptorPlugin.Log.LogInfo($"[Stomach] swallowed living player {player.playerClientId}; occupants={_captives.Count}");
        RaptorDuplicateDiagnostics.Report(AI, "AI-owner gulp");
    }

    /// <summary>
    /// Non-owner mirror of the owner's roster. Retained stages are capped at 4, entries whose id is
    /// ulong.MaxValue are skipped, fear is notified only for ids not already present, and each
    /// entry's compartment decides tail membership.
    /// </summary>
    internal void Sync(SwallowedPlayer[] authoritative, byte retainedDigested = 0)
    {
        if (!_ready || AI.IsOwner || authoritative == null) return;
        _digestedStages = (byte)Math.Min(4, (int)retainedDigested);
        var ids = new HashSet<ulong>();
        foreach (var captive in authoritative)
        {
            if (captive.Id == ulong.MaxValue) continue;
            ids.Add(captive.Id);
            if (!_captives.ContainsKey(captive.Id))
            {
                if (AI.Fear != null) AI.Fear.PlayerSwallowed(captive.Id, captive.Since);
                else RaptorPlugin.Log.LogWarning($"[RaptorFear] no fear component for roster insertion Raptor={AI.NetworkObjectId}, victim={captive.Id}");
            }
            _captives[captive.Id] = captive.Since;
            if (captive.Compartment == CaptiveCompartment.Tail) _tailCaptives.Add(captive.Id);
            else _tailCaptives.Remove(captive.Id);
        }
        // Ids missing from the authoritative roster are removed locally. When a tail occupant
        // disappears while the Raptor is laying, and no teleporter extraction protects that
        // player, the local player gets the tail exit armed.
        var missing = new List<ulong>();
        foreach (ulong id in _captives.Keys) if (!ids.Contains(id)) missing.Add(id);
        foreach (ulong id in missing)
        {
            if (_tailCaptives.Contains(id) && AI.PillTailTransfer != null && AI.PillTailTransfer.IsLaying &&
                !IsTeleportExtractionProtected(id))
            {
                if (StartOfRound.Instance?.localPlayerController?.playerClientId == id)
                    ArmTailLayExit(id);
            }
            _captives.Remove(id);
            _tailCaptives.Remove(id);
            _observedDeadAt.Remove(id);
            _pendingDigestionDeaths.Remove(id);
        }
        // Refreshes the target registry after every sync so it sees the updated roster.
        RaptorCaptiveTargetRegistry.Refresh(this);
    }

    /// <summary>
    /// Owner handler for a victim's death report. The sender's transport id must match the player's
    /// actualClientId and the player must be in the belly. A player the owner already sees as dead
    /// is recorded at once; otherwise the report waits in _pendingDigestionDeaths. It returns true
    /// for a queued report, and for an immediate one only if the recording succeeds.
    /// </summary>
    internal bool AcceptAuthenticatedDigestionDeath(ulong playerId, ulong transportId)
    {
        if (!_ready || !AI.IsOwner || !HasDigestingVictim(playerId)) return false;
        var player = FindPlayer(playerId);
        if (player == null || player.actualClientId != transportId) return false;
        if (player.isPlayerDead) return RecordDigestionDeath(playerId);
        _pendingDigestionDeaths[playerId] = (player, transportId, Now);
        return true;
    }

    /// <summary>
    /// Walks a copy because entries are removed. Entries are dropped when the player left the
    /// belly, the report is older than the grace period, or the player instance or transport id
    /// changed. An entry is recorded once the same player is seen dead; if recording declines, the
    /// entry waits until the grace runs out.
    /// </summary>
    private void FlushPendingDigestionDeaths()
    {
        if (_pendingDigestionDeaths.Count == 0) return;
        foreach (var pending in new List<KeyValuePair<ulong, (PlayerControllerB Player, ulong TransportId, double ObservedAt)>>(_pendingDigestionDeaths))
        {
            ulong id = pending.Key;
            if (!HasDigestingVictim(id) || Now - pending.Value.ObservedAt > DigestionDeathGraceSeconds) { _pendingDigestionDeaths.Remove(id); continue; }
            var player = FindPlayer(id);
            if (player == null || !ReferenceEquals(player, pending.Value.Player) ||
                player.actualClientId != pending.Value.TransportId) { _pendingDigestionDeaths.Remove(id); continue; }
            if (player.isPlayerDead) RecordDigestionDeath(id);
        }
    }

    /// <summary>
    /// Belly captives only. A cadaver reservation takes the death instead, with no retained stage.
    /// Otherwise the captive leaves the roster and retained stages rise by one up to 4, so a fifth
    /// digestion keeps 4.
    /// </summary>
    internal bool RecordDigestionDeath(ulong playerId)
    {
        if (!_ready || !AI.IsOwner || !_captives.ContainsKey(playerId) || _tailCaptives.Contains(playerId)) return false;
        if (AI.CadaverContainment?.HasReservation(playerId) == true)
        {
            RaptorPlugin.Log.LogInfo($"[Cadaver] digestion death player={playerId} redirected to held Bloom; no retained fullness.");
            return false;
        }
        _captives.Remove(playerId);
        _observedDeadAt.Remove(playerId);
        _pendingDigestionDeaths.Remove(playerId);
        _digestedStages = (byte)Math.Min(4, _digestedStages + 1);
        AI.TongueAttack.PublishRosterChange();
        RaptorTeleporterBridge.NotifyDigested(AI, playerId);
        RaptorPlugin.Log.LogInfo($"[Stomach] digestion killed {playerId}; retained={_digestedStages}, living={LivingOccupants}, stage={BellyStage}/4");
        return true;
    }

    /// <summary>
    /// Owner-side; only a living captive is released, and a dead or missing player returns false.
    /// </summary>
    internal bool ReleaseTeleportedPlayer(ulong victimId)
    {
        if (!AI.IsOwner || !_captives.ContainsKey(victimId)) return false;
        var player = FindPlayer(victimId);
        if (player == null || player.isPlayerDead) return false;
        Release(victimId, "ship teleporter extraction");
        return true;
    }

    private bool IsTeleportExtractionProtected(ulong victimId) =>
        victimId == _teleporterExtractedId && Time.time < _teleporterExtractedUntil;

    /// <summary>
    /// Opens a Time.time window in which Tick unhides the player and skips re-hiding, Sync does not
    /// arm a tail exit, and LateUpdate releases this client's capture.
    /// </summary>
    internal void ExpectTeleporterExtraction(ulong victimId)
    {
        _teleporterExtractedId = victimId;
        _teleporterExtractedUntil = Time.time + RaptorTeleporterRules.LocalExtractionGraceSeconds;
    }

    /// <summary>
    /// Also releases the local capture at once when the extracted player is this client.
    /// </summary>
    internal void CompleteTeleporterExtractionLocally(ulong victimId)
    {
        ExpectTeleporterExtraction(victimId);
        RaptorCaptiveTargetRegistry.MarkLocallyTeleportedOut(victimId);
        if (StartOfRound.Instance != null && StartOfRound.Instance.localPlayerController != null &&
            StartOfRound.Instance.localPlayerController.playerClientId == victimId) RestoreLocal();
    }

    /// Hides a digested player's corpse so the ship teleporter cannot recover it.
    internal void SuppressDigestedBody(ulong victimId)
    {
        // Hides the corpse now and keeps the id in the set so later Ticks hide any corpse that
        // appears afterward.
        _digestedVictimIds.Add(victimId);
        HideConsumedCorpses();
    }

    /// <summary>
    /// Clearing deadBody after deactivating it makes later passes skip that player until a new
    /// corpse reference appears.
    /// </summary>
    private void HideConsumedCorpses()
    {
        foreach (ulong victimId in _digestedVictimIds)
        {
            var player = FindPlayer(victimId);
            if (player == null || player.deadBody == null) continue;
            player.deadBody.gameObject.SetActive(false);
            player.deadBody = null;
            RaptorPlugin.Log.LogInfo($"[Teleporter] Digested player {victimId}: corpse unavailable to ship teleporter.");
        }
    }

    /// Rage may disgorge one living prey. Acceptance occurs only on the AI owner.
    internal void RegurgitateOne()
    {
        if (!AI.IsOwner) return;
        var choices = new List<ulong>();
        foreach (ulong id in _captives.Keys)
        {
            var player = FindPlayer(id);
            if (!_tailCaptives.Contains(id) && player != null && player.isPlayerControlled && !player.isPlayerDead) choices.Add(id);
        }
        if (choices.Count == 0) return;
        Release(choices[UnityEngine.Random.Range(0, choices.Count)], "rage regurgitation");
    }

    /// Chemical-Jug payload for truck/dead-wake regurgitation. It withdraws every
    /// living occupant through one owner-side roster publication; retained dead
    /// digestion stages remain intact.
    internal int RegurgitateAllLiving()
    {
        if (!_ready || !AI.IsOwner) return 0;
        var released = new List<ulong>();
        foreach (ulong id in _captives.Keys)
        {
            var player = FindPlayer(id);
            if (player != null && player.isPlayerControlled && !player.isPlayerDead) released.Add(id);
        }
        foreach (ulong id in released)
        {
            _tailCaptives.Remove(id);
            _captives.Remove(id);
            _observedDeadAt.Remove(id);
            _pendingDigestionDeaths.Remove(id);
        }
        if (released.Count > 0) AI.TongueAttack.PublishRosterChange();
        RaptorPlugin.Log.LogInfo($"[ChemicalJug] regurgitated all {released.Count} living players; retainedDigestedStages={_digestedStages} unchanged.");
        return released.Count;
    }

    /// <summary>
    /// Unlike the other release paths, this also zeroes retained stages and the corpse-hiding set.
    /// It returns early when there is nothing to clear, so no empty roster is published.
    /// </summary>
    internal void ReleaseAll(string reason)
    {
        if (!AI.IsOwner) return;
        if (_captives.Count == 0 && _digestedStages == 0) return;
        _captives.Clear();
        _tailCaptives.Clear();
        _observedDeadAt.Clear();
        _pendingDigestionDeaths.Clear();
        _digestedVictimIds.Clear();
        _digestedStages = 0;
        AI.TongueAttack.PublishRosterChange();
        RaptorPlugin.Log.LogInfo("[Stomach] released all occupants and digested remains: " + reason);
    }

    /// <summary>
    /// Returns without publishing when the id is not on the roster, so repeated calls do not resend
    /// the roster.
    /// </summary>
    private void Release(ulong id, string reason)
    {
        if (!_captives.Remove(id)) return;
        _tailCaptives.Remove(id);
        _observedDeadAt.Remove(id);
        _pendingDigestionDeaths.Remove(id);
        AI.TongueAttack.PublishRosterChange();
        RaptorPlugin.Log.LogInfo($"[Stomach] released living player {id}: {reason}");
    }

    /// <summary>
    /// Per-update pass on every client. It restores deferred beam masks, runs the owner's roster
    /// cleanup, then brings concealment in line with the roster: players who left, or who are under
    /// extraction protection, are unhidden, and the rest are hidden.
    /// </summary>
    internal void Tick()
    {
        if (!_ready || StartOfRound.Instance == null) return;
        HideConsumedCorpses();
        if (_beamRestorePending.Count > 0)
        {
            // Walks a copy of the keys because restored entries are removed during the loop.
            foreach (ulong playerId in new List<ulong>(_beamRestorePending.Keys))
            {
                var pending = _beamRestorePending[playerId];
                if (Time.time < pending.RestoreAt) continue;
                pending.Mask.Restore();
                _beamRestorePending.Remove(playerId);
                RaptorPlugin.Log.LogInfo($"[TeleporterVFX] Native beam particles restored after player {playerId} extraction.");
            }
        }
        if (AI.IsOwner)
        {
            FlushPendingDigestionDeaths();
            var dead = new List<ulong>();
            // Owner cleanup. Every captive is dropped while the ship is in its ship phase or
            // leaving, or when its player script is gone.
            foreach (ulong id in _captives.Keys)
            {
                var player = FindPlayer(id);
                if (player == null || StartOfRound.Instance.inShipPhase || StartOfRound.Instance.shipIsLeaving) dead.Add(id);
                else if (player.isPlayerDead)
                {
                    // The first dead sighting stores the time, and the captive is dropped once the
                    // grace has passed. For example, if the player is first seen dead at t = 10,
                    // the captive goes on the first Tick at or after t = 13, without raising
                    // retained stages.
                    if (!_observedDeadAt.TryGetValue(id, out double at)) _observedDeadAt[id] = Now;
                    else if (Now - at >= DigestionDeathGraceSeconds) dead.Add(id);
                }
                else if (!player.isPlayerControlled)
                {
                    // A digestion death in progress can momentarily report the
                    // player as not controlled. Keep the same-identity pending
                    // request alive instead of evicting it; unrelated or unlinked
                    // disconnect still releases.
                    if (!_pendingDigestionDeaths.TryGetValue(id, out var pending) ||
                        !ReferenceEquals(player, pending.Player) ||
                        player.actualClientId != pending.TransportId || Now - pending.ObservedAt > DigestionDeathGraceSeconds)
                        dead.Add(id);
                }
                else _observedDeadAt.Remove(id);
            }
            if (dead.Count > 0)
            {
                foreach (ulong id in dead)
                {
                    _captives.Remove(id);
                    _tailCaptives.Remove(id);
                    _observedDeadAt.Remove(id);
                    _pendingDigestionDeaths.Remove(id);
                }
                AI.TongueAttack.PublishRosterChange();
            }
        }
        // Early attachment state of players no longer captive is restored here.
        foreach (ulong id in new List<ulong>(_earlyReelAttachments.Keys))
            if (!_captives.ContainsKey(id)) { _earlyReelAttachments[id].Restore(); _earlyReelAttachments.Remove(id); }
        // Iterates a copy because Unhide removes entries from _hidden.
        foreach (ulong id in new List<ulong>(_hidden.Keys))
            if (!_captives.ContainsKey(id) || IsTeleportExtractionProtected(id))
                Unhide(id);
        // Concealment is applied again on every pass, so renderers or the collider turned back on
        // between passes are switched off again.
        foreach (var id in _captives.Keys)
        {
            if (IsTeleportExtractionProtected(id)) continue; // Native beam owns visuals
            if (!_hidden.ContainsKey(id)) Hide(id);
            if (!_hidden.TryGetValue(id, out var hidden)) continue;
            var remote = FindPlayer(id);
            // Only remote captives are muffled; the local player's own voice is left untouched.
            if (remote != null && !ReferenceEquals(remote, StartOfRound.Instance.localPlayerController))
                AddVoiceMuffle(remote, hidden);
            hidden.Nameplate?.Hide();
            hidden.CadaverFlowers?.Hide();
            hidden.Attachments?.Enforce();
            hidden.BeamMask?.Enforce();
            if (hidden.Body != null) hidden.Body.enabled = false;
            foreach (var renderer in hidden.Renderers)
                if (renderer != null) renderer.enabled = false;
        }
    }

    /// <summary>
    /// Takes charge of an attachment capture from the reel. A hidden captive's record swaps it in
    /// and restores the old one; a captive not yet hidden has it parked for Hide; anyone else, or
    /// any call before Initialize, has it restored at once.
    /// </summary>
    internal void AcceptEarlyAttachments(ulong id, RaptorCapturedPlayerAttachments early)
    {
        if (!_ready) { early.Restore(); return; }
        if (_hidden.TryGetValue(id, out var hidden))
        {
            hidden.Attachments?.Restore();
            hidden.Attachments = early;
            early.Enforce();
        }
        else if (_captives.ContainsKey(id))
        {
            if (_earlyReelAttachments.TryGetValue(id, out var old)) old.Restore();
            _earlyReelAttachments[id] = early;
        }
        else early.Restore();
    }

    /// <summary>
    /// Records original state before disabling anything. For the local player who is already held,
    /// the originals come from CaptureLocal's saved flags, because LateUpdate has already changed
    /// the live ones. Otherwise the reel ragdoll's recorded originals take precedence over the
    /// renderers' current state.
    /// </summary>
    private void Hide(ulong id)
    {
        var player = FindPlayer(id);
        if (player == null) return;
        var renderers = new[] { player.thisPlayerModel, player.thisPlayerModelLOD1, player.thisPlayerModelLOD2, player.thisPlayerModelArms };
        var isLocal = ReferenceEquals(player, StartOfRound.Instance.localPlayerController);
        var hidden = new HiddenAppearance
        {
            Renderers = renderers,
            Enabled = new bool[renderers.Length],
            Body = player.playerCollider,
            BodyEnabled = player.playerCollider != null &&
                (isLocal && ReferenceEquals(_controlled, player) ? _colliderEnabled : player.playerCollider.enabled),
        };
        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] == null) continue;
            hidden.Enabled[i] = isLocal && ReferenceEquals(_controlled, player)
                ? _localRendererEnabled[i]
                : AI.ReelRagdoll != null && AI.ReelRagdoll.TryOriginalRenderer(id, i, out bool original)
                    ? original : renderers[i].enabled;
            renderers[i].enabled = false;
        }
        if (player.playerCollider != null) player.playerCollider.enabled = false;
        // A mask still waiting for deferred restore is reused, so the masked state is not captured
        // as if it were the original.
        if (_beamRestorePending.TryGetValue(id, out var pendingMask))
        {
            hidden.BeamMask = pendingMask.Mask;
            _beamRestorePending.Remove(id);
        }
        else hidden.BeamMask = RaptorTeleporterParticleMask.Capture(player);
        hidden.Nameplate = RaptorCapturedNameplate.Capture(player);
        hidden.Nameplate.Hide();
        hidden.CadaverFlowers = new RaptorCapturedCadaverFlowers(id);
        hidden.CadaverFlowers.Hide();
        // The reel ragdoll may already own the captured attachments. If none was
        // produced, use the ordinary belly capture path unchanged.
        if (!_earlyReelAttachments.Remove(id, out var early)) early = AI.ReelRagdoll?.TakeCapturedAttachments(id);
        hidden.Attachments = early ?? RaptorCapturedPlayerAttachments.Capture(player, AI.NetworkObjectId);
        hidden.Attachments.Enforce();
        _hidden[id] = hidden;
        // The local player's voice is not muffled, the same rule Tick applies.
        if (!isLocal) AddVoiceMuffle(player, hidden);
    }

    /// <summary>
    /// Renderer and collider state return only when the player still exists; nameplate, flowers,
    /// attachments, particles and voice are restored either way. Flowers are told whether the
    /// player is alive.
    /// </summary>
    private void Unhide(ulong id)
    {
        if (_earlyReelAttachments.Remove(id, out var early)) early.Restore();
        if (!_hidden.TryGetValue(id, out var hidden)) return;
        var player = FindPlayer(id);
        if (player != null)
        {
            for (int i = 0; i < hidden.Renderers.Length; i++)
                if (hidden.Renderers[i] != null) hidden.Renderers[i].enabled = hidden.Enabled[i];
            if (hidden.Body != null) hidden.Body.enabled = hidden.BodyEnabled;
        }
        if (hidden.BeamMask != null)
        {
            // During a protected teleporter extraction the particle mask is kept
            // until the beam ends; otherwise it is restored immediately.
            if (RaptorTeleporterVisualRules.DeferParticleRestore(
                IsTeleportExtractionProtected(id)))
            {
                _beamRestorePending[id] = (hidden.BeamMask, Time.time + RaptorTeleporterVisualRules.ParticleRestoreGraceSeconds);
                RaptorPlugin.Log.LogInfo($"[TeleporterVFX] Deferring player {id} native particle restoration until beam ends.");
            }
            else hidden.BeamMask.Restore();
        }
        hidden.Nameplate?.Restore();
        hidden.CadaverFlowers?.Restore(player != null && !player.isPlayerDead);
        hidden.Attachments?.Restore();
        RemoveVoiceMuffle(hidden);
        _hidden.Remove(id);
    }

    // Per-source muffling of a swallowed player's voice; everything changed here
    // is captured first and restored by RemoveVoiceMuffle.
    private static void AddVoiceMuffle(PlayerControllerB p, HiddenAppearance h)
    {
        var source = p.currentVoiceChatAudioSource;
        if (source == null) return;
        if (h.VoiceSource != source || h.VoiceIngameSettings != p.currentVoiceChatIngameSettings)
        {
            RemoveVoiceMuffle(h);
            h.VoiceSource = source;
            h.VoiceOriginal = new RaptorVoiceAudioState(source);
            h.VoiceOriginalCaptured = true;
            h.VoiceOriginalPosition = source.transform.position;
            h.VoicePositionAdjusted = false;
            h.VoiceRelocationUnsafeLogged = false;
            h.VoicePlayer = p;
            h.VoiceMuffleOriginal = p.voiceMuffledByEnemy;
            h.VoiceIngameSettings = p.currentVoiceChatIngameSettings;
            h.VoiceOriginal2D = h.VoiceIngameSettings != null && h.VoiceIngameSettings.set2D;
            h.VoiceOcclusion = source.GetComponent<OccludeAudio>();
            if (h.VoiceOcclusion != null)
            {
                h.VoiceOcclusionOverriding = h.VoiceOcclusion.overridingLowPass;
                h.VoiceOcclusionCutoff = h.VoiceOcclusion.lowPassOverride;
            }
            var filter = source.GetComponent<AudioLowPassFilter>();
            // An existing filter's values are recorded to be put back later, while a filter added
            // here is marked for destruction.
            if (filter == null) { filter = source.gameObject.AddComponent<AudioLowPassFilter>(); h.FilterCreated = true; }
            else { h.FilterCreated = false; h.FilterEnabled = filter.enabled; h.FilterCutoff = filter.cutoffFrequency; }
            h.Filter = filter;
            h.FilterResonanceQ = filter.lowpassResonanceQ;
            h.VoiceDsp = source.GetComponent<RaptorSwallowedVoiceDsp>();
            h.VoiceDspCreated = h.VoiceDsp == null;
            if (h.VoiceDspCreated) h.VoiceDsp = source.gameObject.AddComponent<RaptorSwallowedVoiceDsp>();
            // The DSP is configured with the current audio output sample rate each time a new
            // source is captured.
            if (h.VoiceDsp != null) h.VoiceDsp.Configure(AudioSettings.outputSampleRate);
            h.VoiceDspLogged = false;
            h.VoiceDspSilentLogged = false;
            h.VoiceDspActivatedAt = Time.time;
            RaptorPlugin.Log.LogInfo(
                $"[StomachVoice] player={p.playerClientId} " +
                $"swallowed hearing range={RaptorDevConfig.SwallowedVoiceHearingDistance.Value:0.#}m, " +
                "low-pass=500Hz; " +
                $"occlusionOverride={h.VoiceOcclusion != null}, " +
                $"set2DWas={h.VoiceOriginal2D}, panWas={source.panStereo:0.00}, " +
                $"sourceMatchesVoiceAudio={h.VoiceIngameSettings != null && h.VoiceIngameSettings.voiceAudio == source} " +
                "(remote listener)");
        }
        // Written on every call, so if these values are changed between calls they are set again
        // on the next call.
        p.voiceMuffledByEnemy = true;
        if (p.currentVoiceChatIngameSettings != null) p.currentVoiceChatIngameSettings.set2D = false;
        if (h.VoiceOcclusion != null)
        {
            h.VoiceOcclusion.overridingLowPass = true;
            h.VoiceOcclusion.lowPassOverride = RaptorSwallowedVoice.MuffleCutoffHz;
        }
        if (h.VoiceDsp != null)
        {
            h.VoiceDsp.enabled = true;
            h.VoiceDsp.SetActive(true);
            // Logs once after three non-silent blocks, as 10·log10(output/input) with each energy
            // floored at 1. For example, output 250 and input 1000 give about −6.0 dB.
            if (!h.VoiceDspLogged && h.VoiceDsp.VoicedBlocks >= 3)
            {
                h.VoiceDspLogged = true;
                double inputEnergy = Math.Max(1, h.VoiceDsp.InputEnergyMicro);
                double dB = 10 * Math.Log10(Math.Max(1, h.VoiceDsp.OutputEnergyMicro) / inputEnergy);
                RaptorPlugin.Log.LogInfo(
                    $"[StomachDSP] player={p.playerClientId} " +
                    $"NON-SILENT voice buffers={h.VoiceDsp.VoicedBlocks}, " +
                    $"allBlocks={h.VoiceDsp.ProcessedBlocks}, " +
                    $"energyChangeDb={dB:0.0}, cutoff=500Hz three-pole.");
            }
            else if (!h.VoiceDspLogged && !h.VoiceDspSilentLogged &&
                     Time.time - h.VoiceDspActivatedAt > 3f)
            {
                h.VoiceDspSilentLogged = true;
                RaptorPlugin.Log.LogWarning(
                    $"[StomachDSP] player={p.playerClientId} " +
                    $"no audible PCM yet: totalBlocks={h.VoiceDsp.ProcessedBlocks}, " +
                    $"nonSilentBlocks={h.VoiceDsp.VoicedBlocks}. " +
                    "If the player is speaking, voice may be routed through another Dissonance source.");
            }
        }
        if (h.Filter != null)
        {
            h.Filter.enabled = true;
            h.Filter.cutoffFrequency = RaptorSwallowedVoice.MuffleCutoffHz;
            // Leave resonance finite; a stomach voice should feel damped, not ringing.
            h.Filter.lowpassResonanceQ = 1f;
        }
        // Range is applied last, after filter and occlusion, on every call.
        RaptorSwallowedVoice.ApplyRange(source, RaptorDevConfig.SwallowedVoiceHearingDistance.Value);
    }

    /// <summary>
    /// Undoes AddVoiceMuffle. Components added here are destroyed, existing ones get their recorded
    /// values back, and the record's references are cleared so the next AddVoiceMuffle captures
    /// afresh.
    /// </summary>
    private static void RemoveVoiceMuffle(HiddenAppearance h)
    {
        if (h.VoiceDsp != null)
        {
            h.VoiceDsp.SetActive(false);
            if (h.VoiceDspCreated) UnityEngine.Object.Destroy(h.VoiceDsp);
        }
        h.VoiceDsp = null;
        h.VoiceDspCreated = false;
        h.VoiceDspLogged = false;
        h.VoiceDspSilentLogged = false;
        if (h.VoicePlayer != null) h.VoicePlayer.voiceMuffledByEnemy = h.VoiceMuffleOriginal;
        if (h.VoiceIngameSettings != null) h.VoiceIngameSettings.set2D = h.VoiceOriginal2D;
        h.VoicePlayer = null;
        h.VoiceIngameSettings = null;
        if (h.VoiceOcclusion != null)
        {
            h.VoiceOcclusion.overridingLowPass = h.VoiceOcclusionOverriding;
            h.VoiceOcclusion.lowPassOverride = h.VoiceOcclusionCutoff;
        }
        h.VoiceOcclusion = null;
        if (h.Filter != null)
        {
            if (h.FilterCreated) UnityEngine.Object.Destroy(h.Filter);
            else
            {
                h.Filter.enabled = h.FilterEnabled;
                h.Filter.cutoffFrequency = h.FilterCutoff;
                h.Filter.lowpassResonanceQ = h.FilterResonanceQ;
            }
        }
        // The source's audio state returns only if it was captured, and its position only if
        // UpdateRemoteVoiceAnchors moved it.
        if (h.VoiceSource != null && h.VoiceOriginalCaptured)
        {
            h.VoiceOriginal.Restore(h.VoiceSource);
            if (h.VoicePositionAdjusted) h.VoiceSource.transform.position = h.VoiceOriginalPosition;
        }
        h.VoicePositionAdjusted = false;
        h.Filter = null;
        h.FilterCreated = false;
        h.VoiceSource = null;
        h.VoiceOriginalCaptured = false;
        h.VoiceRelocationUnsafeLogged = false;
    }

    /// <summary>
    /// The timer is saved only once per pause, then pinned to infinity every frame so the
    /// regeneration countdown never completes while the player is digesting.
    /// </summary>
    private void PauseLocalBellyRegeneration(PlayerControllerB player)
    {
        if (!_bellyRegenerationPaused)
        {
            _regenerationTimerBeforeSwallow = player.healthRegenerateTimer;
            _bellyRegenerationPaused = true;
            RaptorPlugin.Log.LogInfo($"[Digestion] temporarily suspending vanilla 1HP/s critical-health regeneration for player={player.playerClientId}");
        }
        player.healthRegenerateTimer = float.PositiveInfinity;
    }

    /// <summary>
    /// Clears the flag even when the player is null, as happens when RestoreLocal runs with nothing
    /// held, so the next pause saves a fresh timer.
    /// </summary>
    private void RestoreLocalBellyRegeneration(PlayerControllerB player)
    {
        if (!_bellyRegenerationPaused) return;
        _bellyRegenerationPaused = false;
        if (player != null)
        {
            player.healthRegenerateTimer = _regenerationTimerBeforeSwallow;
            RaptorPlugin.Log.LogInfo($"[Digestion] restored vanilla health regeneration for player={player.playerClientId}");
        }
    }

    /// <summary>
    /// Per-frame client pass: belly visuals, concealment of every hidden captive, then the local
    /// player's capture, reel, digestion and release.
    /// </summary>
    private void LateUpdate()
    {
        if (!_ready || AI == null) return;
        UpdateBelly();
        // Keep every hidden captive's nameplate and attachments concealed.
        foreach (var hidden in _hidden.Values)
        {
            hidden.Nameplate?.Hide();
            hidden.CadaverFlowers?.Hide();
            hidden.Attachments?.Enforce();
        }
        if (StartOfRound.Instance == null) return;
        var local = StartOfRound.Instance.localPlayerController;
        // With no local player, any held capture is released.
        if (local == null) { RestoreLocal(); return; }
        var snapshot = AI.TongueAttack.Snapshot;
        // The local player is being reeled when the tongue snapshot names them in the reel or
        // swallow phase with an empty-hand contact.
        bool reeling = snapshot.Contact == TongueContact.EmptyHand && snapshot.PlayerId == local.playerClientId &&
                       (snapshot.Phase == TonguePhase.Reeling || snapshot.Phase == TonguePhase.Swallowing);
        bool inside = _captives.TryGetValue(local.playerClientId, out double observedAt);
        if (local.playerClientId == _teleporterExtractedId &&
            Time.time < _teleporterExtractedUntil)
        {
            // Native teleport wins over gameplay state: stale belly occupancy
            // and a roster publication lost before the host cleanup pass must
            // not trap the local player inside.
            RestoreLocal();
            return;
        }
        // Capture only while the player is alive and controlled; a dead or uncontrolled player
        // falls through to the release branch.
        if ((reeling || inside) && !local.isPlayerDead && local.isPlayerControlled)
        {
            // CaptureLocal saves state only on the first frame for this player; the input and
            // collision flags below are forced again every frame.
            CaptureLocal(local);
            local.disableMoveInput = true;
            local.disableLookInput = true;
            local.disableInteract = true;
            local.inSpecialInteractAnimation = true;
            if (local.thisController != null) local.thisController.detectCollisions = false;
            if (local.playerCollider != null) local.playerCollider.enabled = false;
            if (inside)
            {
                (_localStomachView ??= new RaptorStomachView()).Update(local);
                bool tailOccupant = IsInTail(local.playerClientId);
                if (tailOccupant) RestoreLocalBellyRegeneration(local);
                else PauseLocalBellyRegeneration(local);
                // Tail occupants follow the rig's pelvis, hips or first tail node; belly occupants
                // sit 1.45 m above the Raptor's origin.
                local.transform.position = tailOccupant
                    ? TailWorldPosition
                    : AI.transform.TransformPoint(new Vector3(0, 1.45f, 0));
                // Tail occupants keep no digestion schedule, so moving back to the belly starts a
                // fresh one.
                if (tailOccupant) { _nextDigestAt = 0; _lastLocalDigestDamageAt = double.NegativeInfinity; }
                // The first belly frame schedules the first tick one interval after the later of
                // now and the swallow time, so a late join does not tick at once.
                if (!tailOccupant && _nextDigestAt == 0)
                    _nextDigestAt = Math.Max(Now, observedAt) + RaptorTuning.DigestionTickSeconds;
                if (!tailOccupant && Now >= _nextDigestAt)
                {
                    _nextDigestAt = Now + RaptorTuning.DigestionTickSeconds;
                    _lastLocalDigestDamageAt = Now;
                    int before = local.health;
                    // Asks the rule, before damage is applied and with the death flag false,
                    // whether this tick is expected to be fatal.
                    bool needsFinalKill = RaptorDigestionRules.NeedsFatalCompletion(before,
                        RaptorTuning.DigestionDamagePerTick, false);
                    // A tick that is expected to be fatal must not spawn a corpse.
                    bool originalDontSpawn = local.overrideDontSpawnBody;
                    if (needsFinalKill) local.overrideDontSpawnBody = true;
                    // The try/finally puts the corpse flag back even if DamagePlayer throws.
                    try
                    {
                        local.DamagePlayer(RaptorTuning.DigestionDamagePerTick);
                    }
                    finally
                    {
                        local.overrideDontSpawnBody = originalDontSpawn;
                    }
                    // Asks again with the real death flag. If the rule still wants completion, the
                    // player is killed directly with suffocation as the cause, and corpse spawning
                    // is turned off for just that call.
                    if (RaptorDigestionRules.NeedsFatalCompletion(before, RaptorTuning.DigestionDamagePerTick, local.isPlayerDead))
                    {
                        bool originalDontSpawnBody = local.overrideDontSpawnBody;
                        local.overrideDontSpawnBody = true;
                        try
                        {
                            local.KillPlayer(Vector3.zero, false, CauseOfDeath.Suffocation, 0);
                        }
                        finally
                        {
                            local.overrideDontSpawnBody = originalDontSpawnBody;
                        }
                        RaptorPlugin.Log.LogInfo($"[Digestion] lethal tick player={local.playerClientId} " +
                            $"before={before} after={local.health} dead={local.isPlayerDead}; " +
                            "native death completion on victim client");
                    }
                    else if (before <= 15 || local.health <= 15)
                        RaptorPlugin.Log.LogInfo($"[Digestion] tick player={local.playerClientId} " +
                            $"before={before} after={local.health} critical={local.criticallyInjured} " +
                            $"dead={local.isPlayerDead}");
                    // A death from this tick is reported straight away through the guarded local
                    // path.
                    if (local.isPlayerDead) FinishLocalDigestionDeath(local);
                }
            }
            else
            {
                // A new snapshot sequence marks a new reel, so the starting point is captured once
                // per reel.
                if (_reelSequence != snapshot.Sequence) { _reelSequence = snapshot.Sequence; _reelFrom = local.transform.position; }
                Vector3 mouth = AI.TongueAttack.Visual.Muzzle + AI.transform.forward * 0.23f;
                if (snapshot.Phase == TonguePhase.Reeling)
                {
                    // Progress is the elapsed phase time divided by the reel duration, clamped to
                    // 0..1; halfway through the reel, the player stands halfway between the start
                    // and the mouth.
                    float progress = Mathf.Clamp01((float)((Now - snapshot.PhaseAt) / RaptorTuning.TonguePlayerReelSeconds));
                    local.transform.position = Vector3.Lerp(_reelFrom, mouth, progress);
                }
                else local.transform.position = mouth;
            }
            // While reeling only the body model stays visible; once inside, every local renderer
            // is off.
            PresentLocalModel(inside);
            HideFirstPersonHelmet();
            SetOrbitCamera(local);
            if (inside && !_reportedBellyCamera)
            {
                _reportedBellyCamera = true;
                RaptorDuplicateDiagnostics.Report(AI, "first captive camera frame");
            }
        }
        else
        {
            // Just-died path for a belly occupant who died within 2 s of a local tick, outside a
            // cadaver window and without a cadaver reservation; the death is still reported before
            // the capture is released.
            if (inside && !IsInTail(local.playerClientId) && local.isPlayerDead && Now - _lastLocalDigestDamageAt <= 2 &&
                Time.time >= _cadaverDeathPreparedUntil && AI.CadaverContainment?.HasReservation(local.playerClientId) != true)
                FinishLocalDigestionDeath(local);
            RestoreLocal();
        }
    }

    private void FinishLocalDigestionDeath(PlayerControllerB player)
    {
        // The Mask and cadaver windows, and a cadaver reservation, each block the report, as do an
        // earlier report or the player no longer digesting.
        if (_digestionDeathReportedLocally || !player.isPlayerDead || !HasDigestingVictim(player.playerClientId) ||
            // A Mask apparition has already committed to imminent native same-
            // controller cleanup and must never reach the AI owner's marker.
            Time.time < _maskDeathPreparedUntil || Time.time < _cadaverDeathPreparedUntil ||
            AI.CadaverContainment?.HasReservation(player.playerClientId) == true) return;
        _digestionDeathReportedLocally = true;
        // Suppress the local victim's corpse; completion is still recorded by the
        // AI owner's normal authenticated path.
        SuppressDigestedBody(player.playerClientId);
        // The owner records the death only after its own checks in
        // AcceptAuthenticatedDigestionDeath; this client only sends the report.
        AI.TongueAttack.ReportDigestionDeath(player.playerClientId);
        RaptorPlugin.Log.LogInfo($"[Digestion] finalized player={player.playerClientId}, " +
            $"corpse suppressed and owner notification sent; Raptor={AI.NetworkObjectId}");
        // Clearing the tick time keeps the just-died path in LateUpdate from matching again.
        _lastLocalDigestDamageAt = double.NegativeInfinity;
    }

    /// <summary>
    /// Moves each remote captive's voice playback transform to the belly or tail point, so other
    /// listeners hear them from inside the Raptor. Captives without a matching muffled source, and
    /// the local player, are skipped.
    /// </summary>
    internal void UpdateRemoteVoiceAnchors()
    {
        // Evaluated once per refresh and shared across every captive below.
        Vector3 bellyPosition = AI.IsTruckResting
            ? AI.transform.TransformPoint(new Vector3(0, 1.75f, 0.42f))
            : AI.transform.TransformPoint(BellyVoiceRootLocal);
        Vector3 tailPosition = TailWorldPosition;
        foreach (var captive in _hidden)
        {
            if (!_captives.ContainsKey(captive.Key)) continue;
            var player = FindPlayer(captive.Key);
            if (player == null || ReferenceEquals(player, StartOfRound.Instance.localPlayerController)) continue;
            var hidden = captive.Value;
            AddVoiceMuffle(player, hidden);
            var source = hidden.VoiceSource;
            // Skips a player whose muffle did not take hold, or whose voice source has changed
            // since it was captured.
            if (source == null || source != player.currentVoiceChatAudioSource) continue;
            var sourceTransform = source.transform;
            if (sourceTransform == player.transform || player.transform.IsChildOf(sourceTransform))
            {
                // Never reposition another player's actual controller. If Dissonance
                // exposes no child playback source, keep the ordinary remote anchor.
                if (!hidden.VoiceRelocationUnsafeLogged)
                {
                    hidden.VoiceRelocationUnsafeLogged = true;
                    RaptorPlugin.Log.LogWarning($"[StomachVoice] player={captive.Key} playback transform is player root/ancestor; skipping unsafe repositioning.");
                }
                continue;
            }
            // The anchoring message is logged only on the first move of each muffle capture.
            if (!hidden.VoicePositionAdjusted)
            {
                RaptorPlugin.Log.LogInfo(
                    $"[StomachVoice] player={captive.Key} remote playback anchored to Raptor={AI.NetworkObjectId} belly; " +
                    "source transform only (no remote-player movement).");
            }
            Vector3 position = IsInTail(captive.Key)
                ? tailPosition
                : bellyPosition;
            sourceTransform.position = position;
            // Reassert source-only range/filter after moving the source.
            AddVoiceMuffle(player, hidden);
            hidden.VoicePositionAdjusted = true;
        }
    }

    /// <summary>
    /// Runs in full once per capture. Any earlier capture is released first; the player's input,
    /// controller, collider, camera, visor and renderer state are saved, the orbit angles are set,
    /// and per-capture digestion and report flags are reset.
    /// </summary>
    private void CaptureLocal(PlayerControllerB player)
    {
        if (ReferenceEquals(_controlled, player)) return;
        RestoreLocal();
        _controlled = player;
        _moveDisabled = player.disableMoveInput;
        _lookDisabled = player.disableLookInput;
        _interactDisabled = player.disableInteract;
        _specialAnimation = player.inSpecialInteractAnimation;
        _capturedController = player.thisController;
        _controllerEnabled = _capturedController != null && _capturedController.enabled;
        _controllerDetectCollisions = _capturedController != null && _capturedController.detectCollisions;
        // If the player is already hidden, the collider's original state comes from the hidden
        // record instead of the disabled live collider.
        _colliderEnabled = player.playerCollider != null && (_hidden.TryGetValue(player.playerClientId,
            out var hidden) ? hidden.BodyEnabled : player.playerCollider.enabled);
        if (player.gameplayCamera != null)
        {
            _cameraPosition = player.gameplayCamera.transform.localPosition;
            _cameraRotation = player.gameplayCamera.transform.localRotation;
        }
        _capturedLocalVisor = player.localVisor;
        _visorsOriginalActive = _capturedLocalVisor != null && _capturedLocalVisor.gameObject.activeSelf;
        _capturedVisorCamera = player.visorCamera;
        _visorCameraOriginalEnabled = _capturedVisorCamera != null && _capturedVisorCamera.enabled;
        _localRenderers[0] = player.thisPlayerModel;
        _localRenderers[1] = player.thisPlayerModelLOD1;
        _localRenderers[2] = player.thisPlayerModelLOD2;
        _localRenderers[3] = player.thisPlayerModelArms;
        // A hidden or reel-concealed player's renderers are already disabled;
        // recover their original state instead of recording the concealed one.
        _hidden.TryGetValue(player.playerClientId, out var captured);
        for (int i = 0; i < _localRenderers.Length; i++)
        {
            if (captured != null && i < captured.Enabled.Length)
                _localRendererEnabled[i] = captured.Enabled[i];
            else if (AI.ReelRagdoll != null && AI.ReelRagdoll.TryOriginalRenderer(player.playerClientId, i, out bool original))
                _localRendererEnabled[i] = original;
            else _localRendererEnabled[i] = _localRenderers[i] != null && _localRenderers[i]!.enabled;
        }
        // The starting yaw puts the camera on the same side the player was viewing from, using
        // only the horizontal offset. For example, an offset of (0, 0, −1) gives yaw 0, directly
        // behind. An offset shorter than 0.1 m falls back to behind the Raptor.
        Vector3 focus = CameraFocus;
        Vector3 offset = player.gameplayCamera != null
            ? player.gameplayCamera.transform.position - focus
            : player.transform.position - focus;
        offset.y = 0;
        if (offset.sqrMagnitude < 0.01f) offset = -AI.transform.forward;
        _orbitYaw = Mathf.Atan2(-offset.x, -offset.z) * Mathf.Rad2Deg;
        _orbitPitch = RaptorTuning.StomachOrbitStartingPitch;
        // Digestion scheduling and reporting start fresh for each capture.
        _nextDigestAt = 0;
        _lastLocalDigestDamageAt = double.NegativeInfinity;
        _digestionDeathReportedLocally = false;
        _reportedBellyCamera = false;
        RaptorDuplicateDiagnostics.Report(AI, "local reel/capture starts");
        RaptorPlugin.Log.LogInfo("[StomachCamera] third-person orbit enabled from tongue contact");
    }

    /// <summary>
    /// When swallowed, every renderer is off; otherwise only index 0, the full body model, stays
    /// on, and the LODs and arms are hidden.
    /// </summary>
    private void PresentLocalModel(bool swallowed)
    {
        for (int i = 0; i < _localRenderers.Length; i++)
            if (_localRenderers[i] != null) _localRenderers[i]!.enabled = !swallowed && i == 0;
    }

    /// <summary>
    /// Only turns things off; the originals were saved in CaptureLocal.
    /// </summary>
    private void HideFirstPersonHelmet()
    {
        if (_capturedLocalVisor != null && _capturedLocalVisor.gameObject.activeSelf)
            _capturedLocalVisor.gameObject.SetActive(false);
        if (_capturedVisorCamera != null && _capturedVisorCamera.enabled)
            _capturedVisorCamera.enabled = false;
    }

    /// <summary>
    /// With restore false, the saved references are dropped without being written back, which is
    /// used when the player has died or lost control.
    /// </summary>
    private void RestoreFirstPersonHelmet(bool restore)
    {
        if (restore)
        {
            if (_capturedLocalVisor != null) _capturedLocalVisor.gameObject.SetActive(_visorsOriginalActive);
            if (_capturedVisorCamera != null) _capturedVisorCamera.enabled = _visorCameraOriginalEnabled;
        }
        _capturedLocalVisor = null;
        _capturedVisorCamera = null;
    }

    /// <summary>
    /// Returns the first rig node, in rig order, named Pelvis, Hips or Tail_01; otherwise a point
    /// 1.2 m up and 1.25 m behind the Raptor's origin.
    /// </summary>
    private Vector3 TailWorldPosition
    {
        get
        {
            var nodes = AI.PosePlayer?.RigNodes;
            if (nodes != null)
                foreach (var node in nodes)
                    if (node != null && (node.name == "Pelvis" || node.name == "Hips" || node.name == "Tail_01"))
                        return node.position;
            return AI.transform.TransformPoint(new Vector3(0, 1.2f, -1.25f));
        }
    }

    /// <summary>
    /// The orbit centre: the tail point for tail occupants, a fixed belly point while the Raptor is
    /// truck-resting, and otherwise a point above the Raptor's origin.
    /// </summary>
    private Vector3 CameraFocus
    {
        get
        {
            if (_controlled != null && IsInTail(_controlled.playerClientId)) return TailWorldPosition;
            return AI.IsTruckResting
                ? AI.transform.TransformPoint(new Vector3(0, 1.75f, 0.42f))
                : AI.transform.position + Vector3.up * RaptorTuning.StomachOrbitFocusHeight;
        }
    }

    /// <summary>
    /// Mouse movement is read only while the cursor is locked, and pitch is clamped. A sphere cast
    /// of radius 0.18 from the focus pulls the camera in to just short of the nearest hit that is
    /// not the Raptor or the player, but never nearer than 0.8 m. For example, at distance 4 a hit
    /// at 2.0 gives 1.82, and a hit at 0.5 gives 0.8.
    /// </summary>
    private void SetOrbitCamera(PlayerControllerB player)
    {
        if (player.gameplayCamera == null) return;
        if (Cursor.lockState == CursorLockMode.Locked && Mouse.current != null)
        {
            Vector2 delta = Mouse.current.delta.ReadValue();
            _orbitYaw += delta.x * RaptorTuning.StomachOrbitMouseSensitivity;
            _orbitPitch = Mathf.Clamp(_orbitPitch - delta.y * RaptorTuning.StomachOrbitMouseSensitivity, RaptorTuning.StomachOrbitMinPitch, RaptorTuning.StomachOrbitMaxPitch);
        }
        Vector3 target = CameraFocus;
        Vector3 direction = Quaternion.Euler(_orbitPitch, _orbitYaw, 0) * Vector3.back;
        float distance = AI.IsTruckResting ? 5.7f : RaptorTuning.StomachCameraDistance;
        if (StartOfRound.Instance != null)
        {
            int hits = Physics.SphereCastNonAlloc(target, 0.18f, direction, _orbitObstacles,
                distance, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                var collider = _orbitObstacles[i].collider;
                if (collider == null || !collider.enabled || collider.transform.IsChildOf(AI.transform) ||
                    collider.transform.IsChildOf(player.transform)) continue;
                distance = Mathf.Min(distance, Mathf.Max(0.8f, _orbitObstacles[i].distance - 0.18f));
            }
        }
        var cameraTransform = player.gameplayCamera.transform;
        cameraTransform.position = target + direction * distance;
        cameraTransform.rotation = Quaternion.LookRotation(target - cameraTransform.position, Vector3.up);
    }

    /// <summary>
    /// Can run every frame when nothing is held: the regeneration pause and stomach view are
    /// cleared first, then it returns when no player is held.
    /// </summary>
    private void RestoreLocal()
    {
        RestoreLocalBellyRegeneration(_controlled!);
        _localStomachView?.Restore();
        _localStomachView = null;
        var player = _controlled;
        if (player == null) return;
        _controlled = null;
        var controller = _capturedController;
        _capturedController = null;
        if (controller != null) controller.detectCollisions = _controllerDetectCollisions;
        // For a dead or uncontrolled player, only collision detection comes back and the visor
        // references are dropped; input, camera and renderer state are not written back.
        if (player.isPlayerDead || !player.isPlayerControlled)
        {
            RestoreFirstPersonHelmet(false);
            _reelSequence = ulong.MaxValue;
            _nextDigestAt = 0;
            return;
        }
        RestoreFirstPersonHelmet(true);
        player.disableMoveInput = _moveDisabled;
        player.disableLookInput = _lookDisabled;
        player.disableInteract = _interactDisabled;
        player.inSpecialInteractAnimation = _specialAnimation;
        if (player.thisController != null) player.thisController.enabled = _controllerEnabled;
        // The collider comes back only for players no longer on the roster, or under extraction
        // protection; captives stay collider-less under Tick and Hide.
        if (player.playerCollider != null)
            if (!_captives.ContainsKey(player.playerClientId) || IsTeleportExtractionProtected(player.playerClientId))
                player.playerCollider.enabled = _colliderEnabled;
        if (player.gameplayCamera != null)
        {
            player.gameplayCamera.transform.localPosition = _cameraPosition;
            player.gameplayCamera.transform.localRotation = _cameraRotation;
        }
        // Restores each saved renderer and clears the slot, so a later capture starts with empty
        // slots.
        bool restoredArmsVisible = false;
        for (int i = 0; i < _localRenderers.Length; i++)
        {
            if (_localRenderers[i] != null)
            {
                _localRenderers[i]!.enabled = _localRendererEnabled[i];
                if (i == 3) restoredArmsVisible = _localRenderers[i]!.enabled;
                _localRenderers[i] = null;
            }
        }
        RaptorPlugin.Log.LogInfo($"[StomachCamera] released living player={player.playerClientId}; " +
            $"firstPersonArmsRestored={restoredArmsVisible} (pre-reel={_localRendererEnabled[3]})");
        // Place a released living player outside the Raptor, unless a teleporter
        // extraction owns the player's position.
        if (!player.isPlayerDead && player.isPlayerControlled && StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase)
        {
            // A teleporter extraction still in its window owns the player's position, so no
            // placement happens.
            if (player.playerClientId != _teleporterExtractedId ||
                Time.time >= _teleporterExtractedUntil)
            {
                bool tailExit = player.playerClientId == _tailLayExitId && Time.time < _tailLayExitUntil;
                // A tail exit places the player 2.7 m behind the Raptor, spread sideways by (id
                // mod 5 − 2) × 0.7 m: id 7 gives 0 m, id 4 gives 1.4 m to the right. Regurgitation
                // places the player 1.15 m ahead of the mouth point; otherwise the player goes 2 m
                // to the Raptor's left.
                Vector3 destination = tailExit
                    ? AI.transform.position - AI.transform.forward * 2.7f +
                        AI.transform.right * ((int)(player.playerClientId % 5) - 2) * 0.7f + Vector3.up * 0.2f
                    : AI.IsRegurgitating
                    ? AI.FeedItemMouthPoint + AI.transform.forward * 1.15f
                    : AI.transform.position - AI.transform.right * 2f + Vector3.up * 0.2f;
                // The tail exit is used up once, so a later release takes the usual placement.
                if (tailExit) { _tailLayExitId = ulong.MaxValue; _tailLayExitUntil = 0f; }
                // Snaps the destination to the nearest NavMesh point within 3 m and lifts it 0.15
                // m; if none is found, the raw point is used.
                if (UnityEngine.AI.NavMesh.SamplePosition(destination, out var hit, 3f, UnityEngine.AI.NavMesh.AllAreas))
                    destination = hit.position + Vector3.up * 0.15f;
                player.TeleportPlayer(destination);
            }
        }
        _reelSequence = ulong.MaxValue;
        _nextDigestAt = 0;
        _reportedBellyCamera = false;
    }

    /// <summary>
    /// Undoes every local change: registry entry, local capture, hidden captives, parked
    /// attachments and deferred beam masks. _captives itself is kept, while tail membership and the
    /// death-tracking maps are cleared.
    /// </summary>
    private void OnDisable()
    {
        RaptorCaptiveTargetRegistry.Forget(this);
        RestoreLocal();
        foreach (var id in new List<ulong>(_hidden.Keys)) Unhide(id);
        foreach (var early in _earlyReelAttachments.Values) early.Restore();
        _earlyReelAttachments.Clear();
        foreach (var pending in _beamRestorePending.Values) pending.Mask.Restore();
        _beamRestorePending.Clear();
        _tailCaptives.Clear();
        _observedDeadAt.Clear();
        _pendingDigestionDeaths.Clear();
        _ready = false;
    }

    /// <summary>
    /// Also removes the registry entry when the component is destroyed.
    /// </summary>
    private void OnDestroy() => RaptorCaptiveTargetRegistry.Forget(this);
}
