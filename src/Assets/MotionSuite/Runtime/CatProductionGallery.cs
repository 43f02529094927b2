using System;
using System.IO;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

// The production root: the actor from the imported prefab, the view, clip browsing and, when autonomous, the Core-driven presenter.
[DefaultExecutionOrder(-100)]
public sealed class CatProductionGallery : MonoBehaviour
{
    public CatProductionAssets assets;
    public Transform motionRoot;
    public Camera view;
    public Material[] variants;
    public bool showControls = true, autonomous = true;
    public GameObject actor;
    public Animator Animator { get; private set; }
    public CatProductionFaceController FaceController { get; private set; }
    static readonly Color[] Backgrounds = { new Color(.95f, .93f, .88f), new Color(.09f, .12f, .16f), new Color(.25f, .37f, .43f) };
    PlayableGraph graph;
    AnimationPlayableOutput output;
    AnimationClipPlayable playable;
    bool playing = true;
    int clipIndex;
    CatProductionPresenter presenter;
    CatProductionFacePanel facePanel;

    public static string Argument(string key, string fallback) => CatProductionLauncher.StringArgument(key, fallback);

    // Root travel of the locomotion clips: 50 mm/s, eased in over WalkStart (0.4 s) and out over WalkStop (0.6 s).
    public static float LocomotionDisplacement(string clip, float seconds)
    {
        // x is normalised time: seconds over .4 for WalkStart, .6 for WalkStop and 1.2 otherwise.
        // It is clamped to 0..1, so times past the end hold the final value.
        float x = Mathf.Clamp01(seconds / (clip == "WalkStart" ? .4f : clip == "WalkStop" ? .6f : 1.2f));
        // The endpoint slopes give 50 mm/s. WalkStart ends at .02 per unit x over .4 s, WalkStop
        // starts at .03 over .6 s, and WalkLoop covers .06 m in 1.2 s. WalkStart travels .01 m in
        // total and WalkStop .015 m. Other clips return 0.
        return clip == "WalkStart" ? .02f * (x * x * x - x * x * x * x / 2) : clip == "WalkStop" ? .03f * (x - x * x * x + x * x * x * x / 2) : clip == "WalkLoop" ? .06f * x : 0f;
    }

    // Root yaw of the 45 degree turn clips (0.8 s) with a quintic ease.
    public static float TurnYaw(string clip, float seconds)
    {
        // 6x^5 - 15x^4 + 10x^3 has zero velocity and acceleration at both ends. Halfway, at .4 s,
        // it gives .5, which is 22.5 degrees.
        float x = Mathf.Clamp01(seconds / .8f), eased = x * x * x * (x * (6 * x - 15) + 10);
        // The ordinal prefix test means any clip named TurnLeft… turns negative and TurnRight…
        // turns positive. All others return 0.
        return clip.StartsWith("TurnLeft", StringComparison.Ordinal) ? -45f * eased : clip.StartsWith("TurnRight", StringComparison.Ordinal) ? 45f * eased : 0f;
    }

    void Start()
    {
        // The actor exists only from Start on, and SetView and SetVariant read it.
        actor = Instantiate(assets.prefab, motionRoot); actor.name = assets.prefab.name;
        Animator = actor.GetComponent<Animator>();
        // FaceController stays null without a face library, and the face panel then receives null
        // as well.
        if (assets.faceLibrary) { FaceController = actor.AddComponent<CatProductionFaceController>(); FaceController.Bind(actor, assets.faceLibrary); }
        presenter = GetComponent<CatProductionPresenter>(); facePanel = GetComponent<CatProductionFacePanel>();
        if (facePanel) facePanel.controller = FaceController;
        SetBackground(0); SetView(0);
    }

    void Update()
    {
        // This is re-applied every frame, so the GUI toggle takes effect on the next Update.
        if (presenter) presenter.enabled = autonomous;
        // Going autonomous destroys the gallery graph so that the presenter alone drives the
        // Animator. Play creates a new graph.
        if (autonomous && graph.IsValid()) graph.Destroy();
        // The graph is in Manual mode, so it advances only here. Pausing skips Evaluate and
        // freezes the pose.
        if (graph.IsValid() && playing) graph.Evaluate(Time.deltaTime);
    }

    /// <summary>
    /// Runs after animation, so the face follows the gallery clip whenever the gallery owns the
    /// actor.
    /// </summary>
    void LateUpdate() { if (!autonomous) Author(); }

    void Author() { if (FaceController && playable.IsValid()) FaceController.SetAuthored(playable.GetAnimationClip().name, playable.GetTime(), null, 0, 1, null, 0, 0, false); }

    // Takes the actor from the Core and shows one clip at a time.
    public void Play(string clip, float time, float fade)
    {
        int index = assets.FindClip(clip);
        // Throws before any state changes, so an unknown name leaves the current clip in place.
        if (index < 0) throw new ArgumentException("Unknown clip " + clip);
        autonomous = false; clipIndex = index;
        if (!graph.IsValid())
        {
            // The graph is created lazily in Manual update mode, so it advances only through
            // Update and SetTime.
            graph = PlayableGraph.Create("CatProductionGallery"); graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            output = AnimationPlayableOutput.Create(graph, "Gallery", Animator); graph.Play();
        }
        // Only one clip playable is kept. The previous one is destroyed before its replacement is
        // connected.
        if (playable.IsValid()) graph.DestroyPlayable(playable);
        playable = AnimationClipPlayable.Create(graph, assets.clips[index]);
        output.SetSourcePlayable(playable);
        SetTime(time);
    }

    public void SetPlaying(bool value) { playing = value; }

    public void SetTime(float seconds)
    {
        if (!playable.IsValid()) return;
        // Evaluate(0) applies the pose at this time without advancing, even while paused.
        playable.SetTime(seconds); graph.Evaluate(0);
        // The face is applied at once instead of waiting for LateUpdate, so a capture made
        // straight after this sees it.
        Author(); if (FaceController) FaceController.ApplyNow();
    }

    public void SetVariant(int index) { foreach (SkinnedMeshRenderer skin in CatProductionAssets.OrderedSkins(actor)) skin.sharedMaterial = variants[index]; }

    public void SetBackground(int index) { view.backgroundColor = Backgrounds[index]; }

    /// <summary>
    /// The angle is in degrees around a point .1 m above the actor, at a radius of .6 m. 0 puts the
    /// camera on +x, 90 on +z and 180 on -x.
    /// </summary>
    public void SetView(float angle)
    {
        Vector3 target = actor.transform.position + Vector3.up * .1f; float radians = angle * Mathf.Deg2Rad;
        view.transform.position = target + new Vector3(Mathf.Cos(radians) * .6f, .04f, Mathf.Sin(radians) * .6f);
        view.transform.LookAt(target);
    }

    /// <summary>
    /// FaceController exists only when a face library was set at Start.
    /// </summary>
    public void SetReferenceExpression() { ReleaseAnimationOwnership(); FaceController.ResetReference(); }

    // Neither the gallery nor the presenter writes the Animator any more, so a validation graph owns it.
    public void ReleaseAnimationOwnership() { autonomous = false; if (graph.IsValid()) graph.Destroy(); }

    public void Capture(string path, int size)
    {
        // Temporary target with 24-bit depth and 4x MSAA. The previously active texture is kept so
        // it can be restored.
        RenderTexture target = RenderTexture.GetTemporary(size, size, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default, 4), prior = RenderTexture.active;
        // ReadPixels reads from RenderTexture.active, so active must point at the target first.
        view.targetTexture = target; view.Render(); RenderTexture.active = target;
        Texture2D image = new Texture2D(size, size, TextureFormat.RGB24, false);
        image.ReadPixels(new Rect(0f, 0f, size, size), 0, 0); image.Apply();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllBytes(path, image.EncodeToPNG());
        // The camera is detached and the prior active texture restored before the temporary
        // texture is released.
        Destroy(image); view.targetTexture = null; RenderTexture.active = prior; RenderTexture.ReleaseTemporary(target);
    }

    void OnGUI()
    {
        if (!showControls) return;
        GUILayout.BeginArea(new Rect(15f, 15f, 360f, 690f), GUI.skin.box);
        autonomous = GUILayout.Toggle(autonomous, "Autonomous (Core)");
        GUILayout.Label(autonomous && presenter ? presenter.CurrentGoal + " / " + presenter.CurrentClip + " " + presenter.RubCaption : assets.clips[clipIndex].name);
        GUILayout.BeginHorizontal();
        // Adding Length before subtracting keeps the modulo non-negative: index 0 of 5 clips wraps
        // to 4.
        if (GUILayout.Button("Previous clip")) Play(assets.clips[(clipIndex + assets.clips.Length - 1) % assets.clips.Length].name, 0, 0);
        if (GUILayout.Button("Next clip")) Play(assets.clips[(clipIndex + 1) % assets.clips.Length].name, 0, 0);
        if (GUILayout.Button(playing ? "Pause" : "Play")) SetPlaying(!playing);
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        for (int i = 0; i < 3; i++) if (GUILayout.Button("ABC"[i].ToString())) SetVariant(i);
        string[] backgrounds = { "Light", "Dark", "Desktop" };
        for (int i = 0; i < 3; i++) if (GUILayout.Button(backgrounds[i])) SetBackground(i);
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        string[] views = { "Front", "45 deg", "Side", "Back" };
        // The last button jumps to 180 instead of continuing to 135.
        for (int i = 0; i < 4; i++) if (GUILayout.Button(views[i])) SetView(i < 3 ? i * 45 : 180);
        GUILayout.EndHorizontal();
        if (facePanel) facePanel.DrawControls();
        GUILayout.EndArea();
    }
}
