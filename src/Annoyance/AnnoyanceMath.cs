/*
 * Stateless, so these can be called from anywhere without ordering concerns.
 */
using System;

namespace TootForTat.Annoyance
{
    /// <summary>
    /// Pure functions behind the annoyance scaling: how much a honk adds to the player's score depending on how many listen, how punishments push the threshold down, the passive decay, and the share of the score a punishment keeps.
    /// </summary>
    public static class AnnoyanceMath
    {
        /// <summary>The points multiplier from listener count: with nobody listening honks count for nothing, every extra listener adds linearly, capped.</summary>
        public static float ListenerMultiplier(int listeners, float extraPerListener, float max)
        {
            // Example: 3 listeners, extraPerListener 0.5 and max 3 give min(1 + 0.5 × 2, 3) = 2.
            if (listeners <= 0) return 0f;
            // A max below 1 is raised to 1, so a single listener always counts fully.
            return Math.Min(1f + extraPerListener * (listeners - 1), Math.Max(1f, max));
        }

        /// <summary>Points one honk adds to its player's score, given the item's weight and how many players are within listening distance.</summary>
        public static float HonkPoints(float itemWeight, int listeners, float extraPerListener, float max) =>
            itemWeight * ListenerMultiplier(listeners, extraPerListener, max);

        /// <summary>The threshold after a number of punishments; each one cuts it by the given share.</summary>
        public static float EffectiveThreshold(float threshold, float reductionPerPunishment, int punishments)
        {
            // Clamped to [0, 0.95], so the threshold never reaches zero. Example: 100 with 0.2
            // after 2 punishments gives 100 × 0.8² = 64.
            float share = Math.Max(0f, Math.Min(0.95f, reductionPerPunishment));
            // A negative punishment count is treated as zero.
            return threshold * (float)Math.Pow(1f - share, Math.Max(0, punishments));
        }

        /// <summary>The player's score after passive decay for some time that passed.</summary>
        public static float PassiveDecay(float score, float perMinute, float deltaSeconds) =>
            Math.Max(0f, score - perMinute * deltaSeconds / 60f);

        /// <summary>The score left after a punishment that keeps the given share of it.</summary>
        public static float KeepFactor(float score, float factor) =>
            Math.Max(0f, score * Math.Max(0f, Math.Min(1f, factor)));
    }
}
