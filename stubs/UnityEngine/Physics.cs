// Stand-in for Unity's physics queries: Physics.Raycast against the colliders of primitives, in each collider's local space (so scale and rotation count).
namespace UnityEngine
{
    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    /// <summary>
    /// Only distance and collider are set here; Unity also fills in point, normal and more.
    /// </summary>
    public struct RaycastHit
    {
        public float distance;
        public Collider collider;
        public Transform transform => collider.transform;
    }

    public abstract class Collider : Component
    {
        // Distance along the local-space ray o + t*d to the first hit, or infinity.
        internal abstract float Hit(Vector3 o, Vector3 d);

        internal static float Sphere(Vector3 o, Vector3 d, Vector3 center, float radius)
        {
            Vector3 m = o - center;
            float a = Vector3.Dot(d, d), b = Vector3.Dot(m, d), disc = b * b - a * (Vector3.Dot(m, m) - radius * radius);
            if (disc < 0) return float.PositiveInfinity;
            float t = (-b - Mathf.Sqrt(disc)) / a;
            if (t < 0) t = (-b + Mathf.Sqrt(disc)) / a;
            return t < 0 ? float.PositiveInfinity : t;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override float Hit(Vector3 o, Vector3 d)
        {
            float near = 0, far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float a = (center[i] - size[i] / 2 - o[i]) / d[i], b = (center[i] + size[i] / 2 - o[i]) / d[i];
                near = Mathf.Max(near, Mathf.Min(a, b)); far = Mathf.Min(far, Mathf.Max(a, b));
            }
            return near <= far ? near : float.PositiveInfinity;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f;
        internal override float Hit(Vector3 o, Vector3 d) => Sphere(o, d, center, radius);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f, height = 2;
        internal override float Hit(Vector3 o, Vector3 d)
        {
            float h = Mathf.Max(0, height / 2 - radius);
            float t = Mathf.Min(Sphere(o, d, center + Vector3.up * h, radius), Sphere(o, d, center - Vector3.up * h, radius));
            Vector3 m = o - center;
            float a = d.x * d.x + d.z * d.z, b = m.x * d.x + m.z * d.z, disc = b * b - a * (m.x * m.x + m.z * m.z - radius * radius);
            if (a <= 0 || disc < 0) return t;
            float s = (-b - Mathf.Sqrt(disc)) / a;
            return s >= 0 && Mathf.Abs(m.y + s * d.y) <= h ? Mathf.Min(t, s) : t;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        /// <summary>
        /// Both faces of each triangle can be hit here, whereas Unity's mesh colliders are hit only
        /// from the front.
        /// </summary>
        internal override float Hit(Vector3 o, Vector3 d)
        {
            float best = float.PositiveInfinity;
            Vector3[] v = sharedMesh.vertices; int[] tri = sharedMesh.triangles;
            for (int i = 0; i < tri.Length; i += 3)
            {
                Vector3 a = v[tri[i]], e1 = v[tri[i + 1]] - a, e2 = v[tri[i + 2]] - a, p = Vector3.Cross(d, e2), s = o - a, q = Vector3.Cross(s, e1);
                float det = Vector3.Dot(e1, p), u = Vector3.Dot(s, p) / det, w = Vector3.Dot(d, q) / det, t = Vector3.Dot(e2, q) / det;
                if (u >= 0 && w >= 0 && u + w <= 1 && t >= 0) best = Mathf.Min(best, t);
            }
            return best;
        }
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = new RaycastHit { distance = maxDistance };
            foreach (var g in EngineLoop.objects)
            foreach (var c in g.GetComponents<Collider>())
            {
                if (!g.activeInHierarchy) continue;
                Matrix4x4 w = c.transform.worldToLocalMatrix;
                // A ray starting inside a box hits it at distance 0 here, and one starting inside
                // a sphere hits where it leaves, whereas Unity ignores colliders that the ray
                // starts inside.
                float t = c.Hit(w.MultiplyPoint3x4(ray.origin), w.MultiplyVector(ray.direction));
                if (t <= hitInfo.distance) hitInfo = new RaycastHit { collider = c, distance = t };
            }
            return hitInfo.collider;
        }
    }
}
