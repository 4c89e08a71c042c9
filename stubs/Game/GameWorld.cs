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
    public int maxCharactersToType = 25;
    public string creatureName;
    public VideoClip displayVideo;
    public Texture displayTexture;
}

public class TerminalKeyword : ScriptableObject {
    public string word;
}

public class Terminal : NetworkBehaviour {
    public VideoPlayer videoPlayer;
    public RawImage terminalImage;
    public RenderTexture videoTexture;
    public bool terminalInUse;

    // Every page visit puts the player back on its clip source; a page without media hides both.
    public void LoadTerminalImage(TerminalNode node) {
        if (videoPlayer != null) {
            videoPlayer.Stop();
            videoPlayer.source = VideoSource.VideoClip;
        }
        if (node != null && node.displayVideo != null && videoPlayer != null) {
            videoPlayer.clip = node.displayVideo;
            videoPlayer.renderMode = VideoRenderMode.RenderTexture;
            videoPlayer.targetTexture = videoTexture;
            videoPlayer.enabled = true;
            if (terminalImage != null) {
                terminalImage.texture = videoTexture;
                terminalImage.enabled = true;
            }
            videoPlayer.Play();
        } else if (node != null && node.displayTexture != null) {
            if (videoPlayer != null) videoPlayer.enabled = false;
            if (terminalImage != null) {
                terminalImage.texture = node.displayTexture;
                terminalImage.enabled = true;
            }
        } else {
            if (videoPlayer != null) videoPlayer.enabled = false;
            if (terminalImage != null) terminalImage.enabled = false;
        }
    }

    public void QuitTerminal() {
        terminalInUse = false;
        if (videoPlayer != null) videoPlayer.Stop();
    }
}

public class InteractTrigger : NetworkBehaviour {
    public bool interactable = true;
}

public class AnimatedObjectTrigger : NetworkBehaviour {
    public Animator triggerAnimator;
    public string animationString = "open";
    public bool boolValue;
    public AudioSource thisAudioSource;
    public AudioClip[] boolTrueAudios;
    public AudioClip[] boolFalseAudios;
    public AudioClip[] secondaryAudios;

    public void TriggerAnimation(PlayerControllerB playerWhoTriggered) {
        SetBool(!boolValue, false);
    }

    public void TriggerAnimationNonPlayer(bool playSecondaryAudios = false, bool overrideBool = false, bool setBoolFalse = false) {
        SetBool(overrideBool ? !setBoolFalse : !boolValue, playSecondaryAudios);
    }

    public void SetBoolOnClientOnly(bool setTo) {
        SetBool(setTo, false);
    }

    private void SetBool(bool value, bool secondary) {
        boolValue = value;
        if (triggerAnimator != null) triggerAnimator.SetBool(animationString, boolValue);
        AudioClip[] clips = secondary && secondaryAudios != null && secondaryAudios.Length > 0 ? secondaryAudios : boolValue ? boolTrueAudios : boolFalseAudios;
        if (thisAudioSource != null && clips != null && clips.Length > 0)
            thisAudioSource.PlayOneShot(clips[UnityEngine.Random.Range(0, clips.Length)]);
    }
}

// An open door stands clear of its doorway: with no hinge animation here, its solid colliders are turned off.
public class DoorLock : NetworkBehaviour {
    public bool isLocked;
    private bool isDoorOpened;
    private float enemyDoorMeter;
    private AnimatedObjectTrigger gate;

    private AnimatedObjectTrigger Gate() {
        if (gate == null) gate = GetComponent<AnimatedObjectTrigger>();
        return gate;
    }

    public void LockDoor() {
        SetDoorAsOpen(false);
        isLocked = true;
    }

    public void OpenOrCloseDoor(PlayerControllerB playerWhoTriggered) {
        if (isLocked) return;
        if (Gate() != null) gate.TriggerAnimation(playerWhoTriggered);
        SetDoorAsOpen(gate != null ? gate.boolValue : !isDoorOpened);
    }

    public void SetDoorAsOpen(bool isOpen) {
        isDoorOpened = isOpen;
        if (Gate() != null && gate.boolValue != isOpen) gate.SetBoolOnClientOnly(isOpen);
        foreach (Collider collider in GetComponentsInChildren<Collider>(true))
            if (collider != null && !collider.isTrigger) collider.enabled = !isOpen;
    }

    private void OnTriggerStay(Collider other) {
        if (NetworkManager == null || !IsServer || isLocked || isDoorOpened || other == null || !other.CompareTag("Enemy")) return;
        EnemyAICollisionDetect detect = other.GetComponent<EnemyAICollisionDetect>();
        if (detect == null || detect.mainScript == null || detect.mainScript.isEnemyDead) return;
        enemyDoorMeter += Time.fixedDeltaTime * detect.mainScript.openDoorSpeedMultiplier;
        if (enemyDoorMeter <= 1f) return;
        enemyDoorMeter = 0f;
        OpenDoorAsEnemyServerRpc();
    }

    public void OpenDoorAsEnemyServerRpc() {
        OpenDoorAsEnemy(true);
    }

    // The door follows its animation: if that was held back, the door stays as it was.
    public void OpenDoorAsEnemy(bool open) {
        if (Gate() != null) {
            gate.TriggerAnimationNonPlayer(false, true, !open);
            if (gate.boolValue != open) return;
        }
        SetDoorAsOpen(open);
    }
}

public class ShipLights : NetworkBehaviour {
    public bool areLightsOn = true;
    public Animator shipLightsAnimator;
    public Light[] lights;

    public void ToggleShipLights() {
        SetShipLightsBoolean(!areLightsOn);
    }

    public void SetShipLightsBoolean(bool setLightsOn) {
        areLightsOn = setLightsOn;
        if (shipLightsAnimator != null) shipLightsAnimator.SetBool("lightsOn", areLightsOn);
        if (lights != null)
            foreach (Light light in lights)
                if (light != null) light.enabled = areLightsOn;
    }
}

public class ManualCameraRenderer : NetworkBehaviour {
    public PlayerControllerB targetedPlayer;
}

// The normal teleporter beams the player on the radar screen to the ship after a 3 s beam; the inverse one sends
// players standing on it to a random inside node.
public class ShipTeleporter : NetworkBehaviour {
    public bool isInverseTeleporter;
    public Transform teleporterPosition;
    public InteractTrigger buttonTrigger;
    public float cooldownAmount = 10f;
    public AudioSource shipTeleporterAudio;
    public AudioClip teleporterSpinSFX;
    public AudioClip beamUpPlayerBodySFX;
    public AudioClip teleporterBeamUpSFX;
    private float cooldownTime;
    private Coroutine beamUpPlayerCoroutine;

    private void Update() {
        if (buttonTrigger == null) return;
        if (cooldownTime <= 0f) {
            buttonTrigger.interactable = true;
            return;
        }
        buttonTrigger.interactable = false;
        cooldownTime -= Time.deltaTime;
    }

    public void PressTeleportButtonOnLocalClient() {
        if (cooldownTime > 0f) return;
        PressTeleportButtonServerRpc();
    }

    public void PressTeleportButtonServerRpc() {
        if (shipTeleporterAudio != null && teleporterSpinSFX != null) shipTeleporterAudio.PlayOneShot(teleporterSpinSFX);
        cooldownTime = cooldownAmount;
        if (buttonTrigger != null) buttonTrigger.interactable = false;
        if (isInverseTeleporter) {
            BeamOutPlayersOnPad();
            return;
        }
        if (beamUpPlayerCoroutine != null) StopCoroutine(beamUpPlayerCoroutine);
        beamUpPlayerCoroutine = StartCoroutine(beamUpPlayer());
    }

    private IEnumerator beamUpPlayer() {
        ManualCameraRenderer screen = StartOfRound.Instance != null ? StartOfRound.Instance.mapScreen : null;
        PlayerControllerB target = screen != null ? screen.targetedPlayer : null;
        if (target == null || teleporterPosition == null) {
            beamUpPlayerCoroutine = null;
            yield break;
        }
        if (target.beamUpParticle != null) target.beamUpParticle.Play();
        if (shipTeleporterAudio != null && teleporterBeamUpSFX != null) shipTeleporterAudio.PlayOneShot(teleporterBeamUpSFX);
        yield return new WaitForSeconds(3f);
        if (target.isPlayerDead) {
            if (target.deadBody != null) target.deadBody.transform.position = teleporterPosition.position;
        } else {
            target.DropAllHeldItems();
            target.isInsideFactory = false;
            target.isInElevator = true;
            target.isInHangarShipRoom = true;
            target.TeleportPlayer(teleporterPosition.position, true, 160f);
        }
        if (shipTeleporterAudio != null && beamUpPlayerBodySFX != null) shipTeleporterAudio.PlayOneShot(beamUpPlayerBodySFX);
        beamUpPlayerCoroutine = null;
    }

    private void BeamOutPlayersOnPad() {
        StartOfRound round = StartOfRound.Instance;
        GameObject[] nodes = RoundManager.Instance != null ? RoundManager.Instance.insideAINodes : null;
        if (round == null || round.allPlayerScripts == null || teleporterPosition == null || nodes == null || nodes.Length == 0) return;
        foreach (PlayerControllerB player in round.allPlayerScripts) {
            if (player == null || player.isPlayerDead || !player.isPlayerControlled) continue;
            if (Vector3.Distance(player.transform.position, teleporterPosition.position) > 2f) continue;
            GameObject node = nodes[UnityEngine.Random.Range(0, nodes.Length)];
            if (node == null) continue;
            player.DropAllHeldItems();
            player.isInElevator = false;
            player.isInHangarShipRoom = false;
            player.isInsideFactory = true;
            player.TeleportPlayer(node.transform.position);
        }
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

// Detection scans the arc, Charging waits 1.5 s, Firing and Berserk shoot every 0.21 s; each client damages only its
// own player, when the scan's first player hit is that player.
public class Turret : NetworkBehaviour {
    public bool turretActive = true;
    public TurretMode turretMode;
    public Transform aimPoint;
    public Transform centerPoint;
    public Transform forwardFacingPos;
    public Transform turretRod;
    public float rotationRange = 45f;
    public float rotationSpeed = 28f;
    public AudioSource mainAudio;
    public AudioClip detectPlayerSFX;
    public AudioClip firingSFX;
    public ParticleSystem bulletParticles;
    private PlayerControllerB targetPlayerWithRotation;
    private Transform targetTransform;
    private bool hasLineOfSight;
    private bool targetingDeadPlayer;
    private bool wasTargetingPlayerLastFrame;
    private float lostLOSTimer;
    private float turretInterval;
    private float berserkTimer;
    private RaycastHit hit;
    private Ray shootRay;
    private const int ScanMask = (1 << 0) | (1 << 3) | (1 << 8) | (1 << 11);
    private const int WallMask = (1 << 0) | (1 << 8) | (1 << 11);

    private void Start() {
        if (centerPoint == null) centerPoint = transform;
        if (aimPoint == null) aimPoint = centerPoint;
        if (forwardFacingPos == null) forwardFacingPos = transform;
    }

    public void Update() {
        if (!turretActive) {
            wasTargetingPlayerLastFrame = false;
            turretMode = TurretMode.Detection;
            targetPlayerWithRotation = null;
            targetTransform = null;
            return;
        }
        if (targetPlayerWithRotation != null) {
            wasTargetingPlayerLastFrame = true;
            targetTransform = targetPlayerWithRotation.transform;
            targetingDeadPlayer = targetPlayerWithRotation.isPlayerDead;
        } else if (wasTargetingPlayerLastFrame) {
            wasTargetingPlayerLastFrame = false;
            targetTransform = null;
            targetingDeadPlayer = false;
        }
        turretInterval += Time.deltaTime;
        switch (turretMode) {
            case TurretMode.Detection:
                if (!IsServer || turretInterval < 0.25f) break;
                turretInterval = 0f;
                PlayerControllerB seen = CheckForPlayersInLineOfSight(1.35f, true);
                if (seen != null && !seen.isPlayerDead) SwitchTargetedPlayerClientRpc((int)seen.playerClientId, true);
                break;
            case TurretMode.Charging:
                if (turretInterval < 1.5f) break;
                turretInterval = 0f;
                turretMode = TurretMode.Firing;
                break;
            case TurretMode.Firing:
                if (turretInterval >= 0.21f) {
                    turretInterval = 0f;
                    if (mainAudio != null && firingSFX != null) mainAudio.PlayOneShot(firingSFX);
                    if (bulletParticles != null) bulletParticles.Play();
                    if (GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController != null
                        && CheckForPlayersInLineOfSight(3f, false) == GameNetworkManager.Instance.localPlayerController)
                        GameNetworkManager.Instance.localPlayerController.DamagePlayer(50, true, true, CauseOfDeath.Gunshots, 0, false, aimPoint.forward * 40f);
                }
                if (IsServer) TrackTarget();
                break;
            case TurretMode.Berserk:
                berserkTimer -= Time.deltaTime;
                if (turretInterval >= 0.21f) {
                    turretInterval = 0f;
                    if (GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController != null
                        && CheckForPlayersInLineOfSight(3f, false) == GameNetworkManager.Instance.localPlayerController)
                        GameNetworkManager.Instance.localPlayerController.DamagePlayer(50, true, true, CauseOfDeath.Gunshots, 0, false, aimPoint.forward * 40f);
                }
                if (IsServer && berserkTimer <= 0f) SetToModeClientRpc((int)TurretMode.Detection);
                break;
        }
        if (turretRod != null && targetTransform != null && turretMode != TurretMode.Berserk) {
            Vector3 look = targetTransform.position - turretRod.position;
            if (look.sqrMagnitude > 0.001f)
                turretRod.rotation = Quaternion.RotateTowards(turretRod.rotation, Quaternion.LookRotation(look), rotationSpeed * 4f * Time.deltaTime);
        }
    }

    private void TrackTarget() {
        PlayerControllerB target = targetPlayerWithRotation;
        hasLineOfSight = target != null && !target.isPlayerDead && centerPoint != null
            && !Physics.Linecast(centerPoint.position, target.transform.position + Vector3.up, WallMask, QueryTriggerInteraction.Ignore);
        if (hasLineOfSight) {
            lostLOSTimer = 0f;
            return;
        }
        lostLOSTimer += Time.deltaTime;
        if (lostLOSTimer < 2f) return;
        lostLOSTimer = 0f;
        RemoveTargetedPlayerClientRpc();
        SetToModeClientRpc((int)TurretMode.Detection);
    }

    // A sweep of 7 rays across the arc; the first ray whose hit is tagged "Player" names that player.
    public PlayerControllerB CheckForPlayersInLineOfSight(float radius = 2f, bool angleRangeCheck = false) {
        Vector3 forward = aimPoint.forward;
        float step = rotationRange / radius * 2f / 6f;
        for (int i = 0; i <= 6; i++) {
            shootRay = new Ray(centerPoint.position, Quaternion.Euler(0f, -rotationRange / radius + step * i, 0f) * forward);
            PlayerControllerB player = Physics.Raycast(shootRay, out hit, 30f, ScanMask, QueryTriggerInteraction.Ignore) && hit.transform.CompareTag("Player") ? hit.transform.GetComponent<PlayerControllerB>() : null;
            if (player != null) {
                if (angleRangeCheck && Vector3.Angle(player.transform.position + Vector3.up * 1.75f - centerPoint.position, forwardFacingPos.forward) > rotationRange) return null;
                return player;
            }
        }
        return null;
    }

    public void SwitchTargetedPlayerClientRpc(int playerId, bool setModeToCharging = false) {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null || playerId < 0 || playerId >= round.allPlayerScripts.Length) return;
        targetPlayerWithRotation = round.allPlayerScripts[playerId];
        targetTransform = targetPlayerWithRotation != null ? targetPlayerWithRotation.transform : null;
        if (!setModeToCharging) return;
        turretMode = TurretMode.Charging;
        turretInterval = 0f;
        if (mainAudio != null && detectPlayerSFX != null) mainAudio.PlayOneShot(detectPlayerSFX);
    }

    public void RemoveTargetedPlayerClientRpc() {
        targetPlayerWithRotation = null;
        targetTransform = null;
        hasLineOfSight = false;
    }

    public void SetToModeClientRpc(int mode) {
        turretMode = (TurretMode)mode;
        turretInterval = 0f;
        if (turretMode == TurretMode.Berserk) berserkTimer = 9f;
    }
}

// Stepping on arms the mine, stepping off sets it off.
public class Landmine : NetworkBehaviour {
    public bool mineActivated = true;
    public bool hasExploded;
    public AudioSource mineAudio;
    public AudioSource mineFarAudio;
    public AudioClip mineDetonate;
    public AudioClip mineTrigger;
    public AudioClip mineDetonateFar;
    private bool pressMineDebounce;
    private const int ExplosionMask = (1 << 3) | (1 << 19) | (1 << 30);
    private const int WallMask = (1 << 8) | (1 << 11);

    private void OnTriggerEnter(Collider other) {
        if (hasExploded || !mineActivated || other == null || !other.CompareTag("Player")) return;
        pressMineDebounce = true;
        if (mineAudio != null && mineTrigger != null) mineAudio.PlayOneShot(mineTrigger);
    }

    private void OnTriggerExit(Collider other) {
        if (hasExploded || !mineActivated || !pressMineDebounce || other == null || !other.CompareTag("Player")) return;
        pressMineDebounce = false;
        Detonate();
    }

    private void Detonate() {
        if (hasExploded) return;
        hasExploded = true;
        if (mineAudio != null && mineDetonate != null) mineAudio.PlayOneShot(mineDetonate);
        if (mineFarAudio != null && mineDetonateFar != null) mineFarAudio.PlayOneShot(mineDetonateFar);
        SpawnExplosion(transform.position + Vector3.up, true, 5.7f, 6f);
    }

    // Players inside killRange die, players inside damageRange take nonLethalDamage; enemies in range are hit. A wall
    // between the blast and a victim shields it.
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f, int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null, bool goThroughCar = false) {
        if (spawnExplosionEffect && overridePrefab != null) UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(overridePrefab, explosionPosition, Quaternion.identity), 5f);
        float range = Mathf.Max(killRange, damageRange);
        Collider[] colliders = Physics.OverlapSphere(explosionPosition, range, ExplosionMask, QueryTriggerInteraction.Collide);
        HashSet<UnityEngine.Object> done = new HashSet<UnityEngine.Object>();
        foreach (Collider collider in colliders) {
            if (collider == null) continue;
            Vector3 point = collider.ClosestPoint(explosionPosition);
            float distance = Vector3.Distance(explosionPosition, point);
            if (distance > range || Physics.Linecast(explosionPosition, point + Vector3.up * 0.3f, WallMask, QueryTriggerInteraction.Ignore)) continue;
            PlayerControllerB player = collider.GetComponent<PlayerControllerB>();
            if (player != null) {
                if (!done.Add(player) || player.isPlayerDead) continue;
                Vector3 push = (player.transform.position - explosionPosition).normalized * 30f;
                if (distance < killRange) player.KillPlayer(push, true, CauseOfDeath.Blast);
                else if (distance < damageRange && nonLethalDamage > 0) player.DamagePlayer(nonLethalDamage, true, true, CauseOfDeath.Blast, 0, false, push);
                continue;
            }
            EnemyAICollisionDetect detect = collider.GetComponent<EnemyAICollisionDetect>();
            if (detect != null && detect.mainScript != null && done.Add(detect.mainScript) && distance < damageRange * 0.75f)
                detect.mainScript.HitEnemyOnLocalClient(6);
            if (physicsForce > 0f && collider.attachedRigidbody != null && done.Add(collider.attachedRigidbody))
                collider.attachedRigidbody.AddForce((collider.attachedRigidbody.position - explosionPosition).normalized * physicsForce, ForceMode.Impulse);
        }
    }
}

[Serializable]
public class WeatherEffect {
    public string name;
    public GameObject effectObject;
    public GameObject effectPermanentObject;
}

public class StormyWeather : MonoBehaviour {
    public ParticleSystem staticElectricityParticle;
    public AudioClip staticElectricityAudio;
}

// Muffles its AudioSource through the low-pass filter when a wall stands between it and the local player, or to
// lowPassOverride while overridingLowPass is set.
public class OccludeAudio : MonoBehaviour {
    public bool useReverb = true;
    public bool overridingLowPass;
    public float lowPassOverride = 20000f;
    private AudioLowPassFilter lowPassFilter;
    private const int WallMask = (1 << 8) | (1 << 11);

    private void Start() {
        lowPassFilter = GetComponent<AudioLowPassFilter>();
        if (lowPassFilter == null) lowPassFilter = gameObject.AddComponent<AudioLowPassFilter>();
    }

    private void Update() {
        if (lowPassFilter == null) return;
        if (overridingLowPass) {
            lowPassFilter.cutoffFrequency = lowPassOverride;
            return;
        }
        PlayerControllerB listener = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
        if (listener == null) return;
        Vector3 ear = listener.gameplayCamera != null ? listener.gameplayCamera.transform.position : listener.transform.position + Vector3.up * 1.6f;
        bool occluded = Physics.Linecast(transform.position, ear, WallMask, QueryTriggerInteraction.Ignore);
        lowPassFilter.cutoffFrequency = occluded ? 2500f : 20000f;
    }
}

public class PlayerVoiceIngameSettings : MonoBehaviour {
    public AudioSource voiceAudio;
    public bool set2D;

    private void LateUpdate() {
        if (voiceAudio != null) voiceAudio.spatialBlend = set2D ? 0f : 1f;
    }
}

public class ScanNodeProperties : MonoBehaviour {
    public int maxRange = 7;
    public int minRange = 5;
    public bool requiresLineOfSight = true;
    public string headerText;
    public string subText;
    public int nodeType;
}

public class ItemCharger : NetworkBehaviour {
    public AudioSource zapAudio;
}
