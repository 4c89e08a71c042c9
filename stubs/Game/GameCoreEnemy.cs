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
    public bool moveTowardsDestination = true;
    public Vector3 destination;
    public float AIIntervalTime = 0.2f;
    public float updatePositionThreshold = 1f;
    public float syncMovementSpeed = 0.22f;
    public float exitVentAnimationTime = 1f;
    public float openDoorSpeedMultiplier = 1f;
    public Vector3 serverPosition;
    public NavMeshPath path1;
    public EnemyBehaviourState[] enemyBehaviourStates;
    public EnemyBehaviourState currentBehaviourState;
    public int currentBehaviourStateIndex;
    public int previousBehaviourStateIndex;
    public AISearchRoutine currentSearch;
    public Coroutine searchCoroutine;
    public float stunNormalizedTimer;
    public int stunnedIndefinitely;
    public PlayerControllerB stunnedByPlayer;
    public SkinnedMeshRenderer[] skinnedMeshRenderers;
    public MeshRenderer[] meshRenderers;
    private float updateDestinationInterval;
    private Vector3 syncVelocity;

    public virtual void Start() {
        if (agent == null) agent = GetComponentInChildren<NavMeshAgent>();
        if (skinnedMeshRenderers == null) skinnedMeshRenderers = GetComponentsInChildren<SkinnedMeshRenderer>();
        if (meshRenderers == null) meshRenderers = GetComponentsInChildren<MeshRenderer>();
        path1 = new NavMeshPath();
        serverPosition = transform.position;
        RoundManager round = RoundManager.Instance;
        if (round != null) {
            thisEnemyIndex = round.numberOfEnemiesInScene++;
            if (!round.SpawnedEnemies.Contains(this)) round.SpawnedEnemies.Add(this);
        }
        GetAINodes();
        if (enemyBehaviourStates != null && currentBehaviourStateIndex >= 0 && currentBehaviourStateIndex < enemyBehaviourStates.Length)
            currentBehaviourState = enemyBehaviourStates[currentBehaviourStateIndex];
        updateDestinationInterval = AIIntervalTime;
    }

    public virtual void Update() {
        if (stunNormalizedTimer >= 0f) {
            float multiplier = enemyType != null && enemyType.stunTimeMultiplier > 0f ? enemyType.stunTimeMultiplier : 1f;
            stunNormalizedTimer -= Time.deltaTime / multiplier;
        } else {
            stunnedByPlayer = null;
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
        GameObject[] listed = round == null ? null : isOutside ? round.outsideAINodes : round.insideAINodes;
        allAINodes = listed != null && listed.Length > 0 ? listed : GameObject.FindGameObjectsWithTag(isOutside ? "OutsideAINode" : "AINode");
    }

    public void SetEnemyOutside(bool outside = false) {
        isOutside = outside;
        GetAINodes();
    }

    public void SyncPositionToClients() {
        serverPosition = transform.position;
        UpdateEnemyPositionClientRpc(serverPosition);
    }

    public void UpdateEnemyPositionClientRpc(Vector3 newPos) {
        serverPosition = newPos;
    }

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false) {
        if (checkForPath) {
            if (path1 == null) path1 = new NavMeshPath();
            if (agent == null || !agent.enabled || !agent.isOnNavMesh || !agent.CalculatePath(position, path1) || path1.status != NavMeshPathStatus.PathComplete)
                return false;
        }
        moveTowardsDestination = true;
        movingTowardsTargetPlayer = false;
        destination = position;
        return true;
    }

    public void SwitchToBehaviourState(int stateIndex) {
        SwitchToBehaviourStateOnLocalClient(stateIndex);
        SwitchToBehaviourServerRpc(stateIndex);
    }

    public void SwitchToBehaviourServerRpc(int stateIndex) {
        SwitchToBehaviourClientRpc(stateIndex);
    }

    public void SwitchToBehaviourClientRpc(int stateIndex) {
        if (stateIndex != currentBehaviourStateIndex) SwitchToBehaviourStateOnLocalClient(stateIndex);
    }

    public void SwitchToBehaviourStateOnLocalClient(int stateIndex) {
        if (currentBehaviourStateIndex == stateIndex && currentBehaviourState != null) return;
        previousBehaviourStateIndex = currentBehaviourStateIndex;
        currentBehaviourStateIndex = stateIndex;
        currentBehaviourState = enemyBehaviourStates != null && stateIndex >= 0 && stateIndex < enemyBehaviourStates.Length ? enemyBehaviourStates[stateIndex] : null;
        if (currentBehaviourState == null) return;
        if (currentBehaviourState.playOneShotVoice && creatureVoice != null && currentBehaviourState.VoiceClip != null)
            creatureVoice.PlayOneShot(currentBehaviourState.VoiceClip);
        if (currentBehaviourState.playOneShotSFX && creatureSFX != null && currentBehaviourState.SFXClip != null)
            creatureSFX.PlayOneShot(currentBehaviourState.SFXClip);
    }

    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null) {
        StopSearch(currentSearch, true);
        currentSearch = newSearch ?? new AISearchRoutine();
        currentSearch.currentSearchStartPosition = startOfSearch;
        if (allAINodes == null || allAINodes.Length == 0) GetAINodes();
        currentSearch.unsearchedNodes = NodesWithinSearchWidth(currentSearch);
        currentSearch.inProgress = true;
        searchCoroutine = StartCoroutine(CurrentSearchCoroutine(currentSearch));
    }

    public void StopSearch(AISearchRoutine search, bool clear = true) {
        if (search == null) return;
        search.inProgress = false;
        if (search == currentSearch && searchCoroutine != null) {
            StopCoroutine(searchCoroutine);
            searchCoroutine = null;
        }
        if (clear) {
            search.unsearchedNodes = new List<GameObject>();
            search.currentTargetNode = null;
            search.timesFinishingSearch = 0;
        }
    }

    private List<GameObject> NodesWithinSearchWidth(AISearchRoutine search) {
        List<GameObject> nodes = new List<GameObject>();
        if (allAINodes == null) return nodes;
        foreach (GameObject node in allAINodes)
            if (node != null && Vector3.Distance(node.transform.position, search.currentSearchStartPosition) <= search.searchWidth)
                nodes.Add(node);
        return nodes;
    }

    private IEnumerator CurrentSearchCoroutine(AISearchRoutine search) {
        yield return null;
        while (search.inProgress) {
            if (search.unsearchedNodes.Count == 0) {
                search.timesFinishingSearch++;
                if (!search.loopSearch) {
                    search.inProgress = false;
                    searchCoroutine = null;
                    yield break;
                }
                search.unsearchedNodes = NodesWithinSearchWidth(search);
                if (search.unsearchedNodes.Count == 0) {
                    yield return new WaitForSeconds(1f);
                    continue;
                }
            }
            GameObject node = null;
            float best = float.MaxValue;
            foreach (GameObject candidate in search.unsearchedNodes) {
                if (candidate == null) continue;
                float distance = (candidate.transform.position - transform.position).sqrMagnitude;
                if (distance < best) { best = distance; node = candidate; }
            }
            if (node == null) {
                search.unsearchedNodes.Clear();
                yield return null;
                continue;
            }
            search.unsearchedNodes.Remove(node);
            search.currentTargetNode = node;
            SetDestinationToPosition(node.transform.position);
            float startedAt = Time.time;
            while (search.inProgress && node != null && Vector3.Distance(transform.position, node.transform.position) > search.searchPrecision && Time.time - startedAt < 20f)
                yield return null;
            yield return null;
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

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) {
        HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) {
        if (playHitSFX && enemyType != null && enemyType.hitBodySFX != null && creatureSFX != null && !isEnemyDead)
            creatureSFX.PlayOneShot(enemyType.hitBodySFX);
    }

    public virtual void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null) {
        if (isEnemyDead || enemyType == null || !enemyType.canBeStunned) return;
        if (setToStunned) {
            stunNormalizedTimer = setToStunTime;
            stunnedByPlayer = setStunnedByPlayer;
        } else {
            stunNormalizedTimer = 0f;
            stunnedByPlayer = null;
        }
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false) {
        if (!IsOwner) return;
        bool destroy = overrideDestroy || (enemyType != null && enemyType.destroyOnDeath);
        KillEnemy(destroy);
        KillEnemyServerRpc(destroy);
    }

    public void KillEnemyServerRpc(bool destroy) {
        KillEnemyClientRpc(destroy);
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
        if (isEnemyDead || (enemyType != null && !enemyType.canDie)) return;
        isEnemyDead = true;
        stunNormalizedTimer = 0f;
        targetPlayer = null;
        movingTowardsTargetPlayer = false;
        moveTowardsDestination = false;
        StopSearch(currentSearch, true);
        if (creatureVoice != null) creatureVoice.Stop();
        if (agent != null && agent.enabled && agent.isOnNavMesh) agent.ResetPath();
    }

    public void EnableEnemyMesh(bool enable, bool overrideDoNotSet = false, bool setCollidersToo = false) {
        if (skinnedMeshRenderers != null)
            foreach (SkinnedMeshRenderer renderer in skinnedMeshRenderers)
                if (renderer != null) renderer.enabled = enable;
        if (meshRenderers != null)
            foreach (MeshRenderer renderer in meshRenderers)
                if (renderer != null) renderer.enabled = enable;
        if (setCollidersToo)
            foreach (Collider collider in GetComponentsInChildren<Collider>(true))
                collider.enabled = enable;
    }

    public override void OnDestroy() {
        if (RoundManager.Instance != null) RoundManager.Instance.SpawnedEnemies.Remove(this);
        base.OnDestroy();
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
    public float PowerLevel = 1f;
    public int MaxCount = 1;
    public int numberSpawned;
    public AnimationCurve probabilityCurve;
    public AnimationCurve numberSpawnedFalloff;
    public int spawnInGroupsOf = 1;
    public bool canDie = true;
    public bool destroyOnDeath;
    public bool canBeStunned;
    public float stunTimeMultiplier = 1f;
    public bool disableAnimatorWhenFar;
    public NavSizeLimit SizeLimit;
    public EnemySize EnemySize;
    public EnemyWaterType WaterType;
    public MiscAnimation[] miscAnimations;
    public AudioClip[] audioClips;
    public AudioClip hitBodySFX;
}

public enum NavSizeLimit { NoLimit, MediumSpaces, SmallSpaces }

public enum EnemySize { Tiny, Medium, Giant }

public enum EnemyWaterType { None }

[Serializable]
public class EnemyBehaviourState {
    public string name;
    public string parameterString;
    public bool playOneShotVoice;
    public AudioClip VoiceClip;
    public bool playOneShotSFX;
    public AudioClip SFXClip;
}

[Serializable]
public class AISearchRoutine {
    public List<GameObject> unsearchedNodes = new List<GameObject>();
    public GameObject currentTargetNode;
    public Vector3 currentSearchStartPosition;
    public bool loopSearch = true;
    public int timesFinishingSearch;
    public bool inProgress;
    public float searchWidth = 200f;
    public float searchPrecision = 5f;
}

[Serializable]
public class SpawnableEnemyWithRarity {
    public EnemyType enemyType;
    public int rarity;
}
