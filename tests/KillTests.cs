/*
 * Jobs 9, 10 and 14: the kill, the corpse trumpet, and the kill dummy; then the rules they rest on.
 */
using System.Linq;
using GameNetcodeStuff;
using StandIn;
using TootForTat.Haunting;
using TootForTat.Net;
using TootForTat.Trumpet;
using UnityEngine;
using Xunit;

namespace TootForTat.Tests
{
    public class KillTests
    {
        /// <summary>
        /// Looks up the player controller in the given slot of the round's player list; slot 0 is
        /// the player the scripts act on.
        /// </summary>
        static PlayerControllerB Player(int slot) => StartOfRound.Instance.allPlayerScripts[slot];
        /// <summary>
        /// Counts non-overlapping occurrences, because splitting yields one more piece than there
        /// are matches: "a x b x" split on "x" gives three pieces, so the result is 2.
        /// </summary>
        static int Count(string log, string text) => log.Split(text).Length - 1;
        /// <summary>
        /// Gathers every live object with exactly this name, so callers can assert that there are
        /// none or exactly one.
        /// </summary>
        static GameObject[] Made(string name) => Engine.LiveObjects.Where(o => o.name == name).ToArray();

        [Fact]
        public void ADoomedPlayerIsBittenBlastedAndLeavesABodyWithATrumpetHead()
        {
            // With a mark threshold of 1 and a kill threshold of 2, the two honks half a second
            // apart push Player0 past the kill threshold, so the first haunt is already a kill.
            using var g = new TestGame("Scoring.MarkThreshold = 1\nScoring.KillThreshold = 2");
            g.Do("join 1\nland\nwait 1\nhonk 0\nwait 0.5\nhonk 0\nwait 1");
            PlayerControllerB p = Player(0);
            Assert.Contains("Haunting Player0: Kill (over the kill threshold) (stage 1, haunt #1, enemies not attracted)", g.Log);
            Assert.True(p.disableMoveInput && p.disableLookInput && p.disableInteract);
            Transform eyes = p.gameplayCamera.transform;
            // The victim's view is turned toward the spawned trumpet; the check allows up to 10
            // degrees of error.
            Assert.True(Vector3.Angle(eyes.forward, Made("TootForTat_Trumpet").Single().transform.position - eyes.position) < 10f);
            Assert.Contains("Player0's view sent to the others", g.Log);

            // Waiting 2.6 s more lets the blast play out, and the log offsets then prove the
            // order: reversed airhorn, then strong camera shake, then the Blast death.
            g.Do("wait 2.6");
            string log = g.Log;
            Assert.True(log.IndexOf("[Sound] AirhornSFX_reversed") < log.IndexOf("[HUD] Camera shake: VeryStrong"));
            Assert.True(log.IndexOf("[HUD] Camera shake: VeryStrong") < log.IndexOf("[Game] Player0 died (Blast)."));
            // Once dead, the movement lock placed for the kill is lifted again.
            Assert.True(p.isPlayerDead && !p.disableMoveInput);
            DeadBodyInfo body = p.deadBody;
            Assert.Equal("PlayerRagdollSpring(Clone)", body.name);
            Assert.True(body.GetComponentInChildren<CorpseTrumpet>() != null);
            // On the corpse, renderers whose names start with "Spring" are hidden and every other
            // renderer stays visible.
            Assert.All(body.GetComponentsInChildren<SkinnedMeshRenderer>(true), r => Assert.Equal(!r.name.StartsWith("Spring"), r.enabled));
            Assert.Equal("Cause of death: Tooted", body.GetComponentInChildren<ScanNodeProperties>().subText);
            // The head comes off and is thrown, so its speed is above 1.
            Assert.True(body.detachedHeadObject.GetComponent<Rigidbody>().velocity.magnitude > 1f);
            Assert.Contains("Player0 has paid for their honking (died 3s after being haunted). Punishments so far: 1.", log);
            // Paying for the honking clears the player's mark.
            Assert.False(TootHost.Instance.Annoyance.Get(p).marked);
        }

        [Fact]
        public void AMarkedPlayerPastEnoughHauntsWhoWinsTheRollGetsTheKillOutsideTheShip()
        {
            // A kill chance of 1 makes the roll always win, a stage-2 threshold of 9 keeps every
            // haunt in stage 1, and equal cooldown bounds fix the gap between haunts at 1 s.
            using var g = new TestGame("Debug.Enabled = true\nKill.HauntsBeforeKill = 1\nKill.KillChance = 1\nHaunting.FirstHauntDelaySeconds = 0\n"
                                       + "Haunting.Stage2AfterHaunts = 9\nHaunting.Stage1CooldownMin = 1\nHaunting.Stage1CooldownMax = 1");
            // The player stands in the ship room during haunt #2 and leaves it before haunt #3;
            // the asserts expect a Sneak for #2 and the Kill only for #3.
            g.Do("land\nwait 1\nkey F7\nwait 1.2\nset 0 isInHangarShipRoom true\nwait 1.5\nset 0 isInHangarShipRoom false\nwait 1.5");
            Assert.Contains("Haunting Player0: Sneak (stage 1, haunt #1", g.Log);
            Assert.Contains("Haunting Player0: Sneak (stage 1, haunt #2", g.Log);
            Assert.Contains("Haunting Player0: Kill (stage 1, haunt #3", g.Log);
        }

        [Fact]
        public void ADeclinedKillIsRetriedUntilThePlayerCanDie()
        {
            using var g = new TestGame("Debug.Enabled = true\nScoring.MarkThreshold = 5\nScoring.KillThreshold = 5");
            // The ladder flag is set before the F6 kill, so the kill is refused from its first
            // try.
            g.Do("land\nwait 1\nset 0 isClimbingLadder true\nkey F6\nwait 0.6");
            Assert.Contains("[Debug  :TootForTat] Not now (Kill): on a ladder.", g.Log);
            Assert.Contains("Player0 declined the haunt (on a ladder); trying again every 4 s.", g.Log);
            g.Do("wait 4.5");
            Assert.Equal(2, Count(g.Log, "Not now (Kill): on a ladder."));
            // A refused kill spawns no trumpet.
            Assert.Empty(Made("TootForTat_Trumpet"));
            // Once the ladder flag is cleared, the next retry goes through and the player dies
            // within the 7 s wait.
            g.Do("set 0 isClimbingLadder false\nwait 7");
            Assert.Contains("[Game] Player0 died (Blast).", g.Log);
            Assert.Equal(1, Count(g.Log, "declined the haunt"));
        }

        [Fact]
        public void AKillIsDeclinedForEachReasonThePlayerCannotDieOrNoRoom()
        {
            using var g = new TestGame();
            g.Do("land");
            string Reason()
            {
                // Plan reports through its out parameter why the player cannot be killed; null
                // means the kill may go ahead.
                HauntPlanner.Plan(new HauntRequest { type = HauntType.Kill, scale = 5.5f, seed = 1 }, Player(0), out string why);
                return why;
            }
            Assert.Null(Reason());
            // Each flag maps to its own refusal text, and it is reset after its check so that
            // reasons never overlap.
            foreach (var (field, reason) in new[] { ("isClimbingLadder", "on a ladder"), ("inTerminalMenu", "at the terminal"), ("inSpecialInteractAnimation", "busy (animation)"),
                         ("inVehicleAnimation", "in a vehicle"), ("jetpackControls", "flying a jetpack"), ("isUnderwater", "under water") })
            {
                g.Do($"set 0 {field} true");
                Assert.Equal(reason, Reason());
                g.Do($"set 0 {field} false");
            }
            // While a victim lock is held, a second kill is refused; releasing it keeps it out of
            // the checks that follow.
            VictimLock.Lock(Player(0), 5f);
            Assert.Equal("already being killed", Reason());
            VictimLock.Release();
            g.Do("leave");
            Assert.Equal("dying is not allowed right now", Reason());
            // Four walls closing around the player leave no space for the kill trumpet, which has
            // scale 5.5.
            g.Do("land\nwall 0 1 1.5 4 4 0.2\nwall 0 1 -1.5 4 4 0.2\nwall 1.5 1 0 0.2 4 4\nwall -1.5 1 0 0.2 4 4");
            Assert.Equal("no room for the big trumpet", Reason());
        }

        /// <summary>
        /// Spawns a kill trumpet straight from a plan, skipping scoring and haunting; Single
        /// requires the plan to yield exactly one spawn.
        /// </summary>
        static void ShowKill() =>
            TrumpetSpawner.Spawn(HauntPlanner.Plan(new HauntRequest { type = HauntType.Kill, scale = 5.5f, seed = 3, param = 1.8f, param2 = 0.5f }, Player(0), out _).Single(), isOrigin: true);

        [Fact]
        public void TheKillEndsQuietlyWhenTheVictimDiesFirstOrCannotDie()
        {
            // Each case gets a fresh game so that registry and lock state cannot leak between
            // them.
            using (var g = new TestGame())
            {
                g.Do("land");
                ShowKill();
                // Dying at 0.6 s, before the blast, removes the trumpet without any shake, leaves
                // no corpse expected, frees input, and the body gets no trumpet.
                g.Do("wait 0.6\ndie 0\nwait 1");
                Assert.Empty(Made("TootForTat_Trumpet"));
                Assert.DoesNotContain("Camera shake", g.Log);
                Assert.False(KillRegistry.TryConsume(0, out _));
                Assert.False(Player(0).disableMoveInput);
                Assert.True(Player(0).deadBody.GetComponentInChildren<CorpseTrumpet>() == null);
            }
            using (var g = new TestGame())
            {
                g.Do("land");
                ShowKill();
                // Dying at 2 s comes after the shake has started but before the blast kills, so no
                // Blast death is logged and no corpse is left expected.
                g.Do("wait 2\ndie 0\nwait 0.05");
                Assert.Contains("[HUD] Camera shake: VeryStrong", g.Log);
                Assert.DoesNotContain("died (Blast)", g.Log);
                Assert.False(KillRegistry.TryConsume(0, out _));
            }
            using (var g = new TestGame())
            {
                g.Do("land");
                ShowKill();
                // Leaving at 1.5 s forbids dying, so the blast still happens but the player lives
                // with input unlocked.
                g.Do("wait 1.5\nleave\nwait 2");
                Assert.Contains("The game does not allow dying right now, so the trumpet only blasted.", g.Log);
                Assert.False(Player(0).isPlayerDead || Player(0).disableMoveInput);
                Assert.False(KillRegistry.TryConsume(0, out _));
            }
        }

        [Fact]
        public void AnExpectedCorpseIsTakenOnceAndOnlyInTime()
        {
            using var g = new TestGame();
            var look = new KillRegistry.CorpseLook { size = 2f, length = 0.5f };
            KillRegistry.Expect(3, look, 1f);
            // An expected corpse look can be taken once, and a second take fails.
            Assert.True(KillRegistry.TryConsume(3, out var got));
            Assert.Equal(look, got);
            Assert.False(KillRegistry.TryConsume(3, out _));
            KillRegistry.Expect(3, look, 1f);
            // An expectation given 1 s lapses by 1.2 s.
            g.Do("wait 1.2");
            Assert.False(KillRegistry.TryConsume(3, out _));
            KillRegistry.Expect(3, look, 5f);
            // Cancel drops a pending expectation before it can be taken.
            KillRegistry.Cancel(3);
            Assert.False(KillRegistry.TryConsume(3, out _));
            KillRegistry.Expect(300, look, 5f);
            // Slot 300 is never handed back, even within its time.
            Assert.False(KillRegistry.TryConsume(300, out _));
        }

        [Fact]
        public void ADeathByAnythingElseCompletesThePunishmentOnlyWithinTheWindow()
        {
            using var g = new TestGame("Haunting.AttributionWindowSeconds = 5");
            g.Do("join 1\nland");
            var svc = TootHost.Instance.Annoyance;
            // Both players are marked, but their haunt times differ.
            foreach (int slot in new[] { 0, 1 }) svc.Mark(Player(slot), svc.Get(Player(slot)));
            svc.Get(Player(0)).lastHauntTime = Time.time;
            svc.Get(Player(1)).lastHauntTime = Time.time - 1.5f;
            // At death Player0 was haunted 4 s earlier, inside the 5 s window, while Player1 was
            // haunted 5.5 s earlier, outside it, so only Player0's punishment completes and
            // Player1 stays marked.
            g.Do("wait 4\ndie 0\ndie 1\nwait 0.1");
            Assert.Contains("Player0 has paid for their honking (died 4s after being haunted). Punishments so far: 1.", g.Log);
            Assert.True(svc.Get(Player(1)).marked);
        }

        [Fact]
        public void TheCorpseTrumpetFollowsTheNeckSwaysAndTootsWhenCarried()
        {
            using var g = new TestGame("Debug.Enabled = true");
            g.Do("land\nkey F9 ctrl\nwait 3.5");
            DeadBodyInfo body = Player(0).deadBody;
            CorpseTrumpet ct = body.GetComponentInChildren<CorpseTrumpet>();
            // "spine.004" is the bone the corpse trumpet is expected to follow.
            Transform neck = body.GetComponentsInChildren<Transform>().Single(t => t.name == "spine.004");
            Vector3 offset = ct.transform.position - neck.position;

            g.Do("carry 0\nwait 0.1");
            // Picking the body up plays a 1.80 s airhorn at volume 0.54, and the pitch may vary.
            Assert.Matches(@"\[Sound\] AirhornSFX \(1.80s\) pitch \d.\d\d volume 0.54", g.Log);
            Vector3 before = ct.transform.forward;
            g.Do("move 0 1 0 0\nwait 0.1");
            // Moving the carrier keeps the trumpet at its original offset from the neck, within
            // 0.01.
            Assert.True((ct.transform.position - neck.position - offset).magnitude < 0.01f);
            // Its facing still sways, turning by more than 0.5 degrees.
            Assert.True(Vector3.Angle(before, ct.transform.forward) > 0.5f);

            g.Do("drop 0\nwait 1\ncarry 0\nwait 0.1");
            // Each new pickup toots again.
            Assert.Equal(2, Count(g.Log, "volume 0.54"));
            Plugin.Cfg.CorpseToots.Value = false;
            g.Do("drop 0\nwait 1");
            // With CorpseToots turned off, dropping the body adds no further toot.
            Assert.Equal(2, Count(g.Log, "volume 0.54"));
        }

        [Fact]
        public void TheKillDummyIsBittenAFrozenBodyThatTogglesAway()
        {
            using var g = new TestGame("Debug.Enabled = true");
            g.Do("land\nkey F9 ctrl shift\nwait 0.1");
            GameObject root = Made("TootForTat_KillDummy").Single();
            // The dummy is placed 4 units ahead on z at ground level.
            Assert.Equal(new Vector3(0f, 0f, 4f), root.transform.position);
            Rigidbody[] bones = root.GetComponentsInChildren<Rigidbody>(true);
            // Until it is bitten, every bone is kinematic.
            Assert.All(bones, rb => Assert.True(rb.isKinematic));

            g.Do("wait 4");
            // After the bite, every bone except the head goes limp; the head is moved under
            // MapPropsContainer and thrown.
            Assert.All(bones.Where(rb => rb.name != "HeadSpring"), rb => Assert.False(rb.isKinematic));
            Transform head = bones.Single(rb => rb.name == "HeadSpring").transform;
            Assert.Equal("MapPropsContainer", head.parent.name);
            Assert.True(head.GetComponent<Rigidbody>().velocity.magnitude > 1f);
            Assert.True(root.GetComponentInChildren<CorpseTrumpet>() != null);
            // The dummy's death leaves the real player alive.
            Assert.False(Player(0).isPlayerDead);

            g.Do("key F9 ctrl shift\nwait 0.1");
            Assert.Contains("[Debug] Kill dummy removed.", g.Log);
            Assert.DoesNotContain(Engine.LiveObjects, o => o.name.StartsWith("TootForTat_") && o.activeInHierarchy);
            // A second toggle destroys the dummy along with its moved head, which Unity's
            // destroyed-object check reports as null.
            Assert.True(head == null);
        }
    }
}
