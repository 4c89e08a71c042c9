/*
 * Moves only this visual transform so that a raptor controlled by another client looks smooth.
 * Each frame it either follows the gameplay root or replays a short buffer of server positions a
 * fixed delay behind their arrival. LateUpdate drives the work in order: ownership handling,
 * first-frame setup, teleport and long-pause resets, mode switches, appending snapshots, then
 * filtered position and rotation. Reset, AppendSnapshot and BufferedPosition share the snapshot
 * array, its count and a private clock that only advances during LateUpdate. The horizontal
 * distance rendered each frame is then passed back to RaptorAI.
 */
using UnityEngine;

namespace LethalRaptor
{
    // Presents a non-owned raptor on a remote client. The enemy root and its colliders stay
    // where the network puts them; only this visual transform is smoothed.
    //
    // Ordinary locomotion and jetpack flight are replayed from a small buffer of received
    // server positions, a fixed delay behind arrival. Other states follow the gameplay root
    // directly. Nothing here writes to the local RaptorAI transform.
    [DefaultExecutionOrder(30000)]
    public sealed class RaptorRemoteVisualSmoothing : MonoBehaviour
    {
        /// <summary>
        /// The delay sets how far playback lags behind arrival, so that two received samples
        /// usually bracket the playback time and can be interpolated.
        /// </summary>
        internal const float PlaybackDelaySeconds = 0.19f;
        internal const float EndOfBufferExtrapolationSeconds = 0.045f;
        /// <summary>
        /// Time constant for the exponential filter on position in buffered modes. A smaller value
        /// follows the buffered target more tightly.
        /// </summary>
        internal const float RenderFilterSeconds = 0.035f;
        internal const float SpecialStateFollowSeconds = 0.045f;
        internal const float TeleportSnapDistance = 2.5f;
        internal const float VisualTurnSeconds = 0.14f;
        /// <summary>
        /// A server position has to move at least this far from the last received one before it
        /// counts as a new sample. Without this, an unchanged value would fill the buffer with
        /// duplicates.
        /// </summary>
        internal const float SnapshotChangeThreshold = 0.003f;

        // Flight uses its own playback delay and a bounded, fading prediction; ordinary
        // walking keeps its own 0.19s buffer.
        internal const float FlightPlaybackDelaySeconds = 0.16f;
        /// <summary>
        /// With these values the prediction grows to 0.13s and then fades to nothing over the next
        /// 0.26s. At an overshoot of 0.26s, the weight is 1 - (0.13/0.26) = 0.5, so the raptor is
        /// advanced by 0.065s of velocity. At 0.39s the weight reaches 0 and the last sample is
        /// shown as it is.
        /// </summary>
        internal const float FlightExtrapolationSeconds = 0.13f;
        internal const float FlightExtrapolationFadeSeconds = 0.26f;
        internal const float FlightPredictionSpeedLimit = 22.5f;
        internal const float FlightVisualTurnSeconds = 0.12f;

        // A jump between received flight positions counts as a teleport when it exceeds what
        // the elapsed sample gap allows, capped at a maximum continuity distance.
        internal const float FlightTeleportBaseDistance = 3.5f;
        /// <summary>
        /// For example, a 0.1s sample gap allows 3.5 + 24*0.1 = 5.9m. A 1s gap would allow 27.5m,
        /// but the 20m continuity limit caps it.
        /// </summary>
        internal const float FlightTeleportSpeedAllowance = 24f;
        internal const float FlightMaximumContinuityDistance = 20f;

        /// <summary>
        /// RootFollow tracks the gameplay root directly. The other two modes read from the snapshot
        /// buffer.
        /// </summary>
        private enum PresentationMode : byte
        {
            RootFollow,
            WalkingBuffered,
            JetpackBuffered
        }

        private struct PositionSample
        {
            public Vector3 Position;
            /// <summary>
            /// Measured on _clock rather than on Unity's time, so arrival times only compare with
            /// one another and with _clock.
            /// </summary>
            public float ArrivalTime;

            public PositionSample(Vector3 position, float time)
            {
                Position = position;
                ArrivalTime = time;
            }
        }

        public RaptorAI AI;

        /// <summary>
        /// Holds at most 12 samples. AppendSnapshot drops the oldest when the buffer is full, and
        /// BufferedPosition drops any that playback has already passed.
        /// </summary>
        private readonly PositionSample[] _snapshots = new PositionSample[12];
        private int _snapshotCount;
        private float _clock;
        private Vector3 _lastReceivedPosition;
        private Vector3 _lastRenderedPosition;
        private Quaternion _lastRenderedRotation;
        /// <summary>
        /// Captured from the local rotation at the first Reset. Afterwards each target rotation is
        /// the AI root rotation multiplied by this offset.
        /// </summary>
        private Quaternion _baseVisualLocalRotation;
        private bool _capturedBaseRotation;
        private bool _initialized;
        private bool _logged;
        private int _loggedIntervals;
        private PresentationMode _lastMode;
        private int _flightSnapCount;
        private int _flightPredictionFrames;
        private int _flightSnapshotCount;
        private bool _flightSummaryLogged;

        /// <summary>
        /// Collapses the buffer to a single sample at the authoritative position, so
        /// BufferedPosition returns that point until another sample arrives. The rendered position
        /// is set to world, which may differ from authoritative, for example when a mode switch
        /// keeps the current visual.
        /// </summary>
        void Reset(Vector3 world, Vector3 authoritative)
        {
            if (!_capturedBaseRotation)
            {
                _baseVisualLocalRotation = transform.localRotation;
                _capturedBaseRotation = true;
            }
            _snapshots[0] = new PositionSample(authoritative, _clock);
            _snapshotCount = 1;
            _lastReceivedPosition = authoritative;
            _lastRenderedPosition = world;
            _lastRenderedRotation = AI != null
                ? AI.transform.rotation * _baseVisualLocalRotation
                : transform.rotation;
            transform.position = world;
            transform.rotation = _lastRenderedRotation;
        }

        void AppendSnapshot(Vector3 position)
        {
            // When the buffer is full, every entry shifts one slot left and the oldest is
            // discarded before the new sample is written.
            if (_snapshotCount == _snapshots.Length)
            {
                for (var index = 1; index < _snapshotCount; index++)
                    _snapshots[index - 1] = _snapshots[index];
                _snapshotCount--;
            }

            if (_loggedIntervals < 4 && _snapshotCount > 0)
            {
                var previous = _snapshots[_snapshotCount - 1];
                var interval = _clock - previous.ArrivalTime;
                RaptorPlugin.Log.LogInfo(
                    $"[RemoteMotion] Raptor={AI.NetworkObjectId} "
                    + $"raw sample interval={interval:0.000}s distance={Vector3.Distance(previous.Position, position):0.000}m");
                _loggedIntervals++;
            }

            _snapshots[_snapshotCount++] = new PositionSample(position, _clock);
            _lastReceivedPosition = position;
            // _lastMode has already been updated for this frame by the time LateUpdate calls this,
            // so the count covers samples received in jetpack mode.
            if (_lastMode == PresentationMode.JetpackBuffered)
                _flightSnapshotCount++;
        }

        /// <summary>
        /// Returns the interpolated position at _clock minus the playback delay. It extrapolates
        /// briefly when playback has run past the newest sample.
        /// </summary>
        Vector3 BufferedPosition(bool flight)
        {
            if (_snapshotCount == 0)
                return _lastReceivedPosition;
            if (_snapshotCount == 1)
                return _snapshots[0].Position;

            var playbackTime = _clock - (flight ? FlightPlaybackDelaySeconds : PlaybackDelaySeconds);
            // Keeps at least two samples and discards the oldest while the second has already
            // arrived by playback time. For example, with arrivals at 1.0, 1.1 and 1.2 and a
            // walking playback time of 1.16, the 1.0 sample is dropped and alpha = (1.16-1.1)/0.1
            // = 0.6.
            while (_snapshotCount > 2 && _snapshots[1].ArrivalTime <= playbackTime)
            {
                for (var index = 1; index < _snapshotCount; index++)
                    _snapshots[index - 1] = _snapshots[index];
                _snapshotCount--;
            }

            var first = _snapshots[0];
            var second = _snapshots[1];
            if (playbackTime <= first.ArrivalTime)
                return first.Position;

            var arrivalGap = second.ArrivalTime - first.ArrivalTime;
            // Two samples with the same arrival time give no usable interval, and dividing by the
            // gap would blow up.
            if (arrivalGap <= 0.00001f)
                return second.Position;

            if (playbackTime <= second.ArrivalTime)
            {
                var alpha = (playbackTime - first.ArrivalTime) / arrivalGap;
                return Vector3.LerpUnclamped(first.Position, second.Position, alpha);
            }

            // Only when the buffer is exhausted do we continue a bounded, fading version of
            // the last observed direction.
            var overshoot = playbackTime - second.ArrivalTime;
            var predictionSeconds = flight
                ? Mathf.Min(overshoot, FlightExtrapolationSeconds)
                : Mathf.Min(overshoot, EndOfBufferExtrapolationSeconds);
            var predictionWeight = flight
                ? 1f - Mathf.Clamp((overshoot - FlightExtrapolationSeconds) / FlightExtrapolationFadeSeconds, 0f, 1f)
                : 1f - Mathf.Clamp((overshoot - EndOfBufferExtrapolationSeconds) / 0.15f, 0f, 1f);
            // The velocity comes from the last two buffered samples and their arrival gap, not
            // from frame time.
            var velocity = (second.Position - first.Position) * (1f / arrivalGap);
            if (flight)
                velocity = Vector3.ClampMagnitude(velocity, FlightPredictionSpeedLimit);
            // Counts the frames that actually showed predicted flight, for the summary log when
            // flight ends.
            if (flight && predictionSeconds > 0f && predictionWeight > 0f)
                _flightPredictionFrames++;
            return second.Position + velocity * (predictionSeconds * predictionWeight);
        }

        Vector3 RawServerPosition()
        {
            var serverPosition = AI.serverPosition;
            // A zero server position is treated as not yet set, and the root position is used
            // instead.
            return serverPosition == Vector3.zero ? AI.transform.position : serverPosition;
        }

        /// <summary>
        /// State 6 selects jetpack buffering and states 0 and 1 select walking buffering. In every
        /// case a busy tongue attack forces RootFollow.
        /// </summary>
        PresentationMode SelectMode()
        {
            // Jetpack state is buffered unless the tongue attack is busy.
            if (AI.currentBehaviourStateIndex == 6 && (AI.TongueAttack == null || !AI.TongueAttack.Busy))
                return PresentationMode.JetpackBuffered;

            // The first two behaviour states are ordinary locomotion and are buffered likewise.
            if (AI.currentBehaviourStateIndex <= 1
                && (AI.TongueAttack == null || !AI.TongueAttack.Busy))
            {
                return PresentationMode.WalkingBuffered;
            }

            return PresentationMode.RootFollow;
        }

        static bool IsFlightTeleport(Vector3 previous, Vector3 current, float sampleGap)
        {
            var speedAllowedDistance = Mathf.Max(
                FlightTeleportBaseDistance,
                FlightTeleportBaseDistance + FlightTeleportSpeedAllowance * sampleGap);
            return Vector3.Distance(previous, current)
                > Mathf.Min(speedAllowedDistance, FlightMaximumContinuityDistance);
        }

        void LateUpdate()
        {
            if (AI == null || AI.PosePlayer == null)
                return;

            // While this client owns the raptor, the visual is placed back on the root once. The
            // flight counters are cleared and initialization is dropped, so a later loss of
            // ownership starts from a fresh buffer.
            if (AI.IsOwner)
            {
                if (_initialized)
                    Reset(AI.transform.position, AI.transform.position);
                _initialized = false;
                _lastMode = PresentationMode.RootFollow;
                _flightSummaryLogged = false;
                _flightSnapCount = 0;
                _flightPredictionFrames = 0;
                _flightSnapshotCount = 0;
                return;
            }

            var deltaTime = Time.deltaTime;
            var root = AI.transform.position;
            var authoritative = RawServerPosition();

            // On the first frame after initialization, the clock does not advance and nothing is
            // filtered.
            if (!_initialized)
            {
                Reset(root, authoritative);
                _initialized = true;
                _lastMode = SelectMode();
                AI.ResetRemoteVisualMotion();
                return;
            }

            if (deltaTime <= 0f)
                return;

            _clock += deltaTime;
            var mode = SelectMode();
            var flight = mode == PresentationMode.JetpackBuffered;
            var flightCandidateInvolved = flight || _lastMode == PresentationMode.JetpackBuffered;
            // The time since the newest sample arrived, but never less than this frame's delta. It
            // widens the flight teleport allowance after long gaps between updates.
            var sampleGap = _snapshotCount > 0
                ? Mathf.Max(deltaTime, _clock - _snapshots[_snapshotCount - 1].ArrivalTime)
                : deltaTime;
            // The looser flight rule also applies on the frame that leaves jetpack mode, because
            // _lastMode still holds the flight state.
            if (flightCandidateInvolved
                    ? IsFlightTeleport(_lastReceivedPosition, authoritative, sampleGap)
                    : Vector3.Distance(_lastReceivedPosition, authoritative) > TeleportSnapDistance)
            {
                if (flightCandidateInvolved)
                {
                    _flightSnapCount++;
                    RaptorPlugin.Log.LogInfo(
                        $"[RemoteFlight] Raptor={AI.NetworkObjectId} hard reset "
                        + $"distance={Vector3.Distance(_lastReceivedPosition, authoritative):0.00}m "
                        + $"gap={sampleGap:0.000}s count={_flightSnapCount}");
                }
                // After a teleport, both the visual and the buffer jump straight to the server
                // position.
                Reset(authoritative, authoritative);
                AI.ResetRemoteVisualMotion();
                AI.PresentRemoteVisualMotion(0f, 0.6f);
                return;
            }

            // This is checked after the teleport test, so a large jump during a long pause is
            // still placed at the server position, not at the root.
            if (deltaTime > 0.5f)
            {
                // A long render pause is not replayable server motion. Restart the remote
                // clock at the observed instant instead of compressing several seconds into a pop.
                Reset(root, authoritative);
                AI.ResetRemoteVisualMotion();
                AI.PresentRemoteVisualMotion(0f, 0.6f);
                return;
            }

            if (mode != _lastMode)
            {
                if (_lastMode == PresentationMode.JetpackBuffered && !_flightSummaryLogged)
                {
                    _flightSummaryLogged = true;
                    RaptorPlugin.Log.LogInfo(
                        $"[RemoteFlight] Raptor={AI.NetworkObjectId} flight "
                        + $"presentation ended: samples={_flightSnapshotCount}, "
                        + $"predictedFrames={_flightPredictionFrames}, hardResets={_flightSnapCount}");
                }
                if (mode == PresentationMode.JetpackBuffered)
                {
                    _flightSnapCount = 0;
                    _flightPredictionFrames = 0;
                    _flightSnapshotCount = 0;
                    _flightSummaryLogged = false;
                    RaptorPlugin.Log.LogInfo(
                        $"[RemoteFlight] Raptor={AI.NetworkObjectId} "
                        + "snapshot-buffered flight ON; gameplay root and colliders unchanged.");
                }
                // Switching to root follow starts at the gameplay root; switching to a buffered
                // mode keeps the currently rendered position.
                var switchPosition = mode == PresentationMode.RootFollow ? root : _lastRenderedPosition;
                // Reset puts the authoritative position into the buffer, so the change check below
                // finds no difference and adds no duplicate sample.
                Reset(switchPosition, authoritative);
                _lastMode = mode;
                AI.ResetRemoteVisualMotion();
            }

            // A materially different server position is treated as a newly received snapshot.
            if (Vector3.Distance(authoritative, _lastReceivedPosition) >= SnapshotChangeThreshold)
                AppendSnapshot(authoritative);

            var buffered = mode != PresentationMode.RootFollow;
            var target = mode != PresentationMode.RootFollow
                ? BufferedPosition(mode == PresentationMode.JetpackBuffered)
                : root;
            var filterSeconds = buffered
                ? RenderFilterSeconds
                : SpecialStateFollowSeconds;
            // Frame-rate independent smoothing: at 60 fps with 0.035s, alpha = 1 -
            // e^(-0.0167/0.035) ≈ 0.38 of the remaining gap per frame.
            var alpha = 1f - Mathf.Exp(-deltaTime / filterSeconds);
            var position = Vector3.LerpUnclamped(_lastRenderedPosition, target, alpha);
            var previousPosition = _lastRenderedPosition;

            // Only this visual transform is written; RaptorAI continues to own movement.
            transform.position = position;
            _lastRenderedPosition = position;

            var targetRotation = AI.transform.rotation * _baseVisualLocalRotation;
            // A turn of more than 125 degrees is applied at once instead of being swept through
            // slowly.
            if (Quaternion.Angle(_lastRenderedRotation, targetRotation) > 125f)
            {
                _lastRenderedRotation = targetRotation;
            }
            else
            {
                var turnSeconds = flight ? FlightVisualTurnSeconds : VisualTurnSeconds;
                var turnAlpha = 1f - Mathf.Exp(-deltaTime / turnSeconds);
                _lastRenderedRotation = Quaternion.Slerp(_lastRenderedRotation, targetRotation, turnAlpha);
            }
            transform.rotation = _lastRenderedRotation;
            // The horizontal distance moved this frame, not divided by time. deltaTime is passed
            // alongside it.
            var renderedSpeed = new Vector2(
                position.x - previousPosition.x,
                position.z - previousPosition.z).magnitude;
            // Flight shows the jetpack animation instead of reporting a walking speed.
            if (flight)
                AI.PresentRemoteJetpackAnimation();
            else
                AI.PresentRemoteVisualMotion(renderedSpeed, deltaTime);

            // Logged once for each component instance.
            if (!_logged)
            {
                _logged = true;
                RaptorPlugin.Log.LogInfo(
                    $"[RemoteMotion] Raptor={AI.NetworkObjectId} authoritative "
                    + "snapshot-buffer walking/flight ON; walking delay 0.19s, jetpack "
                    + "delay 0.16s; combat follows gameplay root. No transform or NavMesh writes "
                    + "to enemy root.");
            }
        }
    }
}
