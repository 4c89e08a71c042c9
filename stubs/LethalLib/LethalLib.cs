// Stand-in for LethalLib (network prefabs and enemy/item registration records): the library can't be had here.
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;

namespace LethalLib.Modules {

public class Levels {
    public enum LevelTypes { All, AssuranceLevel, VowLevel, MarchLevel, RendLevel, TitanLevel, AdamanceLevel }
}

public class NetworkPrefabs {
    static GameObject _prefabParent;

    // The hidden, inactive container every generated prefab sits under, so templates never run in a scene.
    static GameObject PrefabParent {
        get {
            if (_prefabParent == null) {
                _prefabParent = new GameObject("LethalLibGeneratedNetworkPrefabs") { hideFlags = HideFlags.HideAndDontSave };
                _prefabParent.SetActive(false);
                Object.DontDestroyOnLoad(_prefabParent);
            }
            return _prefabParent;
        }
    }

    public static GameObject CreateNetworkPrefab(string name) {
        var prefab = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave };
        prefab.transform.SetParent(PrefabParent.transform);
        prefab.AddComponent<NetworkObject>();
        return prefab;
    }
}

public class Enemies {
    public static List<SpawnableEnemy> spawnableEnemies = new List<SpawnableEnemy>();

    public class SpawnableEnemy {
        public EnemyType enemy;
        public Dictionary<Levels.LevelTypes, int> levelRarities;
        public TerminalNode terminalNode;
        public TerminalKeyword infoKeyword;
    }

    public static void RegisterEnemy(EnemyType enemy, Dictionary<Levels.LevelTypes, int> levelRarities, Dictionary<string, int> customLevelRarities, TerminalNode infoNode, TerminalKeyword infoKeyword) =>
        spawnableEnemies.Add(new SpawnableEnemy { enemy = enemy, levelRarities = levelRarities, terminalNode = infoNode, infoKeyword = infoKeyword });
}

public class Items {
    public static List<PlainItem> plainItems = new List<PlainItem>();

    public class PlainItem {
        public Item item;
    }

    public static void RegisterItem(Item plainItem) => plainItems.Add(new PlainItem { item = plainItem });
}

}

// Only its namespace is used (src/ names it in using directives).
namespace LethalLib.Extras {

public class SpawnableMapObjectDef : ScriptableObject { }

}
