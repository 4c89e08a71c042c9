using GameNetcodeStuff;
using HarmonyLib;
using System;
using BepInEx;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Serialization;

namespace LethalRaptor
{
    static class RaptorDigestionRules
    {
        // Pure fatal-boundary rule. Health is compared without subtracting
        // first; the body stays kill-eligible while the player is not dead.
        internal static bool NeedsFatalCompletion(int healthBefore, int tickDamage, bool playerIsDeadAfterNativeDamage)
        {
            return healthBefore > 0 && tickDamage > 0 &&
                   healthBefore <= tickDamage &&
                   !playerIsDeadAfterNativeDamage;
        }
    }

    static class RaptorCruiserRules
    {
        /// <summary>
        /// The vehicle's own id never counts as cargo, even when it equals the grabbable id.
        /// </summary>
        internal static bool IndependentCargoObject(ulong candidateId, ulong vehicleId, ulong grabbableNetworkId)
        {
            return candidateId != vehicleId && candidateId == grabbableNetworkId;
        }

        internal static bool CapacityAllows(int current, int incoming, int capacity)
        {
            // Overflow-safe equivalent of current + incoming <= capacity.
            return current >= 0 && incoming >= 0 && capacity >= 0 &&
                current <= capacity && incoming <= capacity - current;
        }

        // Pure cargo destination predicate. Coordinates are in the Cruiser
        // cargo-local frame.
        internal static bool InLocalBox(float x, float y, float z,
                                        float halfX, float halfY, float halfZ, float margin)
        {
            // Bounds are inclusive and margin widens every half-extent. With halfX 1 and margin
            // 0.1, x = -1.05 is inside and 1.2 is outside. A negative margin or extent rejects
            // every point.
            return margin >= 0f && halfX >= 0f && halfY >= 0f && halfZ >= 0f &&
                Math.Abs(x) <= halfX + margin && Math.Abs(y) <= halfY + margin &&
                Math.Abs(z) <= halfZ + margin;
        }
    }
}
