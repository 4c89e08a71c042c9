/*
 * Fires shotguns the raptor has stored from its mouth, reusing the gun's own ShootGun routine.
 * While a gun is stored, its safety is forced on and its original setting is restored on release,
 * on disable, or once it is no longer stored. The owner fires after checks; other clients replay
 * the replicated snapshot once per sequence number, holding it for up to 2 s if the gun is not
 * resolvable yet. Each shot temporarily moves the ray point, swaps in the raptor as holder, a
 * mouth audio source and a cloned flash, then restores them in finally.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace LethalRaptor;

/// <summary>
/// Fires a stored shotgun from the mouth using the gun's own ray point,
/// audio and muzzle flash.
/// </summary>
public sealed class RaptorShotgunAttack : MonoBehaviour
{
    /// <summary>
    /// Read and written through reflection because ShootGun uses it for the flash; null leaves the
    /// flash unswapped and makes every shot fail to resolve.
    /// </summary>
    private static readonly FieldInfo? ParticleField = typeof(ShotgunItem).GetField(
        "gunShootParticle",
        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
    private static readonly FieldInfo? ShooterField = typeof(ShotgunItem).GetField(
        "heldByEnemy",
        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
    /// <summary>
    /// Safety state a stored gun had when first recorded, so it can be put back.
    /// </summary>
    private sealed class SafetyRecord
    {
        internal ShotgunItem? Gun;
        internal bool OriginalSafety;
    }
    /// <summary>
    /// A received shot whose gun was not yet resolvable, retried by Tick until Until.
    /// </summary>
    private sealed class PendingShot
    {
        internal TongueSnapshot Snapshot;
        internal float Until;
    }
    public RaptorAI? AI;
    /// <summary>
    /// Sequence numbers already fired here, so repeated snapshots never play a second blast.
    /// </summary>
    private readonly HashSet<ulong> _playedShots = [];
    /// <summary>
    /// Sorted by sequence, so Tick retries older shots first.
    /// </summary>
    private readonly SortedDictionary<ulong, PendingShot> _pending = [];
    private readonly Dictionary<ulong, SafetyRecord> _safety = [];
    private bool _ready;

    internal void Initialize() => _ready = true;

    /// <summary>
    /// Does nothing before Initialize; otherwise keeps safeties on, restores any gun no longer
    /// stored, and retries or drops pending shots.
    /// </summary>
    internal void Tick()
    {
        if (!_ready || AI!.ItemEating == null)
        {
            return;
        }
        foreach (var gun in AI.ItemEating.StoredShotguns())
        {
            Stored(gun);
        }
        // Keys are copied so entries can be removed while looping.
        foreach (var id in new List<ulong>(_safety.Keys))
        {
            var record = _safety[id];
            if (record.Gun == null || !AI.ItemEating.IsStored(id))
            {
                if (record.Gun != null)
                {
                    record.Gun.safetyOn = record.OriginalSafety;
                }
                _safety.Remove(id);
            }
            else
            {
                record.Gun.safetyOn = true;
            }
        }
        foreach (var id in new List<ulong>(_pending.Keys))
        {
            var pending = _pending[id];
            // A shot is dropped once the raptor dies or 2 s pass; a successful replay also removes
            // it.
            if (AI.isEnemyDead || Time.time > pending.Until)
            {
                _pending.Remove(id);
                RaptorPlugin.Log.LogWarning(
                    $"[Shotgun] unable to resolve stored shotgun for replicated shot {id}; no duplicate blast.");
            }
            else if (TryFireLocal(pending.Snapshot))
            {
                _pending.Remove(id);
            }
        }
    }
    internal void Stored(GrabbableObject? original)
    {
        // Only networked shotguns are tracked, keyed by NetworkObjectId; the first recorded safety
        // value wins on repeat calls.
        if (original is not ShotgunItem gun || !_ready ||
            gun.NetworkObject == null)
        {
            return;
        }
        var id = gun.NetworkObjectId;
        if (!_safety.ContainsKey(id))
        {
            _safety[id] = new SafetyRecord
            {
                Gun = gun,
                OriginalSafety = gun.safetyOn
            };
        }
        gun.safetyOn = true;
    }
    internal void Released(ulong id)
    {
        if (_safety.TryGetValue(id, out var record))
        {
            if (record.Gun != null)
            {
                record.Gun.safetyOn = record.OriginalSafety;
            }
            _safety.Remove(id);
        }
    }

    /// <summary>
    /// Owner path: refuses while raging, jetpack-flying or flash-stunned, and needs the stored gun
    /// to have at least one shell loaded.
    /// </summary>
    internal bool FireAuthoritative(TongueSnapshot shot)
    {
        if (!_ready || !AI!.IsOwner ||
            shot.Contact != TongueContact.Shotgun || AI.isEnemyDead ||
            AI.IsRaging || AI.IsJetpackFlying || AI.IsFlashStunned)
        {
            return false;
        }
        // Only the stored shotgun is fired; loose world items are never
        // used as a fallback.
        var stored = AI.ItemEating?.GetStoredShotgun(shot.ItemId);
        if (stored == null || stored.shellsLoaded <= 0)
        {
            return false;
        }
        return TryFireLocal(shot);
    }

    /// <summary>
    /// Non-owner path: only Recovering-phase shotgun snapshots play, each sequence at most once,
    /// with failures queued for Tick.
    /// </summary>
    internal void ReceiveShot(TongueSnapshot shot)
    {
        if (!_ready || AI!.IsOwner || shot.Contact != TongueContact.Shotgun ||
            shot.Phase != TonguePhase.Recovering || AI.isEnemyDead)
        {
            return;
        }
        if (_playedShots.Contains(shot.Sequence) ||
            _pending.ContainsKey(shot.Sequence))
        {
            return;
        }
        if (!TryFireLocal(shot))
        {
            _pending[shot.Sequence] = new PendingShot
            {
                Snapshot = shot,
                Until = Time.time + 2f
            };
        }
    }

    /// <summary>
    /// Returns true if the shot played now or earlier; false leaves every borrowed field as it was
    /// before the call.
    /// </summary>
    private bool TryFireLocal(TongueSnapshot shot)
    {
        if (_playedShots.Contains(shot.Sequence))
        {
            return true;
        }
        var gun = AI!.ItemEating?.GetStoredShotgun(shot.ItemId);
        if (gun == null || gun.shotgunRayPoint == null || gun.gunShootAudio == null ||
            ParticleField?.GetValue(gun) is not Component ||
            shot.Direction.sqrMagnitude < 0.98f)
        {
            return false;
        }
        // Native ShootGun always consumes one shell, so stage one extra
        // shell for this one-frame effect.
        var localShellsRemaining = Mathf.Clamp(
            shot.ShotgunShellsRemaining + 1, 1, 2);
        var rotation = Quaternion.LookRotation(shot.Direction.normalized);
        var point = gun.shotgunRayPoint;
        var oldPosition = point.position;
        var oldRotation = point.rotation;
        var oldHolder = ShooterField?.GetValue(gun);
        var oldAudio = gun.gunShootAudio;
        var oldParticle = ParticleField?.GetValue(gun) as Component;
        GameObject? shotAudioHost = null;
        GameObject? shotFlashHost = null;
        var sound = oldAudio!;
        var shotAudio = (AudioSource?)null;
        var fired = false;
        try
        {
            shotAudioHost = new GameObject("RaptorShotgunMouthAudio");
            shotAudioHost.transform.position = shot.Origin;
            shotAudio = shotAudioHost.AddComponent<AudioSource>();
            shotAudio.playOnAwake = false;
            shotAudio.outputAudioMixerGroup = sound.outputAudioMixerGroup;
            shotAudio.spatialBlend = 1f; shotAudio.rolloffMode = sound.rolloffMode;
            shotAudio.minDistance = sound.minDistance; shotAudio.maxDistance = sound.maxDistance;
            shotAudio.volume = sound.volume; shotAudio.dopplerLevel = 0f;
            gun.gunShootAudio = shotAudio;
            // Only a flash object with no network object or grabbable item in itself or its
            // children is cloned; otherwise the gun's own flash is left in place.
            if (oldParticle != null &&
                oldParticle.gameObject.GetComponent<Unity.Netcode.NetworkObject>() == null &&
                oldParticle.gameObject.GetComponent<GrabbableObject>() == null &&
                oldParticle.gameObject.GetComponentInChildren<Unity.Netcode.NetworkObject>(true) == null &&
                oldParticle.gameObject.GetComponentInChildren<GrabbableObject>(true) == null)
            {
                shotFlashHost = UnityEngine.Object.Instantiate(oldParticle.gameObject);
                shotFlashHost.name = "RaptorShotgunMouthFlash";
                foreach (var renderer in shotFlashHost.GetComponentsInChildren<Renderer>(true))
                {
                    renderer.enabled = true;
                }
                shotFlashHost.transform.position = shot.Origin;
                // point.forward is read before the ray point is moved, so the flash is turned by
                // the same rotation that takes the gun's current aim to the shot direction.
                shotFlashHost.transform.rotation = Quaternion.FromToRotation(
                    point.forward, shot.Direction) * oldParticle.transform.rotation;
                var shotParticle = shotFlashHost.GetComponent(oldParticle.GetType()) ??
                    shotFlashHost.GetComponentInChildren(oldParticle.GetType(), true);
                if (shotParticle != null)
                {
                    ParticleField?.SetValue(gun, shotParticle);
                }
            }
            point.SetPositionAndRotation(shot.Origin, rotation);
            ShooterField?.SetValue(gun, AI);
            gun.shellsLoaded = localShellsRemaining;
            gun.ShootGun(shot.Origin, shot.Direction.normalized);
            fired = true;
            // The real count is always set from the snapshot, whatever ShootGun consumed from the
            // staged shells.
            gun.shellsLoaded = shot.ShotgunShellsRemaining;
            _playedShots.Add(shot.Sequence);
            // Re-records the gun and forces its safety back on after the shot.
            Stored(gun);
            if (RaptorDevConfig.VerboseAILogging.Value)
            {
                RaptorPlugin.Log.LogInfo(
                    $"[Shotgun] Raptor={AI.NetworkObjectId} shot={shot.Sequence} " +
                    $"gun={shot.ItemId} " +
                    $"loadedRemaining={gun.shellsLoaded}, muzzle={shot.Origin}, " +
                    $"owner={AI.IsOwner}; loose shells unchanged.");
            }
            return true;
        }
        catch (Exception ex)
        {
            if (fired)
            {
                gun.shellsLoaded = shot.ShotgunShellsRemaining;
            }
            RaptorPlugin.Log.LogError(
                "[Shotgun] native mouth shot failed: " + RaptorPrivacy.Error(ex));
            return false;
        }
        finally
        {
            // Runs on success and failure alike; the temporary hosts live 4 s so the sound and
            // flash can finish.
            point.SetPositionAndRotation(oldPosition, oldRotation);
            ShooterField?.SetValue(gun, oldHolder);
            gun.gunShootAudio = oldAudio;
            if (oldParticle != null)
            {
                ParticleField?.SetValue(gun, oldParticle);
            }
            if (shotAudioHost != null)
            {
                UnityEngine.Object.Destroy(shotAudioHost, 4f);
            }
            if (shotFlashHost != null)
            {
                UnityEngine.Object.Destroy(shotFlashHost, 4f);
            }
        }
    }

    /// <summary>
    /// Restores every recorded safety and clears all state; Initialize must run again before
    /// anything works.
    /// </summary>
    private void OnDisable()
    {
        foreach (var record in _safety.Values)
        {
            if (record.Gun != null)
            {
                record.Gun.safetyOn = record.OriginalSafety;
            }
        }
        _safety.Clear();
        _pending.Clear();
        _playedShots.Clear();
        _ready = false;
    }
}

internal static class RaptorShotgunImpactRules
{
    /// <summary>
    /// True only for hitID −1 with force 2, 3 or 5; force 4 or any other hitID gives false.
    /// </summary>
    internal static bool IsNativeShotgunPellet(int force, int hitID)
    {
        return hitID == -1 && (force == 2 || force == 3 || force == 5);
    }
}
