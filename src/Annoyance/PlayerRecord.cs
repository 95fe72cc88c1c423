/*
 * Holds the per-player state that the annoyance logic changes, plus the root object that is stored
 * as JSON.
 */
using System;
using System.Collections.Generic;

namespace TootForTat.Annoyance
{
    /// <summary>One player's annoyance state, saved with the save file.</summary>
    [Serializable]
    public class PlayerRecord
    {
        public string key;                 // "steam:<id>" or "name:<username>"
        public string displayName;         // last seen name, for the debug command
        public float score;                // current annoyance points since the last clean slate
        public bool marked;                // marked for the final trumpet
        public bool doomed;                // past the kill threshold
        public int hauntsSinceMarked;      // haunts since the mark, saved with the rest
        public int punishments;            // full completed cycles, used to lower the mark threshold

        /// <summary>
        /// These runtime-only times come from Time.time and are left out of the save, since that
        /// clock restarts every session.
        /// </summary>
        [NonSerialized] public float lastCountedHonkTime = float.NegativeInfinity;
        [NonSerialized] public float markedAtTime = float.NegativeInfinity;
        [NonSerialized] public float lastHauntTime = float.NegativeInfinity;
        [NonSerialized] public float nextHauntTime = float.NegativeInfinity;
    }

    /// <summary>
    /// Root of the stored JSON. players holds every record, including any with an empty key.
    /// </summary>
    [Serializable]
    public class SaveData
    {
        public int version = 1;
        public List<PlayerRecord> players = new List<PlayerRecord>();
    }
}
