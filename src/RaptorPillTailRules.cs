/*
 * Timing rules for a pill-bottle sequence: 4 s of transfer, a 30 s slow loop and a 30 s frantic
 * loop, adding up to LayAt at 64 s, then 3 s of laying with the release due ReleaseSeconds into
 * it.
 */
using System;

namespace LethalRaptor;

internal static class RaptorPillTailRules
{
    internal enum Stage : byte { Idle, Transferring, Laying }
    internal const double TransferSeconds = 4.0;
    internal const double SlowSeconds = 30.0;
    internal const double FranticSeconds = 30.0;
    internal const double LayAt = 64.0;
    internal const double LaySeconds = 3.0;
    internal const double ReleaseSeconds = 0.8333333333333334;
    /// <summary>
    /// Compares after trimming and ignoring case; a null name never matches.
    /// </summary>
    internal static bool IsPillBottle(string name) => string.Equals(name?.Trim(), "Pill bottle", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Clamps living to 0..4 and scales it, so 3 gives 0.75 and 7 gives 1.
    /// </summary>
    internal static float TailFraction(int living) => Math.Clamp(living, 0, 4) / 4f;
    internal static float Transfer(double elapsed) => (float)Math.Clamp(elapsed / TransferSeconds, 0.0, 1.0);
    internal static float EntryBlend(double elapsed) => (float)Math.Clamp(elapsed / 0.4, 0.0, 1.0);
    internal static float LayProgress(double elapsed) => (float)Math.Clamp(elapsed / LaySeconds, 0.0, 1.0);
    internal static bool ShouldLay(double elapsed) => elapsed >= LayAt;
    internal static bool ReleaseDue(double laySeconds) => laySeconds >= ReleaseSeconds;
    internal static bool Finished(double laySeconds) => laySeconds >= LaySeconds;
    /// <summary>
    /// The empty string means no loop, both during transfer and once laying is due.
    /// </summary>
    internal static string Loop(double elapsed)
    {
        if (elapsed < TransferSeconds) return "";
        if (elapsed < TransferSeconds + SlowSeconds) return "Slow";
        if (elapsed < LayAt) return "Frantic";
        return "";
    }
    /// <summary>
    /// Time within the current loop: elapsed 10 gives 6 s into Slow and elapsed 40 gives 6 s into
    /// Frantic; before 4 s the result is 0.
    /// </summary>
    internal static double LoopSeconds(double elapsed)
    {
        if (elapsed < TransferSeconds + SlowSeconds) return Math.Max(0.0, elapsed - TransferSeconds);
        return Math.Max(0.0, elapsed - TransferSeconds - SlowSeconds);
    }
}
