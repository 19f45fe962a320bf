/*
 * Checks the rule classes directly, without the host loop: Decide's choice in each mode, and how
 * MimicLearning turns observations into gaps, bursts, pauses and turns. It also covers how
 * MimicEncounters counts and trims, the ranges ClampValues enforces, the data manager's fallback
 * and backup, and the pathfinder's detour. A Session is opened only where files, the log or
 * physics boxes are involved.
 */
using System.IO;
using System.Linq;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace MimicMod.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Only the switch and the mode are set; every other setting keeps its default.
        /// </summary>
        private static MimicSettings On(MimicBehaviorMode mode) => new() { enabled = true, behaviorMode = mode };

        /// <summary>
        /// The other Decide arguments are fixed at null, false, false and true. Calls therefore
        /// differ only in time, distance, line of sight, canAttack and encounter history.
        /// </summary>
        private static MimicAction Decide(MimicBehavior behavior, MimicSettings settings, float now, float distance, bool lineOfSight = true,
            bool canAttack = false, MimicEncounters encounters = null)
            => behavior.Decide(settings, null, now, distance, false, lineOfSight, false, canAttack, true, encounters);

        [Fact]
        public void Decide_DisabledAndNonHostileNeverAct()
        {
            // Default settings must count as off, and null settings must give Observe even with
            // every flag true.
            Assert.Equal(MimicAction.Observe, Decide(new MimicBehavior(), new MimicSettings(), 0f, 1f, canAttack: true));
            Assert.Equal(MimicAction.Observe, new MimicBehavior().Decide(null, null, 0f, 1f, true, true, true, true, true));
            Assert.Equal(MimicAction.Observe, Decide(new MimicBehavior(), On(MimicBehaviorMode.NonHostile), 0f, 1f, canAttack: true));
            // Without line of sight, the non-hostile mode must investigate instead of observing.
            Assert.Equal(MimicAction.Investigate, Decide(new MimicBehavior(), On(MimicBehaviorMode.NonHostile), 0f, 1f, lineOfSight: false));
        }

        [Fact]
        public void Decide_JumpscareWaitsForItsCooldown()
        {
            // One behavior object carries the cooldown. Firing at 100 blocks a jumpscare at 129
            // and allows one at 130, so the wait is 30 s and reaching it exactly is enough. A
            // fresh object at 6 m must not fire.
            var behavior = new MimicBehavior();
            var settings = On(MimicBehaviorMode.Jumpscare);
            Assert.Equal(MimicAction.Jumpscare, Decide(behavior, settings, 100f, 3f));
            Assert.NotEqual(MimicAction.Jumpscare, Decide(behavior, settings, 129f, 3f));
            Assert.Equal(MimicAction.Jumpscare, Decide(behavior, settings, 130f, 3f));
            Assert.NotEqual(MimicAction.Jumpscare, Decide(new MimicBehavior(), settings, 0f, 6f));
        }

        [Fact]
        public void Decide_RuthlessAttacksOnCooldownAndRushesFromAfar()
        {
            var behavior = new MimicBehavior();
            var settings = On(MimicBehaviorMode.RuthlessAttacker);
            // The same behavior must attack at 2 m, rush at 8 m one second later, and attack again
            // at 2 m in that same second. With attacks off, 2 m gives only Observe.
            Assert.Equal(MimicAction.Attack, Decide(behavior, settings, 10f, 2f, canAttack: true));
            Assert.Equal(MimicAction.Rush, Decide(behavior, settings, 11f, 8f, canAttack: true));
            Assert.Equal(MimicAction.Attack, Decide(behavior, settings, 11f, 2f, canAttack: true));
            settings.attacksEnabled = false;
            Assert.Equal(MimicAction.Observe, Decide(behavior, settings, 20f, 2f, canAttack: true));
        }

        [Fact]
        public void Decide_PastRushesAndAttacksRaiseTheRushChance()
        {
            // Sixty decisions are made 2 s apart at 10 m with rushChance 0.75. Without history at
            // least one must be Stalk. With a history of three encounters, three rushes and three
            // attacks, every one must be Rush.
            var settings = On(MimicBehaviorMode.AdaptiveStalker);
            settings.rushChance = .75f;
            var history = new MimicEncounters { totalEncounters = 3, totalRushes = 3, totalAttacks = 3 };
            var plain = new MimicBehavior();
            var biased = new MimicBehavior();
            var withoutBias = Enumerable.Range(0, 60).Select(i => Decide(plain, settings, i * 2f, 10f)).ToList();
            var withBias = Enumerable.Range(0, 60).Select(i => Decide(biased, settings, i * 2f, 10f, encounters: history)).ToList();
            Assert.Contains(MimicAction.Stalk, withoutBias);
            Assert.All(withBias, action => Assert.Equal(MimicAction.Rush, action));
        }

        [Fact]
        public void Observe_KeepsABaselineClampsGapsAndFindsMovesPausesAndTurns()
        {
            var learning = new MimicLearning();
            var ahead = Direction(0f);
            // The first observation only sets a baseline. The second, 100 s later, records a gap
            // clamped to 5 s.
            learning.BeginSession();
            learning.Observe(new Vector3(50f, 0f, 0f), ahead, 0f);
            Assert.Empty(learning.movementGaps);

            learning.Observe(new Vector3(50f, 0f, 0f), ahead, 100f);
            Assert.Equal(5f, learning.movementGaps.Single());
            // A 0.05 m step is too small to start a walk. The 2 m move at 102 s starts one, which
            // is recorded as a burst once the player is still at 105 s.
            learning.Observe(new Vector3(50.05f, 0f, 0f), ahead, 101f);
            Assert.Empty(learning.walkingBursts);

            learning.Observe(new Vector3(52f, 0f, 0f), ahead, 102f);
            learning.Observe(new Vector3(52f, 0f, 0f), ahead, 105f);
            Assert.Single(learning.walkingBursts);

            // Turns are measured from the previously observed facing. The change from 0° to 11°
            // stays below the threshold, and 11° to 24° records 13°.
            learning.Observe(new Vector3(52f, 0f, 0f), Direction(11f), 106f);
            Assert.Empty(learning.turns);
            learning.Observe(new Vector3(52f, 0f, 0f), Direction(24f), 107f);
            Assert.Equal(13f, learning.turns.Single(), 2);
            // Moving again at 108 s records the 6 s of stillness since 102 s as a pause.
            learning.Observe(new Vector3(54f, 0f, 0f), Direction(24f), 108f);
            Assert.Equal(6f, learning.pauses.Last(), 3);

            // The gaps so far are 5, 1, 1, 3, 1, 1 and 1, seven in all. After BeginSession the
            // observation at 500 s sets a new baseline and adds none.
            learning.BeginSession();
            learning.Observe(new Vector3(), ahead, 500f);
            Assert.Equal(7, learning.movementGaps.Count);
        }

        [Fact]
        public void Observe_KeepsARollingWindowOf80()
        {
            var learning = new MimicLearning();
            float now = 0f;
            learning.Observe(new Vector3(), Direction(0f), now);
            // After the baseline come 20 gaps of 0.5 s and 80 of 1 s. Only the newest 80 remain,
            // all of them 1 s.
            for (int i = 0; i < 100; i++) learning.Observe(new Vector3(), Direction(0f), now += i < 20 ? 0.5f : 1f);
            Assert.Equal(80, learning.movementGaps.Count);
            Assert.All(learning.movementGaps, gap => Assert.Equal(1f, gap, 3));
        }

        /// <summary>
        /// Gives a horizontal unit vector turned the given degrees from +z toward +x: 0 gives (0,
        /// 0, 1) and 90 gives (1, 0, 0).
        /// </summary>
        private static Vector3 Direction(float degrees) => new(System.MathF.Sin(degrees * System.MathF.PI / 180f), 0f, System.MathF.Cos(degrees * System.MathF.PI / 180f));

        [Fact]
        public void Record_CountsBySubstringAndKeepsTheNewest250()
        {
            var encounters = new MimicEncounters();
            // Event types are trimmed, lowercased and counted by substring, so " Rush-Attack "
            // adds one rush and one attack. A null type is kept as "event" and counts nothing.
            encounters.Record(" Rush-Attack ");
            encounters.Record(null);
            encounters.Record("encounter", "first");
            Assert.Equal((1, 1, 1, 0), (encounters.totalRushes, encounters.totalAttacks, encounters.totalEncounters, encounters.totalJumpscares));
            Assert.Equal(new[] { "rush-attack", "event", "encounter" }, encounters.history.Select(h => h.eventType));

            // The 3 + 300 entries exceed 250, so the 53 oldest go: the three early ones and #0 to
            // #49, which leaves #50 first. The totals are not trimmed.
            for (int i = 0; i < 300; i++) encounters.Record("jumpscare", "#" + i);
            Assert.Equal(250, encounters.history.Count);
            Assert.Equal("#50", encounters.history[0].note);
            Assert.Equal(300, encounters.totalJumpscares);
        }

        [Fact]
        public void ClampValues_BringsEveryTunableIntoRange()
        {
            // Each low and high pair marks a range, listed in the order of Values: stalkDistance
            // 2–25, rushChance 0–1, attackCooldown 0.5–60, jumpscareCooldown 1–300, ttsPitch
            // 0.5–1.5, ttsFrequency 0–1, pathRefreshInterval 0.25–3, obstacleClearance 0.65–3.5,
            // waypointReachDistance 0.5–2.5, selfAwareMemorySeconds 1–30, selfAwareDistance 5–35
            // and selfAwareLookDot 0.5–0.98.
            var low = new MimicSettings { stalkDistance = 0f, rushChance = -1f, attackCooldown = 0f, jumpscareCooldown = 0f, ttsPitch = 0f, ttsFrequency = -1f,
                pathRefreshInterval = 0f, obstacleClearance = 0f, waypointReachDistance = 0f, selfAwareMemorySeconds = 0f, selfAwareDistance = 0f, selfAwareLookDot = 0f };
            low.ClampValues();
            Assert.Equal(new[] { 2f, 0f, .5f, 1f, .5f, 0f, .25f, .65f, .5f, 1f, 5f, .5f }, Values(low));

            var high = new MimicSettings { stalkDistance = 99f, rushChance = 2f, attackCooldown = 99f, jumpscareCooldown = 999f, ttsPitch = 9f, ttsFrequency = 9f,
                pathRefreshInterval = 9f, obstacleClearance = 9f, waypointReachDistance = 9f, selfAwareMemorySeconds = 99f, selfAwareDistance = 99f, selfAwareLookDot = 1f };
            high.ClampValues();
            Assert.Equal(new[] { 25f, 1f, 60f, 300f, 1.5f, 1f, 3f, 3.5f, 2.5f, 30f, 35f, .98f }, Values(high));
        }

        private static float[] Values(MimicSettings s) => new[] { s.stalkDistance, s.rushChance, s.attackCooldown, s.jumpscareCooldown, s.ttsPitch, s.ttsFrequency,
            s.pathRefreshInterval, s.obstacleClearance, s.waypointReachDistance, s.selfAwareMemorySeconds, s.selfAwareDistance, s.selfAwareLookDot };

        [Fact]
        public void DataManager_FallsBackOnABadFileAndKeepsTheLastVersionAsBak()
        {
            using var s = new Session();
            // The manager is built directly with a logger named "test" and the Session's
            // directory, and Load is then called over a malformed settings file.
            var data = new MimicDataManager(new MelonLogger.Instance("test"), s.Directory);
            Directory.CreateDirectory(data.DirectoryPath);
            File.WriteAllText(Path.Combine(data.DirectoryPath, "MimicSettings.json"), "[1, 2");
            data.Load();
            // The bad file must fall back to defaults, where stalkDistance is 7.
            Assert.Equal(7f, data.Settings.stalkDistance);
            Assert.Contains("Could not load MimicSettings.json", s.Log);

            data.Settings.stalkDistance = 12f;
            // SaveAll must write the new value and keep the settings as last saved, with 7, in
            // MimicSettings.json.bak.
            data.SaveAll();
            Assert.Contains("\"stalkDistance\": 12", File.ReadAllText(Path.Combine(data.DirectoryPath, "MimicSettings.json")));
            Assert.Contains("\"stalkDistance\": 7", File.ReadAllText(Path.Combine(data.DirectoryPath, "MimicSettings.json.bak")));
        }

        [Fact]
        public void Pathfinder_GoesAroundABoxAndNotWhereNothingIsInTheWay()
        {
            using var s = new Session();
            var start = new Vector3(0f, 0f, 3f);
            var target = new Vector3(0f, 0f, -8f);
            // With no boxes in the way, no waypoint is needed: the call returns false and hands
            // back the target itself.
            Assert.False(MimicPathfinder.TryFindWaypoint(start, target, 1.4f, out var direct));
            Assert.Equal(target, direct);

            Physics.AddBox(new Vector3(0f, 1.5f, 0f), new Vector3(2f, 3f, 0.5f));
            Assert.True(MimicPathfinder.TryFindWaypoint(start, target, 1.4f, out var waypoint));
            Assert.True(System.MathF.Abs(waypoint.x) > 1f);
            Assert.False(Blocked(start + Vector3.up, waypoint + Vector3.up));
            Assert.False(Blocked(waypoint + Vector3.up, target + Vector3.up));
        }

        /// <summary>
        /// Limits the ray to the segment's length, so boxes past its end do not count.
        /// </summary>
        private static bool Blocked(Vector3 from, Vector3 to)
            => Physics.Raycast(from, to - from, out _, (to - from).magnitude, ~0, QueryTriggerInteraction.Ignore);
    }
}
