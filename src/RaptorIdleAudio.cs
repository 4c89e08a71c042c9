/*
 * Plays a random idle clip from a shared list at random 20–40s intervals, only while the raptor is
 * in behaviour state 0 or 1 and no blocking activity or listed pose clip is running. Tick is
 * polled; any blocked frame stops playback and clears the timer, so a full new interval starts
 * once idle calls are allowed again.
 */
using UnityEngine;

namespace LethalRaptor;

// Occasional idle calls. A random 20-40s gate keeps this from being constant;
// it is suppressed outside Search/Follow and during every authored pose cue.
public sealed class RaptorIdleAudio : MonoBehaviour
{
    public RaptorAI AI;
    public AudioSource IdleSource;
    /// <summary>
    /// Zero means unarmed; the first allowed Tick arms it without playing.
    /// </summary>
    private float _nextCueAt;
    /// <summary>
    /// Here -1 means no clip has played yet, so the first pick is never redirected.
    /// </summary>
    private int _lastClip = -1;

    private bool CanPlayIdle()
    {
        if (AI == null || IdleSource == null || AI.isEnemyDead || AI.IsTruckResting ||
            AI.IsJetpackFlying || AI.IsFlashStunned || AI.IsHumanTasteActive ||
            (AI.IsWeddingFollowing && AI.PosePlayer != null && AI.PosePlayer.ClipName == "Dance") ||
            (AI.Cruiser != null && AI.Cruiser.IsPreparing) || (AI.TongueAttack != null && AI.TongueAttack.Busy) ||
            (AI.SapsuckerIncubation != null && AI.SapsuckerIncubation.IsLaying) ||
            (AI.PillTailTransfer != null && AI.PillTailTransfer.IsLaying)) return false;
        int state = AI.currentBehaviourStateIndex;
        // Only behaviour states 0 and 1 allow idle calls.
        if (state != 0 && state != 1) return false;
        string clip = AI.PosePlayer?.ClipName;
        return clip != "Swallow_Pelican" && clip != "Regurgitate" && clip != "Rage_Start" &&
            clip != "Claw_Swipe_Combo" && clip != "Egg_Lay" && clip != "Tongue_Fire" &&
            clip != "Stunned_Loop" && clip != "Death";
    }

    internal void Tick()
    {
        if (IdleSource == null || AI == null) return;
        if (!CanPlayIdle())
        {
            if (IdleSource.isPlaying) IdleSource.Stop();
            _nextCueAt = 0f;
            return;
        }
        if (_nextCueAt <= 0f) { _nextCueAt = Time.time + Random.Range(20f, 40f); return; }
        if (Time.time < _nextCueAt) return;
        var clips = RaptorPlugin.IdleClips;
        // With no clips the gate simply rearms, so nothing plays.
        if (clips == null || clips.Length == 0) { _nextCueAt = Time.time + Random.Range(20f, 40f); return; }
        int index = Random.Range(0, clips.Length);
        // Adding 1 to Length-1 modulo Length never lands on the same index: with 4 clips, index 2
        // plus 3 gives 1.
        if (clips.Length > 1 && index == _lastClip)
            index = (index + Random.Range(1, clips.Length)) % clips.Length;
        // A null slot is skipped, but the timer still rearms below, so it is not retried every
        // frame.
        if (clips[index] != null)
        {
            IdleSource.Stop();
            // Stopping first cuts off any previous call; volume scale is 2.
            IdleSource.PlayOneShot(clips[index], 2f);
            _lastClip = index;
        }
        _nextCueAt = Time.time + Random.Range(20f, 40f);
    }

    private void OnDisable()
    {
        // Resets the timer and the repeat guard so re-enabling starts from the unarmed state.
        if (IdleSource != null) IdleSource.Stop();
        _nextCueAt = 0f;
        _lastClip = -1;
    }
}
