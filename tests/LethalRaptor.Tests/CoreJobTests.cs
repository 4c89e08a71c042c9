/*
 * Tests the raptor's tongue, stomach and item feeding in a host round. In each test a player
 * stands in sight of a spawned raptor, and frames are stepped until a given tongue phase is
 * reached. Most checks read the TongueSnapshot (phase, contact, origin, direction, distance and
 * phase time) together with the stomach and item rosters. Other tests feed forged messages from a
 * remote client into the raptor's network channels and read back what the host accepts and sends.
 * Helper methods at the end build a minimal player model, mesh boxes, floor items, a door set in a
 * wall and tongue-state payloads.
 */
using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace LethalRaptor.Tests;

/// <summary>
/// J6 tongue, J7 stomach and J8 items in a host round: a player stands in sight of a spawned
/// raptor, empty-handed or holding an item, and frames are stepped.
/// </summary>
public class CoreJobTests : PluginTest
{
    /// <summary>
    /// One default frame step, used as timing slack, so a contact may land up to one frame after
    /// the exact travel time.
    /// </summary>
    const float Frame = 0.02f;

    // ---------------- J6 Tongue ----------------

    [Fact]
    public void TongueWarnsShootsReelsAndSwallowsAnEmptyHandedPlayer()
    {
        var player = StartRound();
        player.transform.position = new Vector3(0f, 0f, 10f);
        var model = Dress(player);
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);

        // The warning clip must play on the raptor's creatureSFX source before the tongue flies.
        var flying = RunUntil(raptor, TonguePhase.Flying, 2f);
        Assert.Contains(AudioSource.allPlayed, r => r.clip == RaptorPlugin.TongueWarning && r.source == raptor.creatureSFX);
        var reeling = RunUntil(raptor, TonguePhase.Reeling, 1f);
        Assert.Equal(TongueContact.EmptyHand, reeling.Contact);
        Assert.Equal(0UL, reeling.PlayerId);
        // The tongue crossed the gap at 90 m/s: contact comes in the frame the travel reaches it.
        Assert.InRange(reeling.PhaseAt - flying.PhaseAt, reeling.Distance / 90f, reeling.Distance / 90f + Frame + 0.001f);
        EngineLoop.Run(1.5f);

        Assert.True(raptor.Stomach.IsSwallowed(0));
        Assert.Single(raptor.Stomach.Roster(), c => c.Id == 0 && c.Compartment == CaptiveCompartment.Belly);
        Assert.True(RaptorCaptiveTargetRegistry.IsSwallowed(player));
        // Once swallowed, the player's model and collider are both off, and the body sits within 2
        // m of the raptor.
        Assert.False(model.enabled || player.playerCollider.enabled);
        Assert.Contains(AudioSource.allPlayed, r => r.clip == RaptorPlugin.PlayerGulp);
        Assert.True(Vector3.Distance(player.transform.position, raptor.transform.position) < 2f);
    }

    [Fact]
    public void TongueMissesAPlayerWhoStepsAsideAndStopsAtTheFloor()
    {
        var player = StartRound();
        player.transform.position = new Vector3(0f, 0f, 10f);
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);

        var flying = RunUntil(raptor, TonguePhase.Flying, 2f);
        // The player steps 6 m aside after launch, yet the tongue keeps flying along its launch
        // direction.
        player.transform.position = new Vector3(6f, 0f, 10f);
        var contact = RunUntil(raptor, TonguePhase.Contact, 1f);

        // Shot down from the mouth at the player's body, the tongue meets the floor behind them.
        Assert.Equal(TongueContact.Cover, contact.Contact);
        Assert.InRange(contact.Distance, 10f, 30f);
        // The tongue's end point, origin plus direction times distance, lies at floor height
        // within 0.3 m.
        Assert.Equal(0f, (contact.Origin + contact.Direction * contact.Distance).y, 0.3f);
        Assert.InRange(contact.PhaseAt - flying.PhaseAt, contact.Distance / 90f, contact.Distance / 90f + Frame + 0.001f);
        Assert.False(raptor.Stomach.IsSwallowed(0));
    }

    [Fact]
    public void PlayerBeyondTwentyMetresIsNotShot()
    {
        var player = StartRound();
        // At 20.5 m the player is just past the 20 m reach, so Sequence stays at 0 and no shot
        // ever starts.
        player.transform.position = new Vector3(0f, 0f, 20.5f);
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        EngineLoop.Run(1.5f);
        Assert.Equal(0UL, raptor.TongueAttack.Snapshot.Sequence);
        Assert.DoesNotContain(AudioSource.allPlayed, r => r.clip == RaptorPlugin.TongueWarning);
    }

    [Fact]
    public void ClosedDoorHidesThePlayerAndCancelsAWarning()
    {
        var player = StartRound();
        player.transform.position = new Vector3(0f, 0f, 10f);
        // The closed door at z = 9 stands between the raptor at the origin and the player at z =
        // 10.
        var door = DoorInWall(9f);
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);

        EngineLoop.Run(1.5f);
        Assert.Equal(0UL, raptor.TongueAttack.Snapshot.Sequence);

        // The first call opens the door so a warning can begin, and the second call closes it
        // again during that warning.
        door.OpenOrCloseDoor(player);
        RunUntil(raptor, TonguePhase.Warning, 1f);
        door.OpenOrCloseDoor(player);
        EngineLoop.Run(1f);

        var shot = raptor.TongueAttack.Snapshot;
        // Only one shot was started (Sequence 1), and it ended as Interrupted, with an Info log
        // line.
        Assert.Equal(1UL, shot.Sequence);
        Assert.Equal(TongueContact.Interrupted, shot.Contact);
        Assert.Contains(Logged(BepInEx.Logging.LogLevel.Info), l => l.StartsWith("[TongueDoor] blocked warning"));
        EngineLoop.Run(1.5f);
        // With the door still closed, no new shot starts over the next 1.5 s.
        Assert.Equal(1UL, raptor.TongueAttack.Snapshot.Sequence);
        Assert.False(raptor.Stomach.IsSwallowed(0));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DoorOrCoverClosingInFlightStopsTheTongueAsCover(bool door)
    {
        var player = StartRound();
        player.transform.position = new Vector3(0f, 0f, 10f);
        DoorLock? doorLock = null;
        GameObject? shutter = null;
        // The door is opened before the raptor spawns so the tongue can launch. The inactive
        // shutter is a 6 by 4 m box at z = 9, enabled only once the tongue is in flight.
        if (door) { doorLock = DoorInWall(9f); doorLock.OpenOrCloseDoor(player); }
        else
        {
            shutter = new GameObject("Shutter");
            shutter.transform.position = new Vector3(0f, 2f, 9f);
            shutter.AddComponent<BoxCollider>().size = new Vector3(6f, 4f, 0.2f);
            shutter.SetActive(false);
        }
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);

        RunUntil(raptor, TonguePhase.Flying, 2f);
        if (door) doorLock!.OpenOrCloseDoor(player); else shutter!.SetActive(true);
        var contact = RunUntil(raptor, TonguePhase.Contact, 1f);

        Assert.Equal(TongueContact.Cover, contact.Contact);
        // The tongue stops at the obstacle's near face, so its end z must lie between 8.5 and 9.
        Assert.InRange(contact.Origin.z + contact.Direction.z * contact.Distance, 8.5f, 9f);
        RunUntil(raptor, TonguePhase.Retracting, 1f);
        EngineLoop.Run(1f);
        Assert.False(raptor.Stomach.IsSwallowed(0));
        // A tongue stopped by cover leaves the player exactly where they stood.
        Assert.Equal(new Vector3(0f, 0f, 10f), player.transform.position);
    }

    // ---------------- J7 Stomach ----------------

    [Fact]
    public void SwallowedPlayerIsHiddenWatchesFromTheBellyAndIsDigested()
    {
        var player = StartRound();
        player.transform.position = new Vector3(0f, 0f, 10f);
        var model = Dress(player);
        var nameplate = player.transform.Find("PlayerUsernameCanvas").gameObject;
        var hat = new GameObject("Hat").AddComponent<MeshRenderer>();
        hat.transform.SetParent(model.transform, false);
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        var stomach = raptor.Stomach;

        // The wait runs until the Swallowing phase and then until the stomach lists player 0, so
        // swallowedAt marks the swallow itself.
        RunUntil(raptor, TonguePhase.Swallowing, 2f);
        while (!stomach.IsSwallowed(0)) EngineLoop.Frame();
        float swallowedAt = Time.time;
        EngineLoop.Run(1.5f);

        Assert.False(model.enabled || hat.enabled || player.playerCollider.enabled || nameplate.activeSelf);
        Assert.True(player.disableMoveInput && player.disableLookInput);
        var filter = player.activeAudioListener.GetComponent<AudioLowPassFilter>();
        Assert.True(filter != null && filter.enabled);
        // The local listener is muffled with a 700 Hz low-pass filter, while a remote captive's
        // voice below uses 500 Hz.
        Assert.Equal(700f, filter!.cutoffFrequency);
        var bile = GameObject.Find("LethalRaptor_SwallowedBileScreen");
        Assert.NotNull(bile!.GetComponent<Canvas>());
        Assert.Equal(RaptorStomachView.BileBaseColor, bile.GetComponentInChildren<UnityEngine.UI.RawImage>().color);
        // The camera orbits a focus 1.85 m above the raptor's root, sitting 4.5 m from it and
        // looking straight at it.
        Vector3 focus = raptor.transform.position + Vector3.up * 1.85f;
        var camera = player.gameplayCamera.transform;
        Assert.Equal(4.5f, Vector3.Distance(camera.position, focus), 2);
        Assert.True(Vector3.Dot(camera.forward, (focus - camera.position).normalized) > 0.999f);
        var belly = stomach.BellyRenderer;
        // With one captive, the belly blend shape sits at weight 25 and the bulge shapes are also
        // raised.
        Assert.Equal(25f, belly.GetBlendShapeWeight(stomach.BellyShapeIndex), 2);
        Assert.True(stomach.BulgeShapeIndices.Sum(i => belly.GetBlendShapeWeight(i)) > 1f);

        // Health is still 100 at 14.5 s after the swallow and 95 at 15.5 s, so the first 5-point
        // digestion tick falls between those times.
        EngineLoop.Run(swallowedAt + 14.5f - Time.time);
        Assert.Equal(100, player.health);
        EngineLoop.Run(1f);
        Assert.Equal(95, player.health);
        Assert.False(player.isPlayerDead);
    }

    [Fact]
    public void DigestedPlayerDiesWithoutABody()
    {
        var player = StartRound();
        player.transform.position = new Vector3(0f, 0f, 10f);
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        RunUntil(raptor, TonguePhase.Swallowing, 2f);
        while (!raptor.Stomach.IsSwallowed(0)) EngineLoop.Frame();
        // Leaving 4 health means the first 5-point tick kills the player.
        player.DamagePlayer(96);
        Assert.Equal(4, player.health);

        EngineLoop.Run(15.5f);
        Assert.True(player.isPlayerDead);
        Assert.Null(player.deadBody);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<DeadBodyInfo>());
        Assert.False(raptor.Stomach.IsSwallowed(0));
        // The digested captive leaves one retained stage, so the belly stays at stage 1 even with
        // no captives left.
        Assert.Equal(1, raptor.Stomach.RetainedDigestedStages);
        Assert.Equal(1, raptor.Stomach.BellyStage);
        Assert.Null(GameObject.Find("LethalRaptor_SwallowedBileScreen"));
    }

    [Fact]
    public void RemoteCaptiveSpeaksMuffledFromTheBellyUntilReleased()
    {
        StartRound();
        var captive = ExampleHost.AddPlayer(1, new Vector3(0f, 0f, 10f));
        var voice = new GameObject("Voice").AddComponent<AudioSource>();
        voice.transform.SetParent(captive.transform, false);
        captive.currentVoiceChatAudioSource = voice;
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        RunUntil(raptor, TonguePhase.Swallowing, 2f);
        EngineLoop.Run(1.5f);

        Assert.True(raptor.Stomach.IsSwallowed(1));
        var filter = voice.GetComponent<AudioLowPassFilter>();
        Assert.True(filter != null && filter.enabled);
        Assert.Equal(500f, filter!.cutoffFrequency);
        Assert.True(captive.voiceMuffledByEnemy);
        // The captive's voice source is pinned to a fixed point in the raptor's local space.
        Assert.True(Vector3.Distance(voice.transform.position, raptor.transform.TransformPoint(new Vector3(-0.09f, 1.47f, 0.85f))) < 0.01f);

        // A hit from the host releases the captive, and the 2.5 s wait covers the spit-out before
        // the muffling is checked as removed.
        raptor.HitEnemy(1, StartOfRound.Instance.localPlayerController, true, 1);
        EngineLoop.Run(2.5f);
        Assert.False(raptor.Stomach.IsSwallowed(1));
        Assert.Null(voice.GetComponent<AudioLowPassFilter>());
        Assert.False(captive.voiceMuffledByEnemy);
        Assert.True(captive.playerCollider.enabled);
    }

    [Fact]
    public void RosterFromTheOwnerIsRefusedWithDuplicateCaptiveIds()
    {
        StartRound();
        ulong client = NetworkManager.Singleton.ConnectRemoteClient();
        var raptor = ExampleHost.SpawnRaptor(new Vector3(0f, 0f, -30f));
        EngineLoop.Frame();
        // Ownership passes to the remote client so that its roster messages come from the owner.
        raptor.NetworkObject.ChangeOwnership(client);
        EngineLoop.Frame();
        string channel = "LethalRaptor.Tongue.v7." + raptor.NetworkObjectId;

        // Captive ids 1 and 1 form a duplicate, so the whole roster is refused and the stomach
        // stays empty.
        NetworkManager.Singleton.CustomMessagingManager.DeliverFromClient(client, channel, TongueState(1, 1, 1UL, 1UL));
        Assert.False(raptor.Stomach.HasCaptives);
        // Revision 2 with distinct ids 1 and 2 is accepted.
        NetworkManager.Singleton.CustomMessagingManager.DeliverFromClient(client, channel, TongueState(1, 2, 1UL, 2UL));
        Assert.True(raptor.Stomach.IsSwallowed(1) && raptor.Stomach.IsSwallowed(2));
        // Revision 3 repeats id 2, so it is refused and the previous roster stays in place.
        NetworkManager.Singleton.CustomMessagingManager.DeliverFromClient(client, channel, TongueState(1, 3, 2UL, 2UL));
        Assert.True(raptor.Stomach.IsSwallowed(1) && raptor.Stomach.IsSwallowed(2));
    }

    // ---------------- J8 Items ----------------

    [Fact]
    public void TongueTakesAHeldItemAndStoresItHiddenAndSynced()
    {
        var player = StartRound();
        player.transform.position = new Vector3(0f, 0f, 10f);
        ulong client = NetworkManager.Singleton.ConnectRemoteClient();
        var item = Hold<GrabbableObject>(player, "Brass bell");
        // The added mesh renderer makes the item's hiding observable.
        var look = Visible(item.gameObject);
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);

        var reeling = RunUntil(raptor, TonguePhase.Reeling, 2f);
        Assert.Equal(TongueContact.HeldItem, reeling.Contact);
        Assert.Equal(item.NetworkObjectId, reeling.ItemId);
        EngineLoop.Frame();
        // While reeling, a separate object named after the item's network id rides the tongue
        // visibly.
        var riding = GameObject.Find("Raptor_ItemOnTongue_" + item.NetworkObjectId);
        Assert.True(riding != null && riding.activeSelf && riding.GetComponent<MeshRenderer>().enabled);
        Vector3 along = riding!.transform.position - reeling.Origin;
        // Projecting the rider's offset onto the tongue direction must give a point between 0.5 m
        // and the contact distance. The part left over must be under 1 cm, so the rider sits on
        // the tongue line.
        float onTongue = Vector3.Dot(along, reeling.Direction);
        Assert.InRange(onTongue, 0.5f, reeling.Distance);
        Assert.True((along - reeling.Direction * onTongue).magnitude < 0.01f);
        Assert.False(look.enabled);
        Assert.False(player.isHoldingObject);
        EngineLoop.Run(2f);

        Assert.True(raptor.ItemEating.IsStored(item.NetworkObjectId));
        Assert.Equal(1, raptor.ItemEating.StoredCount);
        // A stored item is invisible, has its collider off and cannot be grabbed, and the riding
        // object is gone.
        Assert.False(look.enabled || item.GetComponent<BoxCollider>().enabled || item.grabbable);
        Assert.Null(GameObject.Find("Raptor_ItemOnTongue_" + item.NetworkObjectId));
        Assert.False(raptor.Stomach.IsSwallowed(0));
        // Peers hear of the store at once, and a late joiner gets the whole roster.
        ulong late = NetworkManager.Singleton.ConnectRemoteClient();
        // Collects only the messages sent on this raptor's items channel.
        var sent = NetworkManager.Singleton.CustomMessagingManager.SentToRemoteClients
            .Where(m => m.Name == "LethalRaptor.Items.v1." + raptor.NetworkObjectId).ToArray();
        var id = BitConverter.GetBytes(item.NetworkObjectId);
        // The client that was already connected gets the store message, and the late joiner gets a
        // roster holding the single item. Both payloads end with the item id's bytes.
        Assert.Contains(sent, m => m.ClientId == client && m.Payload.SequenceEqual(new byte[] { 1, 2 }.Concat(id)));
        Assert.Contains(sent, m => m.ClientId == late && m.Payload.SequenceEqual(new byte[] { 1, 1, 1 }.Concat(id)));
    }

    [Fact]
    public void StoredItemRosterHoldsAtMostSixtyFour()
    {
        var player = StartRound();
        ulong client = NetworkManager.Singleton.ConnectRemoteClient();
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        EngineLoop.Frame();
        raptor.NetworkObject.ChangeOwnership(client);
        // 65 floor items are spread 0.5 m apart along z = -20.
        var items = Enumerable.Range(0, 65).Select(i => FloorItem(new Vector3(i * 0.5f, 0f, -20f))).ToArray();
        EngineLoop.Frame();

        // The owning peer reports 65 stores; the roster keeps the first 64.
        foreach (var item in items)
            NetworkManager.Singleton.CustomMessagingManager.DeliverFromClient(client, "LethalRaptor.Items.v1." + raptor.NetworkObjectId,
                new byte[] { 1, 2 }.Concat(BitConverter.GetBytes(item.NetworkObjectId)).ToArray());
        EngineLoop.Frame();
        Assert.Equal(64, raptor.ItemEating.StoredCount);
        // The first 64 items are hidden and ungrabbable, while the 65th stays visible and
        // grabbable.
        Assert.All(items.Take(64), i => Assert.False(i.GetComponent<MeshRenderer>().enabled || i.grabbable));
        Assert.False(raptor.ItemEating.IsStored(items[64].NetworkObjectId));
        Assert.True(items[64].GetComponent<MeshRenderer>().enabled && items[64].grabbable);

        // Back with the host, a full raptor still takes a held item but cannot keep it.
        raptor.NetworkObject.ChangeOwnership(NetworkManager.ServerClientId);
        var bell = Hold<GrabbableObject>(player, "Brass bell");
        var look = Visible(bell.gameObject);
        player.transform.position = new Vector3(0f, 0f, 10f);
        Assert.Equal(TongueContact.HeldItem, RunUntil(raptor, TonguePhase.Reeling, 2f).Contact);
        // After 8 s the bell is back on the floor: visible, grabbable and not held. The stored
        // count stays at 64, and a Warning log names the item.
        EngineLoop.Run(8f);
        Assert.Equal(64, raptor.ItemEating.StoredCount);
        Assert.False(raptor.ItemEating.IsStored(bell.NetworkObjectId));
        Assert.True(look.enabled && bell.grabbable && !bell.isHeld);
        Assert.Contains(Logged(BepInEx.Logging.LogLevel.Warning), l => l.StartsWith($"[ItemFeeding] item {bell.NetworkObjectId} not captured"));
    }

    // ---------------- helpers ----------------

    /// <summary>Steps frames until the tongue reaches the phase and returns that snapshot.</summary>
    static TongueSnapshot RunUntil(RaptorAI raptor, TonguePhase phase, float seconds)
    {
        // Returns the snapshot from the frame in which the phase is reached. If time runs out, it
        // throws, naming the phase reached instead.
        if (RunUntil(() => raptor.TongueAttack.Snapshot.Phase == phase, seconds)) return raptor.TongueAttack.Snapshot;
        throw new Xunit.Sdk.XunitException($"The tongue never reached {phase}; it is {raptor.TongueAttack.Snapshot.Phase}.");
    }

    /// <summary>A player model, nameplate and audio listener, as the game's player prefab has.</summary>
    static SkinnedMeshRenderer Dress(PlayerControllerB player)
    {
        // Adds the ScavengerModel and PlayerUsernameCanvas children and an audio listener on the
        // gameplay camera, which the capture code looks up.
        var body = new GameObject("ScavengerModel");
        body.transform.SetParent(player.transform, false);
        var model = body.AddComponent<SkinnedMeshRenderer>();
        player.thisPlayerModel = model;
        new GameObject("PlayerUsernameCanvas").transform.SetParent(player.transform, false);
        player.activeAudioListener = player.gameplayCamera.gameObject.AddComponent<AudioListener>();
        return model;
    }

    static Mesh Box(Vector3 min, Vector3 max)
    {
        var mesh = new Mesh { name = "Box" };
        // Bit 0 of i picks x, bit 1 picks y and bit 2 picks z, giving the eight corners. The mesh
        // has no triangles, so only its bounds matter.
        mesh.vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)).ToArray();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>A visible mesh on the item, so hiding it can be seen.</summary>
    static MeshRenderer Visible(GameObject item)
    {
        // Gives the item a 0.3 m cube of bounds.
        item.AddComponent<MeshFilter>().sharedMesh = Box(new Vector3(-0.15f, -0.15f, -0.15f), new Vector3(0.15f, 0.15f, 0.15f));
        return item.AddComponent<MeshRenderer>();
    }

    static GrabbableObject FloorItem(Vector3 position)
    {
        var body = new GameObject("Scrap") { layer = 6 };
        body.transform.position = position;
        body.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        Visible(body);
        var network = body.AddComponent<NetworkObject>();
        var item = body.AddComponent<GrabbableObject>();
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        item.itemProperties.itemName = "Scrap";
        // Spawns the item only after all its components are in place.
        network.Spawn();
        return item;
    }

    /// <summary>
    /// A closed, spawned facility door across the line z = <paramref name="z"/>, standing on the
    /// floor and set in a wall on either side.
    /// </summary>
    static DoorLock DoorInWall(float z)
    {
        var root = new GameObject("SteelDoorMapModel");
        root.transform.position = new Vector3(0f, 0f, z);
        var network = root.AddComponent<NetworkObject>();
        root.AddComponent<AnimatedObjectTrigger>();
        var door = root.AddComponent<DoorLock>();
        var leaf = new GameObject("DoorMesh");
        leaf.transform.SetParent(root.transform, false);
        // The leaf is 2 m wide, 3 m tall and 0.1 m thick, centred on the line.
        leaf.AddComponent<MeshFilter>().sharedMesh = Box(new Vector3(-1f, 0f, -0.05f), new Vector3(1f, 3f, 0.05f));
        leaf.AddComponent<MeshRenderer>();
        var solid = leaf.AddComponent<BoxCollider>();
        solid.center = new Vector3(0f, 1.5f, 0f);
        solid.size = new Vector3(2f, 3f, 0.1f);
        network.Spawn();
        // Each wall is 20 m wide and centred at x = ±11, so the walls cover 1 to 21 m on either
        // side and leave exactly the door's 2 m gap.
        foreach (float side in new[] { -1f, 1f })
        {
            var wall = new GameObject("Wall");
            wall.transform.position = new Vector3(side * 11f, 2f, z);
            wall.AddComponent<BoxCollider>().size = new Vector3(20f, 4f, 0.3f);
        }
        return door;
    }

    /// <summary>A tongue state message in the channel's wire order (protocol 7), Idle, with these captives.</summary>
    static byte[] TongueState(ulong sequence, uint revision, params ulong[] captives)
    {
        using var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream))
        {
            // The leading byte 7 matches the v7 channel name, followed by the sequence and the
            // revision.
            w.Write((byte)7); w.Write(sequence); w.Write(revision);
            w.Write((byte)TonguePhase.Idle); w.Write((byte)TongueContact.None);
            w.Write(0d); w.Write(0d);
            for (int i = 0; i < 7; i++) w.Write(0f);
            w.Write(ulong.MaxValue); w.Write(ulong.MaxValue); w.Write(ulong.MaxValue);
            // The captive count is written as one byte. Each captive then follows as its id, a
            // double and its compartment.
            w.Write((byte)0); w.Write((byte)captives.Length); w.Write((byte)0); w.Write((byte)0); w.Write(0d);
            foreach (ulong id in captives) { w.Write(id); w.Write(0d); w.Write((byte)CaptiveCompartment.Belly); }
        }
        return stream.ToArray();
    }
}
