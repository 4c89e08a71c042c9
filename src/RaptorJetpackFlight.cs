/*
 * Drives a raptor's jetpack state after it swallows a charged jetpack. The phases run Pending
 * while the tongue finishes, then a short Takeoff, then Flying until fuel runs out. A single
 * detonation fires when a player strikes or touches the raptor in the air. The owning client
 * advances the phase in Tick and sends each change on a per-raptor named message, which the server
 * relays to the other clients. Only the server authorizes a blast, and it broadcasts the result.
 * Initialize must run first, because Tick, Consumed, the detonation triggers and message handling
 * all return early until _ready is set.
 */
using System;
using System.Linq;
using System.IO;
using UnityEngine;
using GameNetcodeStuff;
using Unity.Netcode;
using BepInEx.Logging;
using BepInEx;
using HarmonyLib;
using static LethalRaptor.RaptorJetpackRules;

namespace LethalRaptor;

public sealed class RaptorJetpackFlight : MonoBehaviour{
 public RaptorAI AI;public RaptorJetpackAudio Audio;
 /// <summary>
 /// Receive picks the message layout by payload length. Blast messages are 18 bytes: version, op,
 /// uint nonce and three floats (1+1+4+12). State and kill messages are 19 bytes: version, op,
 /// phase byte, uint revision, ulong id and float fuel (1+1+1+4+8+4).
 /// </summary>
 const byte Version=1,StateOp=1,KillRequestOp=2,KillVictimOp=3,BlastRequestOp=4,BlastBroadcastOp=5;const float PendingMaxSeconds=9f;
 /// <summary>
 /// _revision counts the state messages the owner sends. A receiver accepts a state only when its
 /// revision is strictly greater than its own, so stale or repeated messages are dropped.
 /// </summary>
 NetworkManager _network;bool _ready;RaptorJetpackPhase _phase;uint _revision;float _fuelRemaining,_lastFuelTick,_pendingAt,_takeoffEnds,_killRequestedAt;int _warnedClipBits;string _channel="";
 /// <summary>
 /// ulong.MaxValue means there is no jetpack and no pending local kill.
 /// </summary>
 ulong _jetpackId=ulong.MaxValue,_pendingLocalKill=ulong.MaxValue;
 internal RaptorJetpackPhase Phase => _phase;
 internal bool Active => BlocksAttacks(_phase);
 internal bool GlowActive => Glows(_phase);
 internal bool IsTakeoff => _phase==RaptorJetpackPhase.Takeoff;
 internal bool IsFlying => _phase==RaptorJetpackPhase.Flying;
 internal float RemainingFuel => Mathf.Max(0,_fuelRemaining);
 bool _morphMissingLogged;int _jetpackShapeIndex=-1;float _shapeWeight;
 /// <summary>
 /// _blastRequested blocks duplicate requests within a frame. _blastApplied limits the blast to one
 /// per raptor, and _blastFinished makes the owner remove the raptor only once.
 /// </summary>
 bool _blastRequested,_blastApplied,_blastFinished;float _blastAt;uint _blastNonce;
 
 internal bool DetonationPending => _blastApplied;

 /// <summary>
 /// Returns true when a detonation handles the hit. Only the owner acts, and only a player hit with
 /// positive force during Takeoff or Flying qualifies.
 /// </summary>
 internal bool TryDetonateOnHit(PlayerControllerB attacker,int force)
 {
  if(!_ready||!AI.IsOwner)return false;
  // Once a blast is requested, later hits in the same frame count as handled, so callers stop
  // processing them while the request is sent.
  if(_blastRequested||_blastApplied)return true;
  if(!DetonatesOnHit(_phase,attacker!=null,force))return false;
  return RequestBlast(attacker,$"player hit, force={force}");
 }

 internal bool TryDetonateOnContact(PlayerControllerB player)
 {
  if(!_ready||!AI.IsOwner)return false;
  if(_blastRequested||_blastApplied)return true;
  // Contact counts only when a live, player-controlled player touches a living raptor. It is
  // ignored for a player already swallowed by this raptor's stomach or listed as swallowed in the
  // captive registry.
  if(!DetonatesOnContact(_phase,player!=null&&player.isPlayerControlled&&!player.isPlayerDead)||AI.isEnemyDead||player==null||(AI.Stomach!=null&&AI.Stomach.IsSwallowed(player.playerClientId))||RaptorCaptiveTargetRegistry.IsSwallowed(player))return false;
  return RequestBlast(player,"physical contact");
 }

 /// <summary>
 /// A host authorizes the blast at once, while a remote owner sends a request to the server. With
 /// no listening network, only the flag is set, and it lapses on the next Tick. Always returns
 /// true, so callers treat the hit as handled.
 /// </summary>
 bool RequestBlast(PlayerControllerB player,string cause)
 {
  _blastRequested=true;
  Vector3 position=AI.transform.position;
  if(_network!=null&&_network.IsListening&&_network.IsServer)ServerAuthorizeBlast(position);
  else if(_network!=null&&_network.IsListening)SendBlast(0,BlastRequestOp,position);
  RaptorPlugin.Log.LogInfo($"[JetpackBlast] {cause}: Raptor={AI.NetworkObjectId}, "+$"player={player.playerClientId}, position={position}; detonation requested.");
  return true;
 }

 /// <summary>
 /// The server uses its own transform position rather than the requested one. It requires Takeoff
 /// or Flying (DetonatesOnHit with true and force 1 reduces to a phase check) and a living raptor.
 /// It then bumps the nonce, applies the blast locally and broadcasts it to every other client.
 /// </summary>
 void ServerAuthorizeBlast(Vector3 requested)
 {
  if(_network==null||!_network.IsServer||_blastApplied||!DetonatesOnHit(_phase,true,1)||AI.isEnemyDead)return;
  Vector3 position=AI.transform.position;
  _blastNonce++;
  ApplyBlast(_blastNonce,position);
  foreach(ulong client in _network.ConnectedClientsIds)if(client!=NetworkManager.ServerClientId)SendBlast(client,BlastBroadcastOp,position);
 }

 /// <summary>
 /// A second call after _blastApplied does nothing. The phase goes straight to Idle without
 /// EndFlight, so no state message is sent, and peers learn of the blast from the broadcast
 /// instead. Only the owner releases stored items at the blast point.
 /// </summary>
 void ApplyBlast(uint nonce,Vector3 position)
 {
  if(_blastApplied||!IsFinite(position))return;
  _blastApplied=true;_blastRequested=true;_blastNonce=nonce;_blastAt=Time.time;
  _phase=RaptorJetpackPhase.Idle;_fuelRemaining=0;Audio?.Stop();
  AI.PrepareJetpackExplosion();
  if(AI.IsOwner)AI.ItemEating?.ReleaseAllAt(position,"jetpack detonation");
  RaptorJetpackExplosion.Play(position);
  RaptorPlugin.Log.LogInfo($"[JetpackBlast] APPLIED nonce={nonce} Raptor={AI.NetworkObjectId} "+$"at {position} radius={BlastKillRadius:0}m, "+$"storedItems={AI.ItemEating?.StoredCount??0}, "+$"retainedFullness={AI.Stomach?.RetainedDigestedStages??0}");
 }

 static bool IsFinite(Vector3 p){return !float.IsNaN(p.x)&&!float.IsInfinity(p.x)&&!float.IsNaN(p.y)&&!float.IsInfinity(p.y)&&!float.IsNaN(p.z)&&!float.IsInfinity(p.z);}

 /// <summary>
 /// Writes an 18-byte blast message. A requesting client sends its current nonce, while the server
 /// broadcast carries the nonce it just incremented, and clients require that nonce to be above
 /// zero.
 /// </summary>
 void SendBlast(ulong recipient,byte op,Vector3 position)
 {
  if(_network==null||!_network.IsListening)return;
  using MemoryStream stream=new(18);
  using(BinaryWriter writer=new(stream,System.Text.Encoding.UTF8,true))
  {
   writer.Write(Version);writer.Write(op);writer.Write(_blastNonce);
   writer.Write(position.x);writer.Write(position.y);writer.Write(position.z);
  }
  using FastBufferWriter buffer=new(18,Unity.Collections.Allocator.Temp);
  // Bytes are copied one at a time into the Netcode buffer. WriteByteSafe checks capacity on each
  // write.
  foreach(byte value in stream.ToArray())buffer.WriteByteSafe(value);
  _network.CustomMessagingManager.SendNamedMessage(_channel,recipient,buffer,NetworkDelivery.ReliableFragmentedSequenced);
 }

 /// <summary>
 /// The channel name includes the NetworkObjectId, so each raptor exchanges messages only with its
 /// own instances on other peers. Without a NetworkManager the component never becomes ready and
 /// stays inert.
 /// </summary>
 internal void Initialize(){_network=AI.NetworkManager;if(_network==null)return;_channel="LethalRaptor.Jetpack.v1."+AI.NetworkObjectId;_network.CustomMessagingManager.RegisterNamedMessageHandler(_channel,Receive);_network.OnClientConnectedCallback+=Connected;_ready=true;TryBindShape();}
 /// <summary>
 /// Runs on the owner when a jetpack is swallowed. Any non-Idle phase, Pending included, counts as
 /// active, so a second jetpack is refused and grants no fuel. Fuel comes from FuelSeconds; for
 /// example, charge 0.5 with 120 s of battery usage gives 60 s.
 /// </summary>
 internal void Consumed(ulong id,float charge,float batteryUsage)
 {
  if(!_ready||!AI.IsOwner||AI.isEnemyDead||id==ulong.MaxValue)return;
  if(Active){RaptorPlugin.Log.LogWarning($"[JetpackFlight] Additional jetpack {id} consumed during existing flight; no refuel granted.");return;}
  _jetpackId=id;_fuelRemaining=FuelSeconds(charge,batteryUsage);_pendingAt=Time.time;_phase=RaptorJetpackPhase.Pending;Audio?.Tick(_phase);SendState();
  // Each living, player-controlled captive is sent for immediate death at the moment of
  // consumption.
  foreach(var captive in AI.Stomach.Roster()){var player=AI.Stomach.FindPlayer(captive.Id);if(player!=null&&!player.isPlayerDead&&player.isPlayerControlled)RequestCaptiveDeath(captive.Id);}
  RaptorPlugin.Log.LogInfo($"[JetpackFlight] consumed jetpack={id} charge={charge:0.000} "+$"batteryUsage={batteryUsage:0.00}s; flightFuel={_fuelRemaining:0.00}s, "+$"livingCaptivesAtGulp={AI.Stomach.LivingOccupants}; pending swallow recovery.");
 }
 /// <summary>
 /// After a blast, Tick only waits BlastCleanupDelay (2 s), and then the owner removes the raptor
 /// once, leaving no corpse.
 /// </summary>
 internal void Tick(){if(!_ready||AI==null)return;Audio?.Tick(_phase);if(_blastApplied){if(AI.IsOwner&&!_blastFinished&&Time.time-_blastAt>=BlastCleanupDelay){_blastFinished=true;RaptorPlugin.Log.LogInfo($"[JetpackBlast] removing Raptor {AI.NetworkObjectId} without a corpse.");AI.KillEnemyOnOwnerClient(true);}return;}
  // A request that has not been applied lapses after one frame, so a refused blast can be requested again.
  _blastRequested=false;
  // A dead raptor ends any active flight on the owner and skips the rest of the tick.
  if(AI.isEnemyDead){if(AI.IsOwner&&Active)EndFlight("raptor died");return;}
  // A kill order from the server is retried each tick until it succeeds, the player is found dead,
  // or 4 seconds pass.
  if(_pendingLocalKill!=ulong.MaxValue){if(Time.time-_killRequestedAt>4)_pendingLocalKill=ulong.MaxValue;else TryKillLocal(_pendingLocalKill);}
  // Only the owner advances the phase, and other peers follow state messages. While Flying, each
  // tick subtracts the elapsed time, capped at 1 s. With 10 s of fuel, a 0.016 s frame leaves
  // 9.984 s, and a 3 s stall costs only 1 s. Takeoff lasts TakeoffSeconds and burns no fuel.
  if(AI.IsOwner){
   // Pending is resolved in order. Zero fuel ends the flight, and more than 9 s of waiting also
   // ends it. Otherwise takeoff starts once the tongue attack is not busy.
   if(_phase==RaptorJetpackPhase.Pending){if(_fuelRemaining<=0.001f){EndFlight("swallowed jetpack has no charge");return;}else if(Time.time-_pendingAt>PendingMaxSeconds){EndFlight("tongue recovery timeout");return;}else if(TakeoffReady(true,AI.TongueAttack!=null&&AI.TongueAttack.Busy)){_phase=RaptorJetpackPhase.Takeoff;_takeoffEnds=Time.time+TakeoffSeconds;_lastFuelTick=Time.time;AI.EnterJetpackFlight();SendState();RaptorPlugin.Log.LogInfo($"[JetpackFlight] TAKEOFF Raptor={AI.NetworkObjectId}, fuel={_fuelRemaining:0.0}s");}}
   else if(_phase==RaptorJetpackPhase.Takeoff){if(Time.time>=_takeoffEnds){_phase=RaptorJetpackPhase.Flying;_lastFuelTick=Time.time;SendState();RaptorPlugin.Log.LogInfo($"[JetpackFlight] FLYING Raptor={AI.NetworkObjectId}, speed={FlightSpeed:0.0}m/s");}}
   else if(_phase==RaptorJetpackPhase.Flying){float elapsed=Mathf.Clamp(Time.time-_lastFuelTick,0,1);_lastFuelTick=Time.time;_fuelRemaining=Mathf.Max(0,_fuelRemaining-elapsed);if(_fuelRemaining<=0)EndFlight("jetpack fuel depleted");}
  }
  // Runs on every peer, so the belly sculpt follows the replicated phase.
  AnimateShape();
 }

 /// <summary>
 /// Looks up the jetpack blend shape on the belly renderer. The missing-shape warning is logged
 /// only once per component.
 /// </summary>
 void TryBindShape()
 {
  var renderer=AI?.Stomach?.BellyRenderer;if(renderer==null||renderer.sharedMesh==null)return;
  _jetpackShapeIndex=renderer.sharedMesh.GetBlendShapeIndex(RaptorJetpackMorph.Name);
  if(_jetpackShapeIndex<0&&!_morphMissingLogged){_morphMissingLogged=true;RaptorPlugin.Log.LogWarning("[JetpackFlight] authored Belly_Jetpack blend shape is not present in embedded UserEdits2 rig; flight mechanics run without this sculpt until updated rig payload is integrated.");}
 }
 void AnimateShape()
 {
  var renderer=AI?.Stomach?.BellyRenderer;if(renderer==null)return;
  // If the shape index was not found earlier, binding is retried each frame.
  if(_jetpackShapeIndex<0)TryBindShape();if(_jetpackShapeIndex<0)return;
  // The weight moves toward 100 while airborne and toward 0 otherwise, at 200 units per second, so
  // a full change takes 0.5 s.
  _shapeWeight=Mathf.MoveTowards(_shapeWeight,GlowActive?100:0,Time.deltaTime*200);renderer.SetBlendShapeWeight(_jetpackShapeIndex,_shapeWeight);
 }
 /// <summary>
 /// Returns true when the authored clip exists; takeoff plays once and the fly clip loops. For a
 /// missing clip, bit 1 (takeoff) or bit 2 (fly) in _warnedClipBits limits the warning to once, and
 /// a looping fallback pose plays instead.
 /// </summary>
 internal bool PlayAuthored(RaptorPosePlayer player,bool takeoff){string clip=takeoff?"Jetpack_Takeoff":"Jetpack_Fly_Loop";if(RaptorPlugin.Model?.Clips.ContainsKey(clip)==true){player.Play(clip,!takeoff,.07f,1);return true;}int bit=takeoff?1:2;if((_warnedClipBits&bit)==0){_warnedClipBits|=bit;RaptorPlugin.Log.LogWarning($"[JetpackFlight] authored animation '{clip}' not embedded in current model; placeholder locomotion used. Jetpack model/rig export must be supplied.");}player.Play(takeoff?"Idle_Loop":"Run_Creepy",true,.08f,1);return false;}
 /// <summary>
 /// Does nothing unless the caller is the owner and the phase is not Idle. Flight locomotion is
 /// exited only when the raptor had reached Takeoff or Flying and is still alive, because only
 /// takeoff entered it.
 /// </summary>
 internal void EndFlight(string reason){if(!AI.IsOwner||_phase==RaptorJetpackPhase.Idle)return;bool wasAir=_phase==RaptorJetpackPhase.Takeoff||_phase==RaptorJetpackPhase.Flying;_phase=RaptorJetpackPhase.Idle;_fuelRemaining=0;_jetpackId=ulong.MaxValue;Audio?.Stop();SendState();if(wasAir&&!AI.isEnemyDead)AI.ExitJetpackFlight();RaptorPlugin.Log.LogInfo($"[JetpackFlight] ENDED Raptor={AI.NetworkObjectId}: {reason}; normal roaming restored.");}
 /// <summary>
 /// A host kills the captive directly. A remote owner sends a kill request instead, and the server
 /// honours it only from the raptor's owner.
 /// </summary>
 void RequestCaptiveDeath(ulong id){if(_network==null||!_network.IsListening||!AI.IsOwner||!AI.Stomach.IsSwallowed(id))return;if(_network.IsServer){ServerKillCaptive(id);return;}Send(NetworkManager.ServerClientId,KillRequestOp,id,0);}
 void ServerKillCaptive(ulong id){
  if(_network==null||!_network.IsServer||!AI.Stomach.IsSwallowed(id))return;
  PlayerControllerB player=AI.Stomach.FindPlayer(id);
  if(player==null||player.isPlayerDead||!player.isPlayerControlled)return;
  // TryKillLocal acts only on the locally owned player. So the host handles its own player, and
  // any other victim's client is messaged if it is still connected.
  if(player.actualClientId==NetworkManager.ServerClientId)TryKillLocal(id);
  else if(_network.ConnectedClients.ContainsKey(player.actualClientId))Send(player.actualClientId,KillVictimOp,id,0);
  RaptorPlugin.Log.LogInfo($"[JetpackFlight] requested immediate captive death victim={id}, playerOwner={player.actualClientId}.");
 }
 void TryKillLocal(ulong id){
  PlayerControllerB local=StartOfRound.Instance?.localPlayerController;
  // Acts only on the matching local, owned, living player. If that player is already dead, the
  // pending order is cleared so retries stop.
  if(local==null||local.playerClientId!=id||!local.IsOwner||local.isPlayerDead){if(local!=null&&local.playerClientId==id&&local.isPlayerDead)_pendingLocalKill=ulong.MaxValue;return;}
  if(!AI.Stomach.IsSwallowed(id))return;
  _pendingLocalKill=ulong.MaxValue;
  local.KillPlayer(Vector3.zero,false);
  // A successful kill suppresses the digested body and reports a digestion death to the tongue
  // attack. A rejected kill is not retried, because the pending id was cleared above.
  if(local.isPlayerDead){AI.Stomach.SuppressDigestedBody(id);AI.TongueAttack.ReportDigestionDeath(id);RaptorPlugin.Log.LogInfo($"[JetpackFlight] captive={id} died immediately; original retained-fullness protocol notified.");}
  else RaptorPlugin.Log.LogWarning($"[JetpackFlight] native death for swallowed player {id} was rejected by game state.");
 }
 /// <summary>
 /// The host sends its current state to each newly connected client.
 /// </summary>
 void Connected(ulong clientId){if(!_ready||_network==null||!_network.IsServer||clientId==NetworkManager.ServerClientId)return;Send(clientId,StateOp,_jetpackId,_fuelRemaining);}
 /// <summary>
 /// Increments the revision before sending. A host owner sends to all clients, while a client owner
 /// sends only to the server, which relays the state.
 /// </summary>
 void SendState(){if(!_ready||_network==null||!_network.IsListening||!AI.IsOwner)return;_revision++;if(_network.IsServer){foreach(ulong client in _network.ConnectedClientsIds)if(client!=NetworkManager.ServerClientId)Send(client,StateOp,_jetpackId,_fuelRemaining);}else Send(NetworkManager.ServerClientId,StateOp,_jetpackId,_fuelRemaining);}
 void Send(ulong recipient,byte op,ulong id,float fuel){if(_network==null||!_network.IsListening)return;using MemoryStream stream=new(19);using(BinaryWriter writer=new(stream,System.Text.Encoding.UTF8,true)){writer.Write(Version);writer.Write(op);writer.Write((byte)_phase);writer.Write(_revision);writer.Write(id);writer.Write(fuel);}using FastBufferWriter buffer=new((int)stream.Length,Unity.Collections.Allocator.Temp);foreach(byte value in stream.ToArray())buffer.WriteByteSafe(value);_network.CustomMessagingManager.SendNamedMessage(_channel,recipient,buffer,NetworkDelivery.ReliableSequenced);}
 /// <summary>
 /// Payload length selects the format: 18 bytes is a blast message, 19 bytes is a state or kill
 /// message, and any other length is ignored.
 /// </summary>
 void Receive(ulong sender,FastBufferReader reader){if(!_ready||_network==null||!_network.IsListening)return;int length=reader.Length-reader.Position;
 if(length==18){
  try{byte[] payload=new byte[length];for(int i=0;i<length;i++)reader.ReadByteSafe(out payload[i]);using BinaryReader input=new(new MemoryStream(payload,false));if(input.ReadByte()!=Version)return;byte op=input.ReadByte();uint revision=input.ReadUInt32();Vector3 position=new(input.ReadSingle(),input.ReadSingle(),input.ReadSingle());if(!IsFinite(position))return;
   // Requests are accepted only from a non-host owner. Broadcasts are accepted only from the
   // server and only with a nonce above zero.
   if(op==BlastRequestOp&&_network.IsServer&&!AI.IsOwner&&sender==AI.OwnerClientId&&!_blastApplied)ServerAuthorizeBlast(position);
   else if(op==BlastBroadcastOp&&!_network.IsServer&&sender==NetworkManager.ServerClientId&&!_blastApplied&&revision>0)ApplyBlast(revision,position);
  }catch(Exception ex)when(ex is EndOfStreamException||ex is OverflowException){RaptorPlugin.Log.LogWarning("[JetpackBlast] rejected malformed blast packet.");}return;
 }
 if(length!=19)return;
 try{byte[] payload=new byte[19];for(int i=0;i<payload.Length;i++)reader.ReadByteSafe(out payload[i]);using BinaryReader input=new(new MemoryStream(payload,false));if(input.ReadByte()!=Version)return;byte op=input.ReadByte();var newPhase=(RaptorJetpackPhase)input.ReadByte();uint revision=input.ReadUInt32();ulong id=input.ReadUInt64();float fuel=input.ReadSingle();
 // Kill messages are handled before the blast check, so they still act after a detonation.
 if(op==KillRequestOp&&_network.IsServer&&sender==AI.OwnerClientId&&!AI.IsOwner){ServerKillCaptive(id);return;}
 if(op==KillVictimOp&&!_network.IsServer&&sender==NetworkManager.ServerClientId){_pendingLocalKill=id;_killRequestedAt=Time.time;TryKillLocal(id);return;}
 if(_blastApplied)return;
 // Rejects ops other than state, phase bytes above Flying, and fuel that is not finite or lies
 // outside 0 to 300 s.
 if(op!=StateOp||(byte)newPhase>(byte)RaptorJetpackPhase.Flying||float.IsNaN(fuel)||float.IsInfinity(fuel)||fuel<0||fuel>RaptorJetpackRules.MaximumBatterySeconds)return;
 // The server accepts a newer revision only from a non-host owner. It then relays the state to
 // every client except itself and the sender.
 if(_network.IsServer){if(sender!=AI.OwnerClientId||AI.IsOwner||revision<=_revision)return;_revision=revision;_phase=newPhase;_jetpackId=id;_fuelRemaining=fuel;foreach(ulong client in _network.ConnectedClientsIds)if(client!=NetworkManager.ServerClientId&&client!=sender)Send(client,StateOp,id,fuel);}
 else{if(sender!=NetworkManager.ServerClientId||AI.IsOwner||revision<=_revision)return;_revision=revision;_phase=newPhase;_jetpackId=id;_fuelRemaining=fuel;}
 // Each peer restarts the takeoff end time from the moment it receives the message.
 Audio?.Tick(_phase);if(newPhase==RaptorJetpackPhase.Takeoff)_takeoffEnds=Time.time+TakeoffSeconds;RaptorPlugin.Log.LogInfo($"[JetpackFlight] peer phase={newPhase}, fuel={fuel:0.0}s, Raptor={AI.NetworkObjectId}");
 }catch(Exception ex)when(ex is EndOfStreamException||ex is OverflowException){RaptorPlugin.Log.LogWarning("[JetpackFlight] rejected truncated flight message.");}}
 /// <summary>
 /// Unhooks the callback and handler registered in Initialize, and clears _ready so Tick and
 /// Receive stop acting.
 /// </summary>
 void OnDisable(){Audio?.Stop();if(_network!=null&&_ready){_network.OnClientConnectedCallback-=Connected;if(_network.CustomMessagingManager!=null)_network.CustomMessagingManager.UnregisterNamedMessageHandler(_channel);}_ready=false;}
}
