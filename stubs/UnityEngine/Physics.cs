// Stand-in for the Unity engine's physics queries: rays against the box and mesh colliders of
// active objects.
using System;

namespace UnityEngine
{
    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        internal override void Added() => Host.colliders.Add(this);
        internal override void Dispose() { Host.colliders.Remove(this); base.Dispose(); }
        // The ray is taken into the object's own frame; an affine map keeps the ray's parameter,
        // so the distance found there is the distance in the world.
        internal bool Hit(Ray ray, float maxDistance, out float distance)
        {
            Affine toLocal = transform.Matrix.Inverse();
            return HitLocal(toLocal.Point(ray.origin), toLocal.Vector(ray.direction), maxDistance, out distance);
        }
        internal abstract bool HitLocal(Vector3 origin, Vector3 direction, float maxDistance, out float distance);
        // Where the ray enters and leaves an axis-aligned box; false when it misses.
        internal static bool Slab(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float near, out float far)
        {
            near = float.NegativeInfinity; far = float.PositiveInfinity;
            return Axis(o.x, d.x, min.x, max.x, ref near, ref far) && Axis(o.y, d.y, min.y, max.y, ref near, ref far) && Axis(o.z, d.z, min.z, max.z, ref near, ref far);
        }
        static bool Axis(float o, float d, float min, float max, ref float near, ref float far)
        {
            if (MathF.Abs(d) < 1e-12f) return o >= min && o <= max;
            float a = (min - o) / d, b = (max - o) / d;
            near = MathF.Max(near, MathF.Min(a, b)); far = MathF.Min(far, MathF.Max(a, b));
            return near <= far;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        // A ray that starts inside the box does not hit it, as in the engine.
        internal override bool HitLocal(Vector3 origin, Vector3 direction, float maxDistance, out float distance)
            => Slab(origin, direction, size * -0.5f, size * 0.5f, out distance, out _) && distance >= 0 && distance <= maxDistance;
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override bool HitLocal(Vector3 origin, Vector3 direction, float maxDistance, out float distance)
        {
            distance = maxDistance;
            if (sharedMesh == null || !Slab(origin, direction, sharedMesh.min, sharedMesh.max, out float near, out float far) || far < 0 || near > maxDistance) return false;
            bool hit = false;
            var v = sharedMesh.vertices; var triangles = sharedMesh.triangles;
            for (int i = 0; i + 2 < triangles.Count; i += 3)
            {
                // Moller-Trumbore: both faces of each triangle count.
                Vector3 a = v[triangles[i]], e1 = v[triangles[i + 1]] - a, e2 = v[triangles[i + 2]] - a, p = Vector3.Cross(direction, e2);
                float det = Vector3.Dot(e1, p);
                if (MathF.Abs(det) < 1e-12f) continue;
                Vector3 s = origin - a, q = Vector3.Cross(s, e1);
                float u = Vector3.Dot(s, p) / det, w = Vector3.Dot(direction, q) / det, t = Vector3.Dot(e2, q) / det;
                if (u >= 0 && w >= 0 && u + w <= 1 && t >= 0 && t <= distance) { distance = t; hit = true; }
            }
            return hit;
        }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) => Raycast(new Ray(origin, direction), out hitInfo, maxDistance);
        /// <summary>The nearest hit within the distance, among enabled colliders of active objects.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default; float nearest = maxDistance;
            foreach (Collider collider in Host.colliders)
                if (collider.enabled && collider.gameObject.activeInHierarchy && collider.Hit(ray, nearest, out float distance)) { nearest = distance; hitInfo.collider = collider; }
            return hitInfo.collider != null;
        }
    }
}
