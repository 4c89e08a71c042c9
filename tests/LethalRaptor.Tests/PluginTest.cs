using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using LethalLib.Modules;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LethalRaptor.Tests;

/// <summary>
/// Each test starts from an empty engine and registry, with the game folder (and so the config)
/// in a fresh temporary folder, and loads the plug-in as the example host does.
/// </summary>
public abstract class PluginTest : IDisposable
{
    protected readonly string Folder = Directory.CreateTempSubdirectory("raptor").FullName;
    private int _copies;

    protected PluginTest()
    {
        EngineLoop.Reset();
        BepInEx.Logging.Logger.Logged.Clear();
        Enemies.spawnableEnemies.Clear();
        Items.plainItems.Clear();
        AudioSource.allPlayed.Clear();
        // The fart clips are cached for the process, but the engine's reset destroyed them.
        typeof(RaptorWhoopieAudio).GetField("_clips", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);
        Paths.SetExecutablePath(Path.Combine(Folder, "game.exe"));
    }

    public void Dispose()
    {
        EngineLoop.Reset();
        Directory.Delete(Folder, true);
    }

    /// <summary>
    /// A plug-in folder of its own: the built DLL's path under Folder, with the shipped assets
    /// copied beside it, so a test can take files away or add them.
    /// </summary>
    protected string PluginCopy(params string[] leaveOut)
    {
        string shipped = Path.Combine(Path.GetDirectoryName(typeof(RaptorPlugin).Assembly.Location)!, "assets");
        string plugins = Path.Combine(Folder, "plugins" + _copies++);
        string assets = Directory.CreateDirectory(Path.Combine(plugins, "assets")).FullName;
        foreach (string file in Directory.GetFiles(shipped))
            if (!leaveOut.Contains(Path.GetFileName(file))) File.Copy(file, Path.Combine(assets, Path.GetFileName(file)));
        return Path.Combine(plugins, "LethalRaptor.dll");
    }

    protected static string[] Logged(LogLevel level) =>
        BepInEx.Logging.Logger.Logged.Where(e => e.Level == level).Select(e => e.Data.ToString()!).ToArray();

    /// <summary>
    /// An item of the given kind and name, spawned and grabbed by the player as the game hands
    /// over a grabbed item.
    /// </summary>
    protected static T Hold<T>(GameNetcodeStuff.PlayerControllerB player, string itemName) where T : GrabbableObject
    {
        var body = new GameObject(itemName) { layer = 6 };
        body.transform.position = player.transform.position;
        body.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        var network = body.AddComponent<Unity.Netcode.NetworkObject>();
        var item = body.AddComponent<T>();
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        item.itemProperties.itemName = itemName;
        network.Spawn();
        player.GrabObjectServerRpc(network);
        return item;
    }

    /// <summary>The plug-in loaded and a host round started with one local player.</summary>
    protected static GameNetcodeStuff.PlayerControllerB StartRound()
    {
        Assert.NotNull(ExampleHost.LoadPlugin());
        Assert.True(RaptorPlugin.RegistrationReady);
        return ExampleHost.StartRound();
    }

    /// <summary>
    /// Steps frames, doing the given action before each, until the condition holds (true) or the
    /// time is up (false).
    /// </summary>
    protected static bool RunUntil(Func<bool> done, float seconds, Action? eachFrame = null)
    {
        for (float end = Time.time + seconds; !done(); EngineLoop.Frame())
        {
            if (Time.time >= end) return false;
            eachFrame?.Invoke();
        }
        return true;
    }

    /// <summary>A body of its own with the given component, spawned on the network.</summary>
    protected static T Spawn<T>(string name, Vector3 position = default) where T : Component
    {
        var body = new GameObject(name);
        body.transform.position = position;
        var network = body.AddComponent<Unity.Netcode.NetworkObject>();
        var component = body.AddComponent<T>();
        network.Spawn();
        return component;
    }

    /// <summary>
    /// What left the mouth stands on the floor (y = 0 ± 0.3) below the point the given distance
    /// ahead of the mouth.
    /// </summary>
    protected static void AssertOnFloorAhead(Vector3 position, RaptorAI raptor, float ahead)
    {
        Vector3 spot = raptor.FeedItemMouthPoint + raptor.transform.forward * ahead;
        Assert.Equal(0f, position.y, 0.3f);
        Assert.True(new Vector2(position.x - spot.x, position.z - spot.z).magnitude < 0.3f);
    }

    /// <summary>The player stands the given distance straight in front of the raptor.</summary>
    protected static void StandInFront(GameNetcodeStuff.PlayerControllerB player, RaptorAI raptor, float distance = 10f) =>
        player.transform.position = raptor.transform.position + raptor.transform.forward * distance;
}
