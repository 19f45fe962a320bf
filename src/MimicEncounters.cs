using System;
using System.Collections.Generic;

namespace MimicMod
{
    [Serializable]
    public sealed class MimicEncounterRecord { public string utc; public string eventType; public string note; }
    [Serializable]
    public sealed class MimicEncounters
    {
        public int version = 1;
        public int totalEncounters, totalRushes, totalAttacks, totalJumpscares;
        public string lastEncounterUtc = "";
        public List<MimicEncounterRecord> history = new();
        /// <summary>
        /// Counters match substrings of the lowercased type, so "rush-attack" increments both
        /// totalRushes and totalAttacks. A null type becomes "event". History keeps the newest 250
        /// records.
        /// </summary>
        public void Record(string eventType, string note = "")
        {
            string type = (eventType ?? "event").Trim().ToLowerInvariant(); string utc = DateTime.UtcNow.ToString("o"); lastEncounterUtc = utc;
            if (type.Contains("encounter")) totalEncounters++;
            if (type.Contains("rush")) totalRushes++;
            if (type.Contains("attack")) totalAttacks++;
            if (type.Contains("jumpscare")) totalJumpscares++;
            history.Add(new MimicEncounterRecord { utc = utc, eventType = type, note = note ?? "" });
            if (history.Count > 250) history.RemoveAt(0);
        }
    }
}
