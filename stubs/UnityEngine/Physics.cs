// Stand-in for Unity's physics: colliders (box, sphere, capsule; a mesh collider as its mesh bounds box), Rigidbody,
// PhysicsMaterial, scene queries over active enabled colliders, and OnTriggerStay for overlapping triggers
// (sent, as in Unity, to disabled MonoBehaviours too).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum PhysicsMaterialCombine { Average, Multiply, Minimum, Maximum }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            float dt = Time.fixedDeltaTime;
            // AddForce changes linearVelocity at once in this stub, and it does so even when the
            // body is kinematic or its constraints freeze the axis. In Unity, a force on a
            // non-kinematic body is collected and applied during the next physics step, and a
            // kinematic body ignores it.
            linearVelocity += mode switch { ForceMode.Impulse => force / mass, ForceMode.VelocityChange => force, ForceMode.Acceleration => force * dt, _ => force * dt / mass };
        }
    }

    // World-space shape: an oriented box (c, q, h) or a capsule/sphere (segment a-b, radius r).
    internal struct Shape
    {
        public bool box; public Vector3 c, h, a, b; public Quaternion q; public float r;

        public static Vector3 Seg(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a; float l = Vector3.Dot(ab, ab);
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        public Vector3 Core(Vector3 p)
        {
            if (!box) return Seg(a, b, p);
            var l = Quaternion.Inverse(q) * (p - c);
            return c + q * new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
        }
        public Vector3 Closest(Vector3 p)
        {
            var k = Core(p); if (box) return k;
            var d = p - k; return d.magnitude <= r ? p : k + d.normalized * r;
        }
        public Bounds Bounds()
        {
            if (!box) { var bb = new Bounds(a, Vector3.zero); bb.Encapsulate(b); bb.Expand(r * 2f); return bb; }
            Vector3 x = q * new Vector3(h.x, 0, 0), y = q * new Vector3(0, h.y, 0), z = q * new Vector3(0, 0, h.z);
            return new Bounds(c, 2f * new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x), Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z)));
        }
        // First hit along a normalized ray; a ray starting inside the shape hits nothing (as in Unity).
        public bool Ray(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            t = 0; n = Vector3.zero;
            if (box)
            {
                var iq = Quaternion.Inverse(q); var lo = iq * (o - c); var ld = iq * d;
                float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1;
                for (int i = 0; i < 3; i++)
                {
                    if (Mathf.Abs(ld[i]) < 1e-12f) { if (Mathf.Abs(lo[i]) > h[i]) return false; continue; }
                    float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > tmin) { tmin = t1; axis = i; }
                    tmax = Mathf.Min(tmax, t2);
                    if (tmin > tmax) return false;
                }
                if (axis < 0 || tmin < 0) return false;
                var ln = Vector3.zero; ln[axis] = ld[axis] > 0 ? -1f : 1f;
                t = tmin; n = q * ln; return true;
            }
            if ((o - Seg(a, b, o)).sqrMagnitude < r * r) return false;
            float best = float.PositiveInfinity;
            var ba = b - a; var oa = o - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), A = baba - bard * bard;
            if (baba > 1e-12f && A > 1e-9f)
            {
                float B = baba * Vector3.Dot(d, oa) - baoa * bard, C = baba * Vector3.Dot(oa, oa) - baoa * baoa - r * r * baba, H = B * B - A * C;
                if (H >= 0) { float tt = (-B - Mathf.Sqrt(H)) / A, y = baoa + tt * bard; if (tt >= 0 && y > 0 && y < baba) best = tt; }
            }
            foreach (var s in new[] { a, b })
            {
                var oc = o - s; float bb = Vector3.Dot(d, oc), H = bb * bb - (Vector3.Dot(oc, oc) - r * r);
                if (H >= 0) { float tt = -bb - Mathf.Sqrt(H); if (tt >= 0 && tt < best) best = tt; }
            }
            if (float.IsPositiveInfinity(best)) return false;
            t = best; var p = o + d * t; n = (p - Seg(a, b, p)).normalized; return true;
        }
    }

    public class Collider : Component
    {
        bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public PhysicsMaterial material { get => sharedMaterial; set => sharedMaterial = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        internal virtual bool GetShape(out Shape s) { s = default; return false; }
        internal bool Active => !m_destroyed && m_Enabled && m_go.activeInHierarchy;

        public virtual Bounds bounds => GetShape(out var s) ? s.Bounds() : new Bounds(transform.position, Vector3.zero);
        public virtual Vector3 ClosestPoint(Vector3 position) => GetShape(out var s) ? s.Closest(position) : position;
        public virtual bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!GetShape(out var s) || !s.Ray(ray.origin, ray.direction, out var t, out var n) || t > maxDistance) return false;
            hitInfo = new RaycastHit { point = ray.GetPoint(t), normal = n, distance = t, collider = this };
            return true;
        }

        internal static float MaxAbs(Vector3 v) => Mathf.Max(Mathf.Abs(v.x), Mathf.Max(Mathf.Abs(v.y), Mathf.Abs(v.z)));
        internal Shape Box(Vector3 center, Vector3 size)
        {
            var t = transform; var ls = t.lossyScale;
            return new Shape { box = true, c = t.TransformPoint(center), q = t.rotation, h = new Vector3(Mathf.Abs(size.x * ls.x), Mathf.Abs(size.y * ls.y), Mathf.Abs(size.z * ls.z)) * 0.5f };
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override bool GetShape(out Shape s) { s = Box(center, size); return true; }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override bool GetShape(out Shape s)
        {
            var c = transform.TransformPoint(center);
            s = new Shape { c = c, a = c, b = c, r = radius * MaxAbs(transform.lossyScale) };
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override bool GetShape(out Shape s)
        {
            var t = transform; var ls = t.lossyScale; var c = t.TransformPoint(center);
            var axis = Vector3.zero; axis[direction] = 1f;
            float hs = Mathf.Abs(ls[direction]), rs = Mathf.Max(Mathf.Abs(ls[(direction + 1) % 3]), Mathf.Abs(ls[(direction + 2) % 3]));
            float r = radius * rs, half = Mathf.Max(0f, height * hs * 0.5f - r);
            var w = t.rotation * axis;
            s = new Shape { c = c, a = c - w * half, b = c + w * half, r = r };
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override bool GetShape(out Shape s)
        {
            s = default;
            if (!sharedMesh) return false;
            var b = sharedMesh.bounds; s = Box(b.center, b.size); return true;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = -5, AllLayers = -1;
        public static bool queriesHitTriggers { get; set; } = true;

        // A collider prepared for one query: its shape core (box, or segment with radius), or its own ClosestPoint.
        readonly struct Probe
        {
            public readonly Collider c; readonly bool has; readonly Shape s;
            public Probe(Collider c) { this.c = c; has = c.GetShape(out s); }
            public bool HasShape => has;
            public Vector3 Center => has ? s.c : c.transform.position;
            public float R => has && !s.box ? s.r : 0f;
            public Vector3 Core(Vector3 p) => has ? s.Core(p) : c.ClosestPoint(p);
            public Bounds Bounds => has ? s.Bounds() : c.bounds;
        }

        static List<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var list = new List<Collider>();
            foreach (var c in Loop.s_colliders)
                if (c.Active && (mask & (1 << c.m_go.m_layer)) != 0 && (triggers || !c.isTrigger)) list.Add(c);
            return list;
        }

        // Distance between segment a-b and the probe's core, by alternating closest points.
        static float SegmentDistance(in Probe p, Vector3 a, Vector3 b)
        {
            var x = Shape.Seg(a, b, p.Center); var y = p.Core(x);
            for (int i = 0; i < 32; i++)
            {
                var nx = Shape.Seg(a, b, y); var ny = p.Core(nx);
                bool done = (nx - x).sqrMagnitude < 1e-14f && (ny - y).sqrMagnitude < 1e-14f;
                x = nx; y = ny; if (done) break;
            }
            return (x - y).magnitude;
        }

        static bool Overlaps(in Probe p, in Probe o)
        {
            var x = p.Center; var y = o.Core(x);
            for (int i = 0; i < 32; i++)
            {
                var nx = p.Core(y); var ny = o.Core(nx);
                bool done = (nx - x).sqrMagnitude < 1e-14f && (ny - y).sqrMagnitude < 1e-14f;
                x = nx; y = ny; if (done) break;
            }
            return (x - y).magnitude <= p.R + o.R;
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<Collider>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction)) { var p = new Probe(c); if (SegmentDistance(p, point0, point1) <= radius + p.R) list.Add(c); }
            return list.ToArray();
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(position, position, radius, layerMask, queryTriggerInteraction);
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(position, position, radius, layerMask, queryTriggerInteraction).Length > 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            if (direction.sqrMagnitude < 1e-12f) return false;
            var ray = new Ray(origin, direction); bool any = false;
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if (c.Raycast(ray, out var h, maxDistance) && (!any || h.distance < hitInfo.distance)) { hitInfo = h; any = true; }
            return any;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        /// <summary>
        /// SyncTransforms does nothing in this stub, unlike Unity, which pushes pending Transform
        /// changes into the physics scene. It has nothing to do here because every query reads the
        /// colliders' transforms afresh.
        /// </summary>
        public static void SyncTransforms() { }

        /// <summary>
        /// The stub sends only OnTriggerStay for overlapping pairs and never OnTriggerEnter or
        /// OnTriggerExit, which Unity also sends. Unity also reports trigger contact only when one
        /// of the two colliders has a Rigidbody, while this stub pairs any trigger with any active
        /// collider on another GameObject, Rigidbody or not.
        /// </summary>
        internal static void StepTriggers()
        {
            var probes = Loop.s_colliders.Where(c => c.Active).Select(c => new Probe(c)).ToArray();
            if (!probes.Any(p => p.c.isTrigger)) return;
            var bounds = probes.Select(p => p.Bounds).ToArray();
            var pairs = new List<(Collider, Collider)>();
            for (int i = 0; i < probes.Length; i++)
            {
                if (!probes[i].c.isTrigger) continue;
                for (int j = 0; j < probes.Length; j++)
                {
                    if (j == i || (j < i && probes[j].c.isTrigger) || ReferenceEquals(probes[i].c.m_go, probes[j].c.m_go)) continue;
                    if (probes[i].HasShape && probes[j].HasShape && !bounds[i].Intersects(bounds[j])) continue;
                    if (Overlaps(probes[i], probes[j])) pairs.Add((probes[i].c, probes[j].c));
                }
            }
            foreach (var (t, o) in pairs)
            {
                Stay(t, o); Stay(o, t);
            }
        }
        static void Stay(Collider self, Collider other)
        {
            if (!self.Active || !other.Active) return;
            foreach (var c in self.m_go.m_components.ToArray()) if (c is MonoBehaviour mb && mb.m_awoken && !mb.m_destroyed) Loop.Send(mb, "OnTriggerStay", other);
        }
    }
}
