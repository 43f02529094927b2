/*
 * Builds the toon sample scene while inactive. It makes a five-bone spine with a flat strip mesh
 * skinned to it, an orthographic camera carrying a ToonOutline, and a disabled
 * CatAnimationPresenter. All of these go to a ToonSampleRunner before the scene is activated.
 */
using UnityEngine;

public static class ToonScene
{
    public static void Build()
    {
        // Built inactive so that every Awake sees the references, as a loaded Unity scene's would.
        var scene = new GameObject("Toon sample");
        scene.SetActive(false);
        var cat = new GameObject("Cat").transform;
        cat.SetParent(scene.transform, false);
        var body = new GameObject("Body") { layer = 8 };
        body.transform.SetParent(cat, false);

        // Blank placeholder cat: a strip of quads along a five-bone spine chain, each vertex pair on its bone.
        var bones = new Transform[5];
        var vertices = new Vector3[10]; var uv = new Vector2[10]; var weights = new BoneWeight[10];
        var triangles = new int[24]; var bindposes = new Matrix4x4[5];
        for (int i = 0; i < 5; i++)
        {
            bones[i] = new GameObject("Spine" + i).transform;
            bones[i].SetParent(i == 0 ? cat : bones[i - 1], false);
            // Bone 0 sits at (0, .1, -.1) under Cat, and each next bone sits .05 further along z
            // under the one before. So bone i is at z = .05i - .1 in Cat space.
            bones[i].localPosition = i == 0 ? new Vector3(0, .1f, -.1f) : new Vector3(0, 0, .05f);
            // Taken right after the bone is placed, with the chain at rest, so the strip renders
            // unchanged until bones move.
            bindposes[i] = bones[i].worldToLocalMatrix * body.transform.localToWorldMatrix;
            for (int s = 0; s < 2; s++)
            {
                // Vertex pair 2i and 2i+1 lies at x = -.03 and .03 beside bone i; for example, i =
                // 2 gives (-.03, .1, 0) and (.03, .1, 0), both weighted fully to bone 2.
                vertices[2 * i + s] = new Vector3(s * .06f - .03f, .1f, i * .05f - .1f);
                // v runs from 0 to 1 along the spine in quarters, and u is 0 or 1 across it.
                uv[2 * i + s] = new Vector2(s, i / 4f);
                weights[2 * i + s] = new BoneWeight { boneIndex0 = i, weight0 = 1 };
            }
            // Each quad between pairs i and i+1 writes two triangles at offset 6i; for example, i
            // = 1 writes 2,4,3 and 3,4,5 into slots 6 to 11. The last pair starts no quad, so 24
            // indices suffice.
            if (i < 4) new[] { 2 * i, 2 * i + 2, 2 * i + 1, 2 * i + 1, 2 * i + 2, 2 * i + 3 }.CopyTo(triangles, 6 * i);
        }
        var skin = body.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = new Mesh { vertices = vertices, uv = uv, triangles = triangles, bindposes = bindposes, boneWeights = weights };
        skin.bones = bones;

        var eye = new GameObject("view") { tag = "MainCamera" };
        eye.transform.SetParent(scene.transform, false);
        var view = eye.AddComponent<Camera>();
        view.orthographic = true;
        view.orthographicSize = .135f;
        var outline = eye.AddComponent<ToonOutline>();
        outline.composite = new Material(Shader.Find("Hidden/Toon Outline Composite"));
        outline.maskShader = Shader.Find("Hidden/Toon Silhouette");

        var presenter = cat.gameObject.AddComponent<CatAnimationPresenter>();
        presenter.visual = cat;
        presenter.enabled = false;

        var runner = scene.AddComponent<ToonSampleRunner>();
        runner.cat = cat;
        runner.skin = skin;
        runner.view = view;
        runner.variants = new[] { new Material(Shader.Find("Standard")), new Material(Shader.Find("Toon/Soft")), new Material(Shader.Find("Toon/Soft")) };
        runner.outline = outline;
        runner.existingPresenter = presenter;
        runner.backgroundShader = Shader.Find("Unlit/Texture");
        scene.SetActive(true);
    }
}
