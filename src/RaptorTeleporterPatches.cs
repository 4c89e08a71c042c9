/*
 * Holds fixed timings and pure rules for the raptor teleporter: which random outcome teleports the
 * raptor, when extraction is guarded or the beam counts as done, how counts map to a fullness
 * stage, and which light intensity applies.
 */
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Extras;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace LethalRaptor
{
    internal static class RaptorTeleporterRules
    {
        internal const int RandomOutcomes = 4;
        internal const float BeamDelaySeconds = 3.0f;
        internal const float DecisionWaitSeconds = 1.5f;
        internal const float DecisionLifetimeSeconds = 7.0f;
        internal const float LocalExtractionGraceSeconds = 6.0f;
        internal const float LocalReleaseLeadSeconds = 0.1f;
        internal const float CompletionSafetySeconds = 0.12f;

        /// <summary>
        /// Only outcome 0 teleports, and never while the truck is resting.
        /// </summary>
        internal static bool TeleportRaptor(int randomOutcome, bool truckResting = false) =>
            !truckResting && randomOutcome == 0;

        /// <summary>
        /// With a 3.0 s beam delay and a 0.1 s lead, guarding starts at 2.9 s.
        /// </summary>
        internal static bool ShouldGuardExtraction(float elapsed) =>
            elapsed >= BeamDelaySeconds - LocalReleaseLeadSeconds;

        /// <summary>
        /// The beam counts as complete only from 3.12 s, slightly past the beam delay.
        /// </summary>
        internal static bool BeamHasCompleted(float elapsed) =>
            elapsed >= BeamDelaySeconds + CompletionSafetySeconds;

        /// <summary>
        /// Never goes below zero: 0 stays 0, and 3 becomes 2.
        /// </summary>
        internal static int LivingAfterPlayerExtraction(int livingBefore) =>
            livingBefore <= 0 ? 0 : livingBefore - 1;

        /// <summary>
        /// Clamped to the range 0 through 4; for example, 3 living plus 2 digested gives 4.
        /// </summary>
        internal static int FullnessStage(int living, int retainedDigested) =>
            Math.Min(4, Math.Max(0, living + retainedDigested));
    }

    internal static class RaptorTeleporterVisualRules
    {
        internal const float BlueBeamFraction = 0.04f;
        internal const float ReferenceLightIntensity = 160f;
        internal const float ParticleRestoreGraceSeconds = 0.85f;

        internal static bool GlowActive(float now, float until) => now < until;

        /// <summary>
        /// A blue beam uses 160 × 0.04 = 6.4, whatever the ordinary intensity is.
        /// </summary>
        internal static float SelectedIntensity(float ordinaryIntensity, bool blueBeam) =>
            blueBeam ? ReferenceLightIntensity * BlueBeamFraction : ordinaryIntensity;

        internal static bool DeferParticleRestore(bool extractionProtected) =>
            extractionProtected;
    }
}
