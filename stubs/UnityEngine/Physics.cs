/*
 * Stand-in for the Unity engine's physics queries: Raycast, OverlapSphere and
 * OverlapSphereNonAlloc over the scene's box colliders, honouring layer masks, disabled colliders,
 * triggers and inactive objects. Nothing moves by physics here; Rigidbody only holds its settings.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 centerOfMass;
    }

    public abstract class Collider : Component
    {
        [SerializeField]
        private bool m_Enabled = true;

        public bool isTrigger;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        internal abstract bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance);

        internal abstract Vector3 ClosestPoint(Vector3 point);
    }

    /// <summary>
    /// A box of the given size about center, both in its transform's space.
    /// </summary>
    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance)
        {
            // The ray is taken into the box's space, where a world distance t along it is the same
            // parameter t along the mapped line.
            Vector3 p = transform.InverseTransformPoint(origin) - center;
            Vector3 d = transform.InverseTransformPoint(origin + direction) - center - p;
            float tMin = float.NegativeInfinity;
            float tMax = float.PositiveInfinity;
            float[] ps = { p.x, p.y, p.z };
            float[] ds = { d.x, d.y, d.z };
            float[] half = { size.x * 0.5f, size.y * 0.5f, size.z * 0.5f };
            distance = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (System.Math.Abs(ds[i]) < 1e-9f)
                {
                    if (ps[i] < -half[i] || ps[i] > half[i]) return false;
                    continue;
                }
                float t1 = (-half[i] - ps[i]) / ds[i];
                float t2 = (half[i] - ps[i]) / ds[i];
                tMin = System.Math.Max(tMin, System.Math.Min(t1, t2));
                tMax = System.Math.Min(tMax, System.Math.Max(t1, t2));
            }
            // A ray that starts inside the box does not hit it, as in Unity.
            if (tMin > tMax || tMin < 0f || tMin > maxDistance) return false;
            distance = tMin;
            return true;
        }

        internal override Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 p = transform.InverseTransformPoint(point) - center;
            Vector3 h = size * 0.5f;
            Vector3 c = new Vector3(Mathf.Clamp(p.x, -h.x, h.x), Mathf.Clamp(p.y, -h.y, h.y), Mathf.Clamp(p.z, -h.z, h.z));
            return transform.TransformPoint(c + center);
        }
    }

    public static class Physics
    {
        public const int AllLayers = ~0;

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        /// <summary>
        /// The nearest hit along the ray within maxDistance.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = new RaycastHit();
            Vector3 dir = direction.normalized;
            bool found = false;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                float dist;
                if (c.Raycast(origin, dir, maxDistance, out dist) && (!found || dist < hitInfo.distance))
                {
                    found = true;
                    hitInfo.distance = dist;
                    hitInfo.point = origin + dir * dist;
                    hitInfo.collider = c;
                }
            }
            return found;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            return Overlap(position, radius, AllLayers, QueryTriggerInteraction.UseGlobal).ToArray();
        }

        /// <summary>
        /// Fills results with at most its length of colliders and returns how many were written.
        /// </summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<Collider> found = Overlap(position, radius, layerMask, queryTriggerInteraction);
            int count = System.Math.Min(found.Count, results.Length);
            found.CopyTo(0, results, 0, count);
            return count;
        }

        private static List<Collider> Overlap(Vector3 position, float radius, int layerMask, QueryTriggerInteraction query)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, query))
            {
                if (Vector3.Distance(c.ClosestPoint(position), position) <= radius) found.Add(c);
            }
            return found;
        }

        /// <summary>
        /// Enabled colliders on active objects whose layer is in the mask; triggers only when the
        /// query collides with them (the global setting hits triggers, as Unity's default does).
        /// </summary>
        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            foreach (GameObject go in Engine.Objects())
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (Component comp in go.m_components)
                {
                    Collider c = comp as Collider;
                    if (c == null || !c.enabled || (c.isTrigger && query == QueryTriggerInteraction.Ignore)) continue;
                    yield return c;
                }
            }
        }
    }
}
