/*
 * Whoopie Cushion rules: matching the item name, choosing a random gap of 20 to 40 s between
 * sounds, and picking one of three clips.
 */
namespace LethalRaptor
{
    internal static class RaptorWhoopieRules
    {
        internal const int Sounds = 3;
        internal const float MinIntervalSeconds = 20f;
        internal const float MaxIntervalSeconds = 40f;

        internal static bool IsCushion(string name)
        {
            return string.Equals(name?.Trim(), "Whoopie cushion", System.StringComparison.OrdinalIgnoreCase);
        }

        internal static float NextInterval(double unitRandom)
        {
            // NaN maps to 0 and out-of-range inputs are clamped, so 0.5 gives 30 s and 1.7 gives
            // 40 s.
            if (double.IsNaN(unitRandom)) unitRandom = 0d;
            double clamped = System.Math.Max(0d, System.Math.Min(1d, unitRandom));
            return MinIntervalSeconds + (float)(clamped * (MaxIntervalSeconds - MinIntervalSeconds));
        }

        internal static int SelectSound(int randomNumber)
        {
            // Masking the sign bit keeps the result in 0..2 even for negative input: -1 becomes
            // int.MaxValue, which gives 1.
            return (randomNumber & int.MaxValue) % Sounds;
        }
    }
}
