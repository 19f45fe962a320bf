using System;
using System.Collections.Generic;
using UnityEngine;

namespace MimicMod
{
    [Serializable]
    public sealed class MimicLearning
    {
        public int version = 1;
        public int sessions;
        public List<float> movementGaps = new();
        public List<float> walkingBursts = new();
        public List<float> pauses = new();
        public List<float> turns = new();
        public List<float> directionChanges = new();
        public List<string> observations = new();

        [NonSerialized] private Vector3 _lastPosition;
        [NonSerialized] private Vector3 _lastForward;
        [NonSerialized] private float _lastSampleAt;
        [NonSerialized] private float _lastMovingAt;
        [NonSerialized] private bool _initialized;
        [NonSerialized] private bool _wasMoving;

        /// <summary>
        /// The non-serialized state is reset so the next Observe starts a fresh baseline rather
        /// than diffing against the last session.
        /// Starts a new session. Clearing _initialized makes the next Observe record only a
        /// baseline, so the time between sessions is never counted as a gap.
        /// </summary>
        public void BeginSession()
        {
            sessions++;
            _initialized = false;
        }

        /// <summary>
        /// The first call after BeginSession only stores a baseline, so a teleport between sessions
        /// is not counted as movement.
        /// </summary>
        public void Observe(Vector3 position, Vector3 forward, float now)
        {
            if (!_initialized)
            {
                _lastPosition = position;
                _lastForward = forward;
                _lastSampleAt = now;
                _lastMovingAt = now;
                _initialized = true;
                return;
            }

            // The gap is clamped to 0..5 s, so a long stall (alt-tab, loading) counts as at most 5
            // s and a clock that went backwards counts as zero.
            // A stall counts as at most 5 s. Samples under 1 ms are skipped without moving
            // _lastSampleAt, so the next call measures from the older sample.
            var delta = Mathf.Clamp(now - _lastSampleAt, 0f, 5f);
            // Two samples in the same instant would divide by near zero below, so they are skipped
            // without updating the stored state.
            if (delta <= 0.001f) return;

            var distance = Vector3.Distance(position, _lastPosition);
            var speed = distance / delta;
            // Above 0.12 units per second counts as moving; at 0.05 s per sample that means moving
            // at least 0.006 units between samples.
            var isMoving = speed > 0.12f;

            Add(movementGaps, delta);
            if (isMoving) Add(walkingBursts, speed);

            if (isMoving && !_wasMoving)
            {
                // A pause is recorded when movement resumes. _lastMovingAt still holds the last
                // moving sample, so its length is the whole stop.
                Add(pauses, Mathf.Max(0f, now - _lastMovingAt));
                Add(observations, "pause:" + (now - _lastMovingAt).ToString("F2"));
                _lastMovingAt = now;
                Add(observations, "move-start:" + now.ToString("F2"));
            }

            var turn = Vector3.Angle(_lastForward, forward);
            if (turn >= 12f) Add(turns, turn);

            var movementDelta = position - _lastPosition;
            if (movementDelta.sqrMagnitude > 0.02f && isMoving)
            {
                var dot = Vector3.Dot(movementDelta.normalized, forward);
                // A movement at more than about 96 degrees from the facing direction (dot below
                // -0.1) counts as backing up or strafing away, and is recorded with this sample's
                // turn angle.
                // Counts as a direction change only when moving backward relative to facing (dot below
                // -0.1). The value stored is the turn angle.
                if (dot < -0.1f) Add(directionChanges, turn);
            }

            // This runs after the pause check above, so that check still sees the time of the
            // previous moving sample.
            if (isMoving) _lastMovingAt = now;
            _wasMoving = isMoving;
            _lastPosition = position;
            _lastForward = forward;
            _lastSampleAt = now;
        }

        public float AverageSpeed() => Average(walkingBursts);
        public float AveragePause() => Average(pauses);
        public float AverageTurn() => Average(turns);

        /// <summary>
        /// Each list keeps a rolling window: once it goes past max, the oldest entry is dropped, so
        /// the saved file stays bounded.
        /// Rolling window: the oldest entry is dropped once the count exceeds max, e.g. the 81st
        /// float evicts the first.
        /// </summary>
        private static void Add(List<float> list, float value, int max = 80)
        {
            list.Add(value);
            if (list.Count > max) list.RemoveAt(0);
        }

        private static void Add(List<string> list, string value, int max = 150)
        {
            list.Add(value);
            if (list.Count > max) list.RemoveAt(0);
        }

        private static float Average(List<float> list)
        {
            // Empty or missing history averages to 0 rather than NaN.
            if (list == null || list.Count == 0) return 0f;
            var total = 0f;
            foreach (var value in list) total += value;
            return total / list.Count;
        }
    }
}
