/*
 * Job 11: two machines, a host and a joined player; then the rules the messages rest on.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using StandIn;
using TootForTat.Net;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace TootForTat.Tests
{
    /// <summary>
    /// Tests networked play three ways: two separate game processes joined over a free port, an
    /// in-process TestGame that sends NetChannel messages back to itself, and a raw TcpClient
    /// acting as a joined client against an in-process host. The first test reads the host's output
    /// up to its ready line before starting the client, then checks which lines appear on one
    /// machine or on both. The last test writes each message by hand as a prefixed name string, a
    /// byte count and the serialized TrumpetSpawn.
    /// </summary>
    public class NetTests
    {
        /// <summary>
        /// A mark line of 2 and a kill line of 3 let three one-point honks carry a player past both
        /// within a short script.
        /// </summary>
        const string Settings = "Debug.Enabled = true\nScoring.MarkThreshold = 2\nScoring.KillThreshold = 3";

        [Fact]
        public void TheHostHauntsAJoinedPlayerWhoseMachineShowsTheKillAndBothSeeItsEnd()
        {
            string install = ExampleProcess.Install(), port = ExampleProcess.FreePort().ToString();
            using var host = ExampleProcess.Start(install, Folder.New(Settings), "land\nwait 22\nscene\n", "--host", port);
            var hostLog = new StringBuilder();
            // The loop stops at the ready line or at end of stream, so the client starts only
            // after the host reports ready; lines read here are kept because the later ReadToEnd
            // returns only what follows.
            for (string line = ""; line != null && !line.Contains("TootHost ready"); line = host.StandardOutput.ReadLine()) hostLog.AppendLine(line);
            // The client honks three times 0.5 s apart while on a ladder, reaching 3.00, the kill
            // line. It stays on the ladder 2 s more so the first haunt is declined, then steps off
            // and waits 12 s, long enough for the 4 s retry.
            string client = ExampleProcess.Run(install, Folder.New(Settings),
                "wait 1\nset 1 isClimbingLadder true\nhonk 1\nwait 0.5\nhonk 1\nwait 0.5\nhonk 1\nwait 2\nset 1 isClimbingLadder false\nwait 12\nscene\n", "--connect", port);
            // Appends whatever the host printed after its ready line, up to the end of its output.
            hostLog.Append(host.StandardOutput.ReadToEnd());
            string log = hostLog.ToString();

            Assert.Contains("[Game] Player1 is in slot 1 (this machine).", client);
            Assert.Contains("Player1 honked Airhorn at 1 listener(s): +1.00 -> 3.00", log);
            Assert.Contains("[Debug  :TootForTat] Not now (Kill): on a ladder.", client);
            Assert.Contains("Player1 declined the haunt (on a ladder); trying again every 4 s.", log);
            // Single fails if the client logged the reversed airhorn sound zero times or more than
            // once; the same line must then appear in the host's log.
            string inhale = client.Split('\n').Single(l => l.StartsWith("[Sound] AirhornSFX_reversed"));
            Assert.Contains(inhale, log);
            foreach (string machine in new[] { log, client })
            {
                Assert.Contains("[Game] Player1 died (Blast).", machine);
                Assert.Contains("TootForTat_CorpseTrumpet at (2.00, 1.60, 0.00) scale (1.00, 1.00, 1.00) parent PlayerRagdollSpring(Clone)", machine);
            }
            Assert.Contains("Player1 has paid for their honking (died 3s after being haunted). Punishments so far: 1.", log);
            // The payment line is checked above to be on the host only.
            Assert.DoesNotContain("has paid", client);
        }

        [Fact]
        public void NetChannelLoopsBackToThisMachineAndLogsAFailingHandler()
        {
            using var g = new TestGame();
            // Starting at 99 makes the assertion fail if the handler never ran; the loopback
            // sender must read as 0, the local id here.
            ulong sender = 99;
            int value = 0;
            NetChannel.Register("Probe", (s, r) => { sender = s; r.ReadValueSafe(out value); });
            NetChannel.Send("Probe", NetChannel.LocalClientId, (ref FastBufferWriter w) => w.WriteValueSafe(42));
            Assert.Equal((0UL, 42), (sender, value));

            NetChannel.Register("Probe", (s, r) => throw new InvalidOperationException("bad probe"));
            NetChannel.SendToAllExcept("Probe", 5, (ref FastBufferWriter w) => w.WriteValueSafe(1));
            // Excluding client 5 still reaches the local client 0, and excluding 0 skips it, so
            // exactly one error line is expected.
            NetChannel.SendToAllExcept("Probe", 0, (ref FastBufferWriter w) => w.WriteValueSafe(1));
            Assert.Single(g.Log.Split('\n'), l => l.StartsWith("[Error  :TootForTat] Error handling Probe from 0: System.InvalidOperationException: bad probe"));
        }

        [Fact]
        public void TheHostRefusesMessagesForAPlayerTheSenderDoesNotOwnAndDownwardOnesFromAClient()
        {
            int port = ExampleProcess.FreePort();
            using var g = new TestGame(hostPort: port);
            using var tcp = new TcpClient("127.0.0.1", port);
            var r = new BinaryReader(tcp.GetStream());
            var w = new BinaryWriter(tcp.GetStream());
            // Advances the game so the host can accept the connection and send its greeting.
            g.Do("wait 0.2");
            Assert.Equal("__hello", r.ReadString());
            // The greeting carries a length-prefixed 8-byte id, so this connection is client 1.
            Assert.Equal(1UL, BitConverter.ToUInt64(r.ReadBytes(r.ReadInt32()), 0));

            // Frames a message as BinaryWriter writes it, then gives the host 0.2 s to handle it
            // before the next assertion.
            void Send(string name, TrumpetSpawn spawn)
            {
                var fw = new FastBufferWriter(64, Allocator.Temp, 1024);
                spawn.Write(ref fw);
                byte[] bytes = fw.ToArray();
                w.Write("TootForTat." + name);
                w.Write(bytes.Length);
                w.Write(bytes);
                w.Flush();
                g.Do("wait 0.2");
            }
            // Player 0 is the host's slot, which client 1 does not own.
            var spawn = new TrumpetSpawn { trumpetId = 1, player = 0, pos = new Vector3(0f, 1.6f, 5f), rot = Quaternion.identity, scale = 4f, script = TrumpetScript.Lurk, length = 1f };
            Send("SpawnDown", spawn);
            Send("Haunt", spawn);
            // Neither message spawns a trumpet when sent from a client.
            Assert.DoesNotContain(Engine.LiveObjects, o => o.name == "TootForTat_Trumpet");
            Send("SpawnUp", spawn);
            Assert.Contains("[Warning:TootForTat] Ignoring trumpet message for player 0 from client 1.", g.Log);
            Assert.DoesNotContain(Engine.LiveObjects, o => o.name == "TootForTat_Trumpet");
            // Player 1 is the sender's own slot, so this SpawnUp is accepted and exactly one
            // trumpet appears.
            spawn.player = 1;
            Send("SpawnUp", spawn);
            Assert.Single(Engine.LiveObjects, o => o.name == "TootForTat_Trumpet");
        }
    }
}
