// Stand-in for Unity's animation assets: clips are blank (a name and a length, no curves), AnimationCurve evaluates real Hermite keys, Animator only holds settings, AvatarMask keeps paths and flags.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate }

    public class AnimationClip : Object
    {
        // Settable here: a blank clip has no curves to give it a length.
        public float length { get; set; }
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public int length => keys.Length;

        public float Evaluate(float time)
        {
            int n = keys.Length;
            if (n == 0) return 0;
            if (time <= keys[0].time) return keys[0].value;
            if (time >= keys[n - 1].time) return keys[n - 1].value;
            int i = 1;
            while (keys[i].time < time) i++;
            Keyframe a = keys[i - 1], b = keys[i];
            float d = b.time - a.time, s = (time - a.time) / d, m0 = a.outTangent * d, m1 = b.inTangent * d, s2 = s * s, s3 = s2 * s;
            if (float.IsInfinity(m0) || float.IsInfinity(m1)) return a.value;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * m0 + (3 * s2 - 2 * s3) * b.value + (s3 - s2) * m1;
        }
    }

    public class Animator : Behaviour
    {
        public bool applyRootMotion;
        public AnimatorCullingMode cullingMode;
    }

    public class AvatarMask : Object
    {
        readonly List<string> paths = new List<string>();
        readonly List<bool> active = new List<bool>();
        public int transformCount
        {
            get => paths.Count;
            set { while (paths.Count < value) { paths.Add(""); active.Add(true); } }
        }
        public string GetTransformPath(int index) => paths[index];
        public void SetTransformPath(int index, string path) => paths[index] = path;
        public bool GetTransformActive(int index) => active[index];
        public void SetTransformActive(int index, bool value) => active[index] = value;

        // The transform itself (path "") and, when recursive, every descendant by its path below it.
        public void AddTransformPath(Transform transform, bool recursive)
        {
            foreach (var t in recursive ? transform.GetComponentsInChildren<Transform>(true) : new[] { transform })
            {
                string path = "";
                for (var p = t; p != transform; p = p.parent) path = path.Length == 0 ? p.name : p.name + "/" + path;
                paths.Add(path); active.Add(true);
            }
        }
    }
}
