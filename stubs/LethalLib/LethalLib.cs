// Stand-in for LethalLib (network prefabs and enemy/item registration records): the library can't be had here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Unity.Netcode;

namespace LethalLib.Modules {

public class Levels {
    [Flags]
    public enum LevelTypes {
        None = 1 << 0,
        ExperimentationLevel = 1 << 2,
        AssuranceLevel = 1 << 3,
        VowLevel = 1 << 4,
        OffenseLevel = 1 << 5,
        MarchLevel = 1 << 6,
        RendLevel = 1 << 7,
        DineLevel = 1 << 8,
        TitanLevel = 1 << 9,
        Modded = 1 << 10,
        AdamanceLevel = 1 << 11,
        ArtificeLevel = 1 << 12,
        EmbrionLevel = 1 << 13,
        Vanilla = ExperimentationLevel | AssuranceLevel | VowLevel | OffenseLevel | MarchLevel | RendLevel | DineLevel | TitanLevel
            | AdamanceLevel | ArtificeLevel | EmbrionLevel,
        All = ~0
    }
}

public class NetworkPrefabs {
    static GameObject _prefabParent;

    // Stand-in only: every prefab registered, in order (the library keeps this list private).
    public static List<GameObject> RegisteredPrefabs { get; } = new List<GameObject>();

    // The hidden, inactive container every generated prefab sits under, so templates never run in a scene.
    static GameObject PrefabParent {
        get {
            if (_prefabParent == null) {
                _prefabParent = new GameObject("LethalLibGeneratedNetworkPrefabs") { hideFlags = HideFlags.HideAndDontSave };
                _prefabParent.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_prefabParent);
            }
            return _prefabParent;
        }
    }

    public static GameObject CreateNetworkPrefab(string name) {
        GameObject parent = PrefabParent;
        var prefab = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave };
        prefab.transform.SetParent(parent.transform);
        prefab.AddComponent<NetworkObject>();
        RegisterNetworkPrefab(prefab);
        return prefab;
    }

    public static void RegisterNetworkPrefab(GameObject prefab) {
        if (prefab is null) throw new ArgumentNullException(nameof(prefab), "The given argument for RegisterNetworkPrefab is null!");
        if (!RegisteredPrefabs.Contains(prefab)) RegisteredPrefabs.Add(prefab);
    }
}

public class Enemies {
    public static List<SpawnableEnemy> spawnableEnemies = new List<SpawnableEnemy>();

    public class SpawnableEnemy {
        public EnemyType enemy;
        public Dictionary<Levels.LevelTypes, int> levelRarities = new Dictionary<Levels.LevelTypes, int>();
        public Dictionary<string, int> customLevelRarities = new Dictionary<string, int>();
        public TerminalNode terminalNode;
        public TerminalKeyword infoKeyword;
        public string modName;

        public SpawnableEnemy(EnemyType enemy, Dictionary<Levels.LevelTypes, int> levelRarities = null, Dictionary<string, int> customLevelRarities = null) {
            this.enemy = enemy;
            if (levelRarities != null) foreach (var pair in levelRarities) this.levelRarities[pair.Key] = pair.Value;
            if (customLevelRarities != null) foreach (var pair in customLevelRarities) this.customLevelRarities[pair.Key] = pair.Value;
        }
    }

    // A second registration of the same enemy merges its rarities into the first record.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RegisterEnemy(EnemyType enemy, Dictionary<Levels.LevelTypes, int> levelRarities = null, Dictionary<string, int> customLevelRarities = null, TerminalNode infoNode = null, TerminalKeyword infoKeyword = null) {
        if (enemy == null) throw new ArgumentNullException(nameof(enemy));
        string modName = Assembly.GetCallingAssembly().GetName().Name;
        SpawnableEnemy existing = spawnableEnemies.FirstOrDefault(x => x.enemy == enemy);
        if (existing != null) {
            if (levelRarities != null) foreach (var pair in levelRarities) existing.levelRarities[pair.Key] = pair.Value;
            if (customLevelRarities != null) foreach (var pair in customLevelRarities) existing.customLevelRarities[pair.Key] = pair.Value;
            return;
        }
        spawnableEnemies.Add(new SpawnableEnemy(enemy, levelRarities, customLevelRarities) {
            terminalNode = infoNode,
            infoKeyword = infoKeyword,
            modName = modName
        });
    }
}

public class Items {
    public static List<Item> LethalLibItemList = new List<Item>();
    public static List<PlainItem> plainItems = new List<PlainItem>();

    public class PlainItem {
        public Item item;
        public string modName;

        public PlainItem(Item item) {
            this.item = item;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RegisterItem(Item plainItem) {
        if (plainItem == null) throw new ArgumentNullException(nameof(plainItem));
        string modName = Assembly.GetCallingAssembly().GetName().Name;
        if (!LethalLibItemList.Contains(plainItem)) LethalLibItemList.Add(plainItem);
        plainItems.Add(new PlainItem(plainItem) { modName = modName });
    }
}

}

namespace LethalLib.Extras {

public class SpawnableMapObjectDef : ScriptableObject { }

}
