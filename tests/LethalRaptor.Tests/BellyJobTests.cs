/*
 * xUnit tests that run a raptor through simulated frames and check what becomes of an item it
 * takes from a player's hands. Most tests start a round and put an item in the player's hands with
 * Hold. Feed then spawns a raptor and runs frames until the item counts as stored. The tests then
 * advance time with EngineLoop or RunUntil. They read the result from lights, audio sources,
 * network values, ship saves or logs. A hit followed by 3.5 s of frames is how the tests make the
 * raptor give its stored items back. The rule classes are also called directly, outside any scene.
 */
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace LethalRaptor.Tests;

/// <summary>
/// What the belly does with what the tongue takes from a player's hands (the player standing
/// 10 m in front of the raptor): a Zed Dog becomes a Black Plush kept inside, and lit, playing or
/// live items glow or sound from the belly.
/// </summary>
public class BellyJobTests : PluginTest
{
    [Fact]
    public void EatenZedDogBecomesAHiddenBlackPlushThatComesOutOnRelease()
    {
        var player = StartRound();
        var dog = Hold<PhysicsProp>(player, "Zed Dog");
        // Feed gets null because the dog itself never ends up stored: it is swapped for the plush,
        // so the wait is for any one stored item.
        var raptor = Feed(player, null, Vector3.zero);

        // This relies on Unity-style equality, where a destroyed object compares equal to null.
        // The check therefore passes only if the Zed Dog was destroyed.
        Assert.True(dog == null);
        var plush = Object.FindObjectOfType<RaptorBlackPlushItem>();
        Assert.Same(RaptorBlackPlushFactory.Definition, plush.itemProperties);
        Assert.True(raptor.ItemEating.IsStored(plush.NetworkObjectId));
        // This is the same 150 to 300 range the registered item declares in the next test.
        Assert.InRange(plush.scrapValue, 150, 300);
        Assert.True(plush.ContainedInRaptor.Value);
        Assert.False(plush.grabbable || plush.mainObjectRenderer.enabled);
        // The true argument includes inactive children, so a collider on a disabled child would
        // still be checked.
        Assert.All(plush.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));

        // After the hit, 3.5 s is enough for the release to finish. The store is then empty, and
        // the plush is out of the raptor, visible and grabbable again.
        raptor.HitEnemy(1, player, true, 1);
        EngineLoop.Run(3.5f);
        Assert.Equal(0, raptor.ItemEating.StoredCount);
        Assert.False(plush.ContainedInRaptor.Value);
        Assert.True(plush.grabbable && plush.mainObjectRenderer.enabled);
    }

    [Fact]
    public void BlackPlushIsRegisteredScrapThatSqueaksOnlyOnAPressWhileFree()
    {
        var player = StartRound();
        // Assert.Single also proves the plush is the only item registered through LethalLib.
        var registered = Assert.Single(LethalLib.Modules.Items.plainItems).item;
        Assert.True(registered.isScrap);
        Assert.Equal(("Black Plush", 150, 300), (registered.itemName, registered.minValue, registered.maxValue));
        Assert.NotNull(registered.spawnPrefab.GetComponent<RaptorBlackPlushItem>());

        var eaten = EatZedDog(player);
        var free = SpawnPlush(new Vector3(30f, 0f, 30f));
        EngineLoop.Frame();
        // The eaten plush gets a normal press and the free one gets a release (buttonDown false).
        // Neither may play a sound, so a squeak needs both a press and a plush that is out of the
        // raptor.
        eaten.UseItemOnClient();
        free.UseItemOnClient(buttonDown: false);
        Assert.Empty(eaten.GetComponent<AudioSource>().played);
        Assert.Empty(free.GetComponent<AudioSource>().played);
        free.UseItemOnClient();
        // Only the press on the free plush plays anything, and the clip it plays is the plugin's
        // tongue warning.
        Assert.Same(RaptorPlugin.TongueWarning, Assert.Single(free.GetComponent<AudioSource>().played).clip);
    }

    [Fact]
    public void RoundEndAndSaveKeepAPlushLyingInsideTheShip()
    {
        var player = StartRound();
        var ship = new GameObject("ShipBounds").AddComponent<BoxCollider>();
        // The trigger is centred on the origin and 100 wide, so it spans -50 to 50 on x and z. The
        // plush at (20, 0, -40) is inside it, and the one at z = 80 is outside.
        ship.size = new Vector3(100f, 20f, 100f);
        ship.isTrigger = true;
        StartOfRound.Instance.shipBounds = ship;
        var insideRaptor = EatZedDog(player);
        var inShip = SpawnPlush(new Vector3(20f, 0f, -40f));
        var outside = SpawnPlush(new Vector3(0f, 0f, 80f));
        EngineLoop.Frame();
        // Before the round ends, the plush lying in the ship is not yet marked as in the ship
        // room.
        Assert.False(inShip.isInShipRoom);

        // Ending the round keeps only the plush inside the ship bounds. The one outside and the
        // one in the raptor are both destroyed.
        RoundManager.Instance.DespawnPropsAtEndOfRound();
        EngineLoop.Frame();
        Assert.True(inShip.IsSpawned && inShip.isInShipRoom);
        Assert.True(outside == null && insideRaptor == null);

        GameNetworkManager.Instance.SaveItemsInShip();
        // Exactly one entry is saved, and it carries the 200 that SpawnPlush set as scrap value.
        // The plush that was in the raptor is not saved.
        Assert.StartsWith("Black Plush|" + inShip.scrapValue + "|", Assert.Single(GameNetworkManager.Instance.savedShipItems));
    }

    [Fact]
    public void ZedDogConversionNeedsEveryCondition()
    {
        // The name match ignores case and surrounding spaces, and "zeddog" without the inner space
        // still matches.
        Assert.True(RaptorBlackPlushRules.IsZedDog(" zeddog "));
        Assert.False(RaptorBlackPlushRules.IsZedDog(null));
        // This is the passing case; each later line changes one argument from it. Count 63 under
        // limit 64 passes, and 64 is refused. Setting the third argument, or clearing the fourth
        // or the fifth, also refuses.
        Assert.True(RaptorBlackPlushRules.CanConvert(true, true, false, true, true, 63, 64));
        Assert.False(RaptorBlackPlushRules.CanConvert(true, true, false, true, true, 64, 64));
        Assert.False(RaptorBlackPlushRules.CanConvert(true, true, true, true, true, 0, 64));
        Assert.False(RaptorBlackPlushRules.CanConvert(true, true, false, false, true, 0, 64));
        Assert.False(RaptorBlackPlushRules.CanConvert(true, true, false, true, false, 0, 64));
        Assert.False(RaptorBlackPlushRules.IsReplacement("black plush"));
    }

    [Fact]
    public void LitFlashlightMakesTheBellyGlowInItsColourUntilItsBatteryRunsOut()
    {
        var player = StartRound();
        var flashlight = Hold<FlashlightItem>(player, "Flashlight");
        flashlight.itemProperties.requiresBattery = true;
        // The battery is made to drain (usage 8) so that it empties during the 6 s run below, and
        // the glow must go out with it.
        flashlight.itemProperties.batteryUsage = 8f;
        flashlight.flashlightBulb = ItemLight(flashlight, new Color32(255, 64, 128, 255));
        EngineLoop.Frame();
        // The flashlight is switched on before the raptor takes it; a dark one gives no glow, as
        // the next test shows.
        flashlight.UseItemOnClient();
        var raptor = Feed(player, flashlight, Vector3.zero);
        EngineLoop.Frame();

        var glow = Glow(raptor)!;
        Assert.True(glow.enabled && glow.intensity > 0f);
        // The glow copies the bulb's own colour, converted from Color32 for the comparison.
        Assert.Equal((Color)new Color32(255, 64, 128, 255), glow.color);
        // The item's own bulb is switched off while the belly glows in its place.
        Assert.False(flashlight.flashlightBulb.enabled);

        EngineLoop.Run(6f);
        Assert.True(flashlight.insertedBattery.empty);
        Assert.False(glow.enabled);
    }

    [Fact]
    public void ApparatusAndLitLampGlowInTheirOwnColoursAndADarkFlashlightDoesNot()
    {
        var player = StartRound();
        var apparatus = Hold<LungProp>(player, "Apparatus");
        var apparatusEater = Feed(player, apparatus, Vector3.zero);
        var lamp = Hold<PhysicsProp>(player, "Fancy lamp");
        var lampBulb = ItemLight(lamp, Color.red);
        // Each raptor is spawned 60 m from the others, and Feed moves the player in front of that
        // raptor, so each one takes a different item.
        var lampEater = Feed(player, lamp, new Vector3(60f, 0f, 0f));
        var dark = Hold<FlashlightItem>(player, "Flashlight");
        dark.flashlightBulb = ItemLight(dark, Color.red);
        dark.flashlightBulb.enabled = false;
        var darkEater = Feed(player, dark, new Vector3(-60f, 0f, 0f));
        EngineLoop.Frame();

        // A flashlight that is off gets no glow light at all, not just a disabled one. Glow
        // searches inactive children too, so null means none exists.
        Assert.Null(Glow(darkEater));
        Assert.Equal((Color)new Color32(255, 210, 89, 255), Glow(apparatusEater)!.color);
        // The lamp's bulb is red, yet its glow takes a fixed warm colour. The flashlight's glow,
        // by contrast, copied its bulb.
        Assert.Equal((Color)new Color32(255, 216, 116, 255), Glow(lampEater)!.color);
        Assert.False(lampBulb.enabled);

        lampEater.HitEnemy(1, player, true, 1);
        EngineLoop.Run(3.5f);
        // Release switches the belly glow off and turns the lamp's own bulb back on.
        Assert.False(Glow(lampEater)!.enabled);
        Assert.True(lampBulb.enabled);
    }

    [Fact]
    public void PlayingBoomboxPlaysMuffledFromTheBelly()
    {
        var player = StartRound();
        var boombox = Boombox(player, out var song);
        var raptor = Feed(player, boombox, Vector3.zero);
        EngineLoop.Frame();

        var belly = BellyBoombox(raptor)!;
        Assert.True(belly.isPlaying && belly.loop);
        Assert.Same(song, belly.clip);
        // A 950 Hz low-pass filter on the belly source muffles the song.
        Assert.Equal(950f, belly.GetComponent<AudioLowPassFilter>().cutoffFrequency);
        // The boombox's own audio is muted, so the song is heard only from the belly.
        Assert.True(boombox.boomboxAudio.mute);
    }

    [Fact]
    public void BellyBoomboxStopsWithItsBatteryAndLeavesOnRelease()
    {
        var player = StartRound();
        var boombox = Boombox(player, out _, batteryUsage: 6f);
        var raptor = Feed(player, boombox, Vector3.zero);
        EngineLoop.Frame();
        var belly = BellyBoombox(raptor)!;
        Assert.True(belly.isPlaying);

        // With batteryUsage 6, the 5 s run plus the time the feed took empties the battery, and
        // the belly music stops with it.
        EngineLoop.Run(5f);
        Assert.True(boombox.insertedBattery.empty);
        Assert.False(belly.isPlaying);

        raptor.HitEnemy(1, player, true, 1);
        EngineLoop.Run(3.5f);
        Assert.Null(BellyBoombox(raptor));
        // After release the belly source is gone and the boombox's own audio is unmuted.
        Assert.False(boombox.boomboxAudio.mute);
    }

    [Fact]
    public void SwitchedOnWalkieRelaysRadioVoicesFromTheBelly()
    {
        var listener = StartRound();
        // The speaker is player 1, standing 40 m along x and -40 m along z. Its voice source is
        // placed on it, so any move of that source is visible.
        var speaker = ExampleHost.AddPlayer(1, new Vector3(40f, 0f, -40f));
        var voice = new GameObject("Voice1").AddComponent<AudioSource>();
        voice.transform.position = speaker.transform.position;
        speaker.currentVoiceChatAudioSource = voice;
        var walkie = Hold<WalkieTalkie>(listener, "Walkie-talkie");
        walkie.thisAudio = walkie.gameObject.AddComponent<AudioSource>();
        walkie.UseItemOnClient();
        var raptor = Feed(listener, walkie, Vector3.zero);
        EngineLoop.Frame();
        // The swallowed walkie's own audio is muted.
        Assert.True(walkie.thisAudio.mute);
        // Until someone speaks into a walkie, the speaker's voice stays where the speaker stands.
        Assert.Equal(speaker.transform.position, voice.transform.position);

        speaker.speakingToWalkieTalkie = true;
        EngineLoop.Run(0.5f);
        // While the speaker talks into a walkie, the voice source is pulled to within 3 m of the
        // raptor. It also gets a 500 Hz low-pass filter.
        Assert.True(Vector3.Distance(voice.transform.position, raptor.transform.position) < 3f);
        Assert.Equal(500f, voice.GetComponent<AudioLowPassFilter>().cutoffFrequency);

        speaker.speakingToWalkieTalkie = false;
        EngineLoop.Run(1.5f);
        Assert.Equal(speaker.transform.position, voice.transform.position);
        // When the speaker stops, the voice goes back to the speaker within 1.5 s, and the filter
        // is removed, not just left in place.
        Assert.Null(voice.GetComponent<AudioLowPassFilter>());
    }

    [Fact]
    public void SwallowedRemoteTogglesTheShipLightsWithinAMinute()
    {
        var player = StartRound();
        // The ship lights exist before the remote is fed, so the first toggle finds them.
        var lights = ShipLights();
        Feed(player, Hold<RemoteProp>(player, "Remote"), Vector3.zero);
        Assert.True(lights.areLightsOn);

        float fed = Time.time;
        Assert.True(RunUntil(() => !lights.areLightsOn, 61f));
        // The toggle falls between 10 and 60 s after feeding, the range NextInterval gives below.
        Assert.InRange(Time.time - fed, 10f, 60f);
    }

    [Fact]
    public void SwallowedRemoteRetriesEveryThreeSecondsWhileTheShipHasNoLights()
    {
        // These cases fit a roll from 0 to 1 mapped onto 10 to 60 s. 0.5 lands halfway, at 10 +
        // 0.5 × 50 = 35. Infinity is held at 60, and NaN falls back to 10.
        Assert.Equal(10f, RaptorRemoteLightsRules.NextInterval(double.NaN));
        Assert.Equal(35f, RaptorRemoteLightsRules.NextInterval(0.5));
        Assert.Equal(60f, RaptorRemoteLightsRules.NextInterval(double.PositiveInfinity));

        var player = StartRound();
        Feed(player, Hold<RemoteProp>(player, "Remote"), Vector3.zero);
        // No ShipLights exist yet, so the first attempt logs a warning instead of toggling.
        Assert.True(RunUntil(() => Logged(BepInEx.Logging.LogLevel.Warning).Any(m => m.StartsWith("[RemoteLights] ship lighting unavailable")), 61f));
        var lights = ShipLights();
        float lit = Time.time;
        Assert.True(RunUntil(() => !lights.areLightsOn, 4f));
        // Once lights are created, the retry toggles them about 3 s later.
        Assert.InRange(Time.time - lit, 2.9f, 3.1f);
    }

    [Fact]
    public void WhoopieCushionMakesTheBellyFartEvery20To40Seconds()
    {
        var player = StartRound();
        Feed(player, Hold<PhysicsProp>(player, "Whoopie cushion"), Vector3.zero);

        float start = Time.time;
        Assert.True(RunUntil(() => Farts() > 0, 41f));
        // Each fart, the first and then the second, comes 20 to 40 s after the one before.
        Assert.InRange(Time.time - start, 20f, 40f);
        start = Time.time;
        Assert.True(RunUntil(() => Farts() > 1, 41f));
        Assert.InRange(Time.time - start, 20f, 40f);
    }

    [Fact]
    public void PeersHearANewOwnersFartsThoughItsCountStartsLower()
    {
        StartRound();
        var network = NetworkManager.Singleton;
        ulong first = network.ConnectRemoteClient(), second = network.ConnectRemoteClient();
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        EngineLoop.Frame();
        // Each raptor has its own whoopie channel, keyed by its network object id.
        string channel = "LethalRaptor.Whoopie.v1." + raptor.NetworkObjectId;

        raptor.NetworkObject.ChangeOwnership(first);
        // Each message comes from the client that owns the raptor at that moment. Both must be
        // heard, so the second owner's message is not dropped after the ownership change.
        network.CustomMessagingManager.DeliverFromClient(first, channel, new byte[] { 1, 1, 5, 0, 0, 0, 0 });
        raptor.NetworkObject.ChangeOwnership(second);
        network.CustomMessagingManager.DeliverFromClient(second, channel, new byte[] { 1, 1, 1, 0, 0, 0, 2 });
        Assert.Equal(2, Farts());
    }

    [Fact]
    public void ReleasedWhoopieCushionStopsTheFarts()
    {
        var player = StartRound();
        var raptor = Feed(player, Hold<PhysicsProp>(player, "Whoopie cushion"), Vector3.zero);
        raptor.HitEnemy(1, player, true, 1);
        EngineLoop.Run(3.5f);
        Assert.Equal(0, raptor.ItemEating.StoredCount);

        // 40 s covers the longest gap between farts, so a cushion still active would have sounded.
        EngineLoop.Run(40f);
        Assert.Equal(0, Farts());
    }

    /// <summary>
    /// A raptor spawned at the given place takes the item from the hands of the player standing
    /// 10 m in front of it (any item when none is named) and stores it.
    /// </summary>
    static RaptorAI Feed(PlayerControllerB player, GrabbableObject? item, Vector3 at)
    {
        // The player stands 10 m along +z from the raptor's spawn point.
        player.transform.position = at + new Vector3(0f, 0f, 10f);
        var raptor = ExampleHost.SpawnRaptor(at);
        // This waits up to 5 s. With no item named, any one stored item ends the wait.
        Assert.True(RunUntil(() => item == null ? raptor.ItemEating.StoredCount == 1 : raptor.ItemEating.IsStored(item.NetworkObjectId), 5f));
        return raptor;
    }

    static RaptorBlackPlushItem EatZedDog(PlayerControllerB player)
    {
        // The held dog is not returned, because eating it destroys it.
        Hold<PhysicsProp>(player, "Zed Dog");
        Feed(player, null, Vector3.zero);
        var plush = Object.FindObjectOfType<RaptorBlackPlushItem>();
        Assert.True(plush.ContainedInRaptor.Value);
        return plush;
    }

    /// <summary>The registered plush spawned as the game spawns a scrap item.</summary>
    static RaptorBlackPlushItem SpawnPlush(Vector3 position)
    {
        // The plush is built from the registered prefab, given a fixed value of 200, then
        // network-spawned, in that order.
        var body = Object.Instantiate(RaptorBlackPlushFactory.Definition.spawnPrefab, position, Quaternion.identity);
        var plush = body.GetComponent<RaptorBlackPlushItem>();
        plush.SetScrapValue(200);
        body.GetComponent<NetworkObject>().Spawn();
        return plush;
    }

    static Light ItemLight(GrabbableObject item, Color color)
    {
        var bulb = new GameObject("Bulb").AddComponent<Light>();
        // worldPositionStays false puts the bulb at the item's own position.
        bulb.transform.SetParent(item.transform, false);
        bulb.color = color;
        return bulb;
    }

    /// <summary>
    /// The glow is found by name among all children, inactive ones included.
    /// </summary>
    static Light? Glow(RaptorAI raptor) =>
        raptor.GetComponentsInChildren<Light>(true).FirstOrDefault(l => l.name == "Raptor_Contained_ItemGlow_0");

    /// <summary>A boombox in the player's hands, switched on playing its one song.</summary>
    static BoomboxItem Boombox(PlayerControllerB player, out AudioClip song, float batteryUsage = 0f)
    {
        var boombox = Hold<BoomboxItem>(player, "Boombox");
        // Battery drain is enabled only when a usage above 0 is given; by default the boombox
        // never runs down.
        boombox.itemProperties.requiresBattery = batteryUsage > 0f;
        boombox.itemProperties.batteryUsage = batteryUsage;
        boombox.boomboxAudio = boombox.gameObject.AddComponent<AudioSource>();
        // 48000 × 20 samples at 48000 Hz in one channel gives a 20 s song.
        song = AudioClip.Create("song", 48000 * 20, 1, 48000, false);
        boombox.musicAudios = [song];
        EngineLoop.Frame();
        boombox.UseItemOnClient();
        return boombox;
    }

    static AudioSource? BellyBoombox(RaptorAI raptor) =>
        raptor.GetComponentsInChildren<AudioSource>().FirstOrDefault(s => s.name.StartsWith("Raptor_Stomach_Boombox_"));

    static ShipLights ShipLights()
    {
        var lights = new GameObject("ShipLights").AddComponent<ShipLights>();
        // The lights get an Animator, because the shipLightsAnimator field holds one.
        lights.shipLightsAnimator = lights.gameObject.AddComponent<Animator>();
        return lights;
    }

    static int Farts() =>
        AudioSource.allPlayed.Count(p => p.source != null && p.source.name == "RaptorWhoopie_BellyAudio");
}
