/*
 * xUnit tests of the raptor's longer jobs, run in simulated rounds. Each test builds its own
 * scene: players are placed by position, and enemy types come from Kind. SapsuckerRound adds the
 * level entry and the item catalogue that hatching needs. Enemy prefabs are parented under one
 * inactive holder, so they don't run as scene objects. Time is advanced with RunUntil and
 * EngineLoop. Results are read from the raptor's stomach, item store, tail transfer, incubation,
 * blend shape weights, pose clip and the Info or Warning log.
 */
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace LethalRaptor.Tests;

/// <summary>
/// What the raptor does with what it is fed in a round: a pill bottle moving captives into the
/// tail and laying them out, a sapsucker egg hatching a marked Giant Sapsucker, a long item making
/// the belly bulge, and a snare flea or tulip snake taken off a player.
/// </summary>
public class BroodJobTests : PluginTest
{
    /// <summary>
    /// This holder is created on first use by Prefabs. xUnit builds a new class instance for each
    /// test, so each test gets its own holder.
    /// </summary>
    GameObject? _prefabs;

    // J21
    [Fact]
    public void PillBottleMovesCaptivesToTheTailLoopsThemAndLaysThemOut()
    {
        var holder = StartRound();
        // The captive, player 1, stands 10 m in front of where the raptor spawns, so the raptor
        // swallows that player first.
        var captive = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, 10f));
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        Assert.True(RunUntil(() => raptor.Stomach.IsSwallowed(1), 5f));
        // After swallowing, the raptor is satisfied. The test waits up to 45 s for that to pass
        // before offering the pill bottle.
        Assert.True(RunUntil(() => !raptor.IsSatisfied, 45f));

        var pill = Hold<PhysicsProp>(holder, "Pill bottle");
        // The holder is placed in front of the raptor again on each step while waiting, until the
        // transfer starts.
        Assert.True(RunUntil(() => raptor.PillTailTransfer.Active, 5f, () => StandInFront(holder, raptor)));
        float started = Time.time;
        // The holder is sent 300 m away so the raptor takes nothing more from them.
        holder.transform.position = new Vector3(0f, 0f, 300f);
        EngineLoop.Run(0.5f);
        Assert.True(raptor.Stomach.IsInTail(1));
        Assert.Equal(0, raptor.Stomach.LivingBellyOccupants);
        Assert.True(pill == null);
        // The pill bottle is used up rather than stored, and the captive has left the belly for
        // the tail.
        Assert.Equal(0, raptor.ItemEating.StoredCount);

        // One of four tail places filled swells the pelvis a quarter; phase 1 is the slow loop and
        // phase 2 the frantic one (the placeholder loop curves are flat, so the log tells them).
        EngineLoop.Run(4f);
        // 130 × 0.25 = 32.5, compared to two decimals.
        Assert.Equal(130f * 0.25f, Weight(raptor, "Tail_Sapsucker"), 2);
        Assert.Contains(Logged(LogLevel.Info), l => l.StartsWith("[PillTail]") && l.Contains("phase=1 elapsed=4"));
        EngineLoop.Run(30f);
        Assert.Contains(Logged(LogLevel.Info), l => l.StartsWith("[PillTail]") && l.Contains("phase=2 elapsed=34"));
        Assert.True(raptor.Stomach.IsInTail(1));

        Assert.True(RunUntil(() => !raptor.Stomach.IsSwallowed(1), 35f));
        // The captive is laid out 64.5 to 66 s after the transfer started, so the frantic phase
        // that follows 34 s lasts about half a minute.
        Assert.InRange(Time.time - started, 64.5f, 66f);
        Assert.Equal("Egg_Lay", raptor.PosePlayer.ClipName);
        Assert.False(captive.isPlayerDead);
        // The laid-out captive is alive and no longer listed as swallowed anywhere.
        Assert.False(RaptorCaptiveTargetRegistry.IsSwallowed(captive));
        EngineLoop.Run(3f);
        // The transfer ends a few seconds after the lay.
        Assert.False(raptor.PillTailTransfer.Active);
    }

    [Fact]
    public void PillBottleWithNoCaptiveInsideIsStoredLikeAnyItem()
    {
        var player = StartRound();
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        player.transform.position = new Vector3(0f, 0f, 10f);
        var pill = Hold<PhysicsProp>(player, "Pill bottle");
        // With nobody in the belly, the raptor starts no transfer, and the pill bottle is stored
        // like any other item.
        Assert.True(RunUntil(() => raptor.ItemEating.StoredCount == 1, 5f));
        Assert.True(raptor.ItemEating.IsStored(pill.NetworkObjectId));
        Assert.False(raptor.PillTailTransfer.Active);
    }

    [Fact]
    public void HitDuringTheTailStageRegurgitatesNoTailCaptive()
    {
        var holder = StartRound();
        ExampleHost.AddPlayer(1, new Vector3(0f, 0f, 10f));
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        Assert.True(RunUntil(() => raptor.Stomach.IsSwallowed(1), 5f));
        Assert.True(RunUntil(() => !raptor.IsSatisfied, 45f));
        Hold<PhysicsProp>(holder, "Pill bottle");
        Assert.True(RunUntil(() => raptor.PillTailTransfer.Active, 5f, () => StandInFront(holder, raptor)));
        EngineLoop.Run(5f);

        raptor.HitEnemy(1, holder, true, 1);
        EngineLoop.Run(3.5f);
        Assert.Contains(Logged(LogLevel.Info), l => l.StartsWith("[Regurgitate] player release cue"));
        // The release cue is logged, yet the captive stays in the tail and the transfer carries
        // on.
        Assert.True(raptor.Stomach.IsInTail(1));
        Assert.True(raptor.PillTailTransfer.Active);
    }

    // J22
    [Fact]
    public void SapsuckerEggHatchesAMarkedGiantSapsuckerBesideTheRaptor()
    {
        var player = StartRound();
        SapsuckerRound();
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        player.transform.position = new Vector3(0f, 0f, 10f);
        var egg = Hold<KiwiBabyItem>(player, "Egg");
        Assert.True(RunUntil(() => raptor.SapsuckerIncubation.IsIncubating, 5f));
        float swallowed = Time.time;
        // The egg is consumed by incubation, not stored.
        Assert.True(egg == null);
        player.transform.position = new Vector3(0f, 0f, 300f);

        EngineLoop.Run(180f);
        Assert.True(raptor.SapsuckerIncubation.IsIncubating);
        // A whole egg fills the tail shape to its full 130, and no sapsucker exists yet at 180 s.
        Assert.Equal(130f, Weight(raptor, "Tail_Sapsucker"), 1);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<GiantKiwiAI>());
        Assert.True(RunUntil(() => UnityEngine.Object.FindObjectOfType<GiantKiwiAI>() != null, 10f));
        var kiwi = UnityEngine.Object.FindObjectOfType<GiantKiwiAI>();
        // The sapsucker hatches 184 to 186 s after the egg was swallowed, during the raptor's
        // Egg_Lay pose, 1 to 4 m from it.
        Assert.InRange(Time.time - swallowed, 184f, 186f);
        Assert.Equal("Egg_Lay", raptor.PosePlayer.ClipName);
        Assert.InRange(Vector3.Distance(kiwi.transform.position, raptor.transform.position), 1f, 4f);

        EngineLoop.Frame();
        Assert.NotNull(kiwi.GetComponent<RaptorBornSapsuckerMarker>());
        Assert.StartsWith("RaptorBornSapsucker_NestAnchor", kiwi.birdNest.name);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<KiwiBabyItem>());
        // The newborn is given an anchor nest of its own and no eggs, and it is not treated as
        // outside.
        Assert.False(kiwi.isOutside);

        // A player within the newborn's reach but out of the raptor's tongue range.
        Assert.True(RunUntil(() => kiwi.currentBehaviourStateIndex == 2, 4f, () =>
            player.transform.position = raptor.transform.position +
                (kiwi.transform.position - raptor.transform.position).normalized * 21f));
        // State 2 is reached with this player as target.
        Assert.Same(player, kiwi.targetPlayer);
        EngineLoop.Run(1.5f);
        // 1.5 s later, nothing is left incubating or pending.
        Assert.False(raptor.SapsuckerIncubation.HasIncubationOrPending);
    }

    [Fact]
    public void NaturalSapsuckerKeepsItsOwnNestAndEggs()
    {
        StartRound();
        var kind = SapsuckerRound();
        var kiwi = Spawn<GiantKiwiAI>(kind, new Vector3(20f, 0f, 0f));
        EngineLoop.Frame();
        Assert.Null(kiwi.GetComponent<RaptorBornSapsuckerMarker>());
        Assert.Equal("GiantKiwiNest", kiwi.birdNest.name);
        // A naturally spawned sapsucker, by contrast, has its usual nest with three eggs and no
        // marker.
        Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<KiwiBabyItem>().Length);
    }

    [Fact]
    public void EggWithoutAnySapsuckerInTheGameEndsUnlaidAfterTheWait()
    {
        // No SapsuckerRound here, so the game offers no sapsucker type to hatch.
        var player = StartRound();
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        player.transform.position = new Vector3(0f, 0f, 10f);
        Hold<KiwiBabyItem>(player, "Egg");
        Assert.True(RunUntil(() => raptor.SapsuckerIncubation.IsIncubating, 5f));
        player.transform.position = new Vector3(0f, 0f, 300f);

        EngineLoop.Run(200f);
        Assert.True(raptor.SapsuckerIncubation.IsIncubating);
        // The egg still incubates at 200 s. Within 8 s more it ends without laying, and a warning
        // names the missing spawn dependencies.
        Assert.True(RunUntil(() => !raptor.SapsuckerIncubation.HasIncubationOrPending, 8f));
        Assert.False(raptor.SapsuckerIncubation.IsLaying);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<GiantKiwiAI>());
        Assert.Contains(Logged(LogLevel.Warning), l => l.Contains("spawn dependencies unavailable"));
    }

    [Fact]
    public void SecondEggWhileIncubatingIsStoredLikeAnyItem()
    {
        var player = StartRound();
        SapsuckerRound();
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        player.transform.position = new Vector3(0f, 0f, 10f);
        Hold<KiwiBabyItem>(player, "Egg");
        Assert.True(RunUntil(() => raptor.SapsuckerIncubation.IsIncubating, 5f));
        player.transform.position = new Vector3(0f, 0f, 300f);
        Assert.True(RunUntil(() => !raptor.IsSatisfied, 45f));

        var second = Hold<KiwiBabyItem>(player, "Egg");
        // With one egg already incubating, a second egg does not start another incubation; it goes
        // to the item store.
        Assert.True(RunUntil(() => raptor.ItemEating.StoredCount == 1, 5f, () => StandInFront(player, raptor)));
        Assert.True(raptor.ItemEating.IsStored(second.NetworkObjectId));
        Assert.True(raptor.SapsuckerIncubation.IsIncubating);
    }

    // J23
    [Fact]
    public void LargeAxleMakesTheBellyBulgeAroundIt()
    {
        var player = StartRound();
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        EngineLoop.Frame();
        // With nothing eaten, the bulge shape is 0.
        Assert.Equal(0f, AxleWeight(raptor));
        player.transform.position = new Vector3(0f, 0f, 10f);
        Hold<PhysicsProp>(player, "Large axle");
        Assert.True(RunUntil(() => raptor.ItemEating.StoredCount == 1, 5f));
        EngineLoop.Frame();
        // A stored large axle sets the bulge to its full 100.
        Assert.Equal(100f, AxleWeight(raptor));
    }

    [Fact]
    public void AxleBulgeShrinksWithFullnessAndLeavesWithTheItem()
    {
        var feeder = StartRound();
        // A second player, far away, does the hitting, because the feeder gets swallowed.
        var hitter = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, 300f));
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        feeder.transform.position = new Vector3(0f, 0f, 10f);
        // A shovel also counts as a long item here; it gives the same 100 once the belly has no
        // one in it.
        Hold<Shovel>(feeder, "Shovel");
        Assert.True(RunUntil(() => raptor.ItemEating.StoredCount == 1, 5f));
        feeder.transform.position = new Vector3(0f, 0f, 300f);
        Assert.True(RunUntil(() => !raptor.IsSatisfied, 45f));

        Assert.True(RunUntil(() => raptor.Stomach.IsSwallowed(0), 5f, () => StandInFront(feeder, raptor)));
        EngineLoop.Frame();
        // With the feeder swallowed as well, the fuller belly lowers the bulge from 100 to 80.
        Assert.Equal(80f, AxleWeight(raptor));

        raptor.HitEnemy(1, hitter, true, 1);
        Assert.True(RunUntil(() => !raptor.Stomach.IsSwallowed(0), 3f));
        EngineLoop.Frame();
        // The player comes out first, which restores 100. The bulge drops to 0 only once the item
        // has left too.
        Assert.Equal(100f, AxleWeight(raptor));
        Assert.True(RunUntil(() => raptor.ItemEating.StoredCount == 0, 2f));
        EngineLoop.Frame();
        Assert.Equal(0f, AxleWeight(raptor));
    }

    [Fact]
    public void OnlyLongItemsBulgeAndLessSoTheFullerTheBelly()
    {
        // Matching ignores case and surrounding spaces.
        Assert.True(RaptorAxleRules.IsEligible(" stop SIGN "));
        Assert.True(RaptorAxleRules.IsEligible("Yield sign"));
        Assert.False(RaptorAxleRules.IsEligible("Metal sheet"));
        Assert.False(RaptorAxleRules.IsEligible(null));
        // The weight falls as the belly fills: 40 with three and none with four, and none at all
        // for an item that isn't eligible.
        Assert.Equal(40f, RaptorAxleRules.Weight(true, 3));
        Assert.Equal(0f, RaptorAxleRules.Weight(true, 4));
        Assert.Equal(0f, RaptorAxleRules.Weight(false, 0));
    }

    // J24
    [Fact]
    public void TongueEatsASnareFleaClingingToAPlayerAndLeavesThePlayer()
    {
        var player = StartRound();
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        var flea = Spawn<CentipedeAI>(Kind<CentipedeAI>("Centipede"), player.transform.position);
        // The flea is spawned on the player and must cling within 1 s before the player moves 10 m
        // in front of the raptor.
        Assert.True(RunUntil(() => flea.clingingToPlayer == player, 1f));
        player.transform.position = new Vector3(0f, 0f, 10f);

        Assert.True(RunUntil(() => flea == null, 4f));
        EngineLoop.Run(2f);
        Assert.False(raptor.Stomach.IsSwallowed(0));
        Assert.Equal(100, player.health);
        Assert.Equal(0, raptor.ItemEating.StoredCount);
        // Only the flea is eaten: the player stays free at full health, nothing is stored, and the
        // meal still satisfies the raptor.
        Assert.True(raptor.IsSatisfied);
    }

    [Fact]
    public void TongueEatsATulipSnakeClingingToAPlayerAndLeavesThePlayer()
    {
        var player = StartRound();
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        var snake = Spawn<FlowerSnakeEnemy>(Kind<FlowerSnakeEnemy>("Tulip snake"), player.transform.position);
        Assert.True(RunUntil(() => snake.clingingToPlayer == player, 1f));
        player.transform.position = new Vector3(0f, 0f, 10f);

        Assert.True(RunUntil(() => snake == null, 4f));
        EngineLoop.Run(2f);
        Assert.False(raptor.Stomach.IsSwallowed(0));
        Assert.Equal(100, player.health);
        Assert.True(raptor.IsSatisfied);
    }

    [Fact]
    public void SnakeSteeringTheFlightStaysWhileOthersCling()
    {
        var player = StartRound();
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        var kind = Kind<FlowerSnakeEnemy>("Tulip snake");
        var snakes = Enumerable.Range(0, 5).Select(_ => Spawn<FlowerSnakeEnemy>(kind, player.transform.position)).ToArray();
        Assert.True(RunUntil(() => snakes.All(s => s.clingingToPlayer == player), 1f));
        // The snake in cling slot 4 is the one steering.
        var steering = snakes.Single(s => s.clingPosition == 4);
        player.transform.position = new Vector3(0f, 0f, 10f);

        // The lowest-numbered snake off the steering slot goes first.
        Assert.True(RunUntil(() => snakes.Count(s => s == null) == 1, 4f));
        // The first snake spawned is the one eaten, while the steering snake is left alive and
        // clinging.
        Assert.True(snakes[0] == null);
        Assert.True(steering != null && !steering.isEnemyDead && steering.clingingToPlayer == player);
    }

    [Fact]
    public void FleaKilledDuringTheWarningCancelsTheShot()
    {
        var player = StartRound();
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        var flea = Spawn<CentipedeAI>(Kind<CentipedeAI>("Centipede"), player.transform.position);
        Assert.True(RunUntil(() => flea.clingingToPlayer == player, 1f));
        player.transform.position = new Vector3(0f, 0f, 10f);
        // The tongue must be in its warning phase before the flea is killed.
        Assert.True(RunUntil(() => raptor.TongueAttack.Snapshot.Phase == TonguePhase.Warning, 2f));

        flea.KillEnemyOnOwnerClient();
        EngineLoop.Frame();
        // Killing the target cancels the shot on the next frame. The tongue goes to cooldown,
        // nothing is swallowed, and the raptor stays hungry.
        Assert.Equal(TonguePhase.Cooldown, raptor.TongueAttack.Snapshot.Phase);
        Assert.False(raptor.Stomach.IsSwallowed(0));
        Assert.False(raptor.IsSatisfied);
    }

    static float AxleWeight(RaptorAI raptor) => Weight(raptor, "Belly_Axle");

    static float Weight(RaptorAI raptor, string shape)
    {
        var body = raptor.Stomach.BellyRenderer;
        // A blend shape is read by name, through its index in the belly mesh.
        return body.GetBlendShapeWeight(body.sharedMesh.GetBlendShapeIndex(shape));
    }

    /// <summary>
    /// What a moon with Giant Sapsuckers gives the round: the sapsucker among the level's outside
    /// enemies and the egg in the item catalogue.
    /// </summary>
    EnemyType SapsuckerRound()
    {
        var kind = Kind<GiantKiwiAI>("Giant Sapsucker");
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        // The sapsucker is added as an outside enemy of the current level, with rarity 30.
        level.OutsideEnemies.Add(new SpawnableEnemyWithRarity { enemyType = kind, rarity = 30 });
        RoundManager.Instance.currentLevel = level;
        var eggPrefab = new GameObject("Egg") { layer = 6 };
        // The egg prefab sits under the inactive holder, so it never runs as a scene object. Only
        // spawned copies do.
        eggPrefab.transform.SetParent(Prefabs(), false);
        eggPrefab.AddComponent<NetworkObject>();
        var egg = ScriptableObject.CreateInstance<Item>();
        egg.itemName = "Egg";
        egg.spawnPrefab = eggPrefab;
        eggPrefab.AddComponent<KiwiBabyItem>().itemProperties = egg;
        var catalogue = ScriptableObject.CreateInstance<AllItemsList>();
        catalogue.itemsList.Add(egg);
        // The egg joins the item catalogue, and the catalogue is installed on StartOfRound.
        StartOfRound.Instance.allItemsList = catalogue;
        return kind;
    }

    /// <summary>An enemy type whose prefab is laid out as the game's enemies are.</summary>
    EnemyType Kind<T>(string name) where T : EnemyAI
    {
        var type = ScriptableObject.CreateInstance<EnemyType>();
        type.enemyName = name;
        // The prefab is tagged Enemy and parented under the inactive holder, so the template
        // itself never acts.
        var prefab = new GameObject(name) { tag = "Enemy" };
        prefab.transform.SetParent(Prefabs(), false);
        prefab.AddComponent<NetworkObject>();
        prefab.AddComponent<UnityEngine.AI.NavMeshAgent>();
        var ai = prefab.AddComponent<T>();
        ai.enemyType = type;
        var eye = new GameObject("Eye");
        eye.transform.SetParent(prefab.transform, false);
        // The eye is placed 1 m above the enemy's origin.
        eye.transform.localPosition = Vector3.up;
        ai.eye = eye.transform;
        var touch = new GameObject("Collision") { tag = "Enemy" };
        touch.transform.SetParent(prefab.transform, false);
        var box = touch.AddComponent<BoxCollider>();
        box.isTrigger = true;
        // A trigger child tagged Enemy carries the collision detector, which points back to the
        // AI.
        touch.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
        type.enemyPrefab = prefab;
        return type;
    }

    Transform Prefabs()
    {
        // The holder is created inactive on first call and reused for the rest of the test.
        if (_prefabs == null) { _prefabs = new GameObject("Prefabs"); _prefabs.SetActive(false); }
        return _prefabs.transform;
    }

    static T Spawn<T>(EnemyType type, Vector3 at) where T : EnemyAI
    {
        // The network spawn returns a reference; it is resolved to its NetworkObject to reach the
        // AI component.
        RoundManager.Instance.SpawnEnemyGameObject(at, 0f, -1, type).TryGet(out NetworkObject spawned);
        return spawned.GetComponent<T>();
    }
}
