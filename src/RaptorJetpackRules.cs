/*
 * Holds the tuning constants and stateless phase checks used by the jetpack flight code.
 */
using System;
using System.Linq;
using UnityEngine;
using GameNetcodeStuff;
using Unity.Netcode;
using BepInEx.Logging;
using BepInEx;
using HarmonyLib;

namespace LethalRaptor;

internal static class RaptorJetpackRules
{
 internal const float FlightSpeed=18,FlightAcceleration=32,FlightAngularSpeed=520,TakeoffSeconds=.4f,ApparatusIntensity=3.2f,OrangeIntensity=8;
 internal const float BlastKillRadius=10,BlastCleanupDelay=2;
 internal const float MaximumBatterySeconds=300;
 /// <summary>
 /// Hits and contacts detonate only in Takeoff or Flying, never while Pending.
 /// </summary>
 internal static bool DetonatesOnHit(RaptorJetpackPhase phase,bool playerHit,int force)=>playerHit&&force>0&&(phase==RaptorJetpackPhase.Takeoff||phase==RaptorJetpackPhase.Flying);
 internal static bool DetonatesOnContact(RaptorJetpackPhase phase,bool eligiblePlayer)=>eligiblePlayer&&(phase==RaptorJetpackPhase.Takeoff||phase==RaptorJetpackPhase.Flying);
 /// <summary>
 /// A NaN distance counts as outside, while exactly 10 m counts as inside.
 /// </summary>
 internal static bool InBlastRadius(float distance)=>!float.IsNaN(distance)&&distance<=BlastKillRadius;
 /// <summary>
 /// NaN, infinite or non-positive battery usage yields 0. Charge is clamped to 0–1 and the product
 /// is capped at 300 s; for example, charge 1.2 with 400 s of usage gives 300.
 /// </summary>
 internal static float FuelSeconds(float charge,float batteryUsage)=>float.IsNaN(charge)||float.IsInfinity(charge)||float.IsNaN(batteryUsage)||float.IsInfinity(batteryUsage)||batteryUsage<=0?0:Math.Min(MaximumBatterySeconds,Math.Max(0,Math.Min(1,charge))*batteryUsage);
 /// <summary>
 /// Pending already blocks attacks even though it does not glow.
 /// </summary>
 internal static bool BlocksAttacks(RaptorJetpackPhase phase)=>phase!=RaptorJetpackPhase.Idle;
 internal static bool Glows(RaptorJetpackPhase phase)=>phase==RaptorJetpackPhase.Takeoff||phase==RaptorJetpackPhase.Flying;
 internal static bool IsFlying(RaptorJetpackPhase phase)=>phase==RaptorJetpackPhase.Flying;
 internal static bool TakeoffReady(bool pending,bool swallowBusy)=>pending&&!swallowBusy;
}
