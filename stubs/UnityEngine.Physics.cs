// Stand-in for Unity's physics queries (UnityEngine): box colliders with world bounds taken from
// their transforms, rays and capsule checks against the colliders of active scene objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Unity also has a Collide value, which this stub lacks.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public abstract Bounds bounds { get; }
        internal override void OnAdded() => Physics.colliders.Add(this);
        internal override void Remove() { base.Remove(); Physics.colliders.Remove(this); }
    }

    public sealed class BoxCollider : Collider
    {
        Vector3 boxCenter, boxSize = Vector3.one;
        Bounds world;
        int worldAt = -1;
        public Vector3 center { get => boxCenter; set { boxCenter = value; worldAt = -1; } }
        public Vector3 size { get => boxSize; set { boxSize = value; worldAt = -1; } }
        public override Bounds bounds
        {
            get
            {
                if (worldAt != Transform.changes) (world, worldAt) = (Physics.WorldBounds(transform, new Bounds(boxCenter, boxSize)), Transform.changes);
                return world;
            }
        }
    }

    public sealed class Rigidbody : Component
    {
        public bool detectCollisions { get; set; } = true;
        public bool isKinematic { get; set; }
    }

    public static class Physics
    {
        internal static readonly List<Collider> colliders = new List<Collider>();

        // The axis-aligned world box around a local box under a transform.
        internal static Bounds WorldBounds(Transform t, Bounds local)
        {
            var b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                b.Encapsulate(t.TransformPoint(corner));
            }
            return b;
        }

        static IEnumerable<Collider> Active(QueryTriggerInteraction triggers) => colliders.Where(c =>
            c && c.enabled && c.gameObject.activeInHierarchy && !c.gameObject.isPrefab && (!c.isTrigger || triggers != QueryTriggerInteraction.Ignore));

        /// <summary>
        /// The layerMask is ignored here, unlike Unity, which skips colliders outside the mask; the
        /// ray is also tested against each collider's axis-aligned world bounds rather than its
        /// rotated box.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = ~0, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Active(triggers))
                if (Intersect(c.bounds, origin, dir, out float distance, out Vector3 normal) && distance <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + dir * distance, normal = normal, distance = distance, collider = c });
            return hits.ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = ~0, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, triggers);
            int count = Math.Min(hits.Length, results.Length);
            Array.Copy(hits, results, count);
            return count;
        }

        /// <summary>
        /// The layerMask is ignored here, and the capsule is checked only as 17 sampled spheres
        /// along its axis against axis-aligned bounds, unlike Unity's exact overlap test.
        /// </summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = ~0, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Collider c in Active(triggers))
            {
                Bounds b = c.bounds;
                for (int i = 0; i <= 16; i++)
                {
                    Vector3 p = Vector3.Lerp(start, end, i / 16f);
                    Vector3 closest = Vector3.Max(b.min, Vector3.Min(b.max, p));
                    if ((closest - p).sqrMagnitude <= radius * radius) return true;
                }
            }
            return false;
        }

        // Slab test; a ray that starts inside a box does not hit it, as in Unity.
        static bool Intersect(Bounds b, Vector3 o, Vector3 d, out float distance, out Vector3 normal)
        {
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            distance = 0f;
            normal = default;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < b.min[i] || o[i] > b.max[i]) return false;
                    continue;
                }
                float t1 = (b.min[i] - o[i]) / d[i], t2 = (b.max[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; axis = i; }
                exit = Math.Min(exit, t2);
            }
            if (axis < 0 || enter > exit || enter < 0f) return false;
            distance = enter;
            normal[axis] = d[axis] > 0 ? -1f : 1f;
            return true;
        }
    }
}
