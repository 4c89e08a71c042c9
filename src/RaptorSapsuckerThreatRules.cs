/*
 * Pure checks that decide whether a Sapsucker may react and which target qualifies: the owner must
 * be spawned, alive, unstunned, idle and past its grace time. Targets must be living, outside the
 * ship, visibly threatening and within 22 units.
 */
namespace LethalRaptor;

internal static class RaptorSapsuckerThreatRules
{
    internal const float NativeReactionRange = 22f;
    internal const float BirthGraceSeconds = 2f;
    internal static bool CanPrompt(
        bool owner,
        bool networkSpawned,
        bool dead,
        bool stunned,
        bool alreadyChasing,
        bool graceComplete) =>
        owner && networkSpawned && !dead && !stunned &&
        !alreadyChasing && graceComplete;
    /// <summary>
    /// Compares squared distance against 484 and rejects NaN or negative values.
    /// </summary>
    internal static bool IsCandidate(
        bool living,
        bool inShip,
        bool visibleThreat,
        float distanceSquared) =>
        living && !inShip && visibleThreat && !float.IsNaN(distanceSquared) &&
        distanceSquared >= 0f &&
        distanceSquared < NativeReactionRange * NativeReactionRange;
}
