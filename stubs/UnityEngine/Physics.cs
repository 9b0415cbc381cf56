// Stand-in for the engine (no part of the real engine is available here): plain rigid-body
// physics with box and mesh colliders, raycasts, overlap queries, triggers and collisions.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates rigid-body physics. Forces gather as velocity changes, which Integrate applies with
    /// gravity once per step. Simulate then sweeps the live colliders sorted along x and pairs
    /// those whose axis-aligned bounds overlap. It sends trigger and collision messages and pushes
    /// bodies apart along the axis of least overlap. Raycast and OverlapSphere read the same
    /// collider list and use bounds to pass over colliders early.
    /// </summary>
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public float maxAngularVelocity = 7f;
        public bool useGravity = true;
        public bool isKinematic;

        // Velocity changes gathered since the last physics step.
        Vector3 pendingLinear, pendingAngular;

        /// <summary>
        /// Forces at a point turn the body about its transform position. Unity uses the centre of
        /// mass worked out from the body's colliders.
        /// </summary>
        Vector3 centre => transform.position;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => pendingLinear += Change(force, mode, 1f / mass);

        /// <summary>Pushes the body and turns it about its centre.</summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - centre, force), mode);
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.Force || mode == ForceMode.Impulse)
            {
                // Divides by the inertia of the body's box about its own axes.
                Quaternion r = transform.rotation;
                Vector3 local = Quaternion.Inverse(r) * torque, inertia = Inertia();
                torque = r * new Vector3(local.x / inertia.x, local.y / inertia.y, local.z / inertia.z);
            }
            pendingAngular += Change(torque, mode, 1f);
        }

        static Vector3 Change(Vector3 v, ForceMode mode, float inverseMass) => mode switch
        {
            ForceMode.Force => v * (inverseMass * Time.fixedDeltaTime),
            ForceMode.Acceleration => v * Time.fixedDeltaTime,
            ForceMode.Impulse => v * inverseMass,
            _ => v
        };

        /// <summary>
        /// Inertia comes only from one BoxCollider's size, or from a unit cube without one, and
        /// ignores that box's center. Unity derives the inertia tensor from all the body's
        /// colliders.
        /// </summary>
        Vector3 Inertia()
        {
            BoxCollider box = GetComponent<BoxCollider>();
            Vector3 s = box != null ? box.size : Vector3.one;
            float k = mass / 12f;
            return new Vector3(k * (s.y * s.y + s.z * s.z), k * (s.x * s.x + s.z * s.z), k * (s.x * s.x + s.y * s.y));
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - centre);

        /// <summary>
        /// No linear or angular damping is applied. Unity's bodies have a default angular damping
        /// of 0.05.
        /// </summary>
        internal void Integrate(float dt)
        {
            if (!isKinematic)
            {
                linearVelocity += pendingLinear + (useGravity ? Physics.gravity * dt : Vector3.zero);
                angularVelocity += pendingAngular;
                if (angularVelocity.magnitude > maxAngularVelocity)
                    angularVelocity = angularVelocity.normalized * maxAngularVelocity;
                transform.position += linearVelocity * dt;
                float turn = angularVelocity.magnitude * dt * Mathf.Rad2Deg;
                if (turn > 0f) transform.rotation = Quaternion.AngleAxis(turn, angularVelocity) * transform.rotation;
            }
            pendingLinear = pendingAngular = Vector3.zero;
        }
    }

    public class Collider : Component
    {
        public bool isTrigger;
        public bool enabled = true;

        /// <summary>The Rigidbody on this object or the nearest parent.</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Rigidbody rb = t.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }

        // The bounds, kept while the object stays where it was.
        Bounds cachedBounds;
        Pose boundsPose;

        public Bounds bounds => boundsPose.Moved(transform) ? cachedBounds = Bounds.FromPoints(WorldPoints()) : cachedBounds;

        internal virtual Vector3[] WorldPoints() => new[] { transform.position };

        /// <summary>Distance along a unit direction to the first surface, and that surface's normal.</summary>
        internal virtual bool Cast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            return false;
        }
    }

    /// <summary>An oriented box in the object's space.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override Vector3[] WorldPoints()
        {
            var points = new Vector3[8];
            Vector3 e = size * 0.5f;
            for (int i = 0; i < 8; i++)
                points[i] = transform.TransformPoint(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
            return points;
        }

        internal override bool Cast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Quaternion inverse = Quaternion.Inverse(transform.rotation);
            Vector3 o = inverse * (origin - transform.TransformPoint(center)), d = inverse * direction, e = size * 0.5f;
            // A ray that starts inside the box does not hit it.
            if (Mathf.Abs(o.x) < e.x && Mathf.Abs(o.y) < e.y && Mathf.Abs(o.z) < e.z) return false;
            float near = float.MinValue, far = float.MaxValue;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-8f)
                {
                    if (Mathf.Abs(o[i]) > e[i]) return false;
                    continue;
                }
                float t1 = (-e[i] - o[i]) / d[i], t2 = (e[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; axis = i; }
                far = Mathf.Min(far, t2);
            }
            if (axis < 0 || near > far || near < 0f) return false;
            Vector3 n = Vector3.zero;
            n[axis] = d[axis] > 0f ? -1f : 1f;
            distance = near;
            normal = transform.rotation * n;
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;

        // The world vertices, kept while the object stays where it was.
        Vector3[] cachedPoints;
        Pose pointsPose;

        internal override Vector3[] WorldPoints()
        {
            if (sharedMesh == null || sharedMesh.vertexCount == 0) return base.WorldPoints();
            if (pointsPose.Moved(transform) || cachedPoints.Length != sharedMesh.vertexCount)
                cachedPoints = sharedMesh.vertices.Select(v => transform.TransformPoint(v)).ToArray();
            return cachedPoints;
        }

        /// <summary>Tests the mesh triangle by triangle, from either side.</summary>
        internal override bool Cast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            // Back faces are hit as well. Unity's queries by default skip a mesh's back faces.
            distance = float.MaxValue;
            normal = Vector3.zero;
            if (sharedMesh == null || sharedMesh.triangles == null) return false;
            Vector3[] w = WorldPoints();
            int[] tris = sharedMesh.triangles;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = w[tris[i]], e1 = w[tris[i + 1]] - a, e2 = w[tris[i + 2]] - a;
                Vector3 p = Vector3.Cross(direction, e2);
                float det = Vector3.Dot(e1, p);
                if (Mathf.Abs(det) < 1e-9f) continue;
                Vector3 s = origin - a;
                float u = Vector3.Dot(s, p) / det;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float v = Vector3.Dot(direction, q) / det;
                if (v < 0f || u + v > 1f) continue;
                float t = Vector3.Dot(e2, q) / det;
                if (t < 0f || t >= distance) continue;
                distance = t;
                normal = Vector3.Cross(e1, e2).normalized;
                if (Vector3.Dot(normal, direction) > 0f) normal = -normal;
            }
            return distance < float.MaxValue;
        }
    }

    /// <summary>Where an object was when something was last worked out from its place.</summary>
    struct Pose
    {
        Vector3 position;
        Quaternion rotation;
        bool known;

        /// <summary>Whether the object has moved since the last call, which records its place.</summary>
        public bool Moved(Transform t)
        {
            Vector3 p = t.position;
            Quaternion r = t.rotation;
            if (known && p.x == position.x && p.y == position.y && p.z == position.z
                && r.x == rotation.x && r.y == rotation.y && r.z == rotation.z && r.w == rotation.w) return false;
            (position, rotation, known) = (p, r, true);
            return true;
        }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public int[] triangles = new int[0];
        public int vertexCount => vertices.Length;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    public class Collision
    {
        public GameObject gameObject { get; internal set; }
        public Rigidbody rigidbody { get; internal set; }
        public Vector3 impulse { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
        public ContactPoint[] contacts { get; internal set; }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();
        static HashSet<(int, int)> touching = new HashSet<(int, int)>();

        static (int, int) Key(Collider a, Collider b) => a.id < b.id ? (a.id, b.id) : (b.id, a.id);

        internal static void Clear()
        {
            ignored.Clear();
            touching.Clear();
        }

        static bool IsLive(Collider c) => c.enabled && !c.destroyed && c.gameObject.inScene && c.gameObject.activeInHierarchy;

        static IEnumerable<Collider> Live() => EngineHost.colliders.Where(IsLive);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) ignored.Add(Key(collider1, collider2));
            else ignored.Remove(Key(collider1, collider2));
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            float best = maxDistance;
            bool found = false;
            foreach (Collider c in EngineHost.colliders)
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (!IsLive(c)) continue;
                if (!c.bounds.RayReaches(origin, dir, best)) continue;
                if (!c.Cast(origin, dir, out float d, out Vector3 n) || d > best) continue;
                best = d;
                found = true;
                hitInfo = new RaycastHit { point = origin + dir * d, normal = n, distance = d, collider = c };
            }
            return found;
        }

        /// <summary>Every collider whose bounds come within the radius, triggers included.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            Live().Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();

        /// <summary>One step: move the bodies, then trigger and collision messages and the push-out.</summary>
        internal static void Simulate(float dt)
        {
            foreach (Rigidbody rb in EngineHost.components.OfType<Rigidbody>().ToList())
                if (!rb.destroyed && rb.gameObject.inScene && rb.gameObject.activeInHierarchy) rb.Integrate(dt);

            // Sorted along x, so that each collider meets only those that reach it along x.
            var colliders = Live().Select(c => (collider: c, bounds: c.bounds, body: c.attachedRigidbody))
                .OrderBy(e => e.bounds.min.x).ToList();
            // Contacts come from axis-aligned bounds alone, so a turned box collides as its
            // enclosing box. There is no friction, bounce or turning response. Only Enter messages
            // are sent, never the Stay or Exit messages Unity sends.
            var now = new HashSet<(int, int)>();
            for (int i = 0; i < colliders.Count; i++)
                for (int j = i + 1; j < colliders.Count && colliders[j].bounds.min.x <= colliders[i].bounds.max.x; j++)
                {
                    var (a, boundsA, ra) = colliders[i];
                    var (b, boundsB, rb) = colliders[j];
                    var key = Key(a, b);
                    if ((ra == null && rb == null) || ra == rb || ignored.Contains(key)) continue;
                    if (!boundsA.Intersects(boundsB)) continue;
                    now.Add(key);
                    bool entered = !touching.Contains(key);
                    if (a.isTrigger || b.isTrigger)
                    {
                        if (!entered) continue;
                        SendTo(a, ra, "OnTriggerEnter", b);
                        SendTo(b, rb, "OnTriggerEnter", a);
                        continue;
                    }
                    Resolve(a, b, ra, rb, boundsA, boundsB, entered);
                }
            touching = now;
        }

        static void Resolve(Collider a, Collider b, Rigidbody ra, Rigidbody rb, Bounds ba, Bounds bb, bool entered)
        {
            // The axis of least overlap, pointing from b toward a: the shortest way apart.
            Vector3 n = Vector3.zero;
            float depth = float.MaxValue;
            for (int k = 0; k < 3; k++)
            {
                float side = ba.center[k] >= bb.center[k] ? 1f : -1f;
                float overlap = side > 0f ? bb.max[k] - ba.min[k] : ba.max[k] - bb.min[k];
                if (overlap < depth) { depth = overlap; n = Vector3.zero; n[k] = side; }
            }
            Vector3 va = ra != null ? ra.linearVelocity : Vector3.zero, vb = rb != null ? rb.linearVelocity : Vector3.zero;
            bool da = ra != null && !ra.isKinematic, db = rb != null && !rb.isKinematic;

            // Collision messages go out even when neither body is moved by physics, such as a
            // kinematic body touching a static collider. Unity does not report such a pair.
            if (entered)
            {
                float closing = Mathf.Max(0f, Vector3.Dot(vb - va, n));
                float ma = da ? ra.mass : 0f, mb = db ? rb.mass : 0f;
                float reduced = ma > 0f && mb > 0f ? ma * mb / (ma + mb) : Mathf.Max(ma, mb);
                Vector3 mid = (Max(ba.min, bb.min) + Min(ba.max, bb.max)) * 0.5f;
                var toA = new Collision { gameObject = b.gameObject, rigidbody = rb, impulse = n * (closing * reduced), relativeVelocity = va - vb,
                    contacts = new[] { new ContactPoint { point = mid, normal = n } } };
                var toB = new Collision { gameObject = a.gameObject, rigidbody = ra, impulse = -n * (closing * reduced), relativeVelocity = vb - va,
                    contacts = new[] { new ContactPoint { point = mid, normal = -n } } };
                SendTo(a, ra, "OnCollisionEnter", toA);
                SendTo(b, rb, "OnCollisionEnter", toB);
            }

            float shareA = da && db ? 0.5f : da ? 1f : 0f;
            if (da) PushOut(ra, n, depth * shareA);
            if (db) PushOut(rb, -n, depth * (1f - shareA));
        }

        static void PushOut(Rigidbody body, Vector3 n, float distance)
        {
            body.transform.position += n * distance;
            float into = Vector3.Dot(body.linearVelocity, n);
            if (into < 0f) body.linearVelocity -= n * into;
        }

        static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y), Mathf.Max(a.z, b.z));
        static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Min(a.z, b.z));

        // To the scripts of the collider's object, and of its rigidbody's object.
        static void SendTo(Collider c, Rigidbody body, string message, object argument)
        {
            EngineHost.SendMessage(c.gameObject, message, argument);
            if (body != null && body.gameObject != c.gameObject) EngineHost.SendMessage(body.gameObject, message, argument);
        }
    }
}
