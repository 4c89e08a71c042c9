/*
 * Each frame, after other updates, reads the raptor's stomach counts and starts or stops two
 * looped AudioSources to match. A missing AI or stomach, or a dead raptor, silences both sources.
 * Disabling or destroying the component also silences both.
 */
using UnityEngine;

namespace LethalRaptor;

// Continuous stomach loops: the squish loop plays while living occupants remain, the ambient loop while living
// occupants or retained digested stages remain.
public sealed class RaptorStomachAudio : MonoBehaviour
{
    public RaptorAI AI;
    public AudioSource SquishSource, AmbientSource;

    /// <summary>
    /// Can be called every frame: a null source is skipped, and a disabled state or missing clip
    /// stops playback. A clip change stops the source before the new clip is assigned and looping
    /// is set. Play is then called only when the source is not already playing.
    /// </summary>
    private static void EnsureLoop(AudioSource source, AudioClip clip, bool enabled)
    {
        if (source == null) return;
        if (!enabled || clip == null) { if (source.isPlaying) source.Stop(); return; }
        if (source.clip != clip) { source.Stop(); source.clip = clip; source.loop = true; }
        if (!source.isPlaying) source.Play();
    }

    private void LateUpdate()
    {
        if (AI == null || AI.Stomach == null || AI.isEnemyDead) { Stop(); return; }
        int living = AI.Stomach.LivingBellyOccupants;
        bool retained = AI.Stomach.RetainedDigestedStages > 0;
        EnsureLoop(SquishSource, RaptorPlugin.StomachSquish, living > 0);
        EnsureLoop(AmbientSource, RaptorPlugin.StomachSounds, living > 0 || retained);
    }

    private void Stop()
    {
        if (SquishSource != null && SquishSource.isPlaying) SquishSource.Stop();
        if (AmbientSource != null && AmbientSource.isPlaying) AmbientSource.Stop();
    }

    private void OnDisable() => Stop();
    private void OnDestroy() => Stop();
}
