using System;
using System.Collections.Generic;

namespace MimicMod
{
    [Serializable]
    public sealed class MimicEncounterRecord
    {
        public string utc;
        public string eventType;
        public string note;
    }

    /// <summary>
    /// Running counts and a capped history of Mimic events. MimicBehavior reads the counts to bias
    /// rushing.
    /// </summary>
    [Serializable]
    public sealed class MimicEncounters
    {
        public int version = 1;
        public int totalEncounters;
        public int totalRushes;
        public int totalAttacks;
        public int totalJumpscares;
        public string lastEncounterUtc = "";
        public List<MimicEncounterRecord> history = new List<MimicEncounterRecord>();

        /// <summary>
        /// Matches on substrings of the lowercased type, so one event can raise several counters.
        /// For example, "rush_attack" counts both a rush and an attack.
        /// Counters match substrings of the lowercased type, so "rush-attack" increments both
        /// totalRushes and totalAttacks. A null type becomes "event". History keeps the newest 250
        /// records.
        /// </summary>
        public void Record(string eventType, string note = "")
        {
            string type = (eventType ?? "event").Trim().ToLowerInvariant();
            string now = DateTime.UtcNow.ToString("o");
            lastEncounterUtc = now;
            if (type.Contains("encounter")) totalEncounters++;
            if (type.Contains("rush")) totalRushes++;
            if (type.Contains("attack")) totalAttacks++;
            if (type.Contains("jumpscare")) totalJumpscares++;
            history.Add(new MimicEncounterRecord { utc = now, eventType = type, note = note ?? "" });
            // Keeps at most 250 records by dropping the oldest, while the totals keep growing.
            if (history.Count > 250) history.RemoveAt(0);
        }
    }
}
