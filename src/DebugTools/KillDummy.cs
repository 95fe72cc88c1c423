/*
 * Toggle is the only entry point: it always calls Cleanup first and spawns only if nothing was up
 * before. Spawn builds everything under a root object attached to the player's moving parent,
 * freezes the ragdoll, adds a head target point, places a trumpet with TrumpetSpace.Fit and
 * TrumpetFactory.Create, and starts the delayed kill coroutine on that trumpet. DummyVictim adapts
 * the frozen body to KillVictim, and its Kill unfreezes the body and throws the head. All state
 * lives in four static fields, so only one dummy can exist at a time.
 */
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using TootForTat.Haunting;
using TootForTat.Patches;
using TootForTat.Trumpet;
using UnityEngine;

namespace TootForTat.DebugTools
{
    // Debug only: a frozen ragdoll (the game's third ragdoll prefab) standing ahead of the
    // player, with a trumpet that runs the kill sequence on it a second later, so the
    // sequence can be watched on demand instead of waiting for a death. Toggling again
    // removes it.
    internal static class KillDummy
    {
        private static GameObject _root;
        private static DeadBodyInfo _body;
        private static Transform _head;
        private static TrumpetBehaviour _trumpet;

        public static void Toggle(PlayerControllerB local)
        {
            // Read before Cleanup clears the fields. If Unity has already destroyed the objects
            // (for example on a scene change), the Unity null check makes this false, so the
            // toggle spawns a new dummy instead of only removing the old one.
            bool wasUp = _root != null && _body != null;
            Cleanup();
            if (wasUp) { Plugin.Log.LogInfo("[Debug] Kill dummy removed."); return; }
            Spawn(local);
        }

        private static void Cleanup()
        {
            // The trumpet and head are destroyed separately because they need not be under _root:
            // the trumpet is parented to the moving parent, and Kill moves the head under the map
            // props container.
            if (_trumpet != null) Object.Destroy(_trumpet.gameObject);
            if (_head != null) Object.Destroy(_head.gameObject);
            if (_root != null) Object.Destroy(_root);
            _root = null; _body = null; _head = null; _trumpet = null;
        }

        private static void Spawn(PlayerControllerB local)
        {
            var sor = StartOfRound.Instance;
            // Index 2 is required; with fewer than three prefabs the toggle silently does nothing.
            if (sor.playerRagdolls.Count <= DeadBodyPatch.SpringRagdoll) return;
            int mask = sor.collidersAndRoomMaskAndDefault;

            // Four metres ahead along the player's flat gaze, dropped onto the floor.
            var gaze = Vector3.ProjectOnPlane(local.gameplayCamera.transform.forward, Vector3.up).normalized;
            // The root's forward becomes the player's right, perpendicular to the gaze. Both the
            // body's rotation and the direction passed to Fit come from it. If the player looks
            // straight up or down, gaze is zero and the dummy lands at the player's own position.
            var right = Vector3.Cross(Vector3.up, gaze);
            var feet = local.transform.position + gaze * 4f;
            // The ray starts 1.5 m up and is 4 m long, so it finds floor from 1.5 m above to 2.5 m
            // below the flat point. On a miss, the point keeps the player's height.
            if (Physics.Raycast(feet + Vector3.up * 1.5f, Vector3.down, out var hit, 4f, mask, QueryTriggerInteraction.Ignore))
                feet = hit.point;

            _root = new GameObject("TootForTat_KillDummy");
            // Parented first and then given a world pose, so the final placement does not depend
            // on where the parent is.
            _root.transform.SetParent(TrumpetFactory.MovingParentFor(local), false);
            _root.transform.SetPositionAndRotation(feet, Quaternion.LookRotation(right));

            // The third ragdoll prefab, spawned a little above the floor.
            var go = Object.Instantiate(sor.playerRagdolls[DeadBodyPatch.SpringRagdoll], feet + Vector3.up * 1.32f, _root.transform.rotation, _root.transform);
            _body = go.GetComponent<DeadBodyInfo>();
            if (_body == null) { Cleanup(); return; }
            _body.overrideSpawnPosition = true;
            _body.playerObjectId = (int)local.playerClientId;
            _body.bodyBleedingHeavily = false;
            _body.detachedHead = false;
            _body.playAudioOnDeath = null;

            // Mark the body as already synced with the clients.
            AccessTools.Field(typeof(DeadBodyInfo), "serverSyncedPositionWithClients")
                      ?.SetValue(_body, true);

            foreach (var smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (smr.name.StartsWith("Spring")) smr.enabled = false;

            // Freeze the ragdoll and set its lowest foot bone on the measured ground.
            var frozen = new List<Rigidbody>();
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true))
                if (!rb.isKinematic) { rb.isKinematic = true; frozen.Add(rb); }
            float soleMin = float.MaxValue;
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith("foot") || t.name.StartsWith("toe") || t.name.StartsWith("heel"))
                    soleMin = Mathf.Min(soleMin, t.position.y);
            // Example: the lowest foot bone is at y = 10.4 and feet.y is 10.0, so the body moves
            // down 0.4. If no bone name matches, soleMin stays at MaxValue and the body is not
            // moved.
            if (soleMin < float.MaxValue) go.transform.position += Vector3.up * (feet.y - soleMin);

            _head = _body.detachedHeadObject;
            if (_head == null) { Plugin.Log.LogWarning("[Debug] The coilhead ragdoll has no separate head; cannot build the dummy."); Cleanup(); return; }

            // An empty at the head collider's centre as the kill target.
            var headCollider = _head.GetComponent<SphereCollider>();
            var headPoint = new GameObject("TootForTat_DummyHeadPoint").transform;
            headPoint.SetParent(_head, false);
            // The collider's centre is in the head's local space, which is why it is assigned as
            // localPosition. Without a SphereCollider, the point sits at the head's origin.
            headPoint.localPosition = headCollider != null ? headCollider.center : Vector3.zero;
            // This is only a warning; the dummy is still built.
            if (headPoint.position.y - feet.y < 1f)
                Plugin.Log.LogWarning($"[Debug] Dummy head only {headPoint.position.y - feet.y:0.00} m above its feet; the ragdoll's rest pose is not upright.");

            var size = Plugin.Cfg.KillTrumpetScale.Value;
            // Of the result, Pos sets the trumpet's position, Fit scales the configured size,
            // Length becomes LengthFactor and Dist is only logged.
            var placement = TrumpetSpace.Fit(headPoint.position, _root.transform.forward, KillSequence.Distance, KillSequence.MinDistance, size, KillSequence.MinLength, true);
            // The rotation points the trumpet from its placed position toward the head point.
            _trumpet = TrumpetFactory.Create(placement.Pos, Quaternion.LookRotation(headPoint.position - placement.Pos), size * placement.Fit, TrumpetFactory.MovingParentFor(local));
            if (_trumpet == null) { Cleanup(); return; }
            _trumpet.LengthFactor = placement.Length;
            _trumpet.BlastsOnHead = true;
            Plugin.Log.LogInfo($"[Debug] Kill dummy trumpet: {placement.Dist:0.00} m away, size {placement.Fit:0.00}, length {placement.Length:0.00}.");
            _trumpet.FaceTarget = headPoint;
            _trumpet.ClearanceFrom = headPoint;
            _trumpet.FollowWithCurrentOffset(_root.transform);
            var victim = new DummyVictim(_root.transform, headPoint, _body, frozen);
            // Because the coroutine runs on the trumpet, toggling again destroys the trumpet and
            // stops the pending or running sequence.
            _trumpet.StartCoroutine(RunAfter(1f, _trumpet, victim));
            Plugin.Log.LogInfo("[Debug] Kill dummy placed; the trumpet comes in a second (Ctrl+Shift+F9 again to remove).");
        }

        // Waits, then runs the kill sequence on the victim.
        private static IEnumerator RunAfter(float delay, TrumpetBehaviour tb, KillVictim victim)
        {
            yield return new WaitForSeconds(delay);
            // Yielding the IEnumerator runs the kill sequence as a nested coroutine, with a new
            // unseeded Random each time.
            yield return KillSequence.Run(tb, victim, new System.Random());
        }

        // The dummy as a kill victim: frozen until killed, and it decides the blast itself.
        private sealed class DummyVictim : KillVictim
        {
            private readonly Transform _anchor;
            private readonly Transform _headPoint;
            private readonly DeadBodyInfo _body;
            private readonly List<Rigidbody> _frozen;
            private bool _dead;

            public DummyVictim(Transform anchor, Transform headPoint, DeadBodyInfo body, List<Rigidbody> frozen)
            { _anchor = anchor; _headPoint = headPoint; _body = body; _frozen = frozen; }

            public override Transform Head => _headPoint;
            public override Transform Anchor => _anchor;
            /// <summary>
            /// Also true once the body has been destroyed, for example after Cleanup.
            /// </summary>
            public override bool IsDead => _dead || _body == null;
            public override bool DecidesBlast => true;

            public override void Kill(Vector3 bodyVelocity)
            {
                // A destroyed body leaves _dead unset, but IsDead already reports true through the
                // null check.
                if (_body == null) return;
                _dead = true;
                foreach (var rb in _frozen)
                {
                    if (rb == null) continue;
                    rb.isKinematic = false;
                    // Every released body gets the same velocity.
                    rb.velocity = bodyVelocity; // the hit's push
                }
                var size = Plugin.Cfg.CorpseTrumpetSize.Value;
                var length = Plugin.Cfg.CorpseTrumpetLength.Value;
                CorpseTrumpet.Attach(_body, size, length, bodyVelocity);
                var wasHead = _body.detachedHeadObject;
                if (wasHead == null) return;
                var parent = RoundManager.Instance != null ? RoundManager.Instance.mapPropsContainer : null;
                // World pose is kept, so the head stays where it is but leaves the ragdoll. With
                // no RoundManager or container, it goes to the scene root.
                wasHead.SetParent(parent != null ? parent.transform : null, true);
                var headRb = wasHead.GetComponent<Rigidbody>();
                if (headRb == null) return;
                // The push direction is tilted upward before being renormalised. For example, a
                // velocity of (5,0,0) gives (1,0.4,0), about (0.93,0.37,0). A zero velocity gives
                // straight up.
                var dir = (bodyVelocity.normalized + Vector3.up * 0.4f).normalized;
                // The impulse is at least 0.03 × 350 = 10.5, even when the stored head velocity is
                // zero.
                headRb.AddForce(dir * Mathf.Max(_body.detachedHeadVelocity.magnitude, 0.03f) * 350f, ForceMode.Impulse);
            }
        }
    }
}
