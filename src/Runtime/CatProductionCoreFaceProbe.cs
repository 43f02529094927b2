/*
 * Checks that facial channels on a live cat actor match the authored source clips, both during
 * idle micro animations and during Wake. Begin builds a hidden copy of the prefab driven by its
 * own manually evaluated PlayableGraph, reads private presenter playables through reflection, and
 * subscribes Observe to the client's frames to collect this generation's events. Run is a
 * coroutine that runs one idle case and then two sleep-to-wake cases. At end of frame it compares
 * every blend shape weight and the Eye (and, while waking, Ear_) transforms against the raw copy
 * sampled at the same clock. Failures go into a list, each prefixed with its case name, and the
 * JSON report is rewritten as results arrive; callers run Begin, then Run, then Finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

public sealed class CatProductionCoreFaceOwnershipProbe : MonoBehaviour
{
    /// <summary>
    /// Private presenter fields read only through reflection; any name the presenter lacks gives
    /// null here, which Begin rejects only after the raw reference has been built.
    /// </summary>
    readonly FieldInfo reactionField = typeof(CatProductionPresenter).GetField("reaction", BindingFlags.Instance | BindingFlags.NonPublic);
    readonly FieldInfo microField = typeof(CatProductionPresenter).GetField("micro", BindingFlags.Instance | BindingFlags.NonPublic);
    readonly FieldInfo mixerField = typeof(CatProductionPresenter).GetField("layerMixer", BindingFlags.Instance | BindingFlags.NonPublic);
    readonly FieldInfo bodyMixerField = typeof(CatProductionPresenter).GetField("bodyMixer", BindingFlags.Instance | BindingFlags.NonPublic);
    readonly FieldInfo activeField = typeof(CatProductionPresenter).GetField("active", BindingFlags.Instance | BindingFlags.NonPublic);
    CatProductionCoreClient client;
    CatProductionGallery gallery;
    SkinnedMeshRenderer[] skins, rawSkins;
    readonly List<string> failures = new List<string>(), cases = new List<string>();
    readonly List<CatEvent> events = new List<CatEvent>();
    /// <summary>
    /// Event keys are "generation:eventId", so an event repeated across several envelopes is
    /// recorded once.
    /// </summary>
    readonly HashSet<string> eventIds = new HashSet<string>(), microNames = new HashSet<string>();
    readonly List<WakeResult> wakes = new List<WakeResult>();
    GameObject rawActor;
    /// <summary>
    /// rawName holds the name of the clip bound to rawClip, so SampleRaw rebuilds the playable only
    /// when the source clip changes.
    /// </summary>
    PlayableGraph rawGraph; AnimationClipPlayable rawClip; string rawName = "";
    string directory;
    /// <summary>
    /// expectedGeneration is set by Reset to one past the current generation, and Observe ignores
    /// envelopes from any other generation.
    /// </summary>
    int expectedGeneration, wakeId, petId, wakePoseCount;
    float wakeWall;
    Report report = new Report();
    bool finished;
    /// <summary>
    /// Returns a copy, so callers cannot change the case list.
    /// </summary>
    public string[] Cases => cases.ToArray();

    /// <summary>
    /// Any exception during setup is stored as a SETUP failure, which makes Run exit at once;
    /// Observe is subscribed only as the last step, after every check has passed.
    /// </summary>
    public void Begin(CatProductionCoreClient core, string output)
    {
        client = core; gallery = FindFirstObjectByType<CatProductionGallery>();
        directory = Path.Combine(output, "FaceOwnership"); Directory.CreateDirectory(directory);
        // This description is replaced further down when an independent face writer is bound.
        report.method = "Unmodified real 1x Core. Idle micro is observed at actual EndOfFrame without touching or controlling its independent presentation RNG. Actual shape/Eye channels are compared to a separate hidden raw Body graph at the measured Body clock. Natural and authorized-pet Wake are sampled at the actually elapsed WakeUp .20/.45/.70 clocks, never reseeking the live graph; permitted Eye/Ear and shapes are compared to raw WakeUp at that same clock. Body remains solely responsible for head/neck/pelvis/feet. Original live contact/transition gates remain active.";
        report.not_assessed = new[] { "Human appearance, naturalness and cuteness.", "Global self intersections and full triangle collisions.", "Clean performance: diagnostic sampling/captures add cost.", "Unobserved micro overlap or wake clocks are not certified." };
        try
        {
            if (!client || !client.presenter || !gallery || !gallery.assets) throw new InvalidOperationException("Actual actor/assets/client required");
            report.independentFaceWriter = client.presenter.FaceController != null && client.presenter.FaceController.IsBound;
            // When the assets carry a separate face library, a bound FaceController is required,
            // because nothing else would write those channels.
            if (gallery.assets.faceLibrary != null && !report.independentFaceWriter)
                throw new InvalidOperationException("Split face assets have no active independent writer");
            if (report.independentFaceWriter)
                report.method = "Independent FaceController is the facial writer after BodyOnly graph evaluation. Actual face weights and eye/tongue transforms are compared at EndOfFrame to immutable original source clips at the observed body/reaction clocks. Micro clips must not replace these face channels. Sleep context owns closure until a real Core Wake, then original WakeUp facial channels must reconstruct at .20/.45/.70 s. Original live body/contact/transition gates remain active.";
            report.sourceHash = gallery.assets.sourceSha256;
            // Hashes the assembly file that contains this probe and stores it as lowercase hex
            // with the dashes removed.
            using (var sha = SHA256.Create())
            using (var read = File.OpenRead(typeof(CatProductionCoreFaceOwnershipProbe).Assembly.Location))
                report.assemblySha256 = BitConverter.ToString(sha.ComputeHash(read)).Replace("-", "").ToLowerInvariant();
            skins = CatProductionAssets.OrderedSkins(client.presenter.actor);
            // The reference copy is placed 20 units below the origin, and its renderers are
            // disabled below so it never appears in captures.
            rawActor = Instantiate(gallery.assets.prefab);
            rawActor.name = "HiddenFaceOwnershipRawReference";
            rawActor.transform.position = Vector3.down * 20;
            rawSkins = CatProductionAssets.OrderedSkins(rawActor);
            // Capture pairs skins[s] with rawSkins[s] by index, so both lists must have the same
            // length and order.
            if (skins.Length != rawSkins.Length) throw new InvalidOperationException("Skin ordering mismatch");
            foreach (var skin in rawSkins) skin.enabled = false;
            // AlwaysAnimate keeps the hidden copy evaluating although its renderers are off, and
            // turning off root motion keeps its transforms comparable to the live actor's.
            var animator = rawActor.GetComponent<Animator>(); animator.applyRootMotion = false; animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            rawGraph = PlayableGraph.Create("FaceOwnershipIndependentRawReference");
            // In Manual mode the reference graph moves only when SampleRaw calls Evaluate, so it
            // never drifts with game time.
            rawGraph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            AnimationPlayableOutput.Create(rawGraph, "ReferenceOnly", animator); rawGraph.Play();
            if (reactionField == null || microField == null || mixerField == null || bodyMixerField == null || activeField == null) throw new InvalidOperationException("Read-only graph access unavailable");
            client.OnFrame += Observe;
        }
        catch (Exception e) { Fail("SETUP:" + e.Message); }
    }
    void Observe(CatProductionCoreEnvelope envelope)
    {
        if (envelope.generation != expectedGeneration) return;
        foreach (var e in envelope.frame.events ?? Array.Empty<CatEvent>())
        {
            if (!eventIds.Add(envelope.generation + ":" + e.eventId)) continue;
            events.Add(e);
            // The wall time and the verified pose-transition count at Wake are stored; Run
            // measures its 1.5 s stand deadline from this time and requires a transition beyond
            // this count.
            if (e.type == "Wake") { wakeId = e.eventId; wakeWall = Time.realtimeSinceStartup; wakePoseCount = client.presenter.VerifiedBodyPoseTransitions; }
            if (e.type == "PlayerPet") petId = e.eventId;
        }
    }
    IEnumerator Reset(string name)
    {
        // Events and ids are cleared before the reset request so a Wake from the previous case
        // cannot satisfy the next one.
        int old = client.Generation; expectedGeneration = old + 1; events.Clear(); wakeId = petId = 0;
        client.ResetCase(name);
        float deadline = Time.realtimeSinceStartup + 20;
        while (Time.realtimeSinceStartup < deadline && (client.Generation <= old || client.scenario != name || client.Frame == null || client.Frame.currentPhase != "Interact")) yield return null;
        if (client.Generation <= old || client.scenario != name || client.Frame == null || client.Frame.currentPhase != "Interact") Fail(name + ": actual reset/Interact acknowledgement timeout");
    }
    public IEnumerator Run()
    {
        // A setup failure leaves nothing valid to observe, so the whole run is skipped.
        if (failures.Count > 0) yield break;
        yield return Reset("pet");
        cases.Add("idle-micro-face-ownership");
        // The idle case samples for 36 s of real time with no control over when micro clips fire.
        float until = Time.realtimeSinceStartup + 36;
        while (Time.realtimeSinceStartup < until)
        {
            // Waiting for EndOfFrame means the animation graph and the face writer have already
            // written this frame before it is read.
            yield return new WaitForEndOfFrame();
            // Layer 2 of the layer mixer carries the micro playable; frames where it is invalid or
            // weighted at .001 or less are skipped.
            if (!ReadLocal(microField, 2, out var local, out float weight) || weight <= .001f) continue;
            var hold = client.presenter.CurrentClip;
            var bodyMixer = (AnimationMixerPlayable)bodyMixerField.GetValue(client.presenter); int active = (int)activeField.GetValue(client.presenter);
            // Counts a frame only when the body holds an idle clip and its active mixer input is
            // at least .999, so no body transition distorts the comparison.
            if ((hold != "IdleStand" && hold != "IdleSit" && hold != "IdleLie") || bodyMixer.GetInputWeight(active) < .999f) continue;
            report.micro.actualMicroFrames++; microNames.Add(local.GetAnimationClip().name);
            var sample = Capture("idle-micro-face-ownership", local, weight, -1, false);
            report.micro.maximumShapeError = Mathf.Max(report.micro.maximumShapeError, sample.maximumShapeError); report.micro.maximumEyePositionErrorMeters = Mathf.Max(report.micro.maximumEyePositionErrorMeters, sample.maximumEyePositionErrorMeters);
            // A frame is positive when the raw reference drives any shape whose name contains
            // blink or squint (case-insensitive) above .001; this proves the comparison covered
            // frames where the body clip itself closes the eyes.
            bool positive = false; foreach (var shape in sample.shapes ?? Array.Empty<Shape>()) if ((shape.name.IndexOf("blink", StringComparison.OrdinalIgnoreCase) >= 0 || shape.name.IndexOf("squint", StringComparison.OrdinalIgnoreCase) >= 0) && shape.rawBodyOrWake > .001f) positive = true;
            if (positive) { report.micro.bodyBlinkPositiveFrames++; if (report.micro.positiveBlinkExample == null) { report.micro.positiveBlinkExample = sample; SaveImage(sample, "micro-positive-blink"); } }
            // Any error above a Report tolerance fails the case; with the shape tolerance of .001,
            // a live weight of 50.000 against a raw 50.002 fails.
            if (sample.maximumShapeError > report.shapeToleranceWeightPoints || sample.maximumEyePositionErrorMeters > report.eyePositionToleranceMeters || sample.maximumEyeRotationErrorRadians > report.eyeRotationToleranceRadians || sample.maximumEyeScaleError > report.eyeScaleTolerance)
            {
                Fail("idle-micro-face-ownership: local micro changed the authored face writer output");
                // Only the first mismatch is kept with an image, and the report is written at once
                // so the evidence survives a later abort.
                if (report.micro.firstMismatch == null) { report.micro.firstMismatch = sample; SaveImage(sample, "micro-first-mismatch"); Write(); }
            }
        }
        report.micro.actualMicroClips = microNames.ToArray();
        // The case also fails when no micro frame, or no positive blink frame, was ever seen.
        if (report.micro.actualMicroFrames == 0 || report.micro.bodyBlinkPositiveFrames == 0) Fail("idle-micro-face-ownership: actual active micro/positive Body blink overlap not observed");
        report.micro.status = CaseFailed("idle-micro-face-ownership") ? "FAIL" : "TECH_PASS_OBSERVED_MICRO_FACE_OWNERSHIP";
        Write();

        foreach (var name in new[] { "sleep-exit", "sleep-pet" })
        {
            // The result is added before any check, so cases that fail early still appear in the
            // report with their generation.
            yield return Reset(name); var item = new WakeResult { scenario = name, generation = client.Generation }; wakes.Add(item); cases.Add(name + "-wake-layers");
            float readyDeadline = Time.realtimeSinceStartup + 10; while (Time.realtimeSinceStartup < readyDeadline && client.presenter.CurrentClip != "IdleLie") yield return null;
            if (client.presenter.CurrentClip != "IdleLie") { Fail(name + ": real sleeping pose not reached"); item.status = "FAIL"; Write(); continue; }
            // Up to 35 pets are sent; each must be acknowledged within 5 s by a PlayerPet id
            // larger than the last, or by a Wake, otherwise the loop stops with a failure.
            if (name == "sleep-pet")
                for (int touch = 0; touch < 35 && wakeId == 0; touch++)
                {
                    int oldPet = petId; client.Pet(); item.touches++; float ack = Time.realtimeSinceStartup + 5;
                    while (Time.realtimeSinceStartup < ack && petId <= oldPet && wakeId == 0) yield return null;
                    if (petId <= oldPet && wakeId == 0) { Fail(name + ": actual pet acknowledgement timeout"); break; }
                    // The .4 s pause spaces out touches while the sleeping cat has not yet woken.
                    if (wakeId == 0) yield return new WaitForSecondsRealtime(.4f);
                }
            // Covers the natural wake in sleep-exit and any delay after the last pet, with up to
            // 15 s more.
            float wakeDeadline = Time.realtimeSinceStartup + 15; while (Time.realtimeSinceStartup < wakeDeadline && wakeId == 0) yield return null;
            if (wakeId == 0) { Fail(name + ": actual Core Wake not observed"); item.status = "FAIL"; Write(); continue; }
            // The petted wake also needs a GoalInterrupted event within this generation.
            if (name == "sleep-pet" && !events.Exists(e => e.type == "GoalInterrupted")) Fail(name + ": authorized interruption event absent");
            var samples = new List<Sample>();
            // WakeUp local-clock targets in seconds, each sampled once as the live clip passes it
            // without ever seeking it.
            foreach (float target in new[] { .20f, .45f, .70f })
            {
                float deadline = Time.realtimeSinceStartup + 2;
                while (Time.realtimeSinceStartup < deadline && ReadLocal(reactionField, 1, out var pending, out float ignored) && pending.GetAnimationClip().name == "WakeUp" && pending.GetTime() < target) yield return null;
                yield return new WaitForEndOfFrame();
                if (!ReadLocal(reactionField, 1, out var local, out float weight) || local.GetAnimationClip().name != "WakeUp") { Fail(name + ": actual WakeUp layer unavailable at " + target); continue; }
                var sample = Capture(name, local, weight, target, true); samples.Add(sample);
                // The accepted window runs from .001 before to .120 after the target, so for .45
                // any local time from .449 to .57 passes.
                if (sample.actualLocalTime < target - .001f || sample.actualLocalTime > target + .120f) Fail(name + ": actual Wake clock missed " + target + " at " + sample.actualLocalTime);
                if (weight < .999f) Fail(name + ": actual Wake peak weight below full override " + weight);
                if (sample.maximumShapeError > report.shapeToleranceWeightPoints || sample.maximumEyePositionErrorMeters > report.eyePositionToleranceMeters || sample.maximumEyeRotationErrorRadians > report.eyeRotationToleranceRadians || sample.maximumEyeScaleError > report.eyeScaleTolerance) Fail(name + ": actual Eye/Ear/shape Wake clock mismatch");
                // The Wake mask must not enable the pelvis-to-head chain, because Body alone
                // drives those transforms.
                foreach (string path in sample.maskPaths) if (path == "ON RIG_Cat/Pelvis" || path == "ON RIG_Cat/Pelvis/Spine" || path == "ON RIG_Cat/Pelvis/Spine/Chest" || path == "ON RIG_Cat/Pelvis/Spine/Chest/Neck" || path == "ON RIG_Cat/Pelvis/Spine/Chest/Neck/Head") Fail(name + ": Wake enabled a Body-owned transform " + path);
                // The samples array is refreshed after each clock, so a partial result is written
                // even if a later clock fails.
                SaveImage(sample, name + "-wake-" + target.ToString("F2", CultureInfo.InvariantCulture)); item.samples = samples.ToArray(); Write();
            }
            // The deadline counts from the Wake event's wall time, not from now, and the do-loop
            // reads at least one end-of-frame state.
            float finalDeadline = wakeWall + 1.5f;
            // Waits for IdleStand and for a verified pose transition newer than the count stored
            // at Wake.
            do { yield return new WaitForEndOfFrame(); } while (Time.realtimeSinceStartup <= finalDeadline && (client.presenter.CurrentClip != "IdleStand" || client.presenter.VerifiedBodyPoseTransitions <= wakePoseCount));
            item.actualFinalStandWallSeconds = Time.realtimeSinceStartup - wakeWall;
            item.verifiedPoseCountBeforeWake = wakePoseCount;
            item.verifiedPoseCountAfterWake = client.presenter.VerifiedBodyPoseTransitions;
            item.maximumSettledBodyErrorMeters = client.presenter.MaximumSettledBodyErrorMeters;
            item.maximumCompletedTransitionSeconds = client.presenter.MaximumCompletedTransitionSeconds;
            if (client.presenter.CurrentClip != "IdleStand" || item.actualFinalStandWallSeconds > 1.5f) Fail(name + ": real final stand exceeded 1.5s Wake deadline");
            if (item.verifiedPoseCountAfterWake <= item.verifiedPoseCountBeforeWake ||
                item.maximumSettledBodyErrorMeters > .001f ||
                item.maximumCompletedTransitionSeconds > 1.5f)
                Fail(name + ": actual final Body mesh/blend was not verified within original gates");
            item.samples = samples.ToArray();
            // A clock skipped by continue leaves fewer than three samples, which fails the case.
            if (samples.Count != 3) Fail(name + ": missing three actual Wake clocks");
            item.status = CaseFailed(name) ? "FAIL" : "TECH_PASS_OBSERVED_WAKE_EYE_EAR_SHAPE_CHANNELS";
            Write();
        }
    }
    /// <summary>
    /// Builds the sample metadata, then poses the raw copy at the matching clock: the WakeUp clip
    /// at its local time while waking, otherwise the current body clip at the body clock. Any error
    /// fails the case but still returns the sample marked FAIL; MEASURED_NOT_ACCEPTED only means
    /// measured, and the caller decides acceptance.
    /// </summary>
    Sample Capture(string name, AnimationClipPlayable local, float weight, float target, bool waking)
    {
        var p = client.presenter;
        var sample = new Sample {
            scenario = name, bodyClip = p.CurrentClip, localClip = local.GetAnimationClip().name, phase = client.Frame.currentPhase, goal = client.Frame.currentGoal,
            generation = client.Generation, eventId = client.Cursor, wakeEventId = wakeId, frame = Time.frameCount, wallSeconds = Time.realtimeSinceStartup, coreSeconds = client.Frame.time,
            actualLocalTime = (float)local.GetTime(), bodyTime = (float)p.CurrentClipTime, targetTime = target, weight = weight, animationState = p.DebugAnimationState(), maskPaths = p.DebugReactionMaskPaths(), events = events.ToArray()
        };
        try
        {
            // The source clip is matched by name among the gallery's clips, and null entries are
            // skipped.
            var source = Array.Find(gallery.assets.clips, c => c && c.name == (waking ? local.GetAnimationClip().name : p.CurrentClip)); if (!source) throw new InvalidOperationException("Actual source clip unavailable");
            SampleRaw(source, waking ? sample.actualLocalTime : sample.bodyTime);
            var shapes = new List<Shape>();
            // Shape indices are compared one to one, which relies on each paired skin sharing the
            // same mesh layout.
            for (int s = 0; s < skins.Length; s++) for (int i = 0; i < skins[s].sharedMesh.blendShapeCount; i++)
            {
                float actual = skins[s].GetBlendShapeWeight(i), raw = rawSkins[s].GetBlendShapeWeight(i), e = Mathf.Abs(actual - raw);
                if (float.IsNaN(actual) || float.IsInfinity(actual) || float.IsNaN(raw) || float.IsInfinity(raw)) throw new InvalidOperationException("Nonfinite actual/raw shape");
                shapes.Add(new Shape { path = PathOf(skins[s].transform, p.actor.transform), name = skins[s].sharedMesh.GetBlendShapeName(i), actual = actual, rawBodyOrWake = raw, error = e });
                sample.maximumShapeError = Mathf.Max(sample.maximumShapeError, e);
            }
            sample.shapes = shapes.ToArray();
            var bones = new List<Bone>();
            foreach (var tf in p.actor.GetComponentsInChildren<Transform>())
            {
                // Keeps transforms whose name starts with Eye, and those starting with Ear_ only
                // while waking.
                if (!tf.name.StartsWith("Eye", StringComparison.Ordinal) && (!waking || !tf.name.StartsWith("Ear_", StringComparison.Ordinal))) continue;
                // The path excludes the actor root, so Transform.Find on the raw root resolves the
                // same relative node.
                string path = PathOf(tf, p.actor.transform); var raw = rawActor.transform.Find(path); if (raw == null) throw new InvalidOperationException("Raw path missing " + path);
                // Quaternion.Angle returns degrees, converted here to radians to match the
                // tolerance; scale error is the distance between the two scale vectors.
                var bone = new Bone { path = path, actual = tf.localPosition, raw = raw.localPosition, positionErrorMeters = Vector3.Distance(tf.localPosition, raw.localPosition), rotationErrorRadians = Quaternion.Angle(tf.localRotation, raw.localRotation) * Mathf.Deg2Rad, scaleError = Vector3.Distance(tf.localScale, raw.localScale) };
                if (!Finite(bone.actual) || !Finite(bone.raw)) throw new InvalidOperationException("Nonfinite actual/raw eye");
                bones.Add(bone); sample.maximumEyePositionErrorMeters = Mathf.Max(sample.maximumEyePositionErrorMeters, bone.positionErrorMeters); sample.maximumEyeRotationErrorRadians = Mathf.Max(sample.maximumEyeRotationErrorRadians, bone.rotationErrorRadians); sample.maximumEyeScaleError = Mathf.Max(sample.maximumEyeScaleError, bone.scaleError);
            }
            // Fewer than two matched transforms means the Eye paths were not found, so the sample
            // is treated as an error.
            if (bones.Count < 2) throw new InvalidOperationException("Actual Eye paths missing"); sample.eyesAndEars = bones.ToArray(); sample.status = "MEASURED_NOT_ACCEPTED";
        }
        catch (Exception e) { Fail(name + ": actual sample error " + e.Message); sample.status = "FAIL"; }
        return sample;
    }
    /// <summary>
    /// Returns false when either the layer playable or the layer mixer is invalid; otherwise weight
    /// is that mixer input's weight (1 for reaction, 2 for micro).
    /// </summary>
    bool ReadLocal(FieldInfo field, int layer, out AnimationClipPlayable playable, out float weight)
    {
        weight = 0f;
        playable = (AnimationClipPlayable)field.GetValue(client.presenter); var mixer = (AnimationLayerMixerPlayable)mixerField.GetValue(client.presenter);
        if (!playable.IsValid() || !mixer.IsValid()) return false; weight = mixer.GetInputWeight(layer); return true;
    }
    void SampleRaw(AnimationClip source, float time)
    {
        if (rawName != source.name)
        {
            // The old playable is detached from the output before it is destroyed, so the output
            // never points at a destroyed playable.
            if (rawClip.IsValid()) { rawGraph.GetOutput(0).SetSourcePlayable(Playable.Null); rawGraph.DestroyPlayable(rawClip); }
            rawClip = AnimationClipPlayable.Create(rawGraph, source); rawClip.SetApplyFootIK(false); rawClip.SetApplyPlayableIK(false);
            // Speed 0 and infinite duration keep the clip at exactly the time SetTime gives it.
            rawClip.SetSpeed(0); rawClip.SetDuration(double.PositiveInfinity); rawGraph.GetOutput(0).SetSourcePlayable(rawClip); rawName = source.name;
        }
        // Evaluate(0) applies the pose at that time without advancing it, so the raw weights and
        // transforms are current when Capture reads them.
        rawClip.SetTime(time); rawGraph.Evaluate(0);
    }
    /// <summary>
    /// The current frame count is added to the file name, and the path is stored on the sample
    /// before the gallery writes the image.
    /// </summary>
    void SaveImage(Sample sample, string name) { sample.image = Path.Combine(directory, name + "_frame" + Time.frameCount + ".png"); gallery.Capture(sample.image, 768); }
    /// <summary>
    /// Walks parents up to but not including root; Head under Neck under root gives "Neck/Head",
    /// and a node outside root yields a path up to the scene top.
    /// </summary>
    static string PathOf(Transform node, Transform root) { string path = node.name; while (node.parent && node.parent != root) { node = node.parent; path = node.name + "/" + path; } return path; }
    static bool Finite(Vector3 v) { return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z); }
    /// <summary>
    /// Serializable so JsonUtility can write these nested types into the report.
    /// </summary>
    [Serializable] sealed class Shape { public string path, name; public float actual, rawBodyOrWake, error; }
    [Serializable] sealed class Bone { public string path; public Vector3 actual, raw; public float positionErrorMeters, rotationErrorRadians, scaleError; }
    [Serializable] sealed class Sample { public string scenario, bodyClip, localClip, phase, goal, animationState, image, status; public string[] maskPaths; public int generation, eventId, wakeEventId, frame; public float wallSeconds, coreSeconds, actualLocalTime, bodyTime, targetTime, weight, maximumShapeError, maximumEyePositionErrorMeters, maximumEyeRotationErrorRadians, maximumEyeScaleError; public Shape[] shapes; public Bone[] eyesAndEars; public CatEvent[] events; }
    [Serializable] sealed class MicroResult { public string status = "UNVERIFIED"; public int actualMicroFrames, bodyBlinkPositiveFrames; public string[] actualMicroClips; public float maximumShapeError, maximumEyePositionErrorMeters; public Sample firstMismatch, positiveBlinkExample; }
    [Serializable] sealed class WakeResult { public string scenario, status; public int generation, touches, verifiedPoseCountBeforeWake, verifiedPoseCountAfterWake; public float actualFinalStandWallSeconds, maximumSettledBodyErrorMeters, maximumCompletedTransitionSeconds; public Sample[] samples; }
    /// <summary>
    /// The tolerances are in blend-shape weight points, meters, radians and scale units, and Write
    /// serializes them with each report.
    /// </summary>
    [Serializable] sealed class Report { public string status = "UNVERIFIED", sourceHash, assemblySha256, method; public string[] failures, not_assessed; public bool independentFaceWriter; public float shapeToleranceWeightPoints = .001f, eyePositionToleranceMeters = .000002f, eyeRotationToleranceRadians = .0001f, eyeScaleTolerance = .00001f; public MicroResult micro = new MicroResult(); public WakeResult[] wakes; }
    /// <summary>
    /// Repeated messages are stored once; the "case:" prefix is what CaseFailed matches.
    /// </summary>
    void Fail(string message) { if (!failures.Contains(message)) failures.Add(message); }
    /// <summary>
    /// Matching on name plus a colon ties each failure to exactly one case, so a sleep-exit failure
    /// never marks sleep-pet.
    /// </summary>
    bool CaseFailed(string name) { return failures.Exists(x => x.StartsWith(name + ":", StringComparison.Ordinal)); }
    /// <summary>
    /// Rewrites the whole report file each time, refreshing the failure and wake arrays from the
    /// live lists.
    /// </summary>
    void Write() { report.failures = failures.ToArray(); report.wakes = wakes.ToArray(); File.WriteAllText(Path.Combine(directory, "face-ownership.json"), JsonUtility.ToJson(report, true)); }
    public string[] Finish()
    {
        // Only the first call finalizes; later calls just return the same failures.
        if (!finished)
        {
            finished = true;
            if (client) client.OnFrame -= Observe;
            // Both wake cases must have produced a result entry, even a failing one, or the run
            // fails.
            if (wakes.Count != 2) Fail("WAKE_NOT_BOTH_REAL_CORE_PATHS");
            report.status = failures.Count == 0 ? "TECH_PASS_OBSERVED_FACE_OWNERSHIP_VISUAL_REVIEW_REQUIRED" : "FAIL"; Write();
        }
        return failures.ToArray();
    }
    /// <summary>
    /// Unsubscribes, then releases the manual reference graph and the hidden actor if they still
    /// exist.
    /// </summary>
    void OnDestroy() { if (client) client.OnFrame -= Observe; if (rawGraph.IsValid()) rawGraph.Destroy(); if (rawActor) Destroy(rawActor); }
}
