// Stand-in for the game's particular items (shotgun, jetpack, flashlight, radios, props…): the game can't be had here.
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

// A shot hurts the first player along the aim; DamagePlayer acts on the local player only.
public class ShotgunItem : GrabbableObject {
    public int shellsLoaded = 2;
    public bool safetyOn;
    public Transform shotgunRayPoint;
    public AudioSource gunShootAudio;
    public AudioClip[] gunShootSFX;
    public ParticleSystem gunShootParticle;
    public EnemyAI heldByEnemy;

    public void ShootGun(Vector3 shotgunPosition, Vector3 shotgunForward) {
        gunShootAudio.PlayOneShot(gunShootSFX[0]);
        gunShootParticle.Play();
        if (Physics.Raycast(shotgunPosition, shotgunForward, out RaycastHit hit, Mathf.Infinity, StartOfRound.Instance.collidersAndRoomMaskAndDefault | 1 << 3, QueryTriggerInteraction.Ignore)
            && hit.transform.GetComponent<PlayerControllerB>() is PlayerControllerB player)
            player.DamagePlayer(10, true, true, CauseOfDeath.Gunshots);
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
    public AudioClip jetpackSustainSFX;
}

public class WalkieTalkie : GrabbableObject {
    public static List<WalkieTalkie> allWalkieTalkies = new List<WalkieTalkie>();
    public AudioSource thisAudio;
    public bool clientIsHoldingAndSpeakingIntoThis;

    public override void Start() {
        base.Start();
        allWalkieTalkies.Add(this);
    }

    public override void ItemActivate(bool used, bool buttonDown = true) {
        isBeingUsed = !isBeingUsed;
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
        isPlayingMusic = !isPlayingMusic;
        isBeingUsed = isPlayingMusic;
        if (!isPlayingMusic) {
            boomboxAudio.Stop();
            return;
        }
        boomboxAudio.clip = musicAudios[0];
        boomboxAudio.loop = true;
        boomboxAudio.Play();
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

    public override void ItemActivate(bool used, bool buttonDown = true) {
        isBeingUsed = !isBeingUsed;
        flashlightBulb.enabled = isBeingUsed;
    }
}

public class Shovel : GrabbableObject {
}

public class LungProp : GrabbableObject {
}

public class ClockProp : GrabbableObject {
    public AudioSource tickAudio;
}

public class RemoteProp : GrabbableObject {
}

public class NoisemakerProp : GrabbableObject {
    public AudioClip[] noiseSFX;
}

public class PatcherTool : GrabbableObject {
    public ParticleSystem overheatParticle;
    public AudioSource shockAudio;
}
