// Stand-in for UnityEngine's physics module (colliders, Rigidbody, Physics queries): colliders are axis-aligned world boxes, queries are exact against them, triggers send OnTriggerStay.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public class Collider : Component
    {
        // Every collider made, so that queries need not scan every object (destroyed ones are dropped when met).
        internal static readonly List<Collider> Made = new List<Collider>();

        public Collider()
        {
            Made.Add(this);
        }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // World box: position + center * lossyScale; rotation is ignored.
        public Bounds bounds
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                return new Bounds(transform.position + Vector3.Scale(LocalCenter, scale), Size(Vector3.Abs(scale)));
            }
        }

        internal virtual Vector3 LocalCenter => Vector3.zero;
        internal virtual Vector3 Size(Vector3 scale) => scale;

        internal static Vector3 CapsuleSize(float radius, float height, Vector3 scale)
        {
            float r = radius * MathF.Max(scale.x, scale.z);
            return new Vector3(r * 2f, MathF.Max(height * scale.y, r * 2f), r * 2f);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 Size(Vector3 scale) => Vector3.Scale(size, scale);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 Size(Vector3 scale) => Vector3.one * (radius * 2f * MathF.Max(scale.x, MathF.Max(scale.y, scale.z)));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 Size(Vector3 scale) => CapsuleSize(radius, height, scale);
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 Size(Vector3 scale) => CapsuleSize(radius, height, scale);
    }

    // Box from the MeshFilter's mesh bounds, or a unit box.
    public class MeshCollider : Collider
    {
        private Bounds MeshBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.one);
        internal override Vector3 LocalCenter => MeshBounds.center;
        internal override Vector3 Size(Vector3 scale) => Vector3.Scale(MeshBounds.size, scale);
    }

    /// <summary>
    /// Only stores the flags, and nothing moves in this stub; in Unity a non-kinematic Rigidbody
    /// with useGravity set falls under simulation each physics step.
    /// </summary>
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
        /// <summary>
        /// Always the collider's transform in this stub; in Unity this is the transform of the hit
        /// collider's Rigidbody when it has one, else the collider's own.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;

        // Enabled colliders on active live GameObjects that pass the layer mask and trigger rule.
        private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            var result = new List<Collider>();
            Collider.Made.RemoveAll(c => c.Destroyed);
            foreach (Collider c in Collider.Made)
            {
                if (c.enabled && Engine.Live(c.gameObject) && (layerMask & (1 << c.gameObject.layer)) != 0
                    && !(c.isTrigger && query == QueryTriggerInteraction.Ignore))
                {
                    result.Add(c);
                }
            }
            return result;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        // Sorted nearest first. A ray that starts inside a box does not hit it (as in Unity).
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f)
            {
                return hits.ToArray();
            }
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (Intersect(c.bounds, origin, dir, out float t, out Vector3 normal) && t <= maxDistance)
                {
                    hits.Add(new RaycastHit { point = origin + dir * t, normal = normal, distance = t, collider = c });
                }
            }
            // Unity gives RaycastAll hits in no guaranteed order, so code that relies on this
            // nearest-first sort will behave differently there; RaycastNonAlloc inherits the same
            // sort.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int count = Math.Min(hits.Length, results.Length);
            Array.Copy(hits, results, count);
            return count;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(position, position, radius, layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(position, position, radius, layerMask, queryTriggerInteraction), results);

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(point0, point1, radius, layerMask, queryTriggerInteraction), results);

        private static int Fill(List<Collider> found, Collider[] results)
        {
            int count = Math.Min(found.Count, results.Length);
            found.CopyTo(0, results, 0, count);
            return count;
        }

        // Colliders whose box lies within radius of the segment a-b.
        private static List<Collider> Overlap(Vector3 a, Vector3 b, float radius, int layerMask, QueryTriggerInteraction query)
        {
            var result = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, query))
            {
                Bounds box = c.bounds;
                Vector3 low = box.min - Vector3.one * radius, high = box.max + Vector3.one * radius;
                // Boxes whose grown box the segment's own box misses are too far (quick reject).
                if (MathF.Max(a.x, b.x) >= low.x && MathF.Min(a.x, b.x) <= high.x && MathF.Max(a.y, b.y) >= low.y
                    && MathF.Min(a.y, b.y) <= high.y && MathF.Max(a.z, b.z) >= low.z && MathF.Min(a.z, b.z) <= high.z
                    && SegmentDistance(box, a, b) <= radius)
                {
                    result.Add(c);
                }
            }
            return result;
        }

        // Distance to a box is convex along the segment, so a ternary search finds its minimum.
        private static float SegmentDistance(Bounds box, Vector3 a, Vector3 b)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (PointDistance(box, a + (b - a) * m1) <= PointDistance(box, a + (b - a) * m2))
                {
                    hi = m2;
                }
                else
                {
                    lo = m1;
                }
            }
            return PointDistance(box, a + (b - a) * ((lo + hi) / 2f));
        }

        private static float PointDistance(Bounds box, Vector3 p) => (box.Closest(p) - p).magnitude;

        private static bool Intersect(Bounds box, Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = 0;
            float sign = 0f;
            distance = 0f;
            normal = Vector3.zero;
            Vector3 min = box.min, max = box.max;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(dir[i]) < 1e-9f)
                {
                    if (origin[i] < min[i] || origin[i] > max[i])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (min[i] - origin[i]) / dir[i], t2 = (max[i] - origin[i]) / dir[i];
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                }
                if (t1 > near)
                {
                    near = t1;
                    axis = i;
                    sign = dir[i] > 0f ? -1f : 1f;
                }
                far = MathF.Min(far, t2);
                if (near > far)
                {
                    return false;
                }
            }
            if (near < 0f)
            {
                return false;
            }
            distance = near;
            normal = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            return true;
        }

        // Each enabled trigger sends OnTriggerStay(trigger) to the MonoBehaviours of every other
        // GameObject whose enabled non-trigger collider overlaps it.
        internal static void SendTriggerStay()
        {
            List<Collider> live = Candidates(AllLayers, QueryTriggerInteraction.Collide);
            foreach (Collider trigger in live)
            {
                if (!trigger.isTrigger)
                {
                    continue;
                }
                foreach (Collider other in live)
                {
                    // Only the non-trigger side receives the message here, and no Rigidbody is
                    // required; Unity needs a Rigidbody on at least one of the two colliders and
                    // sends OnTriggerStay to the trigger's GameObject as well, passing the other
                    // collider.
                    if (other.isTrigger || ReferenceEquals(other.gameObject, trigger.gameObject) || other.Destroyed || trigger.Destroyed
                        || !trigger.bounds.Intersects(other.bounds))
                    {
                        continue;
                    }
                    foreach (Component c in other.gameObject._components.ToArray())
                    {
                        Engine.Send(c, "OnTriggerStay", trigger);
                    }
                }
            }
        }
    }
}
