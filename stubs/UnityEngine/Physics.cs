// Stand-in for the Unity engine's physics queries: rays, sphere casts and line casts against oriented box colliders.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    // Shapes CreatePrimitive adds; the queries below test box colliders only.
    public sealed class SphereCollider : Collider { }
    public sealed class CapsuleCollider : Collider { }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        // There are no trigger colliders, so the trigger option changes nothing.
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(ray.origin, ray.direction, 0f, out hitInfo, maxDistance, layerMask);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(origin, direction.normalized, radius, out hitInfo, maxDistance, layerMask);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(start, (end - start).normalized, 0f, out _, Vector3.Distance(start, end), layerMask);

        // Nearest hit over every enabled box collider on an active object whose layer is in the mask.
        // Like Unity, shapes the ray or sphere starts inside of are not hit.
        static bool Cast(Vector3 origin, Vector3 direction, float radius, out RaycastHit hitInfo, float maxDistance, int mask)
        {
            hitInfo = default;
            if (direction.sqrMagnitude < .5f) return false;
            hitInfo.distance = float.PositiveInfinity;
            foreach (var go in StandInEngine.objects)
            {
                if ((mask & (1 << go.layer)) == 0 || !go.activeInHierarchy) continue;
                foreach (var box in go.GetComponents<BoxCollider>())
                {
                    if (!box.enabled) continue;
                    // The box in world space: centre, unit axes and half extents.
                    Matrix4x4 m = box.transform.localToWorldMatrix;
                    Vector3 c = m.MultiplyPoint3x4(box.center);
                    var axes = new Vector3[3];
                    var half = new float[3];
                    for (int i = 0; i < 3; i++)
                    {
                        Vector3 column = m.MultiplyVector(i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
                        axes[i] = column.normalized;
                        half[i] = column.magnitude * MathF.Abs(box.size[i]) * .5f;
                    }
                    Vector3 o = new Vector3(Vector3.Dot(origin - c, axes[0]), Vector3.Dot(origin - c, axes[1]), Vector3.Dot(origin - c, axes[2]));
                    Vector3 d = new Vector3(Vector3.Dot(direction, axes[0]), Vector3.Dot(direction, axes[1]), Vector3.Dot(direction, axes[2]));
                    Vector3 h = new Vector3(half[0], half[1], half[2]);
                    if (!(radius > 0f ? SphereBox(o, d, radius, h, maxDistance, out float t, out Vector3 point, out Vector3 normal)
                                      : RayBox(o, d, h, out t, out point, out normal))
                        || t > maxDistance || t >= hitInfo.distance) continue;
                    hitInfo.distance = t;
                    hitInfo.point = c + axes[0] * point.x + axes[1] * point.y + axes[2] * point.z;
                    hitInfo.normal = (axes[0] * normal.x + axes[1] * normal.y + axes[2] * normal.z).normalized;
                    hitInfo.collider = box;
                }
            }
            if (hitInfo.collider) return true;
            hitInfo = default;
            return false;
        }

        // Slab test in the box's frame.
        static bool RayBox(Vector3 o, Vector3 d, Vector3 h, out float t, out Vector3 point, out Vector3 normal)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = -1; float side = 0f;
            t = 0f; point = normal = default;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-9f) { if (MathF.Abs(o[i]) > h[i]) return false; continue; }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i], s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > near) { near = t1; axis = i; side = s; }
                far = MathF.Min(far, t2);
            }
            if (axis < 0 || near > far || near < 0f) return false;
            t = near; point = o + d * t;
            normal = new Vector3(axis == 0 ? side : 0f, axis == 1 ? side : 0f, axis == 2 ? side : 0f);
            return true;
        }

        // Sphere tracing against the box grown by the radius (exact distance outside the box).
        static bool SphereBox(Vector3 o, Vector3 d, float r, Vector3 h, float max, out float t, out Vector3 point, out Vector3 normal)
        {
            t = 0f; point = normal = default;
            // The march gives up after 200 steps or once t passes max, so a path that creeps along
            // the grown box's edge can report a miss where Unity's sweep, which is not stepped,
            // would report a hit.
            for (int i = 0; i < 200 && t <= max; i++)
            {
                Vector3 p = o + d * t;
                point = new Vector3(Mathf.Clamp(p.x, -h.x, h.x), Mathf.Clamp(p.y, -h.y, h.y), Mathf.Clamp(p.z, -h.z, h.z));
                float gap = (p - point).magnitude - r;
                if (i == 0 && gap <= 0f) return false;
                if (gap < 1e-4f) { normal = (p - point).normalized; return true; }
                t += gap;
            }
            return false;
        }
    }
}
