/*
 * Stand-in for Unity's physics (UnityEngine.Physics, Collider, BoxCollider, SphereCollider,
 * Rigidbody, Joint, RaycastHit): ray and sphere casts against the box and sphere colliders of the
 * scene in the layers the mask names. Rigidbodies hold their values but are not simulated.
 */
using System;
using StandIn;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }

    public struct RaycastHit
    {
        public float distance;
        public Vector3 point;
        public Collider collider;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        /// <summary>Where a sphere of the given radius moving from origin along dir first touches
        /// this collider; false when it misses or already overlaps at the start.</summary>
        internal virtual bool Sweep(Vector3 origin, Vector3 dir, float radius, out float distance)
        {
            distance = 0;
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override bool Sweep(Vector3 origin, Vector3 dir, float radius, out float distance)
        {
            // In the box's own space the ray keeps its parameter, so the slab test gives world
            // distances; the sphere's radius grows the box (its corners are left square).
            distance = 0;
            Matrix4x4 toLocal = transform.localToWorldMatrix.inverse;
            Vector3 o = toLocal.MultiplyPoint3x4(origin), d = toLocal.MultiplyVector(dir), s = transform.lossyScale;
            Vector3 half = size / 2f + new Vector3(radius / Math.Abs(s.x), radius / Math.Abs(s.y), radius / Math.Abs(s.z));
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            float[] os = { o.x - center.x, o.y - center.y, o.z - center.z }, ds = { d.x, d.y, d.z }, hs = { half.x, half.y, half.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-9f)
                {
                    if (Math.Abs(os[i]) > hs[i]) return false;
                    continue;
                }
                float t1 = (-hs[i] - os[i]) / ds[i], t2 = (hs[i] - os[i]) / ds[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            // A cast that starts inside a collider does not see it, as in Unity.
            if (near > far || near < 0) return false;
            distance = near;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal override bool Sweep(Vector3 origin, Vector3 dir, float castRadius, out float distance)
        {
            distance = 0;
            Vector3 s = transform.lossyScale;
            float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))) + castRadius;
            Vector3 oc = origin - transform.TransformPoint(center);
            float b = Vector3.Dot(oc, dir), c = oc.sqrMagnitude - r * r;
            if (c <= 0) return false;
            float disc = b * b - c;
            if (disc < 0 || b > 0) return false;
            distance = -b - (float)Math.Sqrt(disc);
            return true;
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 velocity;
        public float mass = 1f;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.Impulse) velocity += force / mass;
            else if (mode == ForceMode.VelocityChange) velocity += force;
        }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, 0f, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, radius, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        static bool Cast(Vector3 origin, Vector3 direction, float radius, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hit = default;
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return false;
            bool found = false;
            foreach (Collider c in Engine.colliders)
            {
                if (!c.enabled || !c.gameObject.InScene || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && q == QueryTriggerInteraction.Ignore)) continue;
                if (c.Sweep(origin, dir, radius, out float d) && d <= maxDistance && (!found || d < hit.distance))
                {
                    found = true;
                    hit = new RaycastHit { distance = d, point = origin + dir * d, collider = c };
                }
            }
            return found;
        }
    }
}
