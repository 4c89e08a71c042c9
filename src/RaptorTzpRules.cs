/*
 * Holds the TZP timing and name rules: the item is recognised by two spellings, compared
 * case-insensitively after trimming, and the boost lasts CombatSeconds plus two.
 */
namespace LethalRaptor;

internal static class RaptorTzpRules
{
    internal const float CombatSeconds = 60f;

    internal static float FullBoostSeconds => CombatSeconds + 2f;

    internal static bool IsTzpName(string name)
    {
        string trimmed = name?.Trim() ?? string.Empty;
        return string.Equals(trimmed, "TZP-Inhalant", System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(trimmed, "TZP Inhalant", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The end time is now plus 62 seconds, so now 100 gives 162.
    /// </summary>
    internal static float RageEnd(float now) => now + FullBoostSeconds;

    /// <summary>
    /// Returns delta only while both flags are set and delta is finite and positive, so 0.02 stays
    /// 0.02. Any other case yields 0.
    /// </summary>
    internal static float PauseDelta(float delta, bool tzpActive,
        bool flashStunned)
    {
        return tzpActive && flashStunned && delta > 0f &&
               !float.IsNaN(delta) && !float.IsInfinity(delta)
            ? delta
            : 0f;
    }

    internal static bool SuppressHitRegurgitation(bool activeOrQueued)
    {
        return activeOrQueued;
    }
}
