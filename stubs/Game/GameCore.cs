// Stand-in for the game's own core classes (players, their bodies, threats, causes of death): the game can't be had here.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff {
public class PlayerControllerB : NetworkBehaviour, IVisibleThreat {
    public ulong playerClientId;
    public ulong actualClientId;
    public string playerUsername;
    public bool isPlayerControlled;
    public bool isPlayerDead;
    public int health = 100;
    public bool criticallyInjured;
    public float healthRegenerateTimer;
    public CauseOfDeath causeOfDeath;
    public bool overrideDontSpawnBody;
    public DeadBodyInfo deadBody;
    public Camera gameplayCamera;
    public Camera visorCamera;
    public Transform localVisor;
    public AudioListener activeAudioListener;
    public Collider playerCollider;
    public CharacterController thisController;
    public Transform thisPlayerBody;
    public SkinnedMeshRenderer thisPlayerModel;
    public SkinnedMeshRenderer thisPlayerModelLOD1;
    public SkinnedMeshRenderer thisPlayerModelLOD2;
    public SkinnedMeshRenderer thisPlayerModelArms;
    public ParticleSystem beamUpParticle;
    public int currentSuitID;
    /// <summary>
    /// This stub gives a player one item slot, and GrabObjectServerRpc and ReleaseHeldItem only
    /// ever use slot 0. The game's player has four slots and tracks which one is current.
    /// </summary>
    public GrabbableObject[] ItemSlots = new GrabbableObject[1];
    public GrabbableObject currentlyHeldObjectServer;
    public bool isHoldingObject;
    public bool isGrabbingObjectAnimation;
    public bool isInsideFactory;
    public bool isInHangarShipRoom;
    public bool isInElevator;
    public bool inSpecialInteractAnimation;
    public bool disableMoveInput;
    public bool disableLookInput;
    public bool disableInteract;
    public bool holdingWalkieTalkie;
    public bool speakingToWalkieTalkie;
    public bool voiceMuffledByEnemy;
    public AudioSource currentVoiceChatAudioSource;
    public PlayerVoiceIngameSettings currentVoiceChatIngameSettings;
    public EnemyAI enemyWaitingForBodyRagdoll;
    public EnemyAI redirectToEnemy;
    public List<GameObject> playerBloodPooledObjects = new List<GameObject>();

    // An unspawned player (a scene without networking) counts as the local one.
    private bool ActsLocally => IsOwner || !IsSpawned;

    private void Awake() {
        thisController = GetComponent<CharacterController>();
        playerCollider = thisController;
    }

    /// <summary>
    /// callRPC and hasDamageSFX are ignored here, so damage stays on this copy. The game's version
    /// sends the damage on to the other clients when callRPC is true.
    /// </summary>
    public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default) {
        if (!ActsLocally || isPlayerDead || !AllowPlayerDeath()) return;
        health = Mathf.Clamp(health - damageNumber, 0, 100);
        if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
        else if (damageNumber > 0 && !fallDamage) DropBlood();
    }

    /// <summary>
    /// The death is applied only on this copy. The game's KillPlayer also sends it to the server
    /// and the other clients, which this stub never does.
    /// </summary>
    public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default, bool setOverrideDropItem = false) {
        if (!ActsLocally || isPlayerDead || !AllowPlayerDeath()) return;
        isPlayerDead = true;
        isPlayerControlled = false;
        health = 0;
        this.causeOfDeath = causeOfDeath;
        inSpecialInteractAnimation = false;
        DropAllHeldItems();
        if (spawnBody && !overrideDontSpawnBody) {
            // A bare object holding only DeadBodyInfo, so its bodyParts stays null. The game
            // instantiates a ragdoll prefab here.
            deadBody = new GameObject("PlayerRagdoll").AddComponent<DeadBodyInfo>();
            deadBody.transform.position = transform.position;
        }
        StartOfRound round = StartOfRound.Instance;
        if (round == null) return;
        round.allPlayersDead = Array.TrueForAll(round.allPlayerScripts, player => !player.isPlayerControlled);
        // The local player's death is told to the infection at once, while the dying player is still where they died.
        if (round.localPlayerController == this)
            foreach (CadaverGrowthAI growth in FindObjectsOfType<CadaverGrowthAI>()) growth.OnLocalPlayerDie(this, causeOfDeath);
    }

    private bool AllowPlayerDeath() => StartOfRound.Instance == null || !StartOfRound.Instance.inShipPhase;

    public void DropBlood(Vector3 direction = default, bool leaveBlood = true, bool leaveFootprint = false) {
        if (leaveBlood) playerBloodPooledObjects.Add(new GameObject("PlayerBlood"));
    }

    public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true) {
        transform.position = pos;
        if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
    }

    public void CancelSpecialTriggerAnimations() {
        inSpecialInteractAnimation = false;
        isGrabbingObjectAnimation = false;
    }

    public void JumpToFearLevel(float targetFearLevel, bool onlyGoUp = true) {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || !ActsLocally) return;
        if (onlyGoUp && round.fearLevel > targetFearLevel) return;
        round.fearLevel = targetFearLevel;
    }

    /// <summary>
    /// The grab is applied directly with no networking. In the game this is a server RPC whose
    /// result reaches the clients through a client RPC.
    /// </summary>
    public void GrabObjectServerRpc(NetworkObjectReference grabbedObject) {
        if (!grabbedObject.TryGet(out NetworkObject networkObject)) return;
        GrabbableObject item = networkObject.GetComponentInChildren<GrabbableObject>();
        if (item == null || item.isHeld || item.isHeldByEnemy || !item.grabbable || isPlayerDead || ItemSlots[0] != null) return;
        ItemSlots[0] = item;
        currentlyHeldObjectServer = item;
        isHoldingObject = true;
        item.parentObject = transform;
        item.playerHeldBy = this;
        item.isHeld = true;
        item.heldByPlayerOnServer = true;
        item.hasHitGround = false;
        item.EnablePhysics(false);
    }

    public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true) {
        GrabbableObject item = currentlyHeldObjectServer;
        if (item == null) return;
        Transform parent = placeObject && parentObjectTo != null ? parentObjectTo.transform
            : RoundManager.Instance != null && RoundManager.Instance.mapPropsContainer != null ? RoundManager.Instance.mapPropsContainer.transform : null;
        item.parentObject = null;
        item.transform.SetParent(parent, true);
        if (placeObject && matchRotationOfParent && parent != null) item.transform.rotation = parent.rotation;
        Vector3 floor = placeObject ? (parent != null ? parent.TransformPoint(placePosition) : placePosition) : item.GetItemFloorPosition();
        item.startFallingPosition = parent != null ? parent.InverseTransformPoint(item.transform.position) : item.transform.position;
        item.targetFloorPosition = parent != null ? parent.InverseTransformPoint(floor) : floor;
        item.fallTime = 0f;
        item.hasHitGround = false;
        ReleaseHeldItem(item);
    }

    public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false) {
        for (int slot = 0; slot < ItemSlots.Length; slot++) {
            GrabbableObject item = ItemSlots[slot];
            if (item == null) continue;
            if (itemsFall) {
                item.parentObject = null;
                item.transform.SetParent(RoundManager.Instance != null && RoundManager.Instance.mapPropsContainer != null ? RoundManager.Instance.mapPropsContainer.transform : null, true);
                Vector3 floor = item.GetItemFloorPosition();
                Transform parent = item.transform.parent;
                item.startFallingPosition = parent != null ? parent.InverseTransformPoint(item.transform.position) : item.transform.position;
                item.targetFloorPosition = parent != null ? parent.InverseTransformPoint(floor) : floor;
                item.fallTime = 0f;
                item.hasHitGround = false;
            }
            ReleaseHeldItem(item);
        }
    }

    private void ReleaseHeldItem(GrabbableObject item) {
        ItemSlots[0] = currentlyHeldObjectServer = null;
        isHoldingObject = false;
        item.parentObject = null;
        item.isHeld = false;
        item.heldByPlayerOnServer = false;
        item.playerHeldBy = null;
        item.EnablePhysics(true);
    }

    public Transform GetThreatTransform() => transform;

    public Transform GetThreatLookTransform() => gameplayCamera != null ? gameplayCamera.transform : transform;

    public bool IsThreatDead() => isPlayerDead;
}
}

public interface IVisibleThreat {
    Transform GetThreatTransform();
    Transform GetThreatLookTransform();
    bool IsThreatDead();
}

public class DeadBodyInfo : MonoBehaviour {
    public Rigidbody[] bodyParts;

    public void DeactivateBody(bool setActive) {
        gameObject.SetActive(setActive);
    }
}

public enum CauseOfDeath { Unknown, Blast, Suffocation, Mauling, Gunshots, Drowning }
