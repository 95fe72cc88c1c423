/*
 * Animates and voices one horn prop each frame. LateUpdate works in a fixed order: chase the
 * follow target, turn the bell toward the face target, fit the length against walls, step the blow
 * spring, add shake, then write rotation, scale, mesh deformation and pistons. StartBlast plays a
 * sound and sets the time until which IsBlasting holds; that flag drives the spring value _blow,
 * which feeds the stretch, flare, puff, shake and piston bounce. The coroutines chain pop-in,
 * blasts, holds and shrink-out, but they only change _scaleFactor or start blasts, and LateUpdate
 * applies the results.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;

namespace TootForTat.Trumpet
{
    /// <summary>
    /// Drives a trumpet prop: grow/shrink, the blowing animation, which direction it's pointing,
    /// following a holder, clearance from walls, pistons and the per-frame deformation.
    /// </summary>
    internal sealed class TrumpetBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Base size; also passed to TrumpetSpace, together with LengthFactor, to get the lengths
        /// used for wall clearance.
        /// </summary>
        public float Scale = 1f;
        public float LengthFactor = 1f;

        public Transform FaceTarget;      // bell turns toward this position (if set)
        public float FaceSpeed = 8f;      // radians/sec feel (rate-limited lerp)

        public Transform FollowTarget;    // position follows this, plus FollowOffset
        public float FollowSharpness = 6f;
        /// <summary>
        /// Rotated by the target's yaw each frame, so a horn held to the holder's right stays there
        /// as they turn; pitch and roll are ignored.
        /// </summary>
        public Vector3 FollowOffset;      // target-yaw-relative when followInYawFrame
        public bool FollowInYawFrame = true;

        public Transform ClearanceFrom;   // body transform; end shortens when near a wall
        public bool BlastsOnHead;         // then clearance uses the rest length instead of the body length

        public float ExtraShaft { get; set; }
        public float ExtraBell { get; set; }
        /// <summary>
        /// Added to the blow amount that drives the shake, so the horn can rattle without a blast.
        /// </summary>
        public float Tremble { get; set; }

        /// <summary>
        /// The closest the wall fit will ever pull a followed horn toward its holder.
        /// </summary>
        private const float MinFollowDistance = 0.5f;

        /// <summary>
        /// Pop-in and shrink multiplier. It starts at 0.001, so the horn is nearly invisible until
        /// PopIn or ShowInstantly runs, and it is never set to exactly zero.
        /// </summary>
        private float _scaleFactor = 0.001f;
        private float _fit = 1f; // 0..1, the wall-clearance compression; springs back out fast
        /// <summary>
        /// The first clearance result is taken as is, so a horn spawned against a wall doesn't
        /// visibly press in.
        /// </summary>
        private bool _fitInitialized;
        private bool _localPose;
        /// <summary>
        /// Spring position, near 0..1 but able to overshoot or dip below zero; users take its
        /// absolute value.
        /// </summary>
        private float _blow;
        private float _blowVel;
        /// <summary>
        /// Time.time at which the current blast's audible note ends.
        /// </summary>
        private float _blastUntil;
        private readonly System.Random _rng = new System.Random();

        /// <summary>
        /// Facing without the shake. It is kept apart so the wobble never feeds back into the next
        /// frame's slerp.
        /// </summary>
        private Quaternion _baseRotation;
        private Transform[] _pistons;
        private Vector3[] _pistonRest;
        private float[] _pistonPhase;
        /// <summary>
        /// _fx is created lazily on the first PlayClip.
        /// </summary>
        private AudioSource _near, _far, _fx;
        private TrumpetDeformer _deformer;

        /// <summary>
        /// Volume for the horn audio: the caller's level times the plugin's volume setting and a
        /// fixed gain, clamped at 4x.
        /// </summary>
        private static float Loudness(float volume) => Mathf.Clamp(volume * Plugin.Cfg.Volume.Value * Gain, 0f, 4f);
        /// <summary>
        /// With volume 1 and a config volume of 1, the loudness is 1.8.
        /// </summary>
        private const float Gain = 1.8f;

        public bool IsBlasting => Time.time < _blastUntil;
        public System.Random Rng => _rng;

        private void Awake()
        {
            _baseRotation = transform.rotation;
            // Pistons are found by child-name prefix, including inactive children.
            _pistons = GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("piston")).ToArray();
            _pistonRest = _pistons.Select(p => p.localPosition).ToArray();
            // Each piston gets a phase of up to 10 rad, so the pistons don't bob in step.
            _pistonPhase = _pistons.Select(_ => (float)_rng.NextDouble() * 10f).ToArray();

            _near = MakeSource(3f, 50f, SoundBank.Mixer);
            // The far source carries the optional distant clip over a longer range.
            _far = MakeSource(15f, 110f, null);

            var meshRoot = transform.Find("Model");
            // Without a child named Model, the deformation step is skipped.
            if (meshRoot != null) _deformer = new TrumpetDeformer(meshRoot);
            // Writes the tiny initial scale before the first frame is drawn.
            ApplyScale();
        }

        /// <summary>
        /// Frees the cloned meshes together with the behaviour.
        /// </summary>
        private void OnDestroy() => _deformer?.Destroy();

        private AudioSource MakeSource(float min, float max, AudioMixerGroup mixer)
        {
            var s = gameObject.AddComponent<AudioSource>();
            s.playOnAwake = false;
            // Fully 3D with linear falloff and no doppler shift, so changing pitch stays exact.
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = min;
            s.maxDistance = max;
            s.dopplerLevel = 0f;
            s.outputAudioMixerGroup = mixer;
            return s;
        }

        /// <summary>
        /// Switch to posing in the parent's local space (for a trumpet parented under the
        /// holder's instrument bone). Call right after creating the object.
        /// </summary>
        public void UseLocalPose()
        {
            _localPose = true;
            // Re-reads the base rotation in parent space, because LateUpdate will write
            // localRotation from now on.
            _baseRotation = transform.localRotation;
        }

        public void PlayClip(AudioClip clip, float pitch, float volume = 1f)
        {
            if (clip == null) return;
            if (_fx == null) _fx = MakeSource(3f, 50f, SoundBank.Mixer);
            // Pitch is floored at 0.1.
            _fx.pitch = Mathf.Max(0.1f, pitch);
            _fx.PlayOneShot(clip, Loudness(volume));
        }

        /// <summary>Start following a target, keeping the current relative offset.</summary>
        public void FollowWithCurrentOffset(Transform target)
        {
            FollowTarget = target;
            // Stores the offset in the target's yaw frame by undoing its yaw; LateUpdate reapplies
            // the yaw, so the horn doesn't jump at the moment of the call.
            FollowOffset = Quaternion.Inverse(YawOf(target)) * (transform.position - target.position);
        }

        private static Quaternion YawOf(Transform t) => Quaternion.Euler(0f, t.eulerAngles.y, 0f);

        private void LateUpdate()
        {
            float dt = Time.deltaTime;

            // Position follow: chase target + offset with framerate-independent exponential lerp.
            if (FollowTarget != null)
            {
                Vector3 want = FollowTarget.position + (FollowInYawFrame
                    ? YawOf(FollowTarget) * FollowOffset
                    : FollowOffset);
                // The factor 1 - e^(-k·dt) with sharpness 6 at 60 fps is about 0.095 per frame,
                // and it covers the same ground per second at any framerate; zero or negative
                // sharpness snaps.
                transform.position = FollowSharpness <= 0f
                    ? want
                    : Vector3.Lerp(transform.position, want, 1f - Mathf.Exp(-FollowSharpness * dt));
            }

            // Orientation: where the bell points, a slow rate-limited turn toward it.
            var rot = _baseRotation;
            if (FaceTarget != null)
            {
                Vector3 dir = FaceTarget.position - transform.position;
                // Skipped when the target is within 1 cm, where the look direction is undefined.
                if (dir.sqrMagnitude > 1e-4f)
                {
                    var want = Quaternion.LookRotation(dir, Vector3.up);
                    // In local pose _baseRotation is parent-relative, so the world look turns into it.
                    if (_localPose && transform.parent != null) want = Quaternion.Inverse(transform.parent.rotation) * want;
                    _baseRotation = FaceSpeed <= 0f
                        ? want
                        : Quaternion.Slerp(_baseRotation, want, 1f - Mathf.Exp(-FaceSpeed * dt));
                    rot = _baseRotation;
                }
            }

            // Without a body transform, _fit keeps its value (1 at start).
            if (ClearanceFrom != null) UpdateClearance(dt);

            UpdateBlow(dt);
            // Blasting (or trembling) rattles it a hair.
            float shake = Mathf.Abs(_blow) + Tremble;
            if (shake > 0.001f)
            {
                float t = Time.time;
                // Three sines at unrelated rates, so the shake doesn't look rhythmic.
                var wobble = new Vector3(Mathf.Sin(t * 23f), Mathf.Sin(t * 31f + 1f), Mathf.Sin(t * 17f + 2f)) * (2.5f * shake);
                rot = rot * Quaternion.Euler(wobble);
            }
            if (_localPose) transform.localRotation = rot; else transform.rotation = rot;

            // These run after the clearance and spring updates above, so they use this frame's
            // _fit and _blow.
            ApplyScale();
            ApplyDeformation();
            AnimatePistons();
        }

        /// <summary>
        /// A spring toward 1 while blasting and back to 0 afterwards (stiffer on the way back).
        /// Stepped at a fine fixed rate so the motion is the same at any framerate.
        /// </summary>
        private void UpdateBlow(float dt)
        {
            bool up = IsBlasting;
            float target = up ? 1f : 0f;
            float stiffness = up ? 140f : 260f;
            // On the way up, damping 9 is well under critical (about 23.7 for stiffness 140), so
            // _blow overshoots past 1 and rings. On the way down, 26 is nearer critical (about
            // 32), so it settles with only a small dip.
            float damping = up ? 9f : 26f;

            // At 60 fps dt is about 0.0167 s, giving 3 sub-steps of about 0.0056 s; when dt is 0,
            // no steps run.
            int steps = Mathf.CeilToInt(dt / 0.008f);
            float h = dt / Mathf.Max(1, steps);
            for (int i = 0; i < steps; i++)
            {
                // Velocity is updated before position in each sub-step, which keeps the stiff
                // spring stable.
                _blowVel += (stiffness * (target - _blow) - damping * _blowVel) * h;
                _blow += _blowVel * h;
            }
            // Snaps to rest once nearly settled, so the shake and piston checks switch off fully.
            if (!up && Mathf.Abs(_blow) < 0.002f && Mathf.Abs(_blowVel) < 0.05f) { _blow = 0f; _blowVel = 0f; }
        }

        /// <summary>
        /// Shortens the trumpet when a wall is close. While following a holder, sweeps from the
        /// holder out past the trumpet and pulls it in when the wall leaves too little room;
        /// otherwise sweeps back from in front of the bell along its length.
        /// </summary>
        private void UpdateClearance(float dt)
        {
            // A horn blowing on the holder's head measures against its rest length; otherwise the
            // body length is used.
            float length = BlastsOnHead ? TrumpetSpace.RestLength(Scale, LengthFactor)
                                        : TrumpetSpace.BodyLength(Scale, LengthFactor);
            float radius = TrumpetSpace.CastRadius(Scale);
            float want;
            var holder = ClearanceFrom.position;

            if (FollowTarget != null)
            {
                var toEnd = transform.position - holder;
                float dist = toEnd.magnitude;
                if (dist > 0.05f)
                {
                    var forward = toEnd / dist;
                    // Casts from the holder along the line to the horn, reaching past its far end
                    // plus a 0.2 margin.
                    float free = TrumpetSpace.Free(holder, forward, dist + length + TrumpetSpace.Margin, radius);
                    // Leaves 0.2 plus 30% of the length beyond the horn's position. With free 2
                    // and length 1, safe is 1.5, so a horn at 1.8 is pulled in to 1.5, and want
                    // becomes (2 - 0.2 - 1.5) / 1 = 0.3.
                    float safe = free - TrumpetSpace.Margin - length * 0.3f;
                    if (safe < dist)
                    {
                        // Never pulled closer than MinFollowDistance, even when the wall is
                        // nearer.
                        dist = Mathf.Max(MinFollowDistance, safe);
                        transform.position = holder + forward * dist;
                    }
                    // The fraction of the horn's length that fits beyond its position.
                    want = (free - TrumpetSpace.Margin - dist) / length;
                }
                else
                {
                    // Bell on top of the holder: fall back to the free-lying sweep.
                    var forward = _baseRotation * Vector3.forward;
                    // The sweep starts ahead of the bell, by half the holder distance up to 0.5,
                    // and casts back along the body.
                    float holderBlock = Mathf.Min(0.5f, dist * 0.5f);
                    want = (TrumpetSpace.Free(transform.position + forward * holderBlock, -forward, holderBlock + length + TrumpetSpace.Margin, radius)
                            - holderBlock - TrumpetSpace.Margin) / length;
                }
            }
            else
            {
                var forward = _baseRotation * Vector3.forward;
                // With the holder 2 m away, the sweep starts 0.5 ahead of the bell. The cast
                // length minus that 0.5 and the 0.2 margin is the room for the horn, and dividing
                // by length gives the fraction that fits.
                float holderBlock = Mathf.Min(0.5f, Vector3.Distance(transform.position, holder) * 0.5f);
                want = (TrumpetSpace.Free(transform.position + forward * holderBlock, -forward, holderBlock + length + TrumpetSpace.Margin, radius)
                        - holderBlock - TrumpetSpace.Margin) / length;
            }
            // At least 30% of the length is always kept.
            want = Mathf.Clamp(want, 0.3f, 1f);

            if (!_fitInitialized) { _fit = want; _fitInitialized = true; return; }
            // Press in quickly when a wall turns up, ease back out gently so it doesn't jitter.
            float speed = want < _fit ? 14f : 3f;
            _fit = Mathf.Lerp(_fit, want, 1f - Mathf.Exp(-speed * dt));
        }

        private void ApplyScale()
        {
            // _fit shrinks all three axes, so a horn near a wall gets smaller overall rather than
            // only shorter.
            float uniform = Scale * _scaleFactor * _fit;
            // The ±3% puff at 47 rad/s applies to x and y only; z, the length, is left alone.
            float radial = 1f + 0.03f * Mathf.Abs(_blow) * Mathf.Sin(Time.time * 47f); // faint puff while blowing
            transform.localScale = new Vector3(uniform * radial, uniform * radial, uniform);
        }

        /// <summary>Writes the shaft stretch and bell scale into the meshes (see TrumpetDeformer).</summary>
        private void ApplyDeformation()
        {
            if (_deformer == null) return;
            float t = Time.time;
            // Blasting: shaft stretch and bell flare waver on two cycles at unrelated rates;
            // ExtraShaft/ExtraBell add on top.
            bool blasting = IsBlasting;
            // While blasting, the stretch multiplier swings between 0.6 and 1.0, and the flare
            // multiplier between 0.7 and 1.0.
            float stretchWaver = blasting ? 0.8f + 0.2f * Mathf.Sin(t * 6.3f) : 1f;
            float flareWaver = blasting ? 0.85f + 0.15f * Mathf.Sin(t * 9.7f + 1f) : 1f;
            float stretch = Plugin.Cfg.BlowShaftStretch.Value * _blow * stretchWaver + ExtraShaft;
            float flare = 1f + Plugin.Cfg.BlowBellGrow.Value * _blow * flareWaver + ExtraBell;
            // Must be set before Apply, which compares it with the last value it applied.
            _deformer.RearScale = LengthFactor; // the part behind the bell scales with the length factor
            // The floors limit how far a negative _blow or negative Extra values can pull the
            // shaft in or shrink the bell.
            _deformer.Apply(Mathf.Max(-0.08f, stretch), Mathf.Max(0.8f, flare));
        }

        private void AnimatePistons()
        {
            float blow = Mathf.Clamp01(Mathf.Abs(_blow));
            for (int i = 0; i < _pistons.Length; i++)
            {
                if (_pistons[i] == null) continue;
                float bounce = 0f;
                // A piston is pressed while the sine is above 0.2, roughly 44% of each cycle, and
                // only while the horn is blowing.
                if (blow > 0.01f && Mathf.Sin(Time.time * 9f + _pistonPhase[i]) > 0.2f)
                    bounce = 0.012f * blow;
                // Offsets from the stored rest position, so the pistons never drift.
                _pistons[i].localPosition = _pistonRest[i] - new Vector3(0f, bounce, 0f);
            }
        }

        /// <summary>Show at full size without the pop-in.</summary>
        public void ShowInstantly() => _scaleFactor = 1f;

        /// <summary>Grow in with an overshoot over the given duration.</summary>
        public IEnumerator PopIn(float duration)
        {
            for (float t = 0f; t < duration; t += Time.deltaTime)
            {
                float p = t / duration;
                // Starts at 0 and ends at 1, peaking near 1.12 at about 56% of the way, which
                // gives the overshoot; at p = 0.5 it is about 1.11.
                float arc = 1f + 2.9f * Mathf.Pow(p - 1f, 3f) + 1.9f * Mathf.Pow(p - 1f, 2f);
                _scaleFactor = Mathf.Max(0.001f, arc);
                yield return null;
            }
            // Ends exactly at full size whatever the last frame's p was.
            _scaleFactor = 1f;
        }

        public IEnumerator ShrinkOut(float duration, bool destroy = true, bool silent = false)
        {
            // Unless told to go quietly, it toots the clown horn as it starts to shrink.
            var toot = SoundBank.ClownToot;
            if (!silent && toot != null) PlayClip(toot.clip, toot.RandomPitch(_rng));
            float start = _scaleFactor;
            for (float t = 0f; t < duration; t += Time.deltaTime)
            {
                float p = t / duration;
                // Eases in quadratically from the current size, so a horn that is partly popped in
                // shrinks without a jump.
                _scaleFactor = Mathf.Lerp(start, 0.001f, p * p);
                yield return null;
            }
            _scaleFactor = 0.001f;
            if (destroy) Destroy(gameObject);
        }

        public IEnumerator Hold(float seconds)
        {
            yield return new WaitForSeconds(seconds);
        }

        /// <summary>Start the blast sound; returns how long the audible note lasts.</summary>
        public float StartBlast(SoundBank.Sound sound, float pitch, float volume = 1f)
        {
            // Used when there is no sound, so the blow animation still plays for 1.2 s.
            float length = 1.2f;
            float vol = Loudness(volume);
            if (sound != null && sound.clip != null)
            {
                pitch = Mathf.Max(0.1f, pitch);
                // Lower pitch plays slower: an audible length of 2 s at pitch 0.625 lasts 3.2 s.
                length = sound.audibleLength / pitch;
                _near.pitch = pitch;
                _near.PlayOneShot(sound.clip, vol);
                if (sound.farClip != null) { _far.pitch = pitch; _far.PlayOneShot(sound.farClip, vol * 0.8f); }
            }
            // Each call replaces the end time, so overlapping blasts extend or cut short the
            // blowing.
            _blastUntil = Time.time + length;
            return length;
        }

        /// <summary>Play one blast and wait out its audible length.</summary>
        public IEnumerator Blast(SoundBank.Sound sound, float pitch, float volume = 1f)
        {
            float length = StartBlast(sound, pitch, volume);
            yield return new WaitForSeconds(length);
        }

        /// <summary>Repeat random blasts until destroyed.</summary>
        public IEnumerator LoopBlast(float pause)
        {
            // The loop has no exit; it stops only when the coroutine is stopped or the object is
            // destroyed.
            yield return PopIn(0.3f);
            while (true)
            {
                var s = SoundBank.Blast(_rng);
                // With no sound, pitch 1 is passed and the blast animates silently for the default
                // length.
                yield return Blast(s, s != null ? s.RandomPitch(_rng) : 1f);
                yield return Hold(pause);
            }
        }

        /// <summary>One blast, a breath of holding, then shrink away.</summary>
        public IEnumerator BlastAndLinger(float linger)
        {
            yield return PopIn(0.3f);
            var s = SoundBank.Blast(_rng);
            yield return Blast(s, s != null ? s.RandomPitch(_rng) : 1f);
            yield return Hold(linger);
            // ShrinkOut destroys the object by default, so the horn is gone once this coroutine
            // finishes.
            yield return ShrinkOut(0.35f);
        }
    }
}
