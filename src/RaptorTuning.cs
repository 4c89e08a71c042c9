/*
 * Holds the plugin identity strings, the fixed numeric tuning for the Raptor, and the small enums
 * and structs that describe captives, tongue state and jetpack phase. The tuning covers spawn
 * weights, health, movement, wall clearance, roaming, the tongue, the stomach camera, the claw and
 * digestion. Every member here is a compile-time constant or a plain data type with no behaviour,
 * so other code reads these names directly, and one edit changes every place that uses them.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Unity.Collections;
using Unity.Netcode;

namespace LethalRaptor
{
    internal static class PluginInfo
    {
        public const string Guid = "LethalRaptor";
        public const string Name = "Black Vulture";
        public const string Version = "0.9.0";
    }

    /// <summary>
    /// Every member is const, so C# inlines the value at each use site; changing one needs a
    /// rebuild of every assembly that reads it.
    /// </summary>
    internal static class RaptorTuning
    {
        /// <summary>
        /// The spawn weights rise 4, 6, 8, 12, so the largest is three times the base weight.
        /// </summary>
        public const int SpawnWeight = 4;
        public const int IncreasedMoonSpawnWeight = 6;
        public const int RendSpawnWeight = 8;
        public const int TitanSpawnWeight = 12;
        public const int PowerLevel = 3;
        public const int MaxCount = 1;

        public const int MaxHealth = 26;
        public const float CreatureVisualScale = 1.7f;

        /// <summary>
        /// RoamSpeed 0.612 is about half of HuntSpeed 1.2, and RageSpeed 8.05 is about 6.7 times
        /// HuntSpeed.
        /// </summary>
        public const float RoamSpeed = 0.612f;
        public const float HuntSpeed = 1.2f;

        public const float RageSpeed = 8.05f;
        public const float RageAnimationPlaybackRate = 3.98f;

        public const float AgentRadius = 0.55f;
        public const float AgentHeight = 2.15f;
        public const float DefaultStoppingDistance = 0.35f;
        /// <summary>
        /// Both player blocker radii, 0.68, exceed AgentRadius 0.55 by 0.13, and the front
        /// blocker's center sits 0.86 further forward, at 0.98 against 0.12.
        /// </summary>
        public const float PlayerBlockerRadius = 0.68f;
        public const float PlayerBlockerHeight = 2.45f;
        public const float PlayerBlockerCenterY = 1.28f;
        public const float PlayerBlockerCenterZ = 0.12f;
        public const float PlayerFrontBlockerRadius = 0.68f;
        public const float PlayerFrontBlockerHeight = 2.3f;
        public const float PlayerFrontBlockerCenterY = 1.34f;
        public const float PlayerFrontBlockerCenterZ = 0.98f;

        /// <summary>
        /// Acceleration and angular speed both climb in roam, hunt, rage order: 10, 12, 32 and 180,
        /// 220, 520.
        /// </summary>
        public const float RoamAcceleration = 10f;
        public const float HuntAcceleration = 12f;
        public const float RageAcceleration = 32f;
        public const float RoamAngularSpeed = 180f;
        public const float HuntAngularSpeed = 220f;
        public const float RageAngularSpeed = 520f;
        public const float WallClearanceProbeDistance = 1.05f;
        /// <summary>
        /// The lower and upper probe heights, 0.85 and 1.85, are exactly 1.0 apart, and the nudge
        /// speeds step up 0.28, 0.45, 0.7 in the same roam, hunt, rage order.
        /// </summary>
        public const float WallClearanceLowerHeight = 0.85f;
        public const float WallClearanceUpperHeight = 1.85f;
        public const float WallClearanceForwardProbeOffset = 0.45f;
        public const float WallClearanceRearProbeOffset = 0.6f;
        public const float WallClearanceRoamNudgeSpeed = 0.28f;
        public const float WallClearanceHuntNudgeSpeed = 0.45f;
        public const float WallClearanceRageNudgeSpeed = 0.7f;
        public const float WallClearanceArrivalReleaseDistance = 2f;

        /// <summary>
        /// The preferred path band is 12 to 30, and RoamHardShortPathDistance 7 lies below its
        /// lower edge.
        /// </summary>
        public const float RoamPreferredMinPathDistance = 12f;
        public const float RoamPreferredMaxPathDistance = 30f;
        public const float RoamHardShortPathDistance = 7f;
        public const float RoamShortPathPenalty = 45f;
        public const int RoamRememberedDestinationCount = 6;
        public const float RoamRecentAreaCooldownSeconds = 75f;
        public const float RoamRecentAreaRadius = 6f;
        /// <summary>
        /// Read as a dot product of unit vectors, -0.25 is an angle of about 104.5 degrees.
        /// </summary>
        public const float RoamReverseDotThreshold = -0.25f;
        public const float RoamReversePenalty = 60f;
        public const float RoamForwardBonus = 14f;
        public const float RoamFrontierRadius = 10f;
        /// <summary>
        /// 2.5 per node times the node cap of 6 gives 15, which equals RoamFrontierBonusCap
        /// exactly.
        /// </summary>
        public const float RoamFrontierBonusPerNode = 2.5f;
        public const float RoamFrontierBonusCap = 15f;
        public const int RoamFrontierNodeCountCap = 6;
        public const float RoamRandomScoreJitter = 4f;
        public const int RoamTopCandidateCount = 3;
        public const float RoamArrivalDistance = 1.25f;
        public const float RoamNodeSampleRadius = 3f;
        public const float RoamPauseChance = 0.15f;
        public const float RoamPauseMinSeconds = 1f;
        public const float RoamPauseMaxSeconds = 3f;
        public const float RoamStuckCheckSeconds = 8f;
        public const float RoamStuckMinimumMovement = 0.6f;
        public const float RoamLoopWatchdogSeconds = 45f;
        public const float RoamLoopMinimumDisplacement = 7f;
        public const float RoamEscapeMinimumPathDistance = 20f;
        public const int RoamEscapeTopCandidateCount = 3;
        public const int RoamRememberedFailureCount = 6;
        public const float RoamFailedDestinationCooldownSeconds = 90f;
        public const float RoamFailedDestinationRadius = 7f;
        /// <summary>
        /// At 500, the failed-destination penalty far outweighs the reverse penalty of 60 and the
        /// short-path penalty of 45 combined, which total 105.
        /// </summary>
        public const float RoamFailedDestinationPenalty = 500f;
        public const float RoamOscillationMatchRadius = 3.5f;
        public const float RoamOscillationMinimumSpan = 4f;
        public const float RoamSameLevelVerticalTolerance = 1.5f;
        public const float RoamNodeSampleMaxVerticalOffset = 1.5f;

        /// <summary>
        /// TongueMaxTravel 30 exceeds TongueRange 20 by 10; 30 divided by TongueVelocity 90 is
        /// about 0.33, and 30 divided by TongueRetractVelocity 60 is 0.5.
        /// </summary>
        public const float TongueRange = 20f;
        public const float TongueWarningSeconds = 0.5f;
        public const float TongueVelocity = 90f;
        public const float TongueMaxTravel = 30f;
        public const float TongueMissRecoverySeconds = 1f;
        public const float TongueCollisionRadius = 0.25f;
        public const float TongueRetractVelocity = 60f;
        public const float TongueContactDisplaySeconds = 0.1f;
        public const float TongueRecoveryAnimationSeconds = 0.35f;
        public const float TonguePlayerReelSeconds = 0.22f;
        /// <summary>
        /// The three swallow durations are all 1.8, and TongueGulpAtSeconds 1.1 falls inside that
        /// span.
        /// </summary>
        public const float TongueSnareFleaSwallowSeconds = 1.8f;
        public const float TongueTulipSnakeSwallowSeconds = 1.8f;
        public const float TongueSwallowSeconds = 1.8f;
        public const float TongueGulpAtSeconds = 1.1f;
        public const float StomachCameraDistance = 4.5f;
        public const float StomachOrbitFocusHeight = 1.85f;
        public const float StomachOrbitStartingPitch = 14f;
        /// <summary>
        /// The pitch limits run from -30 to 70, and the starting pitch of 14 lies between them.
        /// </summary>
        public const float StomachOrbitMinPitch = -30f;
        public const float StomachOrbitMaxPitch = 70f;
        public const float StomachOrbitMouseSensitivity = .18f;
        /// <summary>
        /// Satisfaction spans 20 to 40, while HuntMinSeconds and HuntMaxSeconds are both 60.
        /// </summary>
        public const float SatisfactionMinSeconds = 20f;
        public const float SatisfactionMaxSeconds = 40f;
        public const float HuntMinSeconds = 60f;
        public const float HuntMaxSeconds = 60f;
        public const float RageSeconds = 35f;
        public const float RageStartSeconds = 2f;

        public const int ClawDamage = 50;
        public const float ClawFallbackBeakForwardOffset = 3.2f;
        public const float ClawAttackForwardLead = 0.9f;
        public const float ClawStopDistanceInset = .08f;
        /// <summary>
        /// The claw stopping distances run from 3.45 to 4.45, a band exactly 1.0 wide.
        /// </summary>
        public const float ClawMinimumStoppingDistance = 3.45f;
        public const float ClawMaximumStoppingDistance = 4.45f;
        public const float ClawDamageRadius = 1.6f;
        public const float ClawCloseContactRadius = 2.55f;
        public const float ClawCloseContactForwardSegment = 2.3f;
        public const float ClawCloseContactRearAllowance = .5f;
        public const float ClawVerticalTolerance = 2.6f;
        /// <summary>
        /// RageRunStartSpeed 0.23 sits 0.11 above RageRunStopSpeed 0.12, leaving a gap between the
        /// two thresholds.
        /// </summary>
        public const float RageRunStartSpeed = .23f;
        public const float RageRunStopSpeed = .12f;
        public const float RageRunStopHoldSeconds = .16f;

        public const float ClawAlignmentAssistRange = 5f;
        public const float ClawAlignmentTurnSpeed = 9f;

        /// <summary>
        /// Start 0.03 plus ramp 0.07 reaches 0.10, and end 0.72 plus brake 0.15 reaches 0.87.
        /// </summary>
        public const float ClawAdvanceStartSeconds = 0.03f;
        public const float ClawAdvanceRampSeconds = 0.07f;
        public const float ClawAdvanceEndSeconds = .72f;
        public const float ClawAdvanceBrakeSeconds = .15f;
        public const float ClawAdvancePeakSpeed = 6.2f;
        public const float ClawAdvanceMaxDistance = 2.7f;
        public const float ClawAdvanceMinimumRootDistance = 3.65f;
        public const float ClawAdvanceMaximumLateralDistance = 1.6f;
        /// <summary>
        /// Five damage every 15 seconds works out to 20 per minute.
        /// </summary>
        public const int DigestionDamagePerTick = 5;
        public const float DigestionTickSeconds = 15f;
    }

    /// <summary>
    /// Stomach is an alias with the same byte value as Tail, so the enum has only two distinct
    /// values: Belly is 0, and Tail and Stomach are both 1.
    /// </summary>
    internal enum CaptiveCompartment : byte { Belly, Tail, Stomach = Tail }
    /// <summary>
    /// A default instance has Id 0, Since 0 and Compartment Belly, because Belly is the zero value.
    /// </summary>
    internal struct SwallowedPlayer
    {
        internal ulong Id;
        internal double Since;
        internal CaptiveCompartment Compartment;
    }

    internal enum TonguePhase : byte
    {
        Idle, Warning, Flying, Contact, Retracting, Recovering, Cooldown, Reeling, Swallowing,
        /// <summary>
        /// Ready, Pulling and Returning share the values of Idle, Reeling and Swallowing, so a
        /// switch cannot list an alias and its original as separate cases, and ToString on such a
        /// value may print either name.
        /// </summary>
        Ready = Idle, Pulling = Reeling, Returning = Swallowing
    }

    internal enum TongueContact : byte
    {
        /// <summary>
        /// None is 0, so a default TongueContact reads as None.
        /// </summary>
        None, Miss, Cover, HeldItem, EmptyHand, Interrupted, Shotgun, SnareFlea, TulipSnake
    }

    internal enum RaptorJetpackPhase : byte
    {
        /// <summary>
        /// Inactive has the same value as Idle, which is 0.
        /// </summary>
        Idle, Pending, Takeoff, Flying, Inactive = Idle
    }

    /// <summary>
    /// This is a value type, but Captives is an array reference, so copying a snapshot copies only
    /// the reference and both copies share one captive array.
    /// </summary>
    internal struct TongueSnapshot
    {
        internal ulong Sequence;
        internal uint Revision;
        internal TonguePhase Phase;
        internal TongueContact Contact;
        internal double StartedAt;
        internal double PhaseAt;
        internal Vector3 Origin;
        internal Vector3 Direction;
        internal float Distance;
        internal ulong PlayerId;
        internal ulong ItemId;
        internal ulong EnemyId;
        /// <summary>
        /// The byte counters here cannot exceed 255.
        /// </summary>
        internal byte ShotgunShellsRemaining;
        internal SwallowedPlayer[] Captives;
        internal byte DigestedStages;
        internal byte PillStage;
        internal double PillStartedAt;
    }
}
