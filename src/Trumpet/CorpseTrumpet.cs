/*
 * Grows a trumpet from a corpse's neck bone and moves it every frame. Attach finds the neck point
 * and an outward axis from the rig's spring chain, hides the body's spring meshes, redirects a
 * detached head and tags the scan text. It then builds the trumpet under a new holder object and
 * stores the mouthpiece pose in the neck bone's frame. LateUpdate rebuilds that pose from the bone
 * each frame and adds a damped spring sway driven by the holder's own acceleration. On each change
 * between held and not held, it adds a random kick and, when enabled and off cooldown, a toot.
 */
using System;
using UnityEngine;

namespace TootForTat.Trumpet
{
    /// <summary>
    /// A trumpet growing out of a dead body's neck. Follows the neck bone, hides the body's own spring
    /// meshes, sways on a spring of its own, and gets a kick (and a toot) whenever the body is picked
    /// up or dropped.
    /// </summary>
    internal sealed class CorpseTrumpet : MonoBehaviour
    {
        const float Stiffness = 140f;       // rad/s^2 of pull back towards rest
        const float Damping = 5f;
        const float Inertia = 55f;           // how far our own acceleration flings the spring
        /// <summary>
        /// Upper bound in degrees on the length of the two-axis sway vector; a sway of (30, 40),
        /// length 50, is scaled back to (24, 32).
        /// </summary>
        const float MaxAngle = 40f;
        const float NeckInBell = 0.02f;      // how far past the bell end we plant the tube (before scaling)
        /// <summary>
        /// Compared with the squared per-frame move, so a jump of more than 2 m restarts velocity
        /// tracking instead of counting as a huge acceleration.
        /// </summary>
        const float TeleportDistance = 2f;   // recentre rather than whip across the room

        DeadBodyInfo _body;
        Transform _bone;
        /// <summary>
        /// Neck point relative to the neck bone, in the bone's rotation frame, so LateUpdate can
        /// rebuild it as bone.position + bone.rotation * _localPos.
        /// </summary>
        Vector3 _localPos;
        Quaternion _localRot;               // of the mouthpiece, relative to its own bone
        TrumpetBehaviour _tb;
        /// <summary>
        /// Returns null before changing anything when the rig lacks spine.004. If the factory
        /// returns nothing, it also returns null after destroying the holder, but by then the
        /// spring meshes, head velocity and scan text have already been changed.
        /// </summary>
        public static CorpseTrumpet Attach(DeadBodyInfo body, float size, float length, Vector3 blastVelocity)
        {
            var host = body.transform;
            var spine = Find(host, "spine.004");              // the neck bone in this rig
            if (spine == null)
            {
                Plugin.Log.LogWarning("Corpse has no neck bone (spine.004), so no trumpet head.");
                return null;
            }

            // Aim the trumpet along the spring chain straight down the middle of the head.
            Vector3 neck, fwd;
            var spring = Find(host, "springBone");
            var springEnd = Find(host, "springBone.002_end");
            // The 1e-6 squared-length test, which is 1 mm, rejects a chain whose ends coincide,
            // where normalizing gives no usable direction.
            if (spring != null && springEnd != null && (springEnd.position - spring.position).sqrMagnitude > 1e-6f)
            {
                neck = spring.position;
                fwd = (springEnd.position - spring.position).normalized;
            }
            else
            {   // asset without the spring chain: fall back to the end marker or to the bone's own up
                var end = Find(spine, "spine.004_end");
                neck = spine.position;
                fwd = end != null && (end.position - spine.position).sqrMagnitude > 1e-6f
                    ? (end.position - spine.position).normalized : spine.up;
            }
            // the chain could be wired either way round, so go with the one that points out of the head
            if (spine.parent != null)
            {
                var fromParent = (spine.position - spine.parent.position).normalized;
                // If the chosen axis points back towards the bone's parent (negative dot with the
                // parent-to-neck direction), it is reversed, and the start moves to the far end of
                // the spring chain when that chain exists.
                if ((spine.position - spine.parent.position).sqrMagnitude > 1e-6f && Vector3.Dot(fwd, fromParent) < 0f)
                {
                    if (springEnd != null && spring != null) neck = springEnd.position;
                    fwd = -fwd;
                }
            }

            // hide the body's own spring meshes; the neck is ours now
            foreach (var r in host.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.name.StartsWith("Spring")) r.enabled = false;
            body.playAudioOnDeath = null;   // a dead body plays its voicebox sample the moment it's struck

            // Send a detached head off in the direction of the blast, keeping its current speed.
            if (body.detachedHead)
            {
                // A blast slower than 0.01 (squared 1e-4) has no usable direction, so the head is
                // sent straight up.
                var dir = blastVelocity.sqrMagnitude > 1e-4f ? blastVelocity.normalized : Vector3.up;
                // Keeps the head's current speed but never less than 0.03, so a resting head still
                // moves.
                var speed = Mathf.Max(body.detachedHeadVelocity.magnitude, 0.03f);
                Plugin.Log.LogDebug($"Corpse head velocity {body.detachedHeadVelocity} -> push {dir} x {speed}");
                // Tilts the push upward by adding 0.4 of up and renormalizing; a horizontal (1, 0,
                // 0) blast becomes about (0.93, 0.37, 0) times the speed.
                body.detachedHeadVelocity = (dir + Vector3.up * 0.4f).normalized * speed;
            }

            var scan = body.GetComponentInChildren<ScanNodeProperties>();
            if (scan != null) scan.subText = "Cause of death: Tooted";

            // upright, facing where the body faces
            var up = Vector3.ProjectOnPlane(host.forward, fwd);
            // When the body's forward is nearly parallel to the trumpet axis its projection
            // vanishes, so world up is projected instead to give LookRotation a usable up hint.
            if (up.sqrMagnitude < 1e-4f) up = Vector3.ProjectOnPlane(Vector3.up, fwd);
            var rot = Quaternion.LookRotation(fwd, up.normalized);

            var go = new GameObject("TootForTat_CorpseTrumpet");
            go.transform.SetParent(host, false);
            // Divides by the body's x lossy scale, floored at 0.01, so the trumpet's world size
            // does not depend on the body's; a body at scale 2 gives the holder scale 0.5.
            go.transform.localScale = Vector3.one / Mathf.Max(0.01f, Mathf.Abs(host.lossyScale.x));   // counter the body scale
            go.transform.SetPositionAndRotation(neck, rot);

            var tb = TrumpetFactory.Create(neck, rot, size, go.transform);
            if (tb == null) { Destroy(go); return null; }
            tb.LengthFactor = Mathf.Clamp(length, 0.2f, 2f);
            // Distance along the holder's local z, which is the neck axis: the bottom of the head
            // plus the configured height offset.
            var drop = HeadBottom(body, neck, fwd, size) + Plugin.Cfg.CorpseTrumpetHeight.Value;
            tb.transform.localPosition = new Vector3(0f, 0f, drop);
            // Turns the trumpet 180 degrees about its local up, reversing its z relative to the
            // holder.
            tb.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            tb.UseLocalPose();
            tb.StartCoroutine(tb.PopIn(0.3f));

            var ct = go.AddComponent<CorpseTrumpet>();
            ct._body = body;
            ct._bone = spine;
            ct._tb = tb;
            // Both offsets use the same spine rotation that LateUpdate multiplies back in, so the
            // trumpet follows the bone however it moves.
            ct._localPos = Quaternion.Inverse(spine.rotation) * (neck - spine.position);
            ct._localRot = Quaternion.Inverse(spine.rotation) * rot;
            // A random 320 deg/s starting kick makes the trumpet wobble as it appears.
            ct.Kick(320f);
            return ct;
        }

        /// <summary>How far from the neck along the neck axis the bottom edge of the detached head lies,
        /// found on the head's own sphere collider rather than the mesh bounds so the trumpet sits against
        /// the bottom of the head instead of halfway through it. Without a detached head it is
        /// NeckInBell scaled by the trumpet size.</summary>
        static float HeadBottom(DeadBodyInfo body, Vector3 neck, Vector3 dir, float size)
        {
            var fallback = NeckInBell * size;
            var head = body.detachedHeadObject;
            if (head == null) return fallback;

            var sphere = head.GetComponent<SphereCollider>();
            var center = sphere != null ? head.TransformPoint(sphere.center) : head.position;
            var s = head.lossyScale;
            // The radius is scaled by the largest absolute axis of the head's lossy scale. Without
            // a sphere collider, a 0.12 m radius around the head's pivot is assumed.
            var radius = sphere != null ? sphere.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)) : 0.12f;
            // Signed distance of the head centre along the neck axis; a centre at 0.20 with radius
            // 0.12 gives 0.08, and a centre at 0.10 with radius 0.20 gives -0.10, clamped to
            // -0.05.
            var along = Vector3.Dot(center - neck, dir);

            // Clamped so a weird collider can't shove the tube far down the spine or put it
            // backwards over the head.
            var bottom = Mathf.Clamp(along - radius, -0.05f, 0.25f);

            if (Plugin.Cfg.DebugEnabled.Value)
            {
                var side = Vector3.Distance(center, neck + dir * along);
                Plugin.Log.LogInfo($"[Debug] Corpse head: centre {along:0.000} m along the neck ({side:0.000} m off axis), "
                    + $"radius {radius:0.000} m -> bell opening at {bottom:0.000} m");
            }
            return bottom;
        }

        /// <summary>
        /// Shared by Kick directions and by sound choice and pitch.
        /// </summary>
        readonly System.Random _rng = new System.Random();
        /// <summary>
        /// Sway angles fed into the Euler x and y of the final rotation, and their rates; the
        /// spring pulls both towards zero.
        /// </summary>
        Vector2 _angle, _angVel;     // deg, deg/s
        Vector3 _lastPos, _lastVel;
        /// <summary>
        /// Frames since tracking restarted: velocity needs one earlier position and acceleration
        /// needs two.
        /// </summary>
        int _frames;
        bool _wasHeld;
        /// <summary>
        /// Earliest Time.time at which another toot may play.
        /// </summary>
        float _nextToot;

        /// <summary>
        /// Runs after the frame's Update and animation, so the bone pose read here is current. The
        /// component destroys its object once the neck bone is gone.
        /// </summary>
        void LateUpdate()
        {
            if (_bone == null) { Destroy(gameObject); return; }
            var dt = Time.deltaTime;

            // the mouthpiece's pose after the bone has moved this frame
            var pos = _bone.position + _bone.rotation * _localPos;
            var rot = _bone.rotation * _localRot;

            // Spring toward rest; our own accelerations fling it sideways.
            if (dt > 1e-5f)
            {
                if (_frames > 0 && (pos - _lastPos).sqrMagnitude > TeleportDistance * TeleportDistance)
                    _frames = 0;
                var vel = _frames > 0 ? (pos - _lastPos) / dt : Vector3.zero;
                if (_frames >= 2)
                {
                    // Subtracting gravity means a still body reads as a steady upward pull, as a
                    // sprung mass would feel. The total is capped at 80.
                    var accel = Vector3.ClampMagnitude((vel - _lastVel) / dt - Physics.gravity, 80f);
                    // Acceleration is taken into the mouthpiece's frame; local y drives the x
                    // angle and local x drives the y angle with the opposite sign.
                    var a = Quaternion.Inverse(rot) * accel;
                    _angVel.x +=  a.y * Inertia * dt;
                    _angVel.y += -a.x * Inertia * dt;
                }
                _lastVel = vel;
                _frames++;

                // Semi-implicit Euler: the rate is updated first, then the angle uses the new
                // rate. With stiffness 140 the undamped frequency is sqrt(140), about 11.8 rad/s
                // or 1.9 Hz.
                _angVel += (-Stiffness * _angle - Damping * _angVel) * dt;
                _angle = Vector2.ClampMagnitude(_angle + _angVel * dt, MaxAngle);
            }
            // Updated even on near-zero frames, so the next frame's velocity is measured from the
            // latest position.
            _lastPos = pos;
            transform.SetPositionAndRotation(pos, rot * Quaternion.Euler(_angle.x, _angle.y, 0f));

            // kick it about (and toot) whenever it's picked up or let go
            UpdateToots();
        }

        void Kick(float degreesPerSecond)
        {
            // Uniform random direction on the two sway axes.
            var a = (float)_rng.NextDouble() * Mathf.PI * 2f;
            _angVel += new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * degreesPerSecond;
        }

        void UpdateToots()
        {
            if (_body == null || _tb == null) return;

            var held = _body.attachedTo != null;
            // Only transitions act. The first check compares against false, so a body already held
            // counts as picked up.
            if (held == _wasHeld) return;

            // picked up or dropped
            _wasHeld = held;
            Kick(220f);

            if (!Plugin.Cfg.CorpseToots.Value || Time.time < _nextToot) return;
            // The 0.8 s cooldown starts whenever a toot is attempted, even if SoundBank returns
            // nothing.
            _nextToot = Time.time + 0.8f;
            var s = SoundBank.Blast(_rng);
            if (s != null) _tb.StartBlast(s, s.RandomPitch(_rng) * 1.7f, 0.3f);
        }

        /// <summary>
        /// Depth-first, pre-order search that includes root itself; with duplicate names, the first
        /// in child order wins.
        /// </summary>
        static Transform Find(Transform root, string name)
        {
            if (root.name == name) return root;
            for (var i = 0; i < root.childCount; i++)
            {
                var found = Find(root.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }
    }
}
