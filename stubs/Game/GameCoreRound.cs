// Stand-in for the game's round, network-manager and item classes (StartOfRound, RoundManager, GrabbableObject, Item…): the game can't be had here.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Scene singletons for the round, enemy spawning, network manager and time of day each register
/// themselves in Awake, and on destroy they clear the static only if they are still the registered
/// instance. At round end, on the server only, RoundManager removes items: it drops any that are
/// still held, despawns networked ones and destroys the rest, and it keeps ship-room items that are
/// not deactivated unless all items are asked for. GameNetworkManager records each ship-room item
/// that is active, not used up and has item properties as a name|value|position string. A
/// GrabbableObject that spawns on the ground slides from its start to the raycast floor below in a
/// quarter second, since fallTime grows by 4 per second, and then calls OnHitGround. While a
/// battery item is in use, it loses 1/batteryUsage charge per second, so a batteryUsage of 4
/// empties a full charge in 4 seconds, and then it calls UseUpBatteries.
/// </summary>
public class StartOfRound : NetworkBehaviour {
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public PlayerControllerB localPlayerController;
    public bool allPlayersDead;
    public bool inShipPhase;
    public bool shipIsLeaving;
    public int randomMapSeed;
    public int collidersAndRoomMaskAndDefault = (1 << 0) | (1 << 8) | (1 << 11);
    public Collider shipBounds;
    public VehicleController attachedVehicle;
    public ManualCameraRenderer mapScreen;
    public AllItemsList allItemsList;
    public List<GameObject> playerRagdolls = new List<GameObject>();
    public float fearLevel;

    private void Awake() {
        Instance = this;
    }

    public override void OnDestroy() {
        if (Instance == this) Instance = null;
        base.OnDestroy();
    }

    // A player speaking into a walkie-talkie is heard over the radio, flat (2D), by a local player holding one.
    public void UpdatePlayerVoiceEffects() {
        foreach (PlayerControllerB player in allPlayerScripts)
            if (player != localPlayerController && player.currentVoiceChatIngameSettings != null)
                player.currentVoiceChatIngameSettings.set2D = localPlayerController.holdingWalkieTalkie && player.speakingToWalkieTalkie;
    }
}

public class RoundManager : NetworkBehaviour {
    public static RoundManager Instance { get; private set; }
    public SelectableLevel currentLevel;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public float currentEnemyPower;
    public GameObject[] insideAINodes;
    public GameObject[] outsideAINodes;
    public GameObject mapPropsContainer;

    private void Awake() {
        Instance = this;
    }

    private void Start() {
        insideAINodes = GameObject.FindGameObjectsWithTag("AINode");
        outsideAINodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
    }

    public override void OnDestroy() {
        if (Instance == this) Instance = null;
        base.OnDestroy();
    }

    // The navigation stand-in has one area, open to enemies of every size.
    public int GetLayermaskForEnemySizeLimit(EnemyType enemyType, bool ignoreSizeLimit = false, int defaultMask = -1) {
        return defaultMask;
    }

    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null) {
        GameObject spawned = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        NetworkObject networkObject = spawned.GetComponentInChildren<NetworkObject>();
        networkObject.Spawn(true);
        return networkObject;
    }

    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false) {
        if (!IsServer) return;
        foreach (GrabbableObject item in FindObjectsOfType<GrabbableObject>()) {
            if (!despawnAllItems && item.isInShipRoom && !item.deactivated) continue;
            if (item.isHeld && item.playerHeldBy != null) item.playerHeldBy.DropAllHeldItems();
            NetworkObject networkObject = item.NetworkObject;
            if (networkObject != null && networkObject.IsSpawned) networkObject.Despawn(true);
            else Destroy(item.gameObject);
        }
    }
}

public class GameNetworkManager : MonoBehaviour {
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    public List<string> savedShipItems = new List<string>();

    private void Awake() {
        Instance = this;
    }

    private void OnDestroy() {
        if (Instance == this) Instance = null;
    }

    public void SaveItemsInShip() {
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
        savedShipItems.Clear();
        foreach (GrabbableObject item in FindObjectsOfType<GrabbableObject>()) {
            if (item == null || !item.isInShipRoom || item.deactivated || item.itemUsedUp || item.itemProperties == null) continue;
            savedShipItems.Add(item.itemProperties.itemName + "|" + item.scrapValue + "|" + item.transform.position);
        }
    }
}

public class TimeOfDay : NetworkBehaviour {
    public static TimeOfDay Instance { get; private set; }
    public WeatherEffect[] effects;

    private void Awake() {
        Instance = this;
    }

    public override void OnDestroy() {
        if (Instance == this) Instance = null;
        base.OnDestroy();
    }
}

public class SelectableLevel : ScriptableObject {
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
}

public class AllItemsList : ScriptableObject {
    public List<Item> itemsList = new List<Item>();
}

public class Item : ScriptableObject {
    public string itemName;
    public int itemId;
    public GameObject spawnPrefab;
    public Sprite itemIcon;
    public string[] toolTips;
    public bool isScrap;
    public bool itemSpawnsOnGround = true;
    public bool canBeGrabbedBeforeGameStart;
    public bool twoHanded;
    public float weight;
    public int minValue;
    public int maxValue;
    public bool syncUseFunction;
    public bool holdButtonUse;
    public bool requiresBattery;
    public float batteryUsage = 1f;
    public Vector3 rotationOffset;
    public Vector3 positionOffset;
    public Vector3 restingRotation;
    public float verticalOffset;
    public int floorYOffset;
    public bool allowDroppingAheadOfPlayer;
    public string grabAnim;
    public string useAnim;
    public string pocketAnim;
    public string throwAnim;
}

[Serializable]
public class Battery {
    public bool empty;
    public float charge;

    public Battery(bool isEmpty, float chargeNumber) {
        empty = isEmpty;
        charge = chargeNumber;
    }
}

public class GrabbableObject : NetworkBehaviour {
    public Item itemProperties;
    public bool grabbable = true;
    public bool grabbableToEnemies;
    public bool deactivated;
    public bool isHeld;
    public bool isHeldByEnemy;
    public bool heldByPlayerOnServer;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public bool isInElevator;
    public bool isInShipRoom;
    public bool isBeingUsed;
    public bool itemUsedUp;
    public Battery insertedBattery;
    public int scrapValue;
    public float useCooldown;
    public MeshRenderer mainObjectRenderer;
    public Collider[] propColliders;
    public Rigidbody propBody;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    public float fallTime = 1f;
    public bool hasHitGround;

    public virtual void Start() {
        if (propColliders == null || propColliders.Length == 0) propColliders = GetComponentsInChildren<Collider>();
        if (propBody == null) propBody = GetComponent<Rigidbody>();
        if (itemProperties != null && itemProperties.requiresBattery && insertedBattery == null) insertedBattery = new Battery(false, 1f);
        if (itemProperties != null && itemProperties.itemSpawnsOnGround && !isHeld) {
            startFallingPosition = transform.localPosition;
            Vector3 floor = GetItemFloorPosition();
            targetFloorPosition = transform.parent != null ? transform.parent.InverseTransformPoint(floor) : floor;
            fallTime = 0f;
            hasHitGround = false;
        } else {
            fallTime = 1f;
            hasHitGround = true;
        }
    }

    public virtual void Update() {
        if (itemProperties != null && itemProperties.requiresBattery && isBeingUsed && insertedBattery != null && !insertedBattery.empty) {
            insertedBattery.charge = Mathf.Max(0f, insertedBattery.charge - Time.deltaTime / Mathf.Max(0.001f, itemProperties.batteryUsage));
            if (insertedBattery.charge <= 0f) {
                insertedBattery.empty = true;
                UseUpBatteries();
            }
        }
        if (isHeld || parentObject != null || hasHitGround) return;
        fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 4f);
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
        if (fallTime >= 1f) {
            hasHitGround = true;
            OnHitGround();
        }
    }

    public virtual void LateUpdate() {
        if (parentObject == null) return;
        Vector3 rotationOffset = itemProperties != null ? itemProperties.rotationOffset : Vector3.zero;
        Vector3 positionOffset = itemProperties != null ? itemProperties.positionOffset : Vector3.zero;
        transform.rotation = parentObject.rotation * Quaternion.Euler(rotationOffset);
        transform.position = parentObject.position + parentObject.rotation * positionOffset;
    }

    public Vector3 GetItemFloorPosition(Vector3 startPosition = default) {
        if (startPosition == Vector3.zero) startPosition = transform.position + Vector3.up * 0.15f;
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : (1 << 0) | (1 << 8) | (1 << 11);
        if (Physics.Raycast(startPosition, Vector3.down, out RaycastHit hit, 80f, mask, QueryTriggerInteraction.Ignore))
            return hit.point + Vector3.up * (itemProperties != null ? itemProperties.verticalOffset : 0f);
        return startPosition;
    }

    public void EnablePhysics(bool enable) {
        if (propColliders == null) return;
        foreach (Collider collider in propColliders) collider.enabled = enable;
    }

    public virtual void SetScrapValue(int setValueTo) {
        scrapValue = setValueTo;
    }

    public void UseItemOnClient(bool buttonDown = true) {
        ItemActivate(true, buttonDown);
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true) {
    }

    public virtual void UseUpBatteries() {
        isBeingUsed = false;
    }

    public virtual void OnHitGround() {
    }
}

public class PhysicsProp : GrabbableObject {
}
