/*
 * Checks every frame and plays a looping truck purr while the raptor rests in the truck, or
 * alternating sugar cues while a candy rush or wedding ring effect is active. Truck resting
 * silences the sugar cues.
 */
using UnityEngine;

namespace LethalRaptor;

/// <summary>Raptor truck purr loop and sugar-high cues.</summary>
public sealed class RaptorFeatureAudio : MonoBehaviour
{
    public RaptorAI AI = null!;
    public AudioSource? TruckSource;
    public AudioSource? SugarSource;
    private float _nextSugarCueAt;
    private int _previousSugarClip = -1;

    private void LateUpdate()
    {
        bool truck = AI != null && !AI.isEnemyDead && AI.IsTruckResting;
        if (TruckSource != null)
        {
            if (truck && RaptorPlugin.TruckStomach != null)
            {
                // The clip is swapped only when it differs, so the running loop isn't restarted
                // each frame.
                if (TruckSource.clip != RaptorPlugin.TruckStomach)
                {
                    TruckSource.Stop();
                    TruckSource.clip = RaptorPlugin.TruckStomach;
                    TruckSource.loop = true;
                }
                if (!TruckSource.isPlaying) TruckSource.Play();
            }
            else if (TruckSource.isPlaying) TruckSource.Stop();
        }

        bool sugar = AI != null && !AI.isEnemyDead && !truck &&
            ((AI.CandyRush != null && AI.CandyRush.SugarAudioActive) ||
             (AI.WeddingRing != null && AI.WeddingRing.Active));
        if (SugarSource == null) return;
        if (!sugar)
        {
            if (SugarSource.isPlaying) SugarSource.Stop();
            _nextSugarCueAt = 0f;
            return;
        }
        // Zero means nothing is scheduled, so the first sugar frame plays at once; leaving sugar
        // resets it.
        if (_nextSugarCueAt == 0f) _nextSugarCueAt = Time.time;
        if (Time.time < _nextSugarCueAt) return;
        // Alternates: -1 or 1 picks SugarOne and 0 picks SugarTwo, so the order is One, Two, One.
        // The index flips only when a clip actually plays.
        AudioClip? clip = _previousSugarClip == 0 ? RaptorPlugin.SugarTwo : RaptorPlugin.SugarOne;
        if (clip != null)
        {
            SugarSource.Stop();
            SugarSource.PlayOneShot(clip);
            _previousSugarClip = _previousSugarClip == 0 ? 1 : 0;
        }
        // The next cue comes 4 to 7 seconds later, even when no clip was available.
        _nextSugarCueAt = Time.time + Random.Range(4f, 7f);
    }

    /// <summary>
    /// Resets the schedule and the alternation, so the next sugar run starts fresh with SugarOne.
    /// </summary>
    private void OnDisable()
    {
        if (TruckSource != null) TruckSource.Stop();
        if (SugarSource != null) SugarSource.Stop();
        _nextSugarCueAt = 0f;
        _previousSugarClip = -1;
    }
    private void OnDestroy() => OnDisable();
}
