using System.Collections.Generic;

namespace LethalRaptor;

internal static class RaptorSapsuckerBirthRecoveryRules
{
    /// <summary>
    /// Unique means one id could be chosen. Ambiguous means several ids with no exact match.
    /// </summary>
    internal enum CandidateResult : byte { None, Unique, Ambiguous }
    internal enum Outcome : byte { Unavailable, Success, ConfirmedFailure, Uncertain }

    /// <summary>
    /// With multiple eligible new ids an exact referenced parent wins.
    /// Otherwise only one eligible candidate is safe.
    /// </summary>
    internal static CandidateResult ChooseImmediateCandidate(
        IReadOnlyCollection<ulong> eligibleNewIds, ulong exactReferenceId,
        out ulong chosen)
    {
        // ulong.MaxValue means nothing was chosen. As exactReferenceId it means there is no
        // reference.
        chosen = ulong.MaxValue;
        if (eligibleNewIds == null || eligibleNewIds.Count == 0)
            return CandidateResult.None;
        // An exact referenced parent wins even when several ids are eligible.
        if (exactReferenceId != ulong.MaxValue && Contains(eligibleNewIds, exactReferenceId))
        {
            chosen = exactReferenceId;
            return CandidateResult.Unique;
        }
        // Several ids without an exact match are never guessed.
        if (eligibleNewIds.Count != 1) return CandidateResult.Ambiguous;
        foreach (ulong id in eligibleNewIds)
        {
            chosen = id;
            return CandidateResult.Unique;
        }
        // Reached only if the collection reports one item but enumerates none.
        return CandidateResult.None;
    }

    private static bool Contains(IReadOnlyCollection<ulong> ids, ulong id)
    {
        foreach (ulong candidate in ids)
            if (candidate == id) return true;
        return false;
    }

    internal const double NativeRecoverySeconds = 8.0;
    internal const double MissingDependencySeconds = 20.0;

    /// <summary>
    /// A NaN on either side means the recovery never expires. For example, since 10 and now 18
    /// expires at exactly 8 s.
    /// </summary>
    internal static bool RecoveryExpired(double since, double now)
        => !double.IsNaN(since) && !double.IsNaN(now) && now - since >= NativeRecoverySeconds;

    /// <summary>A missing dependency is waited for only a limited time,
    /// not retried forever.</summary>
    internal static bool DependencyWaitExpired(double since, double now)
        => since >= 0.0 && !double.IsNaN(now) && now - since >= MissingDependencySeconds;

    /// <summary>
    /// A lay counts as finished at 3 s or more. NaN never counts as finished.
    /// </summary>
    internal static bool LayFinished(double seconds)
        => !double.IsNaN(seconds) && seconds >= 3.0;

    /// <summary>A new recovery cycle may start only while no native birth
    /// is pending.</summary>
    internal static bool CanStartNewCycle(bool hasPendingNativeBirth) => !hasPendingNativeBirth;
}
