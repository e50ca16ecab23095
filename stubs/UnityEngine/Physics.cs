// Stand-in for the Unity engine: colliders, rigidbodies, meshes and Physics queries, answered from the enabled colliders
// alive in the process (overlaps by world bounds, raycasts against world bounds).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider == null ? null : collider.transform;
        public Rigidbody rigidbody => collider == null ? null : collider.attachedRigidbody;
    }

    public class Mesh : Object
    {
        public Bounds bounds;
        public Vector3[] vertices = new Vector3[0];
        public bool isReadable = true;
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    /// <summary>
    /// Holds values only: nothing here moves the body or applies velocity, gravity or mass, as
    /// Unity's physics step would.
    /// </summary>
    public class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
        public float mass = 1f;
        public Vector3 velocity;
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody;
    }

    /// <summary>A collider; its shape is given in local space by LocalShape and placed in the world by its Transform.</summary>
    public class Collider : Component
    {
        internal static readonly List<Collider> Live = new List<Collider>();
        bool _enabled = true;
        public bool isTrigger;
        public bool enabled { get { return _enabled; } set { _enabled = value; } }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        internal override void Attached() { lock (Live) if (!Live.Contains(this)) Live.Add(this); }
        internal override void Detached() { lock (Live) Live.Remove(this); }

        /// <summary>Local-space box of the shape; false when the shape is empty.</summary>
        internal virtual bool LocalShape(out Bounds local) { local = new Bounds(); return false; }

        /// <summary>World-space axis-aligned box around the collider; zero size at the position when it has no shape.</summary>
        public Bounds bounds => transform == null ? new Bounds() : BoundsAt(transform.position, transform.rotation);

        internal Bounds BoundsAt(Vector3 position, Quaternion rotation)
        {
            if (!LocalShape(out Bounds local)) return new Bounds(position, Vector3.zero);
            Vector3 scale = transform.lossyScale;
            Vector3 lo = local.min, hi = local.max;
            Bounds world = default;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z);
                Vector3 p = position + rotation * Vector3.Scale(scale, corner);
                if (i == 0) world = new Bounds(p, Vector3.zero); else world.Encapsulate(p);
            }
            return world;
        }

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override bool LocalShape(out Bounds local) { local = new Bounds(center, size); return true; }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override bool LocalShape(out Bounds local) { local = new Bounds(center, Vector3.one * (radius * 2f)); return true; }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        /// <summary>Axis of the capsule: 0 = x, 1 = y, 2 = z.</summary>
        public int direction = 1;
        internal override bool LocalShape(out Bounds local)
        {
            float d = radius * 2f;
            Vector3 size = new Vector3(d, d, d);
            size[direction] = Math.Max(height, d);
            local = new Bounds(center, size);
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        internal override bool LocalShape(out Bounds local)
        {
            local = sharedMesh == null ? new Bounds() : sharedMesh.bounds;
            return sharedMesh != null;
        }
    }

    public static class Physics
    {
        public static bool queriesHitTriggers = true;
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        /// <summary>Colliders that queries may find: alive, enabled, on an active object, on a layer in the mask.</summary>
        static List<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            bool withTriggers = triggers == QueryTriggerInteraction.Collide || (triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var list = new List<Collider>();
            lock (Collider.Live)
                foreach (Collider c in Collider.Live)
                    if (c != null && c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0
                        && (withTriggers || !c.isTrigger))
                        list.Add(c);
            return list;
        }

        /// <summary>Applies transform changes at once; transforms here are always current, so there is nothing to do.</summary>
        public static void SyncTransforms() { }

        /// <summary>
        /// Measures the distance to the collider's world box, so a sphere that reaches only an
        /// empty corner of a rotated or round collider's box still finds it; Unity tests the
        /// collider's real shape.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
                if (c.bounds.SqrDistance(position) <= radius * radius) found.Add(c);
            return found.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);

        /// <summary>
        /// The rotated query box is widened to an axis-aligned box and tested against axis-aligned
        /// collider boxes, so it can find colliders that Unity's shape test would not.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y,
                    (i & 4) == 0 ? -halfExtents.z : halfExtents.z);
                box.Encapsulate(center + orientation * corner);
            }
            var found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction)) if (c.bounds.Intersects(box)) found.Add(c);
            return found.ToArray();
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapBox(center, halfExtents, orientation, layerMask, queryTriggerInteraction), results);

        static int Fill<T>(T[] found, T[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        /// <summary>All hits along the ray within maxDistance, nearest first; as in Unity, a collider the ray starts inside is not hit.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            if (ray.direction.sqrMagnitude < 0.5f) return hits.ToArray();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                Bounds b = c.bounds;
                // Hits are taken on the world box, so a sphere or capsule is hit at its box's
                // surface and the point and normal lie on the box, not on the shape as in Unity.
                if (b.Contains(origin) || !b.IntersectRay(ray, out float distance) || distance > maxDistance) continue;
                Vector3 point = ray.GetPoint(distance);
                hits.Add(new RaycastHit { point = point, distance = distance, collider = c, normal = Normal(b, point, ray.direction) });
            }
            // Unity returns RaycastAll hits in no set order; this stub sorts them, so code that
            // relies on the order works here alone.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        /// <summary>The outward face normal of the box at a point on its surface; against the ray when it starts inside.</summary>
        static Vector3 Normal(Bounds b, Vector3 point, Vector3 direction)
        {
            Vector3 local = point - b.center;
            int axis = 0;
            float best = -1f;
            for (int i = 0; i < 3; i++)
            {
                float e = b.extents[i];
                float r = e > 1e-6f ? Math.Abs(local[i]) / e : 0f;
                if (r > best) { best = r; axis = i; }
            }
            Vector3 n = Vector3.zero;
            n[axis] = best > 0f ? Math.Sign(local[axis]) : -Math.Sign(direction[axis]);
            if (n[axis] == 0f) n[axis] = 1f;
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Length > 0;

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        /// <summary>Overlap of the two colliders' world boxes at the given poses: the direction (from B towards A) and distance
        /// that move A out of B along the axis of least overlap.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            // Unity measures the real overlap of the shapes; the boxes here can report overlap for
            // round or rotated colliders that do not touch.
            direction = Vector3.zero;
            distance = 0f;
            if (colliderA == null || colliderB == null) return false;
            Bounds a = colliderA.BoundsAt(positionA, rotationA), b = colliderB.BoundsAt(positionB, rotationB);
            if (!a.Intersects(b)) return false;
            float best = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float push = b.max[i] - a.min[i], pull = a.max[i] - b.min[i];
                float depth = Math.Min(push, pull);
                if (depth >= best) continue;
                best = depth;
                direction = Vector3.zero;
                direction[i] = push < pull ? 1f : -1f;
            }
            distance = best;
            return best > 0f;
        }
    }
}
