/*
 * Drives a cat rig's face on top of its body animation by writing blend-shape weights and bone
 * components every LateUpdate. Bind resolves each library binding to a bone component or blend
 * shape and records its rest value. SetAuthored samples up to three named clips from the library
 * into an authored buffer. ApplyNow copies that buffer, can override eyelid, squint and mouth
 * shapes from a timed blink envelope, a static pose or sleep, writes the result, and then turns
 * the eye bones toward a gaze point. The panel drives these modes through immediate-mode GUI, and
 * the profile supplies blink timing and closure amounts; until Bind succeeds, SetAuthored and
 * ApplyNow return without writing anything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Face layer applied after the authored body clip: eyelids, eye shape, mouth and eye gaze.
/// No model asset is modified.
/// </summary>
[DefaultExecutionOrder(700)]
public sealed class CatProductionFaceController : MonoBehaviour {
    /// <summary>
    /// Authored passes the sampled clip values through, Static holds the amounts from SetStatic,
    /// and Timed plays the profile envelope until Advance reaches its duration.
    /// </summary>
    enum Control { Authored, Static, Timed }
    /// <summary>
    /// A resolved binding: shape is the blend-shape index, or -1 for bone bindings, which have no
    /// skin; axis is the position in "xyzw" of the property's last character.
    /// </summary>
    sealed class Target { public Transform transform; public SkinnedMeshRenderer skin; public int shape = -1; public int axis; public string property, name; }
    /// <summary>
    /// Collects quaternion edits per bone during one ApplyNow, so separate component bindings of
    /// the same bone combine before a single normalized write.
    /// </summary>
    Target[] targets; readonly Dictionary<Transform, Quaternion> rotations = new Dictionary<Transform, Quaternion>();
    /// <summary>
    /// All four arrays run parallel to library.bindings: rest holds bind-time values, authored the
    /// blended clip sample, scratch a second sample used for blending, and values the per-apply
    /// working copy.
    /// </summary>
    float[] rest, authored, scratch, values;
    Control mode = Control.Authored;
    CatProductionFaceProfile profile = new CatProductionFaceProfile();
    float manualLeft, manualRight, squint, mouth;
    Transform actor;
    Transform[] eyes;
    Vector3[] eyeForwards;
    bool gaze;
    Vector3 gazeTarget;
    /// <summary>
    /// True when a renderer with "Upper" in its name has a Blink_L or Blink_R shape; otherwise the
    /// Body renderer supplies the reported closure.
    /// </summary>
    bool separateUpperLids;
    public CatProductionFaceLibrary library;
    public bool automaticClock = true;
    public bool IsBound { get { return rest != null; } }
    public bool IsTimed { get { return mode == Control.Timed; } }
    public bool SleepProtected { get; private set; }
    public float LeftClosure { get; private set; }
    public float RightClosure { get; private set; }
    public float Elapsed { get; private set; }
    /// <summary>
    /// Reports "Sleep" whatever the mode is while sleep is set.
    /// </summary>
    public string Authority { get { return SleepProtected ? "Sleep" : mode.ToString(); } }
    public event Action Changed;

    /// <summary>
    /// Throws on null arguments, on a binding path not found under the rig, or on a missing blend
    /// shape; on success authored equals rest and is applied at once.
    /// </summary>
    public void Bind(GameObject rig, CatProductionFaceLibrary source) {
        if (rig == null || source == null) throw new ArgumentNullException("Face rig/library");
        actor = rig.transform; library = source;
        int count = source.bindings.Length;
        separateUpperLids = false;
        foreach (SkinnedMeshRenderer candidate in rig.GetComponentsInChildren<SkinnedMeshRenderer>())
            if (candidate.name.IndexOf("Upper", StringComparison.Ordinal) >= 0 &&
                (candidate.sharedMesh.GetBlendShapeIndex("Blink_L") >= 0 ||
                 candidate.sharedMesh.GetBlendShapeIndex("Blink_R") >= 0))
                separateUpperLids = true;
        targets = new Target[count]; rest = new float[count]; authored = new float[count]; scratch = new float[count]; values = new float[count];
        List<Transform> eyeList = new List<Transform>();
        List<Vector3> forwardList = new List<Vector3>();
        foreach (Transform candidate in rig.GetComponentsInChildren<Transform>()) {
            if (candidate.name == "Eye_L" || candidate.name == "Eye_R") {
                eyeList.Add(candidate);
                // Stores the rig's right axis in each eye's local space at bind time, so Aim
                // treats that local direction as the eye's forward however the eye turns later.
                forwardList.Add(candidate.InverseTransformDirection(actor.right));
            }
        }
        eyes = eyeList.ToArray();
        eyeForwards = forwardList.ToArray();
        for (int index = 0; index < count; index++) {
            CatProductionFaceLibrary.Binding binding = source.bindings[index];
            Transform found = actor.Find(binding.path);
            if (found == null) throw new InvalidOperationException("Missing face binding " + binding.path);
            // For a property ending in ".z" the axis is 2; blend-shape properties must carry the
            // "blendShape." prefix removed below.
            Target target = new Target { transform = found, property = binding.property, axis = "xyzw".IndexOf(binding.property[binding.property.Length - 1]) };
            if (binding.shape) {
                target.skin = found.GetComponent<SkinnedMeshRenderer>();
                target.name = binding.property.Substring("blendShape.".Length);
                target.shape = target.skin.sharedMesh.GetBlendShapeIndex(target.name);
                if (target.shape < 0) throw new InvalidOperationException("Missing face shape " + target.name);
                // Rest is whatever the rig shows at bind time; in Sample, any binding the clip has
                // no curve for falls back to this value.
                rest[index] = target.skin.GetBlendShapeWeight(target.shape);
            } else if (binding.property.StartsWith("m_LocalPosition", StringComparison.Ordinal)) rest[index] = found.localPosition[target.axis];
            else if (binding.property.StartsWith("m_LocalScale", StringComparison.Ordinal)) rest[index] = found.localScale[target.axis];
            else rest[index] = found.localRotation[target.axis];
            targets[index] = target;
        }
        Array.Copy(rest, authored, count); mode = Control.Authored; ApplyNow();
    }

    /// <summary>
    /// Blends clips into authored without touching the rig; the result shows at the next ApplyNow.
    /// The primary is sampled first, then cross-faded from previous, then overlaid. For example,
    /// primaryWeight 0.25 keeps 75% of previous and 25% of primary.
    /// </summary>
    public void SetAuthored(String primary, double time, String previous, double previousTime,
                            float primaryWeight, String overlay, double overlayTime,
                            float overlayWeight, bool sleep) {
        if (!IsBound) return;
        SleepProtected = sleep;
        AuthoredFaceClip = overlayWeight > 0f ? overlay : primary;
        library.Sample(primary, time, rest, authored);
        if (primaryWeight < 1f && !String.IsNullOrEmpty(previous)) {
            library.Sample(previous, previousTime, rest, scratch);
            for (int i = 0; i < authored.Length; i++)
                authored[i] = Mathf.Lerp(scratch[i], authored[i], primaryWeight);
        }
        if (overlayWeight > 0f && !String.IsNullOrEmpty(overlay)) {
            library.Sample(overlay, overlayTime, rest, scratch);
            for (int i = 0; i < authored.Length; i++)
                authored[i] = Mathf.Lerp(authored[i], scratch[i], overlayWeight);
        }
    }

    public string AuthoredFaceClip { get; private set; } = "";

    public void PlayBlink(CatProductionFaceProfile template) {
        // A null template falls back to Quick, and the sanitized copy means later edits to the
        // caller's profile do not change the blink already playing.
        profile = (template ?? CatProductionFaceProfile.Quick()).Copy(); Elapsed = 0f; mode = Control.Timed; ApplyNow(); if (Changed != null) Changed();
    }
    public void SetStatic(float left, float right, float squintAmount = 0f, float mouthAmount = 0f) {
        manualLeft = CatProductionFaceProfile.Clean01(left); manualRight = CatProductionFaceProfile.Clean01(right);
        squint = CatProductionFaceProfile.Clean01(squintAmount); mouth = CatProductionFaceProfile.Clean01(mouthAmount);
        mode = Control.Static; Elapsed = 0f; ApplyNow(); if (Changed != null) Changed();
    }
    public void RestoreAuthored() { mode = Control.Authored; Elapsed = 0f; squint = mouth = 0f; ApplyNow(); if (Changed != null) Changed(); }
    /// <summary>
    /// Drops sleep and gaze and replaces the sampled clip blend with the bind-time rest values
    /// before returning to Authored.
    /// </summary>
    public void ResetReference() {
        SleepProtected = false;
        gaze = false;
        Array.Copy(rest, authored, rest.Length); RestoreAuthored();
    }
    /// <summary>
    /// Takes effect at the next ApplyNow.
    /// </summary>
    public void SetGaze(bool enabled, Vector3 target) { gaze = enabled; gazeTarget = target; }

    public void Advance(float seconds) {
        if (mode == Control.Timed) {
            Elapsed += Mathf.Max(0f, seconds);
            // The small tolerance ends the blink on the frame that reaches the duration despite
            // float accumulation. On that frame the mode flips to Authored, so ApplyNow writes
            // clip values rather than the envelope. A zero duration ends at the first Advance.
            if (Elapsed >= profile.Duration - 1e-5f) {
                Elapsed = profile.Duration; mode = Control.Authored;
            }
        }
        ApplyNow();
    }

    /// <summary>
    /// With automaticClock off, the timed envelope stays frozen until Advance is called, but the
    /// layer is still reapplied every frame after animation has run.
    /// </summary>
    void LateUpdate() { if (IsBound) { if (automaticClock) Advance(Time.deltaTime); else ApplyNow(); } }

    public void ApplyNow() {
        if (!IsBound) return;
        Array.Copy(authored, values, authored.Length);
        // In plain Authored mode without sleep, every blend shape keeps its sampled clip value and
        // the overrides below are skipped.
        bool auxiliary = mode != Control.Authored || SleepProtected;
        float left = manualLeft, right = manualRight;
        if (mode == Control.Timed) {
            float envelope = profile.Envelope(Elapsed);
            left = profile.leftClosure * envelope; right = profile.rightClosure * envelope;
        }
        // Sleep overrides both the timed and the static amounts.
        if (SleepProtected) { left = right = 1f; }
        else if (mode == Control.Static) {
            // Squint pushes closure toward 0.55: left 0 with squint 1 gives 0.55, left 0.5 with
            // squint 0.5 gives 0.6375, and full closure stays 1.
            left = 1f - (1f - left) * (1f - 0.55f * squint);
            right = 1f - (1f - right) * (1f - 0.55f * squint);
        }
        rotations.Clear(); LeftClosure = RightClosure = 0f;
        for (int i = 0; i < targets.Length; i++) {
            Target target = targets[i]; float value = values[i];
            if (target.skin != null) {
                string shape = target.name;
                // Any shape not ending in "_L", including unsuffixed ones, takes the right amount.
                float requested = shape.EndsWith("_L", StringComparison.Ordinal) ? left : right;
                if (auxiliary) {
                    if (shape.StartsWith("BlinkArc", StringComparison.Ordinal)) {
                        // For "BlinkArc50_L", the digits after the eight-character prefix set the
                        // peak closure 0.50; the weight falls linearly to 0 at ±0.25, so a
                        // requested 0.6 gives 100·(1−0.1/0.25)=60.
                        int arc = Int32.Parse(shape.Substring(8, shape.IndexOf('_') - 8));
                        value = 100f * Mathf.Max(0f, 1f - Mathf.Abs(requested - arc / 100f) / 0.25f);
                    } else if (shape.StartsWith("Blink_", StringComparison.Ordinal)) {
                        // Crease renderers stay at zero until closure passes 0.88 and reach full
                        // at 1.0 along the smoother curve; a requested 0.94 gives 50.
                        float visible = target.skin.name.IndexOf("Crease", StringComparison.Ordinal) >= 0
                            ? Smooth((requested - 0.88f) / 0.12f) : requested;
                        value = 100f * visible;
                    } else if (shape.StartsWith("Squint_", StringComparison.Ordinal)) value = 0f;
                    else if (mode == Control.Static && shape == "MouthOpenSmall") value = 100f * mouth;
                    else if (mode == Control.Static && shape == "MouthClose") value = 0f;
                }
                target.skin.SetBlendShapeWeight(target.shape, value);
                // The reported closure comes from a Blink shape on a renderer named "Upper", or on
                // Body when no separate upper lid exists; it stays 0 when none is bound, and the
                // last match in binding order wins.
                bool upperLid = (target.skin.name.IndexOf("Upper", StringComparison.Ordinal) >= 0) ||
                    (!separateUpperLids && target.skin.name.IndexOf("Body", StringComparison.Ordinal) >= 0);
                if (shape == "Blink_L" && upperLid) LeftClosure = value / 100f;
                if (shape == "Blink_R" && upperLid) RightClosure = value / 100f;
            } else if (target.property.StartsWith("m_LocalPosition", StringComparison.Ordinal)) {
                Vector3 position = target.transform.localPosition; position[target.axis] = value; target.transform.localPosition = position;
            } else if (target.property.StartsWith("m_LocalScale", StringComparison.Ordinal)) {
                Vector3 scale = target.transform.localScale; scale[target.axis] = value; target.transform.localScale = scale;
            } else {
                Quaternion rotation;
                // Starting from the bone's current rotation keeps unbound components at whatever
                // the animation wrote.
                if (!rotations.TryGetValue(target.transform, out rotation)) rotation = target.transform.localRotation;
                rotation[target.axis] = value; rotations[target.transform] = rotation;
            }
        }
        // Components set one by one rarely form a unit quaternion, so each is normalized before it
        // is assigned.
        foreach (KeyValuePair<Transform, Quaternion> item in rotations) item.Key.localRotation = Quaternion.Normalize(item.Value);
        // Runs after the bone writes, so aiming starts from this frame's final eye pose.
        if (gaze) {
            for (int i = 0; i < eyes.Length; i++) Aim(eyes[i], eyeForwards[i]);
        }
    }

    /// <summary>
    /// Smootherstep: flat at both ends, 0.5 at the midpoint.
    /// </summary>
    static float Smooth(float t) {
        t = Mathf.Clamp01(t); return t * t * t * (t * (t * 6f - 15f) + 10f);
    }

    // Turns the eye toward the observed point, keeping its current pose and
    // clamping the yaw and pitch change to a few degrees per eye.
    void Aim(Transform bone, Vector3 forwardLocal) {
        Vector3 desired = (gazeTarget - bone.position).normalized;
        Vector3 forward = bone.TransformDirection(forwardLocal).normalized;
        Vector3 currentYaw = Vector3.ProjectOnPlane(forward, Vector3.up);
        Vector3 desiredYaw = Vector3.ProjectOnPlane(desired, Vector3.up);
        // Returns when the eye or the target direction points straight up or down, where no
        // horizontal heading exists.
        if (currentYaw.sqrMagnitude < 1e-8f || desiredYaw.sqrMagnitude < 1e-8f) return;
        float yaw = Mathf.Clamp(Vector3.SignedAngle(currentYaw, desiredYaw, Vector3.up), -5f, 5f);
        bone.rotation = Quaternion.AngleAxis(yaw, Vector3.up) * bone.rotation;
        forward = bone.TransformDirection(forwardLocal).normalized;
        // The pitch axis is horizontal and at right angles to the turned heading. Both turns act
        // on the bone's present rotation, so on a bone nothing resets, repeated calls keep
        // stepping up to 5 degrees each toward the target.
        Vector3 axis = Vector3.Cross(Vector3.up, Vector3.ProjectOnPlane(forward, Vector3.up).normalized);
        float pitch = Mathf.Clamp(Vector3.SignedAngle(forward, desired, axis), -5f, 5f);
        bone.rotation = Quaternion.AngleAxis(pitch, axis) * bone.rotation;
    }
}

[CreateAssetMenu(menuName = "Cat Desktop/Face Library")]
public sealed class CatProductionFaceLibrary : ScriptableObject {
    [Serializable] public sealed class Binding { public string path, property; public bool shape; }
    [Serializable] public sealed class FaceClip { public string name; public float duration; public bool loop; public AnimationCurve[] curves; }
    public string sourceHash;
    public Binding[] bindings = Array.Empty<Binding>(); public FaceClip[] clips = Array.Empty<FaceClip>();
    public FaceClip Find(string name) { return Array.Find(clips, c => String.Equals(c.name, name, StringComparison.OrdinalIgnoreCase)); }
    /// <summary>
    /// result first receives rest, so an unknown clip name or a null or empty curve leaves rest
    /// values; curves match bindings by index.
    /// </summary>
    public void Sample(string name, double seconds, float[] rest, float[] result) {
        Array.Copy(rest, result, rest.Length);
        FaceClip clip = Find(name); if (clip == null) return;
        // A looping clip of duration 2 sampled at 5.5 s reads 1.5 s; a non-looping clip clamps,
        // holding its last frame past the end.
        float time = clip.loop && clip.duration > 0 ? Mathf.Repeat((float)seconds, clip.duration) : Mathf.Clamp((float)seconds, 0, clip.duration);
        for (int i = 0; i < bindings.Length; i++) if (clip.curves[i] != null && clip.curves[i].length > 0) result[i] = clip.curves[i].Evaluate(time);
    }
}

public sealed class CatProductionFacePanel : MonoBehaviour {
    public CatProductionFaceController controller;
    public CatProductionFaceProfile profile = CatProductionFaceProfile.Quick();
    bool expanded = true, synchronized = true, staticPreview;
    float squint, mouth;
    /// <summary>
    /// Must run inside OnGUI, since GUILayout only works there; draws nothing without a controller.
    /// </summary>
    public void DrawControls() {
        if (controller == null) return;
        expanded = GUILayout.Toggle(expanded, "Face controls / independent layer", GUI.skin.button);
        if (!expanded) return;
        GUILayout.BeginVertical(GUI.skin.box);
        GUILayout.Label("One face template, any body animation");
        synchronized = GUILayout.Toggle(synchronized, "Synchronize left / right");
        float oldLeft = profile.leftClosure, oldRight = profile.rightClosure, oldSquint = squint, oldMouth = mouth;
        profile.leftClosure = Slider("Left closure", profile.leftClosure, 0f, 1f);
        // With sync on, the right slider is disabled and shows the left value, then right is
        // forced to match.
        GUI.enabled = !synchronized; profile.rightClosure = Slider("Right closure", synchronized ? profile.leftClosure : profile.rightClosure, 0f, 1f); GUI.enabled = true;
        if (synchronized) profile.rightClosure = profile.leftClosure;
        profile.closeSeconds = Slider("Close (s)", profile.closeSeconds, 0f, 2f);
        profile.holdSeconds = Slider("Hold (s)", profile.holdSeconds, 0f, 2f);
        profile.openSeconds = Slider("Open (s)", profile.openSeconds, 0f, 2f);
        squint = Slider("Squint", squint, 0f, 1f); mouth = Slider("Small mouth", mouth, 0f, 1f);
        bool hold = GUILayout.Toggle(staticPreview, "Hold live pose (closure / squint / mouth)");
        bool liveChanged = oldLeft != profile.leftClosure || oldRight != profile.rightClosure ||
            oldSquint != squint || oldMouth != mouth;
        // SetStatic runs only when hold switches on or a closure, squint or mouth value changes
        // while held, so the timing sliders do not reapply; RestoreAuthored runs only when hold
        // switches off.
        if (hold && (liveChanged || !staticPreview)) controller.SetStatic(profile.leftClosure, profile.rightClosure, squint, mouth);
        else if (!hold && staticPreview) controller.RestoreAuthored();
        staticPreview = hold;
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Quick")) Preset(CatProductionFaceProfile.Quick());
        if (GUILayout.Button("Slow")) Preset(CatProductionFaceProfile.Slow());
        if (GUILayout.Button("Half")) Preset(CatProductionFaceProfile.Half());
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        // Clearing staticPreview first means the next toggle reads off without calling
        // RestoreAuthored, so the timed playback is not interrupted.
        if (GUILayout.Button("Play face")) { staticPreview = false; controller.PlayBlink(profile); }
        if (GUILayout.Button("Restore authored")) { staticPreview = false; controller.RestoreAuthored(); }
        GUILayout.EndHorizontal();
        GUILayout.Label("Sleep keeps eyes closed. Body playback is independent.");
        GUILayout.EndVertical();
    }
    /// <summary>
    /// The preset replaces the profile, so the sliders show its values from the next draw.
    /// </summary>
    void Preset(CatProductionFaceProfile value) { profile = value; staticPreview = false; controller.PlayBlink(profile); }
    static float Slider(string label, float value, float min, float max) {
        GUILayout.Label(label + "  " + value.ToString("F2")); return GUILayout.HorizontalSlider(value, min, max);
    }
}

[Serializable]
public sealed class CatProductionFaceProfile {
    [Range(0f, 1f)] public float leftClosure = 1f, rightClosure = 1f;
    [Min(0f)] public float closeSeconds = 0.10f, holdSeconds = 0.04f, openSeconds = 0.20f;
    /// <summary>
    /// Quick lasts 0.10+0.04+0.20=0.34 s.
    /// </summary>
    public float Duration { get { return CleanTime(closeSeconds) + CleanTime(holdSeconds) + CleanTime(openSeconds); } }
    /// <summary>
    /// NaN and infinities become 0 instead of being clamped.
    /// </summary>
    public static float Clean01(float value) { return float.IsNaN(value) || float.IsInfinity(value) ? 0f : Mathf.Clamp01(value); }
    public static float CleanTime(float value) { return float.IsNaN(value) || float.IsInfinity(value) ? 0f : Mathf.Clamp(value, 0f, 10f); }
    public CatProductionFaceProfile Copy() {
        return new CatProductionFaceProfile { leftClosure = Clean01(leftClosure), rightClosure = Clean01(rightClosure),
            closeSeconds = CleanTime(closeSeconds), holdSeconds = CleanTime(holdSeconds), openSeconds = CleanTime(openSeconds) };
    }
    /// <summary>
    /// Smoothstep, 3t²−2t³, a gentler ease than the controller's curve.
    /// </summary>
    static float Smooth(float t) { t = Mathf.Clamp01(t); return t * t * (3f - 2f * t); }
    /// <summary>
    /// Rises 0→1 over close, holds 1, falls over open, then stays 0; negative times count as 0.
    /// Quick at 0.05 s gives 0.5; at 0.2 s it is 0.06 s into the fall, giving 1−Smooth(0.3)=0.784.
    /// </summary>
    public float Envelope(float seconds) {
        float close = CleanTime(closeSeconds), hold = CleanTime(holdSeconds), open = CleanTime(openSeconds);
        float t = Mathf.Max(0f, seconds);
        // A zero close time skips the rise, so the envelope starts at full closure.
        if (close > 0f && t < close) return Smooth(t / close);
        t -= close;
        if (t < hold) return 1f;
        t -= hold;
        return open > 0f && t < open ? 1f - Smooth(t / open) : 0f;
    }
    public static CatProductionFaceProfile Quick() { return new CatProductionFaceProfile(); }
    /// <summary>
    /// Slow lasts 0.45+0.18+0.65=1.28 s.
    /// </summary>
    public static CatProductionFaceProfile Slow() { return new CatProductionFaceProfile { closeSeconds = 0.45f, holdSeconds = 0.18f, openSeconds = 0.65f }; }
    public static CatProductionFaceProfile Half() { return new CatProductionFaceProfile { leftClosure = 0.5f, rightClosure = 0.5f, closeSeconds = 0.20f, holdSeconds = 0.30f, openSeconds = 0.35f }; }
}
