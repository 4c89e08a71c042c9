/*
 * Holds the rules for the candy rush: which item names count, the 1.4x speed factor and the
 * clamped time remaining.
 */
using System;

namespace LethalRaptor;

internal static class RaptorCandyRushRules
{
    internal const float DurationSeconds = 30f;
    internal const float MaxWireDurationSeconds = 300f;
    internal const float SpeedMultiplier = 1.4f;

    internal static bool IsConsumable(string? name)
    {
        var normalized = name?.Trim();
        return string.Equals(normalized, "Candy", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, "Red soda", StringComparison.OrdinalIgnoreCase);
    }

    internal static float Speed(float normalSpeed, bool boosted) => boosted ? normalSpeed * SpeedMultiplier : normalSpeed;

    /// <summary>
    /// Clamps expiry minus now into 0..max; for example, expiry 40, now 5 and max 30 give 30.
    /// </summary>
    internal static float Remaining(float now, float expiry, float max = DurationSeconds) => Math.Max(0f, Math.Min(max, expiry - now));
}
