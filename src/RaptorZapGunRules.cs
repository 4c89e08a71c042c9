/*
 * Pure helpers and timing constants for blocking zap-gun hits and matching weapon drops.
 */
using GameNetcodeStuff;

namespace LethalRaptor
{
    internal static class RaptorZapGunRules
    {
        internal const int NativeShovelHitId = 1;
        internal const float SparkLifetimeSeconds = 1.65f;
        internal const float SoundSeconds = 0.48f;
        internal const float WeaponDropGraceSeconds = 1.50f;

        /// <summary>
        /// True only when every condition holds, so force 0 or hitID 2 is never blocked.
        /// </summary>
        internal static bool BlocksHit(
            bool hasStoredNativeZapGun, bool playerSourced, int force, int hitID)
        {
            return hasStoredNativeZapGun && playerSourced && force > 0
                && hitID == NativeShovelHitId;
        }

        /// <summary>
        /// ulong.MaxValue means no request, so it never matches.
        /// </summary>
        internal static bool MatchesDrop(
            ulong requestedWeaponId, ulong currentlyHeldId, bool heldIsShovel)
        {
            return heldIsShovel && requestedWeaponId != ulong.MaxValue
                && requestedWeaponId == currentlyHeldId;
        }
    }
}
