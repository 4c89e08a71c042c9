using UnityEngine;

namespace LethalRaptor;

/// <summary>
/// Plays the swipe combo audio while the AI is in its attack state: a roar when
/// the combo starts, the first hit sound 0.3 s in and the second one shortly
/// after. Leaving the attack state resets the combo.
/// </summary>
public sealed class RaptorSwipeAudio : MonoBehaviour
{
    public RaptorAI AI;
    public AudioSource Source;
    public AudioSource RoarSource;
    private bool _inCombo;
    private bool _leftPlayed;
    private bool _rightPlayed;
    private float _comboStart;

    internal void Tick()
    {
        bool clawComboActive = AI != null && !AI.isEnemyDead
            && !AI.IsTruckResting && !AI.IsJetpackFlying
            && AI.currentBehaviourStateIndex == 4;
        // Any interruption (death, truck rest, jetpack flight, leaving state 4 or a missing
        // Source) clears the combo, so the next entry restarts the roar and the timing.
        if (!clawComboActive || Source == null)
        {
            _inCombo = false;
            _leftPlayed = false;
            _rightPlayed = false;
            return;
        }
        // Tick runs repeatedly, so the flags keep the roar and each hit to one play per combo.
        if (!_inCombo)
        {
            _inCombo = true;
            _comboStart = Time.time;
            _leftPlayed = false;
            _rightPlayed = false;
            if (RoarSource != null && RaptorPlugin.SwipeRoar != null)
                RoarSource.PlayOneShot(RaptorPlugin.SwipeRoar);
        }
        float elapsed = Time.time - _comboStart;
        if (!_leftPlayed && elapsed >= 0.30f)
        {
            _leftPlayed = true;
            if (RaptorPlugin.SwipeOne != null) Source.PlayOneShot(RaptorPlugin.SwipeOne);
        }
        // About 0.23 s after the first hit.
        if (!_rightPlayed && elapsed >= 0.53333336f)
        {
            _rightPlayed = true;
            if (RaptorPlugin.SwipeTwo != null) Source.PlayOneShot(RaptorPlugin.SwipeTwo);
        }
    }

    /// <summary>
    /// Stop cuts any sound still playing, and the reset makes re-enabling start a new combo.
    /// </summary>
    private void OnDisable()
    {
        if (Source != null) Source.Stop();
        if (RoarSource != null) RoarSource.Stop();
        _inCombo = false;
        _leftPlayed = false;
        _rightPlayed = false;
    }
}
