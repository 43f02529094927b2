/*
 * Drives a sample scene around a skinned model. At start it sets the view, background and
 * material, and records a SHA-256 fingerprint of the shared mesh; in interactive mode it stops
 * there and leaves OnGUI and Update to change material, background and view. With the
 * -captureSample argument, Start runs on as a coroutine through stills, a turntable,
 * presenter-driven motion frames and a one-bone skinning probe, rendering each frame once per
 * material variant through Capture. It then re-checks the fingerprint, writes a JSON summary and
 * quits with exit code 0 if the mesh data matched or 2 if not.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// A material sample runner. It shows a turntable with material and background choices; when started
/// with -captureSample it renders stills and frame sequences to PNG files, probes skinning by rotating
/// one bone, and writes a runtime-check.json summary before quitting.
/// </summary>
public class ToonSampleRunner : MonoBehaviour
{
    public Transform cat;
    public SkinnedMeshRenderer skin;
    public Camera view;
    public Material[] variants;
    int variant = 1;
    public ToonOutline outline;
    public CatAnimationPresenter existingPresenter;
    public Shader backgroundShader;

    /// <summary>
    /// Root folder for every PNG and the JSON report; capture names are relative paths under it.
    /// </summary>
    string output;
    int background;
    bool capture;
    bool spin;
    GameObject backdrop;
    Texture2D desktop;
    Material backdropMat;
    /// <summary>
    /// Bone local rotations saved in Awake, before any probe rotation, so bone 4 can be driven
    /// relative to rest and every bone restored afterwards.
    /// </summary>
    Quaternion[] rest;
    string originalFingerprint;

    void Awake()
    {
        output = Path.GetFullPath(Path.Combine(Application.dataPath, "../../"));
        // Capture mode turns on only when the exact argument "-captureSample" is present.
        capture = Array.IndexOf(Environment.GetCommandLineArgs(), "-captureSample") >= 0;
        rest = new Quaternion[skin.bones.Length];
        for (int i = 0; i < rest.Length; i++) rest[i] = skin.bones[i].localRotation;
    }

    void SetView(float angle)
    {
        // Orbits at radius 0.6 and height 0.14: angle 0 puts the camera at (0.6, 0.14, 0), and 90
        // puts it at about (0, 0.14, 0.6), always aimed at the same point.
        float a = angle * Mathf.Deg2Rad;
        view.transform.position = new Vector3(Mathf.Cos(a) * 0.6f, 0.14f, Mathf.Sin(a) * 0.6f);
        view.transform.LookAt(new Vector3(0f, 0.102f, 0f));
    }

    void Background(int index)
    {
        background = index;
        view.backgroundColor = index == 0 ? new Color(0.95f, 0.93f, 0.88f) : new Color(0.09f, 0.12f, 0.16f);
        // The backdrop is built once on first use; later calls only toggle it.
        if (!backdrop)
        {
            backdrop = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(backdrop.GetComponent<Collider>());
            backdrop.name = "Synthetic desktop backdrop";
            // Parented to the camera at local z 1.5, so it stays in the same screen position as
            // the view orbits.
            backdrop.transform.SetParent(view.transform, false);
            backdrop.transform.localPosition = new Vector3(0f, 0f, 1.5f);
            backdrop.transform.localRotation = Quaternion.identity;
            backdrop.transform.localScale = Vector3.one * 0.7f;
            desktop = new Texture2D(512, 512, TextureFormat.RGB24, false);
            for (int y = 0; y < 512; y++)
            for (int x = 0; x < 512; x++)
            {
                // Later rules overwrite earlier ones. For example, (100, 350) gets the panel
                // colour, then the dark title band for y 340–370; any pixel with y < 30 ends up as
                // the bottom strip.
                Color c = new Color(0.25f + 0.12f * y / 512f, 0.37f, 0.43f);
                if (x > 45 && x < 355 && y > 70 && y < 370) c = new Color(0.84f, 0.86f, 0.88f);
                if (x > 45 && x < 355 && y > 340 && y < 370) c = new Color(0.24f, 0.31f, 0.40f);
                // y % 24 < 3 draws 3-pixel lines every 24 rows inside the panel.
                if (x > 65 && x < 330 && y > 100 && y < 330 && y % 24 < 3) c = new Color(0.5f, 0.56f, 0.61f);
                if (x > 380 && x < 430 && (y % 80) > 30 && (y % 80) < 64) c = new Color(0.88f, 0.62f, 0.23f);
                if (y < 30) c = new Color(0.13f, 0.17f, 0.22f);
                desktop.SetPixel(x, y, c);
            }
            desktop.Apply();
            backdropMat = new Material(backgroundShader) { mainTexture = desktop };
            backdrop.GetComponent<Renderer>().sharedMaterial = backdropMat;
        }
        backdrop.SetActive(index == 2);
    }

    void Select(int n)
    {
        variant = n;
        skin.sharedMaterial = variants[n];
        // The outline is drawn only for index 2 (C), so variants needs at least three entries.
        outline.drawOutline = n == 2;
    }

    void Capture(string name, int size)
    {
        RenderTexture target = RenderTexture.GetTemporary(size, size, 24, RenderTextureFormat.ARGB32,
            RenderTextureReadWrite.Default, 4);
        // ReadPixels reads from RenderTexture.active, so the previous value is saved and restored
        // at the end.
        RenderTexture prior = RenderTexture.active;
        view.targetTexture = target;
        view.Render();
        RenderTexture.active = target;
        Texture2D image = new Texture2D(size, size, TextureFormat.RGB24, false);
        image.ReadPixels(new Rect(0f, 0f, size, size), 0, 0);
        image.Apply();
        string png = Path.Combine(output, name + ".png");
        // Names such as "Stills/A_Front_bg0" contain folders, which must exist before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(png));
        File.WriteAllBytes(png, image.EncodeToPNG());
        Destroy(image);
        // The camera is detached before the pooled texture is released, so it stops rendering into
        // it.
        view.targetTexture = null;
        RenderTexture.active = prior;
        RenderTexture.ReleaseTemporary(target);
    }

    string Fingerprint()
    {
        Mesh mesh = skin.sharedMesh;
        // Hashes vertices, UVs, triangle indices, the 16 elements of each bind pose and all bone
        // weights in a fixed order. Any change to these values or their order gives a different
        // uppercase hex string.
        using (MemoryStream stream = new MemoryStream())
        using (BinaryWriter w = new BinaryWriter(stream))
        {
            foreach (var v in mesh.vertices) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
            foreach (var v in mesh.uv) { w.Write(v.x); w.Write(v.y); }
            foreach (int t in mesh.triangles) w.Write(t);
            foreach (var bindPose in mesh.bindposes) for (int i = 0; i < 16; i++) w.Write(bindPose[i]);
            foreach (var weight in mesh.boneWeights)
            {
                w.Write(weight.boneIndex0); w.Write(weight.boneIndex1); w.Write(weight.boneIndex2); w.Write(weight.boneIndex3);
                w.Write(weight.weight0); w.Write(weight.weight1); w.Write(weight.weight2); w.Write(weight.weight3);
            }
            // Flush pushes buffered bytes into the stream before ToArray copies it.
            w.Flush();
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream.ToArray())).Replace("-", "");
        }
    }

    IEnumerator Start()
    {
        SetView(0f); Background(0); Select(1);
        // Taken before any capture step, so the final comparison covers everything the run did.
        originalFingerprint = Fingerprint();
        if (!capture) yield break;

        // Game time advances a fixed 1/15 s per rendered frame, however long capturing takes.
        Time.captureFramerate = 15;
        Application.targetFrameRate = 60;
        yield return null;
        string[] names = { "Front", "Front45", "Side" };
        float[] angles = { 0f, 45f, 90f };
        // 3 backgrounds × 3 angles × 3 materials × 2 sizes gives 54 PNGs.
        for (int bg = 0; bg < 3; bg++)
        {
            Background(bg);
            for (int v = 0; v < 3; v++)
            {
                SetView(angles[v]);
                for (int mat = 0; mat < 3; mat++)
                {
                    Select(mat);
                    Capture($"Stills/{"ABC"[mat]}_{names[v]}_bg{bg}", 768);
                    Capture($"DesktopSize/{"ABC"[mat]}_{names[v]}_bg{bg}", 256);
                }
                yield return null;
            }
        }
        Background(0);
        // 90 frames at 4° each cover 0° to 356°, one full turn; D4 pads the frame number, e.g.
        // 0007.
        for (int frame = 0; frame < 90; frame++)
        {
            SetView(frame * 4f);
            for (int mat = 0; mat < 3; mat++)
            {
                Select(mat);
                Capture($"Frames/Turntable/{"ABC"[mat]}/{frame:D4}", 384);
            }
            yield return null;
        }

        SetView(35f);
        view.orthographicSize = 0.30f;
        Background(2);
        // The presenter runs only during this section. Each event gets 30 frames, so e * 30 +
        // frame numbers the files 0000–0089 without gaps.
        existingPresenter.enabled = true;
        string[] eventType = { "TravelStarted", "Play", "PossibleRub" };
        for (int e = 0; e < eventType.Length; e++)
        {
            existingPresenter.Consume(new CatEvent { type = eventType[e] });
            for (int frame = 0; frame < 30; frame++)
            {
                yield return null;
                // Capturing after the yield lets the presenter advance one frame first.
                for (int mat = 0; mat < 3; mat++)
                {
                    Select(mat);
                    Capture($"Frames/ExistingRootMotion/{"ABC"[mat]}/{e * 30 + frame:D4}", 384);
                }
            }
        }
        existingPresenter.enabled = false;
        // Resets the root transform that the presenter moved.
        cat.localPosition = Vector3.zero;
        cat.localRotation = Quaternion.identity;
        Background(0);
        view.orthographicSize = 0.135f;
        SetView(35f);

        // The baked rest-pose vertices are the baseline; the temporary mesh is destroyed once its
        // vertices are copied.
        Mesh restMesh = new Mesh();
        skin.BakeMesh(restMesh);
        Vector3[] restPoints = restMesh.vertices;
        Destroy(restMesh);
        float maximum = 0f;
        for (int frame = 0; frame < 45; frame++)
        {
            // Needs at least five bones. Bone 4 swings ±3° around local Z over one sine cycle of
            // 45 frames; at frame 11, sin(2π·11/45) ≈ 0.999, giving about 3°.
            int bone = 4;
            skin.bones[bone].localRotation = rest[bone] *
                Quaternion.Euler(0f, 0f, Mathf.Sin(frame * Mathf.PI * 2f / 45f) * 3f);
            // Yielding lets skinning apply the new rotation before the bake.
            yield return null;
            Mesh now = new Mesh();
            skin.BakeMesh(now);
            Vector3[] points = now.vertices;
            // Both bakes come from the same skin, so vertex i matches vertex i. This keeps the
            // largest distance seen over all vertices and frames.
            for (int i = 0; i < points.Length; i++) maximum = Mathf.Max(maximum, (points[i] - restPoints[i]).magnitude);
            Destroy(now);
            for (int mat = 0; mat < 3; mat++)
            {
                Select(mat);
                Capture($"Frames/SkinProbe/{"ABC"[mat]}/{frame:D4}", 384);
            }
        }
        for (int i = 0; i < rest.Length; i++) skin.bones[i].localRotation = rest[i];

        bool unchanged = originalFingerprint == Fingerprint();
        // The JSON is built by hand. The "R" format with the invariant culture keeps '.' as the
        // decimal separator, and the boolean is lowercased to make valid JSON.
        string result = "{\"engine\":\"Unity " + Application.unityVersion + "\",\"device\":\"" +
            SystemInfo.graphicsDeviceName + "\",\"api\":\"" + SystemInfo.graphicsDeviceType +
            "\",\"pipeline\":\"" + (GraphicsSettings.currentRenderPipeline ? "SRP" : "Built-in") +
            "\",\"colorSpace\":\"" + QualitySettings.activeColorSpace +
            "\",\"hdr\":false,\"postExposure\":0,\"sourceMeshUnchanged\":" + unchanged.ToString().ToLower() +
            ",\"meshFingerprint\":\"" + originalFingerprint + "\",\"shapeKeys\":" + skin.sharedMesh.blendShapeCount +
            ",\"skinProbeMaxDisplacementMeters\":" + maximum.ToString("R", CultureInfo.InvariantCulture) +
            ",\"existingActionsScope\":\"Whitebox root motion only; no skeletal action clips exist\"" +
            ",\"captureComplete\":true}";
        File.WriteAllText(Path.Combine(output, "runtime-check.json"), result);
        Debug.Log("TOON_SAMPLE_CAPTURE_COMPLETE " + result);
        // The exit code reports the fingerprint check: 0 if the mesh data matched, 2 if not.
        Application.Quit(unchanged ? 0 : 2);
    }

    void Update()
    {
        // Turntable mode turns the view 25° per second of game time.
        if (!capture && spin) SetView(Time.time * 25f);
    }

    void OnGUI()
    {
        if (capture) return;
        GUILayout.BeginArea(new Rect(15f, 15f, 430f, 210f), GUI.skin.box);
        GUILayout.Label("Unity Built-in / Locked calico / Material sample");
        GUILayout.Label("A: source PBR   B: soft Toon   C: B + fine brown contour");
        GUILayout.BeginHorizontal();
        for (int i = 0; i < 3; i++) if (GUILayout.Button("ABC"[i].ToString())) Select(i);
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        string[] labels = { "Light", "Dark", "Desktop" };
        for (int i = 0; i < 3; i++) if (GUILayout.Button(labels[i])) Background(i);
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        // Fixed-view buttons stop the spin; otherwise Update would overwrite the angle on the next
        // frame.
        if (GUILayout.Button("Front")) { spin = false; SetView(0f); }
        if (GUILayout.Button("45 deg")) { spin = false; SetView(45f); }
        if (GUILayout.Button("Side")) { spin = false; SetView(90f); }
        GUILayout.EndHorizontal();
        spin = GUILayout.Toggle(spin, "Turntable");
        GUILayout.Label("No accepted skeletal clips or Shape Keys in source.");
        GUILayout.EndArea();
    }
}
