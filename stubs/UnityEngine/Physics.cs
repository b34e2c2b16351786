/*
 * Stand-in for Unity's physics types: Collider (Box, Capsule, Mesh), Rigidbody, RaycastHit and the
 * Physics queries. There is no simulation: Rigidbody only keeps its values, and the queries
 * (Raycast, RaycastNonAlloc, OverlapSphere) test the world-space bounding boxes of enabled
 * colliders on active scene objects, honouring the layer mask and triggers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every collider in a static list and answers raycasts and overlap queries by testing
    /// their world-space axis-aligned bounds with a slab test, filtered by layer mask and trigger
    /// setting.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public class Collider : Component
    {
        private static readonly List<Collider> s_All = new List<Collider>();

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        internal override void OnAddedToGameObject() { s_All.Add(this); }
        internal override void OnDestroyComponent() { s_All.Remove(this); }
        internal override void OnClonedComponent(Component source, Func<Object, Object> remap) { s_All.Add(this); }

        internal static IEnumerable<Collider> Live(int layerMask, QueryTriggerInteraction q)
        {
            foreach (var c in s_All.ToArray())
            {
                if (!Object.IsAlive(c) || !c.enabled || c.gameObject == null || c.gameObject.isAsset || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                yield return c;
            }
        }

        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);

        public Bounds bounds
        {
            get
            {
                Bounds lb = LocalBounds();
                Transform t = transform;
                Vector3 c = lb.center, e = lb.extents;
                var b = new Bounds(t.TransformPoint(c - e), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds() => new Bounds(center, size);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;
        internal override Bounds LocalBounds()
        {
            Vector3 s = Vector3.one * radius * 2f;
            s[Mathf.Clamp(direction, 0, 2)] = Mathf.Max(height, radius * 2f);
            return new Bounds(center, s);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : new Bounds();
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        private bool m_Sleeping;
        public bool IsSleeping() => m_Sleeping;
        public void Sleep() { m_Sleeping = true; }
        public void WakeUp() { m_Sleeping = false; }
    }

    public struct RaycastHit
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Collider collider => m_Collider;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static bool queriesHitTriggers { get; set; } = true;

        private static QueryTriggerInteraction Resolve(QueryTriggerInteraction q)
            => q == QueryTriggerInteraction.UseGlobal ? (queriesHitTriggers ? QueryTriggerInteraction.Collide : QueryTriggerInteraction.Ignore) : q;

        internal static bool RayBox(Ray ray, Bounds b, float maxDistance, out float dist, out Vector3 normal)
        {
            dist = 0f;
            normal = Vector3.zero;
            Vector3 o = ray.origin, d = ray.direction, mn = b.min, mx = b.max;
            float tmin = 0f, tmax = maxDistance;
            int axisHit = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < mn[i] || o[i] > mx[i]) return false;
                    continue;
                }
                float inv = 1f / d[i];
                float t1 = (mn[i] - o[i]) * inv, t2 = (mx[i] - o[i]) * inv;
                float s = -1f;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                if (t1 > tmin) { tmin = t1; axisHit = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axisHit < 0) return false; // origin inside: Unity reports no hit for the collider containing the origin
            dist = tmin;
            var n = Vector3.zero;
            n[axisHit] = sign;
            normal = n;
            return true;
        }

        private static RaycastHit[] CastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q, float radius = 0f)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Collider.Live(layerMask, Resolve(q)))
            {
                Bounds b = c.bounds;
                if (radius > 0f) b.Expand(radius * 2f);
                if (RayBox(ray, b, maxDistance, out float d, out Vector3 n))
                    hits.Add(new RaycastHit { m_Point = ray.GetPoint(d), m_Normal = n, m_Distance = d, m_Collider = c });
            }
            hits.Sort((a, b) => a.m_Distance.CompareTo(b.m_Distance));
            return hits.ToArray();
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var all = CastAll(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = all.Length > 0 ? all[0] : default;
            return all.Length > 0;
        }

        private static int Fill(RaycastHit[] all, RaycastHit[] results)
        {
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }
        /// <summary>
        /// Hits are sorted nearest first, and only as many as fit in results are copied, so the
        /// farthest are dropped; Unity fills the buffer in no set order.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(CastAll(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction), results);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Collider.Live(layerMask, Resolve(queryTriggerInteraction)).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
        /// <summary>
        /// orientation is ignored, so the query box stays axis-aligned; Unity rotates the box by
        /// orientation.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Bounds(center, halfExtents * 2f);
            return Collider.Live(layerMask, Resolve(queryTriggerInteraction)).Where(c => c.bounds.Intersects(box)).ToArray();
        }
    }
}
