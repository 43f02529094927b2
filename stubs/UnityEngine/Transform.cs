// Stand-in for Unity's Transform: a real hierarchy with local/world position, rotation and scale.
using System;
using System.Collections;
using System.Collections.Generic;
namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        [NonSerialized] Transform up_;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => up_;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => up_ ? up_.children.IndexOf(this) : 0;
        public IEnumerator GetEnumerator() => children.GetEnumerator();
        /// <summary>
        /// worldPositionStays is ignored, so local position, rotation and scale stay as they were
        /// and the world pose follows the new parent, which Unity does only when the flag is false.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            bool was = gameObject.activeInHierarchy;
            up_?.children.Remove(this); up_ = p; p?.children.Add(this);
            if (was != gameObject.activeInHierarchy) gameObject.Propagate(!was);
        }
        public Vector3 position { get => up_ ? up_.TransformPoint(localPosition) : localPosition; set => localPosition = up_ ? up_.InverseTransformPoint(value) : value; }
        public Quaternion rotation { get => up_ ? up_.rotation * localRotation : localRotation; set => localRotation = up_ ? Quaternion.Inverse(up_.rotation) * value : value; }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Matrix4x4 localToWorldMatrix => up_ ? up_.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale) : Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 p) { var v = localPosition + localRotation * Vector3.Scale(localScale, p); return up_ ? up_.TransformPoint(v) : v; }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(localRotation) * ((up_ ? up_.InverseTransformPoint(p) : p) - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void LookAt(Vector3 target) { var d = target - position; if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, Vector3.up); }
        public bool IsChildOf(Transform p) { for (var t = this; t; t = t.up_) if (t == p) return true; return false; }
        public Transform Find(string path)
        {
            var t = this;
            foreach (var n in path.Split('/')) { t = t.children.Find(c => c.name == n); if (!t) return null; }
            return t;
        }
    }
}
