// Stand-in for the game's own world classes (doors, ship, terminal, turrets, mines, weather, audio helpers): the game can't be had here.
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public class TerminalNode : ScriptableObject {
    public string displayText;
    public bool clearPreviousText;
    public int maxCharactersToType;
    public string creatureName;
}

public class TerminalKeyword : ScriptableObject {
    public string word;
}

public class Terminal : NetworkBehaviour {
    public VideoPlayer videoPlayer;
    public RawImage terminalImage;
    public RenderTexture videoTexture;

    // Pages and their media are the plug-in's own hooks' business here.
    public void LoadTerminalImage(TerminalNode node) {
    }

    public void QuitTerminal() {
    }
}

public class InteractTrigger : NetworkBehaviour {
    public bool interactable = true;
}

public class AnimatedObjectTrigger : NetworkBehaviour {
    public bool boolValue;

    public void TriggerAnimationNonPlayer(bool playSecondaryAudios = false, bool overrideBool = false, bool setBoolFalse = false) {
        boolValue = overrideBool ? !setBoolFalse : !boolValue;
    }
}

// An open door stands clear of its doorway: with no hinge animation here, its solid colliders are turned off.
public class DoorLock : NetworkBehaviour {
    public bool isLocked;
    private bool isDoorOpened;
    private float enemyDoorMeter;

    public void LockDoor() {
        isLocked = true;
    }

    public void OpenOrCloseDoor(PlayerControllerB playerWhoTriggered) {
        if (!isLocked) SetDoorAsOpen(!isDoorOpened);
    }

    public void SetDoorAsOpen(bool isOpen) {
        isDoorOpened = isOpen;
        AnimatedObjectTrigger gate = GetComponent<AnimatedObjectTrigger>();
        if (gate != null) gate.boolValue = isOpen;
        foreach (Collider collider in GetComponentsInChildren<Collider>(true))
            if (!collider.isTrigger) collider.enabled = !isOpen;
    }

    // An enemy touching a closed, unlocked door opens it after a second.
    private void OnTriggerStay(Collider other) {
        if (!IsServer || isLocked || isDoorOpened) return;
        EnemyAICollisionDetect detect = other.GetComponent<EnemyAICollisionDetect>();
        if (detect == null || detect.mainScript == null || detect.mainScript.isEnemyDead) return;
        enemyDoorMeter += Time.fixedDeltaTime;
        if (enemyDoorMeter <= 1f) return;
        enemyDoorMeter = 0f;
        OpenDoorAsEnemyServerRpc();
    }

    public void OpenDoorAsEnemyServerRpc() {
        OpenDoorAsEnemy(true);
    }

    // The door follows its animation: if that was held back, the door stays as it was.
    public void OpenDoorAsEnemy(bool open) {
        AnimatedObjectTrigger gate = GetComponent<AnimatedObjectTrigger>();
        if (gate != null) {
            gate.TriggerAnimationNonPlayer(false, true, !open);
            if (gate.boolValue != open) return;
        }
        SetDoorAsOpen(open);
    }
}

public class ShipLights : NetworkBehaviour {
    public bool areLightsOn = true;
    public Animator shipLightsAnimator;

    public void ToggleShipLights() {
        areLightsOn = !areLightsOn;
    }
}

public class ManualCameraRenderer : NetworkBehaviour {
    public PlayerControllerB targetedPlayer;
}

// The teleporter beams the player on the radar screen to the ship after a 3 s beam.
public class ShipTeleporter : NetworkBehaviour {
    public bool isInverseTeleporter;
    public Transform teleporterPosition;
    public InteractTrigger buttonTrigger;
    private float cooldownTime;
    private Coroutine beamUpPlayerCoroutine;

    public void PressTeleportButtonOnLocalClient() {
        if (beamUpPlayerCoroutine != null) StopCoroutine(beamUpPlayerCoroutine);
        beamUpPlayerCoroutine = StartCoroutine(beamUpPlayer());
    }

    private IEnumerator beamUpPlayer() {
        PlayerControllerB target = StartOfRound.Instance.mapScreen.targetedPlayer;
        if (target == null) yield break;
        yield return new WaitForSeconds(3f);
        target.DropAllHeldItems();
        target.isInsideFactory = false;
        target.isInElevator = true;
        target.isInHangarShipRoom = true;
        target.TeleportPlayer(teleporterPosition.position);
        beamUpPlayerCoroutine = null;
    }
}

public class PlayerPhysicsRegion : MonoBehaviour {
    public Transform physicsTransform;
    public Collider physicsCollider;
    public Collider itemDropCollider;
}

public class VehicleController : NetworkBehaviour {
    public Rigidbody mainRigidbody;
    public PlayerPhysicsRegion physicsRegion;
    public PlayerControllerB currentDriver;
    public PlayerControllerB currentPassenger;
    public bool localPlayerInControl;
    public bool localPlayerInPassengerSeat;
    public bool carDestroyed;

    public void LoseControlOfVehicle() {
        if (!localPlayerInControl) return;
        localPlayerInControl = false;
        currentDriver = null;
    }

    public void OnPassengerExit() {
        localPlayerInPassengerSeat = false;
        currentPassenger = null;
    }
}

public enum TurretMode { Detection, Charging, Firing, Berserk }

// A detecting turret locks on to the first player its scan meets, and from the next frame on fires every frame (as
// does a berserk one); each client's shot hurts only its own player, when the scan's first player hit is that player.
public class Turret : NetworkBehaviour {
    public TurretMode turretMode;
    private PlayerControllerB targetPlayerWithRotation;
    private Transform targetTransform;
    private bool hasLineOfSight;
    private bool targetingDeadPlayer;
    private bool wasTargetingPlayerLastFrame;
    private float lostLOSTimer;
    private RaycastHit hit;

    public void Update() {
        switch (turretMode) {
            case TurretMode.Detection:
                PlayerControllerB seen = IsServer ? CheckForPlayersInLineOfSight(1f, false) : null;
                if (seen != null) SwitchTargetedPlayerClientRpc((int)seen.playerClientId, true);
                break;
            case TurretMode.Charging:
                turretMode = TurretMode.Firing;
                break;
            case TurretMode.Firing:
                if (CheckForPlayersInLineOfSight(1f, false) == GameNetworkManager.Instance.localPlayerController) Shoot();
                break;
            case TurretMode.Berserk:
                if (CheckForPlayersInLineOfSight(1f, false) == GameNetworkManager.Instance.localPlayerController) Shoot();
                break;
        }
    }

    private static void Shoot() {
        GameNetworkManager.Instance.localPlayerController.DamagePlayer(10, true, true, CauseOfDeath.Gunshots);
    }

    // Seven rays across the turret's facing, 45°/radius to either side; the first ray that meets a player names that
    // player. The loop keeps the shape the plug-in's transpiler looks for (player in local 3, counter in local 2).
    public PlayerControllerB CheckForPlayersInLineOfSight(float radius = 2f, bool angleRangeCheck = false) {
        Vector3 forward = transform.forward;
        float arc = 45f / radius;
        for (int i = 0; i <= 6; i++) {
            PlayerControllerB player = Physics.Raycast(transform.position, Quaternion.Euler(0f, arc * (i - 3) / 3f, 0f) * forward, out hit, Mathf.Infinity, StartOfRound.Instance.collidersAndRoomMaskAndDefault | 1 << 3, QueryTriggerInteraction.Ignore) ? hit.transform.GetComponent<PlayerControllerB>() : null;
            if (player != null) return player;
        }
        return null;
    }

    public void SwitchTargetedPlayerClientRpc(int playerId, bool setModeToCharging = false) {
        targetPlayerWithRotation = StartOfRound.Instance.allPlayerScripts[playerId];
        targetTransform = targetPlayerWithRotation.transform;
        if (setModeToCharging) turretMode = TurretMode.Charging;
    }

    public void RemoveTargetedPlayerClientRpc() {
        targetPlayerWithRotation = null;
        targetTransform = null;
    }

    public void SetToModeClientRpc(int mode) {
        turretMode = (TurretMode)mode;
    }
}

// Only its explosion is used here: players within killRange die, players within damageRange take nonLethalDamage,
// and enemies within damageRange are hit with force 6.
public class Landmine : NetworkBehaviour {
    public AudioClip mineDetonate;
    public AudioClip mineDetonateFar;

    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect, float killRange, float damageRange, int nonLethalDamage, float physicsForce = 0f, GameObject overridePrefab = null, bool goThroughCar = false) {
        HashSet<UnityEngine.Object> done = new HashSet<UnityEngine.Object>();
        foreach (Collider collider in Physics.OverlapSphere(explosionPosition, Mathf.Max(killRange, damageRange), ~0, QueryTriggerInteraction.Collide)) {
            float distance = Vector3.Distance(explosionPosition, collider.ClosestPoint(explosionPosition));
            PlayerControllerB player = collider.GetComponent<PlayerControllerB>();
            if (player != null) {
                if (!done.Add(player)) continue;
                if (distance < killRange) player.KillPlayer(Vector3.zero, true, CauseOfDeath.Blast);
                else if (distance < damageRange) player.DamagePlayer(nonLethalDamage, true, true, CauseOfDeath.Blast);
                continue;
            }
            EnemyAICollisionDetect detect = collider.GetComponent<EnemyAICollisionDetect>();
            if (detect != null && detect.mainScript != null && distance < damageRange && done.Add(detect.mainScript))
                detect.mainScript.HitEnemy(6);
        }
    }
}

[Serializable]
public class WeatherEffect {
    public GameObject effectObject;
    public GameObject effectPermanentObject;
}

public class StormyWeather : MonoBehaviour {
    public ParticleSystem staticElectricityParticle;
    public AudioClip staticElectricityAudio;
}

public class OccludeAudio : MonoBehaviour {
    public bool useReverb;
    public bool overridingLowPass;
    public float lowPassOverride;
}

public class PlayerVoiceIngameSettings : MonoBehaviour {
    public AudioSource voiceAudio;
    public bool set2D;
}

public class ScanNodeProperties : MonoBehaviour {
    public int maxRange;
    public int minRange;
    public bool requiresLineOfSight;
    public string headerText;
    public string subText;
    public int nodeType;
}

public class ItemCharger : NetworkBehaviour {
    public AudioSource zapAudio;
}
