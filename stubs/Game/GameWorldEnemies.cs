// Stand-in for the game's particular enemies (snare flea, tulip snake, masked, giant sapsucker, cadaver growth and bloom): the game can't be had here.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

[Serializable]
public class MiscAnimation {
}

// Clings to the first player it touches and bites every second until killed; death lets go.
public class CentipedeAI : EnemyAI {
    public PlayerControllerB clingingToPlayer;
    private float biteTimer;
    private const int BiteDamage = 10;

    public override void OnCollideWithPlayer(Collider other) {
        base.OnCollideWithPlayer(other);
        PlayerControllerB player = other != null ? other.GetComponent<PlayerControllerB>() : null;
        if (isEnemyDead || clingingToPlayer != null || player == null || player.isPlayerDead || !player.isPlayerControlled) return;
        ClingToPlayer(player);
    }

    private void ClingToPlayer(PlayerControllerB player) {
        clingingToPlayer = player;
        targetPlayer = player;
        biteTimer = 1f;
        if (agent != null) agent.enabled = false;
    }

    public override void Update() {
        base.Update();
        if (isEnemyDead || clingingToPlayer == null) return;
        if (clingingToPlayer.isPlayerDead || !clingingToPlayer.isPlayerControlled) {
            StopClingingToPlayer();
            return;
        }
        Transform head = clingingToPlayer.gameplayCamera != null ? clingingToPlayer.gameplayCamera.transform : clingingToPlayer.transform;
        transform.position = head.position + Vector3.up * 0.2f;
        biteTimer -= Time.deltaTime;
        if (biteTimer > 0f) return;
        biteTimer = 1f;
        clingingToPlayer.DamagePlayer(BiteDamage, true, true, CauseOfDeath.Suffocation);
    }

    private void StopClingingToPlayer() {
        clingingToPlayer = null;
        targetPlayer = null;
    }

    public override void KillEnemy(bool destroy = false) {
        base.KillEnemy(destroy);
        if (clingingToPlayer != null) StopClingingToPlayer();
    }
}

// Clings to the player it touches in the first free of five slots (slot 4 steers the flight) until killed.
public class FlowerSnakeEnemy : EnemyAI {
    public PlayerControllerB clingingToPlayer;
    public int clingPosition;

    public override void OnCollideWithPlayer(Collider other) {
        base.OnCollideWithPlayer(other);
        PlayerControllerB player = other != null ? other.GetComponent<PlayerControllerB>() : null;
        if (isEnemyDead || clingingToPlayer != null || player == null || player.isPlayerDead || !player.isPlayerControlled) return;
        bool[] taken = new bool[5];
        foreach (FlowerSnakeEnemy snake in FindObjectsOfType<FlowerSnakeEnemy>())
            if (snake != this && snake.clingingToPlayer == player && snake.clingPosition >= 0 && snake.clingPosition < taken.Length)
                taken[snake.clingPosition] = true;
        int slot = Array.IndexOf(taken, false);
        if (slot < 0) return;
        clingPosition = slot;
        clingingToPlayer = player;
        if (agent != null) agent.enabled = false;
    }

    public override void Update() {
        base.Update();
        if (isEnemyDead || clingingToPlayer == null) return;
        if (clingingToPlayer.isPlayerDead) {
            clingingToPlayer = null;
            return;
        }
        transform.position = clingingToPlayer.transform.position + Vector3.up * (1.4f + 0.1f * clingPosition);
    }

    public override void KillEnemy(bool destroy = false) {
        base.KillEnemy(destroy);
        clingingToPlayer = null;
    }
}

public class MaskedPlayerEnemy : EnemyAI {
    public PlayerControllerB mimickingPlayer;
    public bool allowSpawningWithoutPlayer;
    public int maskTypeIndex;
    private int suitId;

    public void SetMaskType(int maskType) {
        maskTypeIndex = maskType == 5 ? 1 : 0;
    }

    public void SetSuit(int suitId) {
        this.suitId = suitId;
    }

    // Hidden only from the player it copies while that player is still alive.
    public void SetVisibilityOfMaskedEnemy() {
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        EnableEnemyMesh(!(mimickingPlayer != null && mimickingPlayer == local && !local.isPlayerDead));
    }
}

public class EnemyAINestSpawnObject : MonoBehaviour {
    public EnemyType enemyType;
    public Transform[] nestPositions;
}

// Behaviour states: 0 guards the nest, 1 watches a threat, 2 attacks it (a bite every 1.2 s within 2.5 m).
public class GiantKiwiAI : EnemyAI {
    public GameObject birdNest;
    public Transform[] nestEggSpawnPositions;
    public IVisibleThreat abandonedThreat;
    private IVisibleThreat watchingThreat;
    private IVisibleThreat attackingThreat;
    private float behaviourTimer;
    private AudioSource birdNestAmbience;
    private bool hasSpawnedEggs;
    private bool syncedEggsPosition;
    private const int BiteDamage = 30;

    public override void Start() {
        base.Start();
        if (IsServer && birdNest == null) SpawnBirdNest();
    }

    public void SpawnBirdNest() {
        if (birdNest != null) return;
        birdNest = new GameObject("GiantKiwiNest");
        birdNest.transform.position = transform.position;
        EnemyAINestSpawnObject nest = birdNest.AddComponent<EnemyAINestSpawnObject>();
        nest.enemyType = enemyType;
        nestEggSpawnPositions = new Transform[3];
        for (int i = 0; i < nestEggSpawnPositions.Length; i++) {
            GameObject spot = new GameObject("EggPosition" + i);
            spot.transform.SetParent(birdNest.transform, false);
            spot.transform.localPosition = Quaternion.Euler(0f, i * 120f, 0f) * Vector3.forward * 0.4f;
            nestEggSpawnPositions[i] = spot.transform;
        }
        nest.nestPositions = nestEggSpawnPositions;
        birdNestAmbience = birdNest.AddComponent<AudioSource>();
        SpawnNestEggs();
    }

    // Eggs come from the item catalogue's egg prefab, one per nest position.
    public void SpawnNestEggs() {
        if (hasSpawnedEggs || !IsServer || nestEggSpawnPositions == null) return;
        hasSpawnedEggs = true;
        GameObject eggPrefab = null;
        AllItemsList catalogue = StartOfRound.Instance != null ? StartOfRound.Instance.allItemsList : null;
        if (catalogue != null)
            foreach (Item item in catalogue.itemsList)
                if (item != null && item.spawnPrefab != null && item.spawnPrefab.GetComponent<KiwiBabyItem>() != null) {
                    eggPrefab = item.spawnPrefab;
                    break;
                }
        if (eggPrefab == null) return;
        foreach (Transform spot in nestEggSpawnPositions) {
            if (spot == null) continue;
            GameObject egg = Instantiate(eggPrefab, spot.position, Quaternion.identity);
            NetworkObject networkObject = egg.GetComponent<NetworkObject>();
            if (networkObject != null) networkObject.Spawn();
        }
        syncedEggsPosition = true;
    }

    public override void DoAIInterval() {
        base.DoAIInterval();
        if (isEnemyDead || stunNormalizedTimer > 0f) return;
        Vector3 home = birdNest != null ? birdNest.transform.position : transform.position;
        switch (currentBehaviourStateIndex) {
            case 0:
                PlayerControllerB seen = ClosestVisiblePlayer(15f);
                if (seen != null && seen != abandonedThreat) {
                    watchingThreat = seen;
                    SwitchToBehaviourState(1);
                    break;
                }
                if (allAINodes != null && allAINodes.Length > 0 && UnityEngine.Random.value < 0.1f) {
                    GameObject node = allAINodes[UnityEngine.Random.Range(0, allAINodes.Length)];
                    if (node != null && Vector3.Distance(node.transform.position, home) < 25f) SetDestinationToPosition(node.transform.position);
                }
                break;
            case 1:
                if (!ThreatIsValid(watchingThreat, 20f)) {
                    watchingThreat = null;
                    SwitchToBehaviourState(0);
                    break;
                }
                Transform watched = watchingThreat.GetThreatTransform();
                if (Vector3.Distance(watched.position, home) < 8f || Vector3.Distance(watched.position, transform.position) < 6f)
                    ReactToThreatAttack(watchingThreat, false);
                break;
            case 2:
                IVisibleThreat chased = attackingThreat ?? watchingThreat;
                if (!ThreatIsValid(chased, 30f)) {
                    abandonedThreat = chased;
                    attackingThreat = null;
                    watchingThreat = null;
                    targetPlayer = null;
                    SwitchToBehaviourState(0);
                    break;
                }
                SetDestinationToPosition(chased.GetThreatTransform().position);
                break;
        }
    }

    public override void Update() {
        base.Update();
        if (isEnemyDead) return;
        behaviourTimer -= Time.deltaTime;
        if (creatureAnimator != null) creatureAnimator.SetBool("Attacking", currentBehaviourStateIndex == 2);
        if (currentBehaviourStateIndex != 2 || watchingThreat == null || behaviourTimer > 0f || stunNormalizedTimer > 0f) return;
        Transform threat = watchingThreat.GetThreatTransform();
        if (threat == null || watchingThreat.IsThreatDead() || Vector3.Distance(threat.position, transform.position) > 2.5f) return;
        behaviourTimer = 1.2f;
        PlayerControllerB player = threat.GetComponent<PlayerControllerB>();
        if (player != null) {
            player.DamagePlayer(BiteDamage, true, true, CauseOfDeath.Mauling);
            return;
        }
        EnemyAI enemy = threat.GetComponent<EnemyAI>();
        if (enemy != null && enemy != this) enemy.HitEnemy(3, null, true);
    }

    public override void OnCollideWithEnemy(Collider other, EnemyAI collidedEnemy = null) {
        base.OnCollideWithEnemy(other, collidedEnemy);
        if (collidedEnemy == null || collidedEnemy.isEnemyDead || currentBehaviourStateIndex != 2 || behaviourTimer > 0f) return;
        Transform threat = (attackingThreat ?? watchingThreat)?.GetThreatTransform();
        if (threat == null || threat.GetComponentInParent<EnemyAI>() != collidedEnemy) return;
        behaviourTimer = 1.2f;
        collidedEnemy.HitEnemy(3, null, true);
    }

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        if (isEnemyDead) return;
        enemyHP -= force;
        if (enemyHP <= 0) {
            KillEnemyOnOwnerClient();
            return;
        }
        if (playerWhoHit != null) ReactToThreatAttack(playerWhoHit, false);
    }

    private void ReactToThreatAttack(IVisibleThreat threat, bool forced = false) {
        if (threat == null || isEnemyDead || threat.IsThreatDead()) return;
        attackingThreat = threat;
        watchingThreat = threat;
        Transform threatTransform = threat.GetThreatTransform();
        PlayerControllerB player = threatTransform != null ? threatTransform.GetComponent<PlayerControllerB>() : null;
        if (player != null) targetPlayer = player;
        if (behaviourTimer < 0.3f) behaviourTimer = 0.3f;
        if (currentBehaviourStateIndex != 2) SwitchToBehaviourState(2);
    }

    private bool ThreatIsValid(IVisibleThreat threat, float range) {
        Transform threatTransform = threat != null ? threat.GetThreatTransform() : null;
        return threatTransform != null && !threat.IsThreatDead() && Vector3.Distance(threatTransform.position, transform.position) < range;
    }

    private PlayerControllerB ClosestVisiblePlayer(float range) {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null) return null;
        Vector3 from = eye != null ? eye.position : transform.position + Vector3.up;
        PlayerControllerB best = null;
        float bestDistance = range;
        foreach (PlayerControllerB player in round.allPlayerScripts) {
            if (!PlayerIsTargetable(player)) continue;
            float distance = Vector3.Distance(player.transform.position, transform.position);
            if (distance >= bestDistance) continue;
            if (Physics.Linecast(from, player.transform.position + Vector3.up, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) continue;
            best = player;
            bestDistance = distance;
        }
        return best;
    }
}

[Serializable]
public class PlayerInfection {
    public bool infected;
    public float infectionMeter;
    public float burstMeter;
    public bool severe;
    public bool emittingSpores;
    public bool bloomOnDeath;
    public GameObject backFlowers;
}

// Infected players' meters grow; a full burst meter or an eligible death bursts a standby bloom out of the player.
public class CadaverGrowthAI : EnemyAI {
    public PlayerInfection[] playerInfections = new PlayerInfection[0];
    public List<CadaverBloomAI> bloomEnemies = new List<CadaverBloomAI>();
    private System.Random playerDeathChanceRandom;
    private int numberOfInfected;
    private const float InfectionSeconds = 120f;
    private const float BurstSeconds = 20f;

    public override void Start() {
        base.Start();
        playerDeathChanceRandom = new System.Random(StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed + 155 : 155);
        EnsureInfections();
    }

    private void EnsureInfections() {
        int count = StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts != null ? StartOfRound.Instance.allPlayerScripts.Length : 0;
        if (playerInfections != null && playerInfections.Length >= count) return;
        PlayerInfection[] grown = new PlayerInfection[count];
        for (int i = 0; i < count; i++) grown[i] = playerInfections != null && i < playerInfections.Length && playerInfections[i] != null ? playerInfections[i] : new PlayerInfection();
        playerInfections = grown;
    }

    public override void Update() {
        base.Update();
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null) return;
        EnsureInfections();
        for (int i = 0; i < playerInfections.Length; i++) {
            PlayerInfection infection = playerInfections[i];
            PlayerControllerB player = round.allPlayerScripts[i];
            if (infection == null || !infection.infected || player == null || player.isPlayerDead || !player.isPlayerControlled) continue;
            infection.infectionMeter = Mathf.Min(1f, infection.infectionMeter + Time.deltaTime / InfectionSeconds);
            infection.emittingSpores = infection.infectionMeter > 0.3f;
            infection.severe = infection.infectionMeter > 0.6f;
            if (infection.infectionMeter < 1f) continue;
            infection.burstMeter = Mathf.Min(1f, infection.burstMeter + Time.deltaTime / BurstSeconds);
            if (infection.burstMeter >= 1f && player == round.localPlayerController)
                BurstFromPlayer(player, player.transform.position, player.transform.eulerAngles);
        }
    }

    public void InfectPlayer(PlayerControllerB player, bool setSevere = false, bool setBloomOnDeath = false) {
        EnsureInfections();
        if (player == null || player.playerClientId >= (ulong)playerInfections.Length) return;
        PlayerInfection infection = playerInfections[player.playerClientId];
        if (setSevere) infection.severe = true;
        if (setBloomOnDeath) infection.bloomOnDeath = true;
        if (infection.infected) return;
        infection.infected = true;
        numberOfInfected++;
        if (infection.backFlowers == null) {
            infection.backFlowers = new GameObject("CadaverBackFlowers");
            infection.backFlowers.transform.SetParent(player.transform, false);
            infection.backFlowers.transform.localPosition = new Vector3(0f, 1.3f, -0.25f);
        }
    }

    public void InfectPlayerRpc(int playerId, bool setSevere = false, bool setBloomOnDeath = false) {
        PlayerControllerB player = PlayerById(playerId);
        if (player != null) InfectPlayer(player, setSevere, setBloomOnDeath);
    }

    public void CurePlayer(int playerId) {
        EnsureInfections();
        if (playerId < 0 || playerId >= playerInfections.Length || playerInfections[playerId] == null) return;
        PlayerInfection infection = playerInfections[playerId];
        if (infection.infected) numberOfInfected = Mathf.Max(0, numberOfInfected - 1);
        infection.infected = false;
        infection.infectionMeter = 0f;
        infection.burstMeter = 0f;
        infection.severe = false;
        infection.emittingSpores = false;
        infection.bloomOnDeath = false;
        if (infection.backFlowers != null) Destroy(infection.backFlowers);
        infection.backFlowers = null;
    }

    public void CurePlayerRpc(int playerId) {
        CurePlayer(playerId);
    }

    public void OnLocalPlayerDie(PlayerControllerB player, CauseOfDeath causeOfDeath) {
        EnsureInfections();
        if (player == null || player.playerClientId >= (ulong)playerInfections.Length) return;
        PlayerInfection infection = playerInfections[player.playerClientId];
        if (infection == null || !infection.infected) return;
        if (!infection.bloomOnDeath && playerDeathChanceRandom.NextDouble() > infection.infectionMeter) return;
        BurstFromPlayer(player, player.transform.position, player.transform.eulerAngles);
        SyncBurstFromPlayerRpc((int)player.playerClientId, player.transform.position, player.transform.eulerAngles);
    }

    public void BurstFromPlayer(PlayerControllerB player, Vector3 burstPosition, Vector3 burstRotation) {
        if (player == null) return;
        int playerId = (int)player.playerClientId;
        CurePlayer(playerId);
        if (!player.isPlayerDead) player.KillPlayer(Vector3.zero, false, CauseOfDeath.Suffocation);
        foreach (CadaverBloomAI bloom in bloomEnemies) {
            if (bloom == null || bloom.hasBurst) continue;
            bloom.BurstForth(player, true, burstPosition, burstRotation);
            break;
        }
    }

    public void SyncBurstFromPlayerRpc(int playerId, Vector3 burstPosition, Vector3 burstRotation) {
        CurePlayer(playerId);
        PlayerControllerB player = PlayerById(playerId);
        if (player != null && player.deadBody != null) player.deadBody.gameObject.SetActive(false);
    }

    private static PlayerControllerB PlayerById(int playerId) {
        StartOfRound round = StartOfRound.Instance;
        return round != null && round.allPlayerScripts != null && playerId >= 0 && playerId < round.allPlayerScripts.Length ? round.allPlayerScripts[playerId] : null;
    }
}

// Waits hidden in the growth's standby pool until it bursts from a player; then it chases and hits players.
public class CadaverBloomAI : EnemyAI {
    public bool hasBurst;
    private float hitTimer;
    private const int HitDamage = 20;

    public override void Start() {
        base.Start();
        CadaverGrowthAI growth = FindObjectOfType<CadaverGrowthAI>();
        if (growth != null && !growth.bloomEnemies.Contains(this)) growth.bloomEnemies.Add(this);
        if (hasBurst) return;
        inSpecialAnimation = true;
        if (agent != null) agent.enabled = false;
        EnableEnemyMesh(false);
    }

    public void BurstForth(PlayerControllerB player, bool killPlayer, Vector3 burstPosition, Vector3 burstRotation) {
        hasBurst = true;
        if (killPlayer && player != null && !player.isPlayerDead) player.KillPlayer(Vector3.zero, false, CauseOfDeath.Suffocation);
        transform.SetPositionAndRotation(burstPosition, Quaternion.Euler(burstRotation));
        serverPosition = burstPosition;
        inSpecialAnimation = false;
        EnableEnemyMesh(true);
        if (agent != null) {
            agent.enabled = true;
            agent.Warp(burstPosition);
        }
        SwitchToBehaviourStateOnLocalClient(1);
    }

    public override void DoAIInterval() {
        base.DoAIInterval();
        if (!hasBurst || isEnemyDead) return;
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null) return;
        PlayerControllerB best = null;
        float bestDistance = float.MaxValue;
        foreach (PlayerControllerB player in round.allPlayerScripts) {
            if (!PlayerIsTargetable(player)) continue;
            float distance = Vector3.Distance(player.transform.position, transform.position);
            if (distance < bestDistance) {
                best = player;
                bestDistance = distance;
            }
        }
        targetPlayer = best;
        if (best != null) SetDestinationToPosition(best.transform.position);
    }

    public override void Update() {
        base.Update();
        hitTimer -= Time.deltaTime;
    }

    public override void OnCollideWithPlayer(Collider other) {
        base.OnCollideWithPlayer(other);
        if (!hasBurst || isEnemyDead || hitTimer > 0f) return;
        PlayerControllerB player = other != null ? other.GetComponent<PlayerControllerB>() : null;
        if (player == null || player.isPlayerDead) return;
        hitTimer = 1f;
        player.DamagePlayer(HitDamage, true, true, CauseOfDeath.Mauling);
    }
}
