/*
 * Runs on the server to check a reeling tongue shot that reports contact with a Snare Flea. If the
 * flea is still clinging to the named live player and the shot geometry is believable, the flea is
 * killed through its own kill path and despawned later. TryConsume resolves the player and flea
 * from the shot's ids. It passes boolean facts to RaptorSnareFleaRules.Eligible and measured
 * distances to RaptorSnareFleaRules.Plausible, then starts DespawnAfterNativeRelease on the owning
 * RaptorAI. Two per-instance sets stop a shot sequence or a flea from being handled twice, and
 * every rejection leaves the flea untouched.
 */
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalRaptor;

// Server-only native death + despawn handoff. No parallel caught state, no
// forced scrap, no remote player's release path.
internal sealed class RaptorSnareFleaConsumption
{
    private readonly RaptorAI _ai;
    /// <summary>
    /// Shot sequences already evaluated, whether accepted or rejected; a sequence is recorded
    /// before any other check, so a repeated snapshot is ignored without logging.
    /// </summary>
    private readonly HashSet<ulong> _handledSequences = new();
    /// <summary>
    /// Flea network ids claimed for consumption; an id is removed again only when the kill attempt
    /// throws.
    /// </summary>
    private readonly HashSet<ulong> _handledFleas = new();

    internal RaptorSnareFleaConsumption(RaptorAI ai) { _ai = ai; }

    /// <summary>
    /// True only when the flea is alive, clinging to this exact player object and still
    /// network-spawned, and the player is controlled and alive.
    /// </summary>
    internal static bool IsAttached(CentipedeAI flea, PlayerControllerB victim)
    {
        return flea != null && victim != null && !flea.isEnemyDead &&
               victim.isPlayerControlled && !victim.isPlayerDead &&
               ReferenceEquals(flea.clingingToPlayer, victim) &&
               flea.NetworkObject != null && flea.NetworkObject.IsSpawned;
    }

    // Only take the flea directly attached to the lost contactor, so neighbours in a
    // writhing clump stay untouched. Compressed shots identify only the player,
    // so find the lowest valid candidate deterministically on every peer.
    internal static CentipedeAI FindAttached(PlayerControllerB victim, ulong preferredId = ulong.MaxValue)
    {
        if (victim == null) return null;
        CentipedeAI fallback = null;
        // Scans every CentipedeAI in the scene; with preferredId left at ulong.MaxValue the
        // attached candidate with the lowest NetworkObjectId wins, e.g. ids 42 and 17 on the same
        // victim give 17, while a preferredId lets only that id through.
        foreach (var candidate in Object.FindObjectsOfType<CentipedeAI>())
        {
            if (!IsAttached(candidate, victim)) continue;
            if (preferredId != ulong.MaxValue && candidate.NetworkObjectId != preferredId) continue;
            if (fallback == null || candidate.NetworkObjectId < fallback.NetworkObjectId)
                fallback = candidate;
        }
        return fallback;
    }

    /// <summary>
    /// Returns null for the MaxValue sentinel, a missing network or spawn manager, an unknown id or
    /// an unspawned object; the component is looked for on the object first, then in its children.
    /// </summary>
    internal static CentipedeAI Resolve(RaptorAI ai, ulong fleaId)
    {
        if (fleaId == ulong.MaxValue || ai == null || ai.NetworkManager == null ||
            ai.NetworkManager.SpawnManager == null ||
            !ai.NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(fleaId, out var no) ||
            no == null || !no.IsSpawned) return null;
        return no.GetComponent<CentipedeAI>() ?? no.GetComponentInChildren<CentipedeAI>();
    }

    internal void TryConsume(TongueSnapshot shot)
    {
        // Only the server acts, and only on a SnareFlea contact in the Reeling phase whose
        // sequence has not been seen.
        if (!_ai.IsServer || shot.Contact != TongueContact.SnareFlea ||
            shot.Phase != TonguePhase.Reeling || _handledSequences.Contains(shot.Sequence)) return;
        _handledSequences.Add(shot.Sequence);
        // MaxValue in either id means the shot named no target; a dead, raging, jetpack-flying or
        // stunned Raptor also refuses.
        if (shot.EnemyId == ulong.MaxValue || shot.PlayerId == ulong.MaxValue ||
            _handledFleas.Contains(shot.EnemyId) || _ai.isEnemyDead || _ai.IsRaging ||
            _ai.IsJetpackFlying || _ai.stunNormalizedTimer > 0f || _ai.stunnedIndefinitely > 0)
        { Reject(shot, "invalid shot or Raptor state"); return; }

        var round = StartOfRound.Instance;
        if (round == null) { Reject(shot, "no round"); return; }
        PlayerControllerB victim = null;
        // The victim is matched by playerClientId against shot.PlayerId and stays null when nobody
        // matches.
        foreach (var player in round.allPlayerScripts)
            if (player != null && player.playerClientId == shot.PlayerId) { victim = player; break; }
        var flea = Resolve(_ai, shot.EnemyId);
        bool sameArea = victim != null && _ai.IsValidTargetInCurrentArea(victim) &&
            victim.playerCollider != null && victim.playerCollider.enabled;

        // The extra null checks after Eligible are needed because the geometry code below
        // dereferences both flea and victim.
        if (!RaptorSnareFleaRules.Eligible(flea != null && !flea.isEnemyDead,
            flea != null && victim != null && ReferenceEquals(flea.clingingToPlayer, victim),
            victim != null && victim.isPlayerControlled && !victim.isPlayerDead,
            flea != null && flea.NetworkObject != null && flea.NetworkObject.IsSpawned,
            sameArea, _handledFleas.Contains(shot.EnemyId)) || victim == null || flea == null)
        { Reject(shot, "flea no longer attached to a valid live victim"); return; }

        var origin = shot.Origin;
        // Splits the flea's offset from the shot origin along the shot direction: with a unit
        // Direction (0,0,1), origin at zero, flea at (1,0,6) and shot.Distance 5, axial is 6,
        // lateral 1 and hitError 1.
        var toFlea = flea.transform.position - origin;
        float axial = Vector3.Dot(toFlea, shot.Direction);
        float lateral = (toFlea - shot.Direction * axial).magnitude;
        float hitError = Mathf.Abs(axial - shot.Distance);
        bool blocked = HasSolidCover(origin, flea.transform.position, flea, victim);
        // The first argument is how far the Raptor has moved from the shot origin since firing.
        if (!RaptorSnareFleaRules.Plausible(Vector3.Distance(origin, _ai.transform.position), axial,
            lateral, hitError, RaptorTuning.TongueMaxTravel, blocked))
        { Reject(shot, $"rejected geometry origin={Vector3.Distance(origin, _ai.transform.position):F2} " +
            $"axial={axial:F2} lateral={lateral:F2} error={hitError:F2} blocked={blocked}"); return; }

        // Claim/mark first, then use the native state machine. Rejected attempts
        // above deliberately do not consume a flea.
        _handledFleas.Add(shot.EnemyId);
        try
        {
            // The kill goes out as a client RPC; if that has not marked the flea dead on this
            // server, KillEnemy is called directly.
            flea.KillEnemyClientRpc(false);
            if (!flea.isEnemyDead) flea.KillEnemy(false);
            RaptorPlugin.Log.LogInfo($"[SnareFlea] NATIVE KILL Raptor={_ai.NetworkObjectId} " +
                $"shot={shot.Sequence} flea={shot.EnemyId} victim={shot.PlayerId}, " +
                $"dead={flea.isEnemyDead}, nativeDetachStarted=True; belly unchanged");
            // The coroutine runs on the Raptor, so it stops if the Raptor's object is destroyed or
            // disabled.
            _ai.StartCoroutine(DespawnAfterNativeRelease(flea, shot.EnemyId, shot.PlayerId));
        }
        catch (System.Exception ex)
        {
            RaptorPlugin.Log.LogWarning($"[SnareFlea] native death failure for flea={shot.EnemyId}: {RaptorPrivacy.Error(ex)}");
            // Releasing the claim lets a later shot try the same flea again.
            _handledFleas.Remove(shot.EnemyId);
        }
    }


    /// <summary>
    /// Sphere-casts (radius 0.25) from origin to target against the round's collider and room mask,
    /// ignoring triggers, and skips colliders belonging to the Raptor, the flea, the victim, any
    /// grabbable item or any enemy.
    /// </summary>
    private bool HasSolidCover(Vector3 origin, Vector3 target, CentipedeAI flea, PlayerControllerB victim)
    {
        var delta = target - origin; float range = delta.magnitude;
        // Coincident points give no direction to cast along, so they count as uncovered.
        if (range < 0.01f) return false;
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        foreach (var hit in Physics.SphereCastAll(origin, 0.25f, delta / range, range, mask, QueryTriggerInteraction.Ignore))
        {
            var c = hit.collider;
            if (c == null || !c.enabled || c.transform.IsChildOf(_ai.transform) ||
                c.transform.IsChildOf(flea.transform) || c.transform.IsChildOf(victim.transform) ||
                c.GetComponentInParent<GrabbableObject>() != null ||
                c.GetComponentInParent<EnemyAI>() != null) continue;
            // A hit counts as cover only if it lies more than 0.35 short of the target: with range
            // 5, a hit at 4.7 is ignored and one at 4.6 blocks.
            if (hit.distance < range - 0.35f) return true;
        }
        return false;
    }

    private IEnumerator DespawnAfterNativeRelease(CentipedeAI flea, ulong id, ulong victimId)
    {
        yield return new WaitForSeconds(0.65f); // native view + release window
        // Rechecked because the flea may have been despawned or destroyed during the wait.
        if (!_ai.IsServer || flea == null || flea.NetworkObject == null || !flea.NetworkObject.IsSpawned) yield break;
        if (!flea.isEnemyDead)
        {
            RaptorPlugin.Log.LogWarning($"[SnareFlea] flea={id} still alive after native death; no forced despawn.");
            yield break;
        }
        // Give the native detach a few more chances before the network despawn.
        for (int retry = 0; retry < 6 && flea != null && flea.clingingToPlayer != null; retry++)
            yield return new WaitForSeconds(0.2f);
        // After up to six further 0.2 s waits (1.85 s at most in total), the flea is checked again
        // before despawning.
        if (!_ai.IsServer || flea == null || flea.NetworkObject == null || !flea.NetworkObject.IsSpawned) yield break;
        // Preserve despawn-triggered voice-off/native release. A scrap replacement
        // would reintroduce captive voice/attachment state under another network id.
        if (flea.clingingToPlayer != null)
        {
            RaptorPlugin.Log.LogWarning($"[SnareFlea] flea={id} native detachment did not complete; " +
                "preserving dead NetworkObject instead of risking captive voice/attachment state.");
            yield break;
        }
        try
        {
            // Despawning with destroy true removes the flea from every client and destroys its
            // GameObject.
            flea.NetworkObject.Despawn(destroy: true);
            RaptorPlugin.Log.LogInfo($"[SnareFlea] CONSUMED flea={id}, victim={victimId}, " +
                "detached=True, network despawned; stored=0");
        }
        catch (System.Exception ex)
        {
            RaptorPlugin.Log.LogWarning($"[SnareFlea] network despawn failed flea={id}: {RaptorPrivacy.Error(ex)}");
        }
    }

    /// <summary>
    /// Only logs; the sequence is already recorded, so the same shot is not evaluated again.
    /// </summary>
    private void Reject(TongueSnapshot shot, string why)
    {
        RaptorPlugin.Log.LogWarning($"[SnareFlea] reject Raptor={_ai.NetworkObjectId} shot={shot.Sequence} " +
            $"flea={shot.EnemyId}: {why}; player not swallowed");
    }
}
