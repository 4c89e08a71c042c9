// Stand-in for the game's particular enemies (snare flea, tulip snake, masked, giant sapsucker, cadaver growth and bloom): the game can't be had here.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

[Serializable]
public class MiscAnimation {
}

// Clings to the first player it touches, riding on the player's head, until killed.
public class CentipedeAI : EnemyAI {
    public PlayerControllerB clingingToPlayer;

    public override void OnCollideWithPlayer(Collider other) {
        PlayerControllerB player = other.GetComponent<PlayerControllerB>();
        if (isEnemyDead || clingingToPlayer != null || player == null || player.isPlayerDead) return;
        clingingToPlayer = player;
        if (agent != null) agent.enabled = false;
    }

    public override void Update() {
        base.Update();
        if (clingingToPlayer != null) transform.position = clingingToPlayer.gameplayCamera.transform.position;
    }

    public override void KillEnemy(bool destroy = false) {
        base.KillEnemy(destroy);
        clingingToPlayer = null;
    }
}

// Clings to the player it touches in the first free of five places on the head (place 4 steers the flight) until
// killed.
public class FlowerSnakeEnemy : EnemyAI {
    public PlayerControllerB clingingToPlayer;
    public int clingPosition;

    public override void OnCollideWithPlayer(Collider other) {
        PlayerControllerB player = other.GetComponent<PlayerControllerB>();
        if (isEnemyDead || clingingToPlayer != null || player == null || player.isPlayerDead) return;
        bool[] taken = new bool[5];
        foreach (FlowerSnakeEnemy snake in FindObjectsOfType<FlowerSnakeEnemy>())
            if (snake.clingingToPlayer == player) taken[snake.clingPosition] = true;
        int slot = Array.IndexOf(taken, false);
        if (slot < 0) return;
        clingPosition = slot;
        clingingToPlayer = player;
        if (agent != null) agent.enabled = false;
    }

    public override void Update() {
        base.Update();
        if (clingingToPlayer != null) transform.position = clingingToPlayer.gameplayCamera.transform.position + Vector3.up * 0.1f * clingPosition;
    }

    public override void KillEnemy(bool destroy = false) {
        base.KillEnemy(destroy);
        clingingToPlayer = null;
    }
}

public class MaskedPlayerEnemy : EnemyAI {
    public PlayerControllerB mimickingPlayer;
    public bool allowSpawningWithoutPlayer;

    public void SetMaskType(int maskType) {
    }

    public void SetSuit(int suitId) {
    }

    // Hidden only from the player it copies while that player is still alive.
    public void SetVisibilityOfMaskedEnemy() {
        PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
        EnableEnemyMesh(!(mimickingPlayer != null && mimickingPlayer == local && !local.isPlayerDead));
    }
}

public class EnemyAINestSpawnObject : MonoBehaviour {
    public EnemyType enemyType;
    public Transform[] nestPositions;
}

// Reacting to a threat (behaviour state 2), it chases the threat and bites the threat's body when it is an enemy it
// touches.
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

    public override void Start() {
        base.Start();
        if (IsServer && birdNest == null) SpawnBirdNest();
    }

    public void SpawnBirdNest() {
        birdNest = new GameObject("GiantKiwiNest");
        birdNest.transform.position = transform.position;
        nestEggSpawnPositions = new[] { birdNest.transform, birdNest.transform, birdNest.transform };
        SpawnNestEggs();
    }

    // An egg from the item catalogue's egg prefab at each nest place.
    public void SpawnNestEggs() {
        AllItemsList catalogue = StartOfRound.Instance.allItemsList;
        Item egg = catalogue != null ? catalogue.itemsList.Find(item => item.spawnPrefab.GetComponent<KiwiBabyItem>() != null) : null;
        if (egg == null) return;
        foreach (Transform place in nestEggSpawnPositions)
            Instantiate(egg.spawnPrefab, place.position, Quaternion.identity).GetComponent<NetworkObject>().Spawn();
    }

    public override void Update() {
        base.Update();
        if (currentBehaviourStateIndex == 2 && attackingThreat != null) SetDestinationToPosition(attackingThreat.GetThreatTransform().position);
    }

    public override void OnCollideWithEnemy(Collider other, EnemyAI collidedEnemy = null) {
        if (currentBehaviourStateIndex == 2 && attackingThreat != null && attackingThreat.GetThreatTransform().GetComponentInParent<EnemyAI>() == collidedEnemy)
            collidedEnemy.HitEnemy(3);
    }

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) {
        if (isEnemyDead) return;
        enemyHP -= force;
        if (enemyHP <= 0) KillEnemyOnOwnerClient();
    }

    private void ReactToThreatAttack(IVisibleThreat threat, bool forced = false) {
        attackingThreat = threat;
        watchingThreat = threat;
        targetPlayer = threat.GetThreatTransform().GetComponent<PlayerControllerB>();
        SwitchToBehaviourState(2);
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

// An infected player whose infection has run its course (a full meter) bursts once the burst meter has filled, within
// a second; the burst or an eligible death brings a standby bloom out of the player.
public class CadaverGrowthAI : EnemyAI {
    public PlayerInfection[] playerInfections = new PlayerInfection[0];
    public List<CadaverBloomAI> bloomEnemies = new List<CadaverBloomAI>();
    private System.Random playerDeathChanceRandom;
    private int numberOfInfected;

    public override void Start() {
        base.Start();
        playerDeathChanceRandom = new System.Random(StartOfRound.Instance.randomMapSeed);
        EnsureInfections();
    }

    private void EnsureInfections() {
        int count = StartOfRound.Instance.allPlayerScripts.Length;
        if (playerInfections.Length >= count) return;
        PlayerInfection[] grown = new PlayerInfection[count];
        for (int i = 0; i < count; i++) grown[i] = i < playerInfections.Length ? playerInfections[i] : new PlayerInfection();
        playerInfections = grown;
    }

    public override void Update() {
        base.Update();
        EnsureInfections();
        for (int i = 0; i < playerInfections.Length; i++) {
            PlayerInfection infection = playerInfections[i];
            PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[i];
            if (!infection.infected || infection.infectionMeter < 1f || player.isPlayerDead) continue;
            infection.burstMeter += Time.deltaTime;
            if (infection.burstMeter >= 1f && player == StartOfRound.Instance.localPlayerController)
                BurstFromPlayer(player, player.transform.position, player.transform.eulerAngles);
        }
    }

    public void InfectPlayer(PlayerControllerB player, bool setSevere = false, bool setBloomOnDeath = false) {
        EnsureInfections();
        PlayerInfection infection = playerInfections[player.playerClientId];
        if (setSevere) infection.severe = true;
        if (setBloomOnDeath) infection.bloomOnDeath = true;
        if (infection.infected) return;
        infection.infected = true;
        infection.backFlowers = new GameObject("CadaverBackFlowers");
        infection.backFlowers.transform.SetParent(player.transform, false);
    }

    public void InfectPlayerRpc(int playerId, bool setSevere = false, bool setBloomOnDeath = false) {
        InfectPlayer(StartOfRound.Instance.allPlayerScripts[playerId], setSevere, setBloomOnDeath);
    }

    public void CurePlayer(int playerId) {
        EnsureInfections();
        PlayerInfection infection = playerInfections[playerId];
        infection.infected = infection.severe = infection.emittingSpores = infection.bloomOnDeath = false;
        infection.infectionMeter = infection.burstMeter = 0f;
        if (infection.backFlowers != null) Destroy(infection.backFlowers);
        infection.backFlowers = null;
    }

    public void CurePlayerRpc(int playerId) {
        CurePlayer(playerId);
    }

    public void OnLocalPlayerDie(PlayerControllerB player, CauseOfDeath causeOfDeath) {
        EnsureInfections();
        PlayerInfection infection = playerInfections[player.playerClientId];
        if (!infection.infected) return;
        if (!infection.bloomOnDeath && playerDeathChanceRandom.NextDouble() > infection.infectionMeter) return;
        BurstFromPlayer(player, player.transform.position, player.transform.eulerAngles);
        SyncBurstFromPlayerRpc((int)player.playerClientId, player.transform.position, player.transform.eulerAngles);
    }

    public void BurstFromPlayer(PlayerControllerB player, Vector3 burstPosition, Vector3 burstRotation) {
        CurePlayer((int)player.playerClientId);
        if (!player.isPlayerDead) player.KillPlayer(Vector3.zero, false, CauseOfDeath.Suffocation);
        CadaverBloomAI bloom = bloomEnemies.Find(standby => standby != null && !standby.hasBurst);
        if (bloom != null) bloom.BurstForth(player, true, burstPosition, burstRotation);
    }

    public void SyncBurstFromPlayerRpc(int playerId, Vector3 burstPosition, Vector3 burstRotation) {
        CurePlayer(playerId);
        PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[playerId];
        if (player.deadBody != null) player.deadBody.gameObject.SetActive(false);
    }
}

// Waits hidden in the growth's standby pool until it bursts from a player.
public class CadaverBloomAI : EnemyAI {
    public bool hasBurst;

    public override void Start() {
        base.Start();
        CadaverGrowthAI growth = FindObjectOfType<CadaverGrowthAI>();
        if (growth != null) growth.bloomEnemies.Add(this);
        if (hasBurst) return;
        inSpecialAnimation = true;
        if (agent != null) agent.enabled = false;
        EnableEnemyMesh(false);
    }

    public void BurstForth(PlayerControllerB player, bool killPlayer, Vector3 burstPosition, Vector3 burstRotation) {
        hasBurst = true;
        if (killPlayer && !player.isPlayerDead) player.KillPlayer(Vector3.zero, false, CauseOfDeath.Suffocation);
        transform.SetPositionAndRotation(burstPosition, Quaternion.Euler(burstRotation));
        serverPosition = burstPosition;
        inSpecialAnimation = false;
        EnableEnemyMesh(true);
        if (agent == null) return;
        agent.enabled = true;
        agent.Warp(burstPosition);
    }
}
