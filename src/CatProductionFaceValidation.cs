/*
 * Runs only when the player is launched with -validateFaceTools. It checks the face controller on
 * the gallery actor and writes a JSON report, still captures and frame sequences into one output
 * folder, then quits. Start first compares the actor's face against a hidden copy of the prefab
 * that is driven straight from each clip. It then sweeps eye closures over three body clips,
 * checks that the body and root stay still, and tests clamping, blink timing, sleep protection and
 * reset. Every result goes through Assert into the shared report, and Finish turns that report
 * into the exit code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

[DefaultExecutionOrder(800)]
public sealed class CatProductionFaceValidation : MonoBehaviour
{
    /// <summary>
    /// Fields are public so JsonUtility can write them; failures holds the names of the checks that
    /// failed.
    /// </summary>
    [Serializable] private sealed class Report
    {
        public string status, sourceHash, method;
        public List<Check> checks = new List<Check>();
        public List<string> failures = new List<string>();
    }
    /// <summary>
    /// Each Assert call adds one Check, whether it passes or fails.
    /// </summary>
    [Serializable] private sealed class Check { public string name; public float expected, actual, error; public bool pass; }
    private Report report;
    private CatProductionGallery gallery;
    private CatProductionFaceController face;
    private string output;
    /// <summary>
    /// Start sets this once, and OnGUI clears it after a single screenshot.
    /// </summary>
    private bool captureUi;

    /// <summary>
    /// Coroutine: each yield lets a frame render before captures or the UI screenshot.
    /// </summary>
    private IEnumerator Start()
    {
        if (!CatProductionLauncher.HasArgument("-validateFaceTools")) yield break;
        gallery = GetComponent<CatProductionGallery>();
        face = gallery.FaceController;
        // The default folder sits two directories above Application.dataPath.
        output = Argument("-faceOutput", Path.GetFullPath(Path.Combine(Application.dataPath, "../../FaceToolsValidation")));
        Directory.CreateDirectory(output);
        report = new Report { sourceHash = gallery.assets.sourceSha256,
            method = "Actual independent face writer over BodyOnly imported mechanisms; source clip names retained, Core is not advanced." };
        // Without a controller, Finish records a FAIL report and quits with code 2.
        if (!face) { report.failures.Add("Independent face controller unavailable"); Finish(); yield break; }
        face.automaticClock = false;
        gallery.SetPlaying(false);
        // Runs before any closure is changed, so the comparison sees the authored face.
        VerifyAuthoredReconstruction();

        foreach (string body in new[] { "WalkLoop", "IdleSit", "IdleLie" })
        {
            gallery.Play(body, .35f, 0); yield return null;
            face.SetStatic(0, 0, 0, 0);
            // Baseline is sampled with both eyes open and no other face values set.
            var baseline = BodyPose();
            Vector3 root = gallery.motionRoot.position; Quaternion rotation = gallery.motionRoot.rotation;
            foreach (float closure in new[] { 0f, .25f, .5f, .75f, 1f })
            {
                face.SetStatic(closure, closure, 0, 0); face.ApplyNow();
                Assert(body+" closure "+closure, closure, face.LeftClosure);
                Assert(body+" right "+closure, closure, face.RightClosure);
                var after = BodyPose(); float error = 0;
                // Takes the largest displacement of any sampled body vertex. This relies on
                // BodyPose returning the same vertices in the same order each time.
                for (int i = 0; i < baseline.Length; i++) error = Mathf.Max(error, Vector3.Distance(baseline[i], after[i]));
                Assert(body+" body stable "+closure, 0, error, .00001f);
                // Adds root distance to rotation angle in degrees and checks the sum against the
                // default tolerance of 1e-5.
                Assert(body+" root stable "+closure, 0, Vector3.Distance(root, gallery.motionRoot.position) + Quaternion.Angle(rotation, gallery.motionRoot.rotation));
                // Only closures 0.5 and 1 are captured, for example WalkLoop_0.50.png. A frame is
                // yielded first so the capture shows the new pose.
                if (closure == .5f || closure == 1) { yield return null; gallery.Capture(Path.Combine(output, body + "_" + closure.ToString("F2", CultureInfo.InvariantCulture)+".png"), 768); }
            }
        }
        face.SetStatic(.25f, .8f, 0, 0); Assert("left independent", .25f, face.LeftClosure); Assert("right independent", .8f, face.RightClosure);
        // Out-of-range inputs are expected to clamp: -1 becomes 0 and 2 becomes 1.
        face.SetStatic(-1, 2, 0, 0); Assert("lower clamp", 0, face.LeftClosure); Assert("upper clamp", 1, face.RightClosure);
        // NaN and infinity are both expected to fall back to 0, not to clamp to 1.
        face.SetStatic(float.NaN, float.PositiveInfinity, 0, 0); Assert("nonfinite left", 0, face.LeftClosure); Assert("nonfinite right", 0, face.RightClosure);
        var template = new CatProductionFaceProfile { leftClosure = .6f, rightClosure = .3f, closeSeconds = .2f, holdSeconds = .1f, openSeconds = .4f };
        // Linear close to 0.6 over 0.2 s: after 0.1 s the closure should be 0.3.
        face.PlayBlink(template); face.Advance(.1f); Assert("close halfway", .3f, face.LeftClosure);
        // After 0.2 s the closure reaches 0.6, and 0.05 s into the 0.1 s hold it stays there.
        face.Advance(.1f); Assert("close endpoint", .6f, face.LeftClosure); face.Advance(.05f); Assert("closed hold", .6f, face.LeftClosure);
        // At 0.5 s total, 0.2 s into the 0.4 s opening, the closure is back to 0.3. At 0.7 s the
        // cycle is over, so IsTimed is checked as 0/1 with zero tolerance.
        face.Advance(.25f); Assert("open halfway", .3f, face.LeftClosure); face.Advance(.2f); Assert("finished timer", 0, face.IsTimed ? 1 : 0, 0);
        face.PlayBlink(new CatProductionFaceProfile { closeSeconds = 0, holdSeconds = 0, openSeconds = 0 });
        // A blink whose phases all last zero must end on an Advance of zero.
        face.Advance(0); Assert("zero duration completes", 0, face.IsTimed ? 1 : 0, 0);
        face.SetAuthored("IdleLie", 0, null, 0, 1, null, 0, 0, true); face.SetStatic(0, 0, 0, 0);
        // After the authored state set just above, a static open request must still read fully
        // closed on both eyes.
        Assert("sleep protects left", 1, face.LeftClosure); Assert("sleep protects right", 1, face.RightClosure);
        face.ResetReference(); Assert("reset left", 0, face.LeftClosure); Assert("reset right", 0, face.RightClosure);
        gallery.Play("WalkLoop", .35f, 0); face.RestoreAuthored();
        // Waits three frames so OnGUI gets a Repaint event and saves the controls screenshot.
        gallery.SetView(-45); captureUi = true; for (int frame = 0; frame < 3; frame++) yield return null;
        foreach (string body in new[] { "WalkLoop", "IdleSit", "IdleLie" })
        {
            // Captures 45 frames at 30 fps, which is 1.5 s of the slow blink per body clip.
            gallery.Play(body, 0, 0); face.PlayBlink(CatProductionFaceProfile.Slow());
            for (int frame = 0; frame < 45; frame++)
            {
                // Frame 0 is not advanced, so the first image shows the blink at its start.
                gallery.SetTime(frame / 30f); if (frame > 0) face.Advance(1/30f); yield return null;
                gallery.SetView(-45);
                gallery.Capture(Path.Combine(output, "ReuseFrames", body, frame.ToString("D4") + ".png"), 512);
            }
        }
        Finish();
    }

    /// <summary>
    /// Drives a hidden copy of the prefab with a manual PlayableGraph at 13%, 47% and 79% of each
    /// clip. At each point it compares the actor's blend weights, lid normals and bone transforms
    /// with that copy, and asserts the worst error for each clip.
    /// </summary>
    private void VerifyAuthoredReconstruction()
    {
        var source = UnityEngine.Object.Instantiate(gallery.assets.prefab);
        source.name = "IndependentOriginalClipReference";
        foreach (var r in source.GetComponentsInChildren<Renderer>()) r.enabled = false;
        var animator = source.GetComponent<Animator>();
        // AlwaysAnimate keeps the copy evaluating even though its renderers are disabled.
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate; animator.applyRootMotion = false;
        // Manual update mode means the copy moves only when Evaluate is called.
        var graph = PlayableGraph.Create("OriginalClipOracle"); graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
        var output = AnimationPlayableOutput.Create(graph, "Original", animator); graph.Play();
        var sourceSkins = CatProductionAssets.OrderedSkins(source);
        var actorSkins = CatProductionAssets.OrderedSkins(gallery.actor);
        foreach (var clip in gallery.assets.clips)
        {
            var playable = AnimationClipPlayable.Create(graph, clip); playable.SetApplyFootIK(false);
            // Speed 0 holds the playable at the time set below.
            playable.SetSpeed(0); output.SetSourcePlayable(playable);
            float faceError = 0, boneError = 0, angleError = 0, normalError = 0;
            foreach (float fraction in new[] { .13f, .47f, .79f })
            {
                float value = clip.length * fraction;
                playable.SetTime(value); graph.Evaluate(0);
                face.RestoreAuthored(); gallery.Play(clip.name, value, 0);
                // Skins are paired by index, so both OrderedSkins arrays must list matching meshes
                // in the same order.
                for (int k = 0; k < actorSkins.Length; k++) {
                    var a = actorSkins[k]; var b = sourceSkins[k];
                    for (int s = 0; s < a.sharedMesh.blendShapeCount; s++) faceError = Mathf.Max(faceError, Mathf.Abs(a.GetBlendShapeWeight(s)-b.GetBlendShapeWeight(s)));
                    // Normals are compared only on meshes that carry a blink shape.
                    if (a.sharedMesh.GetBlendShapeIndex("Blink_L") >= 0 || a.sharedMesh.GetBlendShapeIndex("Blink_R") >= 0)
                    {
                        var am = new Mesh(); var bm = new Mesh(); a.BakeMesh(am); b.BakeMesh(bm);
                        var an = am.normals; var bn = bm.normals; var eyeMask = new bool[an.Length]; var scratch = new Vector3[an.Length];
                        foreach (string eye in new[] { "Blink_L", "Blink_R" })
                        {
                            int shape = a.sharedMesh.GetBlendShapeIndex(eye); if (shape < 0) continue;
                            a.sharedMesh.GetBlendShapeFrameVertices(shape, 0, scratch, null, null);
                            // Marks vertices that the first Blink_L or Blink_R frame moves by more
                            // than 1e-9, which is 1e-18 squared.
                            for (int v = 0; v < scratch.Length; v++) eyeMask[v] |= scratch[v].sqrMagnitude > 1e-18f;
                        }
                        for (int v = 0; v < an.Length; v++) if (eyeMask[v]) normalError = Mathf.Max(normalError, Vector3.Distance(an[v], bn[v]));
                        UnityEngine.Object.Destroy(am); UnityEngine.Object.Destroy(bm);
                    }
                }
                // Only bindings with no shape and an x-position property are used, so each bound
                // transform path is compared once.
                foreach (var binding in face.library.bindings) if (!binding.shape && binding.property == "m_LocalPosition.x")
                {
                    var oracle = gallery.actor.transform.Find(binding.path); var reconstructed = source.transform.Find(binding.path);
                    boneError = Mathf.Max(boneError, Vector3.Distance(oracle.localPosition, reconstructed.localPosition));
                    angleError = Mathf.Max(angleError, Quaternion.Angle(oracle.localRotation, reconstructed.localRotation));
                }
            }
            // Tolerances: 0.002 for blend weight, 2e-6 for position, 0.06 degrees for rotation and
            // 0.001 for normal distance.
            Assert(clip.name+" authored face weights", 0, faceError, .002f);
            Assert(clip.name+" eye/tongue position", 0, boneError, .000002f);
            Assert(clip.name+" eye/tongue rotation", 0, angleError, .06f);
            Assert(clip.name+" reconstructed lid normals", 0, normalError, .001f);
            graph.DestroyPlayable(playable);
        }
        graph.Destroy(); UnityEngine.Object.Destroy(source);
    }
    private void OnGUI()
    {
        // Reads pixels only during a Repaint, and only once per request.
        if (!captureUi || Event.current.type != EventType.Repaint) return;
        captureUi = false; var shot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
        shot.ReadPixels(new Rect(0,0,Screen.width,Screen.height),0,0); shot.Apply(); File.WriteAllBytes(Path.Combine(output,"face-controls-ui.png"), shot.EncodeToPNG()); UnityEngine.Object.Destroy(shot);
    }
    /// <summary>
    /// Returns world positions of baked vertices from renderers whose name contains "Body", keeping
    /// only rest vertices with x below 0.045 and y below 0.115.
    /// </summary>
    private Vector3[] BodyPose()
    {
        var points = new List<Vector3>();
        foreach (var renderer in gallery.actor.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            if (renderer.name.IndexOf("Body", StringComparison.Ordinal) < 0) continue;
            var baked = new Mesh(); renderer.BakeMesh(baked); var rest = renderer.sharedMesh.vertices; var moved = baked.vertices;
            for (int v = 0; v < rest.Length; v++) if (rest[v].x < .045f && rest[v].y < .115f) points.Add(renderer.transform.TransformPoint(moved[v]));
            UnityEngine.Object.Destroy(baked);
        }
        // Throws if no vertex is selected, which would otherwise leave the stability check with
        // nothing to compare.
        if (points.Count == 0) throw new InvalidOperationException("No independent non-facial body mesh samples");
        return points.ToArray();
    }
    /// <summary>
    /// Non-finite results always fail. With the default tolerance, expected 0.3 against 0.30001
    /// passes, since an error of 1e-5 is not greater than the tolerance.
    /// </summary>
    private void Assert(string name, float expected, float actual, float tolerance = .00001f)
    {
        float error = Mathf.Abs(expected-actual); bool pass = !float.IsNaN(actual) && !float.IsInfinity(actual) && error <= tolerance;
        report.checks.Add(new Check { name=name, expected=expected, actual=actual, error=error, pass=pass}); if (!pass) report.failures.Add(name);
    }
    private void Finish()
    {
        report.status = report.failures.Count == 0 ? "RUNTIME_PASS" : "FAIL";
        // The exit code is 0 when every check passes and 2 otherwise.
        File.WriteAllText(Path.Combine(output,"face-parameters.json"), JsonUtility.ToJson(report,true)); Application.Quit(report.failures.Count == 0 ? 0 : 2);
    }
    /// <summary>
    /// Returns the argument after key. If key is absent or is the last argument, fallback is
    /// returned.
    /// </summary>
    private static string Argument(string key, string fallback) { var args=Environment.GetCommandLineArgs(); int i=Array.IndexOf(args,key); return i>=0&&i+1<args.Length?args[i+1]:fallback; }
}
