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
        public List<float> movementGaps = new(), walkingBursts = new(), pauses = new(), turns = new(), directionChanges = new();
        public List<string> observations = new();
        [NonSerialized] private Vector3 _lastPosition, _lastForward;
        [NonSerialized] private float _lastSampleAt, _lastMovingAt;
        [NonSerialized] private bool _initialized, _wasMoving;
        /// <summary>
        /// Starts a new session. Clearing _initialized makes the next Observe record only a
        /// baseline, so the time between sessions is never counted as a gap.
        /// </summary>
        public void BeginSession()
        {
            sessions++;
            _initialized = false;
        }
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
            // A stall counts as at most 5 s. Samples under 1 ms are skipped without moving
            // _lastSampleAt, so the next call measures from the older sample.
            float dt = Mathf.Clamp(now - _lastSampleAt, 0f, 5f);
            if (dt <= .001f) return;
            float speed = Vector3.Distance(position, _lastPosition) / dt;
            bool moving = speed > .12f;
            Add(movementGaps, dt, 80);
            if (moving) Add(walkingBursts, speed, 80);
            if (_wasMoving && !moving)
            {
                // _lastMovingAt is refreshed on every moving sample. A pause is therefore the time
                // since the last moving sample, not since movement began.
                Add(pauses, Mathf.Max(0f, now - _lastMovingAt), 80);
                Add(observations, "pause:" + (now - _lastMovingAt).ToString("F2"), 150);
            }
            if (moving && !_wasMoving)
            {
                _lastMovingAt = now;
                Add(observations, "move-start:" + now.ToString("F2"), 150);
            }
            float turn = Vector3.Angle(_lastForward, forward);
            if (turn >= 12f) Add(turns, turn, 80);
            var moveDir = position - _lastPosition;
            // Counts as a direction change only when moving backward relative to facing (dot below
            // -0.1). The value stored is the turn angle.
            if (moveDir.sqrMagnitude > .02f && moving && Vector3.Dot(moveDir.normalized, forward) < -.1f) Add(directionChanges, turn, 80);
            if (moving) _lastMovingAt = now;
            _wasMoving = moving;
            _lastPosition = position;
            _lastForward = forward;
            _lastSampleAt = now;
        }
        public float AverageSpeed() => Average(walkingBursts);
        public float AveragePause() => Average(pauses);
        public float AverageTurn() => Average(turns);
        /// <summary>
        /// Rolling window: the oldest entry is dropped once the count exceeds max, e.g. the 81st
        /// float evicts the first.
        /// </summary>
        private static void Add(List<float> list, float value, int max) { list.Add(value); if (list.Count > max) list.RemoveAt(0); }
        private static void Add(List<string> list, string value, int max) { list.Add(value); if (list.Count > max) list.RemoveAt(0); }
        private static float Average(List<float> list) { if (list == null || list.Count == 0) return 0f; float s = 0; foreach (float v in list) s += v; return s / list.Count; }
    }
    public enum MimicBehaviorMode
    {
        NonHostile,
        WatchAndFollow,
        Jumpscare,
        RuthlessAttacker
    }
}
