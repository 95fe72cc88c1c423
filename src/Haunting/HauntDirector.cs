/*
 * Runs on the host and schedules haunts for marked players. Each PlayerRecord's nextHauntTime is
 * the single timer, and every path rewrites it. Tick detects the start of a round and then walks
 * the marked players. It waits on any unconfirmed request, or sends a haunt once the timer has
 * passed while the player is alive and controlled. Doomed players always get the kill, and others
 * are haunted only when no living player is near. Requests are tracked in _pending by player key
 * until the victim reports a spawn, declines, or stays silent for six seconds. Confirmed haunts
 * advance hauntsSinceMarked, which sets the stage and through it the haunt type and cooldown.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using TootForTat.Annoyance;
using TootForTat.Net;
using Unity.Netcode;
using UnityEngine;

namespace TootForTat.Haunting
{
    /// <summary>Decides when a marked player gets haunted and what we are willing to get away with.</summary>
    internal sealed class HauntDirector
    {
        /// <summary>
        /// Supplies the player records and the marked and doomed events that the constructor
        /// subscribes to.
        /// </summary>
        private readonly AnnoyanceService _svc;
        private readonly System.Random _rng = new System.Random();
        /// <summary>
        /// Increases with every request so that replies can be matched against _pending. It starts
        /// at 1.
        /// </summary>
        private uint _nextHauntId = 1;
        /// <summary>
        /// Holds the round state from the previous Tick so that the moment a round begins can be
        /// caught.
        /// </summary>
        private bool _wasRoundActive;

        public const string HauntMessage = "Haunt";
        private static PluginConfig Cfg => Plugin.Cfg;

        public HauntDirector(AnnoyanceService svc)
        {
            _svc = svc;
            // Marking schedules the first haunt FirstHauntDelaySeconds ahead. Tick still waits for
            // an active round and, unless the player is doomed, for the player to be alone.
            svc.PlayerMarked += (p, r) => r.nextHauntTime = Time.time + Cfg.FirstHauntDelaySeconds.Value;
            // Doomed victims get dialled up as soon as the flag is raised, even if nobody haunted them before.
            svc.PlayerDoomed += (p, r) => r.nextHauntTime = Time.time;
        }

        /// <summary>
        /// True only while the ship has landed and is neither in its ship phase nor leaving.
        /// </summary>
        public static bool RoundActive =>
            StartOfRound.Instance != null && StartOfRound.Instance.shipHasLanded
            && !StartOfRound.Instance.inShipPhase && !StartOfRound.Instance.shipIsLeaving;

        /// <summary>
        /// Stage 3 is checked first, so stage 2 is skipped if Stage3AfterHaunts is not above
        /// Stage2AfterHaunts. For example, with thresholds 3 and 6, counts 0 to 2 give stage 1, 3
        /// to 5 give stage 2, and 6 or more give stage 3.
        /// </summary>
        public static int StageFor(PlayerRecord r)
        {
            if (r.hauntsSinceMarked >= Cfg.Stage3AfterHaunts.Value) return 3;
            if (r.hauntsSinceMarked >= Cfg.Stage2AfterHaunts.Value) return 2;
            return 1;
        }

        public void Tick()
        {
            float now = Time.time;
            bool round = RoundActive;
            // Only the change from inactive to active counts, so OnRoundStarted runs once per
            // round.
            if (round && !_wasRoundActive) OnRoundStarted(now);
            _wasRoundActive = round;

            foreach (var p in AnnoyanceService.ConnectedPlayers())
            {
                var r = _svc.Get(p);
                if (!r.marked) continue;

                // An unconfirmed request blocks further haunts for that player, and after six
                // seconds without a reply it is dropped. Confirmed entries stay in _pending and
                // fall through to the checks below.
                if (_pending.TryGetValue(r.key, out var pend) && !pend.confirmed)
                {
                    if (now - pend.sentAt > 6f) OnNoResponse(p, r, now);
                    continue;
                }
                // The pending timeout above also runs between rounds. Everything below needs an
                // active round, a living controlled player and an elapsed timer.
                if (!round || p.isPlayerDead || !p.isPlayerControlled || now < r.nextHauntTime) continue;

                if (r.doomed)
                    SendHaunt(p, r, HauntType.Kill);
                else if (IsAlone(p))
                    SendHaunt(p, r, WantsKill(p, r) ? HauntType.Kill : null);
            }
        }

        /// <summary>
        /// Doomed players are set to five seconds into the round. Others keep any later time
        /// already set, or else get the first-haunt delay plus up to 20 s of random spread. For
        /// example, with a 60 s delay at now 100 and a 0.5 roll, the time becomes 170.
        /// </summary>
        private void OnRoundStarted(float now)
        {
            foreach (var r in _svc.Records)
            {
                if (r.doomed)
                    r.nextHauntTime = now + 5f;
                else if (r.marked)
                    r.nextHauntTime = Mathf.Max(r.nextHauntTime,
                        now + Cfg.FirstHauntDelaySeconds.Value + (float)_rng.NextDouble() * 20f);
            }
        }

        // ---------------- acknowledgement ----------------
        private readonly Dictionary<string, Pending> _pending = new Dictionary<string, Pending>();
        /// <summary>
        /// Holds the player keys already warned about not answering, so the warning is logged once
        /// until that player confirms or declines.
        /// </summary>
        private readonly HashSet<string> _warnedNoResponse = new HashSet<string>();
        /// <summary>
        /// Stores the last decline reason per player. An entry here marks a retry loop, which
        /// lowers SendHaunt's log level, and a confirmed spawn clears it.
        /// </summary>
        private readonly Dictionary<string, string> _lastDecline = new Dictionary<string, string>();

        /// <summary>Seconds between retries while a victim is declining to take the trumpet.</summary>
        private const float DoomedRetrySeconds = 4f;

        /// <summary>
        /// Drops the silent request and backs off 30 s before trying again.
        /// </summary>
        private void OnNoResponse(PlayerControllerB p, PlayerRecord r, float now)
        {
            _pending.Remove(r.key);
            r.nextHauntTime = now + 30f;
            if (_warnedNoResponse.Add(r.key))
                Plugin.Log.LogWarning($"{p.playerUsername} did not react to a haunt request. Does this player have TootForTat installed?");
        }

        // ---------------- the hauntings ----------------

        /// <summary>No other living player is within the alone radius of the victim.</summary>
        private static bool IsAlone(PlayerControllerB victim)
        {
            // Test switch: fire even with party members near.
            if (Cfg.DebugEnabled.Value && Cfg.IgnoreAloneCheck.Value) return true;
            // Compares squared distances, so no square root is taken. A player exactly on the
            // radius counts as near.
            float r2 = Cfg.AloneRadius.Value * Cfg.AloneRadius.Value;
            foreach (var other in StartOfRound.Instance.allPlayerScripts)
            {
                // Null, dead or uncontrolled entries in allPlayerScripts never stop a haunt.
                if (other == null || other == victim || !other.isPlayerControlled || other.isPlayerDead) continue;
                if ((other.transform.position - victim.transform.position).sqrMagnitude <= r2) return false;
            }
            return true;
        }

        /// <summary>Whether this haunt should be the kill.</summary>
        private bool WantsKill(PlayerControllerB p, PlayerRecord r)
        {
            // A kill needs HauntsBeforeKill confirmed haunts, the player outside the ship room and
            // elevator unless AllowKillInShip is set, and then a successful KillChance roll.
            if (r.hauntsSinceMarked < Cfg.HauntsBeforeKill.Value) return false;
            if (!Cfg.AllowKillInShip.Value && (p.isInHangarShipRoom || p.isInElevator)) return false;
            return _rng.NextDouble() < Cfg.KillChance.Value;
        }

        private HauntType ChooseType(int stage)
        {
            switch (stage)
            {
                case 1:
                    return HauntType.Sneak;
                case 2:
                    // Stage 2 picks LurkDouble 30% of the time and Lurk otherwise.
                    return _rng.NextDouble() < 0.30 ? HauntType.LurkDouble : HauntType.Lurk;
                default:
                    // The stage 3 roll runs from 0 to 99. Below 25 gives Turnaround, 25 to 44
                    // Face, 45 to 64 Choir, 65 to 84 Peekaboo, and 85 to 99 Lurk.
                    int roll = _rng.Next(100);
                    if (roll < 25) return HauntType.Turnaround;
                    if (roll < 45) return HauntType.Face;
                    if (roll < 65) return HauntType.Choir;
                    if (roll < 85) return HauntType.Peekaboo;
                    return HauntType.Lurk;
            }
        }

        private float Cooldown(int stage)
        {
            float min, max;
            switch (stage)
            {
                case 1: min = Cfg.Stage1CooldownMin.Value; max = Cfg.Stage1CooldownMax.Value; break;
                case 2: min = Cfg.Stage2CooldownMin.Value; max = Cfg.Stage2CooldownMax.Value; break;
                default: min = Cfg.Stage3CooldownMin.Value; max = Cfg.Stage3CooldownMax.Value; break;
            }
            // Inverted config bounds collapse to min, and the result is uniform in [min, max). For
            // example, min 60, max 120 and a roll of 0.25 give 75.
            if (max < min) max = min;
            return min + (float)_rng.NextDouble() * (max - min);
        }

        private void SendHaunt(PlayerControllerB p, PlayerRecord r, HauntType? forced)
        {
            // The stage is recomputed from the record at send time. The kill uses the kill trumpet
            // scale, carries the corpse size and length in param and param2, and never attracts
            // enemies.
            int stage = StageFor(r);
            HauntType type = forced ?? ChooseType(stage);
            bool kill = type == HauntType.Kill;
            int minStage = Cfg.AttractEnemiesFromStage.Value;
            var req = new HauntRequest
            {
                hauntId = _nextHauntId++,
                type = type,
                stage = (byte)stage,
                scale = kill ? Cfg.KillTrumpetScale.Value : Cfg.TrumpetScale.Value,
                attractEnemies = !kill && minStage > 0 && stage >= minStage,
                seed = _rng.Next(),
                param = kill ? Cfg.CorpseTrumpetSize.Value : 0f,
                param2 = kill ? Cfg.CorpseTrumpetLength.Value : 0f,
            };
            // This overwrites any earlier entry for the player, so replies that carry an older
            // hauntId are ignored.
            _pending[r.key] = new Pending { hauntId = req.hauntId, stage = stage, sentAt = Time.time };
            // Far enough out that retries don't overlap: after a decline we retry every few seconds.
            r.nextHauntTime = Time.time + 10f;

            string why = $"Haunting {p.playerUsername}: {type}{(r.doomed ? " (over the kill threshold)" : "")} (stage {stage}, haunt #{r.hauntsSinceMarked + 1}, enemies {(req.attractEnemies ? "attracted" : "not attracted")})";
            if (_lastDecline.ContainsKey(r.key)) Plugin.Log.LogDebug(why); else Verbose(why);   // retries after a decline don't spam the info log
            // Goes to the victim's client. When the victim is the host, NetChannel dispatches the
            // message locally.
            NetChannel.Send(HauntMessage, p.actualClientId, (ref FastBufferWriter w) => req.Write(ref w));
        }

        public void OnSpawnReported(PlayerControllerB p, TrumpetSpawn msg)
        {
            var r = _svc.Get(p);
            float now = Time.time;
            // A reply must match the current pending hauntId. Every matching report refreshes
            // lastHauntTime, which OnMarkedPlayerDied uses for attribution.
            if (!_pending.TryGetValue(r.key, out var pend) || pend.hauntId != msg.hauntId)
                return;
            r.lastHauntTime = now;
            // Only the first report confirms the haunt, counts it and sets the cooldown. Doomed
            // players are retried after a flat 15 s instead.
            if (pend.confirmed) return;
            pend.confirmed = true;
            _warnedNoResponse.Remove(r.key);
            _lastDecline.Remove(r.key);

            if (r.marked)
            {
                r.hauntsSinceMarked++;
                r.nextHauntTime = now + (r.doomed ? 15f : Cooldown(pend.stage));
            }
        }

        public void OnDeclined(PlayerControllerB p, uint hauntId, string reason)
        {
            var r = _svc.Get(p);
            // A matching decline clears the request so Tick can retry it. The retry comes every
            // DoomedRetrySeconds for doomed players and every 12 s otherwise, and the declined
            // haunt never counts towards hauntsSinceMarked.
            if (!_pending.TryGetValue(r.key, out var pend) || pend.hauntId != hauntId) return;

            _pending.Remove(r.key);
            _warnedNoResponse.Remove(r.key);
            float retry = r.doomed ? DoomedRetrySeconds : 12f;
            r.nextHauntTime = Time.time + retry;
            // Say why only when the reason changes.
            if (!_lastDecline.TryGetValue(r.key, out string last) || last != reason)
                Verbose($"{p.playerUsername} declined the haunt ({reason}); trying again every {retry:0} s.");
            _lastDecline[r.key] = reason;
        }

        /// <summary>The marked player died. Punish if the flag is plausibly their fault.</summary>
        public void OnMarkedPlayerDied(PlayerControllerB p, PlayerRecord r)
        {
            // Attribution rests on lastHauntTime, which only confirmed spawn reports set. A death
            // inside AttributionWindowSeconds completes the punishment and drops any pending
            // request.
            float sinceHaunted = Time.time - r.lastHauntTime;
            if (sinceHaunted <= Cfg.AttributionWindowSeconds.Value)
            {
                _pending.Remove(r.key);
                _svc.CompletePunishment(p, r, $"died {sinceHaunted:0}s after being haunted");
            }
            else
            {
                Verbose($"{p.playerUsername} died while marked, but no haunt in the last {Cfg.AttributionWindowSeconds.Value:0}s - still marked.");
            }
        }

        // ---------------- debug ----------------
        private int _debugCycle;

        public void DebugHauntNow(PlayerControllerB p, bool cycleTypes)
        {
            var r = _svc.Get(p);
            // Marks the player first if needed.
            if (!r.marked) _svc.Mark(p, r);
            HauntType? forced = null;
            if (cycleTypes)
            {
                // With cycleTypes set, each call steps to the next non-kill type in enum order and
                // wraps around. Otherwise the stage decides the type.
                var all = Array.FindAll((HauntType[])Enum.GetValues(typeof(HauntType)), t => t != HauntType.Kill);
                forced = all[_debugCycle++ % all.Length];
            }
            SendHaunt(p, r, forced);
        }

        /// <summary>Debug: attempt the (possibly fatal) full-size kill trumpet, as the threshold would.</summary>
        public void DebugKillNow(PlayerControllerB p)
        {
            var r = _svc.Get(p);
            if (!r.marked) _svc.Mark(p, r);
            SendHaunt(p, r, HauntType.Kill);
        }

        /// <summary>
        /// Diagnostics: with <c>Debug: Enabled</c> they go to the info log, otherwise to the debug log.
        /// </summary>
        private static void Verbose(string msg)
        {
            if (Cfg.DebugEnabled.Value) Plugin.Log.LogInfo(msg);
            else Plugin.Log.LogDebug(msg);
        }

        /// <summary>
        /// Tracks one outstanding request. Its stage picks the cooldown once the haunt is
        /// confirmed, and sentAt drives the six-second timeout.
        /// </summary>
        private sealed class Pending
        {
            public uint hauntId;
            public int stage;
            public float sentAt;
            public bool confirmed;
        }
    }
}
