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

            if (_wasMoving && !isMoving)
            {
                // _lastMovingAt is refreshed on every moving sample, so this length runs from the
                // last moving sample and is not the full walk length.
                Add(pauses, Mathf.Max(0f, now - _lastMovingAt));
                Add(observations, "pause:" + (now - _lastMovingAt).ToString("F2"));
            }

            if (isMoving && !_wasMoving)
            {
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

    [Serializable]
    public sealed class MimicSettings
    {
        public int version = 1;
        public MimicBehaviorMode behaviorMode = MimicBehaviorMode.AdaptiveStalker;
        public bool enabled;
        public bool stalkingEnabled = true;
        public bool attacksEnabled = true;
        public bool visualGlitchesEnabled;
        public bool ttsEnabled;
        public bool learningEnabled = true;
        public bool selfAwareEnabled;
        public float ttsPitch = 0.75f;
        public float ttsFrequency = 0.4f;
        public float stalkDistance = 7f;
        public float rushChance = 0.22f;
        public float attackCooldown = 4f;
        public float jumpscareCooldown = 30f;

        /// <summary>
        /// These ranges match the menu step limits in Mod; values loaded from a file pass through
        /// here before use.
        /// </summary>
        public void ClampValues()
        {
            ttsPitch = Clamp(ttsPitch, 0.5f, 1.5f);
            ttsFrequency = Clamp(ttsFrequency, 0f, 1f);
            stalkDistance = Clamp(stalkDistance, 2f, 25f);
            rushChance = Clamp(rushChance, 0f, 1f);
            attackCooldown = Clamp(attackCooldown, 0.5f, 60f);
            jumpscareCooldown = Clamp(jumpscareCooldown, 1f, 300f);
        }

        private static float Clamp(float v, float min, float max) => v < min ? min : (v > max ? max : v);
    }
}
