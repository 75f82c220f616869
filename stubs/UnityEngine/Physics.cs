// Stand-in for the Unity engine's physics (UnityEngine): colliders, queries against their world-aligned
// boxes, rigidbodies that move with their velocity, and OnCollisionStay. Only the called members.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public abstract Bounds bounds { get; }
        public abstract Vector3 ClosestPoint(Vector3 position);
        internal bool Live => !destroyed && enabled && gameObject.activeInHierarchy;

        internal static float Largest(Vector3 s) => Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public override Bounds bounds => transform.ToWorld(new Bounds(center, size));

        public override Vector3 ClosestPoint(Vector3 position) =>
            transform.TransformPoint(new Bounds(center, size).ClosestPoint(transform.InverseTransformPoint(position)));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public override Bounds bounds => new(transform.TransformPoint(center), Vector3.one * (2f * radius * Largest(transform.lossyScale)));

        public override Vector3 ClosestPoint(Vector3 position)
        {
            var c = transform.TransformPoint(center);
            float r = radius * Largest(transform.lossyScale);
            return (position - c).magnitude <= r ? position : c + (position - c).normalized * r;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;

        private float WorldRadius => radius * Largest(transform.lossyScale);

        private (Vector3, Vector3) Ends()
        {
            var axis = direction == 0 ? Vector3.right : direction == 1 ? Vector3.up : Vector3.forward;
            var half = axis * Mathf.Max(0f, height / 2f - radius);
            return (transform.TransformPoint(center - half), transform.TransformPoint(center + half));
        }

        public override Bounds bounds
        {
            get
            {
                var (a, b) = Ends();
                var box = new Bounds(a, Vector3.one * (2f * WorldRadius));
                box.Encapsulate(new Bounds(b, Vector3.one * (2f * WorldRadius)));
                return box;
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            var (a, b) = Ends();
            var ab = b - a;
            var onAxis = a + ab * (ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(position - a, ab) / ab.sqrMagnitude) : 0f);
            return (position - onAxis).magnitude <= WorldRadius ? position : onAxis + (position - onAxis).normalized * WorldRadius;
        }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public Vector3 velocity;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
    }

    public class Collision
    {
        internal ContactPoint[] contacts;
        public Collider collider { get; internal set; }
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int index) => contacts[index];
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        private static List<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers) =>
            Object.live.OfType<Collider>().Where(c => c.Live && (layerMask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore)).ToList();

        // A ray that starts inside a box does not hit it, as in the engine.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            var dir = direction.normalized;
            foreach (var c in Colliders(layerMask, triggers))
            {
                var b = c.bounds;
                if (b.Contains(origin)) continue;
                float near = 0f, far = maxDistance;
                int axis = -1;
                for (int i = 0; i < 3 && near <= far; i++)
                {
                    float o = i == 0 ? origin.x : i == 1 ? origin.y : origin.z, d = i == 0 ? dir.x : i == 1 ? dir.y : dir.z;
                    float lo = i == 0 ? b.min.x : i == 1 ? b.min.y : b.min.z, hi = i == 0 ? b.max.x : i == 1 ? b.max.y : b.max.z;
                    if (Mathf.Abs(d) < 1e-8f) { if (o < lo || o > hi) near = far + 1f; continue; }
                    float t0 = (lo - o) / d, t1 = (hi - o) / d;
                    if (t0 > t1) (t0, t1) = (t1, t0);
                    if (t0 > near) { near = t0; axis = i; }
                    far = Mathf.Min(far, t1);
                }
                if (near > far || axis < 0) continue;
                float sign = -Mathf.Sign(axis == 0 ? dir.x : axis == 1 ? dir.y : dir.z);
                hits.Add(new RaycastHit
                {
                    point = origin + dir * near,
                    normal = axis == 0 ? new Vector3(sign, 0f, 0f) : axis == 1 ? new Vector3(0f, sign, 0f) : new Vector3(0f, 0f, sign),
                    distance = near,
                    collider = c,
                });
            }
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, triggers);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction triggers) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, triggers);

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction triggers) =>
            Overlap(Box(center, halfExtents, orientation), layerMask, triggers).Any();

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction triggers)
        {
            var box = new Bounds(start, Vector3.one * (2f * radius));
            box.Encapsulate(new Bounds(end, Vector3.one * (2f * radius)));
            return Overlap(box, layerMask, triggers).Any();
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask, QueryTriggerInteraction triggers) =>
            Fill(Overlap(Box(center, halfExtents, orientation), layerMask, triggers), results);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction triggers) =>
            Fill(Colliders(layerMask, triggers).Where(c => (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius), results);

        private static Bounds Box(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            var box = new Bounds(center, Vector3.zero);
            foreach (var corner in Bounds.Corners(halfExtents)) box.Encapsulate(center + orientation * corner);
            return box;
        }

        private static IEnumerable<Collider> Overlap(Bounds box, int layerMask, QueryTriggerInteraction triggers) =>
            Colliders(layerMask, triggers).Where(c => c.bounds.Intersects(box));

        private static int Fill(IEnumerable<Collider> found, Collider[] results)
        {
            int n = 0;
            foreach (var c in found.Take(results.Length)) results[n++] = c;
            return n;
        }

        // Moves each rigidbody by its velocity and tells it what its colliders touch.
        internal static void Simulate(float deltaTime)
        {
            foreach (var body in Object.live.OfType<Rigidbody>().Where(r => r.gameObject.activeInHierarchy).ToList())
            {
                body.transform.position += body.velocity * deltaTime;
                var own = body.GetComponentsInChildren<Collider>().Where(c => c.Live && !c.isTrigger).ToList();
                foreach (var other in Colliders(~0, QueryTriggerInteraction.Ignore).Except(own))
                {
                    var mine = own.FirstOrDefault(c => c.bounds.Intersects(other.bounds));
                    if (mine == null) continue;
                    var collision = new Collision { collider = other, contacts = new[] { new ContactPoint { point = other.ClosestPoint(mine.bounds.center) } } };
                    foreach (var b in body.gameObject.components.OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToList())
                        if (Engine.Has(b, "OnCollisionStay")) Engine.Send(b, "OnCollisionStay", collision);
                }
            }
        }
    }
}
