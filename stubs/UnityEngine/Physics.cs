// Stand-in for Unity (physics): colliders as shapes, layer-masked queries, rigidbodies moved by forces and gravity.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5 }
    public enum RigidbodyInterpolation { None, Interpolate }

    public struct LayerMask
    {
        // Unity's built-in layers; any other name gets the next free layer on first use, so every caller agrees.
        private static readonly List<string> _names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "" };
        /// <summary>
        /// Unity returns -1 for a name that is not defined as a layer; this stub never does so for
        /// a new non-empty name while fewer than 32 names are held.
        /// </summary>
        public static int NameToLayer(string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            int i = _names.IndexOf(name);
            if (i >= 0) return i;
            if (_names.Count >= 32) return -1;
            _names.Add(name);
            return _names.Count - 1;
        }
        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (string n in names) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public struct RaycastHit
    {
        internal Collider _collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => _collider;
    }

    public abstract class Collider : Component
    {
        /// <summary>
        /// This is internal here, while Unity exposes attachedRigidbody as a public property.
        /// </summary>
        internal Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        public Bounds bounds { get { Shape(out Vector3 c, out Quaternion r, out Vector3 h); return BoxBounds(c, r, h); } }

        // Oriented box shape in world space (centre, rotation, half extents); spheres and capsules override the tests.
        internal abstract void Shape(out Vector3 center, out Quaternion rotation, out Vector3 half);

        // A sphere of the given radius swept from origin along a unit direction: distance to first contact and normal.
        internal virtual bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 n)
        {
            Shape(out Vector3 c, out Quaternion r, out Vector3 h);
            Quaternion inv = Quaternion.Inverse(r);
            Vector3 lo = inv * (o - c), ld = inv * d;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = 0; float sign = 1;
            t = 0; n = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float e = h[i] + radius;
                if (Math.Abs(ld[i]) < 1e-9f) { if (Math.Abs(lo[i]) > e) return false; continue; }
                float t1 = (-e - lo[i]) / ld[i], t2 = (e - lo[i]) / ld[i];
                float s = -1;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                tmax = Math.Min(tmax, t2);
            }
            if (tmin > tmax || tmin < 0) return false;
            Vector3 ln = Vector3.zero; ln[axis] = sign;
            t = tmin; n = r * ln;
            return true;
        }

        internal virtual Vector3 Closest(Vector3 p)
        {
            Shape(out Vector3 c, out Quaternion r, out Vector3 h);
            Vector3 l = Quaternion.Inverse(r) * (p - c);
            return c + r * Vector3.Min(Vector3.Max(l, -h), h);
        }

        public Vector3 ClosestPoint(Vector3 position) => Closest(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Cast(ray.origin, ray.direction, 0, out float t, out Vector3 n) || t > maxDistance) return false;
            hitInfo = new RaycastHit { _collider = this, point = ray.GetPoint(t), normal = n, distance = t };
            return true;
        }

        internal static Bounds BoxBounds(Vector3 c, Quaternion r, Vector3 h)
        {
            Vector3 e = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                Vector3 a = Vector3.zero; a[i] = h[i];
                Vector3 w = r * a;
                e += new Vector3(Math.Abs(w.x), Math.Abs(w.y), Math.Abs(w.z));
            }
            return new Bounds(c, e * 2);
        }

        internal Vector3 AbsScale { get { Vector3 s = transform.lossyScale; return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)); } }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override void Shape(out Vector3 c, out Quaternion r, out Vector3 h)
        {
            c = transform.TransformPoint(center); r = transform.rotation; h = Vector3.Scale(size * 0.5f, AbsScale);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// The convex flag is stored but never read, so every mesh collider acts as the oriented
        /// box of its mesh bounds, while Unity tests against the mesh itself.
        /// </summary>
        public bool convex { get; set; }
        // The mesh is tested by its bounds.
        internal override void Shape(out Vector3 c, out Quaternion r, out Vector3 h)
        {
            Bounds b = sharedMesh != null ? sharedMesh.bounds : default;
            c = transform.TransformPoint(b.center); r = transform.rotation; h = Vector3.Scale(b.extents, AbsScale);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal float WorldRadius { get { Vector3 s = AbsScale; return radius * Math.Max(s.x, Math.Max(s.y, s.z)); } }
        internal override void Shape(out Vector3 c, out Quaternion r, out Vector3 h)
        {
            c = transform.TransformPoint(center); r = Quaternion.identity; h = Vector3.one * WorldRadius;
        }
        internal override bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 n)
            => Physics.SphereHit(transform.TransformPoint(center), WorldRadius + radius, o, d, out t, out n);
        internal override Vector3 Closest(Vector3 p) => Physics.RoundClosest(transform.TransformPoint(center), transform.TransformPoint(center), WorldRadius, p);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = AbsScale, axis = Vector3.zero;
            axis[direction] = 1;
            r = radius * Math.Max(s[(direction + 1) % 3], s[(direction + 2) % 3]);
            float half = Math.Max(0, height * 0.5f * s[direction] - r);
            Vector3 c = transform.TransformPoint(center), w = transform.rotation * axis * half;
            a = c - w; b = c + w;
        }
        internal override void Shape(out Vector3 c, out Quaternion rot, out Vector3 h)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            c = (a + b) * 0.5f; rot = Quaternion.identity;
            Vector3 d = b - a;
            h = new Vector3(Math.Abs(d.x), Math.Abs(d.y), Math.Abs(d.z)) * 0.5f + Vector3.one * r;
        }
        internal override bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 n)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            r += radius;
            t = float.PositiveInfinity; n = Vector3.zero;
            if ((Physics.SegmentClosest(a, b, o) - o).sqrMagnitude < r * r) return false;
            if (Physics.SphereHit(a, r, o, d, out float ta, out Vector3 na)) { t = ta; n = na; }
            if (Physics.SphereHit(b, r, o, d, out float tb, out Vector3 nb) && tb < t) { t = tb; n = nb; }
            Vector3 axis = b - a; float len = axis.magnitude;
            if (len > 1e-6f)
            {
                axis /= len;
                Vector3 po = o - a - axis * Vector3.Dot(o - a, axis), pd = d - axis * Vector3.Dot(d, axis);
                float qa = Vector3.Dot(pd, pd), qb = Vector3.Dot(po, pd), qc = Vector3.Dot(po, po) - r * r, disc = qb * qb - qa * qc;
                if (qa > 1e-12f && disc >= 0)
                {
                    float tc = (-qb - (float)Math.Sqrt(disc)) / qa, along = Vector3.Dot(o + d * tc - a, axis);
                    if (tc >= 0 && tc < t && along >= 0 && along <= len) { t = tc; n = (po + pd * tc) / r; }
                }
            }
            return !float.IsPositiveInfinity(t);
        }
        internal override Vector3 Closest(Vector3 p) { Segment(out Vector3 a, out Vector3 b, out float r); return Physics.RoundClosest(a, b, r, p); }
    }

    public class Rigidbody : Component
    {
        private Vector3 _force, _acceleration;
        public Vector3 linearVelocity { get; set; }
        public float mass { get; set; } = 1;
        public float angularDamping { get; set; } = 0.05f;
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: _force += force; break;
                case ForceMode.Acceleration: _acceleration += force; break;
            }
        }

        // Semi-implicit Euler: forces and gravity change the velocity, which moves the body. Nothing spins it,
        // so angular damping is kept as data.
        internal void Integrate(float dt)
        {
            linearVelocity += (_acceleration + _force / mass + Physics.gravity) * dt;
            transform.position += linearVelocity * dt;
            RestOnStatic();
            _force = _acceleration = Vector3.zero;
        }

        // Not a solver: the body's colliders are pushed out of static colliders and lose the velocity into them.
        private void RestOnStatic()
        {
            foreach (Collider own in GetComponentsInChildren<Collider>())
            {
                Vector3 a, b; float r;
                if (own is CapsuleCollider cap) cap.Segment(out a, out b, out r);
                else if (own is SphereCollider sph) { a = b = sph.transform.TransformPoint(sph.center); r = sph.WorldRadius; }
                else { own.Shape(out a, out _, out Vector3 h); b = a; r = Math.Min(h.x, Math.Min(h.y, h.z)); }
                foreach (Collider other in Physics.Active(~0))
                {
                    if (other.attachedRigidbody != null) continue;
                    Vector3 s = (a + b) * 0.5f, q = s;
                    for (int i = 0; i < 4; i++) { q = other.Closest(s); s = Physics.SegmentClosest(a, b, q); }
                    Vector3 gap = s - q; float dist = gap.magnitude;
                    if (dist >= r || dist < 1e-6f) continue;
                    Vector3 n = gap / dist, push = n * (r - dist);
                    transform.position += push; a += push; b += push;
                    float into = Vector3.Dot(linearVelocity, n);
                    if (into < 0) linearVelocity -= n * into;
                }
            }
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);

        // Nothing here is a trigger, so the trigger setting of a query changes nothing.
        internal static IEnumerable<Collider> Active(int mask)
        {
            foreach (Collider c in Engine.FindAll<Collider>(false))
                if ((mask & (1 << c.gameObject.layer)) != 0) yield return c;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => SphereCast(origin, 0, direction, out hitInfo, maxDistance, layerMask, q);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = Sweep(origin, radius, direction, maxDistance, layerMask, false);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }
        // As in Unity, colliders the sphere already overlaps come first with distance 0, point zero and the normal against the sweep.
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, radius, direction, maxDistance, layerMask, radius > 0);

        // Hits sorted nearest first; a ray or single cast starting inside a collider does not hit it.
        private static RaycastHit[] Sweep(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, bool overlaps)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return hits.ToArray();
            foreach (Collider c in Active(layerMask))
            {
                if (overlaps && (c.Closest(origin) - origin).sqrMagnitude <= radius * radius)
                    hits.Add(new RaycastHit { _collider = c, normal = -d });
                else if (c.Cast(origin, d, radius, out float t, out Vector3 n) && t <= maxDistance)
                    hits.Add(new RaycastHit { _collider = c, distance = t, normal = n, point = origin + d * t - n * radius });
            }
            // Sorting returns SphereCastAll results nearest first, an order Unity does not promise
            // for its cast-all queries.
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (Collider c in Active(layerMask))
                if ((c.Closest(position) - position).sqrMagnitude <= radius * radius) found.Add(c);
            return found.ToArray();
        }

        internal static bool SphereHit(Vector3 c, float r, Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), k = Vector3.Dot(m, m) - r * r, disc = b * b - k;
            t = 0; n = Vector3.zero;
            if (k < 0 || disc < 0) return false;
            t = -b - (float)Math.Sqrt(disc);
            if (t < 0) return false;
            n = (m + d * t) / r;
            return true;
        }

        internal static Vector3 SegmentClosest(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        internal static Vector3 RoundClosest(Vector3 a, Vector3 b, float r, Vector3 p)
        {
            Vector3 s = SegmentClosest(a, b, p), d = p - s;
            return d.sqrMagnitude <= r * r ? p : s + d.normalized * r;
        }
    }
}
