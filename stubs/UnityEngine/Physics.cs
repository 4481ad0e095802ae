// Stand-in for UnityEngine: physics queries (a floor at y = 0 plus the enabled colliders' shapes) and the colliders.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        /// <summary>
        /// This stub always gives the hit collider's own transform, even when attachedRigidbody
        /// finds a rigidbody on a parent, unlike Unity, where a hit with a rigidbody reports that
        /// rigidbody's transform.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1, IgnoreRaycastLayer = 4;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        private static readonly HashSet<(Collider, Collider)> Ignored = new();
        private static BoxCollider _floor;

        // The ground: a box under y = 0 on an object kept out of the scene list, so hits on it carry a collider.
        public static Collider Floor
        {
            get
            {
                if (_floor) return _floor;
                var go = new GameObject("Ground");
                GameObject.live.Remove(go);
                go.persistent = true;
                _floor = go.AddComponent<BoxCollider>();
                _floor.center = new Vector3(0f, -50f, 0f);
                _floor.size = new Vector3(100000f, 100f, 100000f);
                return _floor;
            }
        }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) { Ignored.Add((a, b)); Ignored.Add((b, a)); }
            else { Ignored.Remove((a, b)); Ignored.Remove((b, a)); }
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => Ignored.Contains((a, b));

        // The colliders a query sees: the floor and the enabled colliders of active objects, by layer and trigger rule.
        internal static List<Collider> Colliders(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var list = new List<Collider>();
            // Any mask that includes layer 0, such as DefaultRaycastLayers or AllLayers, always
            // sees the huge ground box in this stub, so downward casts from above y = 0 hit
            // something, unlike Unity, where a query sees only colliders that really exist in the
            // scene.
            if ((mask & 1) != 0) list.Add(Floor);
            foreach (var go in GameObject.live)
            {
                if ((mask & (1 << go.layer)) == 0 || !go.activeInHierarchy) continue;
                foreach (var c in go.components)
                    if (c is Collider col && col.enabled && (triggers || !col.isTrigger)) list.Add(col);
            }
            return list;
        }

        private static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 dir, float max, int mask, QueryTriggerInteraction q, bool all)
        {
            var hits = new List<RaycastHit>();
            if (dir.sqrMagnitude < 1e-12f) return hits;
            dir.Normalize();
            foreach (var c in Colliders(mask, q))
            {
                if (!c.Cast(origin, dir, radius, out float t, out Vector3 n) || t > max) continue;
                var hit = new RaycastHit { distance = t, normal = n, point = origin + dir * t - n * radius, collider = c };
                if (all) hits.Add(hit);
                else if (hits.Count == 0) hits.Add(hit);
                else if (t < hits[0].distance) hits[0] = hit;
            }
            return hits;
        }

        private static bool First(List<RaycastHit> l, out RaycastHit hit) { hit = l.Count > 0 ? l[0] : default; return l.Count > 0; }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, 0f, direction, maxDistance, layerMask, q, false), out hitInfo);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, q);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, q);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0f, direction, maxDistance, layerMask, q, true).ToArray();

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, radius, direction, maxDistance, layerMask, q, false), out hitInfo);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, radius, direction, maxDistance, layerMask, q, true).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, q);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, q);

        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var l = new List<Collider>();
            foreach (var c in Colliders(layerMask, q))
                if ((c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) l.Add(c);
            return new Il2CppReferenceArray<Collider>(l.ToArray());
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(position, radius, layerMask, q).Length > 0;

        // Entry distance of a ray (unit dir) into a sphere; no hit from inside.
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            var m = o - c;
            float b = Vector3.Dot(m, d), cc = m.sqrMagnitude - r * r, disc = b * b - cc;
            t = -b - MathF.Sqrt(MathF.Max(disc, 0f));
            return cc > 0f && disc >= 0f && t >= 0f;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (var t = transform; t != null; t = t.parent) { var rb = t.gameObject.GetComponent<Rigidbody>(); if (rb != null) return rb; }
                return null;
            }
        }

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public virtual Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);

        // A sphere of the given radius (0 for a ray) moving from o along the unit dir d: entry distance and surface normal.
        internal virtual bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 n) { t = 0f; n = Vector3.up; return false; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal virtual Bounds LocalBox => new Bounds(center, size);

        public override Bounds bounds
        {
            get
            {
                var lb = LocalBox;
                var b = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f))));
                return b;
            }
        }

        public override Vector3 ClosestPoint(Vector3 p) => transform.TransformPoint(LocalBox.ClosestPoint(transform.InverseTransformPoint(p)));

        // Slab test in the box's own (scaled) space, the box grown by the radius; the distance is the world one.
        internal override bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 n)
        {
            var tr = transform;
            Vector3 lo = tr.InverseTransformPoint(o), ld = tr.InverseTransformPoint(o + d) - lo, s = tr.lossyScale;
            var lb = LocalBox;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = 0;
            float sign = 1f;
            n = Vector3.up;
            t = 0f;
            for (int i = 0; i < 3; i++)
            {
                float ext = lb.extents[i] + (s[i] == 0f ? 0f : radius / MathF.Abs(s[i])), c = lb.center[i];
                if (MathF.Abs(ld[i]) < 1e-9f)
                {
                    if (lo[i] < c - ext || lo[i] > c + ext) return false;
                    continue;
                }
                float t1 = (c - ext - lo[i]) / ld[i], t2 = (c + ext - lo[i]) / ld[i];
                float sg = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sg = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = sg; }
                tmax = MathF.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (tmin < 0f) return false;
            var ln = Vector3.zero;
            ln[axis] = sign * (s[axis] < 0f ? -1f : 1f);
            n = tr.rotation * ln;
            t = tmin;
            return true;
        }
    }

    /// <summary>
    /// This stub handles a mesh collider as the box around its mesh's bounds, or a unit box when no
    /// mesh is found, unlike Unity, which tests against the mesh's triangles, or their convex hull
    /// when convex is set.
    /// </summary>
    public class MeshCollider : BoxCollider
    {
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }

        internal override Bounds LocalBox
        {
            get
            {
                var m = sharedMesh ?? GetComponent<MeshFilter>()?.sharedMesh;
                return m != null ? m.bounds : new Bounds(Vector3.zero, Vector3.one);
            }
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        private float WorldRadius { get { var s = transform.lossyScale; return radius * MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z))); } }
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius));

        public override Vector3 ClosestPoint(Vector3 p)
        {
            var c = transform.TransformPoint(center);
            var v = p - c;
            return v.magnitude <= WorldRadius ? p : c + v.normalized * WorldRadius;
        }

        internal override bool Cast(Vector3 o, Vector3 d, float r, out float t, out Vector3 n)
        {
            var c = transform.TransformPoint(center);
            bool hit = Physics.RaySphere(o, d, c, WorldRadius + r, out t);
            n = (o + d * t - c).normalized;
            return hit;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        // The world segment of the capsule's axis and its world radius.
        private void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            float along = MathF.Abs(s[direction]), across = 0f;
            for (int i = 0; i < 3; i++) if (i != direction) across = MathF.Max(across, MathF.Abs(s[i]));
            r = radius * across;
            float half = MathF.Max(0f, height * 0.5f * along - r);
            var axis = Vector3.zero;
            axis[direction] = 1f;
            var c = transform.TransformPoint(center);
            var w = transform.rotation * axis;
            a = c - w * half;
            b = c + w * half;
        }

        private static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        public override Bounds bounds
        {
            get
            {
                Segment(out var a, out var b, out float r);
                var bo = new Bounds(a, Vector3.one * (2f * r));
                bo.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
                return bo;
            }
        }

        public override Vector3 ClosestPoint(Vector3 p)
        {
            Segment(out var a, out var b, out float r);
            var q = OnSegment(a, b, p);
            var v = p - q;
            return v.magnitude <= r ? p : q + v.normalized * r;
        }

        internal override bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 n)
        {
            Segment(out var a, out var b, out float r);
            r += radius;
            t = float.PositiveInfinity;
            n = Vector3.up;
            if ((o - OnSegment(a, b, o)).sqrMagnitude <= r * r) return false;
            Vector3 ab = b - a, ao = o - a;
            float l = ab.sqrMagnitude;
            if (l > 1e-12f)
            {
                Vector3 dp = d - ab * (Vector3.Dot(d, ab) / l), op = ao - ab * (Vector3.Dot(ao, ab) / l);
                float A = dp.sqrMagnitude, B = 2f * Vector3.Dot(dp, op), C = op.sqrMagnitude - r * r, disc = B * B - 4f * A * C;
                if (A > 1e-12f && disc >= 0f)
                {
                    float t0 = (-B - MathF.Sqrt(disc)) / (2f * A), k = Vector3.Dot(ao + d * t0, ab) / l;
                    if (t0 >= 0f && k >= 0f && k <= 1f) t = t0;
                }
            }
            if (Physics.RaySphere(o, d, a, r, out float ta) && ta < t) t = ta;
            if (Physics.RaySphere(o, d, b, r, out float tb) && tb < t) t = tb;
            if (float.IsPositiveInfinity(t)) return false;
            var p = o + d * t;
            n = (p - OnSegment(a, b, p)).normalized;
            return true;
        }
    }
}
