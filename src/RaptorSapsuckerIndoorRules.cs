/*
 * Pure birth-area checks: only bytes 0 and 1 are valid, and indoor-born adults need a refresh when
 * outside or unready and attack natively only indoors on ready navigation.
 */
namespace LethalRaptor;

internal static class RaptorSapsuckerIndoorRules
{
    internal static bool IsValidBirthAreaByte(byte value) => value==0||value==1;
    internal static bool NeedsRefresh(bool bornIndoors,bool currentlyOutside,bool nodesAndNavReady)
        => bornIndoors && (currentlyOutside||!nodesAndNavReady);
    internal static bool CanAttemptNativeAttack(bool bornIndoors,bool nodesAndNavReady,
        bool currentlyOutside,bool onNavMesh)
        => bornIndoors ? nodesAndNavReady && !currentlyOutside && onNavMesh : true;
}
