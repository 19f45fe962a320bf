/*
 * Picks one MimicAction per call from the settings, the learned player habits and the encounter
 * totals, testing modes and conditions in a fixed priority order. One instance keeps the last
 * attack and jumpscare times and the next free decision time, so it should be reused and given a
 * steadily rising `now`. NonHostile and RuthlessAttacker return early. Jumpscare mode falls
 * through to the shared randomized branch whenever a jumpscare is not ready.
 */
using System;
using UnityEngine;

namespace MimicMod
{
    internal sealed class MimicBehavior
    {
        /// <summary>
        /// A large negative start value makes the first cooldown check pass immediately.
        /// These start far in the past so the first attack or jumpscare is not blocked by a
        /// cooldown.
        /// </summary>
        private float _lastJumpscareAt = -99999f;
        private float _lastAttackAt = -99999f;
        /// <summary>
        /// Starts at 0, so the throttled branch first decides once `now` reaches 0.
        /// </summary>
        private float _nextDecisionAt;

        public MimicAction Decide(MimicSettings settings, MimicLearning learning, float now,
            float distanceToPlayer, bool playerLookingAtMimic, bool lineOfSight, bool playerMoving,
            bool canAttack, bool jumpscareAvailable, MimicEncounters encounters = null)
        {
            if (settings == null || !settings.enabled)
                return MimicAction.Observe;
            if (settings.behaviorMode == MimicBehaviorMode.NonHostile)
            {
                if (!lineOfSight) return MimicAction.Investigate;
                return MimicAction.Observe;
            }
            float rushBias = settings.rushChance;
            // Needs at least three recorded encounters. Example: 10 encounters, 5 rushes and 2
            // attacks give 0.85+0.175+0.03=1.055, so a rushChance of 0.22 becomes about 0.232.
            if (encounters != null && encounters.totalEncounters >= 3)
            {
                float rushRate = (float)encounters.totalRushes / Math.Max(1, encounters.totalEncounters);
                float attackRate = (float)encounters.totalAttacks / Math.Max(1, encounters.totalEncounters);
                float bias = Mathf.Clamp(0.85f + rushRate * 0.35f + attackRate * 0.15f, 0.75f, 1.5f);
                rushBias = Mathf.Clamp01(rushBias * bias);
            }

            if (settings.behaviorMode == MimicBehaviorMode.Jumpscare && jumpscareAvailable
                && now - _lastJumpscareAt >= settings.jumpscareCooldown && distanceToPlayer < 5f && lineOfSight)
            {
                _lastJumpscareAt = now;
                return MimicAction.Jumpscare;
            }

            // Skips the decision throttle. Within 2.2 units it returns Attack, or Observe when
            // attacks are off, even while the cooldown is still running.
            if (settings.behaviorMode == MimicBehaviorMode.RuthlessAttacker)
            {
                if (settings.attacksEnabled && canAttack && now - _lastAttackAt >= settings.attackCooldown)
                {
                    _lastAttackAt = now;
                    return MimicAction.Attack;
                }
                if (distanceToPlayer > 2.2f) return MimicAction.Rush;
                return settings.attacksEnabled ? MimicAction.Attack : MimicAction.Observe;
            }

            // Between throttled decisions the mimic only observes, and the next decision comes
            // 0.65 to 1.8 seconds later.
            if (now < _nextDecisionAt)
                return MimicAction.Observe;

            _nextDecisionAt = now + UnityEngine.Random.Range(0.65f, 1.8f);

            // Even when every condition holds, the attack fires on only a quarter of decisions.
            if (settings.attacksEnabled && canAttack && distanceToPlayer < MimicAI.AttackRange &&
                now - _lastAttackAt >= settings.attackCooldown && UnityEngine.Random.value < 0.25f)
            {
                _lastAttackAt = now;
                return MimicAction.Attack;
            }

            if (playerLookingAtMimic && distanceToPlayer > 3f)
                return MimicAction.TakeCover;

            // A player whose learned average turn is above 35 sends the mimic to cover 20% of the
            // time.
            if (lineOfSight && distanceToPlayer > 3f && learning != null && learning.AverageTurn() > 35f && UnityEngine.Random.value < 0.2f)
                return MimicAction.TakeCover;

            if (!lineOfSight)
                return MimicAction.Investigate;

            // Beyond stalkDistance, rushBias is the chance of Rush over Stalk.
            if (distanceToPlayer > settings.stalkDistance)
                return UnityEngine.Random.value < rushBias ? MimicAction.Rush : MimicAction.Stalk;

            // Long learned pauses allow a rush at half the bias, even at close range.
            if (learning != null && learning.AveragePause() > 2.5f && UnityEngine.Random.value < rushBias * 0.5f)
                return MimicAction.Rush;

            return playerMoving ? MimicAction.Stalk : (UnityEngine.Random.value < 0.35f ? MimicAction.TakeCover : MimicAction.Observe);
        }
    }
}
