// Stand-in for Unity's GameObject.CreatePrimitive: small real meshes (Unity's sizes and winding), a default material and the matching collider.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Cylinder, Cube, Quad }

    public partial class GameObject
    {
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            // A square of half-size h around c facing along normal.
            void Face(Vector3 normal, Vector3 c, float h)
            {
                Vector3 a = new Vector3(normal.y, normal.z, normal.x) * h, b = Vector3.Cross(normal, a);
                int s = v.Count;
                v.AddRange(new[] { c - a - b, c - a + b, c + a + b, c + a - b });
                n.AddRange(new[] { normal, normal, normal, normal });
                uv.AddRange(new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) });
                t.AddRange(new[] { s, s + 2, s + 1, s, s + 3, s + 2 });
            }
            // One ring of a surface of revolution about Y, joined to the ring before it.
            const int seg = 24;
            bool first = true;
            void Ring(float r, float y, float nr, float ny)
            {
                for (int j = 0; j <= seg; j++)
                {
                    float a = 2 * Mathf.PI * j / seg, cos = Mathf.Cos(a), sin = Mathf.Sin(a);
                    int p = v.Count - seg - 1;
                    if (!first && j < seg) t.AddRange(new[] { p, v.Count, p + 1, p + 1, v.Count, v.Count + 1 });
                    v.Add(new Vector3(r * cos, y, r * sin)); n.Add(new Vector3(nr * cos, ny, nr * sin)); uv.Add(new Vector2((float)j / seg, y + .5f));
                }
                first = false;
            }
            switch (type)
            {
                case PrimitiveType.Sphere:
                    for (int i = 0; i <= 16; i++)
                    {
                        float f = Mathf.PI * (i / 16f - .5f);
                        Ring(.5f * Mathf.Cos(f), .5f * Mathf.Sin(f), Mathf.Cos(f), Mathf.Sin(f));
                    }
                    break;
                case PrimitiveType.Cylinder:
                    Ring(0, -1, 0, -1); Ring(.5f, -1, 0, -1); Ring(.5f, -1, 1, 0); Ring(.5f, 1, 1, 0); Ring(.5f, 1, 0, 1); Ring(0, 1, 0, 1);
                    break;
                case PrimitiveType.Cube:
                    foreach (var d in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back }) Face(d, d * .5f, .5f);
                    break;
                default: Face(Vector3.back, Vector3.zero, .5f); break;
            }
            var mesh = new Mesh { name = type.ToString(), vertices = v.ToArray(), normals = n.ToArray(), uv = uv.ToArray(), triangles = t.ToArray() };
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type <= PrimitiveType.Cylinder) go.AddComponent<CapsuleCollider>();
            else go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }
    }
}
