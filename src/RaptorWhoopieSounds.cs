/*
 * Plays short positional sound clips at random intervals while one or more item IDs are held, and
 * keeps peers in step over one named Netcode message. Initialize registers the per-object channel
 * and must run first; Stored, Released and Tick are then called from outside. Only the owner side
 * schedules a sound, picks a clip and sends it. The owner plays the clip locally and sends a
 * 7-byte event: a server owner sends it straight to the other clients, while a client owner sends
 * it to the server, which plays it and relays it. OnDisable unregisters the channel and tears down
 * the audio emitter, which is created only when first needed.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LethalRaptor
{
    // Tiny, presentation-only cushion reaction plus embedded audio playback.
    public sealed class RaptorWhoopieSounds : MonoBehaviour
    {
        /// <summary>
        /// Wire layout, 7 bytes: version, op code, the sequence as 4 BitConverter bytes, then the
        /// clip index. Receive drops any message whose first two bytes differ from these.
        /// </summary>
        private const byte WireVersion = 1;
        private const byte PlayOp = 1;

        public RaptorAI AI;

        /// <summary>
        /// IDs the owner currently counts as held; an empty set means no sound is scheduled.
        /// </summary>
        private readonly HashSet<ulong> _cushionIds = new HashSet<ulong>();
        private readonly System.Random _random = new System.Random();
        private NetworkManager _network;
        private string _channel = "";
        private bool _ready;
        /// <summary>
        /// Time.time of the next owner-side sound; 0 means idle, and Tick then plays nothing.
        /// </summary>
        private float _nextSoundAt;
        /// <summary>
        /// Outgoing counter, incremented before each send, so the first event carries 1 and 0 is
        /// left free to mean nothing received.
        /// </summary>
        private uint _sequence;
        private uint _lastReceivedSequence;
        /// <summary>
        /// Owner that the received counter belongs to; MaxValue matches no client, so the first
        /// message always resets the counter.
        /// </summary>
        private ulong _lastSequenceOwner = ulong.MaxValue;
        private AudioSource _source;
        private Transform _bellyBone;

        /// <summary>
        /// Must run before anything else here: until it sets _ready, Stored, Tick and Receive
        /// return at once. The channel name includes AI.NetworkObjectId, so each instance hears
        /// only its own events.
        /// </summary>
        internal void Initialize()
        {
            _network = AI.NetworkManager;
            if (_network == null) return;
            _channel = "LethalRaptor.Whoopie.v1." + AI.NetworkObjectId;
            _network.CustomMessagingManager.RegisterNamedMessageHandler(_channel, Receive);
            _ready = true;
        }

        /// <summary>
        /// ulong.MaxValue is refused. Only the first ID added to an empty set starts the timer, so
        /// further IDs neither reset nor speed up the schedule.
        /// </summary>
        internal void Stored(ulong itemId)
        {
            if (!_ready || !AI.IsOwner || itemId == ulong.MaxValue) return;
            bool first = _cushionIds.Count == 0;
            _cushionIds.Add(itemId);
            if (first) ScheduleNext();
            RaptorPlugin.Log.LogInfo("[Whoopie] Raptor=" + AI.NetworkObjectId + " retained cushion "
                + itemId + "; count=" + _cushionIds.Count + ".");
        }

        /// <summary>
        /// Removing the last ID clears the timer, which stops the repeats; an unknown ID changes
        /// nothing.
        /// </summary>
        internal void Released(ulong itemId)
        {
            if (!_cushionIds.Remove(itemId)) return;
            if (_cushionIds.Count == 0)
            {
                _nextSoundAt = 0f;
                RaptorPlugin.Log.LogInfo("[Whoopie] Raptor=" + AI.NetworkObjectId
                    + " final cushion released; repeating sounds stopped.");
            }
        }

        internal void Tick()
        {
            if (!_ready || AI == null || AI.isEnemyDead) return;
            if (AI.IsOwner)
            {
                if (_cushionIds.Count > 0)
                {
                    // Iterates over a copy because removing from the HashSet while enumerating it
                    // would throw. Any ID that AI.ItemEating no longer reports as stored is
                    // dropped, and every ID is dropped when ItemEating is null.
                    var staleIds = new List<ulong>(_cushionIds);
                    foreach (ulong staleId in staleIds)
                        if (AI.ItemEating == null || !AI.ItemEating.IsStored(staleId)) _cushionIds.Remove(staleId);
                    if (_cushionIds.Count == 0) _nextSoundAt = 0f;
                }

                // Fires once per due time: pick a random clip, play it here, send it with the next
                // sequence number, then schedule again. Next(n) yields 0 to n-1, the same range
                // PlayLocal accepts.
                if (_cushionIds.Count > 0 && _nextSoundAt > 0f && Time.time >= _nextSoundAt)
                {
                    int soundIndex = _random.Next(RaptorWhoopieRules.Sounds);
                    PlayLocal(soundIndex);
                    Broadcast((byte)soundIndex, ++_sequence);
                    ScheduleNext();
                }
            }
            // Runs on every peer, so an existing emitter keeps following its anchor between clips.
            if (_source != null) PositionEmitter();
        }

        private void ScheduleNext()
        {
            // The wait comes from RaptorWhoopieRules.NextInterval applied to a uniform draw in [0,
            // 1).
            float wait = RaptorWhoopieRules.NextInterval(_random.NextDouble());
            _nextSoundAt = Time.time + wait;
            RaptorPlugin.Log.LogInfo("[Whoopie] Raptor=" + AI.NetworkObjectId
                + " next sound scheduled in " + wait.ToString("0.0")
                + "s; cushions=" + _cushionIds.Count + ".");
        }

        /// <summary>
        /// Created on first play and parented to AI.transform: fully 3D, linear rolloff from 1.5 m
        /// to 24 m, no Doppler. The first rig node named Belly_Soft becomes the anchor; if there is
        /// none, PositionEmitter falls back to a point above the root.
        /// </summary>
        private void EnsureEmitter()
        {
            if (_source != null) return;
            GameObject emitter = new GameObject("RaptorWhoopie_BellyAudio");
            emitter.transform.SetParent(AI.transform, false);
            _source = emitter.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.loop = false;
            _source.spatialBlend = 1f;
            _source.rolloffMode = AudioRolloffMode.Linear;
            _source.minDistance = 1.5f;
            _source.maxDistance = 24f;
            _source.dopplerLevel = 0f;
            _source.volume = 1f;

            if (AI.PosePlayer?.RigNodes != null)
                foreach (Transform node in AI.PosePlayer.RigNodes)
                    if (node != null && node.name == "Belly_Soft") { _bellyBone = node; break; }
            PositionEmitter();
        }

        private void PositionEmitter()
        {
            if (_source == null) return;
            // Fallback example: a root at (0,0,0) puts the emitter at (0,1.2,0).
            _source.transform.position = _bellyBone != null
                ? _bellyBone.position : AI.transform.position + Vector3.up * 1.2f;
        }

        private void PlayLocal(int index)
        {
            // Valid indexes run from 0 to RaptorWhoopieRules.Sounds - 1.
            if (index < 0 || index >= RaptorWhoopieRules.Sounds || AI == null || AI.isEnemyDead) return;
            try
            {
                EnsureEmitter();
                AudioClip[] clips = RaptorWhoopieAudio.GetClips();
                // Guards against a clip array shorter than the allowed index range and against
                // empty slots.
                if (_source == null || index >= clips.Length || clips[index] == null) return;
                PositionEmitter();
                _source.PlayOneShot(clips[index]);
                RaptorPlugin.Log.LogInfo("[Whoopie] Raptor=" + AI.NetworkObjectId
                    + " played fart" + (index + 1) + ", owner=" + AI.IsOwner + ".");
            }
            catch (Exception exception)
            {
                RaptorPlugin.Log.LogWarning("[Whoopie] Could not play embedded clip " + (index + 1)
                    + ": " + RaptorPrivacy.Error(exception));
            }
        }

        /// <summary>
        /// The buffer holds exactly the 7-byte layout, and the using block disposes the Temp
        /// allocation after the send. ReliableSequenced keeps events from one sender in order.
        /// </summary>
        private void Send(ulong receiver, byte soundIndex, uint sequence)
        {
            if (_network == null || !_network.IsListening) return;
            using (FastBufferWriter writer = new FastBufferWriter(1 + 1 + 4 + 1, Allocator.Temp))
            {
                writer.WriteByteSafe(WireVersion);
                writer.WriteByteSafe(PlayOp);
                // BitConverter uses machine byte order, and Receive decodes with the same class;
                // on a little-endian machine, sequence 5 is written as 05 00 00 00.
                foreach (byte b in BitConverter.GetBytes(sequence)) writer.WriteByteSafe(b);
                writer.WriteByteSafe(soundIndex);
                _network.CustomMessagingManager.SendNamedMessage(_channel, receiver, writer,
                    NetworkDelivery.ReliableSequenced);
            }
        }

        private void Broadcast(byte index, uint sequence)
        {
            if (_network == null || !_network.IsListening) return;
            // The server skips itself and the owner, since both have already played the clip; a
            // client owner sends only to the server, which relays it.
            if (_network.IsServer)
            {
                foreach (ulong clientId in _network.ConnectedClientsIds)
                    if (clientId != NetworkManager.ServerClientId && clientId != AI.OwnerClientId)
                        Send(clientId, index, sequence);
            }
            else Send(NetworkManager.ServerClientId, index, sequence);
        }

        private void Receive(ulong sender, FastBufferReader reader)
        {
            int remaining = reader.Length - reader.Position;
            // Anything that is not exactly 7 bytes is ignored before reading, and the owner
            // ignores incoming events because it already played the clip when sending.
            if (!_ready || _network == null || !_network.IsListening
                || remaining != 1 + 1 + 4 + 1 || AI == null || AI.IsOwner) return;
            try
            {
                byte[] bytes = new byte[remaining];
                for (int i = 0; i < bytes.Length; i++) reader.ReadByteSafe(out bytes[i]);
                // The index byte is checked against Sounds here, so PlayLocal never gets an
                // out-of-range value from the wire.
                if (bytes[0] != WireVersion || bytes[1] != PlayOp || bytes[6] >= RaptorWhoopieRules.Sounds) return;
                uint sequence = BitConverter.ToUInt32(bytes, 2);
                // Each owner counts from its own start, so a new owner restarts the comparison.
                if (AI.OwnerClientId != _lastSequenceOwner)
                {
                    _lastSequenceOwner = AI.OwnerClientId;
                    _lastReceivedSequence = 0u;
                }
                // Per owner, sequences only move forward, so duplicates and stale messages are dropped.
                if (sequence == 0u || sequence <= _lastReceivedSequence) return;

                if (_network.IsServer)
                {
                    // The server accepts events only from the current owner, then relays them to
                    // every client except itself and that sender.
                    if (sender != AI.OwnerClientId) return;
                    _lastReceivedSequence = sequence;
                    PlayLocal(bytes[6]);
                    foreach (ulong clientId in _network.ConnectedClientsIds)
                        if (clientId != NetworkManager.ServerClientId && clientId != sender)
                            Send(clientId, bytes[6], sequence);
                }
                else
                {
                    // Clients accept events only when the server relays them.
                    if (sender != NetworkManager.ServerClientId) return;
                    _lastReceivedSequence = sequence;
                    PlayLocal(bytes[6]);
                }
            }
            catch (Exception exception) when (exception is OverflowException
                || exception is System.IO.EndOfStreamException)
            {
                // Other exception types are not caught here and leave the method.
                RaptorPlugin.Log.LogWarning("[Whoopie] malformed network sound event ignored.");
            }
        }

        /// <summary>
        /// Leaves the component inert until Initialize runs again: the handler is removed, held IDs
        /// and the timer are cleared, and the emitter is destroyed and its references dropped.
        /// </summary>
        private void OnDisable()
        {
            if (_network != null && _ready)
                _network.CustomMessagingManager?.UnregisterNamedMessageHandler(_channel);
            _ready = false;
            _cushionIds.Clear();
            _nextSoundAt = 0f;
            if (_source != null)
            {
                _source.Stop();
                Destroy(_source.gameObject);
                _source = null;
            }
            _bellyBone = null;
            _network = null;
        }
    }
}
