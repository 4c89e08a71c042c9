/*
 * Simulates rounds in which a raptor's tongue takes gear a player holds, and checks each item's
 * effect. Weed killer cures an infected captive, and a haunted mask kills a captive who is later
 * released as a masked enemy. A jetpack makes the raptor fly and explode when it is hit or touched
 * in the air, a loaded shotgun fires from the mouth, and a stored zap gun blocks shovel hits.
 * Cadaver tests check that a captive bursting inside holds the standby bloom until regurgitation.
 * The static helpers build the scenes and set item fields the game's prefabs would carry, and
 * Offering plays the feeder's other client each frame, dropping the item once the tongue pulls.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

namespace LethalRaptor.Tests;

/// <summary>
/// J16 weed killer and the held Cadaver Bloom, J17 haunted mask, J18 jetpack, J19 loaded shotgun
/// and J20 zap gun: items a player holds, taken by the tongue in a round.
/// </summary>
public class GearJobTests : PluginTest
{
    [Fact]
    public void WeedKillerCuresAnInfectedCaptive()
    {
        var (feeder, captive, raptor, growth) = InfectedCaptive();

        var bottle = Hold<SprayPaintItem>(feeder, "Weed killer");
        // Setting this flag makes the spray item the cure; the plain spray paint test leaves it
        // off.
        bottle.isWeedKillerSprayBottle = true;
        // The third argument runs each step, keeping the feeder in front. Player 1's infection
        // must clear within 45 s, with the back flowers removed, the captive alive and the bottle
        // destroyed (Unity null).
        Assert.True(RunUntil(() => !growth.playerInfections[1].infected, 45f, () => StandInFront(feeder, raptor)));
        Assert.Null(growth.playerInfections[1].backFlowers);
        Assert.False(captive.isPlayerDead);
        Assert.True(bottle == null);
    }

    [Fact]
    public void CaptiveBurstingIntoABloomKeepsItInsideUntilRegurgitated()
    {
        var victim = StartRound();
        // The hitter waits 40 m off while the victim, put 10 m in front, is swallowed.
        var hitter = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, 40f));
        var raptor = RaptorBefore(victim);
        // The bloom spawns 30 m behind the origin as the standby one the burst should use.
        var growth = Spawn<CadaverGrowthAI>("CadaverGrowth");
        var bloom = Spawn<CadaverBloomAI>("CadaverBloom", new Vector3(0f, 0f, -30f));
        EngineLoop.Frame();
        growth.InfectPlayer(victim);
        Assert.True(RunUntil(() => raptor.Stomach.IsSwallowed(0), 5f));

        // With player 0's meters at the brink, the burst comes while the victim is inside.
        NearBurst(growth, 0);
        Assert.True(RunUntil(() => victim.isPlayerDead, 2f));
        // Half a second after death the bloom is held in its special animation and not moved to
        // the victim.
        EngineLoop.Run(0.5f);
        Assert.True(bloom.inSpecialAnimation);
        Assert.Equal(new Vector3(0f, 0f, -30f), bloom.transform.position);

        // The hit brings regurgitation: the bloom leaves the animation, burst, and lies on the
        // floor ahead of the raptor.
        raptor.HitEnemy(1, hitter, true, 1);
        Assert.True(RunUntil(() => !bloom.inSpecialAnimation, 3f));
        Assert.True(bloom.hasBurst);
        AssertOnFloorAhead(bloom.transform.position, raptor, 1.5f);
    }

    [Fact]
    public void HauntedMaskKillsTheCaptiveAndTheNextRegurgitationReleasesAMasked()
    {
        var (victim, feeder, raptor) = VictimInsideAndFeeder();

        var mask = HoldMask(feeder);
        // The mask counts as taken once destroyed; the victim dies only after that, within 5.5 s,
        // with no masked enemy spawned yet.
        Assert.True(RunUntil(() => mask == null, 45f, Offering(feeder, raptor)));
        Assert.False(victim.isPlayerDead);
        Assert.True(RunUntil(() => victim.isPlayerDead, 5.5f));
        Assert.Null(Object.FindObjectOfType<MaskedPlayerEnemy>());

        // Regurgitation after the hit releases a masked enemy that mimics the victim, on the floor
        // ahead.
        raptor.HitEnemy(1, feeder, true, 1);
        Assert.True(RunUntil(() => Object.FindObjectOfType<MaskedPlayerEnemy>() != null, 3f));
        var masked = Object.FindObjectOfType<MaskedPlayerEnemy>();
        Assert.Same(victim, masked.mimickingPlayer);
        AssertOnFloorAhead(masked.transform.position, raptor, 1.5f);
    }

    [Fact]
    public void JetpackFliesAndBlowsUpWhenHitInTheAir()
    {
        var hitter = StartRound();
        var bystander = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, 60f));
        var raptor = RaptorBefore(hitter);
        // A landmine about 85 m off supplies the detonation clips. Each is 4410 samples at 44100
        // Hz, 0.1 s mono, and the blast is expected to play mineDetonate.
        var mine = new GameObject("Landmine").AddComponent<Landmine>();
        mine.transform.position = new Vector3(60f, 0f, -60f);
        mine.mineDetonate = AudioClip.Create("MineDetonate", 4410, 1, 44100, false);
        mine.mineDetonateFar = AudioClip.Create("MineDetonateFar", 4410, 1, 44100, false);
        var jetpack = HoldJetpack(hitter, 0.5f);
        // The raptor must fly within 5 s, with the jetpack destroyed and both intro clips played.
        Assert.True(RunUntil(() => raptor.JetpackFlight.IsFlying, 5f));
        Assert.True(jetpack == null);
        Assert.Contains(AudioSource.allPlayed, p => p.clip == RaptorPlugin.JetpackFlameIntro);
        Assert.Contains(AudioSource.allPlayed, p => p.clip == RaptorPlugin.JetpackIntro);

        // A hit from 3 m in the air kills the hitter by Blast at once, spares the bystander 60 m
        // away, and removes the raptor within 2.5 s.
        hitter.transform.position = raptor.transform.position + Vector3.right * 3f;
        raptor.HitEnemy(1, hitter, true, 1);
        Assert.True(hitter.isPlayerDead);
        Assert.Equal(CauseOfDeath.Blast, hitter.causeOfDeath);
        Assert.False(bystander.isPlayerDead);
        Assert.Contains(AudioSource.allPlayed, p => p.clip == mine.mineDetonate);
        EngineLoop.Run(2.5f);
        Assert.True(raptor == null);
    }

    [Fact]
    public void LoadedShotgunFiresFromTheMouthAndGetsItsSafetyBack()
    {
        var player = StartRound();
        var raptor = RaptorBefore(player);
        var gun = HoldShotgun(player);
        // The shotgun is stored with its safety on.
        Assert.True(RunUntil(() => raptor.ItemEating.IsStored(gun.NetworkObjectId), 5f));
        Assert.True(gun.safetyOn);

        // Damage to the player within 45 s shows a shot. One shell is left, and the blast clip
        // played from a source other than the gun's own, within 2 m of the mouth point.
        Assert.True(RunUntil(() => player.health < 100, 45f, () => StandInFront(player, raptor)));
        Assert.Equal(1, gun.shellsLoaded);
        var shot = AudioSource.allPlayed.Last(p => p.clip == gun.gunShootSFX[0]);
        Assert.NotSame(gun.gunShootAudio, shot.source);
        Assert.True(Vector3.Distance(shot.source.transform.position, raptor.FeedItemMouthPoint) < 2f);

        // After the hit the gun comes out within 3.5 s with the safety off.
        raptor.HitEnemy(1, player, true, 1);
        Assert.True(RunUntil(() => !raptor.ItemEating.IsStored(gun.NetworkObjectId), 3.5f));
        Assert.False(gun.safetyOn);
    }

    [Fact]
    public void StoredZapGunBlocksAShovelAndDisarmsTheAttacker()
    {
        var player = StartRound();
        var raptor = RaptorBefore(player);
        var zapGun = Hold<PatcherTool>(player, "Zap gun");
        Assert.True(RunUntil(() => raptor.ItemEating.IsStored(zapGun.NetworkObjectId), 5f));

        // The player switches to a shovel before hitting. The stored zap gun blocks it: HP is
        // unchanged, there is no rage, the shovel is knocked from the player's hands, and the arc
        // object and snap sound appear.
        var shovel = Hold<Shovel>(player, "Shovel");
        int health = raptor.enemyHP;
        raptor.HitEnemy(1, player, true, 1);
        EngineLoop.Run(0.1f);
        Assert.Equal(health, raptor.enemyHP);
        Assert.False(raptor.IsRaging);
        Assert.Null(player.currentlyHeldObjectServer);
        Assert.False(shovel.isHeld);
        Assert.NotNull(GameObject.Find("LethalRaptor_ZapShield_BrightArcBurst"));
        Assert.Contains(AudioSource.allPlayed, p => p.clip != null && p.clip.name == "LethalRaptor_ZapShield_ImpactSnap");
    }

    [Fact]
    public void PlainSprayPaintIsStoredAndCuresNothing()
    {
        var (feeder, _, raptor, growth) = InfectedCaptive();

        var can = Hold<SprayPaintItem>(feeder, "Spray paint");
        // A spray can without the weed-killer flag is only stored; a second later player 1 is
        // still infected and still inside.
        Assert.True(RunUntil(() => raptor.ItemEating.IsStored(can.NetworkObjectId), 45f, () => StandInFront(feeder, raptor)));
        EngineLoop.Run(1f);
        Assert.True(growth.playerInfections[1].infected);
        Assert.True(raptor.Stomach.IsSwallowed(1));
    }

    [Fact]
    public void InfectedCaptiveDigestedToDeathHasItsBloomHeld()
    {
        var victim = StartRound();
        var raptor = RaptorBefore(victim);
        var growth = Spawn<CadaverGrowthAI>("CadaverGrowth");
        var bloom = Spawn<CadaverBloomAI>("CadaverBloom", new Vector3(0f, 0f, -30f));
        EngineLoop.Frame();
        // With setBloomOnDeath, health 5 lets digestion kill the victim within 16 s. The standby
        // bloom is then burst and held, and containment counts one ready.
        growth.InfectPlayer(victim, setBloomOnDeath: true);
        Assert.True(RunUntil(() => raptor.Stomach.IsSwallowed(0), 5f));
        victim.health = 5;
        Assert.True(RunUntil(() => victim.isPlayerDead, 16f));
        EngineLoop.Run(0.5f);
        Assert.True(bloom.hasBurst && bloom.inSpecialAnimation);
        Assert.Equal(1, raptor.CadaverContainment.ReadyCount);
    }

    [Fact]
    public void InfectedPlayerOutsideTheRaptorBurstsAsTheGameDoes()
    {
        var player = StartRound();
        ExampleHost.SpawnRaptor(Vector3.zero);
        var growth = Spawn<CadaverGrowthAI>("CadaverGrowth");
        var bloom = Spawn<CadaverBloomAI>("CadaverBloom", new Vector3(0f, 0f, -30f));
        EngineLoop.Frame();
        growth.InfectPlayer(player);
        // Outside any raptor the burst runs as in the game: the bloom is not held and sits at the
        // dead player's position.
        NearBurst(growth, 0);
        Assert.True(RunUntil(() => player.isPlayerDead, 2f));
        Assert.True(bloom.hasBurst && !bloom.inSpecialAnimation);
        Assert.Equal(player.transform.position, bloom.transform.position);
    }

    [Fact]
    public void BurstWithNoStandbyBloomHoldsTheNextOneToAppear()
    {
        var victim = StartRound();
        var raptor = RaptorBefore(victim);
        var growth = Spawn<CadaverGrowthAI>("CadaverGrowth");
        EngineLoop.Frame();
        growth.InfectPlayer(victim);
        Assert.True(RunUntil(() => raptor.Stomach.IsSwallowed(0), 5f));
        NearBurst(growth, 0);
        Assert.True(RunUntil(() => victim.isPlayerDead, 2f));
        // With no bloom to hold, a warning is logged. The next bloom to spawn is burst and held
        // where it appeared, within 1.5 s.
        Assert.Contains(Logged(LogLevel.Warning), l => l.StartsWith("[Cadaver] no standby Bloom available"));

        var bloom = Spawn<CadaverBloomAI>("CadaverBloom", new Vector3(0f, 0f, -30f));
        Assert.True(RunUntil(() => bloom.hasBurst, 1.5f));
        Assert.True(bloom.inSpecialAnimation);
        Assert.Equal(new Vector3(0f, 0f, -30f), bloom.transform.position);
    }

    [Fact]
    public void MaskWithoutALivingCaptiveIsOnlyStored()
    {
        var player = StartRound();
        var raptor = RaptorBefore(player);
        var mask = HoldMask(player);
        // Without a living captive the mask is only stored: 6 s later the player lives and no
        // masked enemy exists.
        Assert.True(RunUntil(() => raptor.ItemEating.IsStored(mask.NetworkObjectId), 5f));
        EngineLoop.Run(6f);
        Assert.False(player.isPlayerDead);
        Assert.Null(Object.FindObjectOfType<MaskedPlayerEnemy>());
    }

    [Fact]
    public void CaptiveRegurgitatedWithinFiveSecondsEscapesTheMask()
    {
        var (victim, feeder, raptor) = VictimInsideAndFeeder();
        var mask = HoldMask(feeder);
        Assert.True(RunUntil(() => mask == null, 45f, Offering(feeder, raptor)));

        // The hit brings the victim out within 3 s. Moved 40 m behind, they survive the next 4 s,
        // and a cancel warning is logged.
        raptor.HitEnemy(1, feeder, true, 1);
        Assert.True(RunUntil(() => !raptor.Stomach.IsSwallowed(0), 3f));
        victim.transform.position = new Vector3(0f, 0f, -40f);
        EngineLoop.Run(4f);
        Assert.False(victim.isPlayerDead);
        Assert.Contains(Logged(LogLevel.Warning), l => l.StartsWith("[MaskCorruption] canceled"));
    }

    [Fact]
    public void MaskDeathOfAnInfectedCaptiveLeavesTheBloomOut()
    {
        var victim = StartRound();
        var feeder = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, 40f));
        var raptor = RaptorBefore(victim);
        var growth = Spawn<CadaverGrowthAI>("CadaverGrowth");
        var bloom = Spawn<CadaverBloomAI>("CadaverBloom", new Vector3(0f, 0f, -30f));
        EngineLoop.Frame();
        growth.InfectPlayer(victim, setBloomOnDeath: true);
        Assert.True(RunUntil(() => raptor.Stomach.IsSwallowed(0), 5f));
        var mask = HoldMask(feeder);
        Assert.True(RunUntil(() => mask == null, 45f, Offering(feeder, raptor)));
        // Here the mask kills an infected captive: 1.5 s later the bloom has not burst, the
        // infection is cleared and no bloom is held.
        Assert.True(RunUntil(() => victim.isPlayerDead, 5.5f));
        EngineLoop.Run(1.5f);
        Assert.False(bloom.hasBurst);
        Assert.False(growth.playerInfections[0].infected);
        Assert.Equal(0, raptor.CadaverContainment.ReadyCount);
    }

    [Fact]
    public void JetpackGulpKillsTheCaptives()
    {
        var (victim, feeder, raptor) = VictimInsideAndFeeder();
        var jetpack = HoldJetpack(feeder, 0.5f);
        // Gulping the jetpack kills the captive at once, and flight starts within 2 s.
        Assert.True(RunUntil(() => jetpack == null, 45f, Offering(feeder, raptor)));
        Assert.True(victim.isPlayerDead);
        Assert.True(RunUntil(() => raptor.JetpackFlight.IsFlying, 2f));
    }

    [Fact]
    public void TouchInTheAirBlowsItUpToo()
    {
        var player = StartRound();
        var raptor = RaptorBefore(player);
        HoldJetpack(player, 0.5f);
        Assert.True(RunUntil(() => raptor.JetpackFlight.IsFlying, 5f));
        var torso = raptor.transform.Find("Hitbox_Torso");
        // Each step puts the player 1 m under the torso hitbox, and contact in the air must kill
        // them by Blast within 1 s.
        Assert.True(RunUntil(() => player.isPlayerDead, 1f, () => player.transform.position = torso.position + Vector3.down));
        Assert.Equal(CauseOfDeath.Blast, player.causeOfDeath);
    }

    [Fact]
    public void SpentJetpackLandsAndHitsNoLongerDetonate()
    {
        var player = StartRound();
        var raptor = RaptorBefore(player);
        // With a charge of 0.02 the flight ends within 3 s. A hit then costs 1 HP and starts rage,
        // with no blast.
        HoldJetpack(player, 0.02f);
        Assert.True(RunUntil(() => raptor.JetpackFlight.IsFlying, 5f));
        Assert.True(RunUntil(() => !raptor.JetpackFlight.Active, 3f));
        int health = raptor.enemyHP;
        player.transform.position = raptor.transform.position + Vector3.right * 3f;
        raptor.HitEnemy(1, player, true, 1);
        EngineLoop.Frame();
        Assert.False(player.isPlayerDead);
        Assert.Equal(health - 1, raptor.enemyHP);
        Assert.True(raptor.IsRaging);
    }

    [Fact]
    public void EmptyShotgunIsCarriedButNeverFired()
    {
        var player = StartRound();
        var raptor = RaptorBefore(player);
        var gun = HoldShotgun(player);
        // The gun is unloaded before the take: the player is swallowed at health 100, and the
        // blast clip is never played.
        gun.shellsLoaded = 0;
        Assert.True(RunUntil(() => raptor.ItemEating.IsStored(gun.NetworkObjectId), 5f));
        Assert.True(RunUntil(() => raptor.Stomach.IsSwallowed(0), 45f, () => StandInFront(player, raptor)));
        Assert.Equal(100, player.health);
        Assert.DoesNotContain(AudioSource.allPlayed, p => p.clip == gun.gunShootSFX[0]);
    }

    [Fact]
    public void ZapGunLetsHitsOtherThanAShovelsThrough()
    {
        var player = StartRound();
        var raptor = RaptorBefore(player);
        var zapGun = Hold<PatcherTool>(player, "Zap gun");
        Assert.True(RunUntil(() => raptor.ItemEating.IsStored(zapGun.NetworkObjectId), 5f));
        var knife = Hold<GrabbableObject>(player, "Kitchen knife");
        int health = raptor.enemyHP;
        // Passed 5 as the last argument, this knife hit goes through: HP drops by 1 and the knife
        // stays held.
        raptor.HitEnemy(1, player, true, 5);
        EngineLoop.Run(0.1f);
        Assert.Equal(health - 1, raptor.enemyHP);
        Assert.Same(knife, player.currentlyHeldObjectServer);
    }

    /// <summary>A raptor spawned at the origin, the player standing 10 m in front of it.</summary>
    static RaptorAI RaptorBefore(PlayerControllerB player)
    {
        player.transform.position = new Vector3(0f, 0f, 10f);
        return ExampleHost.SpawnRaptor(Vector3.zero);
    }

    /// <summary>The host's player swallowed by a raptor, and a second player 40 m away to feed it.</summary>
    static (PlayerControllerB, PlayerControllerB, RaptorAI) VictimInsideAndFeeder()
    {
        var victim = StartRound();
        var feeder = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, 40f));
        var raptor = RaptorBefore(victim);
        // Waits until player 0, the host's, is swallowed, leaving the feeder 40 m away to offer
        // items.
        Assert.True(RunUntil(() => raptor.Stomach.IsSwallowed(0), 5f));
        return (victim, feeder, raptor);
    }

    /// <summary>
    /// The host's player left to feed a raptor that has swallowed a second player, infected by a
    /// Cadaver growth.
    /// </summary>
    static (PlayerControllerB, PlayerControllerB, RaptorAI, CadaverGrowthAI) InfectedCaptive()
    {
        var feeder = StartRound();
        // The captive is player 1, put 10 m in front, and must be swallowed within 5 s of being
        // infected.
        var captive = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, 10f));
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        var growth = Spawn<CadaverGrowthAI>("CadaverGrowth");
        EngineLoop.Frame();
        growth.InfectPlayer(captive);
        Assert.True(RunUntil(() => raptor.Stomach.IsSwallowed(1), 5f));
        return (feeder, captive, raptor, growth);
    }

    /// <summary>The player's infection has run its course: the burst comes within the second.</summary>
    static void NearBurst(CadaverGrowthAI growth, int player)
    {
        // A full infection meter and a burst meter of 0.96 leave only the last stretch before the
        // burst.
        growth.playerInfections[player].infectionMeter = 1f;
        growth.playerInfections[player].burstMeter = 0.96f;
    }

    /// <summary>What the feeder on another client does each frame: stand in front and let go when the tongue pulls.</summary>
    static Action Offering(PlayerControllerB feeder, RaptorAI raptor) =>
        () => { StandInFront(feeder, raptor); LetGoWhenTongueTakes(feeder, raptor); };

    /// <summary>
    /// A player on another client lets go of the held item when the tongue pulls it, as that
    /// client's own copy of the plug-in makes it (only the host's player is local here).
    /// </summary>
    static void LetGoWhenTongueTakes(PlayerControllerB player, RaptorAI raptor)
    {
        // Drops only when the snapshot shows the tongue on this player's held item at Pulling or a
        // later phase and the hands still hold something; the >= check depends on the enum order
        // of the phases.
        var shot = raptor.TongueAttack.Snapshot;
        if (shot.Contact == TongueContact.HeldItem && shot.PlayerId == player.playerClientId &&
            shot.Phase >= TonguePhase.Pulling && player.currentlyHeldObjectServer != null)
            player.DiscardHeldObject(false, null, Vector3.zero, true);
    }

    static HauntedMaskItem HoldMask(PlayerControllerB player)
    {
        var mask = Hold<HauntedMaskItem>(player, "Comedy");
        // Sets the mask type id and a registered mimic enemy type whose prefab holds
        // MaskedPlayerEnemy.
        mask.maskTypeId = 4;
        mask.mimicEnemy = EnemyTypeOf<MaskedPlayerEnemy>("Masked");
        return mask;
    }

    static JetpackItem HoldJetpack(PlayerControllerB player, float charge)
    {
        var jetpack = Hold<JetpackItem>(player, "Jetpack");
        // Battery usage is fixed at 60 before the given charge is inserted; the tests pass 0.5, or
        // 0.02 for a flight that ends within 3 s.
        jetpack.itemProperties.batteryUsage = 60f;
        jetpack.insertedBattery = new Battery(false, charge);
        return jetpack;
    }

    /// <summary>An enemy type the game registers, its prefab holding the given enemy.</summary>
    static EnemyType EnemyTypeOf<T>(string name) where T : EnemyAI
    {
        var type = ScriptableObject.CreateInstance<EnemyType>();
        type.enemyName = name;
        // The prefab comes from LethalLib's network prefab helper, and the added enemy component
        // points back to this type.
        type.enemyPrefab = LethalLib.Modules.NetworkPrefabs.CreateNetworkPrefab(name);
        type.enemyPrefab.AddComponent<T>().enemyType = type;
        return type;
    }

    /// <summary>A loaded shotgun with its ray point, shot sound and muzzle flash, as the game's prefab has.</summary>
    static ShotgunItem HoldShotgun(PlayerControllerB player)
    {
        var gun = Hold<ShotgunItem>(player, "Shotgun");
        // The ray point is a child of the gun and the flash a child of the ray point; the shot
        // clip is 4410 samples at 44100 Hz, 0.1 s.
        var muzzle = new GameObject("ShotgunRayPoint");
        muzzle.transform.SetParent(gun.transform, false);
        gun.shotgunRayPoint = muzzle.transform;
        gun.gunShootAudio = gun.gameObject.AddComponent<AudioSource>();
        gun.gunShootSFX = [AudioClip.Create("ShotgunBlast", 4410, 1, 44100, false)];
        var flash = new GameObject("GunShootParticle");
        flash.transform.SetParent(muzzle.transform, false);
        gun.gunShootParticle = flash.AddComponent<ParticleSystem>();
        return gun;
    }
}
