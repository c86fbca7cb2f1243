// Stand-in for the Unity engine's physics queries (Physics.Raycast, SphereCast,
// OverlapSphereNonAlloc). Not the engine: no simulation, only real geometric tests against the
// oriented box of each enabled collider of an active object whose layer is in the mask.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        /// <summary>Every layer but 2 (Ignore Raycast).</summary>
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        /// <summary>A collider that holds the origin is not hit, as in Unity.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        /// <summary>
        /// Sweeps the sphere as a ray against each box grown by the radius (the rounded edges of
        /// the true sweep are taken as square). A collider the sphere already overlaps at the
        /// origin is not hit, as in Unity.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (count >= results.Length) break;
                if (Queried(c, layerMask, queryTriggerInteraction) && SphereOverlaps(c, position, radius))
                    results[count++] = c;
            }
            return count;
        }

        private static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            bool hit = false;
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!Queried(c, layerMask, queryTriggerInteraction)) continue;
                if (radius > 0f && SphereOverlaps(c, origin, radius)) continue;
                if (!RayBox(c, origin, dir, radius, out float t, out Vector3 normal)) continue;
                if (t > maxDistance || (hit && t >= hitInfo.distance)) continue;
                hit = true;
                hitInfo = new RaycastHit { point = origin + dir * t - normal * radius, normal = normal, distance = t, collider = c };
            }
            return hit;
        }

        private static bool Queried(Collider c, int layerMask, QueryTriggerInteraction query)
        {
            if (!c.enabled || !c.gameObject.activeInHierarchy) return false;
            if ((layerMask & (1 << c.gameObject.layer)) == 0) return false;
            return !(c.isTrigger && query == QueryTriggerInteraction.Ignore);
        }

        private static Vector3 HalfSize(Collider c) => c.transform.BoxHalfSize(c.size);

        private static bool SphereOverlaps(Collider c, Vector3 center, float radius)
        {
            Vector3 p = Quaternion.Inverse(c.transform.rotation) * (center - c.transform.position);
            Vector3 h = HalfSize(c);
            var nearest = new Vector3(Mathf.Clamp(p.x, -h.x, h.x), Mathf.Clamp(p.y, -h.y, h.y), Mathf.Clamp(p.z, -h.z, h.z));
            return (p - nearest).sqrMagnitude <= radius * radius;
        }

        /// <summary>Slab test in the box's own frame; the box is grown by `grow` on every side.</summary>
        private static bool RayBox(Collider c, Vector3 origin, Vector3 dir, float grow, out float tHit, out Vector3 normal)
        {
            tHit = 0f;
            normal = Vector3.zero;
            Quaternion rotation = c.transform.rotation;
            Quaternion inverse = Quaternion.Inverse(rotation);
            Vector3 o = inverse * (origin - c.transform.position);
            Vector3 d = inverse * dir;
            Vector3 h = HalfSize(c) + Vector3.one * grow;
            if (Math.Abs(o.x) <= h.x && Math.Abs(o.y) <= h.y && Math.Abs(o.z) <= h.z) return false;

            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            Vector3 entryNormal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (Math.Abs(o[i]) > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i];
                float t2 = (h[i] - o[i]) / d[i];
                if (Math.Min(t1, t2) > tMin)
                {
                    tMin = Math.Min(t1, t2);
                    float sign = d[i] > 0f ? -1f : 1f;
                    entryNormal = new Vector3(i == 0 ? sign : 0f, i == 1 ? sign : 0f, i == 2 ? sign : 0f);
                }
                tMax = Math.Min(tMax, Math.Max(t1, t2));
            }
            if (tMin > tMax || tMin < 0f) return false;
            tHit = tMin;
            normal = rotation * entryNormal;
            return true;
        }
    }
}
