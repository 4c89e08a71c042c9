namespace LethalRaptor;

internal static class RaptorHumanTasteRules
{
    internal const float DurationSeconds = 30f;
    internal const float HuntSpeedMultiplier = 1.7f;
    internal const float TongueCooldownSeconds = 3f;

    // Match item names case-insensitively so search/display-name variants are
    // still defensive. Wedding ring and every other item remain ordinary.
    internal static bool IsConsumable(string name)
    {
        // A null name becomes empty and surrounding whitespace is trimmed, so " heart " still
        // matches.
        string value = name?.Trim() ?? string.Empty;
        return string.Equals(value, "Foot", System.StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "Hand", System.StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "Heart", System.StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "Knee", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The multiplier applies only while active. For example, an ordinary speed of 4 becomes 6.8.
    /// </summary>
    internal static float Speed(float ordinaryHuntSpeed, bool active) =>
        active ? ordinaryHuntSpeed * HuntSpeedMultiplier : ordinaryHuntSpeed;

    /// <summary>
    /// While active the cooldown is a flat 3s, whatever the ordinary value is. It is not scaled.
    /// </summary>
    internal static float Cooldown(bool active, float ordinaryCooldownSeconds) =>
        active ? TongueCooldownSeconds : ordinaryCooldownSeconds;

    // Close-range bias: while the flavor is active, any item in the player's
    // hand forces the close-capture verdict for the active tongue path.
    internal static bool ShouldForcePlayerCapture(bool active, bool holdingItem) =>
        active && holdingItem;

    /// <summary>
    /// The result is clamped at zero, so a past or reset deadline gives 0, not a negative value.
    /// </summary>
    internal static float Remaining(float now, float deadline) => System.Math.Max(0f, deadline - now);
}
