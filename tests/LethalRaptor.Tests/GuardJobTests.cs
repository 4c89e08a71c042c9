/*
 * Host-round tests of how the raptor frightens players, shields a player it has swallowed, and
 * plays its sounds. Each test starts a round through StartRound from the base class. It places
 * players and a raptor at the origin, and sometimes a turret, flea or sapsucker built by the
 * private helpers. It then advances EngineLoop and checks fear level, behaviour state, targets or
 * the recorded audio plays. Private engine members are reached by reflection with the Private
 * flags. Touch and Attack call engine methods directly instead of waiting for physics or threat
 * sensing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace LethalRaptor.Tests;

/// <summary>
/// J28 fear, J29 protections of swallowed players (other enemies, turrets, monster contact, belly
/// blood, the absent "The Ear") and J30 the raptor's sounds, each in a host round. A swallowed
/// player is one standing 10 m in front of the raptor; rage comes from a player's shovel hit.
/// </summary>
public class GuardJobTests : PluginTest
{
    /// <summary>
    /// Instance, non-public lookup shared by the reflection helpers that read the turret's target
    /// field and call the sapsucker's and the contact region's private methods.
    /// </summary>
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    // J28 Fear

    [Fact]
    public void SwallowWitnessAndRageTargetAreFrightened()
    {
        // The local player is the witness: 25 m back on the z axis, keeping the identity rotation
        // that faces +z toward the raptor.
        var witness = StartRound();
        witness.transform.position = new Vector3(0f, 0f, -25f);
        // Client 1 stands at z = +10, the spot that ends up swallowed within the 3 s run below.
        var victim = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, 10f));
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        EngineLoop.Run(3f);
        Assert.True(raptor.Stomach.IsSwallowed(victim.playerClientId));
        // A witness who saw the swallow is left at fear 0.7.
        Assert.Equal(0.7f, StartOfRound.Instance.fearLevel);

        // A player's hit, the rage trigger named in the class summary, with the witness as
        // attacker.
        raptor.HitEnemy(1, witness, true, 1);
        EngineLoop.Run(3.5f);
        // State index 2 is the rage state here; its target is the hitter, and being that target
        // lifts fear from 0.7 to 1.
        Assert.Equal(2, raptor.currentBehaviourStateIndex);
        Assert.Same(witness, raptor.targetPlayer);
        Assert.Equal(1f, StartOfRound.Instance.fearLevel);
    }

    /// <summary>
    /// Both "turned away" and "turns round after the gulp" start with "turn", so both get the 180°
    /// yaw. Only the last turns back to face the raptor after the swallow, which is the one case
    /// expected to reach 0.7.
    /// </summary>
    [Theory]
    [InlineData("turned away", 0f)]
    [InlineData("behind a wall", 0f)]
    [InlineData("35 m away", 0f)]
    [InlineData("turns round after the gulp", 0.7f)]
    public void WitnessFearNeedsASightOfTheMouth(string view, float fear)
    {
        var witness = StartRound();
        witness.transform.position = new Vector3(0f, 0f, view == "35 m away" ? -35f : -25f);
        if (view.StartsWith("turn")) witness.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        if (view == "behind a wall")
        {
            // The wall stands at z = -12, between the witness at -25 and the raptor. It is 8 m
            // wide, 0.5 m thick and spans y 0 to 4 around its 2 m centre.
            var wall = new GameObject("Wall");
            wall.transform.position = new Vector3(0f, 2f, -12f);
            wall.AddComponent<BoxCollider>().size = new Vector3(8f, 4f, 0.5f);
        }
        var victim = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, 10f));
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        // Up to 4 s of frames for the swallow; the bool is asserted so a missed swallow fails here
        // rather than at the fear check.
        Assert.True(RunUntil(() => raptor.Stomach.IsSwallowed(victim.playerClientId), 4f));
        // No case is frightened at the moment of the gulp, not even the one that is about to turn
        // round.
        Assert.Equal(0f, StartOfRound.Instance.fearLevel);

        if (view == "turns round after the gulp") witness.transform.rotation = Quaternion.identity;
        EngineLoop.Run(1f);
        // Within 1 s of turning back, a sight of the mouth after the gulp still frightens, while
        // distance, a wall or a turned back keep fear at 0.
        Assert.Equal(fear, StartOfRound.Instance.fearLevel);
    }

    [Fact]
    public void SwallowedPlayerIsNoWitnessOfItsOwnSwallow()
    {
        // The local player is the victim, placed on the swallow spot and turned to face the
        // raptor, so it would qualify as a witness if captives counted.
        var victim = StartRound();
        victim.transform.SetPositionAndRotation(new Vector3(0f, 0f, 10f), Quaternion.Euler(0f, 180f, 0f));
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        EngineLoop.Run(4f);
        Assert.True(raptor.Stomach.IsSwallowed(victim.playerClientId));
        Assert.Equal(0f, StartOfRound.Instance.fearLevel);
    }

    /// <summary>
    /// A bystander 25 m away gets fear 0.5 from the rage roar; at 35 m, outside 30 m, it gets none.
    /// </summary>
    [Theory]
    [InlineData(25f, 0.5f)]
    [InlineData(35f, 0f)]
    public void RageRoarFrightensBystandersWithin30m(float distance, float fear)
    {
        var bystander = StartRound();
        bystander.transform.position = new Vector3(0f, 0f, -distance);
        // The attacker stands at z = 40, away from the swallow spot, so nobody is swallowed and
        // only the roar can raise fear.
        var attacker = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, 40f));
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        // The spawned raptor gets one update before it is hit.
        EngineLoop.Frame();

        raptor.HitEnemy(1, attacker, true, 1);
        EngineLoop.Run(1f);
        Assert.Equal(2, raptor.currentBehaviourStateIndex);
        Assert.Same(attacker, raptor.targetPlayer);
        Assert.Equal(fear, StartOfRound.Instance.fearLevel);
    }

    // J29 Protections

    [Fact]
    public void SwallowedPlayerIsHiddenFromOtherEnemiesAndTurrets()
    {
        // Collects exception messages for the whole test; the using disposal unhooks it at the
        // end.
        using var thrown = new ThrownExceptions();
        var bystander = StartRound();
        bystander.transform.position = new Vector3(0f, 0f, -30f);
        var victim = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, 10f));
        // The turret at (-10, 1, 10) faces +x, along the z = 10 line toward the victim.
        var turret = PlaceTurret(new Vector3(-10f, 1f, 10f), Vector3.right);
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        EngineLoop.Run(1.5f);
        // After 1.5 s, before the swallow, the turret has locked onto the victim, so the later
        // null shows the lock being dropped.
        Assert.Same(victim, TurretTarget(turret));

        EngineLoop.Run(1.5f);
        Assert.True(raptor.Stomach.IsSwallowed(victim.playerClientId));
        Assert.Null(TurretTarget(turret));
        // At 3 s in total the victim is swallowed; the turret has let go and is back in Detection
        // rather than still firing.
        Assert.Equal(TurretMode.Detection, turret.turretMode);

        // The flea at (10, 0, 10) faces -x toward the captive. The bystander at z = -30 is the
        // only other player.
        var flea = PlaceFlea(new Vector3(10f, 0f, 10f), Vector3.left);
        Assert.Null(flea.CheckLineOfSightForPlayer());
        // With a 180° width the closest visible player is the far bystander, so the captive is
        // skipped rather than sight being blocked.
        Assert.Same(bystander, flea.CheckLineOfSightForClosestPlayer(180f));
        Assert.False(flea.PlayerIsTargetable(victim));
        // Delivers the contact trigger with the captive's collider directly; the flea must not
        // cling.
        Touch(flea.GetComponent<EnemyAICollisionDetect>(), victim.playerCollider);
        Assert.Null(flea.clingingToPlayer);
        // "The Ear" is not loaded: its per-frame reconciliation runs through the round quietly.
        Assert.DoesNotContain(Logged(LogLevel.Warning).Concat(Logged(LogLevel.Error)), l => l.Contains("[CaptiveModCompat]"));
        // No exception was logged by the engine during the round.
        Assert.Empty(thrown.Messages);
    }

    [Fact]
    public void EnemySightAndContactFollowTheirConfigEntry()
    {
        // The local player stands 30 m back as a bystander, leaving client 1 alone on the swallow
        // spot.
        StartRound().transform.position = new Vector3(0f, 0f, -30f);
        var victim = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, 10f));
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        EngineLoop.Run(3f);
        Assert.True(raptor.Stomach.IsSwallowed(victim.playerClientId));
        // Both sight loops carry the captive filter (calling them can't show it: the loops also
        // ask PlayerIsTargetable, whose prefix hides the captive too).
        foreach (string sight in new[] { "CheckLineOfSightForPlayer", "CheckLineOfSightForClosestPlayer" })
            Assert.Contains(PatchProcessor.GetCurrentInstructions(typeof(EnemyAI).GetMethod(sight)!),
                i => i.operand is MethodInfo { Name: "IsExcludedSightCandidate" });

        // Setting takes effect on the next calls without a new round. PluginTest gives each test a
        // fresh config folder, so the change stays inside this test.
        RaptorDevConfig.ProtectSwallowedPlayersFromEnemies.Value = false;
        var flea = PlaceFlea(new Vector3(10f, 0f, 10f), Vector3.left);
        Assert.Same(victim, flea.CheckLineOfSightForPlayer());
        Assert.Same(victim, flea.CheckLineOfSightForClosestPlayer(180f));
        Assert.True(flea.PlayerIsTargetable(victim));
        Touch(flea.GetComponent<EnemyAICollisionDetect>(), victim.playerCollider);
        // With protection off, the same captive is seen, targetable and clung to.
        Assert.Same(victim, flea.clingingToPlayer);
    }

    [Fact]
    public void TurretScanLooksPastACaptiveAndItsLockFollowsTheConfigEntry()
    {
        var other = StartRound();
        // The other player starts 300 m away so it cannot be swallowed or scanned before it is
        // moved.
        other.transform.position = new Vector3(0f, 0f, -300f);
        var victim = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, 10f));
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        EngineLoop.Run(3f);
        Assert.True(raptor.Stomach.IsSwallowed(victim.playerClientId));
        // The turret is placed only after the swallow, at (10, 1, 10) facing -x, so it never
        // locked on beforehand.
        var turret = PlaceTurret(new Vector3(10f, 1f, 10f), Vector3.left);
        EngineLoop.Frame();
        // The belly hides the captive's body from rays; put it back so the scan's middle ray meets
        // the captive first, with the other player further along the sweep.
        victim.playerCollider.enabled = true;
        // 25 m from the turret along -x yawed 22.22°, about (-13.2, 0, 19.5). That is off the
        // middle ray but inside the sweep.
        other.transform.position = new Vector3(10f, 0f, 10f) + Quaternion.Euler(0f, 22.22f, 0f) * Vector3.left * 25f;
        // With the captive first on the middle ray, the scan returns the other player, so it looks
        // past the captive instead of stopping.
        Assert.Same(other, turret.CheckForPlayersInLineOfSight(1.35f, true));
        // Forcing a lock on the captive by client id is refused: no target and still Detection.
        turret.SwitchTargetedPlayerClientRpc((int)victim.playerClientId, true);
        Assert.Null(TurretTarget(turret));
        Assert.Equal(TurretMode.Detection, turret.turretMode);
        // Both firing checks (normal and berserk) pass through the local-captive guard.
        Assert.Equal(2, PatchProcessor.GetCurrentInstructions(typeof(Turret).GetMethod("Update")!)
            .Count(i => i.operand is MethodInfo { Name: "AllowLocalTurretHit" }));

        // Turning the turret entry off makes the same scan return the captive and the forced lock
        // take, with the turret charging.
        RaptorDevConfig.ProtectSwallowedPlayersFromTurrets.Value = false;
        Assert.Same(victim, turret.CheckForPlayersInLineOfSight(1.35f, true));
        turret.SwitchTargetedPlayerClientRpc((int)victim.playerClientId, true);
        Assert.Same(victim, TurretTarget(turret));
        Assert.Equal(TurretMode.Charging, turret.turretMode);
    }

    [Fact]
    public void AnotherEnemysContactHurtsItsPreyButNeverTheRaptor()
    {
        StartRound();
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        // Two sapsuckers 8 m either side of the raptor: one attacker, and a rival as the control
        // target.
        var sapsucker = PlaceSapsucker(new Vector3(8f, 0f, 0f));
        var rival = PlaceSapsucker(new Vector3(-8f, 0f, 0f));
        EngineLoop.Frame();
        // The attacker's contact region, built with canCollideWithEnemies set so it acts on enemy
        // colliders.
        var detect = sapsucker.GetComponent<EnemyAICollisionDetect>();

        // Turns the sapsucker on the raptor through its private threat reaction, then gives it
        // half a second to attack.
        Attack(sapsucker, raptor.transform);
        EngineLoop.Run(0.5f);
        // The raptor's hitbox is the first trigger collider found on any EnemyAICollisionDetect
        // among its children.
        var hitbox = raptor.GetComponentsInChildren<EnemyAICollisionDetect>().Select(d => d.GetComponent<Collider>()).First(c => c != null && c.isTrigger);
        Touch(detect, hitbox);
        // After the touch the raptor's HP reads 26.
        Assert.Equal(26, raptor.enemyHP);

        Attack(sapsucker, rival.transform);
        EngineLoop.Run(0.5f);
        Touch(detect, rival.GetComponent<Collider>());
        // The same contact drops the rival to 0 HP, so the attack itself works and only the raptor
        // is spared.
        Assert.Equal(0, rival.enemyHP);
    }

    [Fact]
    public void DigestedPlayerDropsNoBloodWhileOthersStillBleed()
    {
        var victim = StartRound();
        victim.transform.position = new Vector3(0f, 0f, 10f);
        // Client 1 waits 300 m away as a bleeding control that is never near the raptor.
        var bystander = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, -300f));
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        EngineLoop.Run(3f);
        Assert.True(raptor.Stomach.IsSwallowed(victim.playerClientId));

        EngineLoop.Run(16f);
        // After 16 s in the belly the captive has lost health (95) but has no pooled blood
        // objects.
        Assert.Equal(95, victim.health);
        Assert.Empty(victim.playerBloodPooledObjects);
        bystander.DamagePlayer(10);
        // A plain 10-damage hit on the bystander adds exactly one blood object, so suppression is
        // limited to the captive.
        Assert.Single(bystander.playerBloodPooledObjects);
    }

    // J30 Sounds

    [Fact]
    public void RoundPlaysEachSoundAtItsMoment()
    {
        var hitter = StartRound();
        // The hitter starts 300 m away so the raptor stays alone for the idle phase.
        hitter.transform.position = new Vector3(0f, 0f, -300f);
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        // 41 s covers the 20 to 40 s window of the first idle call.
        EngineLoop.Run(41f);
        var idle = raptor.IdleAudio.IdleSource.played;
        Assert.Contains(idle, p => RaptorPlugin.IdleClips.Contains(p.clip) && p.time >= 20f);

        // A new player 10 m along the raptor's current forward is swallowed. The hitter goes 25 m
        // behind with the raptor's rotation, so it faces the same way.
        ExampleHost.AddPlayer(1, raptor.transform.position + raptor.transform.forward * 10f);
        hitter.transform.SetPositionAndRotation(raptor.transform.position - raptor.transform.forward * 25f, raptor.transform.rotation);
        EngineLoop.Run(3f);
        var stomach = raptor.GetComponent<RaptorStomachAudio>();
        Assert.True(stomach.SquishSource.isPlaying && stomach.SquishSource.loop && stomach.SquishSource.clip == RaptorPlugin.StomachSquish);
        // While a captive is inside, the squish loops and the stomach ambience plays.
        Assert.True(stomach.AmbientSource.isPlaying && stomach.AmbientSource.clip == RaptorPlugin.StomachSounds);

        raptor.HitEnemy(1, hitter, true, 1);
        EngineLoop.Run(0.5f);
        // Two hits half a second apart. Afterwards the stomach is silent and regurgitation has
        // played once.
        raptor.HitEnemy(1, hitter, true, 1);
        EngineLoop.Run(10f);
        Assert.False(stomach.SquishSource.isPlaying || stomach.AmbientSource.isPlaying);
        Assert.Single(raptor.EventAudio.RegurgitationSource.played, p => p.clip == RaptorPlugin.Regurgitate);
        Assert.Single(raptor.CombatAudio.RoarSource.played, p => p.clip == RaptorPlugin.RageRoar);
        Assert.Contains(raptor.CombatAudio.PursuitSource.played, p => p.clip == RaptorPlugin.RagePursuit && p.loop);
        float combo = raptor.SwipeAudio.RoarSource.played.First(p => p.clip == RaptorPlugin.SwipeRoar).time;
        var swipes = raptor.SwipeAudio.Source.played;
        // The swipe combo's first swipe follows its roar by 0.3 to 0.35 s and the second by 0.533
        // to 0.58 s.
        Assert.InRange(swipes.First(p => p.clip == RaptorPlugin.SwipeOne).time - combo, 0.3f, 0.35f);
        Assert.InRange(swipes.First(p => p.clip == RaptorPlugin.SwipeTwo).time - combo, 0.533f, 0.58f);

        while (!raptor.isEnemyDead) raptor.HitEnemy(1, hitter, true, 1);
        // An extra hit on the dead raptor must not replay the death sound, which is asserted to
        // play once.
        raptor.HitEnemy(1, hitter, true, 1);
        EngineLoop.Run(1f);
        Assert.Single(AudioSource.allPlayed, p => p.clip == RaptorPlugin.Death);
        // Distinct cue names, in the order they first played, give the round's sound order from
        // idle to death.
        Assert.Equal(
            new[] { "Idle", "Squish", "Regurgitate", "Roar", "Pursuit", "SwipeRoar", "Death" },
            Cues(AudioSource.allPlayed).Distinct());
    }

    [Fact]
    public void IdleCallsComeEvery20To40sNeverTheSameTwice()
    {
        StartRound().transform.position = new Vector3(0f, 0f, -300f);
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        // 400 s of engine time; the second argument is passed to EngineLoop.Run as given.
        EngineLoop.Run(400f, 0.1f);
        var calls = raptor.IdleAudio.IdleSource.played;
        Assert.True(calls.Count >= 10, $"{calls.Count} idle calls");
        Assert.All(calls, p => Assert.Contains(p.clip, RaptorPlugin.IdleClips));
        // The 40.2 bound leaves 0.2 s over the 40 s named in the test.
        Assert.InRange(calls[0].time, 20f, 40.2f);
        for (int i = 1; i < calls.Count; i++)
        {
            Assert.InRange(calls[i].time - calls[i - 1].time, 20f, 40.2f);
            // Consecutive calls use different clip objects, so no call repeats the one before it.
            Assert.NotSame(calls[i - 1].clip, calls[i].clip);
        }
    }

    [Fact]
    public void RageRoarsOnceAndSilencesIdleCallsWhileItsPursuitLoops()
    {
        StartRound().transform.position = new Vector3(0f, 0f, -300f);
        // The hitter at z = -25 is off the swallow spot; the local player is 300 m away.
        var hitter = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, -25f));
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        // 15 s precedes the earliest idle call at 20 s, so no idle call comes before the rage.
        EngineLoop.Run(15f);
        raptor.HitEnemy(1, hitter, true, 1);
        EngineLoop.Run(5f);
        raptor.HitEnemy(1, hitter, true, 1);
        float rageEnd = 0f;
        // Steps up to 3000 frames, stopping as soon as the state leaves rage (index 0 or 1). Every
        // frame before that must have the pursuit loop playing.
        for (int frame = 0; frame < 3000 && rageEnd == 0f; frame++)
        {
            EngineLoop.Frame();
            Assert.True(raptor.CombatAudio.PursuitSource.isPlaying || raptor.currentBehaviourStateIndex is 0 or 1);
            if (raptor.currentBehaviourStateIndex is 0 or 1) rageEnd = Time.time;
        }
        // Rage ends between 55 and 70 s of engine time since the reset.
        Assert.InRange(rageEnd, 55f, 70f);
        Assert.False(raptor.CombatAudio.PursuitSource.isPlaying);
        Assert.Single(raptor.CombatAudio.RoarSource.played, p => p.clip == RaptorPlugin.RageRoar);

        hitter.transform.position = new Vector3(0f, 0f, 300f);
        EngineLoop.Run(41f);
        var calls = raptor.IdleAudio.IdleSource.played;
        // No idle call from the first hit until 20 s after rage ends; at least one comes after
        // that.
        Assert.DoesNotContain(calls, p => p.time > 15f && p.time < rageEnd + 20f);
        Assert.Contains(calls, p => p.time >= rageEnd + 20f);
    }

    [Fact]
    public void StomachSquishFollowsLivingPreyAndTheLoopOutlastsItWhileDigestedRemainsStay()
    {
        var victim = StartRound();
        victim.transform.position = new Vector3(0f, 0f, 10f);
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        var stomach = raptor.GetComponent<RaptorStomachAudio>();
        EngineLoop.Run(3f);
        Assert.True(raptor.Stomach.IsSwallowed(victim.playerClientId));
        Assert.True(stomach.SquishSource.isPlaying && stomach.AmbientSource.isPlaying);
        // Cuts health by 95 so the first digestion tick kills the captive.
        victim.DamagePlayer(95); // so the first digestion tick finishes the captive

        EngineLoop.Run(16f);
        Assert.True(victim.isPlayerDead);
        // The captive is dead, yet digested stages are still kept inside the raptor.
        Assert.True(raptor.Stomach.RetainedDigestedStages > 0);
        Assert.False(stomach.SquishSource.isPlaying);
        Assert.True(stomach.AmbientSource.isPlaying);
        // The squish stopped with the living prey. The ambience still plays and was started only
        // once, so it was not restarted.
        Assert.Single(stomach.AmbientSource.played);
    }

    /// <summary>The raptor's cues in the order they first played.</summary>
    private static IEnumerable<string> Cues(IEnumerable<AudioSource.PlayRecord> played)
    {
        // Maps each record to one cue name; plays of other clips yield nothing, and the idle list
        // is checked first.
        foreach (var p in played)
        {
            if (RaptorPlugin.IdleClips.Contains(p.clip)) yield return "Idle";
            else if (p.clip == RaptorPlugin.StomachSquish) yield return "Squish";
            else if (p.clip == RaptorPlugin.Regurgitate) yield return "Regurgitate";
            else if (p.clip == RaptorPlugin.RageRoar) yield return "Roar";
            else if (p.clip == RaptorPlugin.RagePursuit) yield return "Pursuit";
            else if (p.clip == RaptorPlugin.SwipeRoar) yield return "SwipeRoar";
            else if (p.clip == RaptorPlugin.Death) yield return "Death";
        }
    }

    private static Turret PlaceTurret(Vector3 position, Vector3 facing)
    {
        var body = new GameObject("Turret");
        body.transform.SetPositionAndRotation(position, Quaternion.LookRotation(facing));
        // The NetworkObject is added before the Turret and spawned after it, so the turret is on
        // the body when the network spawns it.
        var network = body.AddComponent<NetworkObject>();
        var turret = body.AddComponent<Turret>();
        network.Spawn();
        return turret;
    }

    /// <summary>
    /// Reads the private targetPlayerWithRotation field; null means no locked target.
    /// </summary>
    private static PlayerControllerB? TurretTarget(Turret turret) =>
        (PlayerControllerB?)typeof(Turret).GetField("targetPlayerWithRotation", Private)!.GetValue(turret);

    /// <summary>A snare flea looking along <paramref name="facing"/>, with its contact trigger.</summary>
    private static CentipedeAI PlaceFlea(Vector3 position, Vector3 facing)
    {
        // Tagged "Enemy" with no collider of its own; Touch supplies the other collider directly.
        var body = new GameObject("Flea") { tag = "Enemy" };
        body.transform.SetPositionAndRotation(position, Quaternion.LookRotation(facing));
        var flea = body.AddComponent<CentipedeAI>();
        body.AddComponent<EnemyAICollisionDetect>().mainScript = flea;
        return flea;
    }

    private static GiantKiwiAI PlaceSapsucker(Vector3 position)
    {
        // The trigger sphere is the collider the rival's contact test finds with
        // GetComponent<Collider>.
        var body = new GameObject("Sapsucker") { tag = "Enemy" };
        body.transform.position = position;
        body.AddComponent<SphereCollider>().isTrigger = true;
        var kiwi = body.AddComponent<GiantKiwiAI>();
        var detect = body.AddComponent<EnemyAICollisionDetect>();
        detect.mainScript = kiwi;
        // Lets this contact region react to enemy colliders, not just players.
        detect.canCollideWithEnemies = true;
        return kiwi;
    }

    /// <summary>The sapsucker turns on a threat, as its own threat sensing does.</summary>
    private static void Attack(GiantKiwiAI kiwi, Transform threat) =>
        typeof(GiantKiwiAI).GetMethod("ReactToThreatAttack", Private)!.Invoke(kiwi, new object[] { new Threat(threat), false });

    /// <summary>The engine's trigger message from a contact region.</summary>
    private static void Touch(EnemyAICollisionDetect detect, Collider other) =>
        typeof(EnemyAICollisionDetect).GetMethod("OnTriggerStay", Private)!.Invoke(detect, new object[] { other });

    /// <summary>Exceptions the engine logs while this lives.</summary>
    private sealed class ThrownExceptions : System.IDisposable
    {
        /// <summary>
        /// Only messages of type Exception are kept; warnings and errors are ignored.
        /// </summary>
        public readonly List<string> Messages = new();
        public ThrownExceptions() => Application.logMessageReceived += Record;
        /// <summary>
        /// Unhooking on dispose keeps a finished test from recording into later ones.
        /// </summary>
        public void Dispose() => Application.logMessageReceived -= Record;
        private void Record(string message, string stackTrace, LogType type)
        {
            if (type == LogType.Exception) Messages.Add(message);
        }
    }

    /// <summary>
    /// Fixed threat around a transform: the threat and look transforms are the same, and it never
    /// reports dead.
    /// </summary>
    private sealed class Threat(Transform transform) : IVisibleThreat
    {
        public Transform GetThreatTransform() => transform;
        public Transform GetThreatLookTransform() => transform;
        public bool IsThreatDead() => false;
    }
}
