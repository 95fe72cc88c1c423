/*
 * Holds a pending corpse look with an expiry time for each player index from 0 to 255. Expect
 * overwrites the slot, and Cancel and TryConsume set its expiry to zero. TryConsume succeeds only
 * once per Expect, and only while Time.time has not passed the expiry.
 */
using Unity.Netcode;
using UnityEngine;

namespace TootForTat.Haunting
{
    /// <summary>
    /// Who is about to be killed, and with which corpse look, for a limited time.
    /// </summary>
    internal static class KillRegistry
    {
        public struct CorpseLook
        {
            public float size;
            public float length;
        }
        private struct Entry { public float until; public CorpseLook look; }

        /// <summary>
        /// There is one slot per player index, and every method ignores indices outside the array.
        /// </summary>
        private static readonly Entry[] Entries = new Entry[256];

        public static void Expect(int player, CorpseLook look, float seconds)
        {
            if (player < 0 || player >= Entries.Length) return;
            Entries[player] = new Entry { until = Time.time + seconds, look = look };
        }

        /// <summary>The kill came to nothing: drop the expectation.</summary>
        public static void Cancel(int player)
        {
            if (player >= 0 && player < Entries.Length) Entries[player].until = 0f;
        }

        public static bool TryConsume(int player, out CorpseLook look)
        {
            look = default(CorpseLook);
            if (player < 0 || player >= Entries.Length || Time.time > Entries[player].until) return false;
            look = Entries[player].look;
            Entries[player].until = 0f;
            return true;
        }
    }
}
