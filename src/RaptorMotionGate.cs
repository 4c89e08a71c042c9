using System;
using Unity.Netcode;
using Unity.Collections;
using UnityEngine;

namespace LethalRaptor
{
    /// <summary>
    /// Translation-only state gate for locomotion animation. Speed is per-frame delta
    /// over deltaTime, low-pass filtered. Hysteresis: the filter must rise to 0.23 to
    /// start, and hold below 0.12 for at least 0.16 s to stop, which suppresses the
    /// jitter close to the threshold.
    /// </summary>
    internal sealed class RaptorMotionGate
    {
        private float _filteredSpeed;
        private float _timeBelowStop;

        internal bool IsMoving { get; private set; }
        internal float FilteredSpeed => _filteredSpeed;

        internal bool Sample(float travelled, float deltaSeconds)
        {
            // A zero or NaN step leaves the state unchanged.
            if (deltaSeconds <= 0f || float.IsNaN(deltaSeconds)) return IsMoving;
            // A hitch or teleport must never retain a fake running estimate.
            if (deltaSeconds > .5f) { _filteredSpeed = 0f; _timeBelowStop = .16f; IsMoving = false; return false; }

            // Negative travel counts as standing still.
            float speed = Math.Max(0f, travelled) / deltaSeconds;
            const float timeConstant = .16f, startAt = .23f, stopAt = .12f, stopAfter = .16f;
            // The smoothing does not depend on frame rate: alpha is about 0.095 at 0.016 s and
            // about 0.63 at 0.16 s.
            float alpha = 1f - (float)Math.Exp(-deltaSeconds / timeConstant);
            _filteredSpeed += (speed - _filteredSpeed) * alpha;

            if (!IsMoving)
            {
                if (_filteredSpeed >= startAt) { IsMoving = true; _timeBelowStop = 0f; }
            }
            else
            {
                if (_filteredSpeed < stopAt) _timeBelowStop += deltaSeconds;
                else _timeBelowStop = 0f;
                if (_timeBelowStop >= stopAfter) IsMoving = false;
            }
            return IsMoving;
        }
    }
}
