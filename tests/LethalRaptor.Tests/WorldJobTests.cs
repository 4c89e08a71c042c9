/*
 * Tests the raptor against doors, the ship teleporter and the cruiser. Each scene is built from
 * the static helpers at the end: networked doors, other enemies, a teleporter with its radar
 * screen, and cruisers with cab and bed regions. The raptor is provoked by a player's HitEnemy
 * (rage), by the game's own calls such as TriggerAnimationNonPlayer and
 * PressTeleportButtonOnLocalClient, and by running EngineLoop for set spans of time. Results are
 * read through the RaptorBrokenDoorMarker component, custom messages sent to remote clients, log
 * lines and stomach or cruiser state. The UnityEngine.Random seed set in the constructor, and set
 * again before every teleporter press, makes outcomes repeat. OutdoorRaptorHolding chains a
 * swallow and a teleport to get the raptor outdoors, which the cruiser tests need.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace LethalRaptor.Tests;

/// <summary>
/// J25 doors, J26 ship teleporter and J27 cruiser: the raptor against the world's objects, driven by
/// a player's shovel hit, the game's own door and teleporter calls, and time passing.
/// </summary>
public class WorldJobTests : PluginTest
{
    // The stand-in's Random is seeded from the clock; a fixed seed makes every round here replay alike.
    public WorldJobTests() => UnityEngine.Random.InitState(1);

    // J25 -----------------------------------------------------------------------------------

    [Fact]
    public void RagingRaptorSmashesAClosedDoorForEveryoneAndForLateJoiners()
    {
        var player = StartRound();
        var network = NetworkManager.Singleton;
        // This client connects before the smash, so it must get the live door message rather than
        // a replay.
        ulong early = network.ConnectRemoteClient();
        // The door stands 8 m along +z, and the player is placed at 14 m, so the raging raptor's
        // path from the origin to the player crosses the door.
        var door = Door(new Vector3(0f, 0f, 8f));
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        player.transform.position = new Vector3(0f, 0f, 14f);
        // One frame lets the newly spawned objects start up before the hit.
        EngineLoop.Frame();

        raptor.HitEnemy(1, player, true, 1);
        // RunUntil reports whether the condition became true within 6 s of engine time.
        Assert.True(RunUntil(() => Smashed(door), 6f));
        Assert.True(door.GetComponent<AnimatedObjectTrigger>().boolValue);
        // The true flag includes inactive children, so no collider or renderer of the door may
        // stay enabled.
        Assert.All(door.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
        Assert.All(door.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
        var debris = GameObject.Find("Raptor_Door_Detached_Debris");
        Assert.NotNull(debris);
        EngineLoop.Run(0.3f);
        // The raptor comes from the origin, so 0.3 s later the debris must have flown more than
        // half a metre past the door along +z.
        Assert.True(debris.transform.position.z > door.transform.position.z + 0.5f);
        EngineLoop.Run(2.6f);
        // Unity's overloaded == treats a destroyed object as null, so this checks that the debris
        // is gone by about 2.9 s.
        Assert.True(debris == null);

        var sent = network.CustomMessagingManager.SentToRemoteClients;
        // The channel carries the raptor's network id, so each raptor has its own door messages.
        string channel = "LethalRaptor.Doors.v2." + raptor.NetworkObjectId;
        // Operation 2 is what the host sends to clients already connected when a door breaks.
        Assert.Contains(sent, m => m.ClientId == early && m.Name == channel && DoorPacket(m.Payload, 2, door));
        // A late joiner's copy of the raptor asks the host for the doors broken before it came
        // (protocol 2, operation Sync 3, no door); the host replays each one (Replay 4).
        ulong late = network.ConnectRemoteClient();
        // The length matches DoorPacket's 22 bytes, and the remaining twenty bytes stay zero.
        var sync = new byte[22];
        sync[0] = 2; sync[1] = 3;
        network.CustomMessagingManager.DeliverFromClient(late, channel, sync);
        Assert.Contains(sent, m => m.ClientId == late && m.Name == channel && DoorPacket(m.Payload, 4, door));
    }

    [Fact]
    public void CalmContactOpensDoorsTheGamesWayOnlyRageSmashesAndALeaflessDoorIsStillCleared()
    {
        var player = StartRound();
        // The unlocked door stands 2 m behind the raptor. The locked door 2 m to its side has a
        // leaf named DoorFrame, which makes it frame-only.
        var open = Door(new Vector3(0f, 0f, -2f));
        var locked = Door(new Vector3(2f, 0f, 0f), locked: true, leaf: "DoorFrame");
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        // Calm contact for 1.5 s opens the unlocked door through its AnimatedObjectTrigger. It
        // leaves the locked door shut, and neither door gets marked.
        EngineLoop.Run(1.5f);
        Assert.True(open.GetComponent<AnimatedObjectTrigger>().boolValue);
        Assert.False(Smashed(open) || Smashed(locked));
        Assert.False(locked.GetComponent<AnimatedObjectTrigger>().boolValue);
        Assert.Null(GameObject.Find("Raptor_Door_Detached_Debris"));

        // Once rage starts, the locked door is smashed within 0.3 s, while the door that is
        // already open is left alone.
        raptor.HitEnemy(1, player, true, 1);
        EngineLoop.Run(0.3f);
        Assert.True(Smashed(locked));
        Assert.False(Smashed(open));
        Assert.Null(GameObject.Find("Raptor_Door_Detached_Debris"));
        // The frame-only door yields no debris, only a warning, yet its colliders are still
        // disabled so the way is cleared.
        Assert.Contains(Logged(LogLevel.Warning), l => l.StartsWith("[DoorBreak] no renderable debris for door " + locked.NetworkObjectId));
        Assert.All(locked.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
    }

    [Fact]
    public void TheGamesEnemyDoorOpeningNearARagingRaptorBecomesTheSmash()
    {
        var player = StartRound();
        // The near and far doors get a narrow 1 × 3 × 0.6 trigger instead of the default 2.5 × 3 ×
        // 2, so the raptor's own body does not reach them.
        var near = Door(new Vector3(-1.5f, 0f, -2.5f), trigger: new Vector3(1f, 3f, 0.6f));
        var animated = Door(new Vector3(2f, 0f, -2f), trigger: new Vector3(1f, 3f, 0.6f));
        var far = Door(new Vector3(0f, 0f, -9f), trigger: new Vector3(1f, 3f, 0.6f));
        // This door keeps the wide default trigger about 2.2 m from the origin, close enough for
        // the raptor's collider: source=native-collider.
        var touching = Door(new Vector3(-2f, 0f, -1f), locked: true);
        // The locker is an AnimatedObjectTrigger with no DoorLock. It shows that triggers which
        // are not doors are left alone.
        var locker = new GameObject("Locker").AddComponent<AnimatedObjectTrigger>();
        locker.transform.position = new Vector3(0f, 0f, -5f);
        // The enemies placed at the near and far doors make the game open those doors by enemy
        // contact.
        OtherEnemy(near.transform.position);
        OtherEnemy(far.transform.position);
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        EngineLoop.Frame();

        raptor.HitEnemy(1, player, true, 1);
        // After 0.1 s only the touching door is smashed. The near door's contact opening has not
        // yet turned into a smash.
        EngineLoop.Run(0.1f);
        Assert.True(Smashed(touching));
        Assert.Contains(Logged(LogLevel.Info), l => l.Contains($"broke door={touching.NetworkObjectId}, source=native-collider, mode=rage"));
        Assert.False(Smashed(near));
        // By 1.3 s the game's contact opening of the near door has become a smash
        // (native-contact). The far door, 9 m away, just opens as usual.
        EngineLoop.Run(1.2f);
        Assert.True(Smashed(near));
        Assert.Contains(Logged(LogLevel.Info), l => l.Contains($"broke door={near.NetworkObjectId}, source=native-contact, mode=rage"));
        Assert.True(far.GetComponent<AnimatedObjectTrigger>().boolValue);
        Assert.False(Smashed(far));

        // A direct non-player open of a door while the raptor rages becomes a smash. The same call
        // on the locker only toggles its boolValue.
        animated.GetComponent<AnimatedObjectTrigger>().TriggerAnimationNonPlayer(false, true, false);
        Assert.True(Smashed(animated));
        locker.TriggerAnimationNonPlayer(false, true, false);
        Assert.True(locker.boolValue);
    }

    [Fact]
    public void FlyingRaptorSmashesLockedDoorsOnItsWay()
    {
        var player = StartRound();
        // A ring of locked doors, each facing the raptor in the middle.
        var doors = Enumerable.Range(0, 6).Select(i => Door(new Vector3(Mathf.Cos(i * 1.047f) * 12f, 0f, Mathf.Sin(i * 1.047f) * 12f), locked: true, trigger: new Vector3(0.4f, 3f, 0.4f))).ToArray();
        foreach (var ringDoor in doors) ringDoor.transform.rotation = Quaternion.LookRotation(-ringDoor.transform.position);
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        // The player waits 10 m out on +z, inside the ring.
        player.transform.position = new Vector3(0f, 0f, 10f);
        var jetpack = Hold<JetpackItem>(player, "Jetpack");
        // A full battery with battery use switched on lets the held jetpack actually fly.
        jetpack.itemProperties.requiresBattery = true;
        jetpack.itemProperties.batteryUsage = 30f;
        jetpack.insertedBattery = new Battery(false, 1f);

        // The result is not asserted here, because the checks below state what must hold.
        RunUntil(() => doors.Any(Smashed), 6f);
        Assert.True(raptor.IsJetpackFlying);
        // Exactly one door may break, and the log must credit flight by proximity-contact.
        var door = Assert.Single(doors, Smashed);
        Assert.Contains(Logged(LogLevel.Info), l => l.Contains($"broke door={door.NetworkObjectId}, source=proximity-contact, mode=flight"));
    }

    // J26 -----------------------------------------------------------------------------------

    // Reseeded just before the press, the stand-in's Random makes the decision's Range(0, 4) draw
    // fall on a player outcome (seed 2) or on the raptor outcome (seed 4).
    [Theory]
    [InlineData(2, false)]
    [InlineData(4, true)]
    public void TeleporterBeamsTheSwallowedPlayerOutOrTheRaptorWithThePlayerToTheShip(int seed, bool raptorBeamed)
    {
        var player = StartRound();
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        // The pad lies 60 m behind the origin on -z, so the checks can tell a beamed body from one
        // left in place.
        var pad = new Vector3(0f, 0f, -60f);
        var teleporter = Teleporter(pad);
        SwallowInFront(raptor, player);

        // The radar screen's target decides whom the teleporter beams.
        StartOfRound.Instance.mapScreen.targetedPlayer = player;
        UnityEngine.Random.InitState(seed);
        teleporter.PressTeleportButtonOnLocalClient();
        EngineLoop.Run(1f);
        // One second after the press, a light with blue above 0.99, red below 0.2 and green above
        // 0.5 is lit inside the raptor (see BellyBeamOn).
        Assert.True(BellyBeamOn(raptor));
        // By 3.4 s the beam is finished and its light is off.
        EngineLoop.Run(2.4f);

        Assert.False(BellyBeamOn(raptor));
        // In the raptor outcome the player stays swallowed while the raptor reaches the pad
        // outdoors. In the other outcome the freed player stands on the pad inside the ship room.
        Assert.Equal(raptorBeamed, raptor.Stomach.IsSwallowed(player.playerClientId));
        Assert.Equal(raptorBeamed, raptor.isOutside);
        Assert.Equal(raptorBeamed, Vector3.Distance(raptor.transform.position, pad) < 1f);
        Assert.Equal(!raptorBeamed, Vector3.Distance(player.transform.position, pad) < 0.1f);
        Assert.Equal(!raptorBeamed, player.isInHangarShipRoom);
    }

    [Fact]
    public void TeleporterAimedAtAFreePlayerBeamsAsUsualAndLeavesTheRaptorAlone()
    {
        var captive = StartRound();
        // This free player stands 30 m away and is not swallowed.
        var free = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, -30f));
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        var pad = new Vector3(0f, 0f, -60f);
        var teleporter = Teleporter(pad);
        SwallowInFront(raptor, captive);

        StartOfRound.Instance.mapScreen.targetedPlayer = free;
        // Seed 4 gives the raptor outcome when the swallowed player is targeted, so a raptor that
        // stays put shows the beam ignored it.
        UnityEngine.Random.InitState(4);
        teleporter.PressTeleportButtonOnLocalClient();
        EngineLoop.Run(1f);
        Assert.False(BellyBeamOn(raptor));
        EngineLoop.Run(2.4f);
        Assert.True(Vector3.Distance(free.transform.position, pad) < 0.1f);
        Assert.True(raptor.Stomach.IsSwallowed(captive.playerClientId));
        Assert.False(raptor.isOutside);
        Assert.True(raptor.transform.position.magnitude < 5f);
    }

    // J27 -----------------------------------------------------------------------------------

    [Fact]
    public void OutdoorRaptorStalksACruiserSwallowsItWithRidersAndCargoAndRestsInTheTruckPose()
    {
        var driver = StartRound();
        // The victim is swallowed by OutdoorRaptorHolding to carry the raptor outside.
        var victim = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, 10f));
        // The rider starts beside the cruiser at -69 m, 9 m beyond the -60 m pad where the raptor
        // arrives.
        var rider = ExampleHost.AddPlayer(2, new Vector3(0f, 0f, -70f));
        var car = Cruiser(new Vector3(0f, 0f, -69f));
        // Seat only moves a player and marks them outdoors. The driver's offset lies inside the
        // cab trigger, which spans z from -0.1 to 1.7.
        Seat(driver, car, new Vector3(-0.6f, 0.2f, 0.8f));
        // These two fields make the first player the cruiser's driver, and swallowing must clear
        // currentDriver again.
        car.currentDriver = driver;
        car.localPlayerInControl = true;
        Seat(rider, car, new Vector3(0f, 0.5f, -1.5f));
        // The crate lies inside the bed's drop trigger (z from -2.6 to -0.4, x from -1 to 1). The
        // roadside crate lies 4 m outside it and must not be eaten.
        var crate = Loose(car.transform.position + new Vector3(0.4f, 1f, -1.2f));
        var roadside = Loose(car.transform.position + new Vector3(4f, 0f, 0f));
        var raptor = OutdoorRaptorHolding(victim);

        // The raptor starts at the pad near z -60 and the cruiser stands at -69, so pursuit shows
        // as z falling.
        float start = raptor.transform.position.z;
        EngineLoop.Run(1.2f);
        Assert.True(raptor.Cruiser.IsPursuing);
        Assert.True(raptor.transform.position.z < start - 0.3f);
        Assert.True(RunUntil(() => raptor.IsTruckResting, 10f));
        Assert.True(raptor.Stomach.IsSwallowed(driver.playerClientId) && raptor.Stomach.IsSwallowed(rider.playerClientId));
        Assert.Null(car.currentDriver);
        Assert.True(raptor.ItemEating.IsStored(crate.NetworkObjectId));
        Assert.False(raptor.ItemEating.IsStored(roadside.NetworkObjectId));
        EngineLoop.Run(2.2f);
        // Unity's overloaded == also treats a destroyed cruiser as null, so either destruction or
        // despawn passes.
        Assert.True(car == null || !car.IsSpawned);

        var rig = raptor.transform.Find("CruiserVisualRig");
        Assert.True(rig.gameObject.activeSelf);
        // Radius 4.4, compared to three decimal places.
        Assert.Equal(4.4f, raptor.transform.Find("CruiserBellyPlayerBoundary").GetComponent<SphereCollider>().radius, 3);
        // While resting, the pose model's skinned renderers are all hidden and the cruiser visual
        // rig is shown instead.
        Assert.All(raptor.PosePlayer.GetComponentsInChildren<SkinnedMeshRenderer>(true), r => Assert.False(r.enabled));
        var purr = raptor.GetComponentsInChildren<AudioSource>(true).Single(s => s.clip == RaptorPlugin.TruckStomach);
        Assert.True(purr.isPlaying && purr.loop);
        // Resting in the truck pose is behaviour state 7.
        Assert.Equal(7, raptor.currentBehaviourStateIndex);

        // A hit during the truck rest must cost no health and must not end the rest.
        int health = raptor.enemyHP;
        raptor.HitEnemy(1, victim, true, 1);
        EngineLoop.Run(0.5f);
        Assert.Equal(health, raptor.enemyHP);
        Assert.True(raptor.IsTruckResting);
    }

    [Fact]
    public void CruiserIndoorsBeyondReachOrOnTheShipMagnetIsNotStalked()
    {
        var player = StartRound();
        var victim = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, 10f));
        // This cruiser stands 5 m from the origin, near the spawn point, which the test name
        // places indoors.
        var beside = Cruiser(new Vector3(5f, 0f, 0f));
        // This one lies 96 m out, 36 m past the pad, beyond the raptor's reach.
        var far = Cruiser(new Vector3(0f, 0f, -96f));
        var hooked = Cruiser(new Vector3(0f, 0f, -69f));
        // Hanging this cruiser on the ship's magnet keeps it from being stalked, although it
        // stands only 9 m from the pad.
        StartOfRound.Instance.attachedVehicle = hooked;
        var raptor = OutdoorRaptorHolding(victim);
        // No cruiser is prepared for while the setup runs.
        Assert.DoesNotContain(Logged(LogLevel.Info), l => l.StartsWith("[Cruiser] PREPARE"));

        EngineLoop.Run(1.5f);
        Assert.False(raptor.Cruiser.IsPursuing || raptor.Cruiser.IsPreparing);
        float start = raptor.transform.position.z;

        // Once the cruiser is released from the magnet it is stalked within 1.2 s.
        StartOfRound.Instance.attachedVehicle = null;
        EngineLoop.Run(1.2f);
        Assert.True(raptor.Cruiser.IsPursuing);
        Assert.True(raptor.transform.position.z < start - 0.3f);
        Assert.True(far.IsSpawned && beside.IsSpawned);
    }

    // Scene -----------------------------------------------------------------------------------

    static bool Smashed(DoorLock door) => door.GetComponent<RaptorBrokenDoorMarker>() != null;

    /// <summary>Protocol 2, the operation, then the door's id low byte first.</summary>
    static bool DoorPacket(byte[] payload, byte operation, DoorLock door) =>
        payload.Length == 22 && payload[0] == 2 && payload[1] == operation && BitConverter.ToUInt64(payload, 2) == door.NetworkObjectId;

    /// <summary>
    /// A networked door standing on the floor: its lock, hinge animation, a solid panel, the
    /// trigger enemies touch and a leaf mesh (a frame-only door when <paramref name="leaf"/> names
    /// a fitting).
    /// </summary>
    static DoorLock Door(Vector3 at, bool locked = false, string leaf = "DoorLeaf", Vector3? trigger = null)
    {
        // A door body with a NetworkObject, AnimatedObjectTrigger and DoorLock, a solid collider,
        // a trigger collider and a child leaf mesh. The door is locked before it spawns when
        // asked.
        var body = new GameObject("SteelDoorMapModel");
        body.transform.position = at;
        var network = body.AddComponent<NetworkObject>();
        body.AddComponent<AnimatedObjectTrigger>();
        var door = body.AddComponent<DoorLock>();
        // The solid panel measures 2 × 3 × 0.2 and is centred 1.5 m up, so it spans from the floor
        // to 3 m.
        var solid = body.AddComponent<BoxCollider>();
        solid.center = new Vector3(0f, 1.5f, 0f);
        solid.size = new Vector3(2f, 3f, 0.2f);
        // The default trigger, 2.5 × 3 × 2, reaches 1 m in front of the panel and 1 m behind it.
        var touch = body.AddComponent<BoxCollider>();
        touch.isTrigger = true;
        touch.center = solid.center;
        touch.size = trigger ?? new Vector3(2.5f, 3f, 2f);
        var panel = new GameObject(leaf);
        panel.transform.SetParent(body.transform, false);
        // A quad 2 m wide and 3 m tall. A leaf named DoorFrame produced no debris in the
        // calm-contact test.
        var mesh = new Mesh { name = leaf + "Mesh" };
        mesh.vertices = new[] { new Vector3(-1f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(1f, 3f, 0f), new Vector3(-1f, 3f, 0f) };
        mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        panel.AddComponent<MeshFilter>().sharedMesh = mesh;
        panel.AddComponent<MeshRenderer>();
        if (locked) door.LockDoor();
        network.Spawn();
        return door;
    }

    /// <summary>Another monster's body, which the game lets open doors by touch.</summary>
    static void OtherEnemy(Vector3 at)
    {
        // The Enemy tag, the kinematic Rigidbody and the EnemyAICollisionDetect pointing at the AI
        // make up the body the game treats as a touching enemy.
        var body = new GameObject("Crawler") { tag = "Enemy" };
        body.transform.position = at;
        var network = body.AddComponent<NetworkObject>();
        var ai = body.AddComponent<EnemyAI>();
        body.AddComponent<BoxCollider>().size = new Vector3(0.4f, 1f, 0.4f);
        // Unity raises trigger contacts only when one body has a Rigidbody, and isKinematic keeps
        // physics from moving it.
        body.AddComponent<Rigidbody>().isKinematic = true;
        body.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
        network.Spawn();
    }

    static void SwallowInFront(RaptorAI raptor, PlayerControllerB player)
    {
        // The player is placed 10 m ahead on +z, and the raptor must swallow them within 5 s of
        // engine time.
        player.transform.position = raptor.transform.position + new Vector3(0f, 0f, 10f);
        Assert.True(RunUntil(() => raptor.Stomach.IsSwallowed(player.playerClientId), 5f));
    }

    /// <summary>The ship's teleporter with its pad and the radar screen that picks its target.</summary>
    static ShipTeleporter Teleporter(Vector3 pad)
    {
        var body = new GameObject("Teleporter");
        var network = body.AddComponent<NetworkObject>();
        var teleporter = body.AddComponent<ShipTeleporter>();
        teleporter.teleporterPosition = new GameObject("TeleportPad").transform;
        teleporter.teleporterPosition.position = pad;
        teleporter.buttonTrigger = new GameObject("RedButton").AddComponent<InteractTrigger>();
        // Each call installs a new MapScreen, so callers set targetedPlayer after building the
        // teleporter.
        StartOfRound.Instance.mapScreen = new GameObject("MapScreen").AddComponent<ManualCameraRenderer>();
        network.Spawn();
        return teleporter;
    }

    /// <summary>
    /// Inactive children are searched too, but only an enabled light with this blue-green colour
    /// counts.
    /// </summary>
    static bool BellyBeamOn(RaptorAI raptor) =>
        raptor.GetComponentsInChildren<Light>(true).Any(l => l.enabled && l.color.b > 0.99f && l.color.r < 0.2f && l.color.g > 0.5f);

    /// <summary>
    /// The only way out in a round: the swallowed player's teleporter beam that brings the raptor
    /// along to the ship pad (-60 m), taken with the seed that picks that outcome.
    /// </summary>
    static RaptorAI OutdoorRaptorHolding(PlayerControllerB victim)
    {
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        var teleporter = Teleporter(new Vector3(0f, 0f, -60f));
        SwallowInFront(raptor, victim);
        StartOfRound.Instance.mapScreen.targetedPlayer = victim;
        // Seed 4 picks the raptor outcome, and 3.3 s covers the beam so the raptor is outdoors on
        // return.
        UnityEngine.Random.InitState(4);
        teleporter.PressTeleportButtonOnLocalClient();
        EngineLoop.Run(3.3f);
        Assert.True(raptor.isOutside);
        return raptor;
    }

    /// <summary>A parked cruiser: its body, the cab region and the bed where cargo rides.</summary>
    static VehicleController Cruiser(Vector3 at)
    {
        var body = new GameObject("CompanyCruiser");
        body.transform.position = at;
        var network = body.AddComponent<NetworkObject>();
        var car = body.AddComponent<VehicleController>();
        car.mainRigidbody = body.AddComponent<Rigidbody>();
        // Gravity is off so the parked body stays where it was placed.
        car.mainRigidbody.useGravity = false;
        var region = new GameObject("PhysicsRegion");
        region.transform.SetParent(body.transform, false);
        car.physicsRegion = region.AddComponent<PlayerPhysicsRegion>();
        car.physicsRegion.physicsTransform = region.transform;
        // The cab trigger is centred 0.8 m forward, where a seated driver is found.
        var cab = region.AddComponent<BoxCollider>();
        cab.isTrigger = true;
        cab.center = new Vector3(0f, 1f, 0.8f);
        cab.size = new Vector3(2.2f, 2f, 1.8f);
        car.physicsRegion.physicsCollider = cab;
        // The bed's drop trigger sits 1.5 m back, and cargo inside it counts as riding the
        // cruiser.
        var bed = new GameObject("ItemDropRegion");
        bed.transform.SetParent(region.transform, false);
        var drop = bed.AddComponent<BoxCollider>();
        drop.isTrigger = true;
        drop.center = new Vector3(0f, 1f, -1.5f);
        drop.size = new Vector3(2f, 1f, 2.2f);
        car.physicsRegion.itemDropCollider = drop;
        // The bed's floor, which cargo lies on.
        var floor = bed.AddComponent<BoxCollider>();
        floor.center = new Vector3(0f, 0.25f, -1.5f);
        floor.size = new Vector3(2f, 0.5f, 2.2f);
        network.Spawn();
        return car;
    }

    static void Seat(PlayerControllerB player, VehicleController car, Vector3 offset)
    {
        // Seat does not parent the player to the cruiser. It only moves them and marks them
        // outside the factory.
        player.isInsideFactory = false;
        player.transform.position = car.transform.position + offset;
    }

    static GrabbableObject Loose(Vector3 at)
    {
        var body = new GameObject("Crate") { layer = 6 };
        body.transform.position = at;
        body.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.4f, 0.4f);
        var network = body.AddComponent<NetworkObject>();
        var item = body.AddComponent<GrabbableObject>();
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        item.itemProperties.itemName = "Crate";
        network.Spawn();
        return item;
    }
}
