/*
 * When launched with -validateRefinedEyelids, it sweeps both eyelids of the gallery's face through
 * fixed closures and compares them with the closure the face reports back. It takes orthographic
 * close-ups from three angles, records a timed blink, writes a JSON result and quits with a status
 * code. Each change to the face is followed by a yielded frame before anything is read or
 * captured. Separately, LateUpdate keeps the body material's PBR texture switch off every frame,
 * whether or not validation runs.
 */
using System.Collections;
using UnityEngine;

[DefaultExecutionOrder(850)]
public sealed class CatRefinedEyelidsValidation : MonoBehaviour
{
    [System.Serializable]
    sealed class Result
    {
        public string status;
        public string sourceHash;
        public int samples;
        public float maximumClosureError;
        public string[] notTested;
    }

    /// <summary>
    /// Execution order 850 runs this after scripts with lower order. It writes to the shared
    /// material, so every renderer using that material sees the flag at 0.
    /// </summary>
    void LateUpdate()
    {
        var gallery = GetComponent<CatProductionGallery>();
        if (!gallery || !gallery.actor) return;
        foreach (var renderer in gallery.actor.GetComponentsInChildren<SkinnedMeshRenderer>())
            if (renderer.sharedMesh.name == "Body" && renderer.sharedMaterial.HasProperty("_UsePBRTextures"))
                renderer.sharedMaterial.SetFloat("_UsePBRTextures", 0f);
    }

    IEnumerator Start()
    {
        // Without the flag the coroutine ends at once. Otherwise it waits one frame before the
        // gallery is read.
        if (!CatProductionLauncher.HasArgument("-validateRefinedEyelids")) yield break;
        yield return null;
        var gallery = GetComponent<CatProductionGallery>();
        var face = gallery.FaceController;
        string folder = CatProductionLauncher.StringArgument("-refinedOutput", System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "../../RuntimeEvidence")));
        System.IO.Directory.CreateDirectory(folder);
        gallery.SetPlaying(false);
        gallery.SetVariant(1);
        gallery.SetBackground(0);
        face.automaticClock = false;
        if (CatProductionLauncher.HasArgument("-refinedReference")) gallery.SetReferenceExpression();
        else gallery.Play("IdleStand", 0f, 0f);
        face.RestoreAuthored();
        yield return null;

        // notTested lists what these samples do not cover and is written unchanged into the JSON.
        var result = new Result { sourceHash = gallery.assets.sourceSha256, notTested = new[] { "global collisions", "continuous-time geometry coverage", "all other lighting and camera angles" } };
        foreach (float closure in new[] { 0f, .25f, .5f, .75f, 1f })
        {
            face.SetStatic(closure, closure, 0f, 0f);
            face.ApplyNow();
            yield return null;
            // The error is the largest gap between a requested closure and what either eyelid
            // reports. Asking .5 and reading .49999 on the left gives 1e-5, which already fails
            // the strict < 1e-5 test below.
            result.maximumClosureError = Mathf.Max(result.maximumClosureError, Mathf.Abs(closure - face.LeftClosure), Mathf.Abs(closure - face.RightClosure));
            result.samples++;
            foreach (int angle in new[] { 0, -45, 80 })
            {
                CloseCamera(gallery, angle);
                // File names carry the closure as a three-digit percentage plus the angle; closure
                // .25 at -45 gives runtime_025_-45.png.
                gallery.Capture(System.IO.Path.Combine(folder, "runtime_" + Mathf.RoundToInt(closure * 100).ToString("D3") + "_" + angle + ".png"), 768);
            }
        }
        var profile = new CatProductionFaceProfile { leftClosure = 1, rightClosure = 1, closeSeconds = .30f, holdSeconds = .15f, openSeconds = .45f };
        face.PlayBlink(profile);
        // Frame 0 is captured before any advance and the other 36 frames each advance 1/40 s. 36 ×
        // .025 = .90 s, exactly close .30 + hold .15 + open .45.
        for (int frame = 0; frame < 37; frame++)
        {
            if (frame > 0) face.Advance(1f / 40f);
            yield return null;
            CloseCamera(gallery, -45);
            gallery.Capture(System.IO.Path.Combine(folder, "BlinkFrames", frame.ToString("D4") + ".png"), 640);
        }
        // Unequal left and right values exercise the eyelids independently; only a capture is
        // taken here and no error is measured.
        face.SetStatic(.2f, .8f, 0, 0);
        yield return null;
        CloseCamera(gallery, 0);
        gallery.Capture(System.IO.Path.Combine(folder, "runtime_independent.png"), 768);
        result.status = result.maximumClosureError < .00001f ? "RUNTIME_PASS" : "FAIL";
        System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "refined-runtime.json"), JsonUtility.ToJson(result, true));
        // Exit code 0 on pass, 2 on fail.
        Application.Quit(result.status == "RUNTIME_PASS" ? 0 : 2);
    }

    /// <summary>
    /// Aims an orthographic camera at a point fixed in the actor's local space, from .6 units away
    /// on a horizontal circle and .055 above. The offset uses world axes: angle 0 sits on +X, 80
    /// lies almost on -Z, and -45 gives about (.42, .055, .42).
    /// </summary>
    static void CloseCamera(CatProductionGallery gallery, int angle)
    {
        float radians = angle * Mathf.Deg2Rad;
        var left = gallery.actor.transform.TransformPoint(new Vector3(.06f, .143f, 0));
        var camera = gallery.view;
        camera.orthographic = true;
        camera.orthographicSize = .0525f;
        camera.transform.position = left + new Vector3(Mathf.Cos(radians) * .6f, .055f, -Mathf.Sin(radians) * .6f);
        camera.transform.LookAt(left);
    }
}
