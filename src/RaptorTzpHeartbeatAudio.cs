/*
 * Loops the plugin's heartbeat clip on Source every frame while the raptor is alive,
 * IsTruckResting and IsJetpackFlying are false, and its candy rush reports TZP audio active;
 * otherwise it stops playback. Disabling or destroying the component also stops playback.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace LethalRaptor;

public sealed class RaptorTzpHeartbeatAudio : MonoBehaviour
{
    public RaptorAI AI;
    public AudioSource Source;

    private void LateUpdate()
    {
        if (Source == null) return;

        var candyRush = AI?.CandyRush;
        bool shouldPlay = AI != null && !AI.isEnemyDead &&
            !AI.IsTruckResting && !AI.IsJetpackFlying &&
            candyRush != null && candyRush.TzpAudioActive &&
            RaptorPlugin.TzpHeartbeat != null;
        if (!shouldPlay)
        {
            if (Source.isPlaying) Source.Stop();
            return;
        }

        // Switching to a different clip stops the old one first and sets looping.
        if (Source.clip != RaptorPlugin.TzpHeartbeat)
        {
            Source.Stop();
            Source.clip = RaptorPlugin.TzpHeartbeat;
            Source.loop = true;
        }
        if (!Source.isPlaying) Source.Play();
    }

    private void OnDisable()
    {
        if (Source != null) Source.Stop();
    }

    private void OnDestroy() => OnDisable();
}
