/*
 * Shows a cosmetic physics ragdoll of a player being reeled in by the raptor's tongue, while
 * hiding the player's real renderers and captured attachments. Each LateUpdate reads the tongue
 * snapshot and builds a ragdoll for a new player or sequence. It then slides one anchored limb
 * from its start toward the mouth as reel progress rises. Once progress is complete, FixedUpdate
 * holds the anchor on the mouth socket. Clear destroys the ragdoll, then either hands the
 * attachments to the stomach when the player was swallowed or restores them along with the
 * original renderer visibility.
 */
using System;
using UnityEngine;

namespace LethalRaptor;

/// <summary>
/// The high execution order runs this LateUpdate after scripts with lower order, so the renderer
/// hiding is applied after theirs.
/// </summary>
[DefaultExecutionOrder(1000)]
public sealed class RaptorPlayerReelRagdoll : MonoBehaviour
{
    public RaptorAI AI;
    /// <summary>
    /// Index into the template's bodyParts; that limb becomes the kinematic anchor, so the template
    /// needs more than five parts.
    /// </summary>
    internal const int EyelessDogMouthLimb = 5;
    /// <summary>
    /// Slots hold the model, LOD1, LOD2 and arms renderers, with their enabled state before hiding
    /// kept in _oldVisible at the same index.
    /// </summary>
    readonly SkinnedMeshRenderer[] _renderers = new SkinnedMeshRenderer[4];
    readonly bool[] _oldVisible = new bool[4];
    GameObject? _model;
    Rigidbody? _anchorBody;
    Transform? _mouth;
    GameNetcodeStuff.PlayerControllerB? _player;
    /// <summary>
    /// ulong.MaxValue marks no player or sequence; Clear resets both to it.
    /// </summary>
    ulong _playerId = ulong.MaxValue, _sequence = ulong.MaxValue;
    Vector3 _initialAnchor;
    float _blend;
    bool _creationFailureLogged;
    RaptorCapturedPlayerAttachments? _reelAttachments;
    /// <summary>
    /// Answers only while a ragdoll exists for that player and the index is 0 to 3; otherwise
    /// wasEnabled is false.
    /// </summary>
    internal bool TryOriginalRenderer(ulong playerId, int index, out bool wasEnabled)
    {
        if (_model != null && _playerId == playerId && index >= 0 && index < _oldVisible.Length)
        {
            wasEnabled = _oldVisible[index];
            return true;
        }
        wasEnabled = false;
        return false;
    }

    /// <summary>
    /// Hands over ownership: nulling the field means Clear will neither restore nor forward these
    /// attachments.
    /// </summary>
    internal RaptorCapturedPlayerAttachments? TakeCapturedAttachments(ulong playerId)
    {
        if (_playerId != playerId) return null;
        var result = _reelAttachments;
        _reelAttachments = null;
        return result;
    }

    /// <summary>
    /// Both tests defer to RaptorRagdollTiming with the gulp time. Tracking keeps the ragdoll alive
    /// and displaying decides whether it is visible, so a player can be tracked while hidden.
    /// </summary>
    internal static bool ShouldDisplay(TongueSnapshot shot, double now, bool targetAlive,
        bool raptorDead, bool alreadySwallowed) =>
        RaptorRagdollTiming.Visible(shot.Phase, shot.Contact, shot.PlayerId, now, shot.PhaseAt,
            RaptorTuning.TongueGulpAtSeconds, targetAlive, raptorDead, alreadySwallowed);
    internal static bool ShouldTrack(TongueSnapshot shot, double now, bool targetAlive,
        bool raptorDead, bool alreadySwallowed) =>
        RaptorRagdollTiming.TrackCapture(shot.Phase, shot.Contact, shot.PlayerId, now, shot.PhaseAt,
            RaptorTuning.TongueGulpAtSeconds, targetAlive, raptorDead, alreadySwallowed);

    void LateUpdate()
    {
        if (AI == null || AI.TongueAttack == null || AI.NetworkManager == null ||
            StartOfRound.Instance == null)
        { Clear(); return; }

        TongueSnapshot shot = AI.TongueAttack.Snapshot;
        var player = AI.Stomach?.FindPlayer(shot.PlayerId);
        double now = AI.NetworkManager.ServerTime.Time;
        bool alive = player != null && player.isPlayerControlled && !player.isPlayerDead;
        bool swallowed = AI.Stomach != null && AI.Stomach.IsSwallowed(shot.PlayerId);
        if (!ShouldTrack(shot, now, alive, AI.isEnemyDead, swallowed))
        { Clear(); return; }

        // A new sequence for the same player, or a different controller, discards the old ragdoll
        // and builds a fresh one.
        if (_model == null || _playerId != shot.PlayerId ||
            _sequence != shot.Sequence || _player != player)
        {
            Clear();
            if (player == null || !Create(player, shot.Sequence)) return;
        }
        if (_anchorBody == null || _model == null) { Clear(); return; }

        // While tracked but not displayed, the ragdoll is deactivated, yet the real renderers stay
        // hidden until the gulp or Clear.
        if (!ShouldDisplay(shot, now, alive, AI.isEnemyDead, swallowed))
        {
            if (_model.activeSelf)
            {
                _model.SetActive(false);
                RaptorPlugin.Log.LogInfo(
                    $"[ReelRagdoll] player={_playerId} hidden at mouth after {0.24:0.00}s; awaiting gulp");
            }
            HideActualRenderers();
            return;
        }

        Vector3 mouthPosition = _mouth != null ? _mouth.position : AI.FeedItemMouthPoint;
        Quaternion mouthRotation = _mouth != null ? _mouth.rotation : AI.transform.rotation;
        // Outside Reeling the anchor sits at the mouth. During reeling, progress 0.5 places it
        // halfway from its start to the mouth.
        float progress = shot.Phase == TonguePhase.Reeling
            ? RaptorRagdollTiming.ReelProgress(now, shot.PhaseAt, RaptorTuning.TonguePlayerReelSeconds)
            : 1f;
        Vector3 anchor = Vector3.Lerp(_initialAnchor, mouthPosition, progress);
        _anchorBody.position = anchor;
        _anchorBody.rotation = mouthRotation;
        // _blend gates FixedUpdate, which only takes over once progress is essentially 1.
        _blend = progress;
        HideActualRenderers();
    }

    /// <summary>Move only its original bone anchor; every other limb remains
    /// outside the Raptor and can comply with Unity's normal physics.</summary>
    void FixedUpdate()
    {
        if (_anchorBody == null || _model == null || !_model.activeSelf ||
            _mouth == null || _blend < 0.999f) return;
        _anchorBody.MovePosition(_mouth.position);
        _anchorBody.MoveRotation(_mouth.rotation);
    }

    bool Create(GameNetcodeStuff.PlayerControllerB player, ulong sequence)
    {
        // raw tracks the instance until it becomes _model, so the catch can destroy a
        // half-configured copy.
        GameObject? raw = null;
        var round = StartOfRound.Instance;
        if (round == null || round.playerRagdolls == null ||
            round.playerRagdolls.Count == 0 || round.playerRagdolls[0] == null) return false;
        try
        {
            var template = round.playerRagdolls[0];
            Transform parent = player.thisPlayerBody != null ? player.thisPlayerBody : player.transform;
            var raw0 = UnityEngine.Object.Instantiate(template, parent.position, parent.rotation);
            raw = raw0;
            raw0.name = "LethalRaptor_LivingCaptureRagdoll_" + player.playerClientId;
            var info = raw0.GetComponent<DeadBodyInfo>();
            // Without the anchor limb the clone is destroyed, and the player keeps their normal
            // look.
            if (info == null || info.bodyParts == null || info.bodyParts.Length <= EyelessDogMouthLimb ||
                info.bodyParts[EyelessDogMouthLimb] == null)
            { UnityEngine.Object.Destroy(raw0); return false; }

            // Keep Unity ragdoll dynamics, but remove native routines and hazards.
            foreach (var behaviour in raw0.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour != null) behaviour.enabled = false;
            foreach (var collider in raw0.GetComponentsInChildren<Collider>(true))
                if (collider != null) collider.enabled = false;
            foreach (var audio in raw0.GetComponentsInChildren<AudioSource>(true))
                if (audio != null) { audio.Stop(); audio.enabled = false; }
            if (player.thisPlayerModel != null && player.thisPlayerModel.sharedMaterial != null)
                foreach (var renderer in raw0.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (renderer != null) renderer.sharedMaterial = player.thisPlayerModel.sharedMaterial;
            var anchor = info.bodyParts[EyelessDogMouthLimb];
            UnityEngine.Object.Destroy(info);
            foreach (var body in raw0.GetComponentsInChildren<Rigidbody>(true))
            {
                if (body == null) continue;
                body.detectCollisions = false;
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                // Only the anchor is kinematic and gravity-free so the script can place it. The
                // other limbs hang and swing under physics, with collisions off.
                body.isKinematic = body == anchor;
                body.useGravity = body != anchor;
            }

            _mouth = FindMouth();
            _initialAnchor = anchor.position;
            _anchorBody = anchor;
            _model = raw0;
            // From here Clear owns destruction of the model.
            raw = null;
            _player = player; _playerId = player.playerClientId; _sequence = sequence;
            _renderers[0] = player.thisPlayerModel; _renderers[1] = player.thisPlayerModelLOD1;
            _renderers[2] = player.thisPlayerModelLOD2; _renderers[3] = player.thisPlayerModelArms;
            // Visibility is recorded before hiding so Clear can restore it.
            for (int i = 0; i < _renderers.Length; i++)
                _oldVisible[i] = _renderers[i] != null && _renderers[i].enabled;
            _reelAttachments = RaptorCapturedPlayerAttachments.Capture(player, AI.NetworkObjectId);
            HideActualRenderers();
            RaptorPlugin.Log.LogInfo(
                $"[ReelRagdoll] player={_playerId} cosmetic Eyeless-Dog-style " +
                "physics ragdoll anchored at limb 5; no death, no network spawn");
            return true;
        }
        catch (Exception exception)
        {
            // The warning is logged once per component. Later failures return silently, and
            // creation is retried the next frame.
            if (!_creationFailureLogged)
            {
                _creationFailureLogged = true;
                RaptorPlugin.Log.LogWarning("[ReelRagdoll] unavailable; normal player presentation retained: " +
                    RaptorPrivacy.Error(exception));
            }
            if (raw != null) UnityEngine.Object.Destroy(raw);
            Clear();
            return false;
        }
    }

    Transform? FindMouth()
    {
        // Looks for a rig node named exactly Mouth_Socket. Null makes LateUpdate use
        // FeedItemMouthPoint and makes FixedUpdate skip.
        var nodes = AI.PosePlayer?.RigNodes;
        if (nodes != null)
            foreach (var transform in nodes)
                if (transform != null && transform.name == "Mouth_Socket") return transform;
        return null;
    }

    void HideActualRenderers()
    {
        for (int i = 0; i < _renderers.Length; i++)
            if (_renderers[i] != null) _renderers[i]!.enabled = false;
        _reelAttachments?.Enforce();
    }

    void Clear()
    {
        if (_model != null)
        {
            // Evaluated before _playerId is reset below.
            bool gulped = AI != null && AI.Stomach != null &&
                AI.Stomach.IsSwallowed(_playerId);
            bool localPlayer = _player != null && StartOfRound.Instance != null &&
                _player == StartOfRound.Instance.localPlayerController;
            if (_reelAttachments != null)
            {
                var captured = _reelAttachments;
                _reelAttachments = null;
                // A swallowed player's attachments go to the stomach; otherwise they are restored.
                if (gulped && AI?.Stomach != null)
                    AI.Stomach.AcceptEarlyAttachments(_playerId, captured);
                else captured.Restore();
            }
            // Renderers stay hidden for a swallowed player and for the local player.
            if (!gulped && !localPlayer)
                for (int i = 0; i < _renderers.Length; i++)
                    if (_renderers[i] != null) _renderers[i]!.enabled = _oldVisible[i];
            UnityEngine.Object.Destroy(_model);
        }
        // Covers attachments still held when no model is present.
        if (_reelAttachments != null)
        {
            _reelAttachments.Restore();
            _reelAttachments = null;
        }
        _model = null; _anchorBody = null; _mouth = null; _player = null;
        _playerId = ulong.MaxValue; _sequence = ulong.MaxValue; _blend = 0;
        // Renderer references are cleared. _oldVisible keeps old values, but TryOriginalRenderer
        // ignores them while there is no model.
        Array.Clear(_renderers, 0, _renderers.Length);
    }

    /// <summary>
    /// Disable and destroy go through the same Clear path used when tracking ends.
    /// </summary>
    void OnDisable() => Clear();
    void OnDestroy() => Clear();
}
