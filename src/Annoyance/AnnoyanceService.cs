/*
 * Holds one PlayerRecord per player and updates it as honks, round ends, deaths and time pass. A
 * honk is weighed, rate-limited and scaled by the number of living players nearby, then goes
 * through AddScore, which escalates to Mark and then Doom as the score crosses two thresholds. The
 * lookup dictionary shares its record objects with the SaveData list, so every change lands in the
 * saved data. Other code learns of changes through the three events, and within this class only
 * CompletePunishment clears a mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace TootForTat.Annoyance
{
    /// <summary>
    /// Keeps the annoyance scores, notices when a player honks near other players,
    /// and decides when marks, dooms and punishments complete.
    /// </summary>
    internal sealed class AnnoyanceService
    {
        /// <summary>
        /// The players list in this object is what gets saved, so new records must be added here as
        /// well as to the dictionary.
        /// </summary>
        private readonly SaveData _data;
        /// <summary>
        /// Indexes by player key the same record objects held in _data.players, so a lookup and the
        /// saved list always agree.
        /// </summary>
        private readonly Dictionary<string, PlayerRecord> _byKey = new Dictionary<string, PlayerRecord>();

        public AnnoyanceService(SaveData data)
        {
            // A null argument gets an empty SaveData, so there is always a list to add to.
            _data = data ?? new SaveData();
            // Records with an empty key stay in the list but are never indexed. With duplicate
            // keys, the later record wins the index.
            foreach (PlayerRecord record in _data.players.Where(r => !string.IsNullOrEmpty(r.key)))
            {
                _byKey[record.key] = record;
            }
        }

        public SaveData Data => _data;

        public IEnumerable<PlayerRecord> Records => _data.players;

        private static PluginConfig Cfg => Plugin.Cfg;

        // --------------------------------------------------------------------- keys and records

        public static string KeyFor(PlayerControllerB player)
            => player.playerSteamId != 0UL ? "steam:" + player.playerSteamId : "name:" + player.playerUsername;

        /// <summary>
        /// Looks a player up by KeyFor, which gives "steam:&lt;id&gt;" when the Steam id is
        /// non-zero and "name:&lt;username&gt;" otherwise. An unknown key creates a record and
        /// appends it to the saved list, so even a lookup makes a player persistent.
        /// </summary>
        public PlayerRecord Get(PlayerControllerB player)
        {
            string key = KeyFor(player);
            if (!_byKey.TryGetValue(key, out PlayerRecord record))
            {
                record = new PlayerRecord { key = key };
                _byKey[key] = record;
                _data.players.Add(record);
            }
            // Refreshed on every lookup, so Describe shows the latest name even for Steam-keyed
            // records.
            record.displayName = player.playerUsername;
            return record;
        }

        public float ThresholdFor(PlayerRecord record)
            => AnnoyanceMath.EffectiveThreshold(Cfg.MarkThreshold.Value, Cfg.ThresholdReductionPerPunishment.Value, record.punishments);

        /// <summary>
        /// Never lower than the mark threshold, so a score that crosses the kill line has always
        /// crossed the mark line too.
        /// </summary>
        public float KillThresholdFor(PlayerRecord record)
        {
            // A kill threshold of zero or less turns off dooming by score, because no finite score
            // reaches positive infinity.
            if (Cfg.KillThreshold.Value <= 0f)
                return float.PositiveInfinity;
            return Math.Max(
                AnnoyanceMath.EffectiveThreshold(Cfg.KillThreshold.Value, Cfg.ThresholdReductionPerPunishment.Value, record.punishments),
                ThresholdFor(record));
        }

        // --------------------------------------------------------------------- honking

        /// <summary>Called when a player just used a honking item.</summary>
        public void OnHonk(PlayerControllerB honker, string itemName)
        {
            // Items without a positive weight are ignored before any record is created.
            float weight = Cfg.WeightFor(itemName);
            if (weight <= 0f)
                return;

            PlayerRecord record = Get(honker);
            float now = Time.time;
            // lastCountedHonkTime starts at negative infinity, so a player's first honk always
            // passes this cooldown.
            if (now - record.lastCountedHonkTime < Cfg.MinSecondsBetweenCountedHonks.Value)
                return;

            int listeners = CountListeners(honker);
            if (listeners <= 0)
            {
                Verbose($"{honker.playerUsername} honked {itemName}, but nobody was around.");
                return;
            }

            // The cooldown starts only for honks that had an audience. A lone honk neither scores
            // nor delays the next one, and it does not hold off passive decay, which waits on this
            // same time.
            record.lastCountedHonkTime = now;
            float points = AnnoyanceMath.HonkPoints(weight, listeners, Cfg.ExtraListenerFactor.Value, Cfg.MaxListenerMultiplier.Value);
            AddScore(honker, record, points, $"honked {itemName} at {listeners} listener(s)");
        }

        /// <summary>
        /// Checks the mark line before the kill line, so on one large jump PlayerMarked is raised
        /// before PlayerDoomed. A doomed record gains nothing.
        /// </summary>
        public void AddScore(PlayerControllerB player, PlayerRecord record, float points, string why)
        {
            if (record.doomed)
                return;

            record.score += points;
            float threshold = ThresholdFor(record);
            float killThreshold = KillThresholdFor(record);
            Verbose($"{player.playerUsername} {why}: +{points:0.00} -> {record.score:0.00} (marked at {threshold:0.#}, killed at {killThreshold:0.#})");

            if (record.score >= threshold)
                Mark(player, record);
            if (record.score >= killThreshold)
                Doom(player, record);
        }

        public void Mark(PlayerControllerB player, PlayerRecord record)
        {
            if (record.marked)
                return;

            record.marked = true;
            // Raises the score to at least the threshold. For example, 9.5 marked directly with a
            // threshold of 10 becomes 10.
            record.score = Math.Max(record.score, ThresholdFor(record));
            record.hauntsSinceMarked = 0;
            record.markedAtTime = Time.time;
            Plugin.Log.LogInfo($"{player.playerUsername} annoyed everyone once too often and is now marked. (punished {record.punishments}x before)");
            // Raised only on the change from unmarked to marked, because repeated calls return
            // early.
            PlayerMarked?.Invoke(player, record);
        }

        public void Doom(PlayerControllerB player, PlayerRecord record)
        {
            // Repeat calls do nothing, and AddScore also ignores doomed records until
            // CompletePunishment clears them.
            if (record.doomed)
                return;
            Mark(player, record); // doom always implies the mark
            record.doomed = true;
            float killThreshold = KillThresholdFor(record);
            // When dooming by score is off, the threshold is infinite, so the score is left
            // unchanged.
            if (!float.IsInfinity(killThreshold))
                record.score = Math.Max(record.score, killThreshold);
            Plugin.Log.LogInfo($"{player.playerUsername} went way too far. The final trumpet is coming.");
            PlayerDoomed?.Invoke(player, record);
        }

        /// <summary>
        /// Clears a marked player's state and counts one more punishment,
        /// which lowers the thresholds for next time.
        /// </summary>
        public void CompletePunishment(PlayerControllerB player, PlayerRecord record, string how)
        {
            // Does nothing for an unmarked player, so calling it twice counts only one punishment.
            if (!record.marked)
                return;
            record.marked = false;
            record.doomed = false;
            record.score = 0f;
            record.hauntsSinceMarked = 0;
            record.punishments++;
            // Haunt timers return to negative infinity, the same as for a record that was never
            // marked.
            record.lastHauntTime = float.NegativeInfinity;
            record.nextHauntTime = float.NegativeInfinity;
            Plugin.Log.LogInfo($"{player.playerUsername} has paid for their honking ({how}). Punishments so far: {record.punishments}.");
            PunishmentCompleted?.Invoke(player, record);
        }

        // --------------------------------------------------------------------- score decay

        /// <summary>Lets unmarked scores decay once a player has not honked for a while.</summary>
        public void TickDecay(float deltaSeconds)
        {
            float now = Time.time;
            // Get creates records for any connected player not yet known.
            foreach (PlayerControllerB candidate in ConnectedPlayers())
            {
                PlayerRecord record = Get(candidate);
                if (record.marked || record.score <= 0f)
                    continue;
                // Decay waits PassiveDecayDelaySeconds after the last counted honk. Honks with no
                // listeners do not restart this wait.
                if (now - record.lastCountedHonkTime < Cfg.PassiveDecayDelaySeconds.Value)
                    continue;
                record.score = AnnoyanceMath.PassiveDecay(record.score, Cfg.PassiveDecayPerMinute.Value, deltaSeconds);
            }
        }

        /// <summary>Called when a round ends: unmarked players keep only part of their score.</summary>
        public void OnRoundEnd()
        {
            foreach (PlayerControllerB candidate in ConnectedPlayers())
            {
                PlayerRecord record = Get(candidate);
                if (record.marked)
                    continue; // marked players keep their score
                float before = record.score;
                // Applied to the current score on every call, so two calls in one round apply it
                // twice.
                record.score = AnnoyanceMath.KeepFactor(record.score, Cfg.RoundEndKeepFactor.Value);
                if (before > 0f)
                    Verbose($"Round end: {candidate.playerUsername} {before:0.00} -> {record.score:0.00}");
            }
        }

        /// <summary>An unmarked player died and keeps only part of their score.</summary>
        public void OnUnmarkedPlayerDied(PlayerControllerB player, PlayerRecord record)
        {
            // As at round end, marked players keep their full score.
            if (record.marked)
                return;
            float before = record.score;
            record.score = AnnoyanceMath.KeepFactor(record.score, Cfg.DeathKeepFactor.Value);
            if (before > 0f)
                Verbose($"{player.playerUsername} died: {before:0.00} -> {record.score:0.00}");
        }

        // --------------------------------------------------------------------- helpers

        /// <summary>
        /// Counts every other living, controlled player within Cfg.ListenerRadius of the honker,
        /// optionally only those in the same area (inside the facility or not).
        /// </summary>
        public int CountListeners(PlayerControllerB honker)
        {
            float radius = Cfg.ListenerRadius.Value;
            // Compares squared distances to avoid a square root. With a radius of 10, a player 8
            // away gives 64 ≤ 100 and counts, while one 11 away gives 121 and does not.
            float radiusSquared = radius * radius;
            Vector3 origin = honker.transform.position;
            int count = 0;
            foreach (PlayerControllerB other in StartOfRound.Instance.allPlayerScripts)
            {
                if (other == null || other == honker || !other.isPlayerControlled || other.isPlayerDead)
                    continue;
                // With RequireSameArea, players inside and outside the facility never hear each
                // other, whatever the distance.
                if (Cfg.RequireSameArea.Value && other.isInsideFactory != honker.isInsideFactory)
                    continue;
                if ((other.transform.position - origin).sqrMagnitude <= radiusSquared)
                    count++;
            }
            // Added even when others are near, so in this mode every honk has at least one
            // listener.
            if (Cfg.DebugEnabled.Value && Cfg.CountSelfAsListener.Value)
                count += 1; // let a lone tester see the mechanics work
            return count;
        }

        /// <summary>
        /// Yields slots that are controlled or dead, so dead players still decay and lose score at
        /// round end. It yields nothing before StartOfRound exists.
        /// </summary>
        public static IEnumerable<PlayerControllerB> ConnectedPlayers()
        {
            StartOfRound start = StartOfRound.Instance;
            if (start == null)
                yield break;
            foreach (PlayerControllerB player in start.allPlayerScripts)
            {
                if (player != null && (player.isPlayerControlled || player.isPlayerDead))
                    yield return player;
            }
        }

        /// <summary>
        /// Lists every saved record, including unindexed ones, using the key when displayName is
        /// null.
        /// </summary>
        public string Describe()
        {
            if (_data.players.Count == 0)
                return "no records yet";
            return string.Join(
                "\n",
                _data.players.Select(r =>
                    $"  {r.displayName ?? r.key}: score {r.score:0.00} (marked at {ThresholdFor(r):0.#}, killed at {KillThresholdFor(r):0.#}), "
                    + $"marked {r.marked}, doomed {r.doomed}, haunts {r.hauntsSinceMarked}, punished {r.punishments}x"));
        }

        /// <summary>
        /// In debug mode, messages are raised to Info level so they show by default.
        /// </summary>
        private static void Verbose(string msg)
        {
            if (Cfg.DebugEnabled.Value)
                Plugin.Log.LogInfo(msg);
            else
                Plugin.Log.LogDebug(msg);
        }

        /// <summary>
        /// Each event fires after the record has changed, so handlers see the new state.
        /// </summary>
        public event Action<PlayerControllerB, PlayerRecord> PlayerMarked;
        public event Action<PlayerControllerB, PlayerRecord> PlayerDoomed;
        public event Action<PlayerControllerB, PlayerRecord> PunishmentCompleted;
    }
}
