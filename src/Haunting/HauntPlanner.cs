/*
 * Runs on the victim's client and turns a HauntRequest into a list of TrumpetSpawn entries. All
 * the randomness comes from a System.Random seeded with req.seed, so the same request, pose and
 * surroundings give the same rolls. Each haunt type picks a yaw range, distance and height around
 * the camera and passes them to Spot or FitAtYaw. Those call TrumpetSpace.Fit and rate the result
 * by Fit, Length, Dist and Score. Make and MakeWorld then encode the chosen placement with an
 * anchor, a per-spawn seed and a scale shrunk by the fit. Only the kill can be declined, either
 * because of the player's state or because no spot fits well enough.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using TootForTat.Net;
using TootForTat.Trumpet;
using UnityEngine;

namespace TootForTat.Haunting
{
    /// <summary>
    /// Turns a haunt request into trumpet spawns placed around the victim's own view; the placements below
    /// all pass through <see cref="TrumpetSpace.Fit"/>.
    /// </summary>
    internal static class HauntPlanner
    {
        /// <summary>
        /// Pitch ratios handed to the choir voices in circle order. PlanChoir picks at most five
        /// voices, so every entry can be used.
        /// </summary>
        private static readonly float[] ChordIntervals = { 1.0f, 1.26f, 1.5f, 2.0f, 1.12f };
        /// <summary>
        /// Shared across all plans. Only its low 24 bits reach the trumpet ID, so those bits repeat
        /// every 16,777,216 spawns.
        /// </summary>
        private static uint _counter;

        /// <remarks>
        /// <paramref name="declineReason"/> carries a reason back to the director when the kill cannot be
        /// placed. Other haunts are not declined.
        /// </remarks>
        public static List<TrumpetSpawn> Plan(HauntRequest req, PlayerControllerB me, out string declineReason)
        {
            declineReason = null;
            var rng = new System.Random(req.seed);
            var list = new List<TrumpetSpawn>();
            var head = me.gameplayCamera.transform;
            // Truncated to a byte. It goes into each spawn and into the top byte of each trumpet
            // ID.
            byte player = (byte)me.playerClientId;
            float scale = req.scale;

            switch (req.type)
            {
                case HauntType.Sneak:
                    // Sneak is placed 110 to 180 degrees to either side, meaning behind the
                    // player, 12 to 20 m out, with 4 passed to TrumpetSpace.Fit as the minimum
                    // distance.
                    AddWorld(list, req, me, rng, Spot(head, rng, 110f, 180f, 12f, 20f, 4f, scale, 0.25f), TrumpetScript.Sneak);
                    break;
                case HauntType.Lurk:
                    AddWorld(list, req, me, rng, Spot(head, rng, 60f, 180f, 5f, 10f, 2.5f, scale, 0.25f), TrumpetScript.Lurk);
                    break;
                case HauntType.LurkDouble:
                    // Two Lurk trumpets are drawn independently, and the second one starts 2.2 s
                    // later.
                    AddWorld(list, req, me, rng, Spot(head, rng, 60f, 180f, 5f, 10f, 2.5f, scale, 0.25f), TrumpetScript.Lurk, 0f);
                    AddWorld(list, req, me, rng, Spot(head, rng, 60f, 180f, 5f, 10f, 2.5f, scale, 0.25f), TrumpetScript.Lurk, 2.2f);
                    break;

                case HauntType.Turnaround:
                    {
                        // Where the victim just looked from: as close behind them as the trumpet will fit.
                        var pl = Spot(head, rng, 170f, 180f, 1.6f, 1.6f, 0.9f, scale, 0.05f);
                        // The offset is measured from the player's body rather than the camera,
                        // and the rotation is identity.
                        list.Add(Make(req, player, rng, Anchor.FollowWorld, pl.Pos - me.transform.position, Quaternion.identity, pl.Fit, TrumpetScript.Turnaround));
                        break;
                    }
                case HauntType.Face:
                    {
                        // Straight along the view, right in their face.
                        var pl = Spot(head, rng, 0f, 0f, 1.3f, 1.3f, 0.7f, scale, 0.05f);
                        // The offset is moved into the body's yaw frame for the FollowYaw anchor,
                        // so looking up or down does not change it.
                        list.Add(Make(req, player, rng, Anchor.FollowYaw, ToYawFrame(me, pl.Pos - me.transform.position), Quaternion.identity,
                            pl.Fit, TrumpetScript.Face));
                        break;
                    }
                case HauntType.Choir:
                    PlanChoir(list, req, me, rng);
                    break;
                case HauntType.Peekaboo:
                    {
                        // Peekaboo is placed 65 to 80 degrees to either side, 4 to 6 m out.
                        var pl = Spot(head, rng, 65f, 80f, 4f, 6f, 2f, scale, 0.25f);
                        list.Add(Make(req, player, rng, Anchor.FollowYaw, ToYawFrame(me, pl.Pos - me.transform.position), Quaternion.identity,
                            pl.Fit, TrumpetScript.Peekaboo));
                        break;
                    }

                case HauntType.Kill:
                    declineReason = WhyNoKill(me);
                    if (declineReason == null)
                    {
                        // Preferably a little off to one side of the view; failing that, anywhere around them
                        // if that fits clearly better.
                        var pl = Spot(head, rng, 0f, 25f, KillSequence.Distance, KillSequence.Distance, KillSequence.MinDistance, scale, 0f, KillSequence.MinLength, blastsOnHead: true);
                        if (pl.Fit < 1f || pl.Length < 1f)
                        {
                            var wide = Spot(head, rng, 0f, 180f, KillSequence.Distance, KillSequence.Distance, KillSequence.MinDistance, scale, 0f, KillSequence.MinLength, blastsOnHead: true);
                            if (wide.Score > pl.Score + 0.5f) pl = wide;
                        }
                        // The kill is declined when the best fit is under 0.6.
                        if (pl.Fit < 0.6f)
                        {
                            declineReason = "no room for the big trumpet";
                        }
                        else
                        {
                            if (Plugin.Cfg.DebugEnabled.Value)
                            {
                                // Horizontal angle between the view and the trumpet, used only for
                                // the debug log.
                                float off = Vector3.Angle(Vector3.ProjectOnPlane(head.forward, Vector3.up), Vector3.ProjectOnPlane(pl.Pos - head.position, Vector3.up));
                                Plugin.Log.LogInfo($"[Debug] Kill trumpet {pl.Dist:0.00} m away at {off:0}° from the view, size {pl.Fit:0.00}, length {pl.Length:0.00}.");
                            }
                            var spawn = MakeWorld(req, me, rng, pl, head, TrumpetScript.KillLunge);
                            // Corpse size and length ride along in param and param2, and enemy
                            // attraction is turned off for the kill spawn.
                            spawn.param = req.param;
                            spawn.param2 = req.param2;
                            spawn.attractEnemies = false;
                            list.Add(spawn);
                        }
                    }
                    break;
            }
            return list;
        }

        // ------------------------------------------------------------------
        private static string WhyNoKill(PlayerControllerB me)
        {
            // The checks run in order, and the first one that fails becomes the decline reason.
            // Null means the kill may go ahead.
            if (me.isPlayerDead || !me.isPlayerControlled) return "not alive";
            // One kill at a time.
            if (VictimLock.Active) return "already being killed";
            if (me.isClimbingLadder) return "on a ladder";
            if (me.inTerminalMenu) return "at the terminal";
            if (me.inSpecialInteractAnimation || me.inAnimationWithEnemy != null) return "busy (animation)";
            if (me.inVehicleAnimation) return "in a vehicle";
            if (me.jetpackControls) return "flying a jetpack";
            if (me.isUnderwater) return "under water";
            if (!me.AllowPlayerDeath()) return "dying is not allowed right now";
            return null;
        }

        private static void PlanChoir(List<TrumpetSpawn> list, HauntRequest req, PlayerControllerB me, System.Random rng)
        {
            var head = me.gameplayCamera.transform;
            // Plans three to five voices from a random start yaw. The 24 candidates sit every 15
            // degrees with up to 4 degrees of jitter, each 4 to 6 m out and between -0.2 and 0.3 m
            // in height.
            int count = 3 + rng.Next(3);
            float start = (float)rng.NextDouble() * 360f;
            // Score candidate spots all around the circle, then pick the best that are far enough apart.
            var options = new List<Option>(24);
            for (int i = 0; i < 24; i++)
            {
                float yaw = start + i * 15f + RandomRange(rng, -4f, 4f);
                options.Add(new Option { yaw = yaw, pl = FitAtYaw(head, yaw, RandomRange(rng, 4f, 6f), RandomRange(rng, -0.2f, 0.3f), 1.8f, req.scale, 1f) });
            }
            options.Sort((a, b) => b.pl.Score.CompareTo(a.pl.Score));
            // The minimum separation shrinks as voices are added: 60 degrees for three, 45 for
            // four and 36 for five.
            float minSep = 180f / count;
            var picked = new List<Option>();
            // Voices need a fit of at least 0.6. If fewer than two pass, Pick runs again with no
            // fit floor, keeping the earlier picks and the same separation.
            Pick(options, picked, count, minSep, 0.60f);
            // Two voices are still a chord.
            if (picked.Count < 2) Pick(options, picked, 2, minSep, 0.0f);
            // Voices are sorted by increasing yaw from start, so the 0.3 s delays sweep around the
            // circle.
            picked.Sort((a, b) => Mathf.Repeat(a.yaw - start, 360f).CompareTo(Mathf.Repeat(b.yaw - start, 360f)));
            // Voices blow close together and in the order around the circle.
            for (int i = 0; i < picked.Count; i++)
            {
                var voice = MakeWorld(req, me, rng, picked[i].pl, head, TrumpetScript.ChoirVoice, 0.3f * i);
                voice.param = ChordIntervals[i % ChordIntervals.Length];
                list.Add(voice);
            }
        }

        /// <summary>
        /// Walks the candidates in score order and stops once count is reached. It accepts any
        /// candidate with at least minFit whose yaw is at least minSep from every pick so far, and
        /// DeltaAngle handles the wrap at 360 degrees.
        /// </summary>
        private static void Pick(List<Option> sorted, List<Option> picked, int count, float minSep, float minFit)
        {
            // Greedy by placement score: best fit first, some separation between trumpets, never squeezed.
            foreach (var o in sorted)
            {
                if (picked.Count >= count) break;
                if (o.pl.Fit < minFit) continue;
                bool clash = false;
                foreach (var p in picked) if (Mathf.Abs(Mathf.DeltaAngle(p.yaw, o.yaw)) < minSep) { clash = true; break; }
                if (!clash) picked.Add(o);
            }
        }

        private static void AddWorld(List<TrumpetSpawn> list, HauntRequest req, PlayerControllerB me, System.Random rng, TrumpetSpace.Placement pl, TrumpetScript script, float delay = 0f)
            => list.Add(MakeWorld(req, me, rng, pl, me.gameplayCamera.transform, script, delay));

        private static TrumpetSpawn MakeWorld(HauntRequest req, PlayerControllerB me, System.Random rng, TrumpetSpace.Placement pl, Transform head, TrumpetScript script, float delay = 0f)
        {
            var pos = pl.Pos;
            // Turns the trumpet to face the camera.
            var rot = Quaternion.LookRotation(head.position - pos);
            // On a moving elevator the trumpet rides along in the elevator's own frame.
            var elevator = StartOfRound.Instance.elevatorTransform;
            // When the player's moving parent is the elevator, position and rotation are converted
            // into the elevator's local frame under the Ship anchor. Otherwise they are stored as
            // World.
            var spawn = TrumpetFactory.MovingParentFor(me) == elevator && elevator != null
                ? Make(req, (byte)me.playerClientId, rng, Anchor.Ship, elevator.InverseTransformPoint(pos), Quaternion.Inverse(elevator.rotation) * rot, pl.Fit, script, delay)
                : Make(req, (byte)me.playerClientId, rng, Anchor.World, pos, rot, pl.Fit, script, delay);
            // Only world-placed spawns carry the fitted length, since Make sets it to 1.
            spawn.length = pl.Length;
            return spawn;
        }

        private static TrumpetSpawn Make(HauntRequest req, byte player, System.Random rng, Anchor anchor, Vector3 pos, Quaternion rot, float fit, TrumpetScript script, float delay = 0f)
        {
            return new TrumpetSpawn
            {
                trumpetId = (((uint)player) << 24) | (++_counter & 0x00FFFFFF),
                hauntId = req.hauntId,
                player = player,
                anchor = anchor,
                pos = pos,
                rot = rot,
                // Shrink with the fit:
                scale = req.scale * fit,
                script = script,
                delay = delay,
                seed = rng.Next(),
                attractEnemies = req.attractEnemies,
                length = 1f,
            };
        }

        /// <summary>
        /// Returns a uniform value in [min, max).
        /// </summary>
        private static float RandomRange(System.Random rng, float min, float max)
            => min + (float)rng.NextDouble() * (max - min);

        /// <summary>A legible angle, then the first of a few tries that fits, else the best scored.</summary>
        private static TrumpetSpace.Placement Spot(Transform head, System.Random rng, float angleMin, float angleMax, float distMin, float distMax, float relaxedMin, float scale, float heightJitter = 0.25f, float minLength = 1f, bool blastsOnHead = false)
        {
            // Makes up to 24 random tries on either side of the head's yaw. The first try with
            // full fit, full length and a distance of at least distMin is returned at once.
            // Otherwise the highest-scoring try is returned.
            TrumpetSpace.Placement best = default(TrumpetSpace.Placement);
            bool have = false;
            for (int attempt = 0; attempt < 24; attempt++)
            {
                float side = rng.Next(2) == 0 ? -1f : 1f;
                float yaw = head.eulerAngles.y + side * RandomRange(rng, angleMin, angleMax);
                var pl = FitAtYaw(head, yaw, RandomRange(rng, distMin, distMax), RandomRange(rng, -heightJitter, heightJitter), relaxedMin, scale, minLength, blastsOnHead);
                if (pl.Fit >= 1f && pl.Length >= 1f && pl.Dist >= distMin - 0.01f) return pl;
                if (!have || pl.Score > best.Score) { best = pl; have = true; }
            }
            return best;
        }

        private static TrumpetSpace.Placement FitAtYaw(Transform head, float yaw, float dist, float heightOffset, float minDist, float scale, float minLength = 1f, bool blastsOnHead = false)
        {
            // Builds a horizontal direction from the yaw, scales it by dist and adds the vertical
            // offset. Fit receives its unit direction and length, measured from the head position.
            var d = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * dist + Vector3.up * heightOffset;
            return TrumpetSpace.Fit(head.position, d.normalized, d.magnitude, minDist, scale, minLength, blastsOnHead);
        }

        // World directions relative to how the player is facing (the head tilts when they look up or down).
        private static Vector3 ToYawFrame(PlayerControllerB me, Vector3 worldOffset)
            => Quaternion.Inverse(Quaternion.Euler(0f, me.transform.eulerAngles.y, 0f)) * worldOffset;

        /// <summary>
        /// A choir candidate holds the yaw it was aimed at and the placement found there.
        /// </summary>
        private struct Option
        {
            public float yaw;
            public TrumpetSpace.Placement pl;
        }
    }
}
