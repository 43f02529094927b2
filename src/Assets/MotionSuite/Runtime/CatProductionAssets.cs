using System;
using System.Linq;
using UnityEngine;

// The imported production cat: prefab, clips (with and without face channels), micro layers and face library.
public sealed class CatProductionAssets : ScriptableObject
{
    [Serializable] public sealed class ClipInfo { public bool loop; public float duration; }
    public string sourceSha256;
    public GameObject prefab;
    public AnimationClip[] clips, bodyClips, microClips;
    public ClipInfo[] clipInfo;
    public CatProductionFaceLibrary faceLibrary;
    public TextAsset expectedSamples;

    public int FindClip(string name) => Array.FindIndex(clips, clip => clip && clip.name == name);

    // Ordered by hierarchy path, so a copy of the prefab lists its skins in the same order.
    public static SkinnedMeshRenderer[] OrderedSkins(GameObject root) =>
        root.GetComponentsInChildren<SkinnedMeshRenderer>().OrderBy(skin => PathOf(skin.transform, root.transform), StringComparer.Ordinal).ToArray();
    static string PathOf(Transform node, Transform root) => node == root || !node ? "" : PathOf(node.parent, root) + "/" + node.name;
}
