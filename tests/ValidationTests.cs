/*
 * Runs the built Player's production validation modes on input files built from the in-process
 * scene, then reads their JSON reports back. Open builds the production scene without the Core and
 * takes the first ordered skin, whose mesh supplies the oracle positions, foot vertices and bone
 * lookups. Run writes the input object as in.json and names v.json as the report, which Report
 * parses into the expected result type. Face tests drive the controller returned by Open directly.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static Start;
using V = CatProductionValidation;

public class ValidationTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("validation").FullName;
    /// <summary>
    /// Set by Open. Oracle, Feet, Tag users and Bone all read these fields, so Open must run first.
    /// </summary>
    CatProductionGallery gallery;
    SkinnedMeshRenderer skin;

    public void Dispose() { EngineLoop.Reset(); Directory.Delete(dir, true); }

    // The production scene as the start builds it, without the Core.
    CatProductionFaceController Open()
    {
        var root = ProductionScene.Build();
        // Disabled before the first frame, so no Core connection starts.
        root.GetComponent<CatProductionCoreClient>().enabled = false;
        EngineLoop.Frame();
        gallery = root.GetComponent<CatProductionGallery>();
        skin = CatProductionAssets.OrderedSkins(gallery.actor)[0];
        return gallery.FaceController;
    }

    // What a runner exports for the placeholder: rest vertices (Blender Z), foot and body tags by the vertex on each bone.
    V.ExpectedData Oracle() => new V.ExpectedData { sourceHash = gallery.assets.sourceSha256, samples = new[] { "IdleStand", "WalkLoop" }.Select(clip => new V.ExpectedSample { clip = clip, time = .5f,
        meshes = new[] { new V.ExpectedMesh { vertices = skin.sharedMesh.vertices.SelectMany(v => { var w = skin.transform.TransformPoint(v); return new[] { w.x, w.y, -w.z }; }).ToArray() } } }).ToArray() };
    /// <summary>
    /// The last four mesh vertices serve as Foot0 to Foot3, one vertex each, with a .03 m foot
    /// length.
    /// </summary>
    V.ContactSpec Feet(params V.ContactCase[] cases) => new V.ContactSpec { sourceHash = gallery.assets.sourceSha256, cases = cases,
        feet = Enumerable.Range(0, 4).Select(i => new V.ContactFoot { name = "Foot" + i, vertices = new[] { skin.sharedMesh.vertexCount - 4 + i }, footLengthMeters = .03f }).ToArray() };
    V.InteractionTag Tag(string name, int vertex) => new V.InteractionTag { name = name, vertices = new[] { vertex } };
    /// <summary>
    /// Returns -1 when no bone has that name.
    /// </summary>
    int Bone(string name) => Array.FindIndex(skin.bones, bone => bone.name == name);

    // The built Player on the input file (named by the flag that ends the arguments); the report goes beside it.
    int Run(string arguments, object input = null)
    {
        // With null input no in.json is written here, but its path is still passed to the Player.
        if (input != null) File.WriteAllText(Path.Combine(dir, "in.json"), JsonUtility.ToJson(input));
        // Only the exit code is returned; the details come from the v.json report.
        return Start.Run($"production {arguments} {dir}/in.json -validationOutput {dir}/v.json").code;
    }
    T Report<T>() => JsonUtility.FromJson<T>(File.ReadAllText(Path.Combine(dir, "v.json")));
    string Text(string file) => File.ReadAllText(Path.Combine(dir, file));

    [Fact]
    public void GateFailsBecauseBlankClipsMoveNoBonesOrMorphs()
    {
        Open();
        // Exit code 2 is the expected gate failure. Every sample passes on its own and 32 vertices
        // are compared, yet neither bone nor morph playback is observed.
        Assert.Equal(2, Run("-validateGate -expectedSamples", Oracle()));
        var report = Report<V.RuntimeResult>();
        Assert.Equal(("FAIL", false, false, 32), (report.status, report.skeletonPlaybackVerified, report.morphPlaybackVerified, report.comparedVertices));
        Assert.StartsWith("Gate requires independently observed bone transform and morph", report.error);
        Assert.All(report.samples, sample => Assert.Equal("TECH_PASS", sample.status));
        Assert.True(File.Exists(Path.Combine(dir, "Samples", "WalkLoop_0.500.png")));
    }

    [Fact]
    public void ProductionMatchesTheOracleAndRefusesAnotherSource()
    {
        Open();
        Assert.Equal(0, Run("-validateProduction -expectedSamples", Oracle()));
        var report = Report<V.RuntimeResult>();
        Assert.Equal("RUNTIME_PASS", report.status);
        Assert.InRange(report.maxErrorMeters, 0, 1e-6);
        var other = Oracle(); other.sourceHash = "other";
        // Changing only the hash makes the same oracle fail with exit code 2.
        Assert.Equal(2, Run("-validateProduction -expectedSamples", other));
        Assert.Contains("Oracle source hash differs", Report<V.RuntimeResult>().error);
    }

    [Fact]
    public void ContactsHoldStandingFeetAndCatchAWalkThatSlides()
    {
        Open();
        V.ContactWindow[] All(float end) => Enumerable.Range(0, 4).Select(i => new V.ContactWindow { foot = "Foot" + i, end = end }).ToArray();
        // Standing with no root motion must hold the feet. Walking with a root speed of .05 m/s
        // for 1.2 s drags them .05 × 1.2 = .06 m, which is the reported maximum drift, and that
        // case fails.
        Assert.Equal(2, Run("-validateContacts -contactSpec", Feet(new V.ContactCase { name = "stand", clip = "IdleStand", rootMode = "none", duration = 2, windows = All(2) },
            new V.ContactCase { name = "walk", clip = "WalkLoop", rootMode = "walk", rootSpeedMetersPerSecond = .05f, duration = 1.2f, windows = All(1.2f) })));
        var report = Report<V.ContactResult>();
        Assert.Equal(("TECH_PASS", "FAIL"), (report.cases[0].status, report.cases[1].status));
        Assert.Equal(.06, report.maxDriftMeters, 4);
    }

    [Fact]
    public void LitterTrayKeepsSolesOnTheSandAndOutOfTheRims()
    {
        Open();
        // No contact cases are given, only the feet. The expected frame counts are fixed per tray
        // clip.
        Assert.Equal(0, Run("-validateLitterTray -contactSpec", Feet()));
        var report = Report<V.TrayResult>();
        Assert.Equal("RUNTIME_PASS", report.status);
        Assert.Equal(new[] { 49, 121, 61, 49 }, report.clips.Select(clip => clip.frames));
    }

    [Fact]
    public void InteractionsMeasureTheClosestTagToEachProp()
    {
        Open();
        // Index of the first of the last four vertices, so feet + 1 is the vertex that Feet gives
        // to Foot1.
        int feet = skin.sharedMesh.vertexCount - 4;
        Assert.Equal(0, Run("-measureInteractions -interactionTags", new V.InteractionSpec { sourceHash = gallery.assets.sourceSha256, clips = new[] { "EatLoop", "PlayPaw", "RubHand" },
            tags = new[] { Tag("Tongue", Bone("Tongue")), Tag("FrontRightPaw", feet + 1), Tag("Cheek", Bone("Head")) } }));
        var report = Report<V.InteractionResult>();
        Assert.Equal("MEASURED_NOT_ACCEPTED", report.status);
        // Clips and targets pair in order: EatLoop with the bowl contents, PlayPaw with the ball,
        // and RubHand with the hand.
        Assert.Equal(new[] { "foodBowl/Contents", "toy/Ball", "Visible rub hand/Visible rub hand" }, report.clips.Select(clip => clip.closestTarget));
        // Every closest distance must lie between .01 and .2 m.
        Assert.All(report.clips, clip => Assert.InRange(clip.closestDistanceMeters, .01f, .2f));
        Assert.True(File.Exists(Path.Combine(dir, "Interactions", "RubHand_closest_side_192.png")));
    }

    [Fact]
    public void FaceToolsPassEveryCheckAndWriteTheirSets()
    {
        // No input object is passed here; the face tools write their files under the given folder.
        Assert.Equal(0, Run("-faceOutput " + dir + " -validateFaceTools"));
        Assert.Contains("\"status\": \"RUNTIME_PASS\"", Text("face-parameters.json"));
        // Expects 3 × 45 PNG files across all subfolders of ReuseFrames.
        Assert.Equal(3 * 45, Directory.GetFiles(Path.Combine(dir, "ReuseFrames"), "*.png", SearchOption.AllDirectories).Length);
        Assert.True(File.Exists(Path.Combine(dir, "face-controls-ui.png")) && File.Exists(Path.Combine(dir, "IdleLie_1.00.png")));
    }

    /// <summary>
    /// Runs twice, once with no extra flag and once with -refinedReference.
    /// </summary>
    [Theory, InlineData(""), InlineData("-refinedReference")]
    public void RefinedEyelidsReachEveryClosure(string reference)
    {
        Assert.Equal(0, Run(reference + " -validateRefinedEyelids -refinedOutput " + dir));
        Assert.Contains("\"maximumClosureError\": 0.0", Text("refined-runtime.json"));
        Assert.Equal(37, Directory.GetFiles(Path.Combine(dir, "BlinkFrames")).Length);
        Assert.True(File.Exists(Path.Combine(dir, "runtime_100_80.png")) && File.Exists(Path.Combine(dir, "runtime_independent.png")));
    }

    [Fact]
    public void FaceClampsTimesItsBlinkProtectsSleepAndResets()
    {
        var face = Open();
        void Eyes(float left, float right) { Assert.Equal(left, face.LeftClosure, 5); Assert.Equal(right, face.RightClosure, 5); }
        // Closures clamp to the range 0 to 1, and non-finite values become 0.
        face.SetStatic(-1, 2); Eyes(0, 1);
        face.SetStatic(float.NaN, float.PositiveInfinity); Eyes(0, 0);
        // Trace with close .2 s, hold .1 s and open .4 s. At .1 s the left eye is half closed at
        // .3, and at .2 s and .25 s it holds .6. At .5 s it is halfway open, .3 again. The right
        // eye stays at half the left because its target is .3 against .6.
        face.PlayBlink(new CatProductionFaceProfile { leftClosure = .6f, rightClosure = .3f, closeSeconds = .2f, holdSeconds = .1f, openSeconds = .4f });
        foreach (var (seconds, left) in new[] { (.1f, .3f), (.1f, .6f), (.05f, .6f), (.25f, .3f) }) { face.Advance(seconds); Eyes(left, left / 2); }
        // At .7 s the whole close, hold and open span has run, so timing stops.
        face.Advance(.2f);
        Assert.False(face.IsTimed);
        // After the authored IdleLie call with the trailing true, a static open pose still leaves
        // both eyes at 1 and the blend weight at 100.
        face.SetAuthored("IdleLie", 0, null, 0, 1, null, 0, 0, true); face.SetStatic(0, 0);
        Eyes(1, 1);
        Assert.Equal(100f, skin.GetBlendShapeWeight(skin.sharedMesh.GetBlendShapeIndex("Blink_L")));
        // ResetReference must reopen the eyes and return authority to Authored.
        face.ResetReference();
        Eyes(0, 0);
        Assert.Equal("Authored", face.Authority);
    }
}
