/*
 * Simulates rounds in which a player holds a food item 10 m in front of a raptor, and checks what
 * the item does once the tongue takes it. Candy and human parts speed the raptor up for 30 s. TZP
 * makes it rage for 62 s, a gold bar slows it while inside, a ring makes it follow the feeder, and
 * pickles or a chemical jug make it bring up what it holds. Each test builds its scene with Round
 * and advances simulated time through EngineLoop.Run or RunUntil. It then reads the speed, the
 * behaviour state index, the stomach contents, the played audio and the eye texture, with speeds
 * checked as products of the 1.2 base and each effect's factor.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace LethalRaptor.Tests;

/// <summary>
/// J12-J15: what the eaten food does. A player stands 10 m in front of the raptor holding the
/// item; the tongue takes it, and the rush, rage, ring, taste or purge follows.
/// </summary>
public class FoodJobTests : PluginTest
{
    // J12 ------------------------------------------------------------------------------------

    [Fact]
    public void CandyRushesAt1_4TimesSpeedFor30sWithDilatedPupilsAndSugarCues()
    {
        var (player, raptor) = Round();
        var candy = Hold<PhysicsProp>(player, "Candy");
        // RunUntil's result is asserted, so a tongue that fails to take the candy within 5 s fails
        // the test here.
        Assert.True(RunUntil(() => raptor.CandyRush.Active, 5f));
        // start marks the rush's first frame, so the 30 s window below is measured from here and
        // not from the round's start.
        float start = Time.time;
        // With the player moved 150 m off, the raptor is expected in state 1 at the base 1.2 times
        // the 1.4 rush factor, 1.68.
        player.transform.position = new Vector3(0f, 0f, 150f);
        EngineLoop.Run(2f);
        Assert.Equal(1, raptor.currentBehaviourStateIndex);
        Assert.Equal(1.2f * 1.4f, raptor.agent.speed, 3);
        Assert.Equal(Dilated, EyeTexture(raptor));
        Assert.Contains(AudioSource.allPlayed, p => p.clip == RaptorPlugin.SugarOne);
        // The candy is not kept: StoredCount stays 0, and Unity's overloaded equality makes the
        // destroyed item compare equal to null.
        Assert.Equal(0, raptor.ItemEating.StoredCount);
        Assert.True(candy == null);

        // Runs to 29.5 s after start, half a second inside the 30 s rush, where the speed must
        // still be 1.68; one more second takes it past the end and back to 1.2.
        EngineLoop.Run(start + 29.5f - Time.time);
        Assert.Equal(1.2f * 1.4f, raptor.agent.speed, 3);
        EngineLoop.Run(1f);
        Assert.False(raptor.CandyRush.Active);
        Assert.Equal(1.2f, raptor.agent.speed, 3);
        Assert.NotEqual(Dilated, EyeTexture(raptor));
        // Counting the sugar cues before and after 8 more seconds shows that no cue plays once the
        // rush is over.
        int cues = SugarCues();
        EngineLoop.Run(8f);
        Assert.Equal(cues, SugarCues());
    }

    [Fact]
    public void TzpRagesFor62sWithAHeartbeatPausedWhileStunned()
    {
        var (player, raptor) = Round();
        Hold<TetraChemicalItem>(player, "TZP-Inhalant");
        Assert.True(RunUntil(() => raptor.IsTzpRaging, 5f));
        float start = Time.time;
        // The player is marked outside the factory before the 3 s run that must end in state 3
        // with the heartbeat looping.
        player.isInsideFactory = false;
        EngineLoop.Run(3f);
        Assert.Equal(3, raptor.currentBehaviourStateIndex);
        var heart = raptor.GetComponentsInChildren<AudioSource>().Single(s => s.clip == RaptorPlugin.TzpHeartbeat);
        Assert.True(heart.isPlaying && heart.loop);
        // A 7.5 stun from a player counts as a flashbang here (IsFlashStunned), and the rage timer
        // is expected to pause for it.
        raptor.SetEnemyStunned(true, 7.5f, player);
        Assert.True(raptor.IsFlashStunned);

        // Worked timing: 62 s of rage plus about 10 s of flash stun ends near 72 s. So rage and
        // heartbeat still run at 71 s and have stopped by 73 s, with state back to 0 and the
        // pupils no longer dilated.
        EngineLoop.Run(start + 71f - Time.time);
        Assert.True(raptor.IsTzpRaging && heart.isPlaying);
        EngineLoop.Run(2f);
        Assert.False(raptor.IsTzpRaging || heart.isPlaying);
        Assert.Equal(0, raptor.currentBehaviourStateIndex);
        Assert.NotEqual(Dilated, EyeTexture(raptor));
    }

    [Fact]
    public void GoldBarInsideSlowsItBy20PercentUntilItComesOut()
    {
        var (player, raptor) = Round();
        var gold = Hold<PhysicsProp>(player, "Gold bar");
        // StoredCount reaching 1 means the gold bar is kept inside; a second later the speed is
        // 1.2 × 0.8 = 0.96.
        Assert.True(RunUntil(() => raptor.ItemEating.StoredCount == 1, 5f));
        EngineLoop.Run(1f);
        Assert.Equal(1, raptor.currentBehaviourStateIndex);
        Assert.Equal(1.2f * 0.8f, raptor.agent.speed, 3);

        // The hit makes it bring the bar up, grabbable again, and enter state 3 at 8.05 with no
        // 0.8 factor left.
        raptor.HitEnemy(1, player, true, 1);
        Assert.True(RunUntil(() => raptor.currentBehaviourStateIndex == 3, 8f));
        Assert.False(raptor.ItemEating.IsStored(gold.NetworkObjectId));
        Assert.True(gold.grabbable);
        Assert.Equal(8.05f, raptor.agent.speed, 3);
    }

    [Fact]
    public void HitsDuringTzpRageDoNotRegurgitate()
    {
        var (player, raptor) = Round();
        Hold<PhysicsProp>(player, "Gold bar");
        Assert.True(RunUntil(() => raptor.ItemEating.StoredCount == 1, 5f));
        Hold<TetraChemicalItem>(player, "TZP-Inhalant");
        Assert.True(RunUntil(() => raptor.IsTzpRaging, 45f));
        ExampleHost.AddPlayer(1, new Vector3(0f, 0f, -6f));
        raptor.HitEnemy(1, player, true, 1);
        // Asserted false: for 4 s after the hit there is neither regurgitation nor an empty
        // stomach while the TZP rage runs.
        Assert.False(RunUntil(() => raptor.IsRegurgitating || raptor.ItemEating.StoredCount == 0, 4f));
        // Waits for state 3 with a nonzero speed, then checks that both factors stack: 8.05 × 1.4
        // × 0.8 = 9.016.
        Assert.True(RunUntil(() => raptor.currentBehaviourStateIndex == 3 && raptor.agent.speed > 0f, 4f));
        Assert.Equal(8.05f * 1.4f * 0.8f, raptor.agent.speed, 3);
    }

    // J13 ------------------------------------------------------------------------------------

    [Fact]
    public void WeddingRingMakesItFollowAndProtectTheFeeder()
    {
        var (feeder, raptor) = Round();
        // The second player starts 60 m away, so only the feeder is near when the ring is taken.
        var other = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, -60f));
        Hold<PhysicsProp>(feeder, "Wedding ring");
        // Following must start within 6 s with the ring stored, the feeder targeted and the blush
        // texture on.
        Assert.True(RunUntil(() => raptor.IsWeddingFollowing, 6f));
        Assert.Equal(1, raptor.ItemEating.StoredCount);
        Assert.Same(feeder, raptor.targetPlayer);
        Assert.Equal(Blush, EyeTexture(raptor));
        // gap is the distance when following starts; after 4 s it must have shrunk by more than 2
        // m.
        float gap = Vector3.Distance(raptor.transform.position, feeder.transform.position);
        EngineLoop.Run(4f);
        Assert.True(Vector3.Distance(raptor.transform.position, feeder.transform.position) < gap - 2f);
        Assert.Contains(AudioSource.allPlayed, p => p.clip == RaptorPlugin.SugarOne);

        // Putting the other player 2 m beside the feeder gets them swallowed, while the feeder
        // stays out for 10 s more and is still followed.
        other.transform.position = feeder.transform.position + new Vector3(2f, 0f, 0f);
        Assert.True(RunUntil(() => raptor.Stomach.IsSwallowed(other.playerClientId), 6f));
        EngineLoop.Run(10f);
        Assert.False(raptor.Stomach.IsSwallowed(feeder.playerClientId));
        Assert.True(raptor.IsWeddingFollowing);
        Assert.Same(feeder, raptor.targetPlayer);
    }

    [Theory]
    [InlineData("hit")]
    [InlineData("flashbang")]
    [InlineData("feeder dies")]
    [InlineData("Human Taste")]
    [InlineData("jetpack flight")]
    public void RingFollowEndsFor(string cause)
    {
        var (feeder, raptor) = Round();
        var other = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, -60f));
        Hold<PhysicsProp>(feeder, "Wedding ring");
        Assert.True(RunUntil(() => raptor.IsWeddingFollowing, 6f));
        // Each case ends the follow a different way; the Human Taste and jetpack cases hand
        // control to the other player, so that player's own item goes to the tongue 2 m beside the
        // feeder.
        switch (cause)
        {
            case "hit": raptor.HitEnemy(1, feeder, true, 1); break;
            case "flashbang": raptor.SetEnemyStunned(true, 7.5f, feeder); break;
            case "feeder dies": feeder.KillPlayer(Vector3.zero); break;
            case "Human Taste":
                PlayAs(other);
                Hold<PhysicsProp>(other, "Foot");
                other.transform.position = feeder.transform.position + new Vector3(2f, 0f, 0f);
                break;
            case "jetpack flight":
                PlayAs(other);
                var jetpack = Hold<JetpackItem>(other, "Jetpack");
                // A full battery charge of 1 with a usage of 60 is set on the jetpack before it is
                // taken.
                jetpack.insertedBattery = new Battery(false, 1f);
                jetpack.itemProperties.batteryUsage = 60f;
                other.transform.position = feeder.transform.position + new Vector3(2f, 0f, 0f);
                break;
        }
        // Active clears first; 2 s later following must have stopped and the blush texture be
        // gone.
        Assert.True(RunUntil(() => !raptor.WeddingRing.Active, 6f));
        EngineLoop.Run(2f);
        Assert.False(raptor.IsWeddingFollowing);
        Assert.NotEqual(Blush, EyeTexture(raptor));
    }

    [Fact]
    public void OnlyOneRingActivatesEachRound()
    {
        var (feeder, raptor) = Round();
        // The second raptor stands 100 m along x, and the other player is then placed 10 m in
        // front of it, far from the first raptor.
        var second = ExampleHost.SpawnRaptor(new Vector3(100f, 0f, 0f));
        var other = ExampleHost.AddPlayer(1, new Vector3(100f, 0f, -60f));
        Hold<PhysicsProp>(feeder, "Wedding ring");
        Assert.True(RunUntil(() => raptor.IsWeddingFollowing, 6f));

        other.transform.position = second.transform.position + new Vector3(0f, 0f, 10f);
        PlayAs(other);
        Hold<PhysicsProp>(other, "Ring");
        // The second ring is eaten (StoredCount 1) yet stays inactive: the second raptor is only
        // satisfied, in state 1, while the first keeps following.
        Assert.True(RunUntil(() => second.ItemEating.StoredCount == 1, 6f));
        EngineLoop.Run(2f);
        Assert.False(second.WeddingRing.Active);
        Assert.Equal(1, second.currentBehaviourStateIndex);
        Assert.True(second.IsSatisfied);
        Assert.True(raptor.IsWeddingFollowing);
    }

    // J14 ------------------------------------------------------------------------------------

    [Fact]
    public void HumanPartStartsA30sFasterHuntOnTheNearestPlayer()
    {
        var (feeder, raptor) = Round();
        var nearer = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, -30f));
        Hold<PhysicsProp>(feeder, "Heart");
        // The feeder's hands emptying marks the take. Only then is the second player moved to 5 m
        // behind the raptor, nearer than the feeder at 10 m.
        Assert.True(RunUntil(() => feeder.currentlyHeldObjectServer == null, 4f));
        nearer.transform.position = new Vector3(0f, 0f, -5f);
        Assert.True(RunUntil(() => raptor.IsHumanTasteActive, 4f));
        float start = Time.time;
        EngineLoop.Frame();
        Assert.Equal(1, raptor.currentBehaviourStateIndex);
        Assert.Same(nearer, raptor.targetPlayer);
        // The hunt targets that nearer player at 1.2 × 1.7 = 2.04, and the part is not stored.
        Assert.Equal(1.2f * 1.7f, raptor.agent.speed, 3);
        Assert.Equal(0, raptor.ItemEating.StoredCount);

        // As with candy, the taste still holds 29.5 s after start, and one more second ends it,
        // back in state 0.
        EngineLoop.Run(start + 29.5f - Time.time);
        Assert.True(raptor.IsHumanTasteActive);
        EngineLoop.Run(1f);
        Assert.False(raptor.IsHumanTasteActive);
        Assert.Equal(0, raptor.currentBehaviourStateIndex);
    }

    [Fact]
    public void HumanTasteSwallowsAPlayerWhateverTheyHold()
    {
        var (feeder, raptor) = Round();
        var other = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, -60f));
        Hold<PhysicsProp>(feeder, "Knee");
        Assert.True(RunUntil(() => raptor.IsHumanTasteActive, 5f));
        // The feeder is sent 60 m away, so the player holding gold 8 m behind is the one taken.
        // They are swallowed, and the gold bar is not stored.
        feeder.transform.position = new Vector3(0f, 0f, 60f);
        PlayAs(other);
        var gold = Hold<PhysicsProp>(other, "Gold bar");
        other.transform.position = raptor.transform.position + new Vector3(0f, 0f, -8f);
        Assert.True(RunUntil(() => raptor.Stomach.IsSwallowed(other.playerClientId), 6f));
        Assert.False(raptor.ItemEating.IsStored(gold.NetworkObjectId));
    }

    // J15 ------------------------------------------------------------------------------------

    [Fact]
    public void PicklesMakeItRegurgitateWithoutRage()
    {
        var (player, raptor) = Round();
        var gold = Hold<PhysicsProp>(player, "Gold bar");
        Assert.True(RunUntil(() => raptor.ItemEating.StoredCount == 1, 5f));
        Hold<PhysicsProp>(player, "Jar of pickles");
        // Once the jar is taken, regurgitation must start within 45 s and empty the stomach within
        // 3.2 s, leaving the gold grabbable.
        Assert.True(RunUntil(() => raptor.IsRegurgitating, 45f));
        Assert.True(RunUntil(() => raptor.ItemEating.StoredCount == 0, 3.2f));
        Assert.True(gold.grabbable);
        Assert.True(RunUntil(() => !raptor.IsRegurgitating, 1f));
        // Three seconds after regurgitation ends there is no rage, and the state is 1.
        EngineLoop.Run(3f);
        Assert.False(raptor.IsRaging);
        Assert.Equal(1, raptor.currentBehaviourStateIndex);
    }

    [Fact]
    public void HitDuringPickleRegurgitationRagesOnlyAfterIt()
    {
        var (player, raptor) = Round();
        Hold<PhysicsProp>(player, "Jar of pickles");
        Assert.True(RunUntil(() => raptor.IsRegurgitating, 5f));
        // The hit lands 1 s into regurgitation, which still runs 1.5 s later; state 2 only follows
        // its end, 2.9 to 3.3 s after start.
        float start = Time.time;
        EngineLoop.Run(1f);
        raptor.HitEnemy(1, player, true, 1);
        EngineLoop.Run(1.5f);
        Assert.True(raptor.IsRegurgitating);
        Assert.True(RunUntil(() => raptor.currentBehaviourStateIndex == 2, 1f));
        Assert.InRange(Time.time - start, 2.9f, 3.3f);
    }

    [Fact]
    public void ChemicalJugEmptiesItAndDazesIt10s()
    {
        var (player, raptor) = Round();
        var other = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, -60f));
        var gold = Hold<PhysicsProp>(player, "Gold bar");
        Assert.True(RunUntil(() => raptor.ItemEating.StoredCount == 1, 5f));
        // The player must be swallowed alongside the stored gold bar before the other player feeds
        // the jug from 8 m.
        Assert.True(RunUntil(() => raptor.Stomach.IsSwallowed(player.playerClientId), 45f));
        EngineLoop.Run(3f);
        PlayAs(other);
        Hold<PhysicsProp>(other, "Chemical jug");
        other.transform.position = raptor.transform.position + new Vector3(8f, 0f, 0f);
        Assert.True(RunUntil(() => raptor.IsRegurgitating, 45f));
        // The jug's regurgitation must turn into a flash stun within 3.5 s, and start is taken
        // there.
        Assert.True(RunUntil(() => raptor.IsFlashStunned, 3.5f));
        float start = Time.time;
        // That regurgitation frees the swallowed player alive and the gold bar, and starts no
        // rage.
        Assert.False(raptor.Stomach.IsSwallowed(player.playerClientId));
        Assert.False(player.isPlayerDead);
        Assert.Equal(0, raptor.ItemEating.StoredCount);
        Assert.True(gold.grabbable);
        Assert.False(raptor.IsRaging);
        // at records the position: after 9.5 s the raptor must not have moved, and the daze ends
        // 9.9 to 10.2 s after start.
        Vector3 at = raptor.transform.position;
        EngineLoop.Run(9.5f);
        Assert.True(raptor.IsFlashStunned);
        Assert.Equal(at, raptor.transform.position);
        Assert.True(RunUntil(() => !raptor.IsFlashStunned, 1f));
        Assert.InRange(Time.time - start, 9.9f, 10.2f);
    }

    [Fact]
    public void FlashbangStunsIt10s()
    {
        var (player, raptor) = Round();
        // A 7.5 stun gives about 10 s of flash stun. During it the player 10 m away is not
        // swallowed and the raptor stays at the origin, and within 5 s of it ending the player is
        // swallowed.
        raptor.SetEnemyStunned(true, 7.5f, player);
        float start = Time.time;
        Assert.True(raptor.IsFlashStunned);
        EngineLoop.Run(9.8f);
        Assert.True(raptor.IsFlashStunned);
        Assert.False(raptor.Stomach.IsSwallowed(player.playerClientId));
        Assert.Equal(Vector3.zero, raptor.transform.position);
        Assert.True(RunUntil(() => !raptor.IsFlashStunned, 0.5f));
        Assert.InRange(Time.time - start, 9.9f, 10.2f);
        Assert.True(RunUntil(() => raptor.Stomach.IsSwallowed(player.playerClientId), 5f));
    }

    [Fact]
    public void OtherStunsAreNoFlashbangAndHitsWhileFlashStunnedStartNoRage()
    {
        var (player, raptor) = Round();
        // The player is moved 40 m away before either stun.
        player.transform.position = new Vector3(0f, 0f, 40f);
        // A stun of 1 does not count as a flashbang, and it runs out within 1.5 s.
        raptor.SetEnemyStunned(true, 1f, player);
        Assert.False(raptor.IsFlashStunned);
        Assert.True(RunUntil(() => raptor.stunNormalizedTimer <= 0f, 1.5f));

        // Under a 7.5 flash stun the hit still costs 1 HP but starts no rage; 2 s later the state
        // is 0.
        raptor.SetEnemyStunned(true, 7.5f, player);
        int hp = raptor.enemyHP;
        raptor.HitEnemy(1, player, true, 1);
        Assert.Equal(hp - 1, raptor.enemyHP);
        EngineLoop.Run(2f);
        Assert.False(raptor.IsRaging);
        Assert.Equal(0, raptor.currentBehaviourStateIndex);
    }

    /// <summary>
    /// Texture names that EyeTexture is compared against for the dilated pupils and the blush.
    /// </summary>
    const string Dilated = "lethal_company_raptor_basecolor_dilated_pupils.png";
    const string Blush = "lethal_company_raptor_basecolor_blush.png";

    /// <summary>A host round with the raptor at the origin and the player 10 m in front of it.</summary>
    static (PlayerControllerB, RaptorAI) Round()
    {
        // One frame runs before the player is put at z = 10, 10 m in front of the raptor at the
        // origin.
        var player = StartRound();
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        EngineLoop.Frame();
        player.transform.position = new Vector3(0f, 0f, 10f);
        return (player, raptor);
    }

    /// <summary>
    /// The one process is the host and the local client of player 0; only the local client
    /// drops an item the tongue takes, so a test lets the process play another player's client.
    /// </summary>
    static void PlayAs(PlayerControllerB player)
    {
        StartOfRound.Instance.localPlayerController = player;
        GameNetworkManager.Instance.localPlayerController = player;
    }

    /// <summary>
    /// Counts every played instance of either sugar clip in the audio log, so tests compare counts
    /// taken at two times.
    /// </summary>
    static int SugarCues() =>
        AudioSource.allPlayed.Count(p => p.clip == RaptorPlugin.SugarOne || p.clip == RaptorPlugin.SugarTwo);

    /// <summary>The texture the face shows on the eye slot of the body.</summary>
    static string? EyeTexture(RaptorAI raptor)
    {
        // The eye slot is found by material name on the belly renderer; its per-material property
        // block holds the face texture, and the result is null when no base colour map is set.
        var body = raptor.Stomach.BellyRenderer;
        int eye = Array.FindIndex(body.sharedMaterials, m => m != null && m.name.Contains("Raptor_MainEyes"));
        var block = new MaterialPropertyBlock();
        body.GetPropertyBlock(block, eye);
        return block.GetTexture("_BaseColorMap")?.name;
    }
}
