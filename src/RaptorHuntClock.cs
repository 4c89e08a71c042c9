namespace LethalRaptor;

// A guarded Hunt segment receives a fresh, finite clock.
internal static class RaptorHuntClock
{
    /// <summary>
    /// Each refresh gives 60s from now. For example, 100 gives 160.
    /// </summary>
    internal static float RefreshDeadline(float now) => now + 60f;
    /// <summary>
    /// The deadline itself already counts as expired.
    /// </summary>
    internal static bool HasExpired(float now, float endsAt) => now >= endsAt;
}
