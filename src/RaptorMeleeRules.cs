/*
 * Pure geometry and timing rules for the raptor's claw attack, with no engine state. WithinReach
 * decides whether a target is close enough to grab, and ForwardStep returns how far one combo may
 * move the raptor forward on a given frame.
 */
using System;

namespace LethalRaptor
{
    /// <summary>Claw reach envelope.</summary>
    internal static class RaptorMeleeRules
    {
        /// <summary>
        /// A target within 1.6 m of the claw always counts; otherwise it must be no more than 0.5 m
        /// behind and inside a 2.55 m radius (6.5024996 is 2.55 squared) measured from 2.3 m ahead,
        /// e.g. forward 4, side 1 gives 1 + 1.7² = 3.89, in reach.
        /// </summary>
        internal static bool WithinReach(float forwardMetres, float sideMetres, float distanceFromClaw)
        {
            if (float.IsNaN(forwardMetres) || float.IsNaN(sideMetres) || float.IsNaN(distanceFromClaw)) return false;

            // Close spatial contact is an unconditional, highest-priority grab.
            const float spatialContactMetres = 1.6f;
            if (distanceFromClaw <= spatialContactMetres) return true;

            const float forwardOffsetMetres = 2.3f;
            const float minForwardMetres = -.5f;
            if (forwardMetres < minForwardMetres) return false;

            // Up to 2.3 m ahead the forward term is zero, so only the sideways offset limits reach
            // there.
            float forwardExcess = Math.Max(0f, forwardMetres - forwardOffsetMetres);
            return sideMetres * sideMetres + forwardExcess * forwardExcess <= 6.5024996f;
        }
    }

    /// <summary>Pure timer shaping for one combo's forward advance budget.</summary>
    internal static class RaptorClawAdvanceRules
    {
        /// <summary>
        /// Speed ramps up over 0.07 s from 0.03 s and down over the last 0.15 s before 0.72 s,
        /// peaking at 6.2 m/s; e.g. at 0.66 s the fall factor is 0.4, giving 2.48 m/s, times delta.
        /// </summary>
        internal static float ForwardStep(float comboSeconds, float deltaSeconds, float usedDistance,
            float forwardDistance, float sidewaysDistance)
        {
            const float AdvanceEnd = .72f, AdvanceStart = .03f, FadeIn = .07f, FadeOut = .15f;
            const float PeakPerSecond = 6.2f, MaxSideways = 1.6f, MinForward = 3.65f, BudgetMetres = 2.7f;
            if (float.IsNaN(comboSeconds) || float.IsNaN(deltaSeconds) || float.IsNaN(usedDistance) ||
                float.IsNaN(forwardDistance) || float.IsNaN(sidewaysDistance) || float.IsInfinity(comboSeconds) ||
                float.IsInfinity(deltaSeconds) || float.IsInfinity(usedDistance) ||
                float.IsInfinity(forwardDistance) || float.IsInfinity(sidewaysDistance) ||
                deltaSeconds <= 0f || deltaSeconds > .15f || comboSeconds < AdvanceStart ||
                comboSeconds >= AdvanceEnd || Math.Abs(sidewaysDistance) > MaxSideways ||
                forwardDistance <= MinForward || usedDistance >= BudgetMetres) return 0f;
            float rise = Math.Min(1f, (comboSeconds - AdvanceStart) / FadeIn);
            float fall = Math.Min(1f, (AdvanceEnd - comboSeconds) / FadeOut);
            float cappedSpeed = PeakPerSecond * Math.Min(rise, fall);
            // The step is also limited by the unused part of the 2.7 m budget and by keeping at
            // least 3.65 m to the target.
            float permitted = Math.Min(BudgetMetres - Math.Max(0f, usedDistance), forwardDistance - MinForward);
            return Math.Max(0f, Math.Min(cappedSpeed * deltaSeconds, permitted));
        }
    }
}
