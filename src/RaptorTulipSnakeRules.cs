/*
 * Pure rule checks for consuming a tulip snake, free of Unity state. A snake in the
 * flight-controller position may be consumed only when no other living snake is attached to the
 * same player; a snake in any other position always passes. Geometric plausibility is delegated
 * unchanged to the snare flea rules.
 */
namespace LethalRaptor
{
    internal static class RaptorTulipSnakeRules
    {
        /// <summary>
        /// The position value that IsNonController and SafeToConsume single out.
        /// </summary>
        internal const int FlightControllerPosition = 4;

        internal static bool IsNonController(int position)
        {
            return position != FlightControllerPosition;
        }

        internal static bool SafeToConsume(int position, int otherLivingAttached)
        {
            return position != FlightControllerPosition || otherLivingAttached == 0;
        }

        internal static bool Eligible(bool snakeAlive, bool attachedToVictim, bool victimAlive,
            bool networkSpawned, bool sameArea, bool alreadyConsumed,
            int position, int otherLivingAttached)
        {
            return snakeAlive && attachedToVictim && victimAlive && networkSpawned && sameArea &&
                !alreadyConsumed && SafeToConsume(position, otherLivingAttached);
        }

        internal static bool Plausible(float originGap, float axialDistance, float lateralDistance,
            float hitDistanceError, float range, bool solidCover)
        {
            return RaptorSnareFleaRules.Plausible(originGap, axialDistance, lateralDistance,
                hitDistanceError, range, solidCover);
        }
    }
}
