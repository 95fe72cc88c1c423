/*
 * Jobs 1 to 3: the plugin loads with its settings, joins each round, and reports the game info.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace TootForTat.Tests
{
    /// <summary>
    /// Starts the plugin in an in-process TestGame and in a separate ExampleProcess, checking the
    /// load message, the config file it writes, and that a value edited in that file is read by the
    /// next game using the same folder. It also checks the components added to StartOfRound on the
    /// host and a game info report printed once.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void LoadsWithAllItsSettingsAndUsesAValueChangedInTheFile()
        {
            string dir;
            using (var g = new TestGame())
            {
                Assert.Contains("[Info   :TootForTat] TootForTat 1.0.0 loaded. Toot responsibly.", g.Log);
                dir = g.Dir;
            }
            string path = Path.Combine(dir, "BepInEx", "config", "TootForTat.cfg");
            string cfg = File.ReadAllText(path);
            // 42 setting lines in six sections.
            Assert.Equal(42, Regex.Matches(cfg, @"(?m)^\w+ = ").Count);
            Assert.Equal(new[] { "[Debug]", "[Decay]", "[Haunting]", "[Kill]", "[Scoring]", "[Trumpet]" }, Regex.Matches(cfg, @"(?m)^\[\w+\]$").Select(m => m.Value));
            // Each setting is written with its description, type and default above it.
            Assert.Contains("## Other players within this distance (m) count as annoyed listeners.\n# Setting type: Single\n# Default value: 18\nListenerRadius = 18\n", cfg);

            File.WriteAllText(path, cfg.Replace("ListenerRadius = 18", "ListenerRadius = 5.5"));
            // A new game in the same folder reads the edited file.
            using (new TestGame(dir: dir)) Assert.Equal(5.5f, Plugin.Cfg.ListenerRadius.Value);
        }

        [Fact]
        public void JoinsTheRoundOnTheHost()
        {
            using var g = new TestGame();
            Assert.Contains("TootHost ready (this machine is the host).", g.Log);
            Assert.DoesNotContain("Cannot register message", g.Log);
            // Exactly one of each component, so joining the round adds no duplicates.
            Assert.Single(StartOfRound.Instance.GetComponents<TootHost>());
            Assert.Single(StartOfRound.Instance.GetComponents<TootClient>());
        }

        [Fact]
        public void ReportsTheGameInfoOnce()
        {
            // Runs a separate process with game info logging on for half a second.
            string log = ExampleProcess.Run(ExampleProcess.Install(), Folder.New("Debug.LogGameInfo = true"), "wait 0.5\n");
            Assert.Single(Regex.Matches(log, "==== TootForTat game info ===="));
            Assert.Contains("ragdoll[0] = PlayerRagdoll  detachedHead=False detachedHeadObject=-\n  PlayerRagdoll [DeadBodyInfo]", log);
            Assert.Contains("ragdoll[1] = PlayerRagdollHeadBurst  detachedHead=False detachedHeadObject=-\nragdoll[2]", log);
            // Only the spring ragdoll has a detached head, with its bones listed beneath it.
            Assert.Matches(@"ragdoll\[2\] = PlayerRagdollSpring  detachedHead=True detachedHeadObject=HeadSpring\n(  .*\n)*\s+springBone.002_end", log);
            Assert.Contains("items: Airhorn, Clown horn, Gold bar", log);
            Assert.Contains("item 'Clown horn' prefab=Clown horn syncUse=True\n  noiseRange=60", log);
            Assert.Contains("renderer GoldBarModel: material GoldBarMat shader HDRP/Lit baseColor=RGBA(1.000, 0.770, 0.250, 1.000) metallic=1.00 smooth=0.80", log);
        }
    }
}
