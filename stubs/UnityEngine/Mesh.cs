// Stand-in for Unity's meshes and renderers: Mesh data with blend shapes, MeshFilter, MeshRenderer, and SkinnedMeshRenderer (blend-shape weights kept, BakeMesh skins by bones and bindposes).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        static T[] Copy<T>(T[] a) => (T[])a.Clone();
        Vector3[] v = new Vector3[0], n = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        int[] tris = new int[0];
        Matrix4x4[] poses = new Matrix4x4[0];
        BoneWeight[] weights = new BoneWeight[0];
        readonly List<(string name, Vector3[] vertices)> shapes = new List<(string, Vector3[])>();

        public Vector3[] vertices { get => Copy(v); set => v = Copy(value); }
        public Vector3[] normals { get => Copy(n); set => n = Copy(value); }
        public Vector2[] uv { get => Copy(uvs); set => uvs = Copy(value); }
        public int[] triangles { get => Copy(tris); set => tris = Copy(value); }
        public Matrix4x4[] bindposes { get => Copy(poses); set => poses = Copy(value); }
        public BoneWeight[] boneWeights { get => Copy(weights); set => weights = Copy(value); }
        public int vertexCount => v.Length;
        public void GetVertices(List<Vector3> list) { list.Clear(); list.AddRange(v); }
        /// <summary>
        /// Does nothing in this stub; in Unity it is only a hint for meshes that are updated often.
        /// </summary>
        public void MarkDynamic() { }

        public Bounds bounds
        {
            get
            {
                if (v.Length == 0) return default;
                Vector3 lo = v[0], hi = v[0];
                foreach (var p in v) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
                return new Bounds((lo + hi) / 2, hi - lo);
            }
        }

        // One frame per shape: the vertex deltas at full weight.
        public int blendShapeCount => shapes.Count;
        public string GetBlendShapeName(int index) => shapes[index].name;
        public int GetBlendShapeIndex(string name) => shapes.FindIndex(s => s.name == name);
        /// <summary>
        /// Each call adds a new shape and drops the weight, normal and tangent deltas, while Unity
        /// adds a frame to the shape of that name and keeps all three deltas.
        /// </summary>
        public void AddBlendShapeFrame(string name, float weight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents) => shapes.Add((name, Copy(deltaVertices)));
        /// <summary>
        /// Ignores the frame index and leaves the normal and tangent arrays untouched, unlike
        /// Unity, which fills them from the chosen frame.
        /// </summary>
        public void GetBlendShapeFrameVertices(int index, int frame, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
            => shapes[index].vertices.CopyTo(deltaVertices, 0);
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        /// <summary>
        /// Returns the shared material itself in this stub, whereas Unity's getter gives this
        /// renderer its own copy.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool forceMatrixRecalculationPerRender;
        float[] weights = new float[0];

        public float GetBlendShapeWeight(int index) => index < weights.Length ? weights[index] : 0;
        public void SetBlendShapeWeight(int index, float value)
        {
            if (index >= weights.Length) Array.Resize(ref weights, index + 1);
            weights[index] = value;
        }

        // Linear blend skinning into this renderer's local space; blend shapes are not applied.
        public void BakeMesh(Mesh mesh)
        {
            Vector3[] v = sharedMesh.vertices;
            BoneWeight[] w = sharedMesh.boneWeights;
            Matrix4x4[] poses = sharedMesh.bindposes;
            if (bones.Length > 0 && poses.Length == bones.Length && w.Length == v.Length)
            {
                Matrix4x4 local = transform.worldToLocalMatrix; var m = new Matrix4x4[bones.Length];
                for (int i = 0; i < m.Length; i++) m[i] = local * bones[i].localToWorldMatrix * poses[i];
                for (int i = 0; i < v.Length; i++)
                {
                    BoneWeight b = w[i]; Vector3 p = v[i];
                    v[i] = m[b.boneIndex0].MultiplyPoint3x4(p) * b.weight0 + m[b.boneIndex1].MultiplyPoint3x4(p) * b.weight1 +
                        m[b.boneIndex2].MultiplyPoint3x4(p) * b.weight2 + m[b.boneIndex3].MultiplyPoint3x4(p) * b.weight3;
                }
            }
            mesh.vertices = v; mesh.normals = sharedMesh.normals; mesh.uv = sharedMesh.uv; mesh.triangles = sharedMesh.triangles;
        }
    }
}
