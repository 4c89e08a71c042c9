/*
 * Pure predicates for weed killer handling: recognising the native spray bottle, and deciding
 * whether a swallowed, living subject shows any sign of infection that needs the native cure.
 */
namespace LethalRaptor
{
    internal static class RaptorWeedKillerRules
    {
        internal static bool IsNativeBottle(bool isSprayPaintItem, bool isWeedKillerSprayBottle)
        {
            return isSprayPaintItem && isWeedKillerSprayBottle;
        }

        internal static bool NeedsNativeCure(
            bool swallowed,
            bool alive,
            bool infected,
            float infectionMeter,
            float burstMeter,
            bool severe,
            bool emittingSpores)
        {
            // Any single positive sign is enough, such as a meter just above zero with every flag
            // false.
            return swallowed && alive &&
                (infected || infectionMeter > 0f || burstMeter > 0f || severe || emittingSpores);
        }
    }
}
