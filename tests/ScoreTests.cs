/*
 * Jobs 4 to 6: honks score annoyance, scores decay, and they are saved with the game; then the
 * rules they rest on.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using TootForTat.Annoyance;
using Xunit;

namespace TootForTat.Tests
{
    /// <summary>
    /// Checks annoyance scoring held by TootHost.Instance.Annoyance, first through scripted games
    /// and then by calling AnnoyanceMath, PluginConfig and the service directly. Each TestGame is
    /// built from settings text and disposed at the end of its block; the save test keeps the first
    /// game's folder so a second game loads from it. Player and Record look up a slot in the
    /// running game, so they work only while a TestGame exists.
    /// </summary>
    public class ScoreTests
    {
        static PlayerControllerB Player(int slot) => StartOfRound.Instance.allPlayerScripts[slot];
        static PlayerRecord Record(int slot) => TootHost.Instance.Annoyance.Get(Player(slot));

        [Fact]
        public void HonksNearListenersScoreByItemUntilMarkedAndDoomed()
        {
            // Weights 1.5 and 0.7 make every step visible; marking lies between 2.20 and 3.70 and
            // dooming is reached at 5.20.
            using var g = new TestGame("Debug.Enabled = true\nScoring.ItemWeights = Airhorn:1.5, Clown horn:0.7\nScoring.MarkThreshold = 3\nScoring.KillThreshold = 4");
            g.Do("honk 0\njoin 1\nhonk 0\nhonk 0\nwait 0.5\nhonk 0 Clown horn\nset 1 isInsideFactory true\nwait 0.5\nhonk 0\nset 1 isInsideFactory false\nhonk 0\nwait 0.5\nhonk 0");
            string log = g.Log;
            // Two of the seven honks find nobody, including the one before player 1 joins.
            Assert.Equal(2, log.Split("Player0 honked Airhorn, but nobody was around.").Length - 1);
            Assert.Contains("Player0 honked Airhorn at 1 listener(s): +1.50 -> 1.50", log);
            Assert.Contains("Player0 honked Clown horn at 1 listener(s): +0.70 -> 2.20", log);
            // Running total: 1.50, plus 0.70 gives 2.20, plus 1.50 gives 3.70, plus 1.50 gives
            // 5.20.
            Assert.Contains("Player0 honked Airhorn at 1 listener(s): +1.50 -> 3.70", log);
            Assert.Contains("Player0 honked Airhorn at 1 listener(s): +1.50 -> 5.20", log);
            Assert.Equal(4, log.Split(" listener(s): ").Length - 1);
            int marked = log.IndexOf("Player0 annoyed everyone once too often and is now marked.");
            // The mark line must come after the score passes 3 at 3.70 and before the doom line.
            Assert.True(marked > log.IndexOf("-> 3.70") && marked < log.IndexOf("Player0 went way too far. The final trumpet is coming."));
        }

        [Fact]
        public void UnmarkedScoresDecayOverTimeAtRoundEndAndOnDeathWhileMarkedOnesKeep()
        {
            // Decay starts 2 s after a honk at 0.1 per second; round end and death each keep half.
            using var g = new TestGame("Debug.Enabled = true\nDecay.PassiveDecayDelaySeconds = 2\nDecay.PassiveDecayPerMinute = 6\nDecay.RoundEndKeepFactor = 0.5\nDecay.DeathKeepFactor = 0.5");
            g.Do("join 1\nhonk 1\nkey F7\nwait 1.5");
            // After 1.5 s the 2 s delay has not passed, so the honk's point is intact.
            Assert.Equal(1f, Record(1).score);
            g.Do("wait 4");
            float decayed = Record(1).score;
            // Roughly 3.5 s of decay at 0.1 per second leaves about 0.65; the range allows for
            // frame timing.
            Assert.InRange(decayed, 0.5f, 0.8f);
            g.Do("leave\nland\ndie 1\nwait 0.1\nkey F10");
            Assert.Contains($"Round end: Player1 {decayed:0.00} -> {decayed / 2:0.00}", g.Log);
            // The death halves the halved value again, for example 0.65 to 0.33 to 0.16.
            Assert.Contains($"Player1 died: {decayed / 2:0.00} -> {decayed / 4:0.00}", g.Log);
            Assert.DoesNotContain("Round end: Player0", g.Log);
            // Player 0's 12 passes through round end and death unchanged.
            Assert.Equal(12f, Record(0).score);
            Assert.Contains("  Player0: score 12.00 (marked at 12, killed at 30), marked True", g.Log);
        }

        [Fact]
        public void RecordsAreSavedWithTheGameAndLoadedWithIt()
        {
            string dir;
            using (var g = new TestGame("Debug.Enabled = true"))
            {
                g.Do("join 1\nhonk 1\nkey F7");
                // Between the two F7 presses this gives player 0 one completed punishment, which
                // the save must keep.
                TootHost.Instance.Annoyance.CompletePunishment(Player(0), Record(0), "test");
                g.Do("key F7\nsave");
                Assert.Contains("Saved 2 player record(s) to LCSaveFile1.", g.Log);
                dir = g.Dir;
            }
            Assert.Contains("\"TootForTat.Data.v1\":", File.ReadAllText(Path.Combine(dir, "LCSaveFile1")));
            using (var g = new TestGame(dir: dir))
            {
                Assert.Contains("Loaded 2 player record(s) from LCSaveFile1.", g.Log);
                PlayerRecord[] r = TootHost.Instance.Annoyance.Records.OrderBy(x => x.key).ToArray();
                // Records are keyed by "name:" and the player name; sorting makes the order
                // stable.
                Assert.Equal(new[] { "name:Player0", "name:Player1" }, r.Select(x => x.key));
                Assert.Equal((12f, true, 1), (r[0].score, r[0].marked, r[0].punishments));
                Assert.Equal((1f, false), (r[1].score, r[1].marked));
                // Time fields come back as negative infinity after loading.
                Assert.Equal(float.NegativeInfinity, r[0].markedAtTime);
                Assert.Equal(float.NegativeInfinity, r[1].lastCountedHonkTime);
            }
        }

        /// <summary>
        /// A file without the key loads empty silently; an unreadable value loads empty and logs an
        /// error.
        /// </summary>
        [Theory]
        [InlineData("{\"Other.Key\": 1}", null)]
        [InlineData("{\"TootForTat.Data.v1\": \"{not json\"}", "[Error  :TootForTat] Could not load TootForTat data from LCSaveFile1:")]
        public void ASaveWithoutReadableDataStartsEmpty(string saveFile, string error)
        {
            string dir = Folder.New();
            File.WriteAllText(Path.Combine(dir, "LCSaveFile1"), saveFile);
            using var g = new TestGame(dir: dir);
            Assert.Empty(TootHost.Instance.Annoyance.Records);
            Assert.DoesNotContain("Loaded", g.Log);
            if (error != null) Assert.Contains(error, g.Log);
        }

        [Fact]
        public void AnnoyanceMathScalesClampsAndFloors()
        {
            Assert.Equal(0f, AnnoyanceMath.ListenerMultiplier(0, 0.5f, 3f));
            // Three listeners: 1 + 0.5 × 2 = 2; nine would give 5, which is capped at 3.
            Assert.Equal(2f, AnnoyanceMath.ListenerMultiplier(3, 0.5f, 3f));
            Assert.Equal(3f, AnnoyanceMath.ListenerMultiplier(9, 0.5f, 3f));
            // One listener gives 1 even when the cap of 0.2 is below it.
            Assert.Equal(1f, AnnoyanceMath.ListenerMultiplier(1, 0.5f, 0.2f));
            Assert.Equal(1.4f, AnnoyanceMath.HonkPoints(0.7f, 2, 1f, 2f));
            // Two punishments at 0.2 each: 100 × 0.8 × 0.8 = 64.
            Assert.Equal(64f, AnnoyanceMath.EffectiveThreshold(100f, 0.2f, 2), 3);
            // A reduction of 2 would go negative, so the result stops at 5; negative counts leave
            // 100.
            Assert.Equal(5f, AnnoyanceMath.EffectiveThreshold(100f, 2f, 1), 3);
            Assert.Equal(100f, AnnoyanceMath.EffectiveThreshold(100f, 0.2f, -3));
            // 3 per minute over 10 s takes 0.5 off 1; over 60 s it would take 3, so it stops at 0.
            Assert.Equal(0.5f, AnnoyanceMath.PassiveDecay(1f, 3f, 10f));
            Assert.Equal(0f, AnnoyanceMath.PassiveDecay(1f, 3f, 60f));
            // Keep factors are held between 0 and 1.
            Assert.Equal(4f, AnnoyanceMath.KeepFactor(4f, 1.5f));
            Assert.Equal(0f, AnnoyanceMath.KeepFactor(4f, -1f));
        }

        [Fact]
        public void WeightsParseFromTextAndFollowAChangedSetting()
        {
            Dictionary<string, float> w = PluginConfig.ParseWeights("Airhorn:1.0, Clown horn:0,7, A:B:2, :4, Bad:x, airhorn:3, Clown horn:0.7");
            // "Clown horn:0,7" splits at the comma and is overridden by the later 0.7; "A:B:2"
            // splits at the last colon; an empty name and a non-number are dropped; the later
            // "airhorn:3" replaces Airhorn.
            Assert.Equal(new Dictionary<string, float> { ["Airhorn"] = 3f, ["Clown horn"] = 0.7f, ["A:B"] = 2f }, w);
            Assert.Equal(3f, w["AIRHORN"]);
            Assert.Empty(PluginConfig.ParseWeights(null));

            using var g = new TestGame();
            // The default weights give Airhorn 1; the name is matched after trimming and without
            // regard to case.
            Assert.Equal(1f, Plugin.Cfg.WeightFor(" airhorn "));
            // The changed setting applies at once; items not listed, and null, weigh 0.
            Plugin.Cfg.ItemWeights.Value = "Airhorn:2.5";
            Assert.Equal(2.5f, Plugin.Cfg.WeightFor("Airhorn"));
            Assert.Equal(0f, Plugin.Cfg.WeightFor("Clown horn"));
            Assert.Equal(0f, Plugin.Cfg.WeightFor(null));
        }

        [Fact]
        public void ThresholdsShrinkWithPunishmentsAndTheKillLineNeverUndercutsTheMark()
        {
            using var g = new TestGame("Scoring.ThresholdReductionPerPunishment = 0.1");
            var svc = TootHost.Instance.Annoyance;
            var r = new PlayerRecord { punishments = 2 };
            // Defaults 12 and 30, reduced by 0.1 twice: 0.9 × 0.9 = 0.81.
            Assert.Equal(12f * 0.81f, svc.ThresholdFor(r), 3);
            Assert.Equal(30f * 0.81f, svc.KillThresholdFor(r), 3);
            Plugin.Cfg.MarkThreshold.Value = 40f;
            // A mark line of 40 lifts the kill line to 40 as well.
            Assert.Equal(40f * 0.81f, svc.KillThresholdFor(r), 3);
            Plugin.Cfg.KillThreshold.Value = 0f;
            // A kill line of 0 turns killing off.
            Assert.Equal(float.PositiveInfinity, svc.KillThresholdFor(r));
        }

        [Fact]
        public void OneBigJumpMarksBeforeItDooms()
        {
            using var g = new TestGame();
            var svc = TootHost.Instance.Annoyance;
            var events = new List<string>();
            svc.PlayerMarked += (p, r) => events.Add("marked " + r.score);
            svc.PlayerDoomed += (p, r) => events.Add("doomed " + r.score);
            svc.AddScore(Player(0), Record(0), 50f, "jumped");
            svc.AddScore(Player(0), Record(0), 50f, "again");
            // One 50-point jump marks then dooms, in that order; the second call adds nothing and
            // raises no events.
            Assert.Equal(new[] { "marked 50", "doomed 50" }, events);
            Assert.Equal(50f, Record(0).score);
        }

        [Fact]
        public void CompletingAPunishmentClearsTheRecordOnce()
        {
            using var g = new TestGame();
            var svc = TootHost.Instance.Annoyance;
            PlayerRecord r = Record(0);
            svc.Doom(Player(0), r);
            r.hauntsSinceMarked = 5;
            r.nextHauntTime = r.lastHauntTime = 3f;
            svc.CompletePunishment(Player(0), r, "paid");
            svc.CompletePunishment(Player(0), r, "paid twice");
            // The first call resets the record and counts one punishment; the second changes
            // nothing and logs nothing.
            Assert.Equal((false, false, 0f, 0, 1), (r.marked, r.doomed, r.score, r.hauntsSinceMarked, r.punishments));
            Assert.Equal(float.NegativeInfinity, r.nextHauntTime);
            Assert.Equal(float.NegativeInfinity, r.lastHauntTime);
            Assert.Contains("Player0 has paid for their honking (paid). Punishments so far: 1.", g.Log);
            Assert.DoesNotContain("paid twice", g.Log);
        }
    }
}
