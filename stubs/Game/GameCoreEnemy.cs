// Stand-in for the game's enemy base classes (EnemyAI, its collision relay, enemy types, AI search): the game can't be had here.
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyAI : NetworkBehaviour {
    public EnemyType enemyType;
    public Transform eye;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public AudioSource creatureSFX;
    public AudioSource creatureVoice;
    public GameObject[] allAINodes;
    public int thisEnemyIndex;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public bool isOutside;
    public bool isInsidePlayerShip;
    public bool inSpecialAnimation;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public bool moveTowardsDestination;
    public Vector3 destination;
    public float AIIntervalTime = 0.2f;
    public float updatePositionThreshold;
    public float syncMovementSpeed;
    public float exitVentAnimationTime;
    public Vector3 serverPosition;
    public EnemyBehaviourState[] enemyBehaviourStates;
    public EnemyBehaviourState currentBehaviourState;
    public int currentBehaviourStateIndex;
    public AISearchRoutine currentSearch;
    public float stunNormalizedTimer;
    public int stunnedIndefinitely;
    private float updateDestinationInterval;
    private Vector3 syncVelocity;
    private Coroutine searchCoroutine;

    public virtual void Start() {
        if (agent == null) agent = GetComponentInChildren<NavMeshAgent>();
        serverPosition = transform.position;
        RoundManager round = RoundManager.Instance;
        if (round != null) {
            thisEnemyIndex = round.SpawnedEnemies.Count;
            round.SpawnedEnemies.Add(this);
        }
        GetAINodes();
        updateDestinationInterval = AIIntervalTime;
    }

    public virtual void Update() {
        if (stunNormalizedTimer >= 0f) {
            float multiplier = enemyType != null && enemyType.stunTimeMultiplier > 0f ? enemyType.stunTimeMultiplier : 1f;
            stunNormalizedTimer -= Time.deltaTime / multiplier;
        }
        if (isEnemyDead) return;
        if (!IsOwner) {
            if (!inSpecialAnimation && IsSpawned)
                transform.position = Vector3.SmoothDamp(transform.position, serverPosition, ref syncVelocity, syncMovementSpeed);
            return;
        }
        if (movingTowardsTargetPlayer && targetPlayer != null && !inSpecialAnimation) {
            destination = targetPlayer.transform.position;
            moveTowardsDestination = true;
        }
        if (updateDestinationInterval >= 0f) {
            updateDestinationInterval -= Time.deltaTime;
        } else {
            DoAIInterval();
            updateDestinationInterval = AIIntervalTime;
        }
    }

    public virtual void DoAIInterval() {
        if (inSpecialAnimation) return;
        if (moveTowardsDestination && agent != null && agent.enabled && agent.isOnNavMesh) agent.SetDestination(destination);
        SyncPositionToClients();
    }

    public void GetAINodes() {
        RoundManager round = RoundManager.Instance;
        if (round != null) allAINodes = isOutside ? round.outsideAINodes : round.insideAINodes;
    }

    public void SetEnemyOutside(bool outside = false) {
        isOutside = outside;
        GetAINodes();
    }

    /// <summary>
    /// Only records the position locally, and updatePositionThreshold plays no part. The game's
    /// version sends the position to the other clients by RPC.
    /// </summary>
    public void SyncPositionToClients() {
        serverPosition = transform.position;
    }

    /// <summary>
    /// checkForPath is ignored and the result is always true. The game's version looks for a
    /// navigation path when asked and returns false if there is none.
    /// </summary>
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false) {
        moveTowardsDestination = true;
        movingTowardsTargetPlayer = false;
        destination = position;
        return true;
    }

    /// <summary>
    /// Only the local state changes. The game's version also sends the switch to the other clients.
    /// </summary>
    public void SwitchToBehaviourState(int stateIndex) {
        SwitchToBehaviourStateOnLocalClient(stateIndex);
    }

    public void SwitchToBehaviourClientRpc(int stateIndex) {
        SwitchToBehaviourStateOnLocalClient(stateIndex);
    }

    public void SwitchToBehaviourStateOnLocalClient(int stateIndex) {
        currentBehaviourStateIndex = stateIndex;
        currentBehaviourState = enemyBehaviourStates != null ? enemyBehaviourStates[stateIndex] : null;
    }

    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null) {
        StopSearch(currentSearch);
        currentSearch = newSearch ?? new AISearchRoutine();
        searchCoroutine = StartCoroutine(Search());
    }

    /// <summary>
    /// Both arguments are ignored: this only stops the coroutine, and currentSearch keeps its
    /// value. The game's version resets the search's progress when clear is true.
    /// </summary>
    public void StopSearch(AISearchRoutine search, bool clear = true) {
        if (searchCoroutine != null) StopCoroutine(searchCoroutine);
        searchCoroutine = null;
    }

    // Walks to the AI nodes in turn, the nearest not yet visited first, and starts over once all are visited.
    private IEnumerator Search() {
        // This stub's search visits every node, nearest first. The game's AISearchRoutine carries
        // settings such as search width and precision, which the empty class here lacks.
        List<GameObject> unvisited = new List<GameObject>();
        while (true) {
            if (unvisited.Count == 0) unvisited.AddRange(allAINodes ?? new GameObject[0]);
            GameObject node = null;
            foreach (GameObject candidate in unvisited)
                if (node == null || Vector3.Distance(candidate.transform.position, transform.position) < Vector3.Distance(node.transform.position, transform.position))
                    node = candidate;
            yield return null;
            if (node == null) continue;
            unvisited.Remove(node);
            SetDestinationToPosition(node.transform.position);
            agent.SetDestination(destination);
            while (agent.remainingDistance > agent.stoppingDistance) yield return null;
        }
    }

    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool checkMask = false) {
        if (playerScript == null || playerScript.isPlayerDead || !playerScript.isPlayerControlled) return false;
        if (cannotBeInShip && playerScript.isInHangarShipRoom) return false;
        if (!overrideInsideFactoryCheck && playerScript.isInsideFactory == isOutside) return false;
        return true;
    }

    // Plain loops over allPlayerScripts: a transpiler looks for "ldelem.ref; ldfld gameplayCamera" as the
    // first statement load and for the loop's "i++" as the method's last "ldloc; ldc.i4.1; add; stloc".
    public PlayerControllerB CheckLineOfSightForPlayer(float width = 45f, int range = 60, int proximityAwareness = -1) {
        if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null) return null;
        Transform eyeTransform = eye != null ? eye : transform;
        for (int i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++) {
            if (StartOfRound.Instance.allPlayerScripts[i] == null) continue;
            Camera camera = StartOfRound.Instance.allPlayerScripts[i].gameplayCamera;
            if (camera == null || !PlayerIsTargetable(StartOfRound.Instance.allPlayerScripts[i])) continue;
            Vector3 cameraPosition = camera.transform.position;
            float distance = Vector3.Distance(eyeTransform.position, cameraPosition);
            if (distance >= range) continue;
            if (Physics.Linecast(eyeTransform.position, cameraPosition, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) continue;
            if (Vector3.Angle(eyeTransform.forward, cameraPosition - eyeTransform.position) < width || (proximityAwareness >= 0 && distance < proximityAwareness))
                return StartOfRound.Instance.allPlayerScripts[i];
        }
        return null;
    }

    public PlayerControllerB CheckLineOfSightForClosestPlayer(float width = 45f, int range = 60, int proximityAwareness = -1, float bufferDistance = 0f) {
        if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null) return null;
        Transform eyeTransform = eye != null ? eye : transform;
        PlayerControllerB closest = null;
        float closestDistance = float.MaxValue;
        float targetDistance = float.MaxValue;
        for (int i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++) {
            if (StartOfRound.Instance.allPlayerScripts[i] == null) continue;
            Camera camera = StartOfRound.Instance.allPlayerScripts[i].gameplayCamera;
            if (camera == null || !PlayerIsTargetable(StartOfRound.Instance.allPlayerScripts[i])) continue;
            Vector3 cameraPosition = camera.transform.position;
            float distance = Vector3.Distance(eyeTransform.position, cameraPosition);
            if (distance >= range) continue;
            if (Physics.Linecast(eyeTransform.position, cameraPosition, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) continue;
            if (Vector3.Angle(eyeTransform.forward, cameraPosition - eyeTransform.position) >= width && (proximityAwareness < 0 || distance >= proximityAwareness)) continue;
            if (StartOfRound.Instance.allPlayerScripts[i] == targetPlayer) targetDistance = distance;
            if (distance < closestDistance) {
                closestDistance = distance;
                closest = StartOfRound.Instance.allPlayerScripts[i];
            }
        }
        if (closest != null && targetPlayer != null && closest != targetPlayer && targetDistance - closestDistance <= bufferDistance)
            return targetPlayer;
        return closest;
    }

    public virtual void OnCollideWithPlayer(Collider other) {
    }

    public virtual void OnCollideWithEnemy(Collider other, EnemyAI collidedEnemy = null) {
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) {
    }

    public virtual void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null) {
        if (!isEnemyDead && enemyType != null && enemyType.canBeStunned) stunNormalizedTimer = setToStunned ? setToStunTime : 0f;
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false) {
        if (IsOwner) KillEnemy(overrideDestroy);
    }

    public void KillEnemyClientRpc(bool destroy) {
        if (destroy || !isEnemyDead) KillEnemy(destroy);
    }

    public virtual void KillEnemy(bool destroy = false) {
        if (destroy) {
            if (this == null || gameObject == null) return;
            if (IsServer && NetworkObject != null && NetworkObject.IsSpawned) NetworkObject.Despawn(true);
            else if (!IsSpawned) Destroy(gameObject);
            return;
        }
        if (isEnemyDead) return;
        isEnemyDead = true;
        stunNormalizedTimer = 0f;
        targetPlayer = null;
        movingTowardsTargetPlayer = false;
        moveTowardsDestination = false;
        StopSearch(currentSearch, true);
        if (creatureVoice != null) creatureVoice.Stop();
        if (agent != null && agent.enabled && agent.isOnNavMesh) agent.ResetPath();
    }

    /// <summary>
    /// Every child renderer is switched, and setCollidersToo is ignored, so colliders stay as they
    /// were. In the game that flag switches them as well.
    /// </summary>
    public void EnableEnemyMesh(bool enable, bool overrideDoNotSet = false, bool setCollidersToo = false) {
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>()) renderer.enabled = enable;
    }
}

public class EnemyAICollisionDetect : MonoBehaviour {
    public EnemyAI mainScript;
    public bool canCollideWithEnemies;
    public bool alwaysAllowHitting;

    private void OnTriggerStay(Collider other) {
        if (mainScript == null || other == null) return;
        if (other.CompareTag("Player")) {
            mainScript.OnCollideWithPlayer(other);
            return;
        }
        if (canCollideWithEnemies && other.CompareTag("Enemy")) {
            EnemyAICollisionDetect detect = other.GetComponent<EnemyAICollisionDetect>();
            if (detect != null && detect.mainScript != null && detect.mainScript != mainScript)
                mainScript.OnCollideWithEnemy(other, detect.mainScript);
        }
    }
}

public class EnemyType : ScriptableObject {
    public string enemyName;
    public GameObject enemyPrefab;
    public float PowerLevel;
    public int MaxCount;
    public int numberSpawned;
    public AnimationCurve probabilityCurve;
    public AnimationCurve numberSpawnedFalloff;
    public int spawnInGroupsOf;
    public bool canDie;
    public bool canBeStunned;
    public float stunTimeMultiplier;
    public bool disableAnimatorWhenFar;
    public NavSizeLimit SizeLimit;
    public EnemySize EnemySize;
    public EnemyWaterType WaterType;
    public MiscAnimation[] miscAnimations;
    public AudioClip[] audioClips;
}

public enum NavSizeLimit { MediumSpaces }

public enum EnemySize { Giant }

public enum EnemyWaterType { None }

[Serializable]
public class EnemyBehaviourState {
    public string name;
    public string parameterString;
    public bool playOneShotVoice;
    public bool playOneShotSFX;
}

[Serializable]
public class AISearchRoutine {
}

[Serializable]
public class SpawnableEnemyWithRarity {
    public EnemyType enemyType;
    public int rarity;
}
