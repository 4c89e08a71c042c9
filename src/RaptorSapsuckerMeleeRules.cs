/*
 * CanRestore holds only for an indoor-born adult that is indoors with ready nodes and attacking a
 * valid target at a finite squared distance below 100, the square of the 10-unit range.
 */
namespace LethalRaptor;

internal static class RaptorSapsuckerMeleeRules
{
    internal const float NativeAttackAnimationRange=10f;
    internal static bool CanRestore(bool bornIndoors,bool indoorNodesReady,bool currentlyOutside,
        bool inAttackState,bool targetValid,float distanceSquared)=>
        bornIndoors && indoorNodesReady && !currentlyOutside && inAttackState && targetValid &&
        !float.IsNaN(distanceSquared) && !float.IsInfinity(distanceSquared) && distanceSquared >= 0f &&
        distanceSquared < NativeAttackAnimationRange*NativeAttackAnimationRange;
}
