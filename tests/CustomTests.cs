/*
 * Jobs 12 and 13: custom sounds and model beside the plugin, and the debug keys; then the sound
 * bank's rules.
 */
using System.IO;
using System.Linq;
using StandIn;
using TootForTat.Trumpet;
using UnityEngine;
using Xunit;

namespace TootForTat.Tests
{
    public class CustomTests
    {
        static int Count(string log, string text) => log.Split(text).Length - 1;

        [Fact]
        public void SoundFilesBesideThePluginFillThePoolsAndPlayNearTheirOwnPitch()
        {
            string install = ExampleProcess.Install();
            string sounds = Directory.CreateDirectory(Path.Combine(install, "sounds")).FullName;
            foreach (string f in Directory.GetFiles(Path.Combine(System.AppContext.BaseDirectory, "data"))) File.Copy(f, Path.Combine(sounds, Path.GetFileName(f)));
            File.WriteAllText(Path.Combine(sounds, "blast3.ogg"), "not audio");
            File.WriteAllText(Path.Combine(sounds, "blast4.txt"), "not a sound");

            string log = ExampleProcess.Run(install, Folder.New("Debug.Enabled = true"), "land\nkey F8\nwait 4\nkey F9 ctrl\nwait 4\n");
            Assert.Contains("Loaded custom sound blast1.wav (1.50s)", log);
            Assert.Contains("Loaded custom sound blast2.ogg (0.40s)", log);
            Assert.Contains("Loaded custom sound kill1.mp3 (0.65s)", log);
            Assert.Contains($"[Warning:TootForTat] Could not load {Path.Combine(sounds, "blast3.ogg")}: Failed to decode audio", log);
            Assert.DoesNotContain("blast4", log);
            Assert.Contains("Trumpet sounds: 2 blast(s), 1 kill sound(s), mixer SFX. Audible lengths: blast1 1.00/1.50s, blast2 0.40/0.40s, kill1 0.65/0.65s", log);
            Assert.Matches(@"\[Sound\] blast[12] \(\d.\d\ds\) pitch (0.9[5-9]|1.0[0-5]) ", log);
            Assert.Matches(@"\[Sound\] kill1 \(0.65s\) pitch (0.9[5-9]|1.0[0-5]) ", log);
            Assert.True(log.IndexOf("[Sound] kill1_reversed (0.65s) pitch 0.60") < log.IndexOf("[Sound] kill1 (0.65s)"));
            Assert.DoesNotContain("AirhornSFX", log);
        }

        [Fact]
        public void AModelBesideThePluginReplacesTheEmbeddedOneAndABrokenOneSpawnsNothing()
        {
            string install = ExampleProcess.Install();
            string model = Path.Combine(install, "trumpet.glb");
            using (Stream s = typeof(Plugin).Assembly.GetManifestResourceStream("TootForTat.trumpet.glb"), f = File.Create(model)) s.CopyTo(f);
            string log = ExampleProcess.Run(install, Folder.New("Debug.Enabled = true"), "key F8\nwait 0.5\nscene\n");
            Assert.Contains($"Trumpet model loaded from {model}: 1 nodes", log);
            Assert.Contains("[Example] 1 object(s) of the plugin:", log);

            File.WriteAllText(model, "not a model");
            log = ExampleProcess.Run(install, Folder.New("Debug.Enabled = true"), "key F8\nwait 0.5\nkey F8 shift\nwait 0.5\nscene\n");
            Assert.Equal(1, Count(log, "[Error  :TootForTat] Could not build the trumpet model"));
            Assert.Contains("[Example] 0 object(s) of the plugin:", log);
        }

        [Fact]
        public void TheDebugKeysWorkOnTheHostButNotWhileTyping()
        {
            using (var off = new TestGame())
            {
                off.Do("key F6\nkey F7");
                Assert.DoesNotContain("debug points", off.Log);
                Assert.DoesNotContain("marked", off.Log);
            }
            using var g = new TestGame("Debug.Enabled = true");
            g.Do("land\nkey F5\nkey F5 shift\nkey F6\nkey F7\nkey F10");
            Assert.Contains("[Net] Spawned network object Airhorn(Clone) at (0.00, 0.60, 1.20)", g.Log);
            Assert.Contains("[Info   :TootForTat] [Debug] Spawned Clown horn.", g.Log);
            Assert.Contains("Player0 got 10 debug points: +10.00 -> 10.00", g.Log);
            Assert.Contains("Player0 annoyed everyone once too often and is now marked.", g.Log);
            Assert.Contains("[Debug] Annoyance records:\n  Player0: score 12.00 (marked at 12, killed at 30), marked True, doomed False", g.Log);

            g.Do("set 0 isTypingChat true\nkey F6\nset 0 isTypingChat false\nset 0 inTerminalMenu true\nkey F6\nset 0 inTerminalMenu false");
            Assert.Equal(1, Count(g.Log, "debug points"));

            g.Do("key F8\nwait 0.5\nmove 0 5 0 0\nwait 1.5");
            Transform test = Engine.LiveObjects.Single(o => o.name == "TootForTat_Trumpet").transform;
            Assert.True((test.position - new Vector3(5f, 1.6f, 4f)).magnitude < 0.05f);
            g.Do("wait 4\nkey F8 ctrl\nwait 6");
            Assert.True(Count(g.Log, "[Sound] AirhornSFX") >= 3);
            g.Do("key F8 ctrl\nwait 0.5");
            Assert.Contains("[Debug] Showcase trumpet removed.", g.Log);
            Assert.DoesNotContain(Engine.LiveObjects, o => o.name == "TootForTat_Trumpet");
            g.Do("key F9\nkey F9 ctrl");
            Assert.Contains("Haunting Player0: Sneak (stage 1, haunt #1", g.Log);
            Assert.Contains("Haunting Player0: Kill (stage 1, haunt #2", g.Log);
        }

        [Fact]
        public void TheAudibleLengthIgnoresAQuietTailAndTheInhaleIsTheKillSoundReversed()
        {
            using var g = new TestGame();
            SoundBank.EnsureInit();
            SoundBank.Sound kill = SoundBank.Kill(new System.Random(1));
            Assert.Equal(1.8f, kill.clip.length, 3);
            Assert.InRange(kill.audibleLength, 1.25f, 1.31f);

            AudioClip inhale = SoundBank.Inhale;
            Assert.Equal(kill.clip.name + "_reversed", inhale.name);
            float[] forward = new float[kill.clip.samples], backward = new float[inhale.samples];
            kill.clip.GetData(forward, 0);
            inhale.GetData(backward, 0);
            Assert.Equal(forward.Reverse(), backward);
        }
    }
}
