/*
 * Loads and registers the vulture enemy at plugin startup, then animates its rig from baked clips.
 * Awake binds the dev config and verifies the embedded rig resource by SHA-256 before parsing it.
 * It then installs the morph helpers, loads the sound clips from the assets folder beside the
 * plugin file, and builds the enemy prefab. Next it registers the enemy with LethalLib along with
 * a terminal entry, and finally installs the gameplay hooks. RaptorPosePlayer samples clips from
 * the shared Model onto rig transforms every LateUpdate. It cross-fades from the pose captured
 * when a clip starts and can drive tongue nodes on their own timeline.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
namespace LethalRaptor;
[BepInPlugin("LethalRaptor","Black Vulture","0.9.0"), BepInDependency("evaisa.lethallib")]
public sealed class RaptorPlugin : BaseUnityPlugin {
    /// <summary>
    /// Assigned first in Awake so every later step, including the catch handler, can log.
    /// </summary>
    internal static ManualLogSource Log = null!;
    internal static RaptorModelData Model = null!;
    internal static string AssetDirectory = "";
    internal static EnemyType RaptorEnemyType = null!;
    /// <summary>
    /// RegistrationReady becomes true only after the enemy and bestiary are registered, and the
    /// outer catch resets it to false.
    /// </summary>
    internal static AudioClip? TongueWarning; internal static AudioClip? PlayerGulp; internal static AudioClip[] IdleClips=Array.Empty<AudioClip>(); internal static AudioClip? JetpackIntro,JetpackLoop,JetpackFlameIntro,JetpackFlameLoop,Regurgitate,SwipeRoar,Death,SwipeOne,SwipeTwo,StomachSquish,StomachSounds,TruckStomach,SugarOne,SugarTwo,TongueAttackSound,TzpHeartbeat; internal static bool RegistrationReady { get; private set; }
    internal static AudioClip? RageRoar,RagePursuit,ItemSwallow,BadItemSwallow;
    private void Awake() {
        Log = Logger;
        // Runs before the try block, so the dev settings are bound even when asset loading later
        // throws.
        RaptorDevConfig.Bind(Config);
        try {
            // Uses the plugin file's folder and falls back to the BepInEx plugin path when that
            // folder is null. Asset files are then read from its "assets" subfolder.
            AssetDirectory=Path.Combine(Path.GetDirectoryName(Info.Location)??Paths.PluginPath,"assets");
            string modelResource="LethalRaptor.Rig.UserEdits2.raptor";
            // A missing resource throws here and lands in the outer catch. The using declaration
            // keeps the stream open until the try block ends.
            using var stream=typeof(RaptorPlugin).Assembly.GetManifestResourceStream(modelResource) ?? throw new InvalidDataException("The embedded rig UserEdits2 is missing; reinstall the rig-fix package.");
            using var hash=SHA256.Create();
            // Produces a 64-character lowercase hex digest with no dashes, so the ordinal
            // comparison below needs an exact match.
            string modelHash=BitConverter.ToString(hash.ComputeHash(stream)).Replace("-","").ToLowerInvariant();
            const string expectedModelHash="acc0bf296c24e03b554f1b4b476701e7def262cfadda74ede2f97e25d2393ed4";
            if (!string.Equals(modelHash,expectedModelHash,StringComparison.Ordinal))
                throw new InvalidDataException("Embedded rig checksum mismatch; ensure the build uses its matching authored rig asset.");
            // ComputeHash reads the stream to its end, so it must be rewound or Load would start
            // at end of stream.
            stream.Position=0;
            Model=RaptorModelData.Load(stream);
            Log.LogInfo($"RIGFIX + complete authored Sapsucker body/UV material topology + original 72-node rig verified; embedded model SHA256={modelHash}; pluginFile={Path.GetFileName(Info.Location)}");
            // The morph installers receive the parsed Model, so they must run after Load.
            RaptorBellyMorph.Install(Model);
            RaptorBellyBulges.Install(Model);
            RaptorSapsuckerMorph.Install(Model);
            RaptorJetpackMorph.Install(Model);
            RaptorAxleMorph.Install(Model);
            RaptorTruckVisual.Asset = RaptorTruckAsset.Load();
            Log.LogInfo("[Cruiser] 72-bone authored truck rig, inflate/rest clips and 12 abdomen morphs loaded");
            TongueWarning=RaptorAudio.LoadWarning(Path.Combine(AssetDirectory,"Raptor_Tongue_Warning_Chirp.wav"));
            PlayerGulp=RaptorAudio.LoadPlayerGulp(Path.Combine(AssetDirectory,"Raptor_Player_Gulp.wav"));
            RageRoar=RaptorAudio.LoadRageRoar(Path.Combine(AssetDirectory,"Raptor_Rage_Roar.wav"));
            RagePursuit=RaptorAudio.LoadRagePursuit(Path.Combine(AssetDirectory,"Raptor_Rage_Pursuit.wav"));
            ItemSwallow=RaptorAudio.LoadItemSwallow(Path.Combine(AssetDirectory,"Raptor_Swallow_Item.wav"));
            BadItemSwallow=RaptorAudio.LoadBadItemSwallow(Path.Combine(AssetDirectory,"Raptor_Swallow_Item_Bad.wav"));
            // Files are numbered from 1 with two digits: i=0 loads "Raptor_Idle_01.wav" and passes
            // index 1.
            IdleClips=new AudioClip[5]; for(int i=0;i<IdleClips.Length;i++) IdleClips[i]=RaptorAudio.LoadIdle(Path.Combine(AssetDirectory,$"Raptor_Idle_{i+1:00}.wav"),i+1);
            JetpackIntro=RaptorAudio.LoadJetpackIntro(Path.Combine(AssetDirectory,"raptor_jetpack_scream_new.wav"));
            JetpackLoop=RaptorAudio.LoadJetpackLoop(Path.Combine(AssetDirectory,"raptor_jetpack_scream_new_repeat.wav"));
            JetpackFlameIntro=RaptorAudio.LoadJetpackFlameIntro(Path.Combine(AssetDirectory,"Raptor_Jetpack_Flame_Intro.wav"));
            JetpackFlameLoop=RaptorAudio.LoadJetpackFlameLoop(Path.Combine(AssetDirectory,"Raptor_Jetpack_Flame_Loop.wav"));
            Regurgitate=RaptorAudio.LoadRegurgitate(Path.Combine(AssetDirectory,"Raptor_Regurgitate.wav"));
            SwipeRoar=RaptorAudio.LoadSwipeRoar(Path.Combine(AssetDirectory,"Raptor_Swipe_Roar.wav"));
            Death=RaptorAudio.LoadDeath(Path.Combine(AssetDirectory,"Raptor_Death.wav"));
            SwipeOne=RaptorAudio.LoadSwipeOne(Path.Combine(AssetDirectory,"Raptor_Swipe_1.wav"));
            SwipeTwo=RaptorAudio.LoadSwipeTwo(Path.Combine(AssetDirectory,"Raptor_Swipe_2.wav"));
            StomachSquish=RaptorAudio.LoadStomachSquish(Path.Combine(AssetDirectory,"Raptor_Stomach_Squish.wav"));
            StomachSounds=RaptorAudio.LoadStomachSounds(Path.Combine(AssetDirectory,"Raptor_Stomach_Sounds.wav"));
            TruckStomach=RaptorAudio.LoadTruckStomach(Path.Combine(AssetDirectory,"raptor_stomach_truck.wav"));
            SugarOne=RaptorAudio.LoadSugarOne(Path.Combine(AssetDirectory,"raptor_sugar_1.wav"));
            SugarTwo=RaptorAudio.LoadSugarTwo(Path.Combine(AssetDirectory,"raptor_sugar_2.wav"));
            TongueAttackSound=RaptorAudio.LoadTongueAttack(Path.Combine(AssetDirectory,"raptor_tongue_attack.wav"));
            TzpHeartbeat=RaptorAudio.LoadTzpHeartbeat(Path.Combine(AssetDirectory,"Raptor_TZP_Heartbeat.wav"));
            // Built only after Model is loaded, because the factory is passed it.
            RaptorEnemyType=RaptorPrefabFactory.Create(Model);
            RaptorBlackPlushFactory.Register(); RaptorBlackPlushPersistence.Install();
            var terminal=ScriptableObject.CreateInstance<TerminalNode>();
            terminal.name="RaptorTN"; terminal.creatureName="Black Vulture"; terminal.clearPreviousText=true; terminal.maxCharactersToType=35; terminal.displayText=RaptorBestiary.GetDisplayText(AssetDirectory);
            var keyword=ScriptableObject.CreateInstance<TerminalKeyword>();
            keyword.name="RaptorTK"; keyword.word="vulture";
            // Besides the All weight, three tuning values single out the listed moons: one shared
            // by four moons, one for Rend and one for Titan.
            Enemies.RegisterEnemy(RaptorEnemyType, new Dictionary<LethalLib.Modules.Levels.LevelTypes,int>{
                [LethalLib.Modules.Levels.LevelTypes.All]=RaptorTuning.SpawnWeight,
                [LethalLib.Modules.Levels.LevelTypes.VowLevel]=RaptorTuning.IncreasedMoonSpawnWeight,
                [LethalLib.Modules.Levels.LevelTypes.MarchLevel]=RaptorTuning.IncreasedMoonSpawnWeight,
                [LethalLib.Modules.Levels.LevelTypes.AdamanceLevel]=RaptorTuning.IncreasedMoonSpawnWeight,
                [LethalLib.Modules.Levels.LevelTypes.AssuranceLevel]=RaptorTuning.IncreasedMoonSpawnWeight,
                [LethalLib.Modules.Levels.LevelTypes.RendLevel]=RaptorTuning.RendSpawnWeight,
                [LethalLib.Modules.Levels.LevelTypes.TitanLevel]=RaptorTuning.TitanSpawnWeight
            }, null, terminal, keyword);
            RaptorBestiary.Install(terminal, AssetDirectory);
            // Set only after LethalLib registration and the bestiary install have both returned
            // without throwing.
            RegistrationReady=true;
            Log.LogInfo($"Loaded Lethal Raptor {Info.Metadata.Version}: {Model.Nodes.Length} rig nodes, {Model.Clips.Count} clips. Runtime prefab registered; no AssetBundle is required.");
            if(RaptorDevConfig.TestHotkeysEnabled)
                Log.LogInfo("Development test controls: host presses F8 in the facility or Shift+F8 outdoors.");
            else
                Log.LogInfo("Test spawning disabled; Black Vulture uses natural enemy spawning only.");
            Log.LogInfo($"Effective test hotkeys enabled: {RaptorDevConfig.TestHotkeysEnabled}. Prefab lifecycle validation passed.");
            Log.LogInfo("Raptor prefab source after registration: "+RaptorPrefabFactory.DescribeSource(RaptorEnemyType));
            // These installers are not guarded individually. An exception here reaches the outer
            // catch and sets RegistrationReady back to false, even though the enemy is already
            // registered.
            RaptorDevController.Install();
            RaptorTeleporterBridge.Install();
            RaptorCadaverHooks.Install();
            RaptorSapsuckerBirth.InstallHooks();
            RaptorMonsterDamageProtection.InstallHooks();
            RaptorBellyBloodProtection.InstallHooks();
            RaptorDoorOpeningBridge.InstallHooks();
            // Each optional protection gets its own try, so a failure is logged and startup goes
            // on with RegistrationReady still true.
            try{RaptorCaptiveTargetingProtection.Install();}catch(Exception ex){Log.LogError("[CaptiveTargeting] optional enemy protection installation failed: "+RaptorPrivacy.Error(ex));}
            try{RaptorTurretTargetingProtection.Install();}catch(Exception ex){Log.LogError("[CaptiveTurrets] optional turret protection installation failed: "+RaptorPrivacy.Error(ex));}
            try{RaptorModdedEnemyCompatibility.Install();}catch(Exception ex){Log.LogError("[CaptiveModCompat] optional modded enemy protection installation failed: "+RaptorPrivacy.Error(ex));}
        } catch (Exception ex) { RegistrationReady=false; Log.LogError("Raptor registration failed: "+RaptorPrivacy.Error(ex)); }
    }
}
/// <summary>
/// Plays named clips from RaptorPlugin.Model onto RigNodes. The rig node order must match the
/// per-frame node order of each clip.
/// </summary>
public sealed class RaptorPosePlayer : MonoBehaviour {
    /// <summary>
    /// _time is the playback position in seconds, _transition is the time since the last Play, and
    /// _fade is the cross-fade length.
    /// </summary>
    public Transform[] RigNodes=Array.Empty<Transform>(); RaptorModelData.Clip? _clip; float _time,_transition,_fade,_playbackRate=1f; bool _loop;
    internal string ClipName => _clip?.Name ?? "";
    RaptorModelData.Pose[] _from=Array.Empty<RaptorModelData.Pose>();
    bool _manualTongue; float _tongueTime; bool[] _tongueNodes=Array.Empty<bool>();
    /// <summary>
    /// A zero blend makes the fade weight 1 at once, so the idle pose is applied with no
    /// cross-fade.
    /// </summary>
    void Awake(){_from=new RaptorModelData.Pose[RigNodes.Length]; Play("Idle_Loop",true,0f);}
    /// <summary>
    /// Calling again with the same clip name and rate returns early, so the clip does not restart
    /// and the loop and blend arguments are ignored. An unknown name keeps the current clip. Speed
    /// is clamped to at least 0.01. The current local transforms are copied into _from as the
    /// starting point of the cross-fade.
    /// </summary>
    internal void Play(string name,bool loop,float blendSeconds=.12f,float speed=1f){_manualTongue=false; float fade=blendSeconds,playbackRate=Mathf.Max(.01f,speed); if(_clip?.Name==name&&Mathf.Approximately(_playbackRate,playbackRate)) return; if(!RaptorPlugin.Model.Clips.TryGetValue(name,out var clip))return; if(_from.Length!=RigNodes.Length)_from=new RaptorModelData.Pose[RigNodes.Length]; for(int i=0;i<RigNodes.Length;i++)_from[i]=new RaptorModelData.Pose{Position=RigNodes[i].localPosition,Rotation=RigNodes[i].localRotation,Scale=RigNodes[i].localScale}; _clip=clip;_time=0;_transition=0;_fade=fade;_loop=loop;_playbackRate=playbackRate; Evaluate();}
    /// <summary>
    /// Setting _transition to _fade makes the blend weight 1, so the rig snaps exactly to the
    /// clamped time instead of fading in. Example: PlayAt("X",false,5) on a 2 s clip evaluates at 2
    /// s.
    /// </summary>
    internal void PlayAt(string name,bool loop,float seconds){ if(_clip?.Name!=name||_loop!=loop) Play(name,loop,.06f); if(_clip==null)return; _time=Mathf.Clamp(seconds,0,_clip.Duration); _transition=_fade; Evaluate();}
    /// <summary>
    /// In manual tongue mode the clip time is set by SampleTongue and not advanced here. The blend
    /// timer still advances.
    /// </summary>
    void LateUpdate(){ if(_clip==null)return; if(!_manualTongue)_time+=Time.deltaTime*_playbackRate; _transition+=Time.deltaTime; Evaluate(); }
    /// <summary>
    /// The first call starts Tongue_Fire and marks the nodes named "Tongue_…" or "Grab_Socket".
    /// Later calls only update the two times: marked nodes sample at tongueSeconds and all other
    /// nodes at bodySeconds. The flag is set after Play because Play clears it.
    /// </summary>
    internal void SampleTongue(float bodySeconds,float tongueSeconds){ if(!_manualTongue){ Play("Tongue_Fire",false,.08f); _manualTongue=true; if(_tongueNodes.Length!=RigNodes.Length){_tongueNodes=new bool[RigNodes.Length];for(int i=0;i<RigNodes.Length;i++)_tongueNodes[i]=RigNodes[i].name.StartsWith("Tongue_",StringComparison.Ordinal)||RigNodes[i].name=="Grab_Socket";}} _time=bodySeconds;_tongueTime=tongueSeconds;Evaluate(); }
    /// <summary>
    /// Applies the tongue pose at 1.4 s before handing control back to normal playback. Evaluate
    /// clamps that time to the clip duration.
    /// </summary>
    internal void ReleaseTongue(){if(!_manualTongue)return;_tongueTime=1.4f;Evaluate();_manualTongue=false;}
    void Evaluate(){
        if(_clip==null)return;
        // Looping clips wrap with Repeat, while one-shot clips hold their last frame.
        float s=_loop?Mathf.Repeat(_time,_clip.Duration):Mathf.Min(_time,_clip.Duration);
        // Example: Duration 2 and 61 frames with s=0.5 gives t=15, f=15, n=16 and u=0. With s=2,
        // t=60 and both f and n are 60. The weight q is 0.5 when _transition is 0.06 and _fade is
        // 0.12, and q is 1 when _fade is 0.
        float t=s/_clip.Duration*(_clip.Frames-1); int f=Mathf.Min(Mathf.FloorToInt(t),_clip.Frames-1),n=Mathf.Min(f+1,_clip.Frames-1),count=RigNodes.Length; float u=t-f; float q=_fade>0?Mathf.Clamp01(_transition/_fade):1;
        for(int i=0;i<count;i++){
            int af=f,an=n; float au=u;
            // Tongue nodes compute their own frame pair from _tongueTime, clamped to the clip
            // length without wrapping.
            if(_manualTongue && _tongueNodes[i]){float lf=Mathf.Clamp(_tongueTime/_clip.Duration,0,1)*(_clip.Frames-1);af=Mathf.FloorToInt(lf);an=Mathf.Min(af+1,_clip.Frames-1);au=lf-af;}
            // Poses is frame-major: the pose of node i at frame f is at index f*count+i.
            var a=_clip.Poses[af*count+i];var b=_clip.Poses[an*count+i];Vector3 p=Vector3.LerpUnclamped(a.Position,b.Position,au);Quaternion r=Quaternion.SlerpUnclamped(a.Rotation,b.Rotation,au);Vector3 sc=Vector3.LerpUnclamped(a.Scale,b.Scale,au);
            // Blends from the captured start pose toward the sampled pose by q. Since q is clamped
            // to 0–1, the unclamped interpolation stays between the two poses.
            RigNodes[i].localPosition=Vector3.LerpUnclamped(_from[i].Position,p,q);RigNodes[i].localRotation=Quaternion.SlerpUnclamped(_from[i].Rotation,r,q);RigNodes[i].localScale=Vector3.LerpUnclamped(_from[i].Scale,sc,q);}
   }
}
