/*
 * Unit checks of the static rule classes and the motion gate, called with plain values and no
 * engine round, so no PluginTest base is needed. Each fact feeds chosen inputs, such as boundary
 * values, NaN, infinities and negative or out-of-range numbers. It asserts the returned bool,
 * number, enum or string, pinning down the thresholds the raptor's behaviour rests on. Only the
 * RaptorMotionGate test keeps state between calls.
 */
using System.Collections.Generic;
using LethalRaptor;
using Xunit;

namespace LethalRaptor.Tests;

/// <summary>
/// The pure rule classes that the raptor's jobs rest on: item names, timers, ranges and guards.
/// </summary>
public class RuleTests
{
    [Fact]
    public void ItemNamesMatchTrimmedAndCaseInsensitive()
    {
        // Surrounding spaces and letter case are ignored, and a null name is simply not
        // consumable.
        Assert.True(RaptorCandyRushRules.IsConsumable(" red SODA "));
        Assert.False(RaptorCandyRushRules.IsConsumable(null));
        Assert.True(RaptorHumanTasteRules.IsConsumable(" heart "));
        Assert.False(RaptorHumanTasteRules.IsConsumable("Wedding ring"));
        Assert.True(RaptorTzpRules.IsTzpName("tzp inhalant"));
        Assert.True(RaptorWhoopieRules.IsCushion("Whoopie cushion "));
        Assert.True(RaptorPillTailRules.IsPillBottle("pill bottle"));
        Assert.True(RaptorContainedItemRules.IsPickles("Jar of pickles"));
        Assert.True(RaptorContainedItemRules.IsChemicalJug("chemical jug"));
        Assert.True(RaptorContainedItemRules.IsProFlashlight("Pro-flashlight"));
        // A match needs the whole name: "Flashlight" is not the pro model, and "Clockwork" is not
        // "Old clock".
        Assert.False(RaptorContainedItemRules.IsProFlashlight("Flashlight"));
        Assert.True(RaptorContainedItemRules.IsClock("Old clock"));
        Assert.False(RaptorContainedItemRules.IsClock("Clockwork"));
    }

    [Fact]
    public void SpeedBoostsApplyOnlyWhileActive()
    {
        // Candy rush multiplies by 1.4; human taste turns 4 into 6.8, a factor of 1.7. Inactive
        // boosts return the input unchanged.
        Assert.Equal(1.4f, RaptorCandyRushRules.Speed(1f, true), 3);
        Assert.Equal(1f, RaptorCandyRushRules.Speed(1f, false));
        Assert.Equal(6.8f, RaptorHumanTasteRules.Speed(4f, true), 3);
        // While active, the cooldown is a fixed 3 instead of the given 9.
        Assert.Equal(3f, RaptorHumanTasteRules.Cooldown(true, 9f));
        Assert.Equal(9f, RaptorHumanTasteRules.Cooldown(false, 9f));
        Assert.True(RaptorHumanTasteRules.ShouldForcePlayerCapture(true, true));
        // Forcing a capture needs the first flag.
        Assert.False(RaptorHumanTasteRules.ShouldForcePlayerCapture(false, true));
    }

    [Fact]
    public void RemainingTimesClampToTheirRange()
    {
        // Results stay within 0 to 30: (0, 10) gives 10, (0, 100) is capped at 30 and (50, 10)
        // floors at 0.
        Assert.Equal(10f, RaptorCandyRushRules.Remaining(0f, 10f));
        Assert.Equal(30f, RaptorCandyRushRules.Remaining(0f, 100f));
        Assert.Equal(0f, RaptorCandyRushRules.Remaining(50f, 10f));
        Assert.Equal(0f, RaptorHumanTasteRules.Remaining(5f, 1f));
        // A rage started at 0 ends at 62, and a hunt refreshed at 0 has its deadline at 60.
        Assert.Equal(62f, RaptorTzpRules.RageEnd(0f));
        Assert.Equal(60f, RaptorHuntClock.RefreshDeadline(0f));
        // Expiry is inclusive: 60 against 60 has expired, 59.9 has not.
        Assert.True(RaptorHuntClock.HasExpired(60f, 60f));
        Assert.False(RaptorHuntClock.HasExpired(59.9f, 60f));
    }

    [Fact]
    public void FlashbangIsRecognisedByItsNativeDuration()
    {
        // A request counts as a flashbang only with the flag set and a duration close to 7.5: 7.52
        // passes, 7.6 and NaN fail.
        Assert.True(RaptorFlashStunRules.IsFlashbangRequest(true, 7.52f));
        Assert.False(RaptorFlashStunRules.IsFlashbangRequest(true, 7.6f));
        Assert.False(RaptorFlashStunRules.IsFlashbangRequest(false, 7.5f));
        Assert.False(RaptorFlashStunRules.IsFlashbangRequest(true, float.NaN));
        // (5, 0.5) gives 10, consistent with dividing 5 by 0.5. A negative value floors at 0, and
        // a zero divisor yields 100 instead of infinity.
        Assert.Equal(10f, RaptorFlashStunRules.NormalizedSeconds(5f, 0.5f));
        Assert.Equal(0f, RaptorFlashStunRules.NormalizedSeconds(-1f, 1f));
        Assert.Equal(100f, RaptorFlashStunRules.NormalizedSeconds(1f, 0f));
        // Valid remaining time runs from 0 to 10 inclusive; 10.5 and -0.1 are rejected.
        Assert.True(RaptorFlashStunRules.IsValidRemaining(10f));
        Assert.False(RaptorFlashStunRules.IsValidRemaining(10.5f));
        Assert.False(RaptorFlashStunRules.IsValidRemaining(-0.1f));
    }

    [Fact]
    public void TzpPausesOnlyWhileStunned()
    {
        // The delta passes through only when both flags are true. An infinite or negative delta
        // becomes 0, so a bad frame time cannot move the pause.
        Assert.Equal(0.1f, RaptorTzpRules.PauseDelta(0.1f, true, true));
        Assert.Equal(0f, RaptorTzpRules.PauseDelta(0.1f, true, false));
        Assert.Equal(0f, RaptorTzpRules.PauseDelta(float.PositiveInfinity, true, true));
        Assert.Equal(0f, RaptorTzpRules.PauseDelta(-1f, true, true));
    }

    [Fact]
    public void JetpackDetonatesOnlyInTheAir()
    {
        // A hit detonates only in Flying and only with a count of 1, not 0; Pending does not.
        Assert.True(RaptorJetpackRules.DetonatesOnHit(RaptorJetpackPhase.Flying, true, 1));
        Assert.False(RaptorJetpackRules.DetonatesOnHit(RaptorJetpackPhase.Flying, true, 0));
        Assert.False(RaptorJetpackRules.DetonatesOnHit(RaptorJetpackPhase.Pending, true, 1));
        // Contact detonates during Takeoff but not Idle.
        Assert.True(RaptorJetpackRules.DetonatesOnContact(RaptorJetpackPhase.Takeoff, true));
        Assert.False(RaptorJetpackRules.DetonatesOnContact(RaptorJetpackPhase.Idle, true));
        Assert.True(RaptorJetpackRules.InBlastRadius(10f));
        // 10 m is inside the blast; NaN distance counts as outside.
        Assert.False(RaptorJetpackRules.InBlastRadius(float.NaN));
        // Pending blocks attacks; Inactive does not.
        Assert.True(RaptorJetpackRules.BlocksAttacks(RaptorJetpackPhase.Pending));
        Assert.False(RaptorJetpackRules.BlocksAttacks(RaptorJetpackPhase.Inactive));
        Assert.False(RaptorJetpackRules.TakeoffReady(true, true));
    }

    [Fact]
    public void JetpackFuelIsChargeTimesUsageCappedAt300()
    {
        // Fuel is the product of the two values: 0.5 × 60 = 30. 1.2 × 400 = 480 is capped at 300,
        // and NaN or zero give 0.
        Assert.Equal(30f, RaptorJetpackRules.FuelSeconds(0.5f, 60f));
        Assert.Equal(300f, RaptorJetpackRules.FuelSeconds(1.2f, 400f));
        Assert.Equal(0f, RaptorJetpackRules.FuelSeconds(float.NaN, 60f));
        Assert.Equal(0f, RaptorJetpackRules.FuelSeconds(1f, 0f));
    }

    [Fact]
    public void SapsuckerTimelineRunsGrowTransferSlowFranticLay()
    {
        // Sample seconds mark the phases: negative is None, then Grow at 0, Transfer at 120, Slow
        // at 124, Frantic at 154, Lay at 184 and Finished at 187.
        Assert.Equal(RaptorSapsuckerRules.Phase.None, RaptorSapsuckerRules.At(-1));
        Assert.Equal(RaptorSapsuckerRules.Phase.Grow, RaptorSapsuckerRules.At(0));
        Assert.Equal(RaptorSapsuckerRules.Phase.Transfer, RaptorSapsuckerRules.At(120));
        Assert.Equal(RaptorSapsuckerRules.Phase.Slow, RaptorSapsuckerRules.At(124));
        Assert.Equal(RaptorSapsuckerRules.Phase.Frantic, RaptorSapsuckerRules.At(154));
        Assert.Equal(RaptorSapsuckerRules.Phase.Lay, RaptorSapsuckerRules.At(184));
        Assert.Equal(RaptorSapsuckerRules.Phase.Finished, RaptorSapsuckerRules.At(187));
        // The spawn falls between 184.8 and 184.84 s.
        Assert.False(RaptorSapsuckerRules.SpawnDue(184.8));
        Assert.True(RaptorSapsuckerRules.SpawnDue(184.84));
        // Abdominal growth reads 50 at both 60 and 122.
        Assert.Equal(50f, RaptorSapsuckerRules.EggAbdominalGrowth(60), 3);
        Assert.Equal(50f, RaptorSapsuckerRules.EggAbdominalGrowth(122), 3);
        // Pelvis reads 130 at 150 and about 65 at 185.5.
        Assert.Equal(130f, RaptorSapsuckerRules.Pelvis(150f));
        Assert.Equal(65f, RaptorSapsuckerRules.Pelvis(185.5f), 2);
    }

    [Fact]
    public void SapsuckerEggDominatesTheBellyOnlyWhenLarger()
    {
        // An empty belly against 60 gives full egg dominance (1); a belly of 80 against 60 gives
        // none.
        Assert.Equal(1f, RaptorSapsuckerRules.EggDominance(0f, 120 * 0.5), 3);
        Assert.Equal(0f, RaptorSapsuckerRules.EggDominance(80f, 60), 3);
        // Belly(0, 60) yields 50, while NaturalBelly keeps the larger 80.
        Assert.Equal(50f, RaptorSapsuckerRules.Belly(0f, 60), 2);
        Assert.Equal(80f, RaptorSapsuckerRules.NaturalBelly(80f, 60), 2);
    }

    [Fact]
    public void SapsuckerBirthChoosesOnlyAnUnambiguousParent()
    {
        // An empty candidate list gives None whatever the hint.
        Assert.Equal(RaptorSapsuckerBirthRecoveryRules.CandidateResult.None,
            RaptorSapsuckerBirthRecoveryRules.ChooseImmediateCandidate(new List<ulong>(), ulong.MaxValue, out _));
        // Two candidates with a matching hint of 7 give Unique 7; a hint of 9 that matches neither
        // gives Ambiguous.
        Assert.Equal(RaptorSapsuckerBirthRecoveryRules.CandidateResult.Unique,
            RaptorSapsuckerBirthRecoveryRules.ChooseImmediateCandidate(new List<ulong> { 4, 7 }, 7, out ulong exact));
        Assert.Equal(7ul, exact);
        Assert.Equal(RaptorSapsuckerBirthRecoveryRules.CandidateResult.Ambiguous,
            RaptorSapsuckerBirthRecoveryRules.ChooseImmediateCandidate(new List<ulong> { 4, 7 }, 9, out _));
        // A single candidate is Unique even with ulong.MaxValue as the hint.
        Assert.Equal(RaptorSapsuckerBirthRecoveryRules.CandidateResult.Unique,
            RaptorSapsuckerBirthRecoveryRules.ChooseImmediateCandidate(new List<ulong> { 4 }, ulong.MaxValue, out ulong only));
        Assert.Equal(4ul, only);
        Assert.True(RaptorSapsuckerBirthRecoveryRules.RecoveryExpired(0, 8));
        // A start of -1 never lets the dependency wait expire, while 0 against 20 has expired.
        Assert.False(RaptorSapsuckerBirthRecoveryRules.DependencyWaitExpired(-1, 100));
        Assert.True(RaptorSapsuckerBirthRecoveryRules.DependencyWaitExpired(0, 20));
    }

    [Fact]
    public void BornSapsuckerKeepsIndoorMeleeAndThreatLimits()
    {
        // Native attack is allowed for one mix of flags and refused when all four are set.
        Assert.True(RaptorSapsuckerIndoorRules.CanAttemptNativeAttack(false, false, true, false));
        Assert.False(RaptorSapsuckerIndoorRules.CanAttemptNativeAttack(true, true, true, true));
        Assert.True(RaptorSapsuckerIndoorRules.NeedsRefresh(true, false, false));
        // The byte 2 is not a valid birth area.
        Assert.False(RaptorSapsuckerIndoorRules.IsValidBirthAreaByte(2));
        // Restoring melee needs the last value below 100: 99 passes, 100 fails.
        Assert.True(RaptorSapsuckerMeleeRules.CanRestore(true, true, false, true, true, 99f));
        Assert.False(RaptorSapsuckerMeleeRules.CanRestore(true, true, false, true, true, 100f));
        // 22² - 1 stays just inside the squared-distance limit of a candidate; setting the second
        // flag rules it out.
        Assert.True(RaptorSapsuckerThreatRules.IsCandidate(true, false, true, 22f * 22f - 1f));
        Assert.False(RaptorSapsuckerThreatRules.IsCandidate(true, true, true, 1f));
        Assert.False(RaptorSapsuckerThreatRules.CanPrompt(true, true, false, false, false, false));
    }

    [Fact]
    public void ClingingCreaturesAreTakenOnlyWhenSafe()
    {
        // Of otherwise equal inputs, setting the last flag makes the flea ineligible.
        Assert.True(RaptorSnareFleaRules.Eligible(true, true, true, true, true, false));
        Assert.False(RaptorSnareFleaRules.Eligible(true, true, true, true, true, true));
        // Changing the second value from 10 to 23, or setting the last flag, makes the case
        // implausible.
        Assert.True(RaptorSnareFleaRules.Plausible(1f, 10f, 1f, 1f, 20f, false));
        Assert.False(RaptorSnareFleaRules.Plausible(1f, 10f, 1f, 1f, 20f, true));
        Assert.False(RaptorSnareFleaRules.Plausible(1f, 23f, 1f, 1f, 20f, false));
        // (4, 1) is not safe to consume; (4, 0) is.
        Assert.False(RaptorTulipSnakeRules.SafeToConsume(4, 1));
        Assert.True(RaptorTulipSnakeRules.SafeToConsume(4, 0));
        Assert.True(RaptorTulipSnakeRules.Eligible(true, true, true, true, true, false, 2, 3));
        // A MapDot path is never artwork. The Body path is rejected with 14 and 20 but accepted
        // with 0 and -1.
        Assert.False(RaptorSnareFleaVisualRules.IsArtwork("Flea/MapDot", 0, 20, true, true));
        Assert.False(RaptorSnareFleaVisualRules.IsArtwork("Flea/Body", 14, 20, true, true));
        Assert.True(RaptorSnareFleaVisualRules.IsArtwork("Flea/Body", 0, -1, true, true));
    }

    [Fact]
    public void WhoopieIntervalAndSoundStayInRange()
    {
        // A roll of 0.5 gives 30, the middle of 20 to 40. NaN falls to 20, and 3 clamps to 40.
        Assert.Equal(30f, RaptorWhoopieRules.NextInterval(0.5));
        Assert.Equal(20f, RaptorWhoopieRules.NextInterval(double.NaN));
        Assert.Equal(40f, RaptorWhoopieRules.NextInterval(3));
        // A negative sound index becomes 1.
        Assert.Equal(1, RaptorWhoopieRules.SelectSound(-1));
    }

    [Fact]
    public void ZapGunBlocksOnlyPlayerShovelHits()
    {
        // A block needs the first flag and the last two values equal: (1, 1) blocks, (1, 2) does
        // not.
        Assert.True(RaptorZapGunRules.BlocksHit(true, true, 1, 1));
        Assert.False(RaptorZapGunRules.BlocksHit(true, true, 1, 2));
        Assert.False(RaptorZapGunRules.BlocksHit(false, true, 1, 1));
        Assert.True(RaptorZapGunRules.MatchesDrop(5, 5, true));
        // ulong.MaxValue never matches, even against itself.
        Assert.False(RaptorZapGunRules.MatchesDrop(ulong.MaxValue, ulong.MaxValue, true));
    }

    [Fact]
    public void PillTailTimelineTransfersThenLoopsThenLays()
    {
        // Loop names: nothing at 3, Slow from 4, Frantic at 34 and nothing again at 64, where
        // laying is due.
        Assert.Equal("", RaptorPillTailRules.Loop(3));
        Assert.Equal("Slow", RaptorPillTailRules.Loop(4));
        Assert.Equal("Frantic", RaptorPillTailRules.Loop(34));
        Assert.Equal("", RaptorPillTailRules.Loop(64));
        // 40 is 6 s into the Frantic loop that begins at 34.
        Assert.Equal(6.0, RaptorPillTailRules.LoopSeconds(40));
        Assert.True(RaptorPillTailRules.ShouldLay(64));
        // 3 gives 0.75 of the tail, and 9 is capped at the whole tail.
        Assert.Equal(0.75f, RaptorPillTailRules.TailFraction(3));
        Assert.Equal(1f, RaptorPillTailRules.TailFraction(9));
        Assert.True(RaptorPillTailRules.ReleaseDue(0.84));
    }

    [Fact]
    public void ContainedLightsAndRadioFollowTheirSwitches()
    {
        var pro = RaptorContainedItemFlags.FlashlightOn | RaptorContainedItemFlags.ProFlashlight;
        // A lit pro flashlight gives 0.01, rising to 0.02 with the apparatus. A playing boombox
        // gives no light, and a walkie-talkie counts as none.
        Assert.Equal(0.01f, RaptorContainedItemRules.LightFraction(pro));
        Assert.Equal(0.02f, RaptorContainedItemRules.LightFraction(pro | RaptorContainedItemFlags.Apparatus));
        Assert.Equal(0f, RaptorContainedItemRules.LightFraction(RaptorContainedItemFlags.BoomboxPlaying));
        Assert.False(RaptorContainedItemRules.HasLight(RaptorContainedItemFlags.WalkieOn));
        Assert.False(RaptorContainedItemRules.FlashlightEmitsLight(true, true, false));
        // Radio listeners qualify up to 16 m; 16.5 is too far.
        Assert.True(RaptorContainedItemRules.RadioListenerEligible(true, false, false, 16f));
        Assert.False(RaptorContainedItemRules.RadioListenerEligible(true, false, false, 16.5f));
        Assert.False(RaptorContainedItemRules.RadioVoiceEligible(true, true, true, true, false));
        Assert.False(RaptorContainedItemRules.MayStartPickleReaction(true, false, true));
    }

    [Fact]
    public void ContainedMonsterChoiceWrapsNegativeRolls()
    {
        // Zero counts give None. With the second-to-last argument at 0, a third count of 1 gives
        // Living.
        Assert.Equal(ContainedMonsterChoice.None, RaptorContainedMonsterRules.Choose(0, 0, 0, 0f, 0));
        Assert.Equal(ContainedMonsterChoice.Living, RaptorContainedMonsterRules.Choose(0, 0, 1, 0f, 0));
        Assert.Equal(ContainedMonsterChoice.Living, RaptorContainedMonsterRules.Choose(1, 0, 1, 0.5f, 0));
        // The roll of -1 still yields a choice (Cadaver) instead of failing, while a first count
        // of -1 gives None.
        Assert.Equal(ContainedMonsterChoice.Cadaver, RaptorContainedMonsterRules.Choose(2, 3, 0, 0f, -1));
        Assert.Equal(ContainedMonsterChoice.Masked, RaptorContainedMonsterRules.Choose(2, 3, 1, 0.1f, 6));
        Assert.Equal(ContainedMonsterChoice.None, RaptorContainedMonsterRules.Choose(-1, 3, 1, 0f, 0));
    }

    [Fact]
    public void ClawReachAndAdvanceRespectTheirLimits()
    {
        // Reach samples: (-5, 0, 1.6) and (4, 1, 3) are within reach; (-0.6, 0, 3) and (6, 2, 5)
        // are not.
        Assert.True(RaptorMeleeRules.WithinReach(-5f, 0f, 1.6f));
        Assert.False(RaptorMeleeRules.WithinReach(-0.6f, 0f, 3f));
        Assert.True(RaptorMeleeRules.WithinReach(4f, 1f, 3f));
        Assert.False(RaptorMeleeRules.WithinReach(6f, 2f, 5f));
        // The base case steps 0.2. A last value of 1.7 or a first of 0.72 stops the step at 0, and
        // (0.3, 0.01, 0, 10, 0) steps 0.062.
        Assert.Equal(0.2f, RaptorClawAdvanceRules.ForwardStep(0.3f, 0.1f, 2.5f, 4f, 0f), 4);
        Assert.Equal(0f, RaptorClawAdvanceRules.ForwardStep(0.3f, 0.1f, 0f, 4f, 1.7f));
        Assert.Equal(0f, RaptorClawAdvanceRules.ForwardStep(0.72f, 0.1f, 0f, 10f, 0f));
        Assert.Equal(0.062f, RaptorClawAdvanceRules.ForwardStep(0.3f, 0.01f, 0f, 10f, 0f), 4);
    }

    [Fact]
    public void OutdoorAreaAndPathRules()
    {
        // Same area holds for (false, true) but not when both are true.
        Assert.True(RaptorOutdoorRules.IsInSameArea(false, true));
        Assert.False(RaptorOutdoorRules.IsInSameArea(true, true));
        // A 10 m path with 2 corners under a 7 m limit is useful; 1 corner or an infinite length
        // is not.
        Assert.True(RaptorOutdoorRules.IsUsefulLocalPath(10f, 2, 7f));
        Assert.False(RaptorOutdoorRules.IsUsefulLocalPath(10f, 1, 7f));
        Assert.False(RaptorOutdoorRules.IsUsefulLocalPath(float.PositiveInfinity, 3, 7f));
    }

    [Fact]
    public void MotionGateStartsAndStopsWithHysteresis()
    {
        var gate = new RaptorMotionGate();
        // 30 samples of (0.02, 0.02) start the gate moving.
        for (int i = 0; i < 30; i++) gate.Sample(0.02f, 0.02f);
        Assert.True(gate.IsMoving);
        // One still sample does not stop it; the next 40 do.
        gate.Sample(0f, 0.02f);
        Assert.True(gate.IsMoving);
        for (int i = 0; i < 40; i++) gate.Sample(0f, 0.02f);
        Assert.False(gate.IsMoving);
        for (int i = 0; i < 30; i++) gate.Sample(0.02f, 0.02f);
        // After 30 moving samples, a sample of (5, 0.6) returns false and drops the filtered speed
        // to 0.
        Assert.False(gate.Sample(5f, 0.6f));
        Assert.Equal(0f, gate.FilteredSpeed);
    }

    [Fact]
    public void WeedKillerCuresAnySignOfInfection()
    {
        Assert.True(RaptorWeedKillerRules.IsNativeBottle(true, true));
        // A single sign, such as 0.1 in one value, is enough to need the native cure. All zeros
        // need none, and a false second flag needs none even with every sign set.
        Assert.True(RaptorWeedKillerRules.NeedsNativeCure(true, true, false, 0.1f, 0f, false, false));
        Assert.False(RaptorWeedKillerRules.NeedsNativeCure(true, false, true, 1f, 1f, true, true));
        Assert.False(RaptorWeedKillerRules.NeedsNativeCure(true, true, false, 0f, 0f, false, false));
    }

    [Fact]
    public void AttachmentRulesHideCosmeticsButNeverProtectedParts()
    {
        // A hat renderer is hidden unless either flag is set.
        Assert.True(RaptorPlayerAttachmentRules.ShouldHideRenderer("ScavengerModel/Hat", false, false));
        Assert.False(RaptorPlayerAttachmentRules.ShouldHideRenderer("ScavengerModel/Hat", true, false));
        Assert.False(RaptorPlayerAttachmentRules.ShouldHideRenderer("ScavengerModel/Hat", false, true));
        // The username canvas is never hidden; a name-tag quad is, but a plain Quad is not.
        Assert.False(RaptorPlayerAttachmentRules.ShouldHideRenderer("ScavengerModel/PlayerUsernameCanvas", false, false));
        Assert.True(RaptorPlayerAttachmentRules.ShouldHideRenderer("Misc/MyNameTagQuad", false, false));
        Assert.False(RaptorPlayerAttachmentRules.ShouldHideRenderer("Misc/Quad", false, false));
        // Text under Cosmetics is hidden, but a light or a voice ring canvas there is not.
        Assert.True(RaptorPlayerAttachmentRules.ShouldHideUi("Cosmetics/Label", "TMPro.TextMeshPro"));
        Assert.False(RaptorPlayerAttachmentRules.ShouldHideUi("Cosmetics/Label", "UnityEngine.Light"));
        Assert.False(RaptorPlayerAttachmentRules.ShouldHideUi("Cosmetics/VoiceRing", "UnityEngine.Canvas"));
    }
}
