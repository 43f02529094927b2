/*
 * Builds the production scene in code. Build creates an inactive root holding a MainCamera, two
 * bowls, a litter box, a toy, a bed and a rub target. It then adds a CatProduction object whose
 * components are wired to each other and to the asset object from Assets, and activates the root
 * last. Assets turns the clip table plus sixteen generated petting clips into blank clips with
 * loop flags. It also builds a skinned cat prefab with one vertex per bone, and a face library
 * that carries the same clip-table hash.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using static UnityEngine.PrimitiveType;
using static WhiteboxScene;

public static class ProductionScene
{
    // Blank placeholder art: every clip the presenter resolves, name and length, `~` marks a loop.
    const string ClipTable = "IdleStand~2 IdleSit~2 IdleLie~2 WaitEmpty~2 LitterUse~2 GroomLoop~2 GroomLoopSit~2 GroomLoopLie~2 EatLoop~1.5 DrinkLoop~1.5 WalkLoop~1.2 " +
        "WalkStart=.4 WalkStop=.6 TurnLeft45=.8 TurnRight45=.8 TurnLeft45ToBowl=.8 TurnRight45ToBowl=.8 CheckBowl=1 LookPlayer=.8 RaiseHead=.5 RubHand=1 MeowSmall=.6 " +
        "EatEnter=.6 EatExit=.6 DrinkEnter=.6 DrinkExit=.6 SitDown=.8 LieDown=1.2 LieFromSit=1 RiseFromLie=1 RiseFromSit=.8 WakeUp=1.2 Stretch=1.5 " +
        "LitterEnter=.8 LitterScrape=1 LitterExit=.8 PlayObserve=1 PlayPrepare=.5 PlayPaw=1.2 PlayRecover=.6 " +
        "GroomEnter=.6 GroomEnterSit=.6 GroomEnterLie=.6 GroomExit=.6 GroomExitSit=.6 GroomExitLie=.6";
    // Rig: name, parent index (-1 = the actor), local position. The Body mesh has one vertex on each bone, then four feet.
    static readonly (string name, int parent, float x, float y, float z)[] Rig = {
        ("RIG_Cat", -1, 0, 0, 0), ("Pelvis", 0, -.06f, .09f, 0), ("Spine", 1, .03f, .01f, 0), ("Chest", 2, .04f, .01f, 0), ("Neck", 3, .03f, .03f, 0),
        ("Head", 4, .02f, .03f, 0), ("Eye_L", 5, .03f, .01f, .015f), ("Eye_R", 5, .03f, .01f, -.015f), ("Ear_L", 5, 0, .03f, .02f), ("Ear_R", 5, 0, .03f, -.02f),
        ("Tongue", 5, .02f, -.02f, 0), ("Tail_01", 1, -.04f, .01f, 0) };
    /// <summary>
    /// Each foot is x, z and the Rig index of its bone. The first two ride Chest (3) and the last
    /// two ride Pelvis (1), and they become vertices 12 to 15, after the twelve bone vertices.
    /// </summary>
    static readonly (float x, float z, int bone)[] Feet = { (.05f, .03f, 3), (.05f, -.03f, 3), (-.05f, .03f, 1), (-.05f, -.03f, 1) };

    static AnimationClip Clip(string name, float length) => new AnimationClip { name = name, length = length };

    /// <summary>
    /// Makes a fresh asset object on each call; the material goes only on the prefab's Body skin.
    /// </summary>
    static CatProductionAssets Assets(Material material)
    {
        var assets = ScriptableObject.CreateInstance<CatProductionAssets>();
        // The hash covers only ClipTable, not the pet clips added below. The face library copies
        // it, so editing the table changes both values together.
        assets.sourceSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ClipTable))).ToLowerInvariant();
        // Splits on single spaces. Each piece of the table string ends in one space and the last
        // piece has none, which gives 46 entries. A doubled or trailing space would add an empty
        // entry with no length part, and the parse below would throw on it.
        var table = new List<string>(ClipTable.Split(' '));
        // Appends 4 levels by 4 poses, 16 one-second clips such as PetRelaxedStand=1, for 62 clips
        // in all. The table's clips keep indices 0 to 45.
        foreach (string level in new[] { "Relaxed", "Neutral", "Irritated", "Reject" })
            foreach (string pose in new[] { "Stand", "Sit", "Lie", "Eat" }) table.Add("Pet" + level + pose + "=1");
        var clips = new List<AnimationClip>(); var info = new List<CatProductionAssets.ClipInfo>();
        foreach (string entry in table)
        {
            // Splitting on either marker gives name and length. WalkLoop~1.2 becomes WalkLoop and
            // 1.2 with loop set, while WalkStart=.4 becomes WalkStart and 0.4 with loop clear. The
            // invariant culture keeps .4 parsing where the local decimal mark is a comma.
            string[] pair = entry.Split('~', '=');
            clips.Add(Clip(pair[0], float.Parse(pair[1], System.Globalization.CultureInfo.InvariantCulture)));
            // clipInfo stays index-aligned with clips and takes its duration from the clip just
            // added.
            info.Add(new CatProductionAssets.ClipInfo { loop = entry.Contains('~'), duration = clips[^1].length });
        }
        // clips and bodyClips are one array instance, so a change made through either shows in
        // both.
        assets.clips = assets.bodyClips = clips.ToArray(); assets.clipInfo = info.ToArray();
        // Three 0.6-second clips named MicroBoneOnly_EarLeft, MicroBoneOnly_EarRight and
        // MicroBoneOnly_TailCurl; they get no clipInfo entries.
        assets.microClips = Array.ConvertAll(new[] { "EarLeft", "EarRight", "TailCurl" }, name => Clip("MicroBoneOnly_" + name, .6f));

        // Held by an inactive holder, as a prefab asset is outside the scene; its copies are active.
        var holder = new GameObject("Prefabs"); holder.SetActive(false);
        var cat = Part("Cat", holder.transform, null, 0, 0, 0);
        cat.gameObject.AddComponent<Animator>();
        var skin = Part("Body", cat, null, 0, 0, 0).gameObject.AddComponent<SkinnedMeshRenderer>();
        var bones = new Transform[Rig.Length];
        // Bones are made in Rig order, so each parent index must point to an earlier entry whose
        // transform already exists. RIG_Cat, with parent -1, hangs directly under Cat.
        for (int i = 0; i < Rig.Length; i++) bones[i] = Part(Rig[i].name, Rig[i].parent < 0 ? cat : bones[Rig[i].parent], null, Rig[i].x, Rig[i].y, Rig[i].z);
        var mesh = new Mesh { name = "Body" };
        var vertices = new Vector3[Rig.Length + Feet.Length]; var weights = new BoneWeight[vertices.Length]; var poses = new Matrix4x4[Rig.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            // Vertex i below 12 rides bone i, and vertex 12 + k is foot k on that foot's bone; for
            // example, vertex 14 is Feet[2] on Pelvis.
            int bone = i < Rig.Length ? i : Feet[i - Rig.Length].bone;
            // Bone vertices take the bone's current position in Body space, so the mesh matches
            // the rig as built. Feet lie on y = 0 at their own x and z.
            vertices[i] = i < Rig.Length ? skin.transform.InverseTransformPoint(bones[i].position) : new Vector3(Feet[i - Rig.Length].x, 0, Feet[i - Rig.Length].z);
            weights[i] = new BoneWeight { boneIndex0 = bone, weight0 = 1 };
            // The bind pose maps Body space into the bone's space as the rig stands now, so the
            // mesh shows unchanged until bones move. Feet share their bone's bind pose.
            if (i < Rig.Length) poses[i] = bones[i].worldToLocalMatrix * skin.transform.localToWorldMatrix;
        }
        mesh.vertices = vertices; mesh.normals = Array.ConvertAll(vertices, v => Vector3.up); mesh.boneWeights = weights; mesh.bindposes = poses;
        // Rig entries 6 and 7 are Eye_L and Eye_R, so each blink shape moves only that eye's
        // vertex down 0.004 at full weight 100. The shape names must match the face bindings set
        // below.
        foreach (int eye in new[] { 6, 7 })
        {
            var delta = new Vector3[vertices.Length]; delta[eye] = new Vector3(0, -.004f, 0);
            mesh.AddBlendShapeFrame(eye == 6 ? "Blink_L" : "Blink_R", 100, delta, null, null);
        }
        skin.sharedMesh = mesh; skin.bones = bones; skin.rootBone = bones[0]; skin.sharedMaterial = material;
        assets.prefab = cat.gameObject;

        // Binds both blink shapes on the path Body, the skin's name directly under Cat, and shares
        // the clip-table hash.
        var face = assets.faceLibrary = ScriptableObject.CreateInstance<CatProductionFaceLibrary>();
        face.sourceHash = assets.sourceSha256;
        face.bindings = new[] { new CatProductionFaceLibrary.Binding { path = "Body", property = "blendShape.Blink_L", shape = true }, new CatProductionFaceLibrary.Binding { path = "Body", property = "blendShape.Blink_R", shape = true } };
        return assets;
    }

    /// <summary>
    /// Returns the CatProduction object, not the Production root that holds it.
    /// </summary>
    public static GameObject Build()
    {
        // Built inactive so that every Awake sees the references, as a loaded Unity scene's would.
        var scene = new GameObject("Production").transform;
        scene.gameObject.SetActive(false);
        var eye = Part("view", scene, null, 0, 0, 0);
        eye.gameObject.tag = "MainCamera";
        var view = eye.gameObject.AddComponent<Camera>();
        // Materials in order Standard, Toon, Toon Outline; the first one also skins the cat
        // prefab.
        var variants = Array.ConvertAll(new[] { "Standard", "Toon", "Toon Outline" }, shader => new Material(Shader.Find(shader)));

        GameObject Bowl(string name)
        {
            var bowl = Part(name, scene, Cylinder, 0, .01f, 0, .1f, .02f, .1f);
            Part("Contents", bowl, Cylinder, 0, .6f, 0, .8f, .6f, .8f);
            return bowl.gameObject;
        }
        var litter = Part("litterBox", scene, null, 0, 0, 0);
        Part("Sand", litter, Cube, 0, -.01f, 0, .3f, .02f, .22f);
        Part("RimNorth", litter, Cube, 0, .03f, .115f, .32f, .06f, .01f);
        Part("RimSouth", litter, Cube, 0, .03f, -.115f, .32f, .06f, .01f);
        Part("RimEast", litter, Cube, .155f, .03f, 0, .01f, .06f, .22f);
        Part("RimWest", litter, Cube, -.155f, .03f, 0, .01f, .06f, .22f);
        var toy = Part("toy", scene, null, 0, 0, 0);
        Part("Ball", toy, Sphere, 0, .014f, 0, .028f, .028f, .028f);

        var root = new GameObject("CatProduction");
        root.transform.SetParent(scene, false);
        var gallery = root.AddComponent<CatProductionGallery>();
        // gallery.assets must be set here, before validation copies it below; otherwise validation
        // would get null.
        gallery.assets = Assets(variants[0]); gallery.view = view; gallery.variants = variants;
        gallery.motionRoot = Part("motionRoot", scene, null, 0, 0, 0);
        var presenter = root.AddComponent<CatProductionPresenter>();
        presenter.foodBowl = Bowl("foodBowl"); presenter.waterBowl = Bowl("waterBowl");
        presenter.bed = Part("bed", scene, Cube, 0, .015f, 0, .25f, .03f, .18f).gameObject;
        presenter.litterBox = litter.gameObject; presenter.toy = toy.gameObject;
        presenter.RubTarget = Part("Visible rub hand", scene, Sphere, 0, 0, 0, .03f, .03f, .03f);
        // The core client reaches the presenter through this field, so the presenter must exist
        // first.
        root.AddComponent<CatProductionCoreClient>().presenter = presenter;
        root.AddComponent<CatProductionLauncher>();
        var validation = root.AddComponent<CatProductionValidation>();
        validation.assets = gallery.assets; validation.gallery = gallery;
        root.AddComponent<CatProductionFaceValidation>();
        root.AddComponent<CatRefinedEyelidsValidation>();
        root.AddComponent<CatProductionFacePanel>();
        scene.gameObject.SetActive(true);
        return root;
    }
}
