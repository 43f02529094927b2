/*
 * Runs one headless check in a Unity Player, chosen by command-line flags, then writes a JSON
 * report and quits with exit code 0 on success and 2 otherwise. Start selects one of four passes:
 * skinned-vertex comparison against an expected-samples oracle, foot drift and floor penetration,
 * interaction distance measurement, or litter-tray rim penetration. Every pass first snapshots the
 * actor's local transforms and blend-shape weights into the shared rest fields. It then drives one
 * AnimationClipPlayable through a manually updated PlayableGraph, bakes the skinned meshes, and
 * measures their world-space vertices. Restore resets the pose to that snapshot between clips or
 * samples and again in each pass's finally block. The nested serializable classes are the JSON
 * inputs and outputs read and written through JsonUtility.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine.Animations;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

/// <summary>
/// Needs assets and gallery assigned in the scene. Start runs as a coroutine, and each validation
/// pass ends the application itself, so nothing after a pass runs in the same Player session.
/// </summary>
public sealed class CatProductionValidation : MonoBehaviour
{
    /// <summary>
    /// One skinned mesh's expected positions. mesh indexes the skins in
    /// CatProductionAssets.OrderedSkins order, and vertices is a flat x,y,z list whose length must
    /// be exactly three times the baked vertex count.
    /// </summary>
    [Serializable] public sealed class ExpectedMesh
    {
        public int mesh;
        public float[] vertices;
    }
    /// <summary>
    /// clip is resolved with assets.FindClip. time must be finite, non-negative and at most the
    /// clip length plus 0.0001 s.
    /// </summary>
    [Serializable] public sealed class ExpectedSample
    {
        public string clip;
        public float time;
        public ExpectedMesh[] meshes;
    }
    /// <summary>
    /// Root of the oracle JSON. A non-empty sourceHash must equal assets.sourceSha256, and the
    /// production flag requires it to be present.
    /// </summary>
    [Serializable] public sealed class ExpectedData
    {
        public string sourceHash;
        public ExpectedSample[] samples;
        /// <summary>
        /// Start accepts only values above zero and at most 0.00001 m, so a JSON value can tighten
        /// this tolerance but never loosen it.
        /// </summary>
        public float toleranceMeters = 0.00001f;
    }
    /// <summary>
    /// Per-mesh outcome of one sample. maxErrorMeters and worstVertex identify the single farthest
    /// vertex, and rmsErrorMeters summarises all of them. The two matrices are 16 floats in
    /// Matrix4x4 index order, and pass is maxErrorMeters &lt;= tolerance.
    /// </summary>
    [Serializable] public sealed class MeshResult
    {
        public int mesh, vertices, bones, blendShapes;
        public float maxErrorMeters, rmsErrorMeters;
        public int worstVertex;
        public Vector3 worstActual, worstExpected;
        public float[] actualMorphWeights;
        public float[] rendererWorldMatrix, transformWorldMatrix;
        public string rootBone;
        public bool pass;
    }
    /// <summary>
    /// Local pose of one actor node at a sample. path is relative to the actor, with an empty
    /// string for the actor itself.
    /// </summary>
    [Serializable] public sealed class NodePose
    {
        public string path;
        public Vector3 translation, scale;
        public Quaternion rotation;
    }
    /// <summary>
    /// status starts as TECH_PASS and becomes FAIL when any mesh fails. The two Changed flags
    /// compare the sampled pose against the rest snapshot, and actualPlayableTime is what the
    /// playable reported after SetTime.
    /// </summary>
    [Serializable] public sealed class SampleResult
    {
        public string clip, status;
        public float time;
        public MeshResult[] meshes;
        public NodePose[] actualLocalNodes;
        public double actualPlayableTime;
        public bool skeletalTransformChanged, morphWeightChanged;
    }
    /// <summary>
    /// Report of the deform pass. status ends as RUNTIME_PASS, FAIL or, only if the pass never
    /// finishes, UNVERIFIED. maxErrorMeters and comparedVertices accumulate over every mesh of
    /// every sample.
    /// </summary>
    [Serializable] public sealed class RuntimeResult
    {
        public string status, unity, pipeline, colorSpace, api, gpu, sourceSha256, error;
        public string playerAssemblySha256, samplingMethod;
        public bool standalonePlayer;
        public bool skeletonPlaybackVerified, morphPlaybackVerified;
        public float toleranceMeters, maxErrorMeters;
        public int sampleCount, comparedVertices;
        public SampleResult[] samples;
    }

    /// <summary>
    /// One tagged foot sole. vertices are indices into the skin selected by mesh and must be unique
    /// and below that mesh's vertexCount. footLengthMeters must be positive and finite and is used
    /// only for the reported drift ratio.
    /// </summary>
    [Serializable] public sealed class ContactFoot
    {
        public string name;
        public int mesh;
        public int[] vertices;
        public float footLengthMeters;
    }
    /// <summary>
    /// A span during which foot is expected to stay planted. It needs start &gt;= 0, end &gt; start
    /// and end &lt;= case duration + 0.00001, or the contact pass throws.
    /// </summary>
    [Serializable] public sealed class ContactWindow
    {
        public string foot;
        public float start, end;
    }
    /// <summary>
    /// rootMode must be none, walk, turn or profile. The feet named in windows plus
    /// nonSupportingFeet must cover exactly four distinct feet, with no foot in both.
    /// </summary>
    [Serializable] public sealed class ContactCase
    {
        public string name, clip, rootMode;
        public float duration, rootSpeedMetersPerSecond;
        public ContactWindow[] windows;
        public string[] nonSupportingFeet;
    }
    /// <summary>
    /// Shared by the contact and litter-tray passes. sampleRateHz must be 60 to 240, drift
    /// tolerance at most 0.002 m and penetration tolerance at most 0.001 m. The tray pass reads
    /// only sourceHash, feet and penetrationToleranceMeters.
    /// </summary>
    [Serializable] public sealed class ContactSpec
    {
        public string sourceHash;
        public int sampleRateHz = 60;
        public float floorMeters, driftToleranceMeters = 0.002f;
        public float penetrationToleranceMeters = 0.001f;
        public ContactFoot[] feet;
        public ContactCase[] cases;
    }
    /// <summary>
    /// One support window's outcome. Drift is measured per tagged vertex against its own position
    /// at window.start, and the centroid drift is only reported. maxDriftFootLengthRatio is
    /// maxDriftMeters divided by the foot's length.
    /// </summary>
    [Serializable] public sealed class ContactWindowResult
    {
        public string foot, status;
        public float start, end, maxDriftMeters, maxDriftFootLengthRatio, maxPenetrationMeters;
        public float worstDriftTime, maxCentroidDriftMeters;
        public int samples, taggedVertices;
        public int worstVertex;
        public Vector3 referenceAnchor, worstAnchor, worstVertexReference, worstVertexActual;
    }
    /// <summary>
    /// One case's outcome. status becomes FAIL when any window or floor check fails.
    /// </summary>
    [Serializable] public sealed class ContactCaseResult
    {
        public string name, clip, rootMode, status;
        public float duration, rootSpeedMetersPerSecond;
        public ContactWindowResult[] windows;
        public ContactFloorResult[] floorChecks;
    }
    /// <summary>
    /// Penetration of one foot below spec.floorMeters over every sampled time of a case, whether or
    /// not the foot is in a support window.
    /// </summary>
    [Serializable] public sealed class ContactFloorResult
    {
        public string foot, status;
        public int samples, taggedVertices, worstVertex;
        public float maxPenetrationMeters, worstTime;
        public Vector3 worstPoint;
    }
    /// <summary>
    /// Contact report. comparedFootSamples counts window samples and comparedFloorFootSamples
    /// counts floor samples, each once per foot per time rather than per vertex.
    /// </summary>
    [Serializable] public sealed class ContactResult
    {
        public string status, error, unity, api, sourceHash;
        public string playerAssemblySha256, method;
        public bool standalonePlayer;
        public int sampleRateHz, comparedFootSamples, comparedFloorFootSamples;
        public float driftToleranceMeters, penetrationToleranceMeters;
        public float maxDriftMeters, maxPenetrationMeters;
        public ContactCaseResult[] cases;
    }

    /// <summary>
    /// A named vertex set on one skinned mesh. Names must be unique and vertices unique and in
    /// range.
    /// </summary>
    [Serializable] public sealed class InteractionTag
    {
        public string name;
        public int mesh;
        public int[] vertices;
    }
    /// <summary>
    /// Tag names, the clips to sample and a rate of 60 to 240 Hz are all required, and sourceHash
    /// must match the built asset hash.
    /// </summary>
    [Serializable] public sealed class InteractionSpec
    {
        public string sourceHash;
        public int sampleRateHz = 60;
        public InteractionTag[] tags;
        public string[] clips;
    }
    /// <summary>
    /// World-space centroid and axis-aligned bounds of a tag's vertices at one sample.
    /// </summary>
    [Serializable] public sealed class InteractionTagResult
    {
        public string name;
        public int mesh, taggedVertices;
        public Vector3 centroid, min, max;
    }
    /// <summary>
    /// Surface name is "root/filter", and triangles is the count kept after filtering, not the
    /// index count.
    /// </summary>
    [Serializable] public sealed class InteractionSurfaceResult
    {
        public string name;
        public Vector3 min, max;
        public int triangles;
    }
    /// <summary>
    /// Shortest distance between a tag and another tag or a prop surface, with the two points that
    /// realise it. distanceMeters stays +Infinity when the target has no points or triangles.
    /// </summary>
    [Serializable] public sealed class InteractionDistance
    {
        public string subjectTag, target;
        public float distanceMeters;
        public Vector3 actualSubject, actualTarget;
    }
    /// <summary>
    /// dynamicSurfaces is filled only for the PlayPaw clip, where the prop surfaces are re-read on
    /// every step.
    /// </summary>
    [Serializable] public sealed class InteractionSample
    {
        public float time;
        public InteractionTagResult[] tags;
        public InteractionDistance[] distances;
        public InteractionSurfaceResult[] dynamicSurfaces;
    }
    /// <summary>
    /// closestDistanceMeters stays -1 when no distance in any sample passes IsPrimaryInteraction,
    /// and then closestTime, closestSubject and closestTarget are left unset.
    /// </summary>
    [Serializable] public sealed class InteractionClipResult
    {
        public string clip, closestSubject, closestTarget;
        public float closestTime, closestDistanceMeters;
        public InteractionSurfaceResult[] surfaces;
        public InteractionSample[] samples;
    }
    /// <summary>
    /// Status becomes MEASURED_NOT_ACCEPTED on completion, because this pass records distances
    /// without judging them.
    /// </summary>
    [Serializable] public sealed class InteractionResult
    {
        public string status, error, sourceHash, playerAssemblySha256;
        public string method;
        public bool standalonePlayer;
        public int sampleRateHz;
        public InteractionClipResult[] clips;
        public string[] notTested;
    }
    /// <summary>
    /// Snapshot of one prop mesh in world space at the moment it was read. triangles holds vertex
    /// indices in threes, after degenerate and filtered triangles are removed.
    /// </summary>
    private sealed class InteractionSurface
    {
        public string name;
        public Vector3[] vertices;
        public int[] triangles;
        public Vector3 min, max;
    }

    public CatProductionAssets assets;
    public CatProductionGallery gallery;
    /// <summary>
    /// nodeTransforms, restPositions, restRotations and restScales are parallel arrays filled by
    /// whichever pass runs. Restore relies on them having equal lengths.
    /// </summary>
    private Transform[] nodeTransforms;
    private Vector3[] restPositions, restScales;
    private Quaternion[] restRotations;
    /// <summary>
    /// restShapes[m] holds the rest blend-shape weights of skins[m], so both arrays must come from
    /// the same OrderedSkins call.
    /// </summary>
    private float[][] restShapes;
    /// <summary>
    /// Mesh indices in every spec refer to positions in this array.
    /// </summary>
    private SkinnedMeshRenderer[] skins;

    IEnumerator Start()
    {
        // Each mode flag is matched exactly as a whole argument. Without any of the five flags the
        // component does nothing and normal play continues.
        var args = Environment.GetCommandLineArgs();
        bool gate = Array.IndexOf(args, "-validateGate") >= 0;
        bool production = Array.IndexOf(args, "-validateProduction") >= 0;
        bool contacts = Array.IndexOf(args, "-validateContacts") >= 0;
        bool interactions = Array.IndexOf(args, "-measureInteractions") >= 0;
        bool litterTray = Array.IndexOf(args, "-validateLitterTray") >= 0;
        if (!gate && !production && !contacts && !interactions && !litterTray) yield break;
        gallery.showControls = false;
        // The gallery hides its controls and gives up control of the animation before any pass
        // drives the Animator through its own PlayableGraph.
        gallery.ReleaseAnimationOwnership();
        if (interactions || litterTray) gallery.autonomous = false;
        // Lets one frame pass so those gallery changes are in effect before any sampling begins.
        yield return null;
        // The default report path is two levels above Application.dataPath, resolved to a full
        // path. The Samples and Interactions capture folders are created beside it.
        var output = CatProductionGallery.Argument("-validationOutput", Path.GetFullPath(Path.Combine(Application.dataPath, "../../validation.json")));
        // Only one pass runs, checked in this order: contacts, interactions, then litter tray.
        // Each writes its own report and quits, so the deform comparison below runs only for
        // -validateGate or -validateProduction.
        if (contacts)
        {
            ValidateContacts(output);
            yield break;
        }
        if (interactions)
        {
            MeasureInteractions(output);
            yield break;
        }
        if (litterTray)
        {
            ValidateLitterTray(output);
            yield break;
        }
        // An -expectedSamples file path takes priority over the expected-samples TextAsset
        // embedded in the assets.
        var external = CatProductionGallery.Argument("-expectedSamples", "");
        // The report starts as UNVERIFIED and records the environment. It is written even when the
        // pass throws.
        var result = new RuntimeResult
        {
            status = "UNVERIFIED", unity = Application.unityVersion,
            pipeline = GraphicsSettings.currentRenderPipeline ? "SRP" : "Built-in",
            colorSpace = QualitySettings.activeColorSpace.ToString(),
            api = SystemInfo.graphicsDeviceType.ToString(), gpu = SystemInfo.graphicsDeviceName,
            standalonePlayer = !Application.isEditor, sourceSha256 = assets ? assets.sourceSha256 : ""
        };
        result.playerAssemblySha256 = AssemblyHash();
        try
        {
            // Both the asset container and a gallery actor are needed before anything is sampled.
            if (!assets || !gallery.actor) throw new InvalidOperationException("No imported assets/actor.");
            var json = external.Length > 0 ? File.ReadAllText(external) :
                (assets.expectedSamples ? assets.expectedSamples.text : null);
            if (string.IsNullOrEmpty(json)) throw new InvalidOperationException("Missing independent Blender expected-samples.json.");
            var expected = JsonUtility.FromJson<ExpectedData>(json);
            if (expected == null || expected.samples == null || expected.samples.Length == 0)
                throw new InvalidOperationException("Empty expected samples.");
            // Only production runs must name a source hash. Outside production an empty hash skips
            // the comparison below, while any non-empty hash still has to match.
            if (production && string.IsNullOrEmpty(expected.sourceHash))
                throw new InvalidOperationException("Production oracle must identify its source GLB hash.");
            if (!string.IsNullOrEmpty(expected.sourceHash) && expected.sourceHash != assets.sourceSha256)
                throw new InvalidOperationException("Oracle source hash differs from the built Player asset hash.");
            // Example: 0.000005 is accepted, while 0 or 0.00002 throws, and the thrown message
            // becomes the report error.
            if (expected.toleranceMeters <= 0f || expected.toleranceMeters > 0.00001f)
                throw new InvalidOperationException("Tolerance must be >0 and <=10 micrometers.");
            result.toleranceMeters = expected.toleranceMeters;
            // All mesh indices in the oracle are interpreted against this ordering.
            skins = CatProductionAssets.OrderedSkins(gallery.actor);
            // Three optional flags change how the skins are sampled. Their values are recorded in
            // samplingMethod, for example "BakeMesh; root=imported; forceMatrices=False;
            // preRender=False".
            bool stableRoot = Array.IndexOf(args, "-validationRootBoneActor") >= 0;
            bool forceMatrices = Array.IndexOf(args, "-validationForceMatrices") >= 0;
            bool preRender = Array.IndexOf(args, "-validationPreRender") >= 0;
            result.samplingMethod = "BakeMesh; root=" + (stableRoot ? "actor" : "imported") +
                "; forceMatrices=" + forceMatrices + "; preRender=" + preRender;
            // These renderer settings change the live skins, and Restore does not touch them; it
            // resets only transforms and blend weights.
            foreach (var skin in skins)
            {
                if (stableRoot) skin.rootBone = gallery.actor.transform;
                if (forceMatrices) skin.forceMatrixRecalculationPerRender = true;
            }
            // Takes the actor and its active descendants, since GetComponentsInChildren without
            // includeInactive skips inactive objects, then records their local TRS as the rest
            // pose.
            nodeTransforms = gallery.actor.GetComponentsInChildren<Transform>();
            restPositions = new Vector3[nodeTransforms.Length]; restRotations = new Quaternion[nodeTransforms.Length];
            restScales = new Vector3[nodeTransforms.Length];
            for (int i = 0; i < nodeTransforms.Length; i++)
            { restPositions[i] = nodeTransforms[i].localPosition; restRotations[i] = nodeTransforms[i].localRotation; restScales[i] = nodeTransforms[i].localScale; }
            // Records every skin's current blend weights as the baseline for Restore and for the
            // morph-change test.
            restShapes = new float[skins.Length][];
            for (int m = 0; m < skins.Length; m++)
            {
                restShapes[m] = new float[skins[m].sharedMesh.blendShapeCount];
                for (int s = 0; s < restShapes[m].Length; s++) restShapes[m][s] = skins[m].GetBlendShapeWeight(s);
            }
            // all turns false as soon as any mesh of any sample exceeds tolerance.
            var reports = new List<SampleResult>(); bool all = true;
            foreach (var sample in expected.samples)
            {
                // Each sample starts from the rest pose so the change flags and the baked mesh do
                // not depend on earlier samples.
                Restore();
                int index = assets.FindClip(sample.clip);
                if (index < 0) throw new InvalidOperationException("Expected clip not imported: " + sample.clip);
                // For a 2.0 s clip, times from 0 to 2.0001 are accepted. NaN, infinity or negative
                // times throw and fail the whole report.
                if (float.IsNaN(sample.time) || float.IsInfinity(sample.time) || sample.time < 0f || sample.time > assets.clips[index].length + 0.0001f)
                    throw new InvalidOperationException("Invalid sample time " + sample.clip);
                // A separate graph per sample is destroyed in the finally block, even when a check
                // throws.
                var graph = PlayableGraph.Create("Independent deform validation " + sample.clip);
                try
                {
                    // Manual update mode means the graph only changes when Evaluate is called, so
                    // the pose reflects exactly the time set below.
                    graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
                    var playable = AnimationClipPlayable.Create(graph, assets.clips[index]);
                    // IK is turned off so the pose comes only from the clip curves.
                    playable.SetApplyFootIK(false); playable.SetApplyPlayableIK(false);
                    var outputPlayable = AnimationPlayableOutput.Create(graph, "Actual skin/morph sample", gallery.Animator);
                    outputPlayable.SetSourcePlayable(playable);
                    // Speed 0 pins the time, and Evaluate(0f) applies the pose at that time
                    // without advancing it.
                    playable.SetSpeed(0); playable.SetTime(sample.time); graph.Play(); graph.Evaluate(0f);
                    // With -validationPreRender the gallery camera renders once before baking.
                    if (preRender) gallery.view.Render();
                    var report = new SampleResult
                    {
                        clip = sample.clip, time = sample.time, status = "TECH_PASS",
                        actualPlayableTime = playable.GetTime()
                    };
                    // Records every node's local pose for the report, and flags whether any node
                    // that is a bone of some skin moved away from rest.
                    report.actualLocalNodes = new NodePose[nodeTransforms.Length];
                    for (int i = 0; i < nodeTransforms.Length; i++)
                    {
                        report.actualLocalNodes[i] = new NodePose
                        {
                            path = RelativePath(nodeTransforms[i], gallery.actor.transform),
                            translation = nodeTransforms[i].localPosition,
                            rotation = nodeTransforms[i].localRotation,
                            scale = nodeTransforms[i].localScale
                        };
                        // The thresholds are a squared distance of 1e-12, which is 1 micrometer of
                        // translation or scale change, and 0.001 degrees of rotation.
                        bool transformChanged = (nodeTransforms[i].localPosition - restPositions[i]).sqrMagnitude > 0.000000000001f ||
                            Quaternion.Angle(nodeTransforms[i].localRotation, restRotations[i]) > 0.001f ||
                            (nodeTransforms[i].localScale - restScales[i]).sqrMagnitude > 0.000000000001f;
                        // A node counts only if it appears by reference in some skin's bones
                        // array, so moving non-bone nodes such as the actor root never sets the
                        // flag.
                        if (transformChanged)
                            foreach (var skin in skins)
                                foreach (Transform bone in skin.bones)
                                    if (ReferenceEquals(bone, nodeTransforms[i]))
                                        report.skeletalTransformChanged = true;
                    }
                    // morphWeightChanged is set when any weight differs from rest by more than
                    // 0.01.
                    for (int m = 0; m < skins.Length; m++)
                        for (int s = 0; s < restShapes[m].Length; s++)
                            if (Mathf.Abs(skins[m].GetBlendShapeWeight(s) - restShapes[m][s]) > 0.01f)
                                report.morphWeightChanged = true;
                    var meshReports = new List<MeshResult>();
                    // This check comes after the pose and flags are recorded, but an empty mesh
                    // list still throws and fails the whole run.
                    if (sample.meshes == null || sample.meshes.Length == 0)
                        throw new InvalidOperationException("No expected vertices for " + sample.clip);
                    foreach (var meshExpected in sample.meshes)
                {
                    // An out-of-range mesh index throws and aborts the whole pass rather than
                    // failing a single mesh.
                    if (meshExpected.mesh < 0 || meshExpected.mesh >= skins.Length)
                        throw new IndexOutOfRangeException("Expected mesh index " + meshExpected.mesh);
                    var skin = skins[meshExpected.mesh];
                    // BakeMesh writes the current skinned and morphed shape in the renderer's
                    // local space. The temporary mesh is destroyed after its comparison.
                    Mesh baked = new Mesh(); skin.BakeMesh(baked); var vertices = baked.vertices;
                    // Example: a mesh that bakes to 1200 vertices needs exactly 3600 floats, or
                    // the run throws.
                    if (meshExpected.vertices == null || meshExpected.vertices.Length != vertices.Length * 3)
                        throw new InvalidOperationException("Expected vertex count differs for mesh " + meshExpected.mesh);
                    var meshResult = new MeshResult
                    {
                        mesh = meshExpected.mesh, vertices = vertices.Length,
                        bones = skin.bones.Length, blendShapes = skin.sharedMesh.blendShapeCount, pass = true
                    };
                    // Both the renderer and transform world matrices are stored so mismatches in
                    // the baked-to-world conversion can be inspected in the report.
                    meshResult.rendererWorldMatrix = MatrixValues(skin.localToWorldMatrix);
                    meshResult.transformWorldMatrix = MatrixValues(skin.transform.localToWorldMatrix);
                    meshResult.rootBone = skin.rootBone ? RelativePath(skin.rootBone, gallery.actor.transform) : "<none>";
                    meshResult.actualMorphWeights = new float[skin.sharedMesh.blendShapeCount];
                    for (int shape = 0; shape < meshResult.actualMorphWeights.Length; shape++)
                        meshResult.actualMorphWeights[shape] = skin.GetBlendShapeWeight(shape);
                    double sum = 0;
                    for (int i = 0; i < vertices.Length; i++)
                    {
                        // Baked vertices are moved into world space with the transform's matrix,
                        // and the oracle values are compared directly as world positions.
                        var actual = skin.transform.TransformPoint(vertices[i]);
                        // Blender GLB +Z is Unity -Z.
                        var reference = new Vector3(meshExpected.vertices[i*3], meshExpected.vertices[i*3+1], -meshExpected.vertices[i*3+2]);
                        // Error is the Euclidean distance in meters between the baked and expected
                        // position.
                        float error = (actual - reference).magnitude;
                        // A NaN or infinite error throws, failing the entire report instead of
                        // being counted as a large error.
                        if (float.IsNaN(error) || float.IsInfinity(error)) throw new InvalidOperationException("Non-finite baked mesh position.");
                        // The strict comparison keeps the first vertex with the largest error.
                        // When every error is zero, worstVertex stays 0 and the worst points stay
                        // at their defaults.
                        if (error > meshResult.maxErrorMeters)
                        {
                            meshResult.maxErrorMeters = error; meshResult.worstVertex = i;
                            meshResult.worstActual = actual; meshResult.worstExpected = reference;
                        }
                        sum += error * error;
                    }
                    // RMS over vertices, e.g. errors of 3 and 4 micrometers give sqrt((9+16)/2) ≈
                    // 3.54 micrometers. Max(1, n) turns an empty mesh into 0 instead of a division
                    // by zero.
                    meshResult.rmsErrorMeters = (float)Math.Sqrt(sum / Math.Max(1, vertices.Length));
                    // Pass depends only on the single largest error, not on the RMS.
                    meshResult.pass = meshResult.maxErrorMeters <= expected.toleranceMeters;
                    // Failing meshes fold into all, and the global maximum error spans every mesh
                    // of every sample.
                    all &= meshResult.pass; result.maxErrorMeters = Mathf.Max(result.maxErrorMeters, meshResult.maxErrorMeters);
                    result.comparedVertices += vertices.Length; if (!meshResult.pass) report.status = "FAIL";
                    meshReports.Add(meshResult); Object.Destroy(baked);
                }
                // A sample is reported only after all its meshes compare without throwing.
                report.meshes = meshReports.ToArray(); reports.Add(report);
                // The playback flags are ORed across samples, and a sample contributes only when
                // it also passed the mesh comparison. One bone-moving passing sample and one
                // morph-changing passing sample therefore satisfy the gate.
                result.skeletonPlaybackVerified |= report.skeletalTransformChanged && report.status == "TECH_PASS";
                result.morphPlaybackVerified |= report.morphWeightChanged && report.status == "TECH_PASS";
                // Captures a 512 px image per sample, e.g. clip Walk at 0.5 s becomes
                // Samples/Walk_0.500.png beside the report. The invariant culture keeps a dot as
                // the decimal separator.
                gallery.SetView(35); gallery.SetBackground(0);
                    gallery.Capture(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output)), "Samples",
                        sample.clip + "_" + sample.time.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + ".png"), 512);
                }
                finally { if (graph.IsValid()) graph.Destroy(); }
            }
            result.samples = reports.ToArray(); result.sampleCount = result.samples.Length;
            // The gate additionally requires that both bone motion and morph change were observed
            // in passing samples.
            if (gate) all &= result.skeletonPlaybackVerified && result.morphPlaybackVerified;
            // RUNTIME_PASS also requires a standalone Player, so a run inside the Editor always
            // reports FAIL.
            result.status = all && result.standalonePlayer ? "RUNTIME_PASS" : "FAIL";
            // Explains a gate failure caused by the missing playback evidence, which would
            // otherwise carry no error text.
            if (gate && (!result.skeletonPlaybackVerified || !result.morphPlaybackVerified))
                result.error = "Gate requires independently observed bone transform and morph weight changes, each with mesh comparison.";
        }
        catch (Exception error) { result.status = "FAIL"; result.error = error.ToString(); Debug.LogException(error); }
        finally { if (nodeTransforms != null) Restore(); }
        // The report directory is created and the JSON written after success and after caught
        // failures alike.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)));
        File.WriteAllText(output, JsonUtility.ToJson(result, true));
        Debug.Log("CAT_PRODUCTION_VALIDATION " + result.status + " " + output);
        // Exit code 2 covers both comparison failures and exceptions.
        Application.Quit(result.status == "RUNTIME_PASS" ? 0 : 2);
    }

    /// <summary>
    /// Walks parent links upward from node, prepending names, e.g. actor/Armature/Spine gives
    /// "Armature/Spine". If root is not an ancestor the walk stops at the scene top and returns the
    /// full path.
    /// </summary>
    private static string RelativePath(Transform node, Transform root)
    {
        if (ReferenceEquals(node, root)) return "";
        var parts = new List<string>();
        for (var current = node; current && !ReferenceEquals(current, root); current = current.parent) parts.Insert(0, current.name);
        return string.Join("/", parts);
    }

    /// <summary>
    /// Copies the 16 entries in Matrix4x4 index order, which is column-major: entries 0 to 3 are
    /// the first column.
    /// </summary>
    private static float[] MatrixValues(Matrix4x4 matrix)
    {
        var values = new float[16];
        for (int i = 0; i < 16; i++) values[i] = matrix[i];
        return values;
    }

    /// <summary>
    /// Plays each contact case over the tagged feet and checks two things. Every foot must stay
    /// above the floor at every sample, and feet inside support windows must not drift from their
    /// position at window start. The motion root is moved per sample and put back afterwards.
    /// </summary>
    private void ValidateContacts(string output)
    {
        // The method string is stored in the report as a description of how the pass measures.
        var result = new ContactResult { status = "UNVERIFIED", standalonePlayer = !Application.isEditor,
            unity = Application.unityVersion, api = SystemInfo.graphicsDeviceType.ToString(),
            sourceHash = assets ? assets.sourceSha256 : "",
            method = "Maximum world drift of each tagged actual BakeMesh vertex gates support PASS; centroid also reported. Floor penetration gates every tagged foot on every sampled frame, including working/nonSupporting feet. +X walk root; shared start/stop profile; exact quintic paired turn root; no bone-only proxy."
        };
        result.playerAssemblySha256 = AssemblyHash();
        // The motion root's world pose is saved so every case starts from it and the finally block
        // can put it back.
        var rootPosition = gallery.motionRoot.position;
        var rootRotation = gallery.motionRoot.rotation;
        try
        {
            var specPath = CatProductionGallery.Argument("-contactSpec", "");
            // The contact pass has no embedded fallback; a -contactSpec file is mandatory.
            if (specPath.Length == 0) throw new InvalidOperationException("A source-tagged external contactSpec is required.");
            var spec = JsonUtility.FromJson<ContactSpec>(File.ReadAllText(specPath));
            // A missing or unparsable spec and a hash mismatch both take this branch.
            if (spec == null || spec.sourceHash != assets.sourceSha256) throw new InvalidOperationException("Contact tag source hash differs from the built Player.");
            // Rates outside 60 to 240 Hz throw, e.g. 30 or 300.
            if (spec.sampleRateHz < 60 || spec.sampleRateHz > 240) throw new InvalidOperationException("Contact sampling must be 60–240 Hz.");
            if (!IsFinite(spec.floorMeters)) throw new InvalidOperationException("Contact floor must be finite.");
            // Tolerances may be tightened but not loosened past 2 mm of drift and 1 mm of
            // penetration.
            if (spec.driftToleranceMeters <= 0f || spec.driftToleranceMeters > 0.002f || spec.penetrationToleranceMeters <= 0f || spec.penetrationToleranceMeters > 0.001f)
                throw new InvalidOperationException("Contact thresholds may not exceed 2 mm drift / 1 mm penetration.");
            // Exactly four feet are required, because the case check below demands all four are
            // accounted for.
            if (spec.feet == null || spec.feet.Length != 4 || spec.cases == null || spec.cases.Length == 0)
                throw new InvalidOperationException("Four uniquely tagged feet and contact cases are required.");
            result.sampleRateHz = spec.sampleRateHz; result.driftToleranceMeters = spec.driftToleranceMeters;
            result.penetrationToleranceMeters = spec.penetrationToleranceMeters;
            // Takes the same rest snapshot as the deform pass, for Restore to use between cases.
            skins = CatProductionAssets.OrderedSkins(gallery.actor);
            nodeTransforms = gallery.actor.GetComponentsInChildren<Transform>();
            restPositions = new Vector3[nodeTransforms.Length]; restRotations = new Quaternion[nodeTransforms.Length]; restScales = new Vector3[nodeTransforms.Length];
            for (int i = 0; i < nodeTransforms.Length; i++) { restPositions[i] = nodeTransforms[i].localPosition; restRotations[i] = nodeTransforms[i].localRotation; restScales[i] = nodeTransforms[i].localScale; }
            restShapes = new float[skins.Length][];
            for (int m = 0; m < skins.Length; m++) { restShapes[m] = new float[skins[m].sharedMesh.blendShapeCount]; for (int s = 0; s < restShapes[m].Length; s++) restShapes[m][s] = skins[m].GetBlendShapeWeight(s); }
            // Ordinal keys make foot names case-sensitive when windows and lifted-foot labels
            // refer to them.
            var feet = new Dictionary<string, ContactFoot>(StringComparer.Ordinal);
            foreach (var foot in spec.feet)
            {
                // An empty or repeated name, an out-of-range mesh, an empty vertex list or a
                // non-positive or non-finite foot length fails the whole run.
                if (string.IsNullOrEmpty(foot.name) || feet.ContainsKey(foot.name) || foot.mesh < 0 || foot.mesh >= skins.Length || foot.vertices == null || foot.vertices.Length == 0 || foot.footLengthMeters <= 0f || !IsFinite(foot.footLengthMeters))
                    throw new InvalidOperationException("Invalid or duplicate contact foot tag.");
                // Vertex indices must be unique within a foot; the same vertex may still appear in
                // different feet.
                var seen = new HashSet<int>();
                foreach (int vertex in foot.vertices)
                    if (vertex < 0 || vertex >= skins[foot.mesh].sharedMesh.vertexCount || !seen.Add(vertex))
                        throw new InvalidOperationException("Invalid/duplicate foot vertex: " + foot.name);
                feet.Add(foot.name, foot);
            }
            bool all = true; var caseReports = new List<ContactCaseResult>();
            foreach (var test in spec.cases)
            {
                // Each case starts from the rest pose with the motion root at its saved pose.
                Restore();
                gallery.motionRoot.SetPositionAndRotation(rootPosition, rootRotation);
                int index = assets.FindClip(test.clip);
                if (index < 0 || test.duration <= 0f || float.IsNaN(test.duration) || float.IsInfinity(test.duration) || test.windows == null || test.windows.Length == 0)
                    throw new InvalidOperationException("Missing playable contact case or support windows.");
                // rootMode decides how the motion root is moved: fixed (none), constant +X speed
                // (walk), yaw from CatProductionGallery.TurnYaw (turn), or
                // CatProductionGallery.LocomotionDisplacement (profile).
                if (test.rootMode != "none" && test.rootMode != "walk" && test.rootMode != "turn" && test.rootMode != "profile")
                    throw new InvalidOperationException("Unsupported contact root strategy: " + test.rootMode);
                if (test.rootMode == "walk" && (test.rootSpeedMetersPerSecond <= 0f || float.IsNaN(test.rootSpeedMetersPerSecond) || float.IsInfinity(test.rootSpeedMetersPerSecond)))
                    throw new InvalidOperationException("Walk contact needs a measured positive speed.");
                // The turn strategy is limited to clips whose names start with TurnLeft or
                // TurnRight, ignoring case.
                if (test.rootMode == "turn" && !test.clip.StartsWith("TurnLeft", StringComparison.OrdinalIgnoreCase) && !test.clip.StartsWith("TurnRight", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Turn root strategy only supports paired TurnLeft/TurnRight clips.");
                if (test.rootMode == "profile" && test.clip != "WalkStart" && test.clip != "WalkStop" && test.clip != "WalkLoop")
                    throw new InvalidOperationException("Profile root strategy only supports paired locomotion clips.");
                // caseResult starts as TECH_PASS and is downgraded by any failing floor check or
                // window.
                var caseResult = new ContactCaseResult { name = test.name, clip = test.clip, rootMode = test.rootMode, duration = test.duration, rootSpeedMetersPerSecond = test.rootSpeedMetersPerSecond, status = "TECH_PASS" };
                var windowResults = new List<ContactWindowResult>();
                var graph = PlayableGraph.Create("Actual mesh contacts " + test.clip);
                // One bake target is reused for every time in the case and destroyed in the
                // finally block.
                Mesh baked = new Mesh();
                try
                {
                    graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
                    var playable = AnimationClipPlayable.Create(graph, assets.clips[index]);
                    // IK is off and speed is 0, so only SetTime inside sampleTime moves the pose.
                    playable.SetApplyFootIK(false); playable.SetApplyPlayableIK(false); playable.SetSpeed(0);
                    var playableOutput = AnimationPlayableOutput.Create(graph, "Actual contact skin", gallery.Animator);
                    playableOutput.SetSourcePlayable(playable); graph.Play();
                    // Maps case time to clip time and applies the root. Looping clips wrap and
                    // others clamp at their duration. For a 1.0 s loop at case time 1.25, the clip
                    // is sampled at 0.25 while a walk root still moves speed × 1.25. Turn yaw uses
                    // the wrapped clip time.
                    Action<float> sampleTime = delegate(float time)
                    {
                        float clipTime = assets.clipInfo[index].loop ? Mathf.Repeat(time, assets.clipInfo[index].duration) : Mathf.Min(time, assets.clipInfo[index].duration);
                        playable.SetTime(clipTime); graph.Evaluate();
                        if (test.rootMode == "walk") gallery.motionRoot.position = rootPosition + rootRotation * Vector3.right * (test.rootSpeedMetersPerSecond * time);
                        else if (test.rootMode == "profile") gallery.motionRoot.position = rootPosition + rootRotation * Vector3.right * CatProductionGallery.LocomotionDisplacement(test.clip, time);
                        else gallery.motionRoot.position = rootPosition;
                        // The rotation is reset from the saved root rotation on every call, so
                        // turn yaw never accumulates across samples.
                        gallery.motionRoot.rotation = rootRotation * (test.rootMode == "turn" ? Quaternion.Euler(0, CatProductionGallery.TurnYaw(test.clip, clipTime), 0) : Quaternion.identity);
                    };
                    // One floor accumulator per foot, shared across all sample times of this case.
                    var floorResults = new Dictionary<string, ContactFloorResult>(StringComparer.Ordinal);
                    foreach (var foot in spec.feet) floorResults.Add(foot.name, new ContactFloorResult { foot = foot.name, status = "TECH_PASS", taggedVertices = foot.vertices.Length });
                    // Sample every tagged sole vertex on every frame and at each window boundary.
                    // Support windows separately gate drift; feet outside them must still stay
                    // above the floor.
                    var times = new SortedSet<float> { 0f, test.duration };
                    // Adds interior frames i/rate for i from 1 to ceil(duration × rate) − 1.
                    // Example: 0.51 s at 60 Hz gives i = 1..30 plus 0 and 0.51, so 32 times in
                    // all. The SortedSet drops exact duplicates.
                    for (int i = 1; i < (int)Math.Ceiling(test.duration * spec.sampleRateHz); i++) times.Add(i / (float)spec.sampleRateHz);
                    foreach (var window in test.windows)
                    {
                        // Window ends outside [0, duration] or non-finite ones are skipped here.
                        // The window loop below rejects them after the floor checks have already
                        // run.
                        if (IsFinite(window.start) && window.start >= 0f && window.start <= test.duration) times.Add(window.start);
                        if (IsFinite(window.end) && window.end >= 0f && window.end <= test.duration) times.Add(window.end);
                    }
                    // Times are visited in ascending order because the set is sorted.
                    foreach (var time in times)
                    {
                        sampleTime(time);
                        // The cache is rebuilt for each time, so several feet on the same mesh
                        // share one bake of that frame.
                        var meshCache = new Dictionary<int, Vector3[]>();
                        foreach (var foot in spec.feet)
                        {
                            if (!meshCache.TryGetValue(foot.mesh, out var vertices))
                            {
                                skins[foot.mesh].BakeMesh(baked); vertices = baked.vertices; meshCache.Add(foot.mesh, vertices);
                            }
                            var floorResult = floorResults[foot.name];
                            foreach (int vertex in foot.vertices)
                            {
                                var point = skins[foot.mesh].transform.TransformPoint(vertices[vertex]);
                                if (!IsFinite(point.x) || !IsFinite(point.y) || !IsFinite(point.z)) throw new InvalidOperationException("Non-finite actual floor vertex.");
                                // Only depth below the floor counts. With floorMeters 0 and y =
                                // -0.0005 the penetration is 0.0005, while any point above the
                                // floor gives 0.
                                float penetration = Mathf.Max(0f, spec.floorMeters - point.y);
                                if (penetration > floorResult.maxPenetrationMeters)
                                {
                                    floorResult.maxPenetrationMeters = penetration;
                                    floorResult.worstVertex = vertex; floorResult.worstTime = time; floorResult.worstPoint = point;
                                }
                            }
                            // samples counts per foot per time, not per vertex.
                            floorResult.samples++;
                            result.comparedFloorFootSamples++;
                        }
                    }
                    var floorList = new List<ContactFloorResult>();
                    foreach (var foot in spec.feet)
                    {
                        var floorResult = floorResults[foot.name];
                        // A foot whose deepest penetration at any time exceeds the tolerance fails
                        // its floor check, the case and the whole report.
                        if (floorResult.maxPenetrationMeters > spec.penetrationToleranceMeters) { floorResult.status = "FAIL"; caseResult.status = "FAIL"; all = false; }
                        result.maxPenetrationMeters = Mathf.Max(result.maxPenetrationMeters, floorResult.maxPenetrationMeters);
                        floorList.Add(floorResult);
                    }
                    caseResult.floorChecks = floorList.ToArray();
                    // Collects every foot named by a window or a lifted-foot label, to enforce the
                    // four-foot rule below.
                    var assigned = new HashSet<string>();
                    foreach (var window in test.windows)
                    {
                        // An unknown foot name, a non-finite or reversed span, or an end past
                        // duration + 0.00001 throws and fails the whole run.
                        if (!feet.TryGetValue(window.foot, out var foot) || !IsFinite(window.start) || !IsFinite(window.end) || window.start < 0f || window.end <= window.start || window.end > test.duration + 0.00001f)
                            throw new InvalidOperationException("Invalid support window " + test.clip + " " + window.foot);
                        // A foot with several windows is recorded once here and is checked
                        // separately for each window.
                        assigned.Add(foot.name);
                        var wr = new ContactWindowResult { foot = foot.name, start = window.start, end = window.end, status = "TECH_PASS", taggedVertices = foot.vertices.Length };
                        var reference = new Vector3[foot.vertices.Length];
                        var windowTimes = new List<float> { window.start };
                        // Interior frames lie strictly between the ends. For 0.25 to 0.5 s at 60
                        // Hz: floor(15)+1 = 16 and ceil(30)−1 = 29, so i = 16..29 plus both ends,
                        // which is 16 samples.
                        int firstInterior = (int)Math.Floor(window.start * spec.sampleRateHz) + 1, lastInterior = (int)Math.Ceiling(window.end * spec.sampleRateHz) - 1;
                        for (int i = firstInterior; i <= lastInterior; i++) windowTimes.Add(i / (float)spec.sampleRateHz);
                        windowTimes.Add(window.end);
                        // Times run from window.start forward, so the first sample fixes the
                        // reference positions.
                        foreach (var time in windowTimes)
                        {
                            // The clip is re-evaluated at these times, independently of the floor
                            // pass above.
                            sampleTime(time);
                            var skin = skins[foot.mesh]; skin.BakeMesh(baked); var vertices = baked.vertices;
                            var centroid = Vector3.zero;
                            for (int i = 0; i < foot.vertices.Length; i++)
                            {
                                int vertex = foot.vertices[i];
                                var point = skin.transform.TransformPoint(vertices[vertex]);
                                if (float.IsNaN(point.x) || float.IsNaN(point.y) || float.IsNaN(point.z) || float.IsInfinity(point.x) || float.IsInfinity(point.y) || float.IsInfinity(point.z))
                                    throw new InvalidOperationException("Non-finite actual contact vertex.");
                                centroid += point;
                                // Window penetration starts at 0 and is not clamped per point, so
                                // only points below the floor raise it.
                                wr.maxPenetrationMeters = Mathf.Max(wr.maxPenetrationMeters, spec.floorMeters - point.y);
                                // At the first sample each vertex's world position becomes its own
                                // reference; drift is the distance from that point.
                                if (wr.samples == 0) reference[i] = point;
                                float drift = (point - reference[i]).magnitude;
                                if (drift > wr.maxDriftMeters)
                                { wr.maxDriftMeters = drift; wr.worstVertex = vertex; wr.worstVertexReference = reference[i]; wr.worstVertexActual = point; wr.worstDriftTime = time; }
                            }
                            // Dividing by the vertex count is safe because feet were validated to
                            // have at least one vertex.
                            centroid /= foot.vertices.Length;
                            if (wr.samples == 0) wr.referenceAnchor = centroid;
                            float centroidDrift = (centroid - wr.referenceAnchor).magnitude;
                            if (centroidDrift > wr.maxCentroidDriftMeters) { wr.maxCentroidDriftMeters = centroidDrift; wr.worstAnchor = centroid; }
                            wr.samples++; result.comparedFootSamples++;
                        }
                        // Example: 0.0015 m of drift on a 0.05 m foot gives a ratio of 0.03. The
                        // ratio is reported only and does not gate.
                        wr.maxDriftFootLengthRatio = wr.maxDriftMeters / foot.footLengthMeters;
                        // A window fails on per-vertex drift or penetration above tolerance.
                        // Centroid drift is never compared against a threshold.
                        if (wr.maxDriftMeters > spec.driftToleranceMeters || wr.maxPenetrationMeters > spec.penetrationToleranceMeters) { wr.status = "FAIL"; caseResult.status = "FAIL"; all = false; }
                        result.maxDriftMeters = Mathf.Max(result.maxDriftMeters, wr.maxDriftMeters);
                        result.maxPenetrationMeters = Mathf.Max(result.maxPenetrationMeters, wr.maxPenetrationMeters);
                        windowResults.Add(wr);
                    }
                    // A lifted-foot label must name a known foot that has no support window and is
                    // not listed twice, because Add returns false for a name already assigned.
                    if (test.nonSupportingFeet != null)
                        foreach (string name in test.nonSupportingFeet)
                            if (!feet.ContainsKey(name) || !assigned.Add(name)) throw new InvalidOperationException("An explicit lifted-foot label is invalid, duplicated or overlaps support windows.");
                    // For example, windows for two feet plus two lifted labels pass, while only
                    // three feet covered throws.
                    if (assigned.Count != 4) throw new InvalidOperationException("A contact case must account for all four feet through support windows or explicit lifted-foot labels.");
                    caseResult.windows = windowResults.ToArray(); caseReports.Add(caseResult);
                    Debug.Log("CAT_PRODUCTION_CONTACT_CASE " + test.name + " " + caseResult.status);
                }
                finally { if (graph.IsValid()) graph.Destroy(); Object.Destroy(baked); }
            }
            result.cases = caseReports.ToArray();
            // As in the deform pass, success also requires running outside the Editor.
            result.status = all && result.standalonePlayer ? "RUNTIME_PASS" : "FAIL";
        }
        catch (Exception error) { result.status = "FAIL"; result.error = error.ToString(); Debug.LogException(error); }
        finally { if (nodeTransforms != null) Restore(); gallery.motionRoot.SetPositionAndRotation(rootPosition, rootRotation); }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)));
        File.WriteAllText(output, JsonUtility.ToJson(result, true));
        Debug.Log("CAT_PRODUCTION_CONTACT_VALIDATION " + result.status + " " + output);
        Application.Quit(result.status == "RUNTIME_PASS" ? 0 : 2);
    }

    /// <summary>
    /// Samples each listed clip at the spec rate with the preview props placed. It records tag
    /// centroids and bounds, the shortest distance between every pair of tags, and from every tag
    /// to every prop surface. The report is a measurement and never becomes a pass.
    /// </summary>
    private void MeasureInteractions(string output)
    {
        // notTested lists what this measurement does not cover, carried into the report unchanged.
        var result = new InteractionResult { status = "UNVERIFIED", sourceHash = assets ? assets.sourceSha256 : "", standalonePlayer = !Application.isEditor,
            playerAssemblySha256 = AssemblyHash(),
            method = "Fixed exported anatomical tags; actual BakeMesh vertices; closest point on actual transformed prop triangles. Samples are measurements, not contact acceptance.",
            notTested = new[] { "Interaction contact windows/tolerances have not been approved by this measurement run.", "Human readability and all self intersections.", "Contact volume penetration and prop follow during combined autonomous sequences." } };
        // The presenter places and moves the preview props; without it the pass throws inside the
        // try block.
        var presenter = gallery.GetComponent<CatProductionPresenter>();
        try
        {
            var specPath = CatProductionGallery.Argument("-interactionTags", "");
            if (specPath.Length == 0) throw new InvalidOperationException("External fixed exported interaction tags are required.");
            var spec = JsonUtility.FromJson<InteractionSpec>(File.ReadAllText(specPath));
            if (spec == null || spec.sourceHash != assets.sourceSha256) throw new InvalidOperationException("Interaction tag hash differs from Player source.");
            if (spec.sampleRateHz < 60 || spec.sampleRateHz > 240 || spec.tags == null || spec.tags.Length == 0 || spec.clips == null || spec.clips.Length == 0)
                throw new InvalidOperationException("Interaction tags, clips and 60–240 Hz sampling are required.");
            if (!presenter) throw new InvalidOperationException("Preview supplies are missing from the production scene.");
            result.sampleRateHz = spec.sampleRateHz;
            skins = CatProductionAssets.OrderedSkins(gallery.actor);
            nodeTransforms = gallery.actor.GetComponentsInChildren<Transform>();
            restPositions = new Vector3[nodeTransforms.Length]; restRotations = new Quaternion[nodeTransforms.Length]; restScales = new Vector3[nodeTransforms.Length];
            for (int i = 0; i < nodeTransforms.Length; i++) { restPositions[i] = nodeTransforms[i].localPosition; restRotations[i] = nodeTransforms[i].localRotation; restScales[i] = nodeTransforms[i].localScale; }
            restShapes = new float[skins.Length][];
            for (int m = 0; m < skins.Length; m++) { restShapes[m] = new float[skins[m].sharedMesh.blendShapeCount]; for (int s = 0; s < restShapes[m].Length; s++) restShapes[m][s] = skins[m].GetBlendShapeWeight(s); }
            // Tag names must be unique, since later distances and lookups key on them.
            var tagNames = new HashSet<string>();
            foreach (var tag in spec.tags)
            {
                if (string.IsNullOrEmpty(tag.name) || !tagNames.Add(tag.name) || tag.mesh < 0 || tag.mesh >= skins.Length || tag.vertices == null || tag.vertices.Length == 0)
                    throw new InvalidOperationException("Invalid/duplicate interaction tag.");
                var seen = new HashSet<int>();
                foreach (int vertex in tag.vertices) if (vertex < 0 || vertex >= skins[tag.mesh].sharedMesh.vertexCount || !seen.Add(vertex))
                    throw new InvalidOperationException("Invalid/duplicate interaction vertex: " + tag.name);
            }
            var clips = new List<InteractionClipResult>();
            foreach (string clipName in spec.clips)
            {
                // Each clip starts from the rest pose, and the props are prepared for that clip
                // before any surface is read.
                Restore();
                int index = assets.FindClip(clipName);
                if (index < 0) throw new InvalidOperationException("Missing interaction clip " + clipName);
                presenter.PreparePreviewProps(clipName);
                // Surfaces are captured in world space at this moment. Except for PlayPaw they are
                // not re-read during the clip, so later prop movement is not reflected in their
                // distances.
                var surfaces = ReadInteractionSurfaces(presenter);
                var surfaceResults = new List<InteractionSurfaceResult>();
                // The per-clip surface list records bounds and kept triangle counts as read before
                // sampling.
                foreach (var surface in surfaces) surfaceResults.Add(new InteractionSurfaceResult { name = surface.name, min = surface.min, max = surface.max, triangles = surface.triangles.Length / 3 });
                var graph = PlayableGraph.Create("Actual interaction " + clipName);
                Mesh baked = new Mesh();
                var samples = new List<InteractionSample>();
                try
                {
                    graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
                    var playable = AnimationClipPlayable.Create(graph, assets.clips[index]);
                    playable.SetApplyFootIK(false); playable.SetApplyPlayableIK(false); playable.SetSpeed(0);
                    var playableOutput = AnimationPlayableOutput.Create(graph, "Actual interaction skin", gallery.Animator);
                    playableOutput.SetSourcePlayable(playable); graph.Play();
                    // Example: a 1.0 s clip at 60 Hz gives steps = 60, so 61 samples from 0 to 1.0
                    // inclusive.
                    float duration = assets.clipInfo[index].duration; int steps = Mathf.CeilToInt(duration * spec.sampleRateHz);
                    for (int step = 0; step <= steps; step++)
                    {
                        // The final step is clamped so a non-multiple duration still ends exactly
                        // at the clip end.
                        float time = Mathf.Min(duration, step / (float)spec.sampleRateHz);
                        // UpdateToyMotion is given the same time as the pose, so props and pose
                        // correspond to one moment.
                        playable.SetTime(time); graph.Evaluate(0f); presenter.UpdateToyMotion(clipName, time);
                        // For PlayPaw the surfaces are re-read after UpdateToyMotion on every
                        // step, and their bounds are stored per sample; the other clips reuse the
                        // surfaces read before sampling.
                        if (clipName == "PlayPaw")
                        {
                            surfaces = ReadInteractionSurfaces(presenter);
                            var sr = new List<InteractionSurfaceResult>();
                            foreach (var surface in surfaces) sr.Add(new InteractionSurfaceResult { name = surface.name, min = surface.min, max = surface.max, triangles = surface.triangles.Length / 3 });
                            var dynamicSurfaces = sr.ToArray();
                            var tagResults = new List<InteractionTagResult>();
                            var worldPoints = new Dictionary<string, Vector3[]>();
                            var meshes = new Dictionary<int, Vector3[]>();
                            foreach (var tag in spec.tags)
                            {
                                // Each mesh is baked at most once per step and shared by every tag
                                // on it.
                                if (!meshes.TryGetValue(tag.mesh, out var vertices)) { skins[tag.mesh].BakeMesh(baked); vertices = baked.vertices; meshes.Add(tag.mesh, vertices); }
                                var points = new Vector3[tag.vertices.Length]; var tagResult = new InteractionTagResult { name = tag.name, mesh = tag.mesh, taggedVertices = points.Length };
                                for (int i = 0; i < points.Length; i++)
                                {
                                    var point = skins[tag.mesh].transform.TransformPoint(vertices[tag.vertices[i]]);
                                    if (!IsFinite(point.x) || !IsFinite(point.y) || !IsFinite(point.z)) throw new InvalidOperationException("Nonfinite interaction vertex.");
                                    // The centroid accumulates a running sum, and min and max
                                    // start from the first point so they are true bounds of the
                                    // tag.
                                    points[i] = point; tagResult.centroid += point; if (i == 0) { tagResult.min = point; tagResult.max = point; } else { tagResult.min = Vector3.Min(tagResult.min, point); tagResult.max = Vector3.Max(tagResult.max, point); }
                                }
                                tagResult.centroid /= points.Length; tagResults.Add(tagResult); worldPoints.Add(tag.name, points);
                            }
                            var distances = new List<InteractionDistance>();
                            // Every unordered tag pair is measured once, e.g. 4 tags give 6 pairs,
                            // by brute force over all point pairs.
                            for (int i = 0; i < spec.tags.Length; i++)
                                for (int j = i + 1; j < spec.tags.Length; j++)
                                {
                                    var report = new InteractionDistance { subjectTag = spec.tags[i].name, target = spec.tags[j].name, distanceMeters = float.PositiveInfinity };
                                    foreach (var point in worldPoints[report.subjectTag]) foreach (var other in worldPoints[report.target])
                                        {
                                            float d = (point - other).magnitude;
                                            if (d < report.distanceMeters) { report.distanceMeters = d; report.actualSubject = point; report.actualTarget = other; }
                                        }
                                    distances.Add(report);
                                }
                            // Each tag point is tested against every kept triangle, and SetNearest
                            // keeps the overall closest point pair.
                            foreach (var tag in spec.tags)
                                foreach (var surface in surfaces)
                                {
                                    var report = new InteractionDistance { subjectTag = tag.name, target = surface.name, distanceMeters = float.PositiveInfinity };
                                    foreach (var point in worldPoints[tag.name]) for (int i = 0; i < surface.triangles.Length; i += 3)
                                        {
                                            var other = ClosestPointTriangle(point, surface.vertices[surface.triangles[i]], surface.vertices[surface.triangles[i + 1]], surface.vertices[surface.triangles[i + 2]]);
                                            SetNearest(report, point, other);
                                        }
                                    distances.Add(report);
                                }
                            samples.Add(new InteractionSample { time = time, tags = tagResults.ToArray(), distances = distances.ToArray(), dynamicSurfaces = dynamicSurfaces });
                        }
                        else
                        {
                            // Same measurement as the PlayPaw branch, using the surfaces captured
                            // before sampling and without per-sample surface bounds.
                            var tagResults = new List<InteractionTagResult>();
                            var worldPoints = new Dictionary<string, Vector3[]>();
                            var meshes = new Dictionary<int, Vector3[]>();
                            foreach (var tag in spec.tags)
                            {
                                if (!meshes.TryGetValue(tag.mesh, out var vertices)) { skins[tag.mesh].BakeMesh(baked); vertices = baked.vertices; meshes.Add(tag.mesh, vertices); }
                                var points = new Vector3[tag.vertices.Length]; var tagResult = new InteractionTagResult { name = tag.name, mesh = tag.mesh, taggedVertices = points.Length };
                                for (int i = 0; i < points.Length; i++)
                                {
                                    var point = skins[tag.mesh].transform.TransformPoint(vertices[tag.vertices[i]]);
                                    if (!IsFinite(point.x) || !IsFinite(point.y) || !IsFinite(point.z)) throw new InvalidOperationException("Nonfinite interaction vertex.");
                                    points[i] = point; tagResult.centroid += point; if (i == 0) { tagResult.min = point; tagResult.max = point; } else { tagResult.min = Vector3.Min(tagResult.min, point); tagResult.max = Vector3.Max(tagResult.max, point); }
                                }
                                tagResult.centroid /= points.Length; tagResults.Add(tagResult); worldPoints.Add(tag.name, points);
                            }
                            var distances = new List<InteractionDistance>();
                            for (int i = 0; i < spec.tags.Length; i++)
                                for (int j = i + 1; j < spec.tags.Length; j++)
                                {
                                    var report = new InteractionDistance { subjectTag = spec.tags[i].name, target = spec.tags[j].name, distanceMeters = float.PositiveInfinity };
                                    foreach (var point in worldPoints[report.subjectTag]) foreach (var other in worldPoints[report.target])
                                        {
                                            float d = (point - other).magnitude;
                                            if (d < report.distanceMeters) { report.distanceMeters = d; report.actualSubject = point; report.actualTarget = other; }
                                        }
                                    distances.Add(report);
                                }
                            foreach (var tag in spec.tags)
                                foreach (var surface in surfaces)
                                {
                                    var report = new InteractionDistance { subjectTag = tag.name, target = surface.name, distanceMeters = float.PositiveInfinity };
                                    foreach (var point in worldPoints[tag.name]) for (int i = 0; i < surface.triangles.Length; i += 3)
                                        {
                                            var other = ClosestPointTriangle(point, surface.vertices[surface.triangles[i]], surface.vertices[surface.triangles[i + 1]], surface.vertices[surface.triangles[i + 2]]);
                                            SetNearest(report, point, other);
                                        }
                                    distances.Add(report);
                                }
                            samples.Add(new InteractionSample { time = time, tags = tagResults.ToArray(), distances = distances.ToArray() });
                        }
                    }
                    // -1 marks that no primary distance has been found yet.
                    var clipResult = new InteractionClipResult { clip = clipName, surfaces = surfaceResults.ToArray(), samples = samples.ToArray(), closestDistanceMeters = -1f };
                    foreach (var sample in samples)
                        foreach (var d in sample.distances)
                        {
                            // Only the clip's primary subject/target pairing competes for the
                            // closest moment; all other distances are reported only.
                            if (!IsPrimaryInteraction(clipName, d.subjectTag, d.target)) continue;
                            // Ties keep the earlier sample because the comparison is strict.
                            if (clipResult.closestDistanceMeters < 0f || d.distanceMeters < clipResult.closestDistanceMeters)
                            { clipResult.closestDistanceMeters = d.distanceMeters; clipResult.closestTime = sample.time; clipResult.closestSubject = d.subjectTag; clipResult.closestTarget = d.target; }
                        }
                    clips.Add(clipResult);
                    // Captures the pose left by the last sampled step.
                    gallery.SetView(45); gallery.Capture(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output)), "Interactions", clipName + "_last.png"), 512);
                    // When a primary distance exists, the pose and props are re-evaluated at that
                    // time and captured from three yaw views, each at 512 and 192 px.
                    if (clipResult.closestDistanceMeters >= 0f)
                    {
                        playable.SetTime(clipResult.closestTime); graph.Evaluate(0f); presenter.UpdateToyMotion(clipName, clipResult.closestTime);
                        foreach (float view in new[] { 0f, 45f, 90f })
                        {
                            gallery.SetView(view);
                            // Views 0, 45 and 90 map to file suffixes front, front45 and side.
                            string name = view == 0f ? "front" : view == 45f ? "front45" : "side";
                            gallery.Capture(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output)), "Interactions", clipName + "_closest_" + name + ".png"), 512);
                            gallery.Capture(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output)), "Interactions", clipName + "_closest_" + name + "_192.png"), 192);
                        }
                    }
                }
                finally { if (graph.IsValid()) graph.Destroy(); Object.Destroy(baked); }
            }
            // Completion always yields MEASURED_NOT_ACCEPTED, which is also the only status that
            // exits with code 0.
            result.clips = clips.ToArray(); result.status = "MEASURED_NOT_ACCEPTED";
        }
        catch (Exception error) { result.status = "FAIL"; result.error = error.ToString(); Debug.LogException(error); }
        finally { if (nodeTransforms != null) Restore(); if (presenter) presenter.ClearPreviewProps(); }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)));
        File.WriteAllText(output, JsonUtility.ToJson(result, true));
        Debug.Log("CAT_PRODUCTION_INTERACTION_MEASUREMENT " + result.status + " " + output);
        Application.Quit(result.status == "MEASURED_NOT_ACCEPTED" ? 0 : 2);
    }

    /// <summary>
    /// Collects the active prop meshes and converts their vertices to world space. It drops
    /// degenerate triangles and, for container contents, every triangle not lying on the top
    /// surface. Throws when a mesh keeps no triangle.
    /// </summary>
    private static List<InteractionSurface> ReadInteractionSurfaces(CatProductionPresenter presenter)
    {
        var result = new List<InteractionSurface>();
        // RubTarget is a component, so its GameObject is used, or null when there is no target.
        foreach (var root in new[] {
            presenter.foodBowl, presenter.waterBowl, presenter.toy, presenter.litterBox,
            presenter.RubTarget ? presenter.RubTarget.gameObject : null })
        {
            // Inactive or missing props are skipped, so a clip only measures against props that
            // PreparePreviewProps has shown.
            if (!root || !root.activeInHierarchy) continue;
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>())
            {
                var mesh = filter.sharedMesh; if (!mesh) continue;
                // World vertices are computed once per mesh; min and max are seeded from the first
                // vertex and stay at zero for an empty mesh.
                var local = mesh.vertices; var wv = new Vector3[local.Length];
                var min = Vector3.zero; var max = Vector3.zero;
                for (int i = 0; i < wv.Length; i++)
                { wv[i] = filter.transform.TransformPoint(local[i]); if (i == 0) { min = max = wv[i]; } else { min = Vector3.Min(min, wv[i]); max = Vector3.Max(max, wv[i]); } }
                var tris = mesh.triangles; var kept = new List<int>();
                // Inner meshes named Contents or Sand, under roots without a CatDesktopProp, are
                // reduced to their top face.
                bool containerInterior = !root.GetComponent<CatDesktopProp>() && (filter.name == "Contents" || filter.name == "Sand");
                // The i + 2 bound ignores a trailing partial triangle.
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    // Drops zero-area triangles, whose cross product has a squared length below
                    // 1e-20.
                    if (Vector3.Cross(wv[b] - wv[a], wv[c] - wv[a]).sqrMagnitude < 1e-20f) continue;
                    // Keeps a container triangle only when all three vertices lie within 1e-6 m of
                    // the mesh's highest world y.
                    if (containerInterior && (wv[a].y < max.y - 0.000001f || wv[b].y < max.y - 0.000001f || wv[c].y < max.y - 0.000001f)) continue;
                    kept.AddRange(new[] { a, b, c });
                }
                var triangles = kept.ToArray();
                // Each read mesh must keep at least one triangle, or the whole interaction run
                // fails.
                if (triangles.Length == 0) throw new InvalidOperationException("No actual interaction surface triangles: " + root.name + "/" + filter.name);
                // The surface name joins root and filter, e.g. a bowl's Contents mesh becomes
                // "<root>/Contents", which IsPrimaryInteraction matches by suffix.
                result.Add(new InteractionSurface { name = root.name + "/" + filter.name, vertices = wv, triangles = triangles, min = min, max = max });
            }
        }
        return result;
    }

    /// <summary>
    /// Keeps the shortest distance seen so far; equal distances leave the earlier pair in place.
    /// </summary>
    private static void SetNearest(InteractionDistance report, Vector3 p, Vector3 q)
    {
        float distance = (p - q).magnitude;
        if (distance < report.distanceMeters) { report.distanceMeters = distance; report.actualSubject = p; report.actualTarget = q; }
    }

    /// <summary>
    /// Decides which subject/target pairs count toward a clip's closest moment. Clip prefixes are
    /// matched case-sensitively and subject keywords case-insensitively. Example: clip DrinkWater,
    /// subject TongueTip, target "WaterBowl/Contents" gives true.
    /// </summary>
    private static bool IsPrimaryInteraction(string clip, string subject, string target)
    {
        bool tongue = subject.IndexOf("tongue", StringComparison.OrdinalIgnoreCase) >= 0;
        bool paw = subject.IndexOf("paw", StringComparison.OrdinalIgnoreCase) >= 0;
        // Drink and Eat clips look at tongue tags against any Contents surface.
        if (clip.StartsWith("Drink", StringComparison.Ordinal) || clip.StartsWith("Eat", StringComparison.Ordinal)) return tongue && target.EndsWith("/Contents", StringComparison.Ordinal);
        if (clip.StartsWith("Groom", StringComparison.Ordinal)) return tongue && target == "FrontRightPawTop";
        // Play clips require the subject to be exactly FrontRightPaw and the target a Ball
        // surface.
        if (clip.StartsWith("Play", StringComparison.Ordinal)) return paw && subject == "FrontRightPaw" && target.EndsWith("/Ball", StringComparison.Ordinal);
        // Any other clip counts only when it is RubHand, with a cheek tag against a surface under
        // "Visible rub hand/".
        return clip == "RubHand" && subject.IndexOf("cheek", StringComparison.OrdinalIgnoreCase) >= 0 && target.StartsWith("Visible rub hand/", StringComparison.Ordinal);
    }

    /// <summary>
    /// Closest point on triangle abc to p. It tests the vertex regions of a and b, edge ab, vertex
    /// c, edge ac and edge bc, and otherwise projects into the interior with barycentric weights.
    /// Example: a=(0,0,0), b=(1,0,0), c=(0,1,0), p=(0.25,0.25,1) gives va=0.5, vb=vc=0.25, so the
    /// result is (0.25,0.25,0).
    /// </summary>
    private static Vector3 ClosestPointTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        var ab = b - a; var ac = c - a; var ap = p - a;
        float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
        // p lies beyond a on both edges from a, so a is closest.
        if (d1 <= 0f && d2 <= 0f) return a;
        var bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
        if (d3 >= 0f && d4 <= d3) return b;
        float vc = d1 * d4 - d3 * d2;
        // vc ≤ 0 puts p outside edge ab while between a and b, so it is projected onto ab.
        if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
        var cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0f && d5 <= d6) return c;
        float vb = d5 * d2 - d1 * d6;
        if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
        float va = d3 * d6 - d5 * d4;
        if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
        // A near-zero denominator would only arise for a degenerate triangle; a is then returned
        // instead of dividing.
        float denom = va + vb + vc; if (Mathf.Abs(denom) < 1e-20f) return a;
        return a + ab * (vb / denom) + ac * (vc / denom);
    }

    private static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

    /// <summary>
    /// SHA-256 of the file this script's assembly was loaded from, as lowercase hex without
    /// separators, or "UNAVAILABLE" when there is no file location.
    /// </summary>
    private static string AssemblyHash()
    {
        var path = typeof(CatProductionValidation).Assembly.Location;
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "UNAVAILABLE";
        using (var stream = File.OpenRead(path))
        using (var algorithm = SHA256.Create()) return BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Returns every captured node to its rest TRS and every skin to its rest blend weights. It
    /// needs the snapshot taken in the current pass, and it moves neither the motion root nor
    /// renderer settings.
    /// </summary>
    private void Restore()
    {
        for (int i = 0; i < nodeTransforms.Length; i++)
        { nodeTransforms[i].localPosition = restPositions[i]; nodeTransforms[i].localRotation = restRotations[i]; nodeTransforms[i].localScale = restScales[i]; }
        for (int m = 0; m < skins.Length; m++)
            for (int s = 0; s < restShapes[m].Length; s++) skins[m].SetBlendShapeWeight(s, restShapes[m][s]);
    }

    /// <summary>
    /// An oriented box taken from a cube mesh. min and max are mesh-local bounds, and axisMeters
    /// gives the world length of one local unit along each axis.
    /// </summary>
    public sealed class PrimitiveBox
    {
        public string name;
        public Matrix4x4 worldToLocal, localToWorld;
        public Vector3 min, max, axisMeters;
    }

    /// <summary>
    /// Rim box evidence for one clip. comparedVertices counts every vertex-box test, and
    /// strictInteriorVertices counts those strictly inside. The worst fields record the deepest
    /// inside point.
    /// </summary>
    [Serializable] public sealed class TrayBoxEvidence
    {
        public string name;
        public Vector3 localMin, localMax;
        public float[] localToWorld;
        public long comparedVertices, strictInteriorVertices;
        public float maximumInteriorDepthMeters;
        public float worstTime;
        public int worstMesh, worstVertex;
        public Vector3 worstWorldPoint, worstBoxLocalPoint;
    }
    /// <summary>
    /// Per-clip tray evidence. Sole samples outside the sand footprint fail the clip, and the
    /// worstOutside fields record the last such sample rather than the farthest.
    /// </summary>
    [Serializable] public sealed class TrayClipEvidence
    {
        public string clip, status;
        public float duration;
        public int frames, meshCount;
        public long comparedVertices, soleSamples, soleVerticesOutsideSand;
        public float maximumSoleFloorPenetrationMeters;
        public float worstOutsideTime;
        public string worstOutsideFoot;
        public Vector3 worstOutsideWorldPoint;
        public TrayBoxEvidence[] rimBoxes;
    }
    /// <summary>
    /// Litter-tray report, with status RUNTIME_PASS, FAIL or, if the pass never finishes,
    /// UNVERIFIED.
    /// </summary>
    [Serializable] public sealed class TrayResult
    {
        public string status;
        public string error, sourceHash, playerAssemblySha256;
        public string method;
        public bool standalonePlayer;
        public int sampleRateHz;
        public TrayClipEvidence[] clips;
        public string[] notTested;
    }

    /// <summary>
    /// Accepts only a cube-like mesh whose vertices all sit on its bounds and whose world transform
    /// has orthogonal, non-zero axes. Under those conditions the mesh bounds together with the
    /// transform describe the solid exactly.
    /// </summary>
    public static PrimitiveBox PreparePrimitiveBox(MeshFilter filter)
    {
        if (!filter || !filter.sharedMesh) throw new InvalidOperationException("Missing actual primitive-box mesh.");
        var mesh = filter.sharedMesh; var bounds = mesh.bounds;
        // 24 vertices and 36 indices match a six-face cube with separate vertices per face.
        if (mesh.vertexCount != 24 || mesh.triangles.Length != 36)
            throw new InvalidOperationException("Box validation only supports actual unit-cube primitives.");
        // Each coordinate of each vertex must be within 1e-6 of that axis's min or max, which
        // rules out meshes with vertices inside a face.
        foreach (var vertex in mesh.vertices)
            for (int axis = 0; axis < 3; axis++)
                if (Mathf.Min(Mathf.Abs(vertex[axis] - bounds.min[axis]), Mathf.Abs(vertex[axis] - bounds.max[axis])) > 0.000001f)
                    throw new InvalidOperationException("Box mesh has a non-corner vertex; bounds are not an exact solid.");
        // The first three matrix columns are the world-space images of the local axes, scale
        // included.
        var localToWorld = filter.transform.localToWorldMatrix;
        Vector3 x = localToWorld.GetColumn(0); Vector3 y = localToWorld.GetColumn(1); Vector3 z = localToWorld.GetColumn(2);
        // Zero-length axes and any pair of axes whose normalized dot product exceeds 0.00001 are
        // rejected, since a sheared box would make per-axis depth meaningless.
        if (x.magnitude <= 0 || y.magnitude <= 0 || z.magnitude <= 0 ||
            Mathf.Abs(Vector3.Dot(x.normalized, y.normalized)) > 0.00001f ||
            Mathf.Abs(Vector3.Dot(x.normalized, z.normalized)) > 0.00001f ||
            Mathf.Abs(Vector3.Dot(y.normalized, z.normalized)) > 0.00001f)
            throw new InvalidOperationException("Primitive-box transform is singular or sheared; exact OBB validation is unsupported.");
        // Appending the sibling index keeps identically named boxes distinct, e.g. "Rim_2".
        return new PrimitiveBox {
            name = filter.name + "_" + filter.transform.GetSiblingIndex(),
            min = bounds.min, max = bounds.max, localToWorld = localToWorld, worldToLocal = localToWorld.inverse,
            axisMeters = new Vector3(x.magnitude, y.magnitude, z.magnitude)
        };
    }

    /// <summary>
    /// True when the point lies strictly inside the box; points on a face count as outside. The
    /// depth is the distance to the nearest face in meters. Example: bounds ±0.5, axisMeters (0.4,
    /// 0.02, 0.05), local (0.3, 0.1, 0) gives x 0.08, y 0.008 and z 0.025, so 0.008.
    /// </summary>
    public static bool TryPrimitiveBoxInterior(PrimitiveBox box, Vector3 world, out Vector3 local, out float depthMeters)
    {
        local = box.worldToLocal.MultiplyPoint3x4(world); depthMeters = 0f;
        // A non-finite point throws rather than being treated as outside.
        if (!IsFinite(local.x) || !IsFinite(local.y) || !IsFinite(local.z)) throw new InvalidOperationException("Non-finite point in actual box validation.");
        if (local.x <= box.min.x || local.x >= box.max.x || local.y <= box.min.y || local.y >= box.max.y || local.z <= box.min.z || local.z >= box.max.z)
            return false;
        // The local distance to the nearer face on each axis is scaled to meters by that axis's
        // world length.
        float dx = Mathf.Min(local.x - box.min.x, box.max.x - local.x) * box.axisMeters.x;
        float dy = Mathf.Min(local.y - box.min.y, box.max.y - local.y) * box.axisMeters.y;
        float dz = Mathf.Min(local.z - box.min.z, box.max.z - local.z) * box.axisMeters.z;
        depthMeters = Mathf.Min(dx, Mathf.Min(dy, dz));
        return true;
    }

    /// <summary>
    /// Plays the four litter clips with the tray props shown and the motion root fixed. Every
    /// frame, every vertex of every skin must stay out of the four Rim boxes. Every tagged sole
    /// vertex must stay inside the sand footprint and not sink below the sand top beyond tolerance.
    /// </summary>
    private void ValidateLitterTray(string output)
    {
        // The rate is fixed at 60 Hz here, and spec.sampleRateHz is not read.
        var result = new TrayResult { status = "UNVERIFIED", sourceHash = assets ? assets.sourceSha256 : "",
            playerAssemblySha256 = AssemblyHash(), standalonePlayer = !Application.isEditor, sampleRateHz = 60,
            method = "Actual Player BakeMesh all ten meshes and all actual primitive Rim OBBs at60Hz including endpoints. Strict interior excludes boundary. Raw clips use the real preview prop anchor; this is not a live Core workflow.",
            notTested = new[] {
                "Triangle-edge or face intersections without an interior vertex.",
                "True Core composite entry/exit motion; requires independent live probe.",
                "General self intersections and subjective appearance." }
        };
        var presenter = gallery.GetComponent<CatProductionPresenter>();
        // The motion root is reset at each clip and stays put during sampling, so clip motion
        // alone moves the actor relative to the tray.
        var rootPosition = gallery.motionRoot.position; var rootRotation = gallery.motionRoot.rotation;
        try
        {
            if (!presenter || !presenter.litterBox) throw new InvalidOperationException("Actual production litter tray is missing.");
            // A tray carrying CatDesktopProp is refused, because this pass only handles Rim and
            // Sand meshes that pass PreparePrimitiveBox.
            if (presenter.litterBox.GetComponent<CatDesktopProp>())
                throw new InvalidOperationException("Legacy primitive Rim-box validation does not cover the imported rounded basin. Use the replacement-prop evidence; full mesh penetration acceptance is not certified.");
            var specPath = CatProductionGallery.Argument("-contactSpec", "");
            if (string.IsNullOrEmpty(specPath)) throw new InvalidOperationException("External source-tagged sole contactSpec is required.");
            // The contact spec supplies the sole tags, hash and penetration tolerance. floorMeters
            // is not read, because the floor height comes from the sand mesh.
            var spec = JsonUtility.FromJson<ContactSpec>(File.ReadAllText(specPath));
            if (spec == null || spec.sourceHash != assets.sourceSha256 || spec.feet == null || spec.feet.Length != 4)
                throw new InvalidOperationException("Tray sole tag hash/count differs from the built Player.");
            if (spec.penetrationToleranceMeters <= 0f || spec.penetrationToleranceMeters > 0.001f)
                throw new InvalidOperationException("Tray sole floor tolerance may not exceed1mm.");
            skins = CatProductionAssets.OrderedSkins(gallery.actor);
            nodeTransforms = gallery.actor.GetComponentsInChildren<Transform>();
            restPositions = new Vector3[nodeTransforms.Length]; restRotations = new Quaternion[nodeTransforms.Length]; restScales = new Vector3[nodeTransforms.Length];
            for (int i = 0; i < nodeTransforms.Length; i++) { restPositions[i] = nodeTransforms[i].localPosition; restRotations[i] = nodeTransforms[i].localRotation; restScales[i] = nodeTransforms[i].localScale; }
            restShapes = new float[skins.Length][];
            for (int m = 0; m < skins.Length; m++) { restShapes[m] = new float[skins[m].sharedMesh.blendShapeCount]; for (int s = 0; s < restShapes[m].Length; s++) restShapes[m][s] = skins[m].GetBlendShapeWeight(s); }
            var clipResults = new List<TrayClipEvidence>(); bool all = true;
            // Fixed clip list; a missing clip or a hidden tray throws and fails the whole run.
            foreach (string clipName in new[] { "LitterEnter", "LitterUse", "LitterScrape", "LitterExit" })
            {
                // Each clip starts from the rest pose with the root reset, then the props are
                // arranged for that clip.
                Restore(); gallery.motionRoot.SetPositionAndRotation(rootPosition, rootRotation);
                presenter.PreparePreviewProps(clipName);
                if (!presenter.litterBox.activeInHierarchy) throw new InvalidOperationException("Preview did not show the real litter tray.");
                int index = assets.FindClip(clipName);
                if (index < 0) throw new InvalidOperationException("Missing actual litter clip " + clipName);
                float duration = assets.clipInfo[index].duration;
                var clipResult = new TrayClipEvidence { clip = clipName, duration = duration, status = "TECH_PASS", meshCount = skins.Length };
                var boxes = new List<PrimitiveBox>(); var results = new List<TrayBoxEvidence>();
                MeshFilter sandFilter = null;
                // Finds the Sand mesh, with the last one winning if several exist, and turns every
                // filter whose name starts with Rim into a box with its own evidence entry.
                foreach (var filter in presenter.litterBox.GetComponentsInChildren<MeshFilter>())
                {
                    if (filter.name == "Sand") { sandFilter = filter; continue; }
                    if (!filter.name.StartsWith("Rim", StringComparison.Ordinal)) continue;
                    var box = PreparePrimitiveBox(filter); boxes.Add(box); var matrix = new float[16];
                    for (int i = 0; i < 16; i++) matrix[i] = box.localToWorld[i];
                    results.Add(new TrayBoxEvidence { name = box.name, localMin = box.min, localMax = box.max, localToWorld = matrix });
                }
                // Exactly four Rim boxes plus a sand mesh are required.
                if (boxes.Count != 4 || !sandFilter) throw new InvalidOperationException("Four actual Rim boxes and the actual sand surface are required.");
                // The sand is checked as a primitive box too, so its bounds define the footprint
                // and its top face the floor.
                var sand = PreparePrimitiveBox(sandFilter);
                var sandUp = sandFilter.transform.TransformDirection(Vector3.up).normalized;
                // The sand's local up must match world up to within a dot product of 0.999999, so
                // its top face is a horizontal plane.
                if (Vector3.Dot(sandUp, Vector3.up) < 0.999999f) throw new InvalidOperationException("Tray floor validation requires an upright sand plane.");
                // Floor height is the world y of a corner on the sand's top face; uprightness
                // makes every top point share it.
                float floorWorldY = sandFilter.transform.TransformPoint(new Vector3(sand.min.x, sand.max.y, sand.min.z)).y;
                var graph = PlayableGraph.Create("Actual litter tray " + clipName);
                Mesh baked = new Mesh();
                try
                {
                    graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
                    var playable = AnimationClipPlayable.Create(graph, assets.clips[index]);
                    playable.SetApplyFootIK(false); playable.SetApplyPlayableIK(false); playable.SetSpeed(0);
                    // The infinite duration removes the playable's own end time, so only SetTime
                    // decides the sampled frame up to the clip end.
                    playable.SetDuration(double.PositiveInfinity);
                    var playableOutput = AnimationPlayableOutput.Create(graph, "Actual tray skin", gallery.Animator);
                    playableOutput.SetSourcePlayable(playable); graph.Play();
                    // Example: a 2.0 s clip gives steps = 120 and 121 frames from 0 to 2.0.
                    int steps = (int)Math.Ceiling(duration * result.sampleRateHz);
                    for (int step = 0; step <= steps; step++)
                    {
                        float time = Mathf.Min(step / (float)result.sampleRateHz, duration);
                        playable.SetTime(time); graph.Evaluate(0f);
                        // Holds world-space vertices per skin for this frame, for the sole checks
                        // below.
                        var meshVertices = new Vector3[skins.Length][];
                        for (int m = 0; m < skins.Length; m++)
                        {
                            skins[m].BakeMesh(baked); var vertices = baked.vertices;
                            var localToWorld = skins[m].transform.localToWorldMatrix;
                            for (int v = 0; v < vertices.Length; v++)
                            {
                                // The baked array is overwritten in place with world positions and
                                // is kept in meshVertices.
                                var world = localToWorld.MultiplyPoint3x4(vertices[v]); vertices[v] = world;
                                // Every vertex of every mesh is tested against all four boxes.
                                for (int b = 0; b < boxes.Count; b++)
                                {
                                    var evidence = results[b]; evidence.comparedVertices++;
                                    if (TryPrimitiveBoxInterior(boxes[b], world, out var boxLocal, out float depth))
                                    {
                                        // Any strictly interior vertex fails the clip and the
                                        // report, whatever its depth; depth only chooses which
                                        // vertex is recorded as worst.
                                        evidence.strictInteriorVertices++; all = false; clipResult.status = "FAIL";
                                        if (depth > evidence.maximumInteriorDepthMeters)
                                        {
                                            evidence.maximumInteriorDepthMeters = depth; evidence.worstMesh = m;
                                            evidence.worstVertex = v; evidence.worstTime = time;
                                            evidence.worstWorldPoint = world; evidence.worstBoxLocalPoint = boxLocal;
                                        }
                                    }
                                }
                            }
                            meshVertices[m] = vertices; clipResult.comparedVertices += vertices.Length;
                        }
                        // Foot tags are checked against the baked arrays on every frame, since the
                        // spec's vertex indices were not checked earlier in this pass.
                        foreach (var foot in spec.feet)
                        {
                            if (foot.mesh < 0 || foot.mesh >= skins.Length || foot.vertices == null || foot.vertices.Length == 0)
                                throw new InvalidOperationException("Invalid actual sole mesh/tag.");
                            foreach (int vertexIndex in foot.vertices)
                            {
                                if (vertexIndex < 0 || vertexIndex >= meshVertices[foot.mesh].Length) throw new InvalidOperationException("Invalid actual sole vertex.");
                                var world = meshVertices[foot.mesh][vertexIndex];
                                // Sole positions are expressed in the sand's local frame so the
                                // footprint test is axis-aligned.
                                var local = sand.worldToLocal.MultiplyPoint3x4(world);
                                clipResult.soleSamples++;
                                // Only x and z are tested, with points on the boundary counting as
                                // inside; height is handled by the penetration check.
                                if (local.x < sand.min.x || local.x > sand.max.x || local.z < sand.min.z || local.z > sand.max.z)
                                {
                                    clipResult.soleVerticesOutsideSand++; clipResult.worstOutsideTime = time;
                                    clipResult.worstOutsideFoot = foot.name; clipResult.worstOutsideWorldPoint = world;
                                    all = false; clipResult.status = "FAIL";
                                }
                                // Penetration is how far a sole vertex lies below the sand top, or
                                // 0 when above it.
                                clipResult.maximumSoleFloorPenetrationMeters = Mathf.Max(clipResult.maximumSoleFloorPenetrationMeters,
                                    Mathf.Max(0f, floorWorldY - world.y));
                            }
                        }
                        clipResult.frames++;
                    }
                    // Penetration is checked once per clip against the worst value over every
                    // frame and foot.
                    if (clipResult.maximumSoleFloorPenetrationMeters > spec.penetrationToleranceMeters) { all = false; clipResult.status = "FAIL"; }
                    clipResult.rimBoxes = results.ToArray(); clipResults.Add(clipResult);
                    Debug.Log("CAT_LITTER_TRAY_CASE " + clipName + " " + clipResult.status);
                }
                finally { if (graph.IsValid()) graph.Destroy(); Object.Destroy(baked); }
            }
            // Success needs no rim intrusion, no sole outside the sand and no excess penetration
            // in all four clips, plus a standalone Player.
            result.clips = clipResults.ToArray(); result.status = all && result.standalonePlayer ? "RUNTIME_PASS" : "FAIL";
        }
        catch (Exception error) { result.status = "FAIL"; result.error = error.ToString(); Debug.LogException(error); }
        finally { if (nodeTransforms != null) Restore(); gallery.motionRoot.SetPositionAndRotation(rootPosition, rootRotation); if (presenter) presenter.ClearPreviewProps(); }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)));
        File.WriteAllText(output, JsonUtility.ToJson(result, true));
        Debug.Log("CAT_LITTER_TRAY_VALIDATION " + result.status + " " + output);
        Application.Quit(result.status == "RUNTIME_PASS" ? 0 : 2);
    }
}
