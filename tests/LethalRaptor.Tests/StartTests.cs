/*
 * Loads the plugin through ExampleHost and checks what startup leaves behind: whether registration
 * is ready, the log lines, the single LethalLib spawnable enemy with its per-moon weights and
 * bestiary node, the loaded audio clips, two helper components and the Harmony patches on game
 * methods. The inherited PluginTest members (Logged, Folder, PluginCopy, EngineLoop) supply the
 * log capture, the plugin folder and the engine loop that each test reads or drives. The bestiary
 * test loads the plugin twice, so it resets the engine and clears Enemies.spawnableEnemies between
 * loads.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using LethalLib.Modules;
using UnityEngine;
using Xunit;

namespace LethalRaptor.Tests;

/// <summary>J1 start and registration (with the rig body's material order), J2 config, J3 bestiary, J5 spawn and roam.</summary>
public class StartTests : PluginTest
{
    [Fact]
    public void StartRegistersTheEnemyAndInstallsEveryHook()
    {
        Assert.NotNull(ExampleHost.LoadPlugin());
        // A missing asset turns this flag false, as the next test shows, so it is the first sign
        // that loading really succeeded.
        Assert.True(RaptorPlugin.RegistrationReady);
        Assert.Empty(Logged(LogLevel.Error));
        // StartsWith pins the version, the 34 rig nodes and the 13 clips, while anything after the
        // period may vary.
        Assert.Contains(Logged(LogLevel.Info), l => l.StartsWith("Loaded Lethal Raptor 0.9.0: 34 rig nodes, 13 clips."));
        // Assert.Single fails on zero or on several entries, and it returns the one entry that the
        // rarity checks below read.
        var enemy = Assert.Single(Enemies.spawnableEnemies);
        Assert.Same(RaptorPlugin.RaptorEnemyType, enemy.enemy);
        // LevelTypes.All holds the default weight of 4. The named moons override it: 6 for the
        // four in the loop, 8 for Rend and 12 for Titan.
        Assert.Equal(4, enemy.levelRarities[Levels.LevelTypes.All]);
        foreach (var moon in new[] { Levels.LevelTypes.VowLevel, Levels.LevelTypes.MarchLevel, Levels.LevelTypes.AdamanceLevel, Levels.LevelTypes.AssuranceLevel })
            Assert.Equal(6, enemy.levelRarities[moon]);
        Assert.Equal(8, enemy.levelRarities[Levels.LevelTypes.RendLevel]);
        Assert.Equal(12, enemy.levelRarities[Levels.LevelTypes.TitanLevel]);
        Assert.Equal("vulture", enemy.infoKeyword.word);
        Assert.Equal("Black Vulture", enemy.terminalNode.creatureName);
        // The array names 22 clips, and IdleClips is appended to it. If every named clip loaded,
        // 27 non-null entries means exactly 5 idle clips loaded (22 + 5 = 27).
        Assert.Equal(27, new[] { RaptorPlugin.TongueWarning, RaptorPlugin.PlayerGulp, RaptorPlugin.RageRoar, RaptorPlugin.RagePursuit, RaptorPlugin.ItemSwallow, RaptorPlugin.BadItemSwallow, RaptorPlugin.JetpackIntro, RaptorPlugin.JetpackLoop, RaptorPlugin.JetpackFlameIntro, RaptorPlugin.JetpackFlameLoop, RaptorPlugin.Regurgitate, RaptorPlugin.SwipeRoar, RaptorPlugin.Death, RaptorPlugin.SwipeOne, RaptorPlugin.SwipeTwo, RaptorPlugin.StomachSquish, RaptorPlugin.StomachSounds, RaptorPlugin.TruckStomach, RaptorPlugin.SugarOne, RaptorPlugin.SugarTwo, RaptorPlugin.TongueAttackSound, RaptorPlugin.TzpHeartbeat }.Concat(RaptorPlugin.IdleClips).Count(c => c != null));
        Assert.NotNull(Object.FindObjectOfType<RaptorDevController>());
        Assert.NotNull(Object.FindObjectOfType<RaptorTeleporterBridge>());
        // Harmony.GetPatchInfo returns null for a method with no patches, so an unhooked method
        // fails this loop instead of passing with an empty list.
        foreach (var hooked in new[] { typeof(CadaverGrowthAI).GetMethod("BurstFromPlayer"), typeof(GiantKiwiAI).GetMethod("SpawnBirdNest"),
            typeof(EnemyAI).GetMethod("OnCollideWithEnemy"), typeof(GameNetcodeStuff.PlayerControllerB).GetMethod("DropBlood"),
            typeof(DoorLock).GetMethod("OpenDoorAsEnemyServerRpc"), typeof(EnemyAI).GetMethod("PlayerIsTargetable"),
            typeof(EnemyAI).GetMethod("CheckLineOfSightForPlayer"), typeof(Turret).GetMethod("Update"),
            typeof(Terminal).GetMethod("LoadTerminalImage"), typeof(RoundManager).GetMethod("DespawnPropsAtEndOfRound") })
            Assert.NotEmpty(HarmonyLib.Harmony.GetPatchInfo(hooked!)!.Owners);
    }

    [Fact]
    public void MissingAssetFileLeavesRegistrationNotReady()
    {
        // The copy named after one asset is the case the test name calls a missing asset file.
        // Registration then logs an error and adds no enemy.
        Assert.NotNull(ExampleHost.LoadPlugin(PluginCopy("Raptor_Swipe_2.wav")));
        Assert.False(RaptorPlugin.RegistrationReady);
        Assert.Contains(Logged(LogLevel.Error), l => l.StartsWith("Raptor registration failed"));
        Assert.Empty(Enemies.spawnableEnemies);
    }

    [Fact]
    public void ConfigBindsNineEntriesAndMigratesTheOldHearingDistance()
    {
        // The old-format file is written before LoadPlugin, so binding finds these keys already on
        // disk.
        string cfg = Path.Combine(Folder, "BepInEx", "config", "LethalRaptor.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(cfg)!);
        // An old hearing distance of 8 reads back as 16. The old TipThickness of 4 does not carry
        // over: the bound tip thickness is 1.
        File.WriteAllText(cfg, "[Stomach Audio]\nSwallowedVoiceHearingDistance = 8\n[Tongue Visuals]\nTipThickness = 4\n");
        var plugin = ExampleHost.LoadPlugin()!;
        Assert.Equal(9, plugin.Config.Keys.Count);
        Assert.Equal(16f, RaptorDevConfig.SwallowedVoiceHearingDistance.Value);
        Assert.Equal(1f, RaptorDevConfig.TongueTipThickness.Value);
        Assert.Equal(0.5f, RaptorDevConfig.TongueShaftThickness.Value);
        Assert.True(RaptorDevConfig.ProtectSwallowedPlayersFromEnemies.Value && RaptorDevConfig.ProtectSwallowedPlayersFromTurrets.Value && RaptorDevConfig.ProtectSwallowedPlayersFromTheEar.Value);
        Assert.False(RaptorDevConfig.EnableTestHotkeys.Value || RaptorDevConfig.DebugHuntOnSight.Value || RaptorDevConfig.VerboseAILogging.Value);
        // Assignments are held within 3 to 30: writing 50 reads back 30, and writing 1 reads back
        // 3.
        RaptorDevConfig.SwallowedVoiceHearingDistance.Value = 50f;
        Assert.Equal(30f, RaptorDevConfig.SwallowedVoiceHearingDistance.Value);
        RaptorDevConfig.SwallowedVoiceHearingDistance.Value = 1f;
        Assert.Equal(3f, RaptorDevConfig.SwallowedVoiceHearingDistance.Value);
    }

    [Fact]
    public void BestiaryShowsItsTextAndPlaysTheVideoOnlyWhenPresent()
    {
        var terminal = NewTerminal();
        string plugin = PluginCopy("lethal_raptor_bestiary_entry.txt");
        // CRLF line breaks become LF, and the run of three blank lines shrinks to one. The
        // creature name is upper-cased on top, and two newlines end the text.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(plugin)!, "assets", "lethal_raptor_bestiary_entry.txt"), "Seen\r\n\r\n\r\n\r\nat dusk.");
        ExampleHost.LoadPlugin(plugin);
        var entry = Enemies.spawnableEnemies.Single().terminalNode;
        Assert.Equal("BLACK VULTURE\n\nSeen\n\nat dusk.\n\n", entry.displayText);
        terminal.LoadTerminalImage(entry);
        // With no turntable video file beside the assets, loading the terminal image leaves the
        // video player stopped.
        Assert.False(terminal.videoPlayer.isPlaying);

        // Both resets are needed so that the second load registers one fresh entry for Single() to
        // find.
        EngineLoop.Reset();
        Enemies.spawnableEnemies.Clear();
        terminal = NewTerminal();
        plugin = PluginCopy("lethal_raptor_bestiary_entry.txt");
        // Sixteen zero bytes are enough here, because the assertions check only the file's
        // presence and its name in the player's url.
        File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(plugin)!, "assets", "raptor_bestiary_turntable.m4v"), new byte[16]);
        ExampleHost.LoadPlugin(plugin);
        entry = Enemies.spawnableEnemies.Single().terminalNode;
        Assert.StartsWith("BLACK VULTURE\n\n", entry.displayText);
        terminal.LoadTerminalImage(entry);
        Assert.True(terminal.videoPlayer.isPlaying);
        Assert.EndsWith("raptor_bestiary_turntable.m4v", terminal.videoPlayer.url);
        // Leaving the terminal has to stop the turntable video.
        terminal.QuitTerminal();
        Assert.False(terminal.videoPlayer.isPlaying);
    }

    [Fact]
    public void CheekIsolationRestoresTheAuthoredSubmeshOrderOrRefuses()
    {
        ExampleHost.LoadPlugin();
        var mesh = new UnityEngine.Mesh { vertices = new UnityEngine.Vector3[52755], subMeshCount = 5 };
        string[] exported = { "Raptor_Cheeks", "Raptor_Skin", "Raptor_Sapsucker_Belly", "Mouth_Interior", "Raptor_MainEyes" };
        // Submesh i gets one degenerate triangle made of index i, so after reordering its
        // triangles still show which exported slot it came from.
        for (int i = 0; i < 5; i++) mesh.SetTriangles(new[] { i, i, i }, i);
        var body = new RaptorModelData.Skin { Mesh = mesh, Materials = exported };
        Assert.True(RaptorCheekIsolation.TryInstall(body));
        // The exported order Cheeks(0), Skin(1), Belly(2), Mouth(3), Eyes(4) becomes Skin, Mouth,
        // Eyes, Cheeks, Belly. The triangles move with their materials: submesh 0 now holds 1,
        // submesh 3 holds 0 and submesh 4 holds 2.
        Assert.Equal(new[] { "Raptor_Skin", "Mouth_Interior", "Raptor_MainEyes", "Raptor_Cheeks", "Raptor_Sapsucker_Belly" }, body.Materials);
        Assert.Equal(new[] { 1, 1, 1 }, mesh.GetTriangles(0));
        Assert.Equal(new[] { 0, 0, 0 }, mesh.GetTriangles(3));
        Assert.Equal(new[] { 2, 2, 2 }, mesh.GetTriangles(4));

        // This list has Raptor_Skin twice and no Raptor_Cheeks, and TryInstall refuses it.
        var other = new RaptorModelData.Skin { Mesh = mesh, Materials = new[] { "Raptor_Skin", "Mouth_Interior", "Raptor_MainEyes", "Raptor_Skin", "Raptor_Sapsucker_Belly" } };
        Assert.False(RaptorCheekIsolation.TryInstall(other));
    }

    static Terminal NewTerminal()
    {
        // The video player, the raw image and the 64×64 render texture are the fields
        // LoadTerminalImage and QuitTerminal work on.
        var terminal = new GameObject("Terminal").AddComponent<Terminal>();
        terminal.videoPlayer = terminal.gameObject.AddComponent<UnityEngine.Video.VideoPlayer>();
        terminal.terminalImage = terminal.gameObject.AddComponent<UnityEngine.UI.RawImage>();
        terminal.videoTexture = new RenderTexture(64, 64, 0);
        return terminal;
    }

    [Fact]
    public void SpawnedRaptorRoamsAndWalks()
    {
        StartRound();
        var raptor = ExampleHost.SpawnRaptor(Vector3.zero);
        // Ten seconds of engine time with no player nearby.
        EngineLoop.Run(10f);
        // Behaviour state 0 is the roaming state that the test name describes. The raptor must
        // also have moved more than 4 m from the origin and must be walking along a NavMesh path.
        Assert.Equal(0, raptor.currentBehaviourStateIndex);
        Assert.True(raptor.transform.position.magnitude > 4f);
        Assert.Equal("Walk_Creepy", raptor.PosePlayer.ClipName);
        // The MapDot child shows the raptor on the ship's radar.
        Assert.NotNull(raptor.transform.Find("MapDot"));
        Assert.True(raptor.agent.hasPath);
    }
}
