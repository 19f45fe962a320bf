using System;
using UnityEngine;

namespace MimicMod
{
    internal sealed class MimicBehavior
    {
        /// <summary>
        /// These start far in the past so the first attack or jumpscare is not blocked by a
        /// cooldown.
        /// </summary>
        private float _lastJumpscareAt = -99999f;
        private float _lastAttackAt = -99999f;
        private float _nextDecisionAt;

        public MimicAction Decide(MimicSettings settings, MimicLearning learning, float now, float distanceToPlayer, bool playerLookingAtMimic, bool lineOfSight, bool playerMoving, bool canAttack, bool jumpscareAvailable)
        {
            if (settings == null || !settings.enabled) return MimicAction.Observe;
            if (settings.behaviorMode == MimicBehaviorMode.NonHostile)
            {
                return lineOfSight ? MimicAction.Observe : MimicAction.Investigate;
            }
            // Stamping the time only when a jumpscare fires starts its cooldown.
            if (settings.behaviorMode == MimicBehaviorMode.Jumpscare && jumpscareAvailable && now - _lastJumpscareAt >= settings.jumpscareCooldown && distanceToPlayer < 5.0f && lineOfSight)
            {
                _lastJumpscareAt = now;
                return MimicAction.Jumpscare;
            }
            // Ruthless mode skips the decision timer and always returns Attack or Rush. Within 2.2
            // it returns Attack even while on cooldown, without restamping.
            if (settings.behaviorMode == MimicBehaviorMode.RuthlessAttacker)
            {
                if (settings.attacksEnabled && canAttack && now - _lastAttackAt >= settings.attackCooldown) { _lastAttackAt = now; return MimicAction.Attack; }
                return distanceToPlayer <= 2.2f ? MimicAction.Attack : MimicAction.Rush;
            }
            // Other modes re-decide at random 0.65–1.8 s intervals and Observe in between.
            if (now < _nextDecisionAt) return MimicAction.Observe;
            _nextDecisionAt = now + UnityEngine.Random.Range(.65f, 1.8f);
            if (settings.attacksEnabled && canAttack && distanceToPlayer < 2.15f && now - _lastAttackAt >= settings.attackCooldown && UnityEngine.Random.value < .25f)
            {
                _lastAttackAt = now; return MimicAction.Attack;
            }
            if (playerLookingAtMimic && distanceToPlayer > 3f) return MimicAction.TakeCover;
            if (!lineOfSight) return MimicAction.Investigate;
            if (distanceToPlayer > settings.stalkDistance) return UnityEngine.Random.value < settings.rushChance ? MimicAction.Rush : MimicAction.Stalk;
            // Against players whose average pause exceeds 2.5 s, a rush happens at half the rush
            // chance.
            if (learning != null && learning.AveragePause() > 2.5f && UnityEngine.Random.value < settings.rushChance * .5f) return MimicAction.Rush;
            return playerMoving ? MimicAction.Stalk : (UnityEngine.Random.value < .35f ? MimicAction.TakeCover : MimicAction.Observe);
        }
    }
}
