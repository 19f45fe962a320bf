using System;

namespace MimicMod
{
    [Serializable]
    public sealed class MimicSettings
    {
        public int version = 1;
        /// <summary>
        /// False by default, so Decide returns Observe until this is enabled.
        /// </summary>
        public bool enabled;
        public bool stalkingEnabled = true;
        public bool attacksEnabled = true;
        /// <summary>
        /// Defaults to the first enum value, AdaptiveStalker.
        /// </summary>
        public MimicBehaviorMode behaviorMode;
        public bool learningEnabled = true;
        public bool ttsEnabled;
        public float ttsPitch = 0.75f;
        public float ttsFrequency = 0.4f;
        public bool visualGlitchesEnabled = false;
        public bool selfAwareEnabled = false;
        public float selfAwareMemorySeconds = 7f;
        public float selfAwareDistance = 20f;
        public float selfAwareLookDot = .84f;
        public bool pathfindingEnabled = true;
        public float pathRefreshInterval = .8f;
        public float obstacleClearance = 1.4f;
        public float waypointReachDistance = 1.1f;
        public float stalkDistance = 7f;
        public float rushChance = .22f;
        public float attackCooldown = 4f;
        public float jumpscareCooldown = 30f;

        /// <summary>
        /// Forces each tunable into its range, e.g. a rushChance of 1.5 becomes 1 and a
        /// stalkDistance of 0 becomes 2.
        /// These ranges match the menu step limits in Mod; values loaded from a file pass through
        /// here before use.
        /// </summary>
        public void ClampValues()
        {
            ttsPitch = Clamp(ttsPitch, 0.5f, 1.5f);
            ttsFrequency = Clamp(ttsFrequency, 0f, 1f);
            stalkDistance = Clamp(stalkDistance, 2f, 25f);
            rushChance = Clamp(rushChance, 0f, 1f);
            attackCooldown = Clamp(attackCooldown, .5f, 60f);
            jumpscareCooldown = Clamp(jumpscareCooldown, 1f, 300f);
            pathRefreshInterval = Clamp(pathRefreshInterval, .25f, 3f);
            // This range equals the clamp the pathfinder applies to clearance.
            obstacleClearance = Clamp(obstacleClearance, .65f, 3.5f);
            waypointReachDistance = Clamp(waypointReachDistance, .5f, 2.5f);
            selfAwareMemorySeconds = Clamp(selfAwareMemorySeconds, 1f, 30f);
            selfAwareDistance = Clamp(selfAwareDistance, 5f, 35f);
            selfAwareLookDot = Clamp(selfAwareLookDot, .5f, .98f);
        }
        private static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    }
}
