/*
 * Runs one raptor's egg-incubation cycle across the network. The owner asks to swallow a
 * KiwiBabyItem, and the server validates and despawns it. The server then moves the raptor through
 * stage 1 (incubating) and stage 2 (laying), spawns a GiantKiwi adult partway through laying, and
 * returns to stage 0. The server is authoritative and pushes small named messages on a per-raptor
 * channel, from which clients rebuild a local clock. Tick drives the state machine each frame,
 * Render turns elapsed time into blend-shape weights, and born adults stay tracked so they can be
 * marked and retired.
 */
using System; using System.Collections.Generic; using System.IO; using System.Reflection; using System.Text; using Unity.Collections; using Unity.Netcode; using UnityEngine;
namespace LethalRaptor;
public sealed class RaptorSapsuckerIncubation : MonoBehaviour
{
    /// <summary>
    /// Packets are 10 bytes (version byte, op byte, 8-byte id). Born adds an indoor byte for 11
    /// bytes, and Snapshot adds a stage byte and a 4-byte float progress for 15 bytes.
    /// </summary>
    const byte Wire=2,RequestEgg=1,Snapshot=2,RequestLay=3,Rejected=4,Born=5; const int PacketMax=36; const double SyncEvery=4.0,DropGrace=12.0;
    /// <summary>
    /// _stage is 0 idle, 1 incubating or 2 laying, and ulong.MaxValue means no egg. _stageAt is the
    /// local time the stage clock started, and _serverElapsedAtSync is the stage-1 elapsed time it
    /// counts on from. A value of -1 means that timer has not started.
    /// </summary>
    public RaptorAI? AI; string _channel=""; NetworkManager? _network; bool _ready; byte _stage; ulong _eggId=ulong.MaxValue; double _stageAt,_serverElapsedAtSync,_lastProgressSync,_nextLayRequest,_nextSpawnTry; bool _spawnedForCycle; RaptorSapsuckerBirthRecoveryRules.Outcome _cycleBirthOutcome=RaptorSapsuckerBirthRecoveryRules.Outcome.Unavailable; double _missingDependencySince=-1,_layDueSince=-1,_nextRecoveryWarning; readonly HashSet<ulong> _consumed=new(); readonly List<ulong> _bornIds=new(); readonly Dictionary<ulong,bool> _bornIndoors=new(); readonly HashSet<ulong> _observedBornIds=new(); int _lastPhase=-1;
    /// <summary>
    /// Maps each egg id to the local deadline by which its holder must drop it before the server
    /// rejects it.
    /// </summary>
    readonly Dictionary<ulong, double> _awaitingDrop=new();
    /// <summary>
    /// Holds the egg this owner asked for that is not yet confirmed or rejected. It keeps
    /// HasIncubationOrPending true, so a second request can't go out.
    /// </summary>
    ulong _localRequestedEgg=ulong.MaxValue;
    RaptorSapsuckerMorph.Binding? _morph; Mesh? _boundMesh; bool _renderActive,_pillRendered; double _nextAnchorTry;
    internal bool HasIncubationOrPending=>_stage!=0||_localRequestedEgg!=ulong.MaxValue; internal bool IsIncubating=>_stage==1; internal bool IsLaying=>_stage==2&&LaySeconds<RaptorSapsuckerRules.LaySeconds;
    internal float LayElapsedSeconds=>_stage==2?(float)Math.Clamp(LaySeconds,0.0,RaptorSapsuckerRules.LaySeconds):0f;
    double LaySeconds=>Math.Max(0.0,Time.timeAsDouble-_stageAt);
    /// <summary>
    /// Stage 1 counts up from the last synced value and stops at LayAt, while stage 2 adds the
    /// seconds spent laying to LayAt. Example: a snapshot of 50 s received 3 s ago gives 53 s.
    /// </summary>
    internal double Elapsed=>_stage==1?Math.Min(RaptorSapsuckerRules.LayAt,Math.Max(0.0,_serverElapsedAtSync+Time.timeAsDouble-_stageAt)):_stage==2?RaptorSapsuckerRules.LayAt+LaySeconds:0.0;
    internal void Initialize()
    {
        // The channel name carries the network object id, so each raptor's messages reach only its
        // own handler. Without a NetworkManager, _ready stays false and the other entry points
        // return early.
        _network=AI!.NetworkManager; if(_network==null)return; _channel="LethalRaptor.Sapsucker.v2."+AI.NetworkObjectId.ToString(); _network.CustomMessagingManager.RegisterNamedMessageHandler(_channel,Receive); _network.OnClientConnectedCallback+=Joined; _ready=true;
    }
    internal bool TryConsumeEgg(ulong eggId)
    {
        // The owner-side gate refuses while the raptor is dead or raging, or while a cycle,
        // pending request, unconfirmed native birth or pill-tail transfer is active. It also
        // refuses the sentinel id, an already-consumed id, or an id that doesn't resolve to a
        // spawned egg.
        if(!_ready||!AI!.IsOwner||AI.isEnemyDead||AI.IsRaging||HasIncubationOrPending||(_network!=null&&_network.IsServer&&!RaptorSapsuckerBirthRecoveryRules.CanStartNewCycle(RaptorSapsuckerBirth.HasUnconfirmedBirth(AI)))||eggId==ulong.MaxValue||_consumed.Contains(eggId)||(AI.PillTailTransfer?.Active??false)||ResolveEgg(eggId)==null)return false;
        _localRequestedEgg=eggId;
        if(_network!.IsServer)
        {
            if(TryStartOnServer(eggId,allowDropWait:true))return true;
            _localRequestedEgg=ulong.MaxValue; return false;
        }
        // Returns true before the server answers; a Rejected message or a snapshot for this egg
        // later clears the pending request.
        Send(0,RequestEgg,eggId); RaptorPlugin.Log.LogInfo($"[Sapsucker] owner requested original KiwiBabyItem egg={eggId}, raptor={AI.NetworkObjectId}");return true;
    }
    static bool IsUnheld(GrabbableObject item) => !item.isHeld&&item.playerHeldBy==null&&!item.heldByPlayerOnServer&&!item.isHeldByEnemy;
    /// <summary>
    /// Accepts a KiwiBabyItem found on the spawned object or one of its children; anything else
    /// yields null.
    /// </summary>
    KiwiBabyItem? ResolveEgg(ulong id)=>_network?.SpawnManager!=null&&_network.SpawnManager.SpawnedObjects.TryGetValue(id,out var o)&&o!=null&&o.IsSpawned?o.GetComponent<KiwiBabyItem>()??o.GetComponentInChildren<KiwiBabyItem>():null;
    bool TryStartOnServer(ulong id,bool allowDropWait)
    {
        if(_network==null||!_network.IsServer||AI!.isEnemyDead||_stage!=0||_consumed.Contains(id))return false; if(!RaptorSapsuckerBirthRecoveryRules.CanStartNewCycle(RaptorSapsuckerBirth.HasUnconfirmedBirth(AI))||(AI.PillTailTransfer?.Active??false))return false;
        var egg=ResolveEgg(id);if(egg==null||egg.NetworkObject==null||!egg.NetworkObject.IsSpawned)return false;
        // Eggs more than 35 units away are refused, and the NaN check refuses positions that give
        // no real distance.
        var distance=Vector3.Distance(egg.transform.position,AI.transform.position);if(distance>35f||float.IsNaN(distance))return false;
        // A held egg is not consumed yet. With allowDropWait, it waits up to DropGrace seconds to
        // be dropped and true is returned as pending, with Tick retrying it; otherwise false is
        // returned.
        if(!IsUnheld(egg)){ if(allowDropWait)_awaitingDrop[id]=Time.timeAsDouble+DropGrace; return allowDropWait;}
        // Only one cycle can run, so starting one empties the whole drop-wait list.
        _awaitingDrop.Clear();
        _consumed.Add(id);_eggId=id;_stage=1;_serverElapsedAtSync=0;_stageAt=Time.timeAsDouble;_spawnedForCycle=false;_cycleBirthOutcome=RaptorSapsuckerBirthRecoveryRules.Outcome.Unavailable;_missingDependencySince=-1.0;_layDueSince=-1.0;_localRequestedEgg=ulong.MaxValue;
        // The snapshot after the despawn tells clients, including the requesting owner, that the
        // cycle has begun.
        egg.NetworkObject.Despawn(true);BroadcastSnapshot();RaptorPlugin.Log.LogInfo($"[Sapsucker] original egg={id} server-consumed; 120s belly growth + 4s transfer + 30s slow + 30s frantic before laying; Raptor={AI.NetworkObjectId}");return true;
    }
    void Reject(ulong id,string reason)
    {
        if(_network==null||!_network.IsServer)return;RaptorPlugin.Log.LogWarning($"[Sapsucker] rejected egg={id} Raptor={AI!.NetworkObjectId}: {reason}");
        // A host that owns the raptor restores the egg directly; otherwise the owner client is
        // sent a Rejected message.
        if(_network.IsServer&&AI.IsOwner) LocalReject(id);
        else Send(AI.OwnerClientId,Rejected,id);
    }
    void LocalReject(ulong id)
    {
        // Ignores rejections for any egg other than the one this client is waiting on.
        if(_localRequestedEgg!=id)return;
        _localRequestedEgg=ulong.MaxValue;
        AI!.ItemEating?.RestoreRejectedSapsuckerEgg(id);
    }
    internal void Tick()
    {
        if(!_ready||_network==null||!_network.IsListening)return;double now=Time.timeAsDouble;
        // Inspection errors are caught so Tick keeps running, and the warning is throttled to once
        // per 15 seconds.
        if(_network.IsServer&&RaptorSapsuckerBirth.HasUnconfirmedBirth(AI!)){try{RaptorSapsuckerBirth.ReconcilePending(AI!);}catch(Exception ex){if(now>=_nextRecoveryWarning){_nextRecoveryWarning=now+15.0;RaptorPlugin.Log.LogWarning($"[SapsuckerBirth] recovery inspection deferred; duplicate-spawn guard retained: {RaptorPrivacy.Error(ex)}");}}}
        if(AI!.isEnemyDead)
        {
            // On the server, a dead raptor ends the cycle and broadcasts stage 0; clients zero
            // their stage locally at once.
            if(_network.IsServer&&_stage!=0)FinishIncubation("Raptor died before laying completed",true);else if(!_network.IsServer)_stage=0;return;
        }
        if(_network.IsServer)
        {
            // Loops over a copy of the keys because entries are removed inside the loop. Each id
            // times out, starts once its egg is unheld while idle, is rejected because a cycle is
            // already running, or keeps waiting.
            foreach(var id in new List<ulong>(_awaitingDrop.Keys))
            {
                if(now>_awaitingDrop[id]){_awaitingDrop.Remove(id);Reject(id,"native hand-drop timed out");continue;}
                if(_stage==0&&ResolveEgg(id) is { } egg&&IsUnheld(egg)){TryStartOnServer(id,allowDropWait:false);continue;}
                if(_stage!=0){_awaitingDrop.Remove(id);Reject(id,"already incubating");}
            }
            // Snapshots every SyncEvery seconds keep the client clocks in line.
            if(_stage!=0&&now-_lastProgressSync>=SyncEvery)BroadcastSnapshot();
            if(_stage==1&&Elapsed>=RaptorSapsuckerRules.LayAt)
            {
                if(_layDueSince<0)_layDueSince=now;
                // If adult spawning stays unavailable past the recovery window, the cycle ends
                // abnormally. Once spawning works, the server starts laying itself 12 s after lay
                // became due, in case the owner's RequestLay never succeeds.
                if(!RaptorSapsuckerBirth.CanSpawnAdult()){if(_missingDependencySince<0)_missingDependencySince=now;if(RaptorSapsuckerBirthRecoveryRules.DependencyWaitExpired(_missingDependencySince,now))FinishIncubation("native GiantKiwi spawn dependencies unavailable for recovery window",true);}
                else{_missingDependencySince=-1.0;if(now-_layDueSince>=12.0)TryBeginLay();}
            }
            // The adult spawns at 25/30 s of laying (about 0.83 s) and is retried every 1.5 s only
            // while the outcome is Unavailable. An Uncertain or ConfirmedFailure outcome stops
            // further native spawns for this egg.
            if(_stage==2&&!_spawnedForCycle&&_cycleBirthOutcome==RaptorSapsuckerBirthRecoveryRules.Outcome.Unavailable&&LaySeconds>=25.0/30.0&&now>=_nextSpawnTry)
            {
                _nextSpawnTry=now+1.5;_cycleBirthOutcome=RaptorSapsuckerBirth.SpawnAdult(AI,out var born);
                if(_cycleBirthOutcome==RaptorSapsuckerBirthRecoveryRules.Outcome.Success)
                {
                    // The birth area is stored before BroadcastBorn because Send reads
                    // _bornIndoors to fill the Born packet's indoor byte.
                    _spawnedForCycle=true;if(!_bornIds.Contains(born))_bornIds.Add(born);_bornIndoors[born]=!AI.isOutside;BroadcastBorn(born);
                }
                else if(_cycleBirthOutcome==RaptorSapsuckerBirthRecoveryRules.Outcome.Uncertain)RaptorPlugin.Log.LogWarning($"[Sapsucker] native birth unconfirmed for egg={_eggId}; "+"separate reconciliation guard active, never retrying this egg's native spawn.");
                else if(_cycleBirthOutcome==RaptorSapsuckerBirthRecoveryRules.Outcome.ConfirmedFailure)RaptorPlugin.Log.LogWarning($"[Sapsucker] confirmed birth failure egg={_eggId}; "+"finishing authored laying without a duplicate native spawn.");
            }
            // Laying ends per LayFinished whatever the birth outcome; any outcome other than
            // Success is logged as abnormal.
            if(_stage==2&&RaptorSapsuckerBirthRecoveryRules.LayFinished(LaySeconds))FinishIncubation(_cycleBirthOutcome.ToString(),_cycleBirthOutcome!=RaptorSapsuckerBirthRecoveryRules.Outcome.Success);
        }
        // Once lay is due and the raptor is free, the owner asks to lay at most every 0.85 s.
        // TryBeginLay repeats the same checks on the server.
        if(_stage==1&&AI.IsOwner&&Elapsed>=RaptorSapsuckerRules.LayAt&&now>=_nextLayRequest&&!AI.IsRaging&&!AI.IsJetpackFlying&&!AI.IsFlashStunned&&AI.stunNormalizedTimer<=0&&AI.stunnedIndefinitely==0&&(AI.TongueAttack==null||!AI.TongueAttack.Busy))
        {_nextLayRequest=now+0.85;if(_network.IsServer)TryBeginLay();else Send(0,RequestLay,_eggId);}
        if(_bornIds.Count!=0&&now>=_nextAnchorTry)
        {
            // Every 0.4 s, dead or vanished adults are dropped and living ones are re-marked.
            _nextAnchorTry=now+0.4;RetireDeadBornAdults();foreach(var adult in _bornIds)TryBindAdult(adult);
        }
        var phase=_stage==0?RaptorSapsuckerRules.Phase.None:RaptorSapsuckerRules.At(Elapsed);
        // _lastPhase starts at -1, so the first Tick reaching here records a phase; a log line is
        // written only on a change during a cycle.
        if(_lastPhase!=(byte)phase){_lastPhase=(byte)phase;if(_stage!=0)RaptorPlugin.Log.LogInfo($"[Sapsucker] raptor={AI.NetworkObjectId} phase={phase} elapsed={Elapsed:0.0}s, stage={_stage}");}
    }
    void TryBeginLay()
    {
        if(_network==null||!_network.IsServer||AI!.isEnemyDead||_stage!=1||Elapsed<RaptorSapsuckerRules.LayAt||!RaptorSapsuckerBirth.CanSpawnAdult()||AI.IsRaging||AI.IsJetpackFlying||AI.IsFlashStunned||AI.stunNormalizedTimer>0||AI.stunnedIndefinitely>0||(AI.TongueAttack!=null&&AI.TongueAttack.Busy))return;
        // The stage clock restarts now, and _serverElapsedAtSync is set to LayAt so Elapsed stays
        // continuous. The first spawn try is scheduled 25/30 s later.
        _stage=2;_stageAt=Time.timeAsDouble;_serverElapsedAtSync=RaptorSapsuckerRules.LayAt;_nextSpawnTry=_stageAt+25.0/30.0;_cycleBirthOutcome=RaptorSapsuckerBirthRecoveryRules.Outcome.Unavailable;_missingDependencySince=-1.0;_layDueSince=-1.0;BroadcastSnapshot();
        RaptorPlugin.Log.LogInfo($"[Sapsucker] LAY START raptor={AI.NetworkObjectId} egg={_eggId}, adult due at authored frame 25.");
    }
    void FinishIncubation(string reason,bool abnormal)
    {
        // Returns at once when already idle. The stage-0 snapshot carries ulong.MaxValue as its
        // egg id.
        if(_stage==0)return;var oldEgg=_eggId;_stage=0;_eggId=ulong.MaxValue;_spawnedForCycle=false;_cycleBirthOutcome=RaptorSapsuckerBirthRecoveryRules.Outcome.Unavailable;_missingDependencySince=-1.0;_layDueSince=-1.0;_nextSpawnTry=0;BroadcastSnapshot();
        var message=$"[Sapsucker] incubation ended egg={oldEgg} raptor={AI!.NetworkObjectId}: {reason}; "+$"nativeBirthPending={RaptorSapsuckerBirth.HasUnconfirmedBirth(AI!)}; normal movement/morphs restored.";if(abnormal)RaptorPlugin.Log.LogWarning(message);else RaptorPlugin.Log.LogInfo(message);
    }
    internal float Render(SkinnedMeshRenderer body,float occupantWeight)
    {
        // While idle, an active pill-tail transfer does the rendering. After an incubation or
        // transfer, one zero-weight Apply clears their shapes; otherwise only the default
        // appearance is set. The morph is rebound whenever the shared mesh changes.
        if(_stage==0){if(_morph==null||_boundMesh!=body.sharedMesh){_morph=RaptorSapsuckerMorph.Bind(body);_boundMesh=body.sharedMesh;}if(AI!.PillTailTransfer!=null&&AI.PillTailTransfer.Active){_pillRendered=true;return AI.PillTailTransfer.Render(body,_morph,occupantWeight);}if(_renderActive||_pillRendered)RaptorSapsuckerMorph.Apply(body,_morph,0,0,"",0,0);else RaptorSapsuckerMorph.SetAppearance(body,_morph,false);_renderActive=false;_pillRendered=false;return occupantWeight;}
        if(_morph==null||_boundMesh!=body.sharedMesh){_morph=RaptorSapsuckerMorph.Bind(body);_boundMesh=body.sharedMesh;RaptorPlugin.Log.LogInfo($"[Sapsucker] live 26-shape renderer binding successful, raptor={AI!.NetworkObjectId}");}
        // An elapsed time between GrowthSeconds and PelvisAt, or at or past LayAt, gives the empty
        // phase.
        var elapsed=Elapsed;var phase=elapsed<RaptorSapsuckerRules.GrowthSeconds?"Belly":elapsed>=RaptorSapsuckerRules.FranticAt&&elapsed<RaptorSapsuckerRules.LayAt?"Frantic":elapsed>=RaptorSapsuckerRules.PelvisAt&&elapsed<RaptorSapsuckerRules.FranticAt?"Slow":"";
        // Slow and Frantic measure from their own starts, and the empty phase also measures from
        // FranticAt.
        var phaseElapsed=phase=="Belly"?elapsed:phase=="Slow"?elapsed-RaptorSapsuckerRules.PelvisAt:elapsed-RaptorSapsuckerRules.FranticAt;
        var belly=RaptorSapsuckerRules.Belly(occupantWeight,elapsed);
        var pelvis=RaptorSapsuckerRules.Pelvis((float)elapsed);
        // During growth the pelvis weight follows the belly and reaches 1 at belly 100. It is 0 in
        // the empty phase and 1 in Slow and Frantic.
        var pelvisWeight=phase=="Belly"?Mathf.Clamp01(belly/100f):(phase==""?0:1);
        RaptorSapsuckerMorph.Apply(body,_morph,belly,pelvis,phase,phaseElapsed,pelvisWeight);_renderActive=true;
        return RaptorSapsuckerRules.NaturalBelly(occupantWeight,elapsed);
    }
    void RetireDeadBornAdults()
    {
        if(_network?.SpawnManager==null)return;
        // Walks backwards so RemoveAt doesn't skip entries.
        for(int i=_bornIds.Count-1;i>=0;i--)
        {
            var id=_bornIds[i];
            // A living GiantKiwiAI is kept and marked observed, while a spawned object that is
            // dead or not a GiantKiwiAI is retired. An id never seen spawned is kept, as it may
            // not exist on this peer yet; one seen before and now gone is retired.
            if(_network.SpawnManager.SpawnedObjects.TryGetValue(id,out var spawned)&&spawned!=null&&spawned.IsSpawned){if(spawned.GetComponent<GiantKiwiAI>() is { } giant&&!giant.isEnemyDead){_observedBornIds.Add(id);continue;}}
            else if(!_observedBornIds.Contains(id))continue;
            _bornIds.RemoveAt(i);_observedBornIds.Remove(id);_bornIndoors.Remove(id);RaptorPlugin.Log.LogInfo($"[SapsuckerBirth] retired dead/despawned born adult id={id}; future natural enemies remain unmarked.");
        }
    }
    void TryBindAdult(ulong id)
    {
        if(_network?.SpawnManager==null||!_network.SpawnManager.SpawnedObjects.TryGetValue(id,out var spawned)||spawned==null||!spawned.IsSpawned)return;
        if(spawned.GetComponent<GiantKiwiAI>() is not{} giant||giant.isEnemyDead)return;
        // Marking needs the birth area, which comes from the server's own record or from a Born
        // packet.
        if(!_bornIndoors.TryGetValue(id,out var indoors))return;
        RaptorSapsuckerBirth.MarkBorn(giant,indoors);_observedBornIds.Add(id);
    }
    void Joined(ulong client)
    {
        if(_network==null||!_network.IsServer||client==NetworkManager.ServerClientId)return;
        // A late joiner gets the current stage and egg first, then every tracked adult, so its
        // clock and markings match the server's.
        Send(client,Snapshot,_eggId);foreach(var adult in _bornIds)Send(client,Born,adult);
    }
    void BroadcastSnapshot()
    {
        // Stamping _lastProgressSync here makes the periodic sync in Tick count from any
        // broadcast, including state changes.
        if(_network==null||!_network.IsServer)return;_lastProgressSync=Time.timeAsDouble;
        foreach(var client in _network.ConnectedClientsIds)
        {
            if(client!=NetworkManager.ServerClientId)Send(client,Snapshot,_eggId);
        }
    }
    void BroadcastBorn(ulong adult)
    {
        if(_network==null||!_network.IsServer)return;
        foreach(var client in _network.ConnectedClientsIds) if(client!=NetworkManager.ServerClientId)Send(client,Born,adult);
    }
    void Send(ulong target,byte op,ulong id)
    {
        if(_network==null||!_network.IsListening)return;
        // Progress is the raw seconds in the current stage. On the server, stage 1 starts from
        // zero, so now minus _stageAt is the whole incubation time.
        using var ms=new MemoryStream();using(var w=new BinaryWriter(ms,Encoding.UTF8,true)){w.Write(Wire);w.Write(op);w.Write(id);if(op==Born)w.Write((byte)(_bornIndoors.TryGetValue(id,out var inside)&&inside?1:0));if(op==Snapshot){w.Write(_stage);w.Write((float)(_stage==1?Math.Max(0.0,Time.timeAsDouble-_stageAt):_stage==2?LaySeconds:0.0));}}
        // The bytes are copied into an exactly sized Temp FastBufferWriter, which is disposed
        // after sending.
        var payload=ms.ToArray();using var writer=new FastBufferWriter(payload.Length,Unity.Collections.Allocator.Temp);foreach(var value in payload)writer.WriteByteSafe(value);_network.CustomMessagingManager.SendNamedMessage(_channel,target,writer);
    }
    void Receive(ulong sender,FastBufferReader buffer)
    {
        if(!_ready||_network==null||!_network.IsListening)return;
        var length=buffer.Length-buffer.Position;
        if(length!=10&&length!=11&&length!=15||length>PacketMax)return;
        // The server accepts only the raptor's owner, and clients accept only the server.
        bool fromOwner=_network.IsServer&&sender==AI!.OwnerClientId,fromServer=!_network.IsServer&&sender==NetworkManager.ServerClientId;
        if(!fromOwner&&!fromServer)return;
        try
        {
            var payload=new byte[length];
            for(int i=0;i<length;i++)buffer.ReadByteSafe(out payload[i]);
            using var reader=new BinaryReader(new MemoryStream(payload,false));
            if(reader.ReadByte()!=Wire)return;var op=reader.ReadByte();var id=reader.ReadUInt64();
            if(fromOwner)
            {
                // Owner requests must be 10-byte packets, and the raptor must still be spawned.
                if(length!=10||!AI!.NetworkObject.IsSpawned)return;
                // A request placed in the drop wait isn't rejected here, because Tick starts or
                // rejects it later. RequestLay counts only for the egg currently incubating.
                if(op==RequestEgg){if(!TryStartOnServer(id,true)&&!_awaitingDrop.ContainsKey(id))Reject(id,"invalid egg, range or incubation state");}
                else if(op==RequestLay&&_eggId==id)TryBeginLay();
                return;
            }
            if(op==Rejected&&length==10)LocalReject(id);
            else if(op==Born&&length==11)
            {
                var inside=reader.ReadByte();
                // Ignores the sentinel id and any birth-area byte other than 0 or 1.
                if(id==ulong.MaxValue||!RaptorSapsuckerIndoorRules.IsValidBirthAreaByte(inside))return;
                _bornIndoors[id]=inside==1;if(!_bornIds.Contains(id))_bornIds.Add(id);TryBindAdult(id);
            }
            else if(op==Snapshot&&length==15)
            {
                // Drops a snapshot whose stage is above 2 or whose progress is non-finite,
                // negative or over 320 s.
                var stage=reader.ReadByte();var progress=reader.ReadSingle();if(stage>2||float.IsNaN(progress)||float.IsInfinity(progress)||progress<0||progress>320)return;
                // Stage 1 resumes from progress. Stage 2 backdates _stageAt so LaySeconds equals
                // progress, capped at LaySeconds; for example, progress 2 gives Elapsed = LayAt +
                // 2. A snapshot for the requested egg ends the pending request.
                _stage=stage;_eggId=stage==0?ulong.MaxValue:id;_stageAt=Time.timeAsDouble;_serverElapsedAtSync=stage==1?progress:RaptorSapsuckerRules.LayAt;if(stage==2)_stageAt-=Math.Min(RaptorSapsuckerRules.LaySeconds,progress);if(_localRequestedEgg==id)_localRequestedEgg=ulong.MaxValue;
            }
        }
        catch(Exception ex)when(ex is EndOfStreamException or OverflowException){RaptorPlugin.Log.LogWarning("[Sapsucker] rejected truncated named message.");}
    }
    /// <summary>
    /// Unhooks from the NetworkManager and clears the per-cycle and born-adult state; the
    /// consumed-egg set is left as it is.
    /// </summary>
    void OnDisable(){if(_network!=null){_network.OnClientConnectedCallback-=Joined;_network.CustomMessagingManager?.UnregisterNamedMessageHandler(_channel);}_network=null;_ready=false;_stage=0;_awaitingDrop.Clear();_localRequestedEgg=ulong.MaxValue;_missingDependencySince=-1;_layDueSince=-1;_cycleBirthOutcome=RaptorSapsuckerBirthRecoveryRules.Outcome.Unavailable;_bornIds.Clear();_observedBornIds.Clear();_bornIndoors.Clear();}
}
