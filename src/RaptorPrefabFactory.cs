/*
 * Builds the raptor enemy at runtime from RaptorModelData: a networked prefab, the EnemyType that
 * describes its spawning, a NavMeshAgent, a transform rig rebuilt from node data, skinned
 * renderers, and a long list of feature components that mostly hold a reference to RaptorAI while
 * RaptorAI holds one back. Audio sources hang from anchors on the animated head and mouth nodes,
 * or from the root, and most get OccludeAudio with reverb switched off. Damage arrives through
 * eleven trigger capsules that follow bone pairs, plus one solid capsule pair that only players
 * collide with. The order of steps matters: nodes exist before skins, the belly renderer before
 * the stomach, and the head and mouth anchors before audio. ValidateSource re-checks the finished
 * prefab and throws on the first gap, and DescribeSource gives a diagnostic string that never
 * throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LethalRaptor;

internal static class RaptorPrefabFactory
{
    internal static EnemyType Create(RaptorModelData data)
    {
        // The NetworkObject check fails fast, before any component is added. ValidateSource later
        // also requires this prefab to sit under an inactive parent container with hide flags set.
        GameObject prefab = NetworkPrefabs.CreateNetworkPrefab("LethalRaptorPrefab_0_1_31");
        NetworkObject networkObject = prefab.GetComponent<NetworkObject>();
        if (networkObject == null)
        {
            throw new InvalidOperationException("LethalLib created a raptor prefab without a NetworkObject.");
        }

        // Uses the "Enemies" layer index when that name is defined, otherwise the fallback 19.
        prefab.layer = Layer("Enemies", 19);
        prefab.tag = "Enemy";

        // ai.enemyType is set to this same instance further down, and ValidateSource compares the
        // two by reference.
        var type = ScriptableObject.CreateInstance<EnemyType>();
        type.name = "RaptorEnemy";
        type.enemyName = "Black Vulture";
        type.enemyPrefab = prefab;
        type.PowerLevel = RaptorTuning.PowerLevel;
        type.MaxCount = RaptorTuning.MaxCount;
        // Both curves run from (0,1) to (1,1), so they stay flat at 1 across their input range.
        type.probabilityCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        type.numberSpawnedFalloff = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        type.spawnInGroupsOf = 1;
        type.canDie = true;
        type.canBeStunned = true;
        type.stunTimeMultiplier = 1f;
        type.disableAnimatorWhenFar = false;
        type.SizeLimit = NavSizeLimit.MediumSpaces;
        type.EnemySize = EnemySize.Giant;
        type.WaterType = EnemyWaterType.None;
        // Empty arrays rather than null, so code that loops over them sees zero entries.
        type.miscAnimations = Array.Empty<MiscAnimation>();
        type.audioClips = Array.Empty<AudioClip>();

        var agent = prefab.AddComponent<NavMeshAgent>();
        agent.radius = RaptorTuning.AgentRadius;
        agent.height = RaptorTuning.AgentHeight;
        agent.baseOffset = 0f;
        agent.speed = RaptorTuning.RoamSpeed;
        agent.acceleration = RaptorTuning.RoamAcceleration;
        agent.angularSpeed = RaptorTuning.RoamAngularSpeed;
        agent.stoppingDistance = RaptorTuning.DefaultStoppingDistance;
        // ~0 sets every bit, which lets the agent use every NavMesh area.
        agent.areaMask = ~0;
        agent.autoTraverseOffMeshLink = true;

        // Every rig node is parented under this object, so they all inherit its 180-degree turn
        // about local Z and its uniform CreatureVisualScale.
        Transform visual = Child(prefab.transform, "RaptorVisual");
        visual.localRotation = Quaternion.Euler(0f, 0f, 180f);
        visual.localScale = Vector3.one * RaptorTuning.CreatureVisualScale;

        // The array is parallel to data.Nodes, so the indices in Skin.Node, Skin.Bones and
        // Node.Parent map straight onto it.
        Transform[] nodes = new Transform[data.Nodes.Length];
        for (int i = 0; i < nodes.Length; i++)
        {
            RaptorModelData.Node source = data.Nodes[i];
            // A negative Parent makes the node a root under the visual. Otherwise
            // nodes[source.Parent] must already be built, so each parent index has to be lower
            // than its child's. Empty names become "SceneRoot".
            nodes[i] = Child(source.Parent < 0 ? visual : nodes[source.Parent], string.IsNullOrEmpty(source.Name) ? "SceneRoot" : source.Name);
            nodes[i].localPosition = source.Rest.Position;
            nodes[i].localRotation = source.Rest.Rotation;
            nodes[i].localScale = source.Rest.Scale;
        }

        // Set to the renderer whose mesh has a "Belly_Size" blend shape; if several meshes have
        // it, the last one wins. If it stays null, Create throws after the feature components are
        // added.
        SkinnedMeshRenderer bellyRenderer = null;
        foreach (RaptorModelData.Skin skin in data.Skins)
        {
            // Each skin gets its renderer on its own node's GameObject, and that object is moved
            // to the prefab's layer.
            SkinnedMeshRenderer renderer = nodes[skin.Node].gameObject.AddComponent<SkinnedMeshRenderer>();
            nodes[skin.Node].gameObject.layer = prefab.layer;
            renderer.sharedMesh = skin.Mesh;
            if (skin.Mesh.GetBlendShapeIndex("Belly_Size") >= 0)
            {
                bellyRenderer = renderer;
            }
            // Bone indices become transforms through the parallel nodes array, so each skin's bone
            // order is kept.
            renderer.bones = skin.Bones.Select(i => nodes[i]).ToArray();
            // The root bone is looked up by the name "Root" for every skin. If no node has that
            // name, FindIndex returns -1 and the indexer throws IndexOutOfRangeException.
            renderer.rootBone = nodes[Array.FindIndex(data.Nodes, n => n.Name == "Root")];
            renderer.quality = SkinQuality.Bone4;
            renderer.updateWhenOffscreen = true;
            renderer.localBounds = new Bounds(Vector3.zero, Vector3.one * 0.2f);
            // RaptorMaterialSetup receives the material names for this skin.
            nodes[skin.Node].gameObject.AddComponent<RaptorMaterialSetup>().MaterialNames = skin.Materials;
        }

        // The pose player lives on the visual object and drives the same node array the renderers
        // were bound to.
        var posePlayer = visual.gameObject.AddComponent<RaptorPosePlayer>();
        posePlayer.RigNodes = nodes;

        // From here on, most feature components get the AI through an AI field, and the AI stores
        // each of them in its own field.
        var ai = prefab.AddComponent<RaptorAI>();
        ai.enemyType = type;
        ai.agent = agent;
        ai.PosePlayer = posePlayer;
        visual.gameObject.AddComponent<RaptorRemoteVisualSmoothing>().AI = ai;

        // The tongue attack sits on the root and the tongue visual on the visual object, and each
        // holds a reference to the other. The visual also reads the pose player.
        var tongueAttack = prefab.AddComponent<RaptorTongueAttack>();
        var tongueVisual = visual.gameObject.AddComponent<RaptorTongueVisual>();
        tongueAttack.AI = ai;
        tongueAttack.Visual = tongueVisual;
        tongueVisual.PosePlayer = posePlayer;
        tongueVisual.Attack = tongueAttack;
        ai.TongueAttack = tongueAttack;

        var shotgunAttack = prefab.AddComponent<RaptorShotgunAttack>();
        shotgunAttack.AI = ai;
        ai.ShotgunAttack = shotgunAttack;

        var maskCorruption = prefab.AddComponent<RaptorMaskCorruption>();
        maskCorruption.AI = ai;
        ai.MaskCorruption = maskCorruption;
        var cadaverContainment = prefab.AddComponent<RaptorCadaverContainment>();
        cadaverContainment.AI = ai;
        ai.CadaverContainment = cadaverContainment;
        var reelRagdoll = prefab.AddComponent<RaptorPlayerReelRagdoll>();
        reelRagdoll.AI = ai;
        ai.ReelRagdoll = reelRagdoll;

        // This is the only check for a belly mesh. It fails if no skin had a "Belly_Size" blend
        // shape.
        if (bellyRenderer == null)
        {
            throw new InvalidDataException("Raptor belly renderer was not installed.");
        }
        var stomach = prefab.AddComponent<RaptorStomach>();
        stomach.AI = ai;
        stomach.BellyRenderer = bellyRenderer;
        prefab.AddComponent<RaptorRemoteVoicePresentation>().Stomach = stomach;
        // Blend shape indices are cached once. GetBlendShapeIndex gives -1 for a missing bulge
        // name, and that -1 is stored as is. The loop assumes BulgeShapeIndices already holds at
        // least RaptorBellyBulges.Names.Length entries.
        stomach.BellyShapeIndex = bellyRenderer.sharedMesh.GetBlendShapeIndex("Belly_Size");
        for (int index = 0; index < RaptorBellyBulges.Names.Length; index++)
        {
            stomach.BulgeShapeIndices[index] = bellyRenderer.sharedMesh.GetBlendShapeIndex(RaptorBellyBulges.Names[index]);
        }
        ai.Stomach = stomach;
        var fear = prefab.AddComponent<RaptorFear>();
        fear.AI = ai;
        ai.Fear = fear;
        var itemEating = prefab.AddComponent<RaptorItemEating>();
        itemEating.AI = ai;
        ai.ItemEating = itemEating;
        var cruiser = prefab.AddComponent<RaptorCruiserCapture>();
        cruiser.AI = ai;
        ai.Cruiser = cruiser;
        var doorBreaker = prefab.AddComponent<RaptorDoorBreaker>();
        doorBreaker.AI = ai;
        ai.DoorBreaker = doorBreaker;
        var truckVisual = prefab.AddComponent<RaptorTruckVisual>();
        truckVisual.AI = ai;
        ai.TruckVisual = truckVisual;
        var sapsuckerIncubation = prefab.AddComponent<RaptorSapsuckerIncubation>();
        sapsuckerIncubation.AI = ai;
        ai.SapsuckerIncubation = sapsuckerIncubation;
        var pillTailTransfer = prefab.AddComponent<RaptorPillTailTransfer>();
        pillTailTransfer.AI = ai;
        ai.PillTailTransfer = pillTailTransfer;
        var zapGunShield = prefab.AddComponent<RaptorZapGunShield>();
        zapGunShield.AI = ai;
        ai.ZapGunShield = zapGunShield;
        // RaptorRemoteLights gets the AI, but the AI keeps no reference back to it.
        prefab.AddComponent<RaptorRemoteLights>().AI = ai;
        var itemEffects = prefab.AddComponent<RaptorItemEffects>();
        itemEffects.AI = ai;
        ai.ItemEffects = itemEffects;
        var whoopieSounds = prefab.AddComponent<RaptorWhoopieSounds>();
        whoopieSounds.AI = ai;
        ai.WhoopieSounds = whoopieSounds;
        var flashStun = prefab.AddComponent<RaptorFlashStun>();
        flashStun.AI = ai;
        ai.FlashStun = flashStun;
        var pupilEffect = prefab.AddComponent<RaptorPupilEffect>();
        pupilEffect.AI = ai;
        ai.PupilEffect = pupilEffect;
        var candyRush = prefab.AddComponent<RaptorCandyRush>();
        candyRush.AI = ai;
        ai.CandyRush = candyRush;
        var weddingRing = prefab.AddComponent<RaptorWeddingRing>();
        weddingRing.AI = ai;
        ai.WeddingRing = weddingRing;
        var humanTaste = prefab.AddComponent<RaptorHumanTaste>();
        humanTaste.AI = ai;
        ai.HumanTaste = humanTaste;
        var jetpackFlight = prefab.AddComponent<RaptorJetpackFlight>();
        jetpackFlight.AI = ai;
        ai.JetpackFlight = jetpackFlight;
        // The flame component holds the AI and the flight component, but neither of them stores
        // the flame.
        var jetpackFlame = prefab.AddComponent<RaptorJetpackFlame>();
        jetpackFlame.AI = ai;
        jetpackFlame.Flight = jetpackFlight;

        ai.currentSearch = new AISearchRoutine();
        // The position of each name in this array is the index used when the state is switched, so
        // reordering it changes what each index means. None of the states play one-shot voice or
        // SFX.
        ai.enemyBehaviourStates = new[] { "Roaming", "Hunting", "RageStart", "Raging", "ClawCombo", "Regurgitating", "JetpackFlight", "TruckRest" }.Select(n => new EnemyBehaviourState { name = n, parameterString = "", playOneShotVoice = false, playOneShotSFX = false }).ToArray();
        // Index 0, "Roaming", is the starting state.
        ai.currentBehaviourState = ai.enemyBehaviourStates[0];
        ai.enemyHP = RaptorTuning.MaxHealth;
        ai.AIIntervalTime = 0.15f;
        ai.exitVentAnimationTime = 0.5f;
        ai.updatePositionThreshold = 0.025f;
        ai.syncMovementSpeed = 0.1f;
        // The eye is a child of the root rather than of the head node, so it stays 1.55 up and
        // 1.25 forward whatever the animation does.
        ai.eye = Child(prefab.transform, "Eye");
        ai.eye.localPosition = new Vector3(0f, 1.55f, 1.25f);

        // Both nodes are required by name. The head is also used as the death sound origin and for
        // a hitbox, and the mouth node ends the head hitbox.
        int headIndex = Array.FindIndex(data.Nodes, n => n.Name == "Head");
        int mouthIndex = Array.FindIndex(data.Nodes, n => n.Name == "Mouth_Socket");
        if (headIndex < 0 || mouthIndex < 0)
        {
            throw new InvalidDataException("Raptor audio needs animated Head and Mouth_Socket rig nodes.");
        }
        // The anchors are children of the animated head and mouth nodes, so every source under
        // them follows the pose. ValidateSource finds them by these exact names under
        // RaptorVisual.
        Transform headAudioOrigin = Child(nodes[headIndex], "HeadAudioOrigin");
        Transform mouthAudioOrigin = Child(nodes[mouthIndex], "MouthAudioOrigin");
        ai.creatureVoice = Child(headAudioOrigin, "Voice").gameObject.AddComponent<AudioSource>();
        ai.creatureSFX = Child(mouthAudioOrigin, "SFX").gameObject.AddComponent<AudioSource>();
        // Shared settings: no autoplay, fully 3D (spatialBlend 1), heard from 3 m out to 35 m.
        foreach (AudioSource source in new[] { ai.creatureVoice, ai.creatureSFX })
        {
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.minDistance = 3f;
            source.maxDistance = 35f;
        }
        // Pursuit loops while the roar plays once, and the roar carries farther, to 40 m.
        AudioSource pursuitSource = Child(headAudioOrigin, "RagePursuit").gameObject.AddComponent<AudioSource>();
        pursuitSource.playOnAwake = false;
        pursuitSource.loop = true;
        pursuitSource.spatialBlend = 1f;
        pursuitSource.minDistance = 3f;
        pursuitSource.maxDistance = 35f;
        AudioSource roarSource = Child(headAudioOrigin, "RageRoar").gameObject.AddComponent<AudioSource>();
        roarSource.playOnAwake = false;
        roarSource.loop = false;
        roarSource.spatialBlend = 1f;
        roarSource.minDistance = 3f;
        roarSource.maxDistance = 40f;
        var combatAudio = prefab.AddComponent<RaptorCombatAudio>();
        combatAudio.AI = ai;
        combatAudio.PursuitSource = pursuitSource;
        combatAudio.RoarSource = roarSource;
        ai.CombatAudio = combatAudio;
        AudioSource idleSource = Child(headAudioOrigin, "IdleCalls").gameObject.AddComponent<AudioSource>();
        idleSource.playOnAwake = false;
        idleSource.loop = false;
        idleSource.spatialBlend = 1f;
        idleSource.minDistance = 3f;
        idleSource.maxDistance = 40f;

        // These five sources are the ones ValidateSource requires to have OccludeAudio with
        // useReverb false.
        foreach (AudioSource source in new[] { ai.creatureVoice, ai.creatureSFX, pursuitSource, roarSource, idleSource })
        {
            AddCreatureWallOcclusion(source);
        }

        // The jetpack source is created after the shared loop, so it gets its own occlusion call.
        AudioSource jetpackSource = Child(headAudioOrigin, "JetpackAudio").gameObject.AddComponent<AudioSource>();
        jetpackSource.playOnAwake = false;
        jetpackSource.loop = false;
        jetpackSource.spatialBlend = 1f;
        jetpackSource.minDistance = 3f;
        jetpackSource.maxDistance = 35f;
        AddCreatureWallOcclusion(jetpackSource);
        var jetpackAudio = prefab.AddComponent<RaptorJetpackAudio>();
        jetpackAudio.AI = ai;
        jetpackAudio.Source = jetpackSource;
        jetpackFlight.Audio = jetpackAudio;

        // The native engine loop sits on the root rather than the head and uses a 950 Hz low-pass
        // filter instead of OccludeAudio. ValidateSource checks only that filter.
        var jetpackNativeSource = Child(prefab.transform, "JetpackNativeEngine").gameObject.AddComponent<AudioSource>();
        jetpackNativeSource.playOnAwake = false;
        jetpackNativeSource.loop = true;
        jetpackNativeSource.spatialBlend = 1f;
        jetpackNativeSource.minDistance = 3f;
        jetpackNativeSource.maxDistance = 35f;
        var nativeFilter = jetpackNativeSource.gameObject.AddComponent<AudioLowPassFilter>();
        nativeFilter.cutoffFrequency = 950f;
        nativeFilter.lowpassResonanceQ = 1f;
        jetpackAudio.NativeEngineSource = jetpackNativeSource;

        // The flame source also sits on the root and gets wall occlusion.
        var jetpackFlameSource = Child(prefab.transform, "JetpackFlameAudio").gameObject.AddComponent<AudioSource>();
        jetpackFlameSource.playOnAwake = false;
        jetpackFlameSource.loop = false;
        jetpackFlameSource.spatialBlend = 1f;
        jetpackFlameSource.minDistance = 3f;
        jetpackFlameSource.maxDistance = 35f;
        AddCreatureWallOcclusion(jetpackFlameSource);
        jetpackAudio.FlameSource = jetpackFlameSource;

        // The tongue sound starts at the mouth anchor, and ValidateSource checks that it does.
        AudioSource tongueAttackAudio = Child(mouthAudioOrigin, "TongueAttackAudio").gameObject.AddComponent<AudioSource>();
        tongueAttackAudio.playOnAwake = false;
        tongueAttackAudio.spatialBlend = 1f;
        tongueAttackAudio.minDistance = 3f;
        tongueAttackAudio.maxDistance = 35f;
        AddCreatureWallOcclusion(tongueAttackAudio);
        tongueAttack.AttackSource = tongueAttackAudio;

        // Both emitters share the helper's fixed body position. The ambient volume becomes 0.7 ×
        // 0.75 = 0.525.
        AudioSource stomachSquishAudio = CreateInternalStomachEmitter(prefab.transform, "StomachSquish");
        AudioSource stomachAmbientAudio = CreateInternalStomachEmitter(prefab.transform, "StomachAmbient");
        stomachAmbientAudio.volume *= 0.75f;
        var stomachAudio = prefab.AddComponent<RaptorStomachAudio>();
        stomachAudio.AI = ai;
        stomachAudio.SquishSource = stomachSquishAudio;
        stomachAudio.AmbientSource = stomachAmbientAudio;

        // The truck stomach loop reuses the stomach emitter setup, while the sugar rush source is
        // bound to the head anchor.
        AudioSource truckStomachAudio = CreateInternalStomachEmitter(prefab.transform, "TruckStomachAudio");
        AudioSource sugarRushAudio = Child(headAudioOrigin, "SugarRushAudio").gameObject.AddComponent<AudioSource>();
        sugarRushAudio.playOnAwake = false;
        sugarRushAudio.spatialBlend = 1f;
        sugarRushAudio.minDistance = 3f;
        sugarRushAudio.maxDistance = 35f;
        AddCreatureWallOcclusion(sugarRushAudio);
        var featureAudio = prefab.AddComponent<RaptorFeatureAudio>();
        featureAudio.AI = ai;
        featureAudio.TruckSource = truckStomachAudio;
        featureAudio.SugarSource = sugarRushAudio;

        // The heartbeat loops from the root and gets wall occlusion.
        AudioSource tzpHeartbeatAudio = Child(prefab.transform, "TzpHeartbeatAudio").gameObject.AddComponent<AudioSource>();
        tzpHeartbeatAudio.playOnAwake = false;
        tzpHeartbeatAudio.loop = true;
        tzpHeartbeatAudio.spatialBlend = 1f;
        tzpHeartbeatAudio.minDistance = 3f;
        tzpHeartbeatAudio.maxDistance = 35f;
        AddCreatureWallOcclusion(tzpHeartbeatAudio);
        var tzpHeartbeat = prefab.AddComponent<RaptorTzpHeartbeatAudio>();
        tzpHeartbeat.AI = ai;
        tzpHeartbeat.Source = tzpHeartbeatAudio;

        // The swipe sound plays from the root, while its roar plays from the head anchor.
        AudioSource clawSwipeAudio = Child(prefab.transform, "ClawSwipeAudio").gameObject.AddComponent<AudioSource>();
        clawSwipeAudio.playOnAwake = false;
        clawSwipeAudio.loop = false;
        clawSwipeAudio.spatialBlend = 1f;
        clawSwipeAudio.minDistance = 3f;
        clawSwipeAudio.maxDistance = 35f;
        AddCreatureWallOcclusion(clawSwipeAudio);
        var swipeAudio = prefab.AddComponent<RaptorSwipeAudio>();
        swipeAudio.AI = ai;
        swipeAudio.Source = clawSwipeAudio;

        AudioSource clawSwipeRoarAudio = Child(headAudioOrigin, "ClawSwipeRoar").gameObject.AddComponent<AudioSource>();
        clawSwipeRoarAudio.playOnAwake = false;
        clawSwipeRoarAudio.loop = false;
        clawSwipeRoarAudio.spatialBlend = 1f;
        clawSwipeRoarAudio.minDistance = 3f;
        clawSwipeRoarAudio.maxDistance = 35f;
        AddCreatureWallOcclusion(clawSwipeRoarAudio);
        swipeAudio.RoarSource = clawSwipeRoarAudio;
        ai.SwipeAudio = swipeAudio;

        // Regurgitation plays from the mouth anchor. The death origin is the head node itself, and
        // ValidateSource checks that node's name is "Head".
        AudioSource regurgitationAudio = Child(mouthAudioOrigin, "RegurgitationAudio").gameObject.AddComponent<AudioSource>();
        regurgitationAudio.playOnAwake = false;
        regurgitationAudio.loop = false;
        regurgitationAudio.spatialBlend = 1f;
        regurgitationAudio.minDistance = 3f;
        regurgitationAudio.maxDistance = 35f;
        AddCreatureWallOcclusion(regurgitationAudio);
        var eventAudio = prefab.AddComponent<RaptorEventAudio>();
        eventAudio.AI = ai;
        eventAudio.RegurgitationSource = regurgitationAudio;
        eventAudio.DeathOrigin = nodes[headIndex];
        ai.EventAudio = eventAudio;

        var idleAudio = prefab.AddComponent<RaptorIdleAudio>();
        idleAudio.AI = ai;
        idleAudio.IdleSource = idleSource;
        ai.IdleAudio = idleAudio;

        // One blocker plus eleven damage capsules gives twelve EnemyAICollisionDetect components,
        // the minimum ValidateSource accepts. Each capsule spans two named bones with the given
        // radius, and a missing bone name throws.
        AddPlayerBodyBlocker(prefab.transform, ai);
        AddAnimatedDamageCapsule(prefab.transform, ai, data, nodes, "Hitbox_Torso", "Pelvis", "Neck_01", 0.9f);
        AddAnimatedDamageCapsule(prefab.transform, ai, data, nodes, "Hitbox_Chest", "Spine_01", "Neck_02", 0.72f);
        AddAnimatedDamageCapsule(prefab.transform, ai, data, nodes, "Hitbox_Head", "Head", "Mouth_Socket", 0.55f);
        AddAnimatedDamageCapsule(prefab.transform, ai, data, nodes, "Hitbox_Hips", "Thigh.L", "Thigh.R", 0.48f);
        AddAnimatedDamageCapsule(prefab.transform, ai, data, nodes, "Hitbox_Leg_L", "Thigh.L", "Shin.L", 0.28f);
        AddAnimatedDamageCapsule(prefab.transform, ai, data, nodes, "Hitbox_Leg_R", "Thigh.R", "Shin.R", 0.28f);
        AddAnimatedDamageCapsule(prefab.transform, ai, data, nodes, "Hitbox_Arm_L", "UpperArm.L", "Hand.L", 0.23f);
        AddAnimatedDamageCapsule(prefab.transform, ai, data, nodes, "Hitbox_Arm_R", "UpperArm.R", "Hand.R", 0.23f);
        AddAnimatedDamageCapsule(prefab.transform, ai, data, nodes, "Hitbox_Tail_Base", "Tail_01", "Tail_04", 0.40f);
        AddAnimatedDamageCapsule(prefab.transform, ai, data, nodes, "Hitbox_Tail_Mid", "Tail_04", "Tail_07", 0.29f);
        AddAnimatedDamageCapsule(prefab.transform, ai, data, nodes, "Hitbox_Tail_Tip", "Tail_07", "Tail_10", 0.19f);

        // The scan sphere is a 0.75 m trigger on the "ScanNode" layer (fallback 22), scannable
        // from 0 to 20.
        Transform scanNode = Child(prefab.transform, "ScanNode");
        scanNode.localPosition = new Vector3(0f, 1.2f, 0.3f);
        scanNode.gameObject.layer = Layer("ScanNode", 22);
        var scanCollider = scanNode.gameObject.AddComponent<SphereCollider>();
        scanCollider.radius = 0.75f;
        scanCollider.isTrigger = true;
        var scanProperties = scanNode.gameObject.AddComponent<ScanNodeProperties>();
        scanProperties.headerText = "Black Vulture";
        scanProperties.subText = "Threat level: High when provoked";
        scanProperties.nodeType = 1;
        scanProperties.minRange = 0;
        scanProperties.maxRange = 20;
        // The map dot uses the "MapRadar" layer (fallback 14) and carries RaptorRadarMarker.
        Transform mapDot = Child(prefab.transform, "MapDot");
        mapDot.gameObject.layer = Layer("MapRadar", 14);
        mapDot.gameObject.tag = "DoNotSet";
        mapDot.localPosition = new Vector3(0f, 0.15f, 0f);
        mapDot.gameObject.AddComponent<RaptorRadarMarker>();

        // Validation runs before the return, so Create hands back a type only after every check
        // has passed.
        ValidateSource(type);
        return type;
    }

    /// <summary>
    /// Creates a looping body-sound source on its own root child. The caller may scale its preset
    /// 0.7 volume afterwards.
    /// </summary>
    private static AudioSource CreateInternalStomachEmitter(Transform root, string name)
    {
        Transform emitter = Child(root, name);
        // Every emitter made here sits at this same fixed offset on the root, not on a rig bone,
        // so it does not follow the animation.
        emitter.localPosition = new Vector3(-0.09f, 1.47f, 0.85f);
        var source = emitter.gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = true;
        source.spatialBlend = 1f;
        source.minDistance = 0.8f;
        source.maxDistance = 30f;
        // Linear rolloff from 0.8 m to 30 m.
        source.rolloffMode = AudioRolloffMode.Linear;
        source.volume = 0.7f;
        // Body squish/ambient must remain as 3D as jetpack, roars, pursuit and
        // idle noises. OcclusionVolume remains the only reverb authority. Keep
        // LC's low-pass filter, not its forced room-reverb mix, on this source.
        source.bypassEffects = false;
        // These emitters get a 950 Hz low-pass filter but no OccludeAudio. ValidateSource checks
        // the truck source for this filter.
        var occlusion = emitter.gameObject.AddComponent<AudioLowPassFilter>();
        occlusion.cutoffFrequency = 950f;
        occlusion.lowpassResonanceQ = 1f;
        return source;
    }

    /// <summary>
    /// Adds OccludeAudio to the source's own GameObject with reverb switched off. ValidateSource
    /// reads that flag on several sources.
    /// </summary>
    private static void AddCreatureWallOcclusion(AudioSource source)
    {
        var occlusion = source.gameObject.AddComponent<OccludeAudio>();
        // Wall attenuation is allowed; creature sound must never self-report
        // LC room reverb just because the emitter is under the stomach basin.
        occlusion.useReverb = false;
    }

    /// <summary>
    /// Runs the checks in order and throws InvalidOperationException with the message of the first
    /// one that fails. Create calls it, and other code can call it again later.
    /// </summary>
    internal static void ValidateSource(EnemyType type)
    {
        if (type == null)
        {
            throw new InvalidOperationException("The raptor EnemyType is missing or was destroyed.");
        }
        GameObject prefab = type.enemyPrefab;
        // Unity's == treats a destroyed object as null. ReferenceEquals tells a true null
        // reference apart from a destroyed one for the message.
        if (prefab == null)
        {
            string description = ReferenceEquals(prefab, null) ? "null reference" : "destroyed Unity object";
            throw new InvalidOperationException("The raptor enemyPrefab is unavailable (" + description + ").");
        }

        // A prefab with no parent has left its container and fails here.
        Transform container = prefab.transform.parent;
        if (container == null)
        {
            throw new InvalidOperationException("The raptor source prefab was detached from LethalLib's prefab container.");
        }
        // The container must be inactive while the prefab itself is activeSelf. That way the
        // source stays inactive through its parent, but copies made from it are marked active.
        if (container.gameObject.activeInHierarchy || prefab.activeInHierarchy || !prefab.activeSelf)
        {
            throw new InvalidOperationException("The raptor source must be activeSelf=true beneath an inactive prefab container.");
        }
        // LethalLib's documented hide flags are DontSave|NotEditable|HideInHierarchy.
        const HideFlags expectedFlags = HideFlags.HideInHierarchy | HideFlags.DontSave | HideFlags.NotEditable;
        // The mask test needs all three flags and ignores any extra flags.
        if ((prefab.hideFlags & expectedFlags) != expectedFlags)
        {
            throw new InvalidOperationException("The raptor source lost LethalLib's HideAndDontSave lifetime flags.");
        }
        if ((container.gameObject.hideFlags & expectedFlags) != expectedFlags)
        {
            throw new InvalidOperationException("LethalLib's generated-prefab container does not have HideAndDontSave flags.");
        }

        NetworkObject network = prefab.GetComponent<NetworkObject>();
        RaptorAI ai = prefab.GetComponent<RaptorAI>();
        // The AI must be enabled and must point at this exact EnemyType, and the pose player must
        // hold at least one rig node.
        if (network == null || ai == null || !ai.enabled || ai.enemyType != type ||
            ai.agent == null || ai.PosePlayer == null || ai.PosePlayer.RigNodes.Length == 0)
        {
            throw new InvalidOperationException("The raptor prefab's networking or AI references are incomplete.");
        }
        // Find only looks at direct children. GetComponentsInChildren(true) also searches inactive
        // objects, and ?. gives null when "RaptorVisual" is missing.
        Transform headAnchor = prefab.transform.Find("RaptorVisual")?
            .GetComponentsInChildren<Transform>(true)
            .FirstOrDefault(t => t.name == "HeadAudioOrigin");
        Transform mouthAnchor = prefab.transform.Find("RaptorVisual")?
            .GetComponentsInChildren<Transform>(true)
            .FirstOrDefault(t => t.name == "MouthAudioOrigin");
        // Seven sources must sit under the head anchor and three under the mouth anchor. IsChildOf
        // also accepts the anchor itself. The death origin must be a node named "Head".
        if (headAnchor == null || mouthAnchor == null ||
            !new[] { ai.creatureVoice, ai.CombatAudio.PursuitSource, ai.CombatAudio.RoarSource, ai.IdleAudio.IdleSource, ai.JetpackFlight.Audio.Source, prefab.GetComponent<RaptorFeatureAudio>().SugarSource, ai.SwipeAudio.RoarSource }.All(source =>
                source != null && source.transform.IsChildOf(headAnchor)) ||
            !new[] { ai.creatureSFX, ai.TongueAttack.AttackSource, ai.EventAudio.RegurgitationSource }.All(source =>
                source != null && source.transform.IsChildOf(mouthAnchor)) ||
            ai.EventAudio.DeathOrigin == null || ai.EventAudio.DeathOrigin.name != "Head")
        {
            throw new InvalidOperationException("Raptor animated head/mouth audio binding is incomplete.");
        }
        // The five core creature sources each need OccludeAudio with useReverb false.
        if (ai.CombatAudio == null || ai.IdleAudio == null ||
            new[] { ai.creatureVoice, ai.creatureSFX, ai.CombatAudio.PursuitSource, ai.CombatAudio.RoarSource, ai.IdleAudio.IdleSource }
                .Any(source => source == null || source.GetComponent<OccludeAudio>() == null || source.GetComponent<OccludeAudio>().useReverb))
        {
            throw new InvalidOperationException("Raptor creature audio occlusion is incomplete.");
        }
        // Despite the message, this check covers the jetpack, tongue, feature, heartbeat and swipe
        // sources too. Only the jetpack source is also checked for reverb; the native engine and
        // truck sources are checked for a low-pass filter instead.
        if (ai.JetpackFlight == null || ai.JetpackFlight.Audio == null || ai.JetpackFlight.Audio.Source == null ||
            ai.JetpackFlight.Audio.Source.GetComponent<OccludeAudio>() == null ||
            ai.JetpackFlight.Audio.Source.GetComponent<OccludeAudio>().useReverb ||
            ai.JetpackFlight.Audio.NativeEngineSource == null ||
            ai.JetpackFlight.Audio.NativeEngineSource.GetComponent<AudioLowPassFilter>() == null ||
            ai.JetpackFlight.Audio.FlameSource == null ||
            ai.JetpackFlight.Audio.FlameSource.GetComponent<OccludeAudio>() == null ||
            ai.TongueAttack == null || ai.TongueAttack.AttackSource == null ||
            ai.TongueAttack.AttackSource.GetComponent<OccludeAudio>() == null ||
            prefab.GetComponent<RaptorFeatureAudio>() == null ||
            prefab.GetComponent<RaptorFeatureAudio>().TruckSource == null ||
            prefab.GetComponent<RaptorFeatureAudio>().TruckSource.GetComponent<AudioLowPassFilter>() == null ||
            prefab.GetComponent<RaptorFeatureAudio>().SugarSource == null ||
            prefab.GetComponent<RaptorFeatureAudio>().SugarSource.GetComponent<OccludeAudio>() == null ||
            prefab.GetComponent<RaptorTzpHeartbeatAudio>() == null ||
            prefab.GetComponent<RaptorTzpHeartbeatAudio>().Source == null ||
            prefab.GetComponent<RaptorTzpHeartbeatAudio>().Source.GetComponent<OccludeAudio>() == null ||
            ai.SwipeAudio == null || ai.SwipeAudio.Source == null ||
            ai.SwipeAudio.Source.GetComponent<OccludeAudio>() == null)
        {
            throw new InvalidOperationException("Raptor jetpack positional audio is incomplete.");
        }
        // Inactive children are counted as well. Eleven capsules plus the blocker make twelve.
        int collisionRegions = prefab.GetComponentsInChildren<EnemyAICollisionDetect>(true).Length;
        if (collisionRegions < 12) // Eleven damageable/body regions plus the player-only blocker.
        {
            throw new InvalidOperationException($"The raptor prefab has only {collisionRegions} enemy collision regions; expected at least 12 including the player blocker.");
        }
    }

    /// <summary>
    /// Gives a one-line diagnostic instead of throwing, using the same null-versus-destroyed split
    /// as ValidateSource. Example: "prefab='X', activeSelf=True, activeInHierarchy=False, ...,
    /// network=present".
    /// </summary>
    internal static string DescribeSource(EnemyType type)
    {
        if (type == null)
        {
            return ReferenceEquals(type, null) ? "EnemyType=null" : "EnemyType=destroyed";
        }
        GameObject prefab = type.enemyPrefab;
        if (prefab == null)
        {
            return ReferenceEquals(prefab, null) ? "enemyPrefab=null" : "enemyPrefab=destroyed";
        }
        Transform parent = prefab.transform.parent;
        string parentName = parent != null ? parent.name : "<none>";
        string parentFlags = parent != null ? parent.gameObject.hideFlags.ToString() : "<none>";
        bool parentActive = parent != null && parent.gameObject.activeInHierarchy;
        NetworkObject network = prefab.GetComponent<NetworkObject>();
        return $"prefab='{prefab.name}', activeSelf={prefab.activeSelf}, activeInHierarchy={prefab.activeInHierarchy}, " +
               $"hideFlags={prefab.hideFlags}, parent='{parentName}', parentActive={parentActive}, parentFlags={parentFlags}, " +
               $"scene='{prefab.scene.name}', network={(network != null ? "present" : "missing")}";
    }

    /// <summary>
    /// Sets up a solid capsule standing along Y (direction 1) that only the Player layer can touch.
    /// </summary>
    private static void ConfigurePlayerOnlyBodyCapsule(CapsuleCollider capsule, float radius, float height, float centerY, float centerZ)
    {
        capsule.isTrigger = false;
        capsule.direction = 1;
        capsule.radius = radius;
        // A capsule shorter than its diameter is clamped: with radius 0.5 and height 0.6, the
        // height becomes 1.0.
        capsule.height = Mathf.Max(height, radius * 2f);
        capsule.center = new Vector3(0f, centerY, centerZ);

        int playerOnlyBodyBlockerLayer = Layer("Player", 3);
        // With the fallback layer 3, the mask is 1 << 3 = 8. Include keeps only that bit, and
        // exclude holds every other bit.
        int bodyBlockerMask = 1 << playerOnlyBodyBlockerLayer;
        capsule.includeLayers = (LayerMask)bodyBlockerMask;
        capsule.excludeLayers = (LayerMask)~bodyBlockerMask;
        // A high override priority makes these include and exclude rules win when another
        // collider's layer overrides disagree.
        capsule.layerOverridePriority = 100;
    }

    private static void AddPlayerBodyBlocker(Transform root, RaptorAI ai)
    {
        // The public Raptor capsules must remain trigger-only for bullets, Zap
        // Gun and body interactions. This dedicated pair is not damageable and
        // exists solely so CharacterController length-one collision has
        // something consistent to depenetrate against.
        Component blockerRoot = Child(root, "PlayerBodyBlocker");
        // The blocker takes the root's layer and the "Enemy" tag, like the hitboxes.
        blockerRoot.gameObject.layer = root.gameObject.layer;
        blockerRoot.gameObject.tag = "Enemy";
        // Both capsules sit on the one child object: a torso capsule and a forward chest capsule,
        // each sized from RaptorTuning.
        var torso = blockerRoot.gameObject.AddComponent<CapsuleCollider>();
        ConfigurePlayerOnlyBodyCapsule(torso, RaptorTuning.PlayerBlockerRadius, RaptorTuning.PlayerBlockerHeight, RaptorTuning.PlayerBlockerCenterY, RaptorTuning.PlayerBlockerCenterZ);
        var chest = blockerRoot.gameObject.AddComponent<CapsuleCollider>();
        ConfigurePlayerOnlyBodyCapsule(chest, RaptorTuning.PlayerFrontBlockerRadius, RaptorTuning.PlayerFrontBlockerHeight, RaptorTuning.PlayerFrontBlockerCenterY, RaptorTuning.PlayerFrontBlockerCenterZ);

        // The kinematic body moves with its transform rather than under physics. Speculative
        // continuous detection covers fast movement without a physics-driven body.
        var body = blockerRoot.gameObject.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        body.detectCollisions = true;
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        body.interpolation = RigidbodyInterpolation.None;
        // This detector counts toward ValidateSource's minimum of twelve.
        var collision = blockerRoot.gameObject.AddComponent<EnemyAICollisionDetect>();
        collision.mainScript = ai;
        collision.alwaysAllowHitting = true;
    }

    /// <summary>
    /// Builds one damage trigger between two named bones. The lookup takes the first node with each
    /// name, and a missing name throws before anything is created.
    /// </summary>
    private static void AddAnimatedDamageCapsule(Transform root, RaptorAI ai, RaptorModelData data, Transform[] nodes, string objectName, string startBoneName, string endBoneName, float radius)
    {
        int startIndex = Array.FindIndex(data.Nodes, node => node.Name == startBoneName);
        int endIndex = Array.FindIndex(data.Nodes, node => node.Name == endBoneName);
        if (startIndex < 0 || endIndex < 0)
        {
            throw new InvalidOperationException($"Could not build {objectName}: missing rig bone '{startBoneName}' or '{endBoneName}'.");
        }

        // The hitbox is a child of the root, not of a bone. RaptorAnimatedHitbox carries the link
        // to its StartBone and EndBone.
        Component hitbox = Child(root, objectName);
        hitbox.gameObject.layer = root.gameObject.layer;
        hitbox.gameObject.tag = "Enemy";
        var capsule = hitbox.gameObject.AddComponent<CapsuleCollider>();
        capsule.isTrigger = true;
        capsule.direction = 1;

        // The kinematic body lets the trigger move with its transform and still report contacts.
        var body = hitbox.gameObject.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        body.detectCollisions = true;

        var collision = hitbox.gameObject.AddComponent<EnemyAICollisionDetect>();
        collision.mainScript = ai;
        collision.alwaysAllowHitting = true;
        var animated = hitbox.gameObject.AddComponent<RaptorAnimatedHitbox>();
        animated.StartBone = nodes[startIndex];
        animated.EndBone = nodes[endIndex];
        animated.Capsule = capsule;
        animated.Radius = radius;
        // SnapToBones is called once here, at build time, after the bones, capsule and radius are
        // set.
        animated.SnapToBones();
    }

    /// <summary>
    /// Always makes a new GameObject and never reuses an existing child, so duplicate names are
    /// possible.
    /// </summary>
    private static Transform Child(Transform parent, string name)
    {
        Transform child = new GameObject(name).transform;
        // worldPositionStays false keeps the fresh local values: zero position, identity rotation,
        // unit scale.
        child.SetParent(parent, false);
        return child;
    }

    /// <summary>
    /// NameToLayer returns -1 for an unknown name, and then the fallback is used; for example, a
    /// missing "Player" layer gives 3.
    /// </summary>
    private static int Layer(string name, int fallback)
    {
        int layer = LayerMask.NameToLayer(name);
        return layer >= 0 ? layer : fallback;
    }
}
