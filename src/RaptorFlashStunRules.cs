/*
 * Pure helpers for the flashbang stun: they recognise a stun request whose duration matches the
 * native grenade length, scale a remaining time by a multiplier, and bound-check a remaining
 * value.
 */
namespace LethalRaptor;

internal static class RaptorFlashStunRules
{
    internal const float NativeGrenadeRequestSeconds = 7.5f;
    internal const float DurationSeconds = 10f;
    internal const float StateResendSeconds = 3f;
    internal const float RequestTolerance = 0.05f;

    /// <summary>
    /// Matches within 0.05 of 7.5, so 7.52 passes and 7.6 does not; NaN or infinity never matches.
    /// </summary>
    internal static bool IsFlashbangRequest(bool setToStunned, float duration)
    {
        return setToStunned &&
            !float.IsNaN(duration) &&
            !float.IsInfinity(duration) &&
            System.Math.Abs(duration - NativeGrenadeRequestSeconds) <= RequestTolerance;
    }

    internal static float NormalizedSeconds(float secondsRemaining, float multiplier)
    {
        // The multiplier is floored at 0.01 so zero or negative values cannot divide by zero; 6s
        // at multiplier 2 gives 3.
        return System.Math.Max(0f, secondsRemaining) / System.Math.Max(0.01f, multiplier);
    }

    internal static float Remaining(float now, float until)
    {
        return System.Math.Max(0f, until - now);
    }

    internal static bool IsValidRemaining(float seconds)
    {
        return !float.IsNaN(seconds) &&
            !float.IsInfinity(seconds) &&
            seconds >= 0f &&
            seconds <= 10.01f;
    }
}
