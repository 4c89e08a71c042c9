/*
 * Maps elapsed seconds since a Sapsucker cycle began to a phase and to blend weights: growth for
 * 120 s, a 4 s transfer from belly to pelvis, 30 s slow, 30 s frantic, a 3 s lay, then finished at
 * 187 s. Belly weights are split between the egg and the occupants through a smoothstep so the two
 * shapes cross-fade, not switch.
 */
using System;

namespace LethalRaptor;

internal static class RaptorSapsuckerRules
{
    internal const double GrowthSeconds = 120.0;
    internal const double TransferSeconds = 4.0;
    internal const double SlowSeconds = 30.0;
    internal const double FranticSeconds = 30.0;
    internal const double LaySeconds = 3.0;
    internal const double ReleaseSeconds = 0.8333333333333334;
    internal const double PelvisAt = 124.0;
    internal const double FranticAt = 154.0;
    internal const double LayAt = 184.0;
    internal const double EndAt = 187.0;

    internal enum Phase : byte
    {
        None,
        Grow,
        Transfer,
        Slow,
        Frantic,
        Lay,
        Finished
    }

    /// <summary>
    /// NaN, infinite or negative time gives None; each boundary belongs to the later phase, e.g.
    /// exactly 124 s is Slow.
    /// </summary>
    internal static Phase At(double elapsed)
    {
        if (double.IsNaN(elapsed) || double.IsInfinity(elapsed) || elapsed < 0.0)
        {
            return Phase.None;
        }
        if (elapsed < GrowthSeconds)
        {
            return Phase.Grow;
        }
        if (elapsed < PelvisAt)
        {
            return Phase.Transfer;
        }
        if (elapsed < FranticAt)
        {
            return Phase.Slow;
        }
        if (elapsed < LayAt)
        {
            return Phase.Frantic;
        }
        if (elapsed < EndAt)
        {
            return Phase.Lay;
        }
        return Phase.Finished;
    }
    internal static float Growth(double elapsed) =>
        (float)Math.Clamp(elapsed / GrowthSeconds, 0.0, 1.0);
    internal static float Transfer(double elapsed) =>
        (float)Math.Clamp((elapsed - GrowthSeconds) / TransferSeconds, 0.0, 1.0);
    internal static float LayProgress(double elapsed) =>
        (float)Math.Clamp((elapsed - LayAt) / LaySeconds, 0.0, 1.0);

    /// <summary>
    /// Rises linearly to 100 at 120 s, then falls to 0 over the transfer: 60 s gives 50 and 121 s
    /// gives 75.
    /// </summary>
    internal static float EggAbdominalGrowth(double elapsed)
    {
        if (double.IsNaN(elapsed) || double.IsInfinity(elapsed) || elapsed < 0.0)
        {
            return 0f;
        }
        if (elapsed < GrowthSeconds)
        {
            return Growth(elapsed) * 100f;
        }
        if (elapsed < PelvisAt)
        {
            return (1f - Transfer(elapsed)) * 100f;
        }
        return 0f;
    }

    /// <summary>
    /// Smoothstep of how far the egg exceeds the occupants, saturating at 8: egg 50 with occupants
    /// 46 gives d 0.5 and result 0.5.
    /// </summary>
    internal static float EggDominance(float occupants, double elapsed)
    {
        occupants = (float)Math.Clamp(occupants, 0.0, 100.0);
        var d = Math.Clamp(
            (EggAbdominalGrowth(elapsed) - occupants) / 8f,
            0f,
            1f);
        return d * d * (3f - 2f * d);
    }

    internal static float Belly(float occupants, double elapsed) =>
        EggAbdominalGrowth(elapsed) * EggDominance(occupants, elapsed);

    /// <summary>
    /// Complement of Belly: the occupants' own weight fades as the egg dominates, e.g. occupants 46
    /// at dominance 0.5 leaves 23.
    /// </summary>
    internal static float NaturalBelly(float occupants, double elapsed)
    {
        occupants = (float)Math.Clamp(occupants, 0.0, 100.0);
        return occupants * (1f - EggDominance(occupants, elapsed));
    }
    /// <summary>
    /// Ramps 0 to 130 over the transfer, holds to 184 s, then falls back to 0 over the 3 s lay.
    /// </summary>
    internal static float Pelvis(float elapsed)
    {
        if (elapsed < GrowthSeconds)
        {
            return 0f;
        }
        if (elapsed < PelvisAt)
        {
            return Transfer(elapsed) * RaptorSapsuckerMorph.FullPelvisWeight;
        }
        if (elapsed < LayAt)
        {
            return RaptorSapsuckerMorph.FullPelvisWeight;
        }
        if (elapsed < EndAt)
        {
            return (1f - LayProgress(elapsed)) * RaptorSapsuckerMorph.FullPelvisWeight;
        }
        return 0f;
    }
    /// <summary>
    /// True from 184.833... s onward, part way through the lay.
    /// </summary>
    internal static bool SpawnDue(double elapsed) =>
        elapsed >= LayAt + ReleaseSeconds;
}
