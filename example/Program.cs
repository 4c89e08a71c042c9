// The host's part, since the game with BepInEx can't be had here: create the plug-in as the
// chainloader does, start a host round with one local player on a floor with a few AI nodes,
// spawn one raptor from the registered enemy type as the game spawns enemies, and step frames.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

public static class ExampleHost
{
    /// <summary>Loads the plug-in from the DLL beside this program, as the chainloader does.</summary>
    public static LethalRaptor.RaptorPlugin LoadPlugin(string? dllPath = null) =>
        Chainloader.LoadPlugin<LethalRaptor.RaptorPlugin>(dllPath ?? typeof(LethalRaptor.RaptorPlugin).Assembly.Location);

    /// <summary>
    /// A host round: a floor whose top is y = 0 on the level's layer, AI nodes, the round
    /// managers and one local player.
    /// </summary>
    public static PlayerControllerB StartRound()
    {
        var floor = new GameObject("Floor") { layer = LayerMask.NameToLayer("Room") };
        floor.transform.position = new Vector3(0f, -0.5f, 0f);
        floor.AddComponent<BoxCollider>().size = new Vector3(1000f, 1f, 1000f);
        for (int i = 0; i < 6; i++)
        {
            var node = new GameObject("AINode" + i) { tag = "AINode" };
            node.transform.position = new Vector3(Mathf.Cos(i * 1.047f) * 25f, 0f, Mathf.Sin(i * 1.047f) * 25f);
        }
        var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        var round = new GameObject("StartOfRound");
        round.AddComponent<NetworkObject>();
        round.AddComponent<StartOfRound>();
        var roundManager = new GameObject("RoundManager");
        roundManager.AddComponent<NetworkObject>();
        roundManager.AddComponent<RoundManager>();

        var player = AddPlayer(0, new Vector3(0f, 0f, 40f));
        network.StartHost();
        return player;
    }

    /// <summary>A player on the floor, listed in the round (and spawned once the host runs).</summary>
    public static PlayerControllerB AddPlayer(ulong id, Vector3 position)
    {
        var body = new GameObject("Player" + id) { tag = "Player", layer = 3 };
        body.transform.position = position;
        body.AddComponent<CharacterController>().center = new Vector3(0f, 1f, 0f);
        var networkObject = body.AddComponent<NetworkObject>();
        var player = body.AddComponent<PlayerControllerB>();
        var eyes = new GameObject("PlayerEye");
        eyes.transform.SetParent(body.transform, false);
        eyes.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        player.gameplayCamera = eyes.AddComponent<Camera>();
        player.playerClientId = id;
        player.playerUsername = "Player #" + id;
        player.isPlayerControlled = true;
        player.isInsideFactory = true;
        var round = StartOfRound.Instance;
        round.allPlayerScripts = round.allPlayerScripts.Append(player).ToArray();
        if (id == 0)
        {
            round.localPlayerController = player;
            GameNetworkManager.Instance.localPlayerController = player;
        }
        if (NetworkManager.Singleton.IsListening) networkObject.Spawn();
        return player;
    }

    /// <summary>Spawns the registered raptor as the game spawns an enemy.</summary>
    public static LethalRaptor.RaptorAI SpawnRaptor(Vector3 position)
    {
        var type = Enemies.spawnableEnemies.Last().enemy;
        NetworkObjectReference spawned = RoundManager.Instance.SpawnEnemyGameObject(position, 0f, -1, type);
        spawned.TryGet(out NetworkObject raptor);
        return raptor.GetComponent<LethalRaptor.RaptorAI>();
    }

    public static void Main()
    {
        var plugin = LoadPlugin();
        Console.WriteLine($"RegistrationReady={LethalRaptor.RaptorPlugin.RegistrationReady}");
        if (plugin == null || !LethalRaptor.RaptorPlugin.RegistrationReady) return;
        StartRound();
        var raptor = SpawnRaptor(Vector3.zero);
        for (int second = 1; second <= 20; second++)
        {
            EngineLoop.Run(1f);
            Console.WriteLine($"t={second,2}s state={raptor.currentBehaviourStateIndex} position={raptor.transform.position} clip={raptor.PosePlayer?.ClipName}");
        }
    }
}
