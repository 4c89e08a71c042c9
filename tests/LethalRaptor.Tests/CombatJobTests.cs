using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace LethalRaptor.Tests;

/// <summary>
/// Hunt, rage, claws and death in a round: the raptor feeds with its tongue, players hit it
/// through the game's hit call (a shovel: force 1, hit id 1; a shotgun pellet: force 5, hit id -1),
/// blasts hurt it, and its states, captives, items and victims are read back.
/// </summary>
public class CombatJobTests : PluginTest
{
    const int Roaming = 0, Hunting = 1, RageStart = 2, Raging = 3, ClawCombo = 4, Regurgitating = 5;

    [Fact]
    public void HitSpitsTheCaptiveOutAtTwoPointTwoSecondsAndTheClawsMaulIt()
    {
        var (captive, raptor) = RoundWithRaptor();
        var hitter = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, -40f));
        captive.transform.position = new Vector3(0f, 0f, 10f);
        Assert.True(RunUntil(() => raptor.Stomach.IsSwallowed(0), 4f));

        float hitAt = Shovel(raptor, hitter);
        Assert.Equal(Regurgitating, raptor.currentBehaviourStateIndex);
        StepFor(hitAt, 2.16f);
        Assert.True(raptor.Stomach.IsSwallowed(0));
        StepFor(hitAt, 2.24f);
        Assert.False(raptor.Stomach.IsSwallowed(0));
        AssertOnFloorAhead(captive.transform.position, raptor, 1.15f);

        Assert.True(RunUntil(() => raptor.currentBehaviourStateIndex == Raging, 3f));
        Assert.Equal(8.05f, raptor.agent.speed, 3);
        Assert.True(RunUntil(() => captive.health < 100, 3f));
        Assert.Equal(ClawCombo, raptor.currentBehaviourStateIndex);
        Assert.Equal(50, captive.health);
        Assert.True(RunUntil(() => captive.isPlayerDead, 0.5f));
        Assert.Equal(CauseOfDeath.Mauling, captive.causeOfDeath);
    }

    [Fact]
    public void FeedingStartsASixtySecondHuntOnTheFeeder()
    {
        var (feeder, raptor) = RoundWithRaptor();
        feeder.transform.position = new Vector3(0f, 0f, 10f);
        Hold<GrabbableObject>(feeder, "Brass bell");
        Assert.True(RunUntil(() => raptor.ItemEating.StoredCount == 1, 4f));
        float fedAt = Time.time;
        Assert.Equal(Hunting, raptor.currentBehaviourStateIndex);
        Assert.Same(feeder, raptor.targetPlayer);

        // The feeder keeps 25 m ahead, out of the tongue's 20 m reach, while the raptor follows.
        while (Time.time - fedAt < 59.9f)
        {
            feeder.transform.position = raptor.transform.position + new Vector3(0f, 0f, 25f);
            EngineLoop.Frame(0.1f);
            Assert.Equal(Hunting, raptor.currentBehaviourStateIndex);
        }
        Assert.True(raptor.transform.position.z > 20f);
        StepFor(fedAt, 60.05f);
        Assert.Equal(Roaming, raptor.currentBehaviourStateIndex);
        Assert.Null(raptor.targetPlayer);
    }

    [Fact]
    public void HuntEndsAtOnceWhenTheFeederLeavesTheBuilding()
    {
        var (feeder, raptor) = RoundWithRaptor();
        feeder.transform.position = new Vector3(0f, 0f, 10f);
        Hold<GrabbableObject>(feeder, "Brass bell");
        Assert.True(RunUntil(() => raptor.currentBehaviourStateIndex == Hunting, 4f));
        Assert.True(RunUntil(() => !raptor.TongueAttack.Busy, 3f));
        EngineLoop.Run(0.5f);
        Assert.Equal(Hunting, raptor.currentBehaviourStateIndex);

        feeder.isInsideFactory = false;
        EngineLoop.Frame();
        Assert.Equal(Roaming, raptor.currentBehaviourStateIndex);
    }

    [Fact]
    public void FedItemComesUpAtTwoPointNineSixThenRageRunsThirtyEightSecondsAndTheHuntResumes()
    {
        var (feeder, raptor) = RoundWithRaptor();
        var hitter = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, -40f));
        feeder.transform.position = new Vector3(0f, 0f, 10f);
        var bell = Hold<GrabbableObject>(feeder, "Brass bell");
        Assert.True(RunUntil(() => raptor.currentBehaviourStateIndex == Hunting, 4f));

        float hitAt = Shovel(raptor, hitter);
        Assert.Equal(Regurgitating, raptor.currentBehaviourStateIndex);
        StepFor(hitAt, 2.94f);
        Assert.Equal(1, raptor.ItemEating.StoredCount);
        Assert.False(bell.grabbable);
        StepFor(hitAt, 2.98f);
        Assert.Equal(0, raptor.ItemEating.StoredCount);
        Assert.True(bell.grabbable);
        Assert.Equal(Regurgitating, raptor.currentBehaviourStateIndex);
        Assert.True(RunUntil(() => raptor.currentBehaviourStateIndex == RageStart, 0.2f));

        // The three seconds of regurgitation are added to the 35 s, so rage still runs at 37.8 s;
        // a claw combo under way when it runs out finishes first (at most 1.3 s).
        StepFor(hitAt, 37.8f, 0.05f);
        Assert.True(raptor.IsRaging);
        Assert.True(RunUntil(() => !raptor.IsRaging, 1.6f));
        Assert.True(Time.time - hitAt >= 38f);
        Assert.Equal(Hunting, raptor.currentBehaviourStateIndex);
        Assert.Same(feeder, raptor.targetPlayer);

        // The bell fell to the floor where it came out, and a player can pick it up.
        Assert.Equal(0f, bell.transform.position.y, 0.3f);
        hitter.GrabObjectServerRpc(bell.NetworkObject);
        Assert.Same(bell, hitter.currentlyHeldObjectServer);
    }

    [Fact]
    public void RageEndsThirtyFiveSecondsAfterTheLatestHit()
    {
        var (player, raptor) = RoundWithRaptor();
        player.isInsideFactory = false;
        EngineLoop.Run(0.5f);

        // The player comes in, hits the empty raptor and leaves the building again, so the rage
        // finds no target and only its clock ends it. An empty raptor has nothing to spit out.
        HitAndLeave(raptor, player);
        Assert.Equal(RageStart, raptor.currentBehaviourStateIndex);
        Assert.True(RunUntil(() => raptor.currentBehaviourStateIndex == Raging, 2.2f));
        EngineLoop.Run(8f, 0.1f);
        float lastHitAt = HitAndLeave(raptor, player);
        Assert.Equal(Raging, raptor.currentBehaviourStateIndex);

        StepFor(lastHitAt, 34.9f, 0.1f);
        Assert.Equal(Raging, raptor.currentBehaviourStateIndex);
        Assert.True(RunUntil(() => raptor.currentBehaviourStateIndex != Raging, 0.2f));
        Assert.Equal(Roaming, raptor.currentBehaviourStateIndex);
    }

    [Fact]
    public void DeathReleasesEverythingInsideFlopsCriesAndLeavesAPassableCorpse()
    {
        var (captive, raptor) = RoundWithRaptor();
        var killer = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, -40f));
        captive.transform.position = new Vector3(0f, 0f, 10f);
        var bell = Hold<GrabbableObject>(captive, "Brass bell");
        Assert.True(RunUntil(() => raptor.ItemEating.StoredCount == 1, 4f));
        // Once its satisfaction wears off, the hunt's tongue takes the empty-handed feeder too.
        Assert.True(RunUntil(() => raptor.Stomach.IsSwallowed(0), 45f));
        Vector3 blockerCentre = raptor.transform.Find("PlayerBodyBlocker").position + Vector3.up * 1.28f;
        Assert.True(BlocksPlayers(raptor, blockerCentre));

        // A shotgun pellet enrages without regurgitation; shovel hits then only refresh the rage.
        StandInFront(killer, raptor, 3f);
        raptor.HitEnemy(5, killer, true, -1);
        Assert.Equal(RageStart, raptor.currentBehaviourStateIndex);
        for (int i = 0; i < 20; i++) { raptor.HitEnemy(1, killer, true, 1); EngineLoop.Frame(); }
        Assert.False(raptor.isEnemyDead);
        Assert.True(raptor.Stomach.IsSwallowed(0));
        Assert.Equal(1, raptor.ItemEating.StoredCount);

        raptor.HitEnemy(1, killer, true, 1);
        Assert.True(raptor.isEnemyDead);
        Assert.False(raptor.Stomach.IsSwallowed(0));
        Assert.False(RaptorCaptiveTargetRegistry.IsSwallowed(captive));
        Assert.False(captive.isPlayerDead);
        Assert.Equal(0, raptor.ItemEating.StoredCount);
        Assert.True(bell.grabbable);
        Assert.Equal("Death_Flop", raptor.PosePlayer.ClipName);
        Assert.Single(AudioSource.allPlayed, r => r.clip == RaptorPlugin.Death);
        EngineLoop.Frame();
        Assert.False(BlocksPlayers(raptor, blockerCentre));
    }

    [Fact]
    public void BlastsHurtWithoutRageOrRegurgitationAndDeathLetsAHeldBloomOutAtTheMouth()
    {
        var (captive, raptor) = RoundWithRaptor();
        var growth = Spawn<CadaverGrowthAI>("CadaverGrowth", new Vector3(0f, 0f, -60f));
        var bloom = Spawn<CadaverBloomAI>("CadaverBloom", new Vector3(0f, 0f, -60f));
        captive.transform.position = new Vector3(0f, 0f, 10f);
        Assert.True(RunUntil(() => raptor.Stomach.IsSwallowed(0), 4f));

        Blast(raptor);
        Assert.Equal(20, raptor.enemyHP);
        EngineLoop.Run(0.5f);
        Assert.False(raptor.IsRaging);
        Assert.True(raptor.Stomach.IsSwallowed(0));

        // The captive has carried the infection to the point of bursting: the bloom is held inside.
        growth.InfectPlayer(captive);
        growth.playerInfections[0].infectionMeter = 1f;
        growth.playerInfections[0].burstMeter = 0.98f;
        Assert.True(RunUntil(() => captive.isPlayerDead, 1f));
        Assert.True(bloom.hasBurst && bloom.inSpecialAnimation);

        for (int i = 0; i < 4; i++) Blast(raptor);
        Assert.True(raptor.isEnemyDead);
        Assert.False(bloom.inSpecialAnimation);
        AssertOnFloorAhead(bloom.transform.position, raptor, 1.5f);
    }

    [Fact]
    public void DeathCutsTheTongueOffAndTheCorpseIgnoresHits()
    {
        var (player, raptor) = RoundWithRaptor();
        player.transform.position = new Vector3(0f, 0f, 10f);
        Assert.True(RunUntil(() => raptor.TongueAttack.Snapshot.Phase == TonguePhase.Reeling, 4f));

        for (int i = 0; i < 5; i++) Blast(raptor);
        Assert.True(raptor.isEnemyDead);
        EngineLoop.Run(3f);
        Assert.False(raptor.Stomach.IsSwallowed(0));
        Assert.False(raptor.TongueAttack.Busy);
        Assert.False(player.isPlayerDead);

        int hp = raptor.enemyHP;
        raptor.HitEnemy(1, player, true, 1);
        EngineLoop.Run(0.5f);
        Assert.Equal(hp, raptor.enemyHP);
        Assert.False(raptor.IsRaging);
        Assert.Single(AudioSource.allPlayed, r => r.clip == RaptorPlugin.Death);
    }

    static (PlayerControllerB, RaptorAI) RoundWithRaptor()
    {
        var player = StartRound();
        return (player, ExampleHost.SpawnRaptor(Vector3.zero));
    }

    /// <summary>The hitter steps up in front of the raptor and swings a shovel; returns the time.</summary>
    static float Shovel(RaptorAI raptor, PlayerControllerB hitter)
    {
        StandInFront(hitter, raptor, 3f);
        raptor.HitEnemy(1, hitter, true, 1);
        return Time.time;
    }

    static float HitAndLeave(RaptorAI raptor, PlayerControllerB player)
    {
        player.isInsideFactory = true;
        float at = Shovel(raptor, player);
        player.isInsideFactory = false;
        player.transform.position = new Vector3(0f, 0f, 300f);
        return at;
    }

    /// <summary>A blast beside the raptor that hurts no player (as a landmine's explosion, force 6).</summary>
    static void Blast(RaptorAI raptor) =>
        Landmine.SpawnExplosion(raptor.transform.position - raptor.transform.forward + Vector3.up, true, 0f, 4f, 0);

    /// <summary>Whether a solid collider of the raptor stands at the point, as a walking player meets it.</summary>
    static bool BlocksPlayers(RaptorAI raptor, Vector3 point) =>
        Physics.OverlapSphere(point, 0.3f, ~0, QueryTriggerInteraction.Ignore)
            .Any(c => c.transform.IsChildOf(raptor.transform));

    /// <summary>Steps frames until the given seconds have passed since the start.</summary>
    static void StepFor(float since, float seconds, float frame = 0.02f)
    {
        while (Time.time - since < seconds - 0.001f) EngineLoop.Frame(Mathf.Min(frame, seconds - (Time.time - since)));
    }
}
