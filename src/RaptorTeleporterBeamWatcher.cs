/*
 * Detects teleporter firings from state that is polled once per sample. ObserveSignals compares
 * each sample with the one before and flags a new non-null beam object, a cooldown jump, or the
 * button going from interactable to not. It reports none of these within 4 s of its last report.
 * Observe keeps separate state and only reacts to a new beam object.
 */
namespace LethalRaptor;

internal sealed class RaptorTeleporterBeamWatcher
{
    private object _previousBeam;
    private float _previousCooldown = float.NaN;
    private bool? _previousInteractable;
    private bool _initialized;
    private float _lastSignalAt = float.NegativeInfinity;

    // Separate state used only by Observe.
    private object _legacyPreviousBeam;
    private float _legacyLastSignalAt = float.NegativeInfinity;

    internal RaptorTeleporterBeamSignals ObserveSignals(
        object beam,
        float cooldownSeconds,
        bool? buttonInteractable,
        float timeSeconds)
    {
        // The first sample only sets the baseline, so it returns None even if a beam is present.
        if (!_initialized)
        {
            _previousBeam = beam;
            _previousCooldown = cooldownSeconds;
            _previousInteractable = buttonInteractable;
            _initialized = true;
            return RaptorTeleporterBeamSignals.None;
        }

        bool newBeamCoroutine = beam != null && !ReferenceEquals(beam, _previousBeam);

        // A cooldown jump of more than 0.75 s, to at least 1 s, counts as a firing.
        bool cooldownAnchored =
            !float.IsNaN(cooldownSeconds)
            && !float.IsNaN(_previousCooldown)
            && cooldownSeconds >= 1f
            && cooldownSeconds > _previousCooldown + 0.75f;

        // A null value on either side never counts as a change.
        bool interactableOff = _previousInteractable == true && buttonInteractable == false;
        _previousBeam = beam;
        _previousCooldown = cooldownSeconds;
        _previousInteractable = buttonInteractable;

        RaptorTeleporterBeamSignals signals = RaptorTeleporterBeamSignals.None;
        if (newBeamCoroutine) signals |= RaptorTeleporterBeamSignals.Coroutine;
        if (cooldownAnchored) signals |= RaptorTeleporterBeamSignals.Cooldown;
        if (interactableOff) signals |= RaptorTeleporterBeamSignals.Button;
        // Previous values are already stored, so a change that is held back here is not reported
        // later. Example: a report at t=10 makes t=13 return None (3 < 4), while t=14 reports.
        if (signals == RaptorTeleporterBeamSignals.None
            || timeSeconds - _lastSignalAt < 4f)
        {
            return RaptorTeleporterBeamSignals.None;
        }

        _lastSignalAt = timeSeconds;
        return signals;
    }

    internal bool Observe(object beam, float cooldownSeconds, float timeSeconds)
    {
        bool beamChanged = beam != null && !ReferenceEquals(beam, _legacyPreviousBeam);
        _legacyPreviousBeam = beam;

        if (!beamChanged)
        {
            return false;
        }

        // A NaN cooldown passes this check.
        if (!float.IsNaN(cooldownSeconds) && cooldownSeconds <= 0.02f)
        {
            return false;
        }

        if (timeSeconds - _legacyLastSignalAt < 0.7f)
        {
            return false;
        }

        _legacyLastSignalAt = timeSeconds;
        return true;
    }
}
