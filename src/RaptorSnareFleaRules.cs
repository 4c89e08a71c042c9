/*
 * Two pure predicates for RaptorSnareFleaConsumption.TryConsume: Eligible needs every fact true
 * and the flea not already consumed, while Plausible checks shot geometry against fixed
 * tolerances.
 */
using UnityEngine;

namespace LethalRaptor;

// Pure native-target validation. No Unity/network state is mutated here.
internal static class RaptorSnareFleaRules
{
    internal static bool Eligible(bool fleaAlive, bool attachedToVictim, bool victimAlive,
        bool networkSpawned, bool sameArea, bool alreadyConsumed) =>
        fleaAlive && attachedToVictim && victimAlive && networkSpawned && sameArea && !alreadyConsumed;

    /// <summary>
    /// Distances are in world units; axial may sit 0.4 behind the origin or 2 past range.
    /// </summary>
    internal static bool Plausible(float originGap, float axialDistance, float lateralDistance,
        float hitDistanceError, float range, bool solidCover) =>
        !solidCover && originGap <= 9f && axialDistance >= -0.4f && axialDistance <= range + 2f &&
        lateralDistance <= 2.5f && hitDistanceError <= 3.5f;
}
