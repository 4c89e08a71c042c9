// Stand-in for the game's particular items (shotgun, jetpack, flashlight, radios, props…): the game can't be had here.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

// Pellets damage the local player within a 30° cone (by distance) and hit enemies in the cone with force 5, 3 or 2.
public class ShotgunItem : GrabbableObject {
    public int shellsLoaded = 2;
    public bool safetyOn;
    public bool isReloading;
    public Transform shotgunRayPoint;
    public AudioSource gunShootAudio;
    public AudioClip[] gunShootSFX;
    public AudioClip noAmmoSFX;
    public ParticleSystem gunShootParticle;
    public EnemyAI heldByEnemy;
    private const int WallMask = (1 << 8) | (1 << 11);
    private const int EnemyMask = 1 << 19;

    public override void ItemActivate(bool used, bool buttonDown = true) {
        if (safetyOn || shotgunRayPoint == null) return;
        if (shellsLoaded <= 0) {
            if (gunShootAudio != null && noAmmoSFX != null) gunShootAudio.PlayOneShot(noAmmoSFX);
            return;
        }
        ShootGun(shotgunRayPoint.position, shotgunRayPoint.forward);
    }

    public void ShootGun(Vector3 shotgunPosition, Vector3 shotgunForward) {
        isReloading = false;
        shellsLoaded = Mathf.Clamp(shellsLoaded - 1, 0, 2);
        if (gunShootAudio != null && gunShootSFX != null && gunShootSFX.Length > 0)
            gunShootAudio.PlayOneShot(gunShootSFX[UnityEngine.Random.Range(0, gunShootSFX.Length)]);
        if (gunShootParticle != null) gunShootParticle.Play();
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local != null && local != playerHeldBy && !local.isPlayerDead) {
            Vector3 body = local.transform.position + Vector3.up;
            float distance = Vector3.Distance(shotgunPosition, body);
            if (distance < 30f && Vector3.Angle(shotgunForward, body - shotgunPosition) < 30f
                && !Physics.Linecast(shotgunPosition, body, WallMask, QueryTriggerInteraction.Ignore)) {
                int damage = distance < 3.7f ? 100 : distance < 6f ? 40 : 20;
                local.DamagePlayer(damage, true, true, CauseOfDeath.Gunshots, 0, false, shotgunForward * 30f);
            }
        }
        HashSet<EnemyAI> hitEnemies = new HashSet<EnemyAI>();
        foreach (Collider collider in Physics.OverlapSphere(shotgunPosition, 15f, EnemyMask, QueryTriggerInteraction.Collide)) {
            EnemyAICollisionDetect detect = collider != null ? collider.GetComponent<EnemyAICollisionDetect>() : null;
            if (detect == null || detect.mainScript == null || detect.mainScript == heldByEnemy || !hitEnemies.Add(detect.mainScript)) continue;
            Vector3 point = collider.ClosestPoint(shotgunPosition);
            if (Vector3.Angle(shotgunForward, point - shotgunPosition) > 30f
                || Physics.Linecast(shotgunPosition, point, WallMask, QueryTriggerInteraction.Ignore)) continue;
            float distance = Vector3.Distance(shotgunPosition, point);
            int force = distance < 3.7f ? 5 : distance < 6f ? 3 : 2;
            detect.mainScript.HitEnemyOnLocalClient(force, shotgunForward, playerHeldBy, true);
        }
    }
}

public class HauntedMaskItem : GrabbableObject {
    public int maskTypeId;
    public EnemyType mimicEnemy;
}

public class KiwiBabyItem : GrabbableObject {
}

public class JetpackItem : GrabbableObject {
    public GameObject fireEffect;
    public AudioSource jetpackAudio;
    public AudioClip startJetpackSFX;
    public AudioClip jetpackSustainSFX;
    public bool jetpackActivated;

    public override void ItemActivate(bool used, bool buttonDown = true) {
        jetpackActivated = buttonDown && playerHeldBy != null;
        isBeingUsed = jetpackActivated;
        if (fireEffect != null) fireEffect.SetActive(jetpackActivated);
        if (jetpackAudio == null) return;
        if (!jetpackActivated) {
            jetpackAudio.Stop();
            return;
        }
        if (startJetpackSFX != null) jetpackAudio.PlayOneShot(startJetpackSFX);
        jetpackAudio.clip = jetpackSustainSFX;
        jetpackAudio.loop = true;
        jetpackAudio.Play();
    }

    public override void UseUpBatteries() {
        base.UseUpBatteries();
        ItemActivate(false, false);
    }

    public override void DiscardItem() {
        if (jetpackActivated) ItemActivate(false, false);
        base.DiscardItem();
    }
}

public class WalkieTalkie : GrabbableObject {
    public static List<WalkieTalkie> allWalkieTalkies = new List<WalkieTalkie>();
    public AudioSource thisAudio;
    public AudioClip switchWalkieTalkiePowerOn;
    public AudioClip switchWalkieTalkiePowerOff;
    public bool clientIsHoldingAndSpeakingIntoThis;

    public override void Start() {
        base.Start();
        if (!allWalkieTalkies.Contains(this)) allWalkieTalkies.Add(this);
    }

    public override void ItemActivate(bool used, bool buttonDown = true) {
        SwitchWalkieTalkieOn(!isBeingUsed);
    }

    public void SwitchWalkieTalkieOn(bool on) {
        isBeingUsed = on;
        if (!on) clientIsHoldingAndSpeakingIntoThis = false;
        AudioClip clip = on ? switchWalkieTalkiePowerOn : switchWalkieTalkiePowerOff;
        if (thisAudio != null && clip != null) thisAudio.PlayOneShot(clip);
    }

    public override void UseUpBatteries() {
        base.UseUpBatteries();
        SwitchWalkieTalkieOn(false);
    }

    public override void OnDestroy() {
        allWalkieTalkies.Remove(this);
        base.OnDestroy();
    }
}

public class BoomboxItem : GrabbableObject {
    public AudioSource boomboxAudio;
    public AudioClip[] musicAudios;
    public bool isPlayingMusic;

    public override void ItemActivate(bool used, bool buttonDown = true) {
        StartMusic(!isPlayingMusic);
    }

    public void StartMusic(bool startMusic) {
        isPlayingMusic = startMusic && musicAudios != null && musicAudios.Length > 0;
        isBeingUsed = isPlayingMusic;
        if (boomboxAudio == null) return;
        if (!isPlayingMusic) {
            boomboxAudio.Stop();
            return;
        }
        boomboxAudio.clip = musicAudios[UnityEngine.Random.Range(0, musicAudios.Length)];
        boomboxAudio.loop = true;
        boomboxAudio.Play();
    }

    public override void UseUpBatteries() {
        base.UseUpBatteries();
        StartMusic(false);
    }
}

public class TetraChemicalItem : GrabbableObject {
}

public class SprayPaintItem : GrabbableObject {
    public bool isWeedKillerSprayBottle;
}

public class FlashlightItem : GrabbableObject {
    public Light flashlightBulb;
    public Light flashlightBulbGlow;
    public AudioSource flashlightAudio;
    public AudioClip[] flashlightClips;

    public override void ItemActivate(bool used, bool buttonDown = true) {
        SwitchFlashlight(used);
        if (flashlightAudio != null && flashlightClips != null && flashlightClips.Length > 0)
            flashlightAudio.PlayOneShot(flashlightClips[UnityEngine.Random.Range(0, flashlightClips.Length)]);
    }

    public void SwitchFlashlight(bool on) {
        isBeingUsed = on;
        if (flashlightBulb != null) flashlightBulb.enabled = on;
        if (flashlightBulbGlow != null) flashlightBulbGlow.enabled = on;
    }

    public override void UseUpBatteries() {
        base.UseUpBatteries();
        SwitchFlashlight(false);
    }
}

// A swing hits the enemies within reach in front of the holder.
public class Shovel : GrabbableObject {
    public int shovelHitForce = 1;
    public AudioSource shovelAudio;
    public AudioClip[] hitSFX;
    private const int EnemyMask = 1 << 19;

    public override void ItemActivate(bool used, bool buttonDown = true) {
        if (playerHeldBy == null || buttonDown) return;
        Transform view = playerHeldBy.gameplayCamera != null ? playerHeldBy.gameplayCamera.transform : playerHeldBy.transform;
        Vector3 center = view.position + view.forward * 1f;
        HashSet<EnemyAI> hitEnemies = new HashSet<EnemyAI>();
        foreach (Collider collider in Physics.OverlapSphere(center, 0.8f, EnemyMask, QueryTriggerInteraction.Collide)) {
            EnemyAICollisionDetect detect = collider != null ? collider.GetComponent<EnemyAICollisionDetect>() : null;
            if (detect == null || detect.mainScript == null || detect.mainScript.isEnemyDead || !hitEnemies.Add(detect.mainScript)) continue;
            detect.mainScript.HitEnemyOnLocalClient(shovelHitForce, view.forward, playerHeldBy, true, 1);
            if (shovelAudio != null && hitSFX != null && hitSFX.Length > 0) shovelAudio.PlayOneShot(hitSFX[UnityEngine.Random.Range(0, hitSFX.Length)]);
        }
    }
}

public class LungProp : GrabbableObject {
}

public class ClockProp : GrabbableObject {
    public AudioSource tickAudio;
}

public class RemoteProp : GrabbableObject {
}

public class NoisemakerProp : GrabbableObject {
    public AudioSource noiseAudio;
    public AudioClip[] noiseSFX;

    public override void ItemActivate(bool used, bool buttonDown = true) {
        if (noiseAudio != null && noiseSFX != null && noiseSFX.Length > 0)
            noiseAudio.PlayOneShot(noiseSFX[UnityEngine.Random.Range(0, noiseSFX.Length)]);
    }
}

public class PatcherTool : GrabbableObject {
    public ParticleSystem overheatParticle;
    public AudioSource shockAudio;
}
