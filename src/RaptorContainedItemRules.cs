/*
 * Pure predicates that sort carried items by trimmed display name (case-insensitive) and by
 * switch, charge and radio conditions. LightFraction and HasLight read the same light flags and
 * agree: HasLight is true exactly when LightFraction is above zero.
 */
using System;
namespace LethalRaptor;
internal static class RaptorContainedItemRules
{
    /// <summary>
    /// Both words can sit anywhere in the name, so "Pro-flashlight" matches. A null name gives a
    /// null index, and null &gt;= 0 is false.
    /// </summary>
    internal static bool IsProFlashlight(string? name) => name?.IndexOf("flashlight", StringComparison.OrdinalIgnoreCase) >= 0 && name.IndexOf("pro", StringComparison.OrdinalIgnoreCase) >= 0;
    /// <summary>
    /// Checked in priority order: Apparatus 0.02, then lit fancy lamp 0.005, then a lit flashlight
    /// at 0.01 if pro, else 0.005. For example, Apparatus|FlashlightOn|ProFlashlight gives 0.02,
    /// and ProFlashlight without FlashlightOn gives 0.
    /// </summary>
    internal static float LightFraction(RaptorContainedItemFlags f) => (f & RaptorContainedItemFlags.Apparatus) != 0 ? 0.02f : (f & RaptorContainedItemFlags.FancyLampOn) != 0 ? 0.005f : (f & RaptorContainedItemFlags.FlashlightOn) != 0 ? (f & RaptorContainedItemFlags.ProFlashlight) != 0 ? 0.01f : 0.005f : 0f;
    internal static bool IsPickles(string? name) => string.Equals(name?.Trim(), "Jar of pickles", StringComparison.OrdinalIgnoreCase);
    internal static bool IsChemicalJug(string? name) => string.Equals(name?.Trim(), "Chemical jug", StringComparison.OrdinalIgnoreCase);
    internal static bool IsCandyRushConsumable(string? name) => RaptorCandyRushRules.IsConsumable(name);
    internal static bool IsHumanTasteConsumable(string? name) => RaptorHumanTasteRules.IsConsumable(name);
    internal static bool IsFancyLamp(string? name) => string.Equals(name?.Trim(), "Fancy lamp", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A null name becomes empty and matches nothing. "Clock", "Clock tower" and "Wall clock"
    /// match, but "Clockwork" does not.
    /// </summary>
    internal static bool IsClock(string? name) { string n = name?.Trim() ?? ""; return n.Equals("Clock", StringComparison.OrdinalIgnoreCase) || n.StartsWith("Clock ", StringComparison.OrdinalIgnoreCase) || n.EndsWith(" clock", StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// With no battery charge, the result is false even if the switch or bulb is on.
    /// </summary>
    internal static bool FlashlightEmitsLight(bool switchedOn, bool bulbActive, bool batteryCharged) => batteryCharged && (switchedOn || bulbActive);
    internal static bool LampEmitsLight(bool switchedOn, bool lightActive) => switchedOn || lightActive;
    internal static bool WalkieReceivesRadio(bool switchedOn, bool hasCharge) => switchedOn && hasCharge;
    internal static bool RadioTapEligible(bool walkieStoredOn, bool speakerIsLocal, bool speakerControlled, bool speakerDead) => walkieStoredOn && !speakerIsLocal && speakerControlled && !speakerDead;
    /// <summary>
    /// The listener must be from 0 to 16 metres away, both ends included; a negative distance is
    /// rejected.
    /// </summary>
    internal static bool RadioListenerEligible(bool walkieStoredOn, bool listenerDead, bool listenerHoldingPhysicalWalkie, float distanceMeters) => walkieStoredOn && !listenerDead && !listenerHoldingPhysicalWalkie && distanceMeters >= 0f && distanceMeters <= 16f;
    internal static bool RadioVoiceEligible(bool walkieStoredOn, bool speakerTransmitting, bool speakerIsLocal, bool speakerControlled, bool speakerDead) => RadioTapEligible(walkieStoredOn, speakerIsLocal, speakerControlled, speakerDead) && speakerTransmitting;
    internal static bool BoomboxEmitsAudio(bool musicEnabled, bool audioPlaying) => musicEnabled || audioPlaying;
    internal static bool MayStartPickleReaction(bool pending, bool tongueBusy, bool actualRage) => pending && !tongueBusy && !actualRage;
    internal static bool HasLight(RaptorContainedItemFlags flags) => (flags & (RaptorContainedItemFlags.FlashlightOn|RaptorContainedItemFlags.Apparatus|RaptorContainedItemFlags.FancyLampOn)) != 0;
}
