/*
 * Spawns a trumpet where a spawn message says, keeps its record in a table keyed by trumpet id,
 * and runs the message's script as a coroutine on the trumpet itself. Every script plays its sound
 * through BlastNow. The kill script hands the trumpet and a PlayerVictim to KillSequence.Run,
 * which pops it in, pauses, lunges it onto the head, trembles until the blast and then kills. Only
 * the origin machine decides: it sends Blast or Dismiss through SendEvent, and OnEvent sets flags
 * on the other machines' records, which their scripts poll each frame. A record leaves the table
 * when its script ends, or through Prune once its trumpet object is gone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using TootForTat.Trumpet;
using TootForTat.Net;
using TootForTat.Patches;
using UnityEngine;

namespace TootForTat.Haunting;

/// <summary>
/// What a kill asks for from a victim.
/// </summary>
internal abstract class KillVictim
{
    /// <summary>What the jaws close around.</summary>
    public abstract Transform Head { get; }

    /// <summary>What the shell follows. A player's head bobs with every footstep;
    /// the body does not.</summary>
    public abstract Transform Anchor { get; }

    /// <summary>
    /// Polled every frame during the pause and while stuck: true before the lunge sends the trumpet
    /// away, and true while stuck brings the blast on early.
    /// </summary>
    public abstract bool IsDead { get; }

    /// <summary>True on the machine whose decisions count.</summary>
    public abstract bool DecidesBlast { get; }
    /// <summary>
    /// Read only where DecidesBlast is false; when it turns true the stuck loop ends there, so
    /// those machines blast along with the deciding one.
    /// </summary>
    public virtual bool BlastAnnounced => false;

    /// <summary>The victim sees the bite from inside: the trumpet sinks a little
    /// further in and its bell pulls back.</summary>
    public virtual bool SeenFromInside => false;

    /// <summary>
    /// Called once, before the try block whose finally calls End, so every sequence that begins is
    /// paired with one End.
    /// </summary>
    public virtual void Begin()
    {
    }

    /// <summary>The jaws have closed.</summary>
    public virtual void OnStuck()
    {
    }

    /// <summary>The trumpet has taken the victim and is about to blast.</summary>
    public virtual void OnBlast()
    {
    }

    /// <summary>The script is over, whether or not it blasted.</summary>
    public virtual void End(bool blasted)
    {
    }

    /// <summary>
    /// Only called where DecidesBlast is true, KillDelay after the blast starts, with the push
    /// direction times 11 plus 4 upward as the body's velocity.
    /// </summary>
    public abstract void Kill(Vector3 bodyVelocity);
}

/// <summary>
/// The sequence and the scare for any kill the threshold decides: the trumpet rises
/// off its tail, bites, blasts, and the body is taken when the music does. A player or
/// a corpse, told apart only by what the victim does.
/// </summary>
internal static class KillSequence
{
    public const float Distance = 3.5f;
    public const float MinLength = 0.3f;
    public const float MinDistance = 1.3f;

    /// <summary>
    /// Phase lengths in seconds. The blast falls at their sum, 0.35 + 0.7 + 0.3 + 1.3 = 2.65 s
    /// after the sequence starts.
    /// </summary>
    const float PopIn = 0.35f;
    const float Pause = 0.7f;
    const float Lunge = 0.3f;
    const float Stuck = 1.3f;
    /// <summary>
    /// Playing the inhale at 0.6 pitch stretches it to length / 0.6. A 1.2 s clip lasts 2 s, so it
    /// starts 0.65 s into the sequence and ends on the blast.
    /// </summary>
    const float InhalePitch = 0.6f;

    /// <summary>
    /// Used both as the small tremble during the pause and as the wait between the blast starting
    /// and the kill. That wait comes off the remaining blast time, so the overall timing is
    /// unchanged.
    /// </summary>
    const float KillDelay = 0.2f;

    public static IEnumerator Run(TrumpetBehaviour tb, KillVictim v, System.Random rng)
    {
        // The offset is the trumpet's current position minus the anchor, and it is not turned with
        // the victim's yaw. The trumpet therefore stays exactly where it is, relative to the body,
        // as the victim moves.
        tb.FollowTarget = v.Anchor;
        tb.FollowInYawFrame = false;
        tb.FollowOffset = tb.transform.position - v.Anchor.position;
        v.Begin();

        bool blasted = false;
        Coroutine inhale = null;

        // The finally calls End on every way out of the try: the early exit when the victim dies
        // during the pause, a normal finish, or an exception.
        try
        {
            // Drawn up front from the rng that was seeded from the message, so machines drawing in
            // the same order get the same clip and pitch.
            var sound = SoundBank.Kill(rng);
            float pitch = sound != null ? sound.RandomPitch(rng) : 1f;
            float blastAt = Time.time + PopIn + Pause + Lunge + Stuck;
            // The inhale is scheduled back from blastAt. If its stretched length exceeds the time
            // left, its start is already past and PlayAt plays it at once.
            if (SoundBank.Inhale != null)
            {
                inhale = tb.StartCoroutine(PlayAt(tb, SoundBank.Inhale, InhalePitch,
                    blastAt - SoundBank.Inhale.length / InhalePitch));
            }

            yield return tb.PopIn(PopIn);

            // A small shake during the pause: KillDelay is 0.2.
            tb.Tremble = KillDelay;
            float pauseEnd = Time.time + Pause;
            while (Time.time < pauseEnd && !v.IsDead) yield return null;
            // The victim died before the lunge, so the pending inhale is stopped and the trumpet
            // leaves silently. blasted stays false, so End learns there was no blast.
            if (v.IsDead)
            {
                if (inhale != null) tb.StopCoroutine(inhale);
                yield return tb.ShrinkOut(0.3f, silent: true);
                yield break;
            }

            Transform head = v.Head;
            Transform anchor = v.Anchor;

            // From here only the lunge moves the trumpet: it no longer turns to face the player or
            // keeps clear of their eyes.
            tb.Tremble = 0;
            tb.ClearanceFrom = null;
            tb.FaceTarget = null;
            tb.FollowSharpness = 0;

            Vector3 toHead = head.position - tb.transform.position;
            // Within 1 cm of the head (sqrMagnitude 1e-4) the direction is unreliable, so the
            // head's forward is used instead.
            Vector3 pushDir = toHead.sqrMagnitude > 1e-4f ? toHead.normalized : head.forward;

            // On the victim's own screen the mouth goes past the head: at scale 2 that is 7 cm
            // along the push direction.
            float sink = v.SeenFromInside ? 0.035f * tb.Scale : 0f;
            Vector3 from = tb.FollowOffset;
            // Expressed relative to the anchor, because FollowOffset is measured from the anchor.
            Vector3 to = head.position + pushDir * sink - anchor.position;
            for (float t = 0; t < Lunge; t += Time.deltaTime)
            {
                float e = t / Lunge;
                // Cubic ease-in. At half the lunge (0.15 s) only 12.5% of the way is covered, so
                // it creeps and then snaps shut.
                e = e * e * e;
                tb.FollowOffset = Vector3.LerpUnclamped(from, to, e);
                yield return null;
            }
            // The loop stops as soon as t reaches Lunge, so its last step can fall short of the
            // target; the offset is set to the target exactly.
            tb.FollowOffset = to;

            v.OnStuck();
            float stuckStart = Time.time;
            // Bounds the wait on machines that do not decide, so a lost Blast event still ends
            // their script 3 s after the blast was due.
            float giveUp = blastAt + 3f;
            while (true)
            {
                // k goes from 0 to 1 over Stuck seconds, and the tremble follows k². Halfway, k =
                // 0.5 gives 0.15 + 1.45 × 0.25 ≈ 0.51. Seen from inside the bell pulls back by up
                // to 0.15; from outside it flares by up to 0.12.
                float k = Mathf.Clamp01((Time.time - stuckStart) / Stuck);
                tb.Tremble = Mathf.Lerp(0.15f, 1.6f, k * k);
                tb.ExtraBell = (v.SeenFromInside ? -0.15f : 0.12f) * k;
                tb.ExtraShaft = -0.06f * k;
                // The deciding machine blasts on time, or early if the victim dies. The others
                // wait for the announced blast, a death or giveUp, whichever comes first.
                if (v.DecidesBlast)
                {
                    if (v.IsDead || Time.time >= blastAt) break;
                }
                else if (v.BlastAnnounced || v.IsDead || Time.time >= giveUp) break;
                yield return null;
            }

            // Set before OnBlast, so End still reports a blast if a later step throws.
            blasted = true;
            v.OnBlast();
            tb.Tremble = 0;
            tb.FollowTarget = null;   // it stops following and hangs where it bit
            float duration = tb.StartBlast(sound, pitch);
            // Starts from whatever ExtraBell and ExtraShaft the stuck loop left, and runs
            // alongside the rest of the sequence.
            tb.StartCoroutine(BellPunch(tb));

            if (v.DecidesBlast)
            {
                // Only the deciding machine kills. For a level push the body's speed is √(11² +
                // 4²) ≈ 11.7. The remaining wait is cut by the delay, and it is clamped at zero
                // for clips shorter than 0.2 s.
                yield return new WaitForSeconds(KillDelay);
                v.Kill(pushDir * 11f + Vector3.up * 4f);
                duration = Mathf.Max(0f, duration - KillDelay);
            }

            yield return new WaitForSeconds(duration);
            yield return tb.ShrinkOut(0.5f, silent: true);
        }
        finally
        {
            v.End(blasted);
        }
    }

    /// <summary>
    /// Polls once a frame. If the time is already past, the clip plays on the first step, during
    /// the StartCoroutine call.
    /// </summary>
    static IEnumerator PlayAt(TrumpetBehaviour tb, AudioClip clip, float pitch, float at)
    {
        while (Time.time < at) yield return null;
        tb.PlayClip(clip, pitch);
    }

    /// <summary>The breath the trumpet takes as it blasts: the bell wells up,
    /// and lets go on the note.</summary>
    static IEnumerator BellPunch(TrumpetBehaviour tb)
    {
        // The swell is a quick linear rise over 0.07 s to 0.5 on the bell and 0.15 on the shaft,
        // starting from the values left by the stuck loop.
        float bell0 = tb.ExtraBell, shaft0 = tb.ExtraShaft;
        const float Up = 0.07f, Down = 0.8f;
        for (float t = 0; t < Up; t += Time.deltaTime)
        {
            float a = t / Up;
            tb.ExtraBell = Mathf.Lerp(bell0, 0.5f, a);
            tb.ExtraShaft = Mathf.Lerp(shaft0, 0.15f, a);
            yield return null;
        }
        for (float t = 0; t < Down; t += Time.deltaTime)
        {
            // Quadratic ease-out: at 0.4 s, a = 1 − 0.5² = 0.75, so three quarters of the way
            // back.
            float a = 1f - Mathf.Pow(1f - t / Down, 2f);
            tb.ExtraBell = Mathf.Lerp(0.5f, 0f, a);
            tb.ExtraShaft = Mathf.Lerp(0.15f, 0f, a);
            yield return null;
        }
        // Both loops can stop short of their ends, so the offsets are zeroed exactly.
        tb.ExtraBell = 0;
        tb.ExtraShaft = 0;
    }
}

/// <summary>
/// A player. The player's own machine does the deciding; the others play the
/// blast when the event arrives.
/// </summary>
internal sealed class PlayerVictim : KillVictim
{
    /// <summary>
    /// The shared record is read live, so a blastEvent that OnEvent sets is seen by the stuck loop.
    /// </summary>
    readonly TrumpetSpawner.Active _a;

    PlayerControllerB Target => _a.target;

    public PlayerVictim(TrumpetSpawner.Active a)
    {
        _a = a;
    }

    public override Transform Head => Target.gameplayCamera.transform;
    public override Transform Anchor => Target.transform;
    /// <summary>
    /// Also covers a destroyed player, because Unity objects compare equal to null once destroyed.
    /// </summary>
    public override bool IsDead => Target == null || Target.isPlayerDead;
    /// <summary>
    /// The origin machine both decides the blast and sees the bite from inside.
    /// </summary>
    public override bool DecidesBlast => _a.isOrigin;
    public override bool BlastAnnounced => _a.blastEvent;
    public override bool SeenFromInside => _a.isOrigin;

    public override void Begin()
    {
        // The corpse's look comes from the message's params when they are positive, otherwise from
        // config. It is registered for 30 s on every machine, before the origin check.
        var look = new KillRegistry.CorpseLook
        {
            size = _a.msg.param > 0 ? _a.msg.param : Plugin.Cfg.CorpseTrumpetSize.Value,
            length = _a.msg.param2 > 0 ? _a.msg.param2 : Plugin.Cfg.CorpseTrumpetLength.Value
        };
        KillRegistry.Expect(_a.msg.player, look, 30f);
        if (!_a.isOrigin) return;

        // Only on the victim's machine: input stays locked for at most 10 s, and the view turns to
        // the trumpet over 0.35 s, the same time as the pop-in.
        VictimLock.Lock(Target, 10f);
        _a.tb.StartCoroutine(TurnToFace(Target, _a.tb.transform, 0.35f));
    }

    public override void OnStuck()
    {
        if (!_a.isOrigin) return;
        if (HUDManager.Instance != null) HUDManager.Instance.ShakeCamera((ScreenShakeType)4);
    }

    public override void OnBlast()
    {
        if (!_a.isOrigin) return;

        // Died before the blast: there is no kill here for a corpse to claim.
        if (IsDead) KillRegistry.Cancel(_a.msg.player);

        // Sent from the origin machine only. On the others OnEvent sets blastEvent, which ends
        // their stuck loop.
        TrumpetSpawner.Emit(_a, TrumpetEventType.Blast);
        if (HUDManager.Instance != null) HUDManager.Instance.ShakeCamera(ScreenShakeType.VeryStrong);
    }

    public override void Kill(Vector3 bodyVelocity)
    {
        // The lock is released first, so neither the early return nor a refused death leaves the
        // player frozen.
        VictimLock.Release();
        if (IsDead) return;

        Target.KillPlayer(bodyVelocity, true, CauseOfDeath.Blast, DeadBodyPatch.SpringRagdoll);
        if (!IsDead)
        {
            // The game would not allow it; a body is not left where it is not earned.
            KillRegistry.Cancel(_a.msg.player);
            Plugin.Log.LogInfo("The game does not allow dying right now, so the trumpet only blasted.");
        }
    }

    public override void End(bool blasted)
    {
        // Release returns at once when nothing is locked, so calling it after Kill does nothing. A
        // sequence without a blast withdraws the expected corpse on every machine.
        if (_a.isOrigin) VictimLock.Release();
        if (!blasted) KillRegistry.Cancel(_a.msg.player);
    }

    /// <summary>
    /// Reads and writes the controller's private cameraUp float, the pitch the turn below starts
    /// from and sets.
    /// </summary>
    static readonly AccessTools.FieldRef<PlayerControllerB, float> CameraUp =
        AccessTools.FieldRefAccess<PlayerControllerB, float>("cameraUp");

    /// <summary>
    /// Looked up by name. A null lookup is skipped by the ?. at the call.
    /// </summary>
    static readonly System.Reflection.MethodInfo SyncRotation =
        AccessTools.Method(typeof(PlayerControllerB), "UpdatePlayerRotationServerRpc");

    static IEnumerator TurnToFace(PlayerControllerB p, Transform target, float duration)
    {
        var body = p.thisPlayerBody;
        var cam = p.gameplayCamera.transform;
        float yaw0 = body.eulerAngles.y;
        float pitch0 = CameraUp(p);
        float t = 0;
        while (true)
        {
            // Both ends can move, so the target angles are recomputed every frame.
            if (p == null || p.isPlayerDead || target == null) yield break;

            Vector3 to = target.position - cam.position;
            float toYaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            float flat = new Vector2(to.x, to.z).magnitude;
            // Pitch is negated because in Unity a positive X angle looks down. A target above the
            // eye gives a negative pitch, clamped to ±80°.
            float toPitch = Mathf.Clamp(Mathf.Atan2(-to.y, flat) * Mathf.Rad2Deg, -80f, 80f);

            float a = Mathf.Clamp01(t / duration);
            // Smoothstep: a quarter of the way through gives 0.156, halfway gives 0.5. LerpAngle
            // takes the short way round, so 350° to 10° turns through 20°.
            a = a * a * (3f - 2f * a);

            var e = body.eulerAngles;
            body.rotation = Quaternion.Euler(e.x, Mathf.LerpAngle(yaw0, toYaw, a), e.z);
            float pitch = Mathf.LerpAngle(pitch0, toPitch, a);
            CameraUp(p) = pitch;
            var lp = cam.localEulerAngles;
            cam.localEulerAngles = new Vector3(pitch, lp.y, lp.z);

            if (t >= duration)
            {
                try
                {
                    // Sent once at the end, with the angles cast to short, which drops fractional
                    // degrees. A failure is logged and the turn stays local.
                    SyncRotation?.Invoke(p, new object[] { (short)CameraUp(p), (short)body.localEulerAngles.y });
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogDebug("Could not sync the turned view: " + ex.Message);
                }
                yield break;
            }

            yield return null;
            // t advances after the yield, so the first frame keeps the original view (a = 0) and
            // the last applies a = 1 exactly.
            t += Time.deltaTime;
        }
    }
}

/// <summary>
/// Puts a spawned trumpet where the message says it is, and runs its script as a
/// coroutine on it. The live ones are kept by id so that events can reach them.
/// </summary>
internal static class TrumpetSpawner
{
    /// <summary>
    /// When nothing is assigned, Emit does nothing.
    /// </summary>
    public static Action<TrumpetEvent> SendEvent;

    /// <summary>A new round starts with no trumpets in it.</summary>
    public static void Clear()
    {
        ActiveTrumpets.Clear();
    }

    /// <summary>
    /// Keyed by the message's trumpetId; a second spawn with the same id overwrites the record.
    /// </summary>
    static readonly Dictionary<uint, Active> ActiveTrumpets = new();

    /// <summary>
    /// Keys are gathered first because a Dictionary cannot be changed while it is being enumerated.
    /// A destroyed trumpet compares equal to null.
    /// </summary>
    static void Prune()
    {
        var dead = new List<uint>();
        foreach (var kv in ActiveTrumpets)
            if (kv.Value.tb == null) dead.Add(kv.Key);
        foreach (uint id in dead) ActiveTrumpets.Remove(id);
    }

    internal sealed class Active
    {
        public TrumpetSpawn msg;
        public TrumpetBehaviour tb;
        public PlayerControllerB target;
        public bool isOrigin;
        public System.Random rng;
        /// <summary>
        /// Both flags are set by OnEvent on receiving machines. Peekaboo also sets dismissEvent on
        /// the origin itself.
        /// </summary>
        public bool blastEvent;        // the deciding machine has called the blast
        public bool dismissEvent;      // the deciding machine has decided they looked: leave
    }

    /// <summary>
    /// Returns null, and records nothing, when there is no round, the player index is out of range,
    /// the target is dead or has no camera, or the factory fails.
    /// </summary>
    public static Active Spawn(TrumpetSpawn msg, bool isOrigin)
    {
        var round = StartOfRound.Instance;
        if (round == null || msg.player >= round.allPlayerScripts.Length) return null;

        var target = round.allPlayerScripts[msg.player];
        if (target == null || target.isPlayerDead || target.gameplayCamera == null) return null;

        var head = target.gameplayCamera.transform;
        Vector3 pos;
        Quaternion rot;
        Transform parent = null;

        // Ship and Head place the trumpet relative to a parent. FollowYaw turns the offset by the
        // player's current yaw: (0, 1, 2) at yaw 90° lands at (2, 1, 0) from the player. Both
        // Follow modes ignore msg.rot and aim at the head.
        switch (msg.anchor)
        {
            case Anchor.Ship:
                parent = round.elevatorTransform;
                pos = parent.TransformPoint(msg.pos);
                rot = parent.rotation * msg.rot;
                break;
            case Anchor.FollowYaw:
            {
                // Relative to where they are facing now.
                float yaw = target.transform.eulerAngles.y;
                pos = target.transform.position + Quaternion.Euler(0, yaw, 0) * msg.pos;
                rot = Quaternion.LookRotation(head.position - pos);
                break;
            }
            case Anchor.FollowWorld:
                pos = target.transform.position + msg.pos;
                rot = Quaternion.LookRotation(head.position - pos);
                break;
            case Anchor.Head:
                parent = head;
                pos = head.TransformPoint(msg.pos);
                rot = head.rotation * msg.rot;
                break;
            default:
                pos = msg.pos;
                rot = msg.rot;
                break;
        }

        var tb = TrumpetFactory.Create(pos, rot, msg.scale, parent);
        if (tb == null) return null;

        // A length of zero or less means the default of 1.
        tb.LengthFactor = msg.length > 0 ? msg.length : 1f;
        tb.BlastsOnHead = msg.script == TrumpetScript.KillLunge;

        if (msg.anchor != Anchor.Head)
        {
            // Anything not on the head turns to face the player and stays clear of their eyes.
            tb.FaceTarget = head;
            tb.ClearanceFrom = head;
        }

        if (msg.anchor == Anchor.FollowYaw || msg.anchor == Anchor.FollowWorld)
        {
            // Follows the player at the offset it was placed at.
            tb.FollowTarget = target.transform;
            tb.FollowOffset = msg.pos;
            tb.FollowInYawFrame = msg.anchor == Anchor.FollowYaw;
        }

        var a = new Active
        {
            msg = msg,
            tb = tb,
            target = target,
            isOrigin = isOrigin,
            rng = new System.Random(msg.seed),
        };
        // Gone trumpets are pruned before the new record goes in. The script runs on the trumpet,
        // so it stops with that object.
        Prune();
        ActiveTrumpets[msg.trumpetId] = a;
        tb.StartCoroutine(Run(a));
        return a;
    }

    /// <summary>
    /// Records what the other machine decided.
    /// </summary>
    public static void OnEvent(TrumpetEvent e)
    {
        // Events for ids with no live record here, such as a finished script, are ignored.
        if (!ActiveTrumpets.TryGetValue(e.trumpetId, out var a)) return;
        if (e.type == TrumpetEventType.Blast)
            a.blastEvent = true;
        else if (e.type == TrumpetEventType.Dismiss)
            a.dismissEvent = true;
    }

    internal static void Emit(Active a, TrumpetEventType type)
    {
        SendEvent?.Invoke(new TrumpetEvent
        {
            trumpetId = a.msg.trumpetId,
            player = a.msg.player,
            type = type,
        });
    }

    static IEnumerator Run(Active a)
    {
        try
        {
            // An optional delay comes before the script, and unknown scripts fall back to Lurk.
            // The record is removed however the script ends.
            if (a.msg.delay > 0) yield return new WaitForSeconds(a.msg.delay);

            switch (a.msg.script)
            {
                case TrumpetScript.Sneak:
                    yield return Sneak(a);
                    break;
                case TrumpetScript.Lurk:
                    yield return Lurk(a);
                    break;
                case TrumpetScript.Turnaround:
                    yield return Turnaround(a);
                    break;
                case TrumpetScript.Face:
                    yield return Face(a);
                    break;
                case TrumpetScript.ChoirVoice:
                    yield return ChoirVoice(a);
                    break;
                case TrumpetScript.Peekaboo:
                    yield return Peekaboo(a);
                    break;
                case TrumpetScript.KillLunge:
                    yield return KillSequence.Run(a.tb, new PlayerVictim(a), a.rng);
                    break;
                default:
                    yield return Lurk(a);
                    break;
            }
        }
        finally
        {
            ActiveTrumpets.Remove(a.msg.trumpetId);
        }
    }

    static IEnumerator Sneak(Active a)
    {
        yield return a.tb.PopIn(0.2f);
        yield return new WaitForSeconds(BlastNow(a));
        yield return a.tb.ShrinkOut(0.25f, silent: true);
    }

    static IEnumerator Lurk(Active a)
    {
        yield return a.tb.PopIn(0.3f);
        yield return new WaitForSeconds(BlastNow(a));
        yield return new WaitForSeconds(1f + (float)a.rng.NextDouble());
        yield return a.tb.ShrinkOut(0.35f, silent: true);
    }

    static IEnumerator Turnaround(Active a)
    {
        yield return a.tb.PopIn(0.6f);

        // Looking back ends it; at most in ~10s.
        float until = Time.time + (a.isOrigin ? 10f : 13f);
        while (Time.time < until && !a.blastEvent)
        {
            // A dot of 0.85 means the trumpet is within about 32° of the view's centre.
            if (a.isOrigin && LookedAt(a, 0.85f))
            {
                Emit(a, TrumpetEventType.Blast);
                break;
            }
            yield return null;
        }
        // A timeout on the origin is announced too, so the others blast without waiting out their
        // longer limit.
        if (a.isOrigin && !a.blastEvent && Time.time >= until)
            Emit(a, TrumpetEventType.Blast);

        // Every machine plays its own blast, whatever ended the wait.
        yield return new WaitForSeconds(BlastNow(a));
        yield return new WaitForSeconds(0.5f);
        yield return a.tb.ShrinkOut(0.2f, silent: true);
    }

    static IEnumerator Face(Active a)
    {
        yield return a.tb.PopIn(0.12f);
        yield return new WaitForSeconds(BlastNow(a));
        yield return new WaitForSeconds(0.4f);
        yield return a.tb.ShrinkOut(0.2f, silent: true);
    }

    static IEnumerator ChoirVoice(Active a)
    {
        // param multiplies the random pitch; a missing or non-positive value means 1.
        float voice = a.msg.param > 0 ? a.msg.param : 1f;
        yield return a.tb.PopIn(0.2f);
        yield return new WaitForSeconds(BlastNow(a, voice));
        yield return new WaitForSeconds(1.2f);
        yield return a.tb.ShrinkOut(0.3f, silent: true);
    }

    static IEnumerator Peekaboo(Active a)
    {
        yield return a.tb.PopIn(0.25f);
        // The window runs from the blast's start to 1.5 s after it ends. A look within about 37°
        // (dot 0.8) dismisses it.
        float end = Time.time + BlastNow(a) + 1.5f;
        while (Time.time < end)
        {
            if (a.dismissEvent) break;
            // Looking at it sends it away early.
            if (a.isOrigin && LookedAt(a, 0.8f))
            {
                Emit(a, TrumpetEventType.Dismiss);
                // The origin sets its own flag, so the quick 0.12 s exit below applies there as
                // well.
                a.dismissEvent = true;
                break;
            }
            yield return null;
        }
        yield return a.tb.ShrinkOut(a.dismissEvent ? 0.12f : 0.3f, silent: true);
    }

    // --- Shared bits ---

    static float BlastNow(Active a, float pitchMultiplier = 1f)
    {
        // Each call draws from the seeded rng, so machines stay on the same sounds only while
        // their scripts make the same calls in the same order.
        var sound = SoundBank.Blast(a.rng);
        float pitch = (sound != null ? sound.RandomPitch(a.rng) : 1f) * pitchMultiplier;
        float duration = a.tb.StartBlast(sound, pitch);

        if (a.msg.attractEnemies && RoundManager.Instance != null)
        {
            // Inside the ship with the doors closed, the noise stays in the ship.
            bool onShip = a.target.isInHangarShipRoom && StartOfRound.Instance.hangarDoorsClosed;
            RoundManager.Instance.PlayAudibleNoise(a.tb.transform.position, 45f, 0.85f, 0, onShip, 0);
        }
        return duration;
    }

    static bool LookedAt(Active a, float minDot)
    {
        var cam = a.target.gameplayCamera.transform;
        Vector3 to = a.tb.transform.position - cam.position;
        // Vectors shorter than 1 cm are rejected before normalizing. minDot is the cosine of the
        // widest angle that still counts.
        return to.sqrMagnitude > 1e-4f && Vector3.Dot(cam.forward, to.normalized) >= minDot;
    }
}
