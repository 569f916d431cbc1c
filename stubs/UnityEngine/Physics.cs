// Stand-in for the Unity engine's physics: casts and overlaps computed against the box and sphere
// colliders of the active objects that a run builds (boxes taken as axis-aligned), and a character
// controller that slides its box against them. No body is simulated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point, normal;
        public float distance;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public class Rigidbody : Component
    {
        public float mass = 1f, linearDamping, angularDamping = 0.05f;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public bool isKinematic;
    }

    public abstract class Collider : Component
    {
        public bool isTrigger;
        public Rigidbody attachedRigidbody
        {
            get {
                for (Transform t = transform; t != null; t = t.parent) {
                    Rigidbody rb = t.GetComponent<Rigidbody>();
                    if (rb != null) { return rb; }
                }
                return null;
            }
        }
        // Signed distance from p to the collider's surface and the nearest surface point.
        internal abstract float Distance(Vector3 p, out Vector3 surface);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override float Distance(Vector3 p, out Vector3 surface)
        {
            // Only the centre is rotated: the extents stay on the world axes, unlike Unity, whose
            // box colliders turn with their transform.
            Vector3 c = transform.TransformPoint(center);
            Vector3 s = Vector3.Scale(size, transform.lossyScale) * 0.5f;
            Vector3 h = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
            Vector3 d = p - c;
            var q = new Vector3(Math.Abs(d.x) - h.x, Math.Abs(d.y) - h.y, Math.Abs(d.z) - h.z);
            var clamp = new Vector3(Mathf.Clamp(d.x, -h.x, h.x), Mathf.Clamp(d.y, -h.y, h.y), Mathf.Clamp(d.z, -h.z, h.z));
            if (q.x > 0 || q.y > 0 || q.z > 0) {
                surface = c + clamp;
                return new Vector3(Math.Max(q.x, 0), Math.Max(q.y, 0), Math.Max(q.z, 0)).magnitude;
            }
            // Inside: the nearest face.
            if (q.x >= q.y && q.x >= q.z) { clamp.x = Math.Sign(d.x) * h.x; }
            else if (q.y >= q.z) { clamp.y = Math.Sign(d.y) * h.y; }
            else { clamp.z = Math.Sign(d.z) * h.z; }
            surface = c + clamp;
            return Math.Max(q.x, Math.Max(q.y, q.z));
        }
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;

        internal override float Distance(Vector3 p, out Vector3 surface)
        {
            Vector3 c = transform.position;
            Vector3 s = transform.lossyScale;
            float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            Vector3 d = p - c;
            surface = c + (d.sqrMagnitude > 1e-12f ? d.normalized : Vector3.up) * r;
            return d.magnitude - r;
        }
    }

    public class CharacterController : Component
    {
        public float radius = 0.4f, height = 1.8f;
        internal bool grounded;

        // Moves by motion one axis at a time, stopping at the level's boxes.
        public void Move(Vector3 motion)
        {
            Vector3 half = new Vector3(radius, height / 2f, radius);
            float[] m = { motion.x, motion.y, motion.z };
            if (motion.y < 0) { grounded = false; }
            for (int axis = 0; axis < 3; axis++) {
                if (m[axis] == 0) { continue; }
                Vector3 step = axis == 0 ? new Vector3(m[0], 0, 0) : axis == 1 ? new Vector3(0, m[1], 0) : new Vector3(0, 0, m[2]);
                Vector3 target = transform.position + step;
                // Only box colliders block this controller, which is shaped as a box of radius and
                // height; Unity's controller is a capsule that collides with every non-trigger
                // collider, and its Move returns collision flags.
                foreach (BoxCollider box in Physics.Colliders(~0, QueryTriggerInteraction.Ignore).OfType<BoxCollider>()) {
                    if (box.transform.IsChildOf(transform)) { continue; }
                    Vector3 c = box.transform.TransformPoint(box.center);
                    Vector3 h = Vector3.Scale(box.size, box.transform.lossyScale) * 0.5f;
                    float[] pc = { target.x, target.y, target.z }, bc = { c.x, c.y, c.z };
                    float[] ph = { half.x, half.y, half.z }, bh = { Math.Abs(h.x), Math.Abs(h.y), Math.Abs(h.z) };
                    bool overlap = true;
                    for (int i = 0; i < 3; i++) { overlap &= Math.Abs(pc[i] - bc[i]) < ph[i] + bh[i] - 1e-4f; }
                    if (!overlap) { continue; }
                    float sign = Math.Sign(m[axis]);
                    pc[axis] = bc[axis] - sign * (bh[axis] + ph[axis]);
                    target = new Vector3(pc[0], pc[1], pc[2]);
                    if (axis == 1 && sign < 0) { grounded = true; }
                }
                transform.position = target;
            }
        }
    }

    public static class Physics
    {
        internal static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        // Sweeps a sphere by marching along the ray with each collider's distance to its surface.
        static List<RaycastHit> Sweep(Vector3 origin, float radius, Vector3 dir, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var result = new List<RaycastHit>();
            dir = dir.normalized;
            foreach (Collider c in Colliders(mask, q)) {
                Vector3 surface;
                if (c.Distance(origin, out surface) <= radius) {
                    result.Add(new RaycastHit { collider = c, distance = 0f, point = Vector3.zero, normal = -dir });
                    continue;
                }
                float t = 0f;
                for (int i = 0; i < 256 && t <= maxDistance; i++) {
                    Vector3 p = origin + dir * t;
                    float gap = c.Distance(p, out surface) - radius;
                    if (gap < 1e-4f) {
                        result.Add(new RaycastHit { collider = c, distance = t, point = surface, normal = (p - surface).normalized });
                        break;
                    }
                    t += gap;
                }
            }
            return result;
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // Colliders that overlap the sphere at its start are not reported.
            hitInfo = Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction)
                .Where(h => h.distance > 0f).OrderBy(h => h.distance).FirstOrDefault();
            return hitInfo.collider != null;
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int n = 0;
            foreach (RaycastHit h in Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction)) {
                if (n == results.Length) { break; }
                results[n++] = h;
            }
            return n;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int n = 0;
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction)) {
                if (n < results.Length && c.Distance(position, out _) < radius) { results[n++] = c; }
            }
            return n;
        }

        // Sphere colliderA placed at positionA against colliderB where it stands.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            // Only a sphere can be colliderA here, and both rotations and positionB are ignored,
            // with colliderB taken where it stands; Unity accepts any collider pair and uses the
            // poses it is given.
            float radius = ((SphereCollider)colliderA).radius;
            float d = colliderB.Distance(positionA, out Vector3 surface);
            direction = Vector3.zero;
            distance = 0f;
            if (d >= radius) { return false; }
            Vector3 away = positionA - surface;
            direction = (d < 0 ? -away : away).normalized;
            distance = radius - d;
            return true;
        }
    }
}
