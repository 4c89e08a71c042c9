/*
 * Runs a timed sequence on a raptor: it moves its living belly occupants into a tail, holds them
 * there, then plays a lay that frees them and ends. Only the owner starts, advances and cancels
 * the sequence, through TryActivate, Tick and Cancel. Other clients receive the stage and start
 * time through Sync and only read them. Render runs on every client and turns the stage and
 * elapsed server time into hump and pelvis morph weights. The start time is reset when laying
 * begins, so Elapsed measures transfer time first and lay time afterwards.
 */
using System;
using UnityEngine;

namespace LethalRaptor;

public sealed class RaptorPillTailTransfer : MonoBehaviour
{
    public RaptorAI AI;
    byte _stage;
    double _startedAt;
    bool _releaseDone;
    int _visualTailCount;
    int _lastPhase = -1;

    internal byte Stage => _stage;
    /// <summary>
    /// Reports zero while idle, whatever _startedAt still holds.
    /// </summary>
    internal double StartedAt => _stage == 0 ? 0 : _startedAt;
    internal bool Active => _stage != 0;
    internal bool IsLaying => _stage == (byte)RaptorPillTailRules.Stage.Laying;
    internal float LayElapsedSeconds => _stage != (byte)RaptorPillTailRules.Stage.Laying
        ? 0
        : (float)Math.Clamp(Elapsed, 0, RaptorPillTailRules.LaySeconds);
    double Now => AI.NetworkManager.ServerTime.Time;
    /// <summary>
    /// Server time puts owner and synced clients on one clock. The clamp makes a start time
    /// slightly ahead of the local clock read as no time passed.
    /// </summary>
    internal double Elapsed => _stage == 0 ? 0 : Math.Max(0, Now - _startedAt);

    internal bool TryActivate(ulong originalPillId)
    {
        // Any failing condition returns false before any field is written, so a refused pill
        // leaves the raptor unchanged.
        if (AI == null || !AI.IsOwner || AI.isEnemyDead || _stage != 0 || AI.IsRaging ||
            AI.IsJetpackFlying || AI.SapsuckerIncubation?.HasIncubationOrPending == true ||
            AI.Stomach == null || AI.Stomach.LivingBellyOccupants <= 0)
            return false;
        _startedAt = Now;
        _stage = (byte)RaptorPillTailRules.Stage.Transferring;
        _releaseDone = false;
        int moved = AI.Stomach.TransferLivingBellyToTail();
        // If the stomach moved nobody, the stage rolls back to idle so Active stays false and the
        // caller sees failure.
        if (moved <= 0) { _stage = 0; return false; }
        _visualTailCount = moved;
        RaptorPlugin.Log.LogInfo(
            $"[PillTail] START raptor={AI.NetworkObjectId} pill={originalPillId} moved={moved}; 4s belly-to-tail + 30s calm + 30s frantic + Egg_Lay.");
        return true;
    }

    internal void Sync(byte stage, double startedAt)
    {
        // Ignored on the owner, which drives its own state. Stages past Laying and non-finite or
        // negative times are dropped, so a bad message cannot set an invalid stage.
        if (AI == null || AI.IsOwner || stage > (byte)RaptorPillTailRules.Stage.Laying ||
            double.IsNaN(startedAt) || double.IsInfinity(startedAt) || startedAt < 0)
            return;
        _stage = stage;
        _startedAt = stage == 0 ? 0 : startedAt;
        if (stage == 0) { _releaseDone = false; _visualTailCount = 0; }
    }

    internal void Tick()
    {
        if (AI == null || _stage == 0) return;
        // Checked on every client, but only the owner may cancel. An empty tail ends a transfer,
        // while an empty tail during Laying is expected after the release.
        if (AI.isEnemyDead || AI.Stomach == null ||
            (_stage == (byte)RaptorPillTailRules.Stage.Transferring && AI.Stomach.TailOccupants == 0))
        {
            if (AI.IsOwner) Cancel("death or no remaining tail occupants");
            return;
        }
        if (!AI.IsOwner) return;

        double elapsed = Elapsed;
        // The phase number only drives the log below. With elapsed 20 and TransferSeconds below 20
        // it is 1; from 34 on it is 2.
        int phase = _stage == (byte)RaptorPillTailRules.Stage.Laying ? 3
            : elapsed < RaptorPillTailRules.TransferSeconds ? 0
            : elapsed < 34d ? 1 : 2;
        if (phase != _lastPhase)
        {
            _lastPhase = phase;
            RaptorPlugin.Log.LogInfo(
                $"[PillTail] raptor={AI.NetworkObjectId} phase={phase} elapsed={elapsed:0.0} tailLiving={AI.Stomach.TailOccupants} bellyLiving={AI.Stomach.LivingBellyOccupants}");
        }

        if (_stage == (byte)RaptorPillTailRules.Stage.Transferring &&
            RaptorPillTailRules.ShouldLay(elapsed) && !AI.IsRaging && !AI.IsRegurgitating &&
            !AI.IsJetpackFlying && !AI.IsFlashStunned && AI.stunNormalizedTimer <= 0f &&
            AI.stunnedIndefinitely == 0)
        {
            var tongue = AI.TongueAttack;
            // Laying waits while the tongue is busy, and the check repeats each tick until it is
            // free.
            if (tongue == null || !tongue.Busy)
            {
                _stage = (byte)RaptorPillTailRules.Stage.Laying;
                // Restarting the clock makes Elapsed count from the lay start, which ReleaseDue,
                // Finished and LayProgress read.
                _startedAt = Now;
                _releaseDone = false;
                tongue?.PublishRosterChange();
                RaptorPlugin.Log.LogInfo(
                    $"[PillTail] LAY START raptor={AI.NetworkObjectId} players={AI.Stomach.TailOccupants}; release at frame 25.");
            }
        }

        if (_stage == (byte)RaptorPillTailRules.Stage.Laying)
        {
            // _releaseDone limits the release to one call, since ReleaseDue stays true on later
            // ticks.
            if (!_releaseDone && RaptorPillTailRules.ReleaseDue(Elapsed))
            {
                _releaseDone = true;
                int released = AI.Stomach.ReleaseAllTailForLay();
                RaptorPlugin.Log.LogInfo(
                    $"[PillTail] LAY RELEASE raptor={AI.NetworkObjectId} freed={released}; normal stomach stays occupied.");
            }
            if (RaptorPillTailRules.Finished(Elapsed)) Cancel("authored lay completed");
        }
    }

    internal void Cancel(string reason)
    {
        // Non-owners never clear their state here; they return to idle through Sync with stage 0.
        if (AI == null || !AI.IsOwner || _stage == 0) return;
        _stage = 0;
        _startedAt = 0;
        _releaseDone = false;
        _lastPhase = -1;
        _visualTailCount = 0;
        AI.TongueAttack?.PublishRosterChange();
        RaptorPlugin.Log.LogInfo($"[PillTail] END raptor={AI.NetworkObjectId}: {reason}");
    }

    internal float Render(SkinnedMeshRenderer body, RaptorSapsuckerMorph.Binding binding,
        float ordinaryWeight)
    {
        int current = AI.Stomach?.TailOccupants ?? 0;
        // The last nonzero count is cached so the tail morph keeps its size during Laying after
        // the release has emptied the tail.
        if (current > 0) _visualTailCount = current;
        else if (_stage == (byte)RaptorPillTailRules.Stage.Laying) current = _visualTailCount;
        float tail = RaptorPillTailRules.TailFraction(current);
        float hump = 0, jet = 0, returnedOrdinary = ordinaryWeight;
        string loop = ""; double loopSeconds = 0;
        if (_stage == (byte)RaptorPillTailRules.Stage.Transferring)
        {
            double elapsed = Elapsed;
            float transfer = RaptorPillTailRules.Transfer(elapsed);
            float entry = RaptorPillTailRules.EntryBlend(elapsed);
            // Hump fades as transfer rises while jet grows. With tail 1, entry 1 and transfer
            // 0.25, hump is 75 and jet is a quarter of the full pelvis weight.
            hump = 100f * tail * (1 - transfer) * entry;
            jet = RaptorSapsuckerMorph.FullPelvisWeight * tail * transfer;
            // Belly stage times 25 is blended in by entry; stage 2 gives 50 once entry reaches 1.
            float returned = (AI.Stomach?.BellyStage ?? 0) * 25f;
            returnedOrdinary = Mathf.Lerp(ordinaryWeight, returned, entry);
            loop = RaptorPillTailRules.Loop(elapsed);
            loopSeconds = RaptorPillTailRules.LoopSeconds(elapsed);
        }
        else if (_stage == (byte)RaptorPillTailRules.Stage.Laying)
        {
            // Jet shrinks to zero as lay progress reaches 1.
            jet = RaptorSapsuckerMorph.FullPelvisWeight * tail * (1 - RaptorPillTailRules.LayProgress(Elapsed));
        }
        RaptorSapsuckerMorph.Apply(body, binding, hump, jet, loop, loopSeconds, tail);
        return returnedOrdinary;
    }

    void OnDisable()
    {
        // Resets without the owner check, so a disabled component stops at idle on any client.
        _stage = (byte)RaptorPillTailRules.Stage.Idle;
        _releaseDone = false;
        _visualTailCount = 0;
    }
}
