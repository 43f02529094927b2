/*
 * Drives a rigged cat model's Unity animation from Core frames and events. It changes only
 * presentation objects: the graph, the motion root, props and captions. Bind builds a manually
 * evaluated PlayableGraph with a two-slot body crossfade mixer on layer 0, a masked reaction
 * overlay on layer 1 and a masked ear/tail micro clip on layer 2. ApplyEnvelope and Apply take
 * events in eventId order and either animate each one through Consume or, on synchronization,
 * reset and rebuild a single visible body intention. Update advances the graph and steps turns,
 * walking segments, clip chaining and idle stages. LateUpdate re-evaluates at zero time, drives
 * root yaw and position from clip time, adds gaze, and records completion lag and rates as
 * ValidationFailures codes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

/// <summary>Appends Unity animation to the pinned co-simulation Core without mutating simulation state.</summary>
public sealed class CatProductionPresenter : MonoBehaviour
{
    /// <summary>Contract 0.6/1 calmer rates: walking 50 mm/s and a 30 degree/s body turn.</summary>
    public float referenceMoveSpeed = 0.05f;
    /// <summary>Playback may lag only briefly under a backlog and must then catch up.</summary>
    public float maximumTransitionLag = 1.5f;
    /// <summary>The model actor produced from the non-destructively updated prefab.</summary>
    public GameObject actor;
    /// <summary>Parent put back on firmware heading by the existing model calibration.</summary>
    public Transform motionRoot;
    /// <summary>Game-view camera informing only presentation and audio.</summary>
    public Camera view;
    /// <summary>Required tri-state browsing clips; Mecanim is never used for playback.</summary>
    public AnimationClip[] clips = System.Array.Empty<AnimationClip>();
    /// <summary>Required five bone-only presentation micro layers.</summary>
    public AnimationClip[] microClips = System.Array.Empty<AnimationClip>();
    /// <summary>
    /// Registered by RegisterItems under the FoodBowl, WaterBowl, Bed, LitterBox and Toy keys and
    /// hidden at bind; PositionItem moves the travel target to the walk destination.
    /// </summary>
    public GameObject foodBowl;
    public GameObject waterBowl;
    public GameObject bed;
    public GameObject litterBox;
    public GameObject toy;
    /// <summary>
    /// Shown only while Time.time is before rubUntil, placed by PositionRubTarget at a fixed offset
    /// in actor space.
    /// </summary>
    public Transform RubTarget;

    /// <summary>
    /// One row of playback-rate evidence, added by RecordPlaybackRate whenever the generation,
    /// clip, rate, goal or phase changes; Serializable so JsonUtility can write it.
    /// </summary>
    [Serializable]
    private sealed class PlaybackSample
    {
        public string clip, goal, phase, classification;
        public int generation, eventId;
        public float wallSeconds, coreSeconds, actualRate;
        public double clipSeconds;
    }

    /// <summary>
    /// Root object that WritePlaybackEvidence serializes with JsonUtility.
    /// </summary>
    [Serializable]
    private sealed class PlaybackEvidence
    {
        public string label, sourceHash, clockScope;
        public bool slowPresentation;
        public float unityTimeScale;
        public PlaybackSample[] samples;
    }

    /// <summary>
    /// Appended to only while recordPlaybackRates is set.
    /// </summary>
    private readonly List<PlaybackSample> playbackSamples = new List<PlaybackSample>();
    /// <summary>
    /// Each entry is "ON " or "OFF " plus one transform path of the mask built by the last
    /// PlayOverlay call.
    /// </summary>
    private string[] reactionMaskPaths = System.Array.Empty<string>();

    /// <summary>True only when -slowPresentation is supplied. Normal mode is 1x.</summary>
    public bool SlowPresentation => slowPresentation;
    /// <summary>
    /// slowPresentation and recordPlaybackRates are read from command-line arguments in Bind;
    /// idleStretchDone limits an idle goal to one Stretch and is cleared by GoalStarted.
    /// </summary>
    private bool slowPresentation, idleStretchDone, recordPlaybackRates;
    /// <summary>
    /// Key of the last recorded rate sample, so an unchanged frame adds no row.
    /// </summary>
    private string previousRateKey = "";
    /// <summary>
    /// Manual update mode: time moves only through the Evaluate calls in Update, LateUpdate and
    /// PlayBody.
    /// </summary>
    private PlayableGraph graph;
    private AnimationMixerPlayable bodyMixer;
    private AnimationLayerMixerPlayable layerMixer;
    /// <summary>
    /// Two crossfade slots. active holds the incoming clip and 1 - active holds the frozen outgoing
    /// one; PlayBody writes each new clip into the other slot.
    /// </summary>
    private AnimationClipPlayable[] body = new AnimationClipPlayable[2];
    private AnimationClipPlayable reaction;
    private AnimationClipPlayable micro;
    /// <summary>
    /// microUntil is the end time of the current micro clip and drives its fade-out; nextMicroAt is
    /// when the next one may start.
    /// </summary>
    private float microUntil, nextMicroAt;
    private bool initialHeadingSet;
    /// <summary>
    /// Fixed seed, so micro clip choice and spacing follow the same sequence whenever the calls
    /// come in the same order.
    /// </summary>
    private readonly System.Random presentationRandom = new System.Random(377886);

    /// <summary>Exact continuity codes whose runtime presentation assumptions changed or could not be applied.</summary>
    public readonly List<string> ValidationFailures = new List<string>();
    /// <summary>Clip name that was actually requested most recently.</summary>
    public string CurrentClip { get; private set; } = "";
    /// <summary>Micro-layer clip name that was actually requested most recently.</summary>
    public string CurrentOverlayClip { get; private set; } = "";
    /// <summary>Short Chinese feedback for a validated possible rub; never a simulation mutation.</summary>
    public string RubCaption { get; private set; } = "";
    /// <summary>Last applied channel service, never inferred from requested clip alone.</summary>
    public string Posture { get; private set; } = "stand";
    /// <summary>
    /// phase mirrors the Core goal phase, for example Prepare, Travel, Interact, Recover or
    /// Complete.
    /// </summary>
    private string session = "", phase = "Complete";

    /// <summary>
    /// Keys are Normalize'd clip names, so "Idle_Stand" and "IdleStand" share one entry; a later
    /// clip with the same key replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, AnimationClip> library = new Dictionary<string, AnimationClip>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Pending signed 45 degree steps; each step plays as one TurnLeft45 or TurnRight45 clip and is
    /// then committed to the motion root.
    /// </summary>
    private readonly Queue<float> turnSegments = new Queue<float>();
    /// <summary>
    /// Playback speed for the WalkStart/WalkLoop/WalkStop segments, chosen in PlanNavigation within
    /// 0.75 to 1.25.
    /// </summary>
    private float navigationSpeed = 1f;
    /// <summary>
    /// Every 45 degree step in the current travel plan, in order, so ResumeNavigation can replay or
    /// commit them after a cold snapshot.
    /// </summary>
    private readonly List<float> navigationRestoreTurns = new List<float>();
    /// <summary>
    /// Keyed by the clip names IdleStand, IdleSit and IdleLie; filled by CaptureBodyPoseReferences
    /// and read by BodyPoseError.
    /// </summary>
    private readonly Dictionary<string, List<BodyPoseSample>> bodyPoseReferences = new Dictionary<string, List<BodyPoseSample>>();

    /// <summary>Presentation-side sample of one possible Core service pose.</summary>
    private sealed class BodyPoseSample
    {
        /// <summary>
        /// Index into CatProductionAssets.OrderedSkins, so the actor and its hidden clone must list
        /// skins in the same order.
        /// </summary>
        public int mesh;
        public int[] indices;
        /// <summary>
        /// Actor-local positions that line up with indices, one per selected vertex.
        /// </summary>
        public Vector3[] positions;
    }
    private readonly Dictionary<string, GameObject> items = new Dictionary<string, GameObject>();
    /// <summary>
    /// Each Contents transform's scale as first seen, so the fill scale is applied to the original
    /// and never compounds.
    /// </summary>
    private readonly Dictionary<Transform, Vector3> contentScales = new Dictionary<Transform, Vector3>();

    /// <summary>Face controller supplied by the gallery, if any.</summary>
    public CatProductionFaceController FaceController { get; private set; }
    /// <summary>Presentation-only feeding and litter cues detected while applying a batch directly.</summary>
    public string CurrentSemantic { get; private set; } = "Idle";
    /// <summary>Current Core goal mirrored for audio and validation.</summary>
    public string CurrentGoal { get; private set; } = "Idle";
    /// <summary>Highest Unity animation speed ever actually requested. One is normal; 0.75 is explicit slow review.</summary>
    public float MaximumPlaybackSpeed { get; private set; } = 1f;
    /// <summary>Id of the last received Core event.</summary>
    public int LastAppliedEventId { get; private set; }
    /// <summary>Count of duplicate events rejected.</summary>
    public int DuplicateEvents { get; private set; }
    /// <summary>Count of explicit Core synchronizations.</summary>
    public int SynchronizationCount { get; private set; }
    /// <summary>Number of body graph changes actually requested.</summary>
    public int BodyTransitions { get; private set; }
    /// <summary>True while a two-45-degree profile is deliberately done.</summary>
    public bool IsTurning => turnActive;
    /// <summary>True while a wakeful Idle pose is continuously meeting the Game-view camera.</summary>
    public bool FacingPlayer => facePlayer;
    /// <summary>Request-frame progress of the currently applied finite turn. Zero when no turn is active.</summary>
    public float TurnClipSeconds => turnActive ? (float)CurrentClipTime : 0f;
    /// <summary>Largest small facial correction actually applied; zero proves clips rotate the face.</summary>
    public float MaximumGazeCorrectionDegrees { get; private set; }
    /// <summary>Maximum completed clip/graph transition beyond logical contract.</summary>
    public float MaximumCompletedTransitionSeconds { get; private set; }
    /// <summary>Worst settled service-pose vertex error measured on completed transitions.</summary>
    public float MaximumSettledBodyErrorMeters { get; private set; }
    /// <summary>
    /// Count of awaited IdleStand, IdleSit or IdleLie arrivals whose settled vertex error was 1 mm
    /// or less.
    /// </summary>
    public int VerifiedBodyPoseTransitions { get; private set; }
    /// <summary>
    /// Worst lateness of a finished walk, measured from logicalTravelEnd to the end of WalkStop.
    /// </summary>
    public float MaximumNavigationLagSeconds { get; private set; }
    /// <summary>Normalized active body-clip time for runtime evidence and audio selection.</summary>
    public double CurrentClipTime => bound && body[active].IsValid() ? body[active].GetTime() : 0.0;
    /// <summary>Exact render-side clips and masks can be inspected before a capture writes frames.</summary>
    public string[] DebugReactionMaskPaths() { return (string[])reactionMaskPaths.Clone(); }
    /// <summary>
    /// One-line text dump of slot clips, times, speeds and weights plus the layer weights; returns
    /// "UNBOUND" before Bind.
    /// </summary>
    public string DebugAnimationState() {
        if (!bound) return "UNBOUND";
        string text = "active=" + active + " blend=" + (Time.time - blendAt).ToString("F6") + "/" + blendDuration.ToString("F6");
        for (int i = 0; i < 2; i++) text += " slot" + i + "=" + (body[i].IsValid() ? body[i].GetAnimationClip().name + "@" + body[i].GetTime().ToString("F6") + " speed=" + body[i].GetSpeed().ToString("F6") : "invalid") + " weight=" + bodyMixer.GetInputWeight(i).ToString("F6");
        for (int i = 0; i < 3; i++) text += " layer" + i + "=" + layerMixer.GetInputWeight(i).ToString("F6");
        if (reaction.IsValid()) text += " reaction=" + reaction.GetAnimationClip().name + "@" + reaction.GetTime().ToString("F6");
        return text;
    }
    /// <summary>Last Core frame applied by the presenter.</summary>
    public CatFrame Frame { get; private set; }
    /// <summary>
    /// Clip started by Update when the active finite clip reaches its end; null means the clip
    /// holds its last frame.
    /// </summary>
    private string nextBody;
    /// <summary>
    /// Resolved clip name whose arrival is timed from awaitedAt by CheckTransitionCompletion; at
    /// most one is tracked at a time.
    /// </summary>
    private string awaitedClip;
    private float awaitedAt;
    /// <summary>
    /// Start time and length of the current body crossfade; Update turns these into slot weights.
    /// </summary>
    private float blendAt, blendDuration;
    private float bodyAt;
    private float reactionAt, reactionUntil;
    private float rubUntil;
    private float snapshotAt;
    /// <summary>
    /// Core generation from the last envelope; part of the session-change test and of the rate
    /// sample key.
    /// </summary>
    private int generation;
    private int active;
    private bool bound;
    private bool sleeping, traveling, bodyLoops;
    /// <summary>
    /// 0 to 3 for the idle ladder stand, sit at 10 s, lie at 22 s, stand again at 34 s, timed from
    /// idleStageAt.
    /// </summary>
    private int idleStage;
    private float idleStageAt;
    /// <summary>
    /// Start and end of the current travel in world space; Synchronize resets both to
    /// initialPosition.
    /// </summary>
    private Vector3 origin, destination;
    /// <summary>
    /// Pose captured once after the first -90 degree heading fix; Synchronize and the Prepare
    /// re-facing turn go back to it.
    /// </summary>
    private Vector3 initialPosition;
    private Quaternion initialRotation;
    private float travelDuration;
    private bool turnActive;
    private bool facePlayer;
    /// <summary>
    /// Set while 45 degree turns bring the body back to the bowl before Eat or Drink; the last step
    /// then uses a ToBowl clip.
    /// </summary>
    private bool finishingBowlTurn;
    private string afterBowlTurnHold;
    /// <summary>
    /// A body request made during a turn is held here and played by UpdateRootTurn once the turn
    /// ends. Only the latest request is kept.
    /// </summary>
    private string afterTurnCue, deferredTurnBody, deferredTurnFollowing;
    private bool deferredTurnLoop;
    private float deferredTurnFade;
    private float deferredTurnElapsed;
    /// <summary>
    /// Rotation at the start of the active turn clip; LateUpdate applies the clip's yaw curve on
    /// top of it.
    /// </summary>
    private Quaternion turnOrigin;
    private float turnAngle;
    private Transform headBone, leftEyeBone, rightEyeBone;
    /// <summary>
    /// The actor's right axis in each bone's local space, taken as the rest facing direction for
    /// AimSmall.
    /// </summary>
    private Vector3 headForward, leftEyeForward, rightEyeForward;
    /// <summary>
    /// Time of the next Litter_Scrape: 7 s after UseLitter starts, then every 9 s.
    /// </summary>
    private float nextLitterScrape;
    /// <summary>
    /// navigationActive is true while an animated walk plan runs; the two waiting flags hold
    /// walking until the rise or turn clip finishes.
    /// </summary>
    private bool navigationActive, navigationWaitingRise, navigationWaitingTurn;
    private bool preparingRise;
    /// <summary>
    /// Set by TravelCompleted; not used to end the walk, which follows the segment clips.
    /// </summary>
    private bool coreTravelFinished;
    private int plannedWalkCycles;
    private int remainingWalkCycles;
    private float navigationAt;
    /// <summary>
    /// plannedTurn is the signed yaw still to turn before walking. idleCoreAt and lastPrepareCoreAt
    /// are Core times used in cold replays.
    /// </summary>
    private float plannedTurn, logicalTravelEnd, idleCoreAt, lastPrepareCoreAt;
    private float navigationRiseSeconds;
    private float navigationTurnSeconds;
    /// <summary>
    /// Wall seconds of recovery turn already covered by the current turn or an earlier Prepare
    /// window.
    /// </summary>
    private float navigationPrepareLead;
    private string navigationRiseClip;
    private Quaternion navigationStartHeading;
    /// <summary>
    /// Current walk clip name (WalkStart, WalkLoop or WalkStop), or null when no segment plays.
    /// </summary>
    private string navigationSegment;
    /// <summary>
    /// A cue or body request made while walking, applied when WalkStop ends.
    /// </summary>
    private string deferredNavigationCue, deferredNavigationBody;
    private string deferredNavigationFollowing;
    private bool deferredNavigationLoop;
    private float deferredNavigationFade, deferredNavigationCueAt;
    /// <summary>
    /// Position at the start of the current walk segment; displacement along navigationDirection is
    /// added to it.
    /// </summary>
    private Vector3 segmentOrigin, navigationDirection;
    private Quaternion navigationHeading;
    private Vector3 toyBasePosition;
    private Quaternion toyBaseRotation, ballBaseRotation;
    private Transform toyBall;
    /// <summary>
    /// toyBaseCaptured is set once PositionItem has placed the toy; toyRolled records that
    /// UpdateToyMotion moved it away from base.
    /// </summary>
    private bool toyBaseCaptured, toyRolled;
    private GameObject rubDialogue;
    private TextMesh rubLabel;

    /// <summary>Idempotently creates the graph and registers the actual model/clips.</summary>
    public void Bind(GameObject rig, AnimationClip[] animationClips)
    {
        // Destroys any earlier graph first so Bind can be called again.
        if (graph.IsValid()) graph.Destroy();
        actor = rig; clips = animationClips;
        slowPresentation = CatProductionLauncher.HasArgument("-slowPresentation");
        // Rate samples are recorded only under the validation, soak or frame-capture arguments.
        recordPlaybackRates = CatProductionLauncher.HasArgument("-validateCore") || CatProductionLauncher.HasArgument("-soakCore") || CatProductionLauncher.HasArgument("-captureCoreFrames");
        if (!actor) throw new InvalidOperationException("Production actor is missing");
        // With no motion root set, the actor's parent is used, or the actor itself when it has no
        // parent.
        if (!motionRoot) motionRoot = actor.transform.parent ? actor.transform.parent : actor.transform;
        // The -90 degree yaw and the initial pose are applied and captured only on the first Bind,
        // so rebinding does not turn the body again.
        if (!initialHeadingSet)
        {
            motionRoot.rotation = Quaternion.AngleAxis(-90f, Vector3.up) * motionRoot.rotation;
            initialPosition = motionRoot.position;
            initialRotation = motionRoot.rotation;
            initialHeadingSet = true;
        }
        Animator animator = actor.GetComponent<Animator>();
        if (!animator) animator = actor.AddComponent<Animator>();
        // Root motion is off because the motion root is moved in code from TurnYaw and
        // LocomotionDisplacement.
        animator.applyRootMotion = false;
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        library.Clear();
        // Null entries are skipped; the library is rebuilt from the given clips on every Bind.
        foreach (AnimationClip clip in clips ?? System.Array.Empty<AnimationClip>()) if (clip) library[Normalize(clip.name)] = clip;
        graph = PlayableGraph.Create("CatProductionSemantics");
        graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
        // Body mixer: two crossfade slots feeding layer 0 of the three-input layer mixer; layers 1
        // and 2 stay empty until an overlay or micro clip connects.
        bodyMixer = AnimationMixerPlayable.Create(graph, 2);
        layerMixer = AnimationLayerMixerPlayable.Create(graph, 3);
        graph.Connect(bodyMixer, 0, layerMixer, 0);
        layerMixer.SetInputWeight(0, 1);
        AnimationPlayableOutput output = AnimationPlayableOutput.Create(graph, "Cat", animator);
        output.SetSourcePlayable(layerMixer);
        bound = true;
        CurrentClip = ""; active = 0; bodyAt = Time.time;
        // Head and eye bones are found by exact transform name; a missing bone leaves its field
        // null and its gaze step is skipped.
        foreach (Transform child in actor.GetComponentsInChildren<Transform>())
        {
            if (child.name == "Head") headBone = child;
            else if (child.name == "Eye_L") leftEyeBone = child;
            else if (child.name == "Eye_R") rightEyeBone = child;
        }
        // Stores the model's facing axis, the actor's right, in bone space so AimSmall can rebuild
        // it after the animation has posed the bone.
        if (headBone) headForward = headBone.InverseTransformDirection(actor.transform.right);
        if (leftEyeBone) leftEyeForward = leftEyeBone.InverseTransformDirection(actor.transform.right);
        if (rightEyeBone) rightEyeForward = rightEyeBone.InverseTransformDirection(actor.transform.right);
        // Runs after the library is filled, because it resolves the idle clips to sample.
        CaptureBodyPoseReferences();
        // First body clip, with no fade since no slot is valid yet; graph.Play and the item setup
        // follow.
        PlayBody("Idle_Stand", true, 0f, null, 0f);
        graph.Play();
        RegisterItems();
        CreateRubDialogue();
        nextMicroAt = Time.time + 4f;
    }

    /// <summary>Composes the production runtime without forcing master/texture/canvas validation artifacts.</summary>
    public void BindInScene(CatProductionGallery gallery)
    {
        // With a face controller the gallery's body-only clips are bound; otherwise its full clip
        // set is.
        if (!gallery) throw new ArgumentNullException(nameof(gallery));
        motionRoot = gallery.motionRoot; view = gallery.view;
        microClips = gallery.assets.microClips;
        FaceController = gallery.FaceController;
        Bind(gallery.actor, FaceController ? gallery.assets.bodyClips : gallery.assets.clips);
    }

    /// <summary>
    /// Removes spaces, hyphens and underscores and lowercases, so "Walk_Start" and "walk-start"
    /// both become "walkstart".
    /// </summary>
    private static string Normalize(string name) => name.Replace(" ", "").Replace("-", "").Replace("_", "").ToLowerInvariant();

    /// <summary>
    /// Looks up the normalized name first, then the alias list for that exact canonical spelling.
    /// On a miss it records MISSING_CLIP once and returns null, which callers treat as "play
    /// nothing".
    /// </summary>
    private AnimationClip Resolve(string name)
    {
        if (library.TryGetValue(Normalize(name), out AnimationClip exact)) return exact;
        string[] aliases;
        // The switch uses the raw name, so aliases apply only when the caller passes the canonical
        // spelling, for example "Idle_Stand" but not "idlestand".
        switch (name)
        {
            case "Idle_Stand": aliases = new[] { "StandIdle", "stand_idle", "IdleStand", "idle" }; break;
            case "Walk_Loop": aliases = new[] { "Walk", "walk_loop", "WalkLoop" }; break;
            case "Walk_Start": aliases = new[] { "WalkStart", "walk_start", "StartWalk" }; break;
            case "Walk_Stop": aliases = new[] { "WalkStop", "walk_stop", "StopWalk" }; break;
            case "Inspect_Bowl": aliases = new[] { "CheckBowl", "Inspect", "BowlInspect", "inspect_bowl", "HeadLower" }; break;
            case "Look_Player": aliases = new[] { "LookAtPlayer", "look_player", "LookPlayer" }; break;
            case "Wait_Stand": aliases = new[] { "WaitEmpty", "Wait", "wait_stand", "Idle_Stand" }; break;
            case "Eat_Loop": aliases = new[] { "Eat", "eat_loop", "EatLoop" }; break;
            case "Drink_Loop": aliases = new[] { "Drink", "drink_loop", "DrinkLoop" }; break;
            case "Sleep_Enter": aliases = new[] { "LieDown", "Lie", "sleep_enter", "Lie_Enter" }; break;
            case "Sleep_Hold": aliases = new[] { "IdleLie", "Sleep", "sleep_hold", "SleepLoop", "Idle_Lie" }; break;
            case "Sleep_Wake": aliases = new[] { "Wake", "WakeUp", "sleep_wake" }; break;
            case "Rise_Stand": aliases = new[] { "RiseFromLie", "Rise", "StandUp", "rise_stand", "Lie_Exit" }; break;
            case "Litter_Hold": aliases = new[] { "UseLitter", "litter_hold", "LitterUse" }; break;
            case "Litter_Scrape": aliases = new[] { "LitterScrape", "litter_scrape" }; break;
            case "Play_Observe": aliases = new[] { "Observe", "play_observe" }; break;
            case "Play_Paw": aliases = new[] { "Play", "PlayBall", "play_paw" }; break;
            case "Groom_Loop": aliases = new[] { "Groom", "groom_loop", "GroomLoop" }; break;
            case "Rub_Player": aliases = new[] { "RubHand", "Rub", "PossibleRub", "rub_player", "RubPlayer" }; break;
            case "Meow_Small": aliases = new[] { "SmallMeow", "MeowSmall" }; break;
            default: aliases = System.Array.Empty<string>(); break;
        }
        foreach (string alias in aliases) if (library.TryGetValue(Normalize(alias), out AnimationClip clip)) return clip;
        string code = "MISSING_CLIP:" + name;
        if (!ValidationFailures.Contains(code)) ValidationFailures.Add(code);
        return null;
    }

    /// <summary>
    /// Starts a body clip in the inactive slot and crossfades to it. Deferral during navigation and
    /// turns comes first, then resolution, then the duplicate check, so a deferred request is
    /// neither resolved nor counted. elapsed starts the clip part way through; following names the
    /// clip Update chains in at the end.
    /// </summary>
    private void PlayBody(string name, bool loop, float fade = 0.2f, string following = null, float elapsed = 0f)
    {
        if (!bound) return;
        string normalized = Normalize(name);
        // Travel gestures rise/walk use contract-length blends; normal goal crossfades stay capped.
        bool travelOwned = normalized.StartsWith("walk") || normalized.StartsWith("turn") || normalized.StartsWith("rise");
        // During a walk only walk, turn and rise clips play; any other request is parked and
        // replayed after WalkStop. A later request overwrites an earlier one.
        if (navigationActive && !travelOwned)
        {
            deferredNavigationBody = name; deferredNavigationFollowing = following;
            deferredNavigationLoop = loop; deferredNavigationFade = fade;
            return;
        }
        // During a turn only turn clips play; other requests wait for UpdateRootTurn.
        if (turnActive && !normalized.StartsWith("turn"))
        {
            deferredTurnBody = name; deferredTurnLoop = loop; deferredTurnFade = fade;
            deferredTurnFollowing = following; deferredTurnElapsed = elapsed;
            return;
        }
        AnimationClip clip = Resolve(name);
        if (!clip) return;
        // Re-requesting the same clip with the same follow-up does nothing. Turns always restart,
        // and WalkLoop restarts each cycle while walking.
        if (CurrentClip == clip.name && following == nextBody && !normalized.StartsWith("turn") && !(navigationActive && normalized == "walkloop")) return;
        // When a finite clip leads into IdleStand, IdleSit or IdleLie, that idle becomes the
        // awaited arrival unless one is already tracked; Stretch is exempt.
        if (!loop && following != null && awaitedClip == null && normalized != "stretch")
        {
            AnimationClip closing = Resolve(following);
            if (closing && (closing.name == "IdleStand" || closing.name == "IdleSit" || closing.name == "IdleLie"))
            {
                awaitedClip = closing.name;
                awaitedAt = Time.time;
            }
        }
        bool currentValid = body[active].IsValid();
        int previous = active;
        // Freezes the outgoing clip at its current pose, wrapped for loops and clamped for finite
        // clips, so the crossfade blends from a still pose.
        if (currentValid)
        {
            double oldTime = body[previous].GetTime();
            float oldLength = body[previous].GetAnimationClip().length;
            body[previous].SetTime(bodyLoops && oldLength > 0f ? oldTime % oldLength : Math.Min(oldTime, oldLength));
            body[previous].SetDuration(Double.PositiveInfinity);
            body[previous].SetSpeed(0);
        }
        else fade = 0f;
        // Alternates slots; on the very first call the clip goes into the empty active slot.
        int next = currentValid ? 1 - active : active;
        if (body[next].IsValid()) { graph.Disconnect(bodyMixer, next); graph.DestroyPlayable(body[next]); }
        body[next] = AnimationClipPlayable.Create(graph, clip);
        body[next].SetApplyFootIK(false);
        body[next].SetApplyPlayableIK(false);
        // Slow mode lowers only looping holds and gaits to 0.75; finite clips stay at 1 unless
        // sped up below.
        body[next].SetSpeed(loop && slowPresentation ? 0.75 : 1.0);
        // Example: a 2 s loop with elapsed 5 starts at 1 s; a finite 2 s clip with elapsed 5
        // starts clamped at its end.
        body[next].SetTime(loop && clip.length > 0f ? elapsed % clip.length : Mathf.Min(elapsed, clip.length));
        body[next].SetDuration(Double.PositiveInfinity);
        // This only changes playback presentation; Core logical time, data and ordering are untouched.
        if (!loop && awaitedClip != null)
        {
            // Speeds a finite clip so the awaited arrival lands inside maximumTransitionLag.
            // Example at 60 fps with IdleStand awaited for 0.2 s: remaining = 1.5 - 0.2 - 2/60 =
            // 1.267, and a 1.5 s clip gets 1.5/1.267 = 1.18. A 1.0 s clip would clamp up to 1.0.
            int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            float completionAllowance = awaitedClip == "IdleStand" || awaitedClip == "IdleSit" || awaitedClip == "IdleLie" ? 0f : 0.15f;
            // Two frames at no less than 15 fps are reserved, and 0.15 s more unless the awaited
            // clip is an idle. If remaining drops to zero or below, the speed clamps to 1.25.
            float remaining = maximumTransitionLag - (Time.time - awaitedAt) - 2f / Mathf.Max(15, rate) - completionAllowance;
            float required = Mathf.Clamp(clip.length / Mathf.Max(0.001f, remaining), 1.0f, 1.25f);
            body[next].SetSpeed(required);
            MaximumPlaybackSpeed = Mathf.Max(MaximumPlaybackSpeed, required);
        }
        graph.Connect(body[next], 0, bodyMixer, next);
        // bodyAt is backdated by elapsed; the blend is capped at maximumTransitionLag.
        active = next; blendAt = Time.time; blendDuration = Mathf.Min(Mathf.Max(0f, fade), maximumTransitionLag); bodyAt = Time.time - elapsed;
        CurrentClip = clip.name; nextBody = following; bodyLoops = loop; BodyTransitions++;
        // With a fade the new slot starts at weight 0 and the old one at 1, and Update ramps them;
        // without a fade the switch is instant.
        bodyMixer.SetInputWeight(active, fade <= 0f ? 1 : 0);
        bodyMixer.SetInputWeight(1 - active, fade <= 0f ? 0 : 1);
        // Evaluates at zero time so the new pose and weights show this frame without advancing any
        // clip.
        graph.Evaluate(0);
    }

    private void PlayReaction(string semantic)
    {
        // Builds names such as "Pet_Relaxed_lie" while sleeping, "Pet_Relaxed_eat" during Eat, and
        // otherwise uses the posture.
        string orientation = sleeping ? "lie" : CurrentGoal == "Eat" ? "eat" : Posture;
        PlayOverlay("Pet_" + semantic + "_" + orientation);
    }

    /// <summary>
    /// Plays a clip on reaction layer 1 under a mask rebuilt from the actor's transforms on each
    /// call. It replaces any earlier reaction and silences the micro layer.
    /// </summary>
    private void PlayOverlay(string name)
    {
        AnimationClip clip = Resolve(name);
        if (!clip) return;
        CurrentOverlayClip = clip.name;
        layerMixer.SetInputWeight(2, 0); microUntil = 0;
        if (reaction.IsValid()) { graph.Disconnect(layerMixer, 1); graph.DestroyPlayable(reaction); }
        // The accepted wake sequence deliberately runs three-quarter speed.
        bool wake = name == "WakeUp";
        reaction = AnimationClipPlayable.Create(graph, clip);
        reaction.SetApplyFootIK(false);
        // Duration is the clip length, so the reaction stops rather than loops; Update fades the
        // layer by reactionUntil.
        reaction.SetDuration(clip.length);
        if (wake) reaction.SetSpeed(0.75);
        graph.Connect(reaction, 0, layerMixer, 1);
        layerMixer.SetInputWeight(1, 1);
        AvatarMask reactionMask = CreateAnimatorRelativeMask();
        HashSet<string> visibleBranches = new HashSet<string>();
        foreach (SkinnedMeshRenderer skin in actor.GetComponentsInChildren<SkinnedMeshRenderer>())
            visibleBranches.Add(skin.name.ToLowerInvariant());
        for (int transformIndex = 0; transformIndex < reactionMask.transformCount; transformIndex++)
        {
            string path = reactionMask.GetTransformPath(transformIndex).ToLowerInvariant();
            // Bones in the head, ears, eyes, mouth and tail that a reaction may drive over a
            // full-body pose.
            bool boneOnly = path.Contains("head") || path.Contains("neck") || path.Contains("ear") || path.Contains("tail") || path.Contains("eye") || path.Contains("lid") || path.Contains("mouth") || path.Contains("tongue") || path.Contains("jaw");
            bool visibleBranch = false;
            // Transforms whose path ends in the name of a SkinnedMeshRenderer object stay active
            // in every mask case.
            foreach (string branch in visibleBranches) if (path == branch || path.EndsWith("/" + branch, StringComparison.Ordinal)) { visibleBranch = true; break; }
            bool fullBodyClip = name.StartsWith("Pet", StringComparison.OrdinalIgnoreCase) || sleeping || traveling || CurrentGoal == "Eat" || CurrentGoal == "Drink" || name == "Meow_Small";
            // WakeUp drives only ear and eye paths; pet clips, sleep, travel, eating, drinking and
            // Meow_Small drive only the boneOnly paths. Other clips drive every transform except
            // index 0, the actor root with its empty path.
            reactionMask.SetTransformActive(transformIndex, wake ? (path.Contains("ear") || path.Contains("eye")) || visibleBranch : fullBodyClip ? boneOnly || visibleBranch : transformIndex > 0);
        }
        reactionMaskPaths = new string[reactionMask.transformCount];
        for (int transformIndex = 0; transformIndex < reactionMask.transformCount; transformIndex++) reactionMaskPaths[transformIndex] = (reactionMask.GetTransformActive(transformIndex) ? "ON " : "OFF ") + reactionMask.GetTransformPath(transformIndex);
        layerMixer.SetLayerMaskFromAvatarMask(1, reactionMask);
        UnityEngine.Object.Destroy(reactionMask);
        // Example: a 1.2 s WakeUp at 0.75 speed lasts 1.6 s and is capped to 1.5 s.
        reactionAt = Time.time; reactionUntil = Time.time + Mathf.Min(clip.length / (wake ? 0.75f : 1f), maximumTransitionLag);
    }

    /// <summary>Evented Core boundary. New sessions animate; same-session cold snapshots are authority states.</summary>
    public void ApplyEnvelope(CatProductionCoreEnvelope envelope)
    {
        if (envelope == null || envelope.frame == null) throw new InvalidOperationException("Missing Core frame");
        // A new session id or generation counts as a new session, which always rebuilds through
        // Synchronize.
        bool sessionChanged = session != envelope.sessionId || generation != envelope.generation;
        session = envelope.sessionId; generation = envelope.generation;
        // A same-session synchronization request only clears the reaction and rub caption, then
        // applies events incrementally, so a running body clip is not reset.
        if (!sessionChanged && envelope.requiresSynchronization && bound)
        {
            SynchronizationCount++; reactionUntil = 0; RubCaption = ""; rubUntil = 0;
            Apply(envelope.frame, false);
        }
        else Apply(envelope.frame, sessionChanged || envelope.requiresSynchronization);
    }

    /// <summary>Consumes an authoritative contract-1 Core snapshot.</summary>
    public void Apply(CatFrame frame, bool synchronize = false)
    {
        if (frame == null || frame.contractVersion != 1) throw new InvalidOperationException("Unsupported presentation contract");
        // Binds lazily on the first frame, preferring a gallery in the scene over the fields
        // already set.
        if (!bound)
        {
            CatProductionGallery gallery = UnityEngine.Object.FindFirstObjectByType<CatProductionGallery>();
            if (gallery) BindInScene(gallery);
            else if (actor && clips != null) Bind(actor, clips);
        }
        Frame = frame; snapshotAt = Time.unscaledTime;
        if (synchronize) { Synchronize(frame); return; }
        // Sorts a copy, so the frame's own array is left untouched and events apply in ascending
        // eventId.
        CatEvent[] events = (CatEvent[])(frame.events ?? System.Array.Empty<CatEvent>()).Clone();
        Array.Sort(events, delegate(CatEvent a, CatEvent b) { return a.eventId.CompareTo(b.eventId); });
        foreach (CatEvent e in events)
        {
            if (e.contractVersion != 1) throw new InvalidOperationException("Unsupported event contract");
            // Ids at or below the last applied one are counted as duplicates and skipped; this
            // needs ids to rise across frames.
            if (e.eventId <= LastAppliedEventId) { DuplicateEvents++; continue; }
            Consume(e, true);
            LastAppliedEventId = e.eventId;
        }
        // Item visibility and bowl fill follow the frame after its events, so the snapshot wins
        // over ItemShow/ItemHide.
        SynchronizeItems(frame);
    }

    /// <summary>
    /// Cold rebuild: resets state and pose to the initial heading, then replays all frame events
    /// without animation. It picks one body clip to show and seeks it to the Core-elapsed time. It
    /// ends by taking frame.lastEventId as applied.
    /// </summary>
    private void Synchronize(CatFrame frame)
    {
        SynchronizationCount++; LastAppliedEventId = 0; CurrentGoal = "Idle"; CurrentSemantic = "Idle"; phase = "Complete";
        sleeping = false; traveling = false; Posture = "stand"; idleStage = 0; idleStageAt = Time.time; RubCaption = ""; rubUntil = 0; reactionUntil = 0;
        nextBody = null; awaitedClip = null;
        CurrentOverlayClip = ""; idleStretchDone = false; microUntil = 0; nextMicroAt = Time.time + 4f;
        turnActive = false; turnSegments.Clear(); afterTurnCue = null; deferredTurnBody = null; facePlayer = false;
        finishingBowlTurn = false; afterBowlTurnHold = null; navigationActive = false; navigationWaitingRise = false; navigationWaitingTurn = false; preparingRise = false; navigationSegment = null;
        deferredNavigationCue = null; deferredNavigationBody = null; coreTravelFinished = false;
        if (bound && reaction.IsValid()) layerMixer.SetInputWeight(1, 0);
        if (bound) layerMixer.SetInputWeight(2, 0);
        // The body returns to the pose captured at first bind before replayed events move it
        // again.
        if (motionRoot) { motionRoot.position = initialPosition; motionRoot.rotation = initialRotation; }
        origin = initialPosition; destination = origin; CurrentClip = "";
        // Reduce all due events to one visible body intention. A just-in-time snapshot can carry both
        // WakeUp and the freshly selected cue; stale wake context must never hide the cue.
        CatEvent pendingCue = null, recentWake = null;
        bool observing = false;
        CatEvent[] ordered = (CatEvent[])(frame.events ?? System.Array.Empty<CatEvent>()).Clone();
        Array.Sort(ordered, delegate(CatEvent a, CatEvent b) { return a.eventId.CompareTo(b.eventId); });
        foreach (CatEvent e in ordered)
        {
            // LastAppliedEventId was just reset to 0, so every event with a positive id replays
            // here.
            if (e.eventId <= LastAppliedEventId) continue;
            // animate false updates goal, phase, posture and travel plan without playing clips.
            Consume(e, false);
            if (e.type == "Wake") recentWake = e;
            // Facing the viewer holds from LookAtPlayer or PossibleRub until Eat, Drink or a goal
            // boundary ends it.
            if (e.type == "LookAtPlayer" || e.type == "PossibleRub") observing = true; else if (e.type == "Eat" || e.type == "Drink") observing = false; else if (e.type == "GoalStarted" || e.type == "GoalCompleted" || e.type == "GoalInterrupted") observing = false;
            // Keeps the latest body cue. A repeated Eat or Drink keeps the first one, so elapsed
            // counts from the start of feeding.
            if (IsBodyCue(e.type) && (pendingCue == null || pendingCue.type != e.type || (e.type != "Eat" && e.type != "Drink"))) pendingCue = e;
            // A goal boundary clears the cue, so a cue from an earlier goal is never resumed.
            if (e.type == "GoalStarted" || e.type == "GoalCompleted" || e.type == "GoalInterrupted") pendingCue = null;
            LastAppliedEventId = e.eventId;
        }
        CurrentGoal = frame.currentGoal;
        phase = frame.currentPhase;
        if (observing && motionRoot && view && phase != "Travel")
        {
            Vector3 d = ViewerHorizontalDirection();
            if (d.sqrMagnitude > 1e-8f)
            {
                float signed = Vector3.SignedAngle(motionRoot.right, d, Vector3.up);
                // Snaps to the nearest 45 degrees. Example: a signed 100 degrees rounds to 2
                // steps, a 90 degree turn.
                motionRoot.rotation = Quaternion.AngleAxis(Mathf.Round(signed / 45f) * 45f, Vector3.up) * motionRoot.rotation;
                facePlayer = true;
            }
        }
        if (phase == "Travel")
        {
            // travelDuration and the plan came from replaying TravelStarted above; progress is
            // clamped to 0..1 before scaling.
            ResumeNavigation(Mathf.Clamp01(frame.travelProgress) * travelDuration);
        }
        else if (pendingCue != null) SelectCue(pendingCue.type, Mathf.Max(0f, frame.time - pendingCue.time), 0f);
        else
        {
            sleeping = CurrentGoal == "Sleep" && phase == "Interact";
            PlayBody(sleeping ? "Sleep_Hold" : Posture == "lie" ? "IdleLie" : Posture == "sit" ? "IdleSit" : "Idle_Stand", true, 0f, null);
        }
        if (CurrentGoal == "Idle" && phase == "Interact")
        {
            // Continue the same 5/10/22/34-second Core stages.
            idleStageAt = Time.time - frame.currentGoalDuration;
            // Example: 25 s into Idle gives stage 2, lying, with IdleLie started 3 s in.
            if (frame.currentGoalDuration >= 34f) { idleStage = 3; Posture = "stand"; PlayBody("Idle_Stand", true, 0f, null, frame.currentGoalDuration - 34f); }
            else if (frame.currentGoalDuration >= 22f) { idleStage = 2; Posture = "lie"; PlayBody("IdleLie", true, 0f, null, frame.currentGoalDuration - 22f); }
            else if (frame.currentGoalDuration >= 10f) { idleStage = 1; Posture = "sit"; PlayBody("IdleSit", true, 0f, null, frame.currentGoalDuration - 10f); }
            idleStretchDone = frame.currentGoalDuration >= 5f;
        }
        // A Wake younger than 1.4 Core seconds replays its rise on top of the chosen clip, unless
        // travelling.
        if (recentWake != null && phase != "Travel" && frame.time - recentWake.time < 1.4f) SelectCue("Wake", Mathf.Max(0f, frame.time - recentWake.time), 0f);
        // Takes the frame's last id, so later frames skip everything this snapshot covered.
        LastAppliedEventId = frame.lastEventId;
        SynchronizeItems(frame);
    }
    private static bool IsBodyCue(string name) => name == "Inspect" || name == "Sniff" || name == "LookAtPlayer" || name == "Wait" || name == "Eat" || name == "Drink" || name == "Lie" || name == "Sleep" || name == "Wake" || name == "UseLitter" || name == "Observe" || name == "Play" || name == "Groom" || name == "PossibleRub";
    /// <summary>
    /// Applies one event. With animate true it plays clips; with false it only updates state and
    /// snaps pose for a cold rebuild. Body cues fall through to the default branch.
    /// </summary>
    private void Consume(CatEvent e, bool animate)
    {
        switch (e.type)
        {
            case "GoalStarted": ResetToyMotion(); finishingBowlTurn = false; afterBowlTurnHold = null;
                // Cold replay only: works out the posture the idle ladder reached. Example: idle
                // began at Core 100 s and the next goal starts at 125 s, 25 s elapsed, so lie.
                if (!animate && CurrentGoal == "Idle" && e.goalType != "Idle") { float idleElapsed = e.time - idleCoreAt; Posture = idleElapsed >= 34 ? "stand" : idleElapsed >= 22 ? "lie" : idleElapsed >= 10 ? "sit" : Posture; }
                // Resets idle staging. An awaited idle arrival survives, anything else is dropped.
                // A live return to Idle starts the ladder at the current posture's stage,
                // backdating the stage clock to 10 or 22 s.
                CurrentGoal = e.goalType; CurrentSemantic = "Idle"; idleStage = 0; idleStageAt = Time.time; idleStretchDone = false; if (awaitedClip != "IdleStand" && awaitedClip != "IdleSit" && awaitedClip != "IdleLie") awaitedClip = null; if (CurrentGoal == "Idle") idleCoreAt = e.time; facePlayer = false; if (animate && CurrentGoal == "Idle" && !sleeping && nextBody == null) { idleStage = Posture == "lie" ? 2 : Posture == "sit" ? 1 : 0; idleStageAt = Time.time - (idleStage == 2 ? 22 : idleStage == 1 ? 10 : 0); PlayBody(Posture == "lie" ? "IdleLie" : Posture == "sit" ? "IdleSit" : "Idle_Stand", true, 0.2f); } break;
            // Prepare from sitting or lying plays a rise at 1.25 speed with no follow-up. Prepare
            // while standing and facing the viewer within 22.5 degrees queues turns back to the
            // initial heading, then Idle_Stand.
            case "PhaseChanged": phase = e.phase; if (e.phase == "Prepare") lastPrepareCoreAt = e.time; if (animate && e.phase == "Prepare" && CurrentGoal != "Idle" && CurrentGoal != "Groom" && !sleeping && (Posture == "lie" || Posture == "sit")) { bool rising = Normalize(CurrentClip) == "risefromlie" || Normalize(CurrentClip) == "risefromsit"; if (!rising) PlayBody(Posture == "lie" ? "Rise_Stand" : "RiseFromSit", false, 0f); nextBody = null; body[active].SetSpeed(1.25); MaximumPlaybackSpeed = Mathf.Max(MaximumPlaybackSpeed, 1.25f); preparingRise = true; }
                else if (animate && e.phase == "Prepare" && !sleeping && !preparingRise && Posture == "stand" && !turnActive && CurrentGoal != "Groom" && Mathf.Abs(Vector3.SignedAngle(motionRoot.right, ViewerHorizontalDirection(), Vector3.up)) < 22.5f) { float yaw = Vector3.SignedAngle(motionRoot.right, initialRotation * Vector3.right, Vector3.up); QueueRootTurn(yaw); afterTurnCue = null; deferredTurnBody = "Idle_Stand"; deferredTurnLoop = true; deferredTurnFade = 0f; deferredTurnFollowing = null; }
                // Recover picks an exit by goal. Feeding that never reached eating just returns to
                // Idle_Stand; eating, drinking, litter and grooming play their exit clips.
                if (animate && e.phase == "Recover") {
                    bool feedingNotStarted = (CurrentGoal == "Eat" || CurrentGoal == "Drink") && (CurrentSemantic == "Wait" || CurrentSemantic == "LookAtPlayer" || CurrentSemantic == "Inspect" || CurrentSemantic == "Sniff");
                    if (feedingNotStarted) PlayBody("Idle_Stand", true, 0f);
                    else if (CurrentGoal == "Eat" || CurrentGoal == "Drink") BeginFeedingExit(CurrentGoal);
                    else if (CurrentGoal == "UseLitter") PlayBody("LitterExit", false, 0.15f, "Idle_Stand");
                    else if (CurrentGoal == "Groom") { string suffix = Posture == "lie" ? "Lie" : Posture == "sit" ? "Sit" : ""; PlayBody("GroomExit" + suffix, false, 0.15f, Posture == "lie" ? "IdleLie" : Posture == "sit" ? "IdleSit" : "Idle_Stand"); }
                }
                break;
            case "TravelStarted": PlanNavigation(e, animate); break;
            // A cold replay jumps to the planned destination and heading; a live walk keeps
            // running its segments.
            case "TravelCompleted": coreTravelFinished = true; traveling = navigationActive; if (!animate && motionRoot) { motionRoot.position = destination; motionRoot.rotation = navigationHeading; Posture = "stand"; } break;
            case "ItemShow": case "ItemHide":
                if (items.TryGetValue(e.itemType, out GameObject item) && item) item.SetActive(e.type == "ItemShow"); break;
            case "GoalCompleted": case "GoalInterrupted":
            {
                // The goal ends in Idle and Complete; traveling stays true only while a live walk
                // is still running.
                string completed = CurrentGoal; finishingBowlTurn = false; afterBowlTurnHold = null; CurrentGoal = "Idle"; phase = "Complete"; traveling = navigationActive; facePlayer = false; deferredNavigationCue = null;
                if (awaitedClip != "IdleStand" && awaitedClip != "IdleSit" && awaitedClip != "IdleLie") awaitedClip = null;
                // After the firmware requests Rise_Stand, do not reapply the old gentle Eat/Drink exit.
                if (e.type == "GoalInterrupted" && Normalize(CurrentClip) != "risefromlie" && Normalize(CurrentClip) != "risefromsit" && Normalize(CurrentClip) != "eatexit" && Normalize(CurrentClip) != "drinkexit") nextBody = null;
                // Interrupting sleep stands the cat up; otherwise an interrupted meal exits gently
                // or the posture idle plays.
                if (sleeping && e.type == "GoalInterrupted") { sleeping = false; if (animate) PlayBody("Rise_Stand", false, 0.2f, "Idle_Stand"); }
                else
                {
                    if (animate && e.type == "GoalInterrupted" && (completed == "Eat" || completed == "Drink") && (Normalize(CurrentClip) == "eatloop" || Normalize(CurrentClip) == "drinkloop" || Normalize(CurrentClip) == "eatenter" || Normalize(CurrentClip) == "drinkenter" || Normalize(CurrentClip) == "checkbowl")) BeginFeedingExit(completed);
                    else if (!sleeping && animate && nextBody == null) PlayBody(Posture == "lie" ? "IdleLie" : Posture == "sit" ? "IdleSit" : "Idle_Stand", true, 0.25f);
                }
                break;
            }
            case "PetEnjoy": if (animate) PlayReaction("Relaxed"); break;
            case "PetNeutral": if (animate) PlayReaction("Neutral"); break;
            case "PetIrritated": if (animate) PlayReaction("Irritated"); break;
            case "PetReject": if (animate) PlayReaction("Reject"); break;
            case "Meow": if (animate) PlayOverlay("Meow_Small"); break;
            case "TailFlick": case "EarBack": break;
            case "PetIgnored": break;
            default:
                if (IsBodyCue(e.type))
                {
                    // A repeated Eat or Drink keeps its running loop instead of restarting it.
                    bool repeatedCue = e.type == CurrentSemantic;
                    CurrentSemantic = e.type;
                    if (e.type == "Lie" || e.type == "Sleep") sleeping = true;
                    if (e.type == "Wake") sleeping = false;
                    if (animate && (!repeatedCue || (e.type != "Eat" && e.type != "Drink"))) SelectCue(e.type, 0f, 0.2f);
                    // Complete an unopened seated/lying start without relying on a specific destination transition.
                    if (e.type == "Lie" || e.type == "Sleep") Posture = "lie";
                }
                // Cold replay of a viewer-facing cue snaps the standing body to the nearest 45
                // degrees toward the camera.
                if (!animate && (e.type == "LookAtPlayer" || e.type == "PossibleRub") && Posture == "stand") { float signed = Vector3.SignedAngle(motionRoot.right, ViewerHorizontalDirection(), Vector3.up); motionRoot.rotation = Quaternion.AngleAxis(Mathf.Round(signed / 45f) * 45f, Vector3.up) * motionRoot.rotation; }
                // A Wake at least 1.12 Core seconds before the frame counts as finished, so the
                // posture is standing.
                if (!animate && e.type == "Wake" && Frame.time - e.time >= 1.12f) Posture = "stand";
                // Cold replay of feeding restores the travel heading that faces the bowl.
                if (!animate && (e.type == "Eat" || e.type == "Drink")) motionRoot.rotation = navigationHeading;
                if (e.type == "PossibleRub" && animate)
                {
                    RubCaption = CatProductionLocalization.Text("猫猫蹭了蹭你的手。", "The cat rubs against your hand."); rubUntil = Time.time + 2f;
                }
                break;
        }
    }

    private void BeginFeedingExit(string goal)
    {
        // navigationRiseClip is reused so a travel planned during the exit waits for this clip as
        // its rise.
        navigationRiseClip = goal == "Eat" ? "EatExit" : "DrinkExit";
        PlayBody(navigationRiseClip, false, 0f, "Idle_Stand", 0f);
        // Speeds up only when PlayBody really started the exit; a deferred request leaves the
        // active clip alone.
        if (body[active].IsValid() && CurrentClip == navigationRiseClip)
        {
            body[active].SetSpeed(1.25);
            MaximumPlaybackSpeed = Mathf.Max(MaximumPlaybackSpeed, 1.25f);
        }
        if (!navigationActive && !turnActive) preparingRise = true;
    }

    /// <summary>
    /// Maps a Core body cue to a clip. While walking the cue is parked: Sniff does not replace a
    /// parked cue, and Sleep does not replace a parked Lie. The hold clip the cue leads to is
    /// marked as the awaited arrival.
    /// </summary>
    private void SelectCue(string semantic, float elapsed, float fade)
    {
        if (navigationActive)
        {
            if (semantic == "Sleep" && deferredNavigationCue == "Lie") return;
            if (deferredNavigationCue == null || semantic != "Sniff")
            {
                deferredNavigationCue = semantic;
                deferredNavigationCueAt = Time.time;
            }
            return;
        }
        // Only LookAtPlayer, PossibleRub and Wait keep the viewer-facing gaze.
        if (semantic != "LookAtPlayer" && semantic != "PossibleRub" && semantic != "Wait") facePlayer = false;
        string canonical = semantic == "Lie" || semantic == "Sleep" ? "Sleep_Hold" : semantic == "Wake" ? "Idle_Stand"
            : semantic == "LookAtPlayer" ? "Look_Player" : semantic == "Eat" ? "Eat_Loop" : semantic == "Drink" ? "Drink_Loop"
            : semantic == "UseLitter" ? "Litter_Hold"
            : semantic == "Groom" ? (Posture == "lie" ? "GroomLoopLie" : Posture == "sit" ? "GroomLoopSit" : "Groom_Loop")
            : semantic == "Play" ? "Play_Paw" : null;
        // A just-in-time snapshot may contain the accepted GoalStarted, body cue and service arrival
        // in one frame. Re-treating the current service pose as a fresh arrival would sit every time.
        if (canonical != null)
        {
            AnimationClip presentationClip = Resolve(canonical);
            // Arrival is timed only when the target clip is not already playing or awaited, so a
            // snapshot repeating the current pose is not treated as a new arrival.
            if (presentationClip && CurrentClip != presentationClip.name && awaitedClip != presentationClip.name) { awaitedClip = presentationClip.name; awaitedAt = Time.time; }
        }
        switch (semantic)
        {
            case "Inspect": case "Sniff": PlayBody("Inspect_Bowl", false, fade, null, elapsed); break;
            case "LookAtPlayer": FacePlayerCue(semantic, elapsed, fade); break;
            case "Wait": if (!turnActive && nextBody != "Look_Player") PlayBody(sleeping ? "Sleep_Hold" : "Wait_Stand", true, fade, null, elapsed); break;
            case "Eat": case "Drink":
                // When the standing body is 22.5 degrees or more off the travel heading, it first
                // turns back in 45 degree steps and the loop starts when the turn ends. Example:
                // -95 degrees gives 2 steps of -45.
                if (Posture == "stand" && motionRoot && Mathf.Abs(Vector3.SignedAngle(motionRoot.right, navigationHeading * Vector3.right, Vector3.up)) >= 22.5f)
                {
                    int turns = Mathf.RoundToInt(Vector3.SignedAngle(motionRoot.right, navigationHeading * Vector3.right, Vector3.up) / 45f);
                    if (Mathf.Abs(turns) > 2) ValidationFailures.Add("BOWL_RETURN_TURN_BUDGET:" + turns);
                    afterBowlTurnHold = semantic == "Eat" ? "Eat_Loop" : "Drink_Loop";
                    finishingBowlTurn = true; afterTurnCue = null; deferredTurnBody = null;
                    turnSegments.Clear();
                    for (int i = 0; i < Mathf.Abs(turns); i++) turnSegments.Enqueue(turns < 0 ? -45f : 45f);
                    StartTurnSegment();
                    break;
                }
                // An Inspect_Bowl that has played to its end counts as already at the bowl, so the
                // loop starts directly without the enter clip.
                bool alreadyAtBowl = Normalize(CurrentClip) == "checkbowl" && CurrentClipTime >= Resolve("Inspect_Bowl").length - 0.001;
                string hold = semantic == "Eat" ? "Eat_Loop" : "Drink_Loop"; string enter = semantic == "Eat" ? "EatEnter" : "DrinkEnter";
                // A resumed cue (elapsed above 0) or an arrival already at the bowl goes straight
                // to the loop; otherwise the enter clip chains into it.
                PlayBody(elapsed > 0f || alreadyAtBowl ? hold : enter, elapsed > 0f || alreadyAtBowl, fade, elapsed > 0f || alreadyAtBowl ? null : hold, elapsed); break;
            case "Lie": PlayBody(Posture == "sit" ? "LieFromSit" : "Sleep_Enter", false, fade, "Sleep_Hold", elapsed); break;
            case "Sleep": if (nextBody != "Sleep_Hold") PlayBody("Sleep_Hold", true, fade, null, elapsed); break;
            // The WakeUp overlay plays only on a fresh wake, not when resuming one part way.
            case "Wake": PlayBody("Rise_Stand", false, fade, "Idle_Stand", elapsed); if (elapsed <= 0f) PlayOverlay("WakeUp"); break;
            case "UseLitter": nextLitterScrape = Time.time + 7f; PlayBody(elapsed > 0f ? "Litter_Hold" : "LitterEnter", elapsed > 0f, fade, elapsed > 0f ? null : "Litter_Hold", elapsed); break;
            case "Observe": PlayBody("Play_Observe", false, fade, null, elapsed); break;
            case "Play": PlayBody("PlayPrepare", false, fade, "Play_Paw", elapsed); break;
            case "Groom":
                { string suffix = Posture == "lie" ? "Lie" : Posture == "sit" ? "Sit" : "";
                string groomHold = suffix.Length == 0 ? "Groom_Loop" : "GroomLoop" + suffix;
                PlayBody(elapsed > 0f ? groomHold : "GroomEnter" + suffix, elapsed > 0f, fade, elapsed > 0f ? null : groomHold, elapsed); break; }
            case "PossibleRub": FacePlayerCue(semantic, elapsed, fade); break;
        }
    }

    private void FacePlayerCue(string semantic, float elapsed, float fade)
    {
        facePlayer = true;
        if (turnActive) { afterTurnCue = semantic; return; }
        Vector3 desired = ViewerHorizontalDirection(); desired.y = 0f;
        // Turns toward the camera only when standing, awake, not travelling and with a usable
        // horizontal direction.
        if (view && Posture == "stand" && !sleeping && !traveling && desired.sqrMagnitude > 1e-8f)
        {
            float signed = Vector3.SignedAngle(motionRoot.right, desired.normalized, Vector3.up);
            int turns = Mathf.RoundToInt(signed / 45f);
            // More than two 45 degree steps is beyond the turn budget: the code is recorded once
            // and the cue plays without turning.
            if (Mathf.Abs(turns) > 2)
            {
                string budgetCode = "PLAYER_FACING_REQUIRES_LONGER_TURN:" + turns;
                if (!ValidationFailures.Contains(budgetCode)) ValidationFailures.Add(budgetCode);
                turns = 0;
            }
            if (turns != 0)
            {
                afterTurnCue = semantic;
                turnSegments.Clear();
                for (int i = 0; i < Mathf.Abs(turns); i++) turnSegments.Enqueue(turns > 0 ? 45f : -45f);
                StartTurnSegment();
                return;
            }
        }
        FinishFacingCue(semantic, elapsed, fade, false);
    }

    /// <summary>
    /// Camera backward direction flattened to the ground plane, the way from actor toward viewer.
    /// It falls back to world right with no camera or a vertical view.
    /// </summary>
    private Vector3 ViewerHorizontalDirection()
    {
        Vector3 direction = view ? -view.transform.forward : Vector3.right; direction.y = 0f;
        return direction.sqrMagnitude > 1e-8f ? direction.normalized : Vector3.right;
    }

    /// <summary>
    /// Example: 100 degrees gives 2 steps of +45; under 22.5 degrees queues nothing. A running turn
    /// is left alone and reaches the new steps in order.
    /// </summary>
    private void QueueRootTurn(float yaw)
    {
        int turns = Mathf.RoundToInt(yaw / 45f);
        if (turns == 0) return;
        for (int i = 0; i < Mathf.Abs(turns); i++) turnSegments.Enqueue(turns < 0 ? -45f : 45f);
        if (!turnActive) StartTurnSegment();
    }

    /// <summary>
    /// Builds the walk plan for a TravelStarted. It works out heading turns, rise time, turn time
    /// and a count of 1.2 s walk loops that fit travelDuration, then the destination and prop
    /// placement. It starts the rise, turn or WalkStart when animate is true. ResumeNavigation
    /// replays the stored plan.
    /// </summary>
    private void PlanNavigation(CatEvent e, bool animate)
    {
        facePlayer = false; afterTurnCue = null; deferredTurnBody = null; deferredNavigationCue = null; deferredNavigationBody = null;
        finishingBowlTurn = false; afterBowlTurnHold = null;
        origin = motionRoot.position;
        travelDuration = e.travelDuration; coreTravelFinished = false; navigationHeading = motionRoot.rotation;
        // A zero or negative travel duration means no walk: the target prop is placed at the
        // current position.
        if (travelDuration <= 0f)
        {
            navigationActive = false; traveling = false; destination = origin; PositionItem(e.targetType, destination);
            return;
        }

        Quaternion turningHeading = motionRoot.rotation;
        navigationRestoreTurns.Clear();
        navigationStartHeading = turningHeading;
        navigationPrepareLead = 0f;
        float recoveryTurn = 0f;
        if (turnActive)
        {
            // Resume the one already-applied profile. Do not insert a second leaf turn.
            navigationStartHeading = turnOrigin; navigationPrepareLead = (float)CurrentClipTime / 1.25f;
            navigationRestoreTurns.Add(turnAngle);
            foreach (float queued in turnSegments) navigationRestoreTurns.Add(queued);
            turningHeading = Quaternion.AngleAxis(turnAngle, Vector3.up) * turnOrigin;
            foreach (float queued in turnSegments) turningHeading = Quaternion.AngleAxis(queued, Vector3.up) * turningHeading;
            // Usually only the current 45 degrees remain; planned turns never all queue before walking.
            recoveryTurn = Mathf.Max(0f, 0.8f - (float)CurrentClipTime) / 1.25f + turnSegments.Count * 0.8f / 1.25f;
        }
        else if (!animate && Posture == "stand" && Mathf.Abs(Vector3.SignedAngle(turningHeading * Vector3.right, ViewerHorizontalDirection(), Vector3.up)) < 22.5f)
        {
            // A cold Travel snapshot can arrive before the viewer-facing phase. Recover that restored wakeful
            // body alignment inside this bounded contract frame instead of walking toward the item sideways.
            // A mid-travel snapshot may already contain Prepare. Overlap that elapsed window with the yaw.
            float preparedCoreSeconds = e.time - lastPrepareCoreAt;
            // Cold snapshot facing the viewer: the turns back to the initial heading are added to
            // the plan. The Prepare time already elapsed counts toward them, up to 0.64 s per
            // turn.
            float yaw = Vector3.SignedAngle(turningHeading * Vector3.right, initialRotation * Vector3.right, Vector3.up);
            int turns = Mathf.RoundToInt(yaw / 45f);
            for (int i = 0; i < Mathf.Abs(turns); i++) navigationRestoreTurns.Add(turns < 0 ? -45f : 45f);
            turningHeading = Quaternion.AngleAxis(turns * 45f, Vector3.up) * turningHeading;
            navigationPrepareLead = Mathf.Clamp(preparedCoreSeconds, 0f, Mathf.Abs(turns) * 0.64f);
            recoveryTurn = Mathf.Abs(turns) * 0.64f - navigationPrepareLead;
        }
        plannedTurn = 0f;
        // A body facing the viewer first turns back to the initial heading before the travel
        // direction.
        float viewerAngle = Vector3.SignedAngle(turningHeading * Vector3.right, ViewerHorizontalDirection(), Vector3.up);
        if (Mathf.Abs(viewerAngle) < 22.5f)
            plannedTurn = Vector3.SignedAngle(turningHeading * Vector3.right, initialRotation * Vector3.right, Vector3.up);
        if (e.targetType == "Explore")
        {
            // Explore adds one 45 degree step to a side chosen by seed and event id. The side
            // flips if it would leave the body over 90 degrees from the viewer direction.
            System.Random exploreRandom = new System.Random((Frame != null ? Frame.seed : 12345) ^ e.eventId ^ 277105);
            float direction = exploreRandom.Next(2) == 0 ? -45f : 45f;
            float afterViewerAlign = viewerAngle - plannedTurn;
            if (Mathf.Abs(afterViewerAlign - direction) > 90f) direction = -direction;
            plannedTurn += direction;
        }
        plannedTurn = Mathf.Round(plannedTurn / 45f) * 45f;
        for (int i = 0; i < Mathf.Abs(Mathf.RoundToInt(plannedTurn / 45f)); i++) navigationRestoreTurns.Add(plannedTurn < 0f ? -45f : 45f);
        navigationHeading = Quaternion.AngleAxis(plannedTurn, Vector3.up) * turningHeading;
        navigationDirection = navigationHeading * Vector3.right;
        // A current Prepare rise has already displaced from the display frame and must finish before walking.
        float riseTime = 0;
        // A rise already under way counts only its remaining clip time at 1.25 speed. A rise still
        // to come counts full length at 1.25 minus 0.25 s.
        if (preparingRise && body[active].IsValid()) riseTime = Mathf.Max(0f, body[active].GetAnimationClip().length - (float)CurrentClipTime) / 1.25f;
        else if (Posture == "lie" || Posture == "sit") riseTime = Mathf.Max(0f, (Posture == "lie" ? Resolve("Rise_Stand").length : Resolve("RiseFromSit").length) / 1.25f - 0.25f);
        navigationRiseSeconds = riseTime;
        navigationRiseClip = preparingRise && body[active].IsValid() ? CurrentClip : Posture == "sit" ? "RiseFromSit" : "Rise_Stand";
        float turnTime = recoveryTurn + Mathf.Abs(plannedTurn / 45f) * 0.8f / 1.25f;
        navigationTurnSeconds = turnTime;
        // Example: travel 6 s, no rise, one turn of 0.64 s leaves a budget of 5.26 s. That fits
        // floor((5.26 - 1)/1.2) = 3 loops, 4.6 clip seconds with WalkStart and WalkStop, and a
        // speed of 4.6/5.26 = 0.875.
        float walkBudget = travelDuration - riseTime - turnTime - 0.1f;
        float rate = slowPresentation ? 0.75f : 1f;
        plannedWalkCycles = Mathf.Max(0, Mathf.FloorToInt((Mathf.Max(0f, walkBudget) * rate - 1f) / 1.2f));
        // WalkStart (0.4 s) and WalkStop (0.6 s) add the constant 1 clip second.
        float plannedWalkUnits = 1f + plannedWalkCycles * 1.2f;
        navigationSpeed = Mathf.Clamp(plannedWalkUnits / Mathf.Max(0.001f, walkBudget), 0.75f, 1.25f);
        // Overrun is the planned finish past the Core travel time; only overruns above
        // maximumTransitionLag are recorded.
        float overrun = riseTime + turnTime + plannedWalkUnits / navigationSpeed - travelDuration;
        if (overrun > maximumTransitionLag) ValidationFailures.Add("TRAVEL_BUDGET_FAIL:" + e.goalType + ":" + overrun.ToString("F3"));
        // Distance is the full WalkStart and WalkStop displacement plus 0.06 m per loop.
        float displacement = CatProductionGallery.LocomotionDisplacement("WalkStart", 0.4f) + plannedWalkCycles * 0.06f + CatProductionGallery.LocomotionDisplacement("WalkStop", 0.6f);
        destination = origin + navigationDirection * displacement;
        PositionItem(e.targetType, destination);
        logicalTravelEnd = Time.time + travelDuration; navigationAt = Time.time; remainingWalkCycles = plannedWalkCycles; navigationSegment = null;
        // A cold replay only stores the plan; animation starts when ResumeNavigation or a later
        // live event runs it.
        navigationWaitingRise = false; navigationWaitingTurn = false; navigationActive = animate; traveling = animate;
        if (!animate) return;
        if (preparingRise) navigationWaitingRise = true;
        else if (Posture == "lie" || Posture == "sit")
        {
            PlayBody(Posture == "lie" ? "Rise_Stand" : "RiseFromSit", false, 0f);
            body[active].SetSpeed(1.25); MaximumPlaybackSpeed = Mathf.Max(MaximumPlaybackSpeed, 1.25f);
            preparingRise = true; navigationWaitingRise = true;
        }
        else BeginNavigationAfterRise();
    }

    private void BeginNavigationAfterRise()
    {
        Posture = "stand"; preparingRise = false; navigationWaitingRise = false;
        // All planned heading changes play as turn clips before WalkStart. UpdateRootTurn then
        // starts the walk because navigationWaitingTurn is set.
        if (turnActive || turnSegments.Count > 0 || Mathf.Abs(plannedTurn) > 0.01f)
        {
            // Walk only after every planned 0/45/90 degree heading change, including the viewer-alignment yaw,
            // has visibly finished. Never insert an unlimited corrective depth turn.
            navigationWaitingTurn = true;
            // Continues queued steps when no turn is running; otherwise adds the planned yaw to
            // the queue.
            if (turnSegments.Count > 0 && !turnActive) StartTurnSegment(); else QueueRootTurn(plannedTurn);
            plannedTurn = 0f;
        }
        else StartNavigationSegment("WalkStart");
    }
    private void StartNavigationSegment(string name, float elapsed = 0f)
    {
        // Each segment snaps the heading to the plan, plays at navigationSpeed, and starts elapsed
        // seconds in to carry the previous segment's overshoot.
        navigationSegment = name; segmentOrigin = motionRoot.position; motionRoot.rotation = navigationHeading;
        PlayBody(name, false, 0f, null, elapsed); body[active].SetSpeed(navigationSpeed); MaximumPlaybackSpeed = Mathf.Max(MaximumPlaybackSpeed, navigationSpeed);
    }

    private void UpdateNavigation()
    {
        // A Prepare rise with no walk planned returns to Idle_Stand once it reaches its end.
        if (preparingRise && !navigationActive && body[active].IsValid() && CurrentClipTime >= body[active].GetAnimationClip().length - 0.001)
        {
            CheckTransitionCompletion(); preparingRise = false; Posture = "stand"; PlayBody("Idle_Stand", true, 0f);
        }
        if (!navigationActive) return;
        if (navigationWaitingRise)
        {
            if (body[active].IsValid() && CurrentClipTime >= body[active].GetAnimationClip().length - 0.001)
            { CheckTransitionCompletion(); BeginNavigationAfterRise(); }
            return;
        }
        if (navigationWaitingTurn || navigationSegment == null) return;
        float clipLength = body[active].GetAnimationClip().length;
        // A segment is replaced only after its clip passes its end, so the carried overshoot is
        // never negative.
        if (CurrentClipTime < clipLength - 0.001) return;
        float segmentElapsed = Mathf.Max(0f, (float)CurrentClipTime - clipLength);
        // Commits the segment's full displacement before the next segment measures from the new
        // origin.
        motionRoot.position = segmentOrigin + navigationDirection * CatProductionGallery.LocomotionDisplacement(navigationSegment, clipLength);
        if (navigationSegment == "WalkStart" || navigationSegment == "WalkLoop")
        {
            if (remainingWalkCycles > 0) { remainingWalkCycles--; StartNavigationSegment("WalkLoop", segmentElapsed); }
            else StartNavigationSegment("WalkStop", segmentElapsed);
        }
        else
        {
            // WalkStop finished: travel ends, lateness against the Core end time is measured, then
            // parked body and cue requests replay.
            navigationActive = false; traveling = false; navigationSegment = null;
            float travelLag = Mathf.Max(0f, Time.time - logicalTravelEnd);
            MaximumNavigationLagSeconds = Mathf.Max(MaximumNavigationLagSeconds, travelLag);
            if (travelLag > maximumTransitionLag) ValidationFailures.Add("TRAVEL_COMPLETION_LAG:" + travelLag.ToString("F3"));
            PlayBody("Idle_Stand", true, 0f);
            if (deferredNavigationBody != null) { string deferred = deferredNavigationBody; deferredNavigationBody = null; PlayBody(deferred, deferredNavigationLoop, deferredNavigationFade, deferredNavigationFollowing); }
            if (deferredNavigationCue != null) {
                string deferred = deferredNavigationCue; float deferredAge = Time.time - deferredNavigationCueAt; deferredNavigationCue = null;
                SelectCue(deferred, 0f, 0.15f);
                // Backdates the awaited arrival by how long the cue waited, so the completion lag
                // covers the whole delay.
                if (awaitedClip != null) awaitedAt -= deferredAge;
                if (deferredAge > maximumTransitionLag) ValidationFailures.Add("NAVIGATION_CUE_LAG:" + deferred + ":" + deferredAge.ToString("F3"));
            }
        }
    }

    /// <summary>
    /// Rebuilds a walk from a cold snapshot. Wall seconds since TravelStarted are consumed in plan
    /// order: rise, turns, WalkStart, loops, WalkStop. The body is placed at the matching clip,
    /// position and heading.
    /// </summary>
    private void ResumeNavigation(float elapsed)
    {
        motionRoot.rotation = navigationStartHeading; motionRoot.position = origin; navigationActive = true;
        navigationWaitingRise = false; navigationWaitingTurn = false; preparingRise = false; traveling = true;
        remainingWalkCycles = plannedWalkCycles;
        if (elapsed < navigationRiseSeconds)
        {
            // Starts the rise clip so that its remaining length at 1.25 speed equals the rise time
            // still left.
            PlayBody(navigationRiseClip, false, 0f, null, Resolve(navigationRiseClip).length - (navigationRiseSeconds - elapsed) * 1.25f);
            body[active].SetSpeed(1.25); preparingRise = true; navigationWaitingRise = true;
            turnSegments.Clear(); foreach (float turn in navigationRestoreTurns) turnSegments.Enqueue(turn); plannedTurn = 0f;
            return;
        }
        elapsed -= navigationRiseSeconds;
        if (elapsed < navigationTurnSeconds)
        {
            float recoveryElapsed = elapsed + navigationPrepareLead;
            turnSegments.Clear();
            foreach (float turn in navigationRestoreTurns)
            {
                // A late cold snapshot may have lost part of the pre-origin. Never replay a travel
                // recovery longer than its contract budget; this restores Core's eventual heading.
                if (recoveryElapsed >= 0.64f) { motionRoot.rotation = Quaternion.AngleAxis(turn, Vector3.up) * motionRoot.rotation; recoveryElapsed -= 0.64f; }
                else turnSegments.Enqueue(turn);
            }
            navigationWaitingTurn = true; plannedTurn = 0f; StartTurnSegment();
            // Seeks into the first remaining turn by the leftover wall time at 1.25 speed.
            body[active].SetTime(recoveryElapsed * 1.25f);
            return;
        }
        elapsed -= navigationTurnSeconds; motionRoot.rotation = navigationHeading; Posture = "stand";
        // Example at speed 1 with 2.0 s left: WalkStart takes 0.4, one 1.2 s loop and 0.06 m are
        // passed, and the next loop starts 0.4 s in.
        float playbackElapsed = elapsed * navigationSpeed;
        if (playbackElapsed < 0.4f) { StartNavigationSegment("WalkStart", playbackElapsed); return; }
        playbackElapsed -= 0.4f; motionRoot.position += navigationDirection * CatProductionGallery.LocomotionDisplacement("WalkStart", 0.4f);
        while (remainingWalkCycles > 0)
        {
            remainingWalkCycles--;
            if (playbackElapsed < 1.2f) { StartNavigationSegment("WalkLoop", playbackElapsed); return; }
            playbackElapsed -= 1.2f; motionRoot.position += navigationDirection * 0.06f;
        }
        if (playbackElapsed < 0.6f) StartNavigationSegment("WalkStop", playbackElapsed);
        else { motionRoot.position = destination; navigationActive = false; traveling = false; navigationSegment = null; PlayBody("Idle_Stand", true); }
    }

    private void StartTurnSegment(float fade = 0f)
    {
        // Negative angles play TurnLeft45, others TurnRight45; the root stays at turnOrigin and
        // LateUpdate adds the clip's yaw.
        turnAngle = turnSegments.Dequeue(); turnOrigin = motionRoot.rotation; turnActive = true;
        string turnClip = turnAngle < 0 ? "TurnLeft45" : "TurnRight45";
        // The last turn back to a bowl uses its dedicated clip.
        if (finishingBowlTurn && turnSegments.Count == 0) turnClip += "ToBowl";
        PlayBody(turnClip, false, fade);
        // Turn clips always run at 1.25, the rate the travel timing assumes.
        body[active].SetSpeed(1.25); MaximumPlaybackSpeed = Mathf.Max(MaximumPlaybackSpeed, 1.25f);
    }

    /// <summary>
    /// raisedByTurn skips RaiseHead, since the turn already ended with the head up, and goes
    /// straight to Look_Player.
    /// </summary>
    private void FinishFacingCue(string semantic, float elapsed, float fade, bool raisedByTurn)
    {
        if (semantic == "PossibleRub") { RubCaption = CatProductionLocalization.Text("猫猫蹭了蹭你的手。", "The cat rubs against your hand."); rubUntil = Time.time + 2f; PlayBody("Rub_Player", false, fade, "Wait_Stand", elapsed); }
        else if (raisedByTurn) PlayBody("Look_Player", false, 0f, "Wait_Stand", elapsed);
        else PlayBody("RaiseHead", false, fade, "Look_Player", elapsed);
    }

    /// <summary>
    /// At the end of a turn clip, commits the exact 45 degree step, then starts the next step or a
    /// follow-on. The follow-on is, in order of priority: bowl hold, WalkStart for a travel, the
    /// parked body request, or the facing cue.
    /// </summary>
    private void UpdateRootTurn()
    {
        if (!turnActive || !body[active].IsValid()) return;
        AnimationClip clip = body[active].GetAnimationClip();
        if (body[active].GetTime() < clip.length - 0.001) return;
        motionRoot.rotation = Quaternion.AngleAxis(turnAngle, Vector3.up) * turnOrigin;
        if (turnSegments.Count > 0) { StartTurnSegment(); return; }
        turnActive = false;
        string cue = afterTurnCue; afterTurnCue = null;
        if (finishingBowlTurn) {
            finishingBowlTurn = false; string hold = afterBowlTurnHold; afterBowlTurnHold = null;
            if (hold != null) PlayBody(hold, true, 0f);
        } else if (navigationWaitingTurn) { navigationWaitingTurn = false; StartNavigationSegment("WalkStart"); }
        else if (deferredTurnBody != null) {
            string deferred = deferredTurnBody; deferredTurnBody = null;
            PlayBody(deferred, deferredTurnLoop, deferredTurnFade, deferredTurnFollowing, deferredTurnElapsed);
        }
        else if (cue != null) FinishFacingCue(cue, 0f, 0f, true);
    }

    private void LateUpdate()
    {
        if (!bound) return;
        // Re-evaluates at zero time after Update, so clip and mixer changes made there show this
        // frame before bones are read and gaze is added.
        graph.Evaluate(0);
        if (FaceController)
        {
            int previous = 1 - active;
            bool previousValid = body[previous].IsValid();
            bool reactionValid = reaction.IsValid();
            FaceController.SetAuthored(CurrentClip, CurrentClipTime,
                previousValid ? body[previous].GetAnimationClip().name : null, previousValid ? body[previous].GetTime() : 0d,
                bodyMixer.GetInputWeight(active),
                reactionValid ? reaction.GetAnimationClip().name : null, reactionValid ? reaction.GetTime() : 0d,
                reactionValid ? layerMixer.GetInputWeight(1) : 0f, sleeping);
            FaceController.ApplyNow();
        }
        if (turnActive && motionRoot && body[active].IsValid())
        {
            // Root yaw follows the turn clip's curve from turnOrigin, so the whole body rotates
            // with the clip.
            float yaw = CatProductionGallery.TurnYaw(CurrentClip, (float)body[active].GetTime());
            motionRoot.rotation = Quaternion.AngleAxis(yaw, Vector3.up) * turnOrigin;
        }
        // Root position follows the segment's displacement curve from segmentOrigin while a walk
        // segment plays.
        if (navigationActive && !navigationWaitingRise && !navigationWaitingTurn && navigationSegment != null && body[active].IsValid())
            motionRoot.position = segmentOrigin + navigationDirection * CatProductionGallery.LocomotionDisplacement(navigationSegment, (float)body[active].GetTime());
        string normalized = Normalize(CurrentClip);
        bool observedService = normalized == "lookplayer" || normalized == "waitempty" || normalized == "rubhand";
        // Gaze correction applies only in the LookPlayer, WaitEmpty and RubHand clips, after any
        // reaction has ended and outside turns. It overrides the evaluated bone pose for this
        // frame.
        if (facePlayer && !turnActive && view && headBone && observedService && Time.time >= reactionUntil)
        {
            // The head may turn up to 22.5 degrees of yaw and 10 of pitch; the eyes get 5 each
            // only when no face controller drives them.
            AimSmall(headBone, headForward, 22.5f, 10f);
            if (!FaceController)
            {
                if (leftEyeBone) AimSmall(leftEyeBone, leftEyeForward, 5f, 5f);
                if (rightEyeBone) AimSmall(rightEyeBone, rightEyeForward, 5f, 5f);
            }
        }
        if (FaceController) FaceController.SetGaze(facePlayer && !turnActive && view && observedService && Time.time >= reactionUntil, view ? view.transform.position : Vector3.zero);
        CheckTransitionCompletion();
        RecordPlaybackRate();
        UpdateToyMotion(CurrentClip, (float)CurrentClipTime);
        if (RubTarget && Time.time < rubUntil) PositionRubTarget();
    }

    /// <summary>
    /// Samples each idle service pose on a hidden clone evaluated at time 0. Only vertices fully
    /// weighted to bones whose names hold none of head, neck, eye, tongue, ear or tail are kept, in
    /// actor-local space. BodyPoseError later compares the live actor against them.
    /// </summary>
    private void CaptureBodyPoseReferences()
    {
        bodyPoseReferences.Clear();
        // Sample neutral service poses from an invisible clone.
        string[] poses = { "IdleStand", "IdleSit", "IdleLie" };
        foreach (string pose in poses)
        {
            AnimationClip animationClip = Resolve(pose);
            if (!animationClip) continue;
            GameObject shadow = UnityEngine.Object.Instantiate(actor, actor.transform.parent);
            shadow.name = "Hidden pose reference " + pose;
            PlayableGraph shadowGraph = default;
            try
            {
                foreach (Renderer renderer in shadow.GetComponentsInChildren<Renderer>()) renderer.enabled = false;
                Animator animator = shadow.GetComponent<Animator>();
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                shadowGraph = PlayableGraph.Create("Body pose reference");
                shadowGraph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
                AnimationClipPlayable playable = AnimationClipPlayable.Create(shadowGraph, animationClip);
                playable.SetTime(0); playable.SetApplyFootIK(false);
                AnimationPlayableOutput output = AnimationPlayableOutput.Create(shadowGraph, "Reference", animator);
                output.SetSourcePlayable(playable);
                shadowGraph.Play(); shadowGraph.Evaluate(0);
                SkinnedMeshRenderer[] skins = CatProductionAssets.OrderedSkins(shadow);
                List<BodyPoseSample> samples = new List<BodyPoseSample>();
                for (int skinIndex = 0; skinIndex < skins.Length; skinIndex++)
                {
                    SkinnedMeshRenderer skin = skins[skinIndex]; BoneWeight[] weights = skin.sharedMesh.boneWeights; List<int> rigid = new List<int>();
                    for (int i = 0; i < weights.Length; i++)
                    {
                        // Vertices with any weight on such a bone, or with total weight at or
                        // under 0.999, are left out.
                        BoneWeight weight = weights[i]; bool bodyVertex = true; float total = weight.weight0 + weight.weight1 + weight.weight2 + weight.weight3;
                        int[] bones = { weight.boneIndex0, weight.boneIndex1, weight.boneIndex2, weight.boneIndex3 }; float[] values = { weight.weight0, weight.weight1, weight.weight2, weight.weight3 };
                        for (int part = 0; part < 4; part++) if (values[part] > 1e-6f)
                        {
                            string boneName = skin.bones[bones[part]].name.ToLowerInvariant();
                            bool serviceBone = boneName.Contains("head") || boneName.Contains("neck") || boneName.Contains("eye") || boneName.Contains("tongue") || boneName.Contains("ear") || boneName.Contains("tail");
                            if (serviceBone) { bodyVertex = false; break; }
                        }
                        if (bodyVertex && total > 0.999f) rigid.Add(i);
                    }
                    if (rigid.Count == 0) continue;
                    Mesh mesh = new Mesh(); skin.BakeMesh(mesh); Vector3[] all = mesh.vertices;
                    Vector3[] selected = new Vector3[rigid.Count];
                    // Converts through world space into the clone root's space, matching the
                    // actor-root space BodyPoseError measures in.
                    for (int stored = 0; stored < rigid.Count; stored++) selected[stored] = shadow.transform.InverseTransformPoint(skin.transform.TransformPoint(all[rigid[stored]]));
                    samples.Add(new BodyPoseSample { mesh = skinIndex, indices = rigid.ToArray(), positions = selected });
                    UnityEngine.Object.Destroy(mesh);
                }
                // An idle clip that yields no vertices records EMPTY_BODY_POSE_REFERENCE and gets
                // no entry, so its arrivals never verify.
                if (samples.Count == 0) ValidationFailures.Add("EMPTY_BODY_POSE_REFERENCE:" + pose);
                else bodyPoseReferences[pose] = samples;
            }
            finally { if (shadowGraph.IsValid()) shadowGraph.Destroy(); UnityEngine.Object.Destroy(shadow); }
        }
    }
    /// <summary>
    /// Bakes each live skin and returns the largest distance, in metres, between a reference vertex
    /// and its current actor-local position.
    /// </summary>
    private float BodyPoseError(string pose)
    {
        SkinnedMeshRenderer[] skins = CatProductionAssets.OrderedSkins(actor); float maximum = 0f;
        foreach (BodyPoseSample reference in bodyPoseReferences[pose])
        {
            SkinnedMeshRenderer skin = skins[reference.mesh]; Mesh mesh = new Mesh(); skin.BakeMesh(mesh); Vector3[] current = mesh.vertices;
            for (int i = 0; i < reference.indices.Length; i++)
            {
                Vector3 worldPosition = skin.transform.TransformPoint(current[reference.indices[i]]);
                Vector3 localPosition = actor.transform.InverseTransformPoint(worldPosition);
                maximum = Mathf.Max(maximum, Vector3.Distance(localPosition, reference.positions[i]));
            }
            UnityEngine.Object.Destroy(mesh);
        }
        return maximum;
    }
    /// <summary>
    /// Closes the awaited arrival once the clip is current, its blend is done and no turn runs. An
    /// idle pose must also be within 1 mm of its reference. Past maximumTransitionLag it records
    /// TRANSITION_LAG once per clip and stops waiting.
    /// </summary>
    private void CheckTransitionCompletion()
    {
        if (awaitedClip == null) return;
        float lag = Time.time - awaitedAt;
        bool blendFinished = blendDuration <= 0f || Time.time - blendAt >= blendDuration;
        // IdleStand is also reached when a walk's WalkStart has just begun at time zero.
        bool walkAlreadyCanonical = awaitedClip == "IdleStand" && navigationActive && navigationSegment == "WalkStart" && CurrentClipTime <= 0.001;
        string current = Normalize(CurrentClip);
        // IdleStand is also reached when a rise or feeding exit in a Prepare has played to its
        // end.
        bool prepareAlreadyComplete = awaitedClip == "IdleStand" && preparingRise && body[active].IsValid() && CurrentClipTime >= body[active].GetAnimationClip().length - 0.001 && (current == "eatexit" || current == "drinkexit" || current == "risefromlie" || current == "risefromsit");
        if ((CurrentClip == awaitedClip || walkAlreadyCanonical || prepareAlreadyComplete) && blendFinished && !turnActive)
        {
            bool servicePose = awaitedClip == "IdleStand" || awaitedClip == "IdleSit" || awaitedClip == "IdleLie";
            float error = servicePose && bodyPoseReferences.ContainsKey(awaitedClip) ? BodyPoseError(awaitedClip) : 0f;
            // An idle pose without a reference gets infinite error, so it can only end through the
            // lag timeout.
            if (servicePose && !bodyPoseReferences.ContainsKey(awaitedClip)) error = float.PositiveInfinity;
            if (!servicePose || error <= 0.001f)
            {
                if (servicePose) { VerifiedBodyPoseTransitions++; MaximumSettledBodyErrorMeters = Mathf.Max(MaximumSettledBodyErrorMeters, error); if (awaitedClip == "IdleStand") Posture = "stand"; }
                MaximumCompletedTransitionSeconds = Mathf.Max(MaximumCompletedTransitionSeconds, lag);
                // A late arrival that still passes is recorded with its lag, while still counting
                // as verified.
                if (lag > maximumTransitionLag) ValidationFailures.Add("TRANSITION_LAG:" + awaitedClip + ":" + lag.ToString("F3"));
                awaitedClip = null; return;
            }
        }
        if (lag > maximumTransitionLag)
        {
            string code = "TRANSITION_LAG:" + awaitedClip + ":" + lag.ToString("F3");
            if (!ValidationFailures.Exists(value => value.StartsWith("TRANSITION_LAG:" + awaitedClip + ":"))) ValidationFailures.Add(code);
            awaitedClip = null;
        }
    }


    /// <summary>
    /// Turns the bone toward the camera: yaw about world up first, then pitch about the horizontal
    /// axis across the new facing, each clamped. Example: 30 degrees off with a 22.5 limit turns
    /// 22.5.
    /// </summary>
    private void AimSmall(Transform bone, Vector3 restForward, float yawLimit, float pitchLimit)
    {
        Vector3 toward = (view.transform.position - bone.position).normalized;
        Vector3 current = bone.TransformDirection(restForward).normalized;
        Vector3 currentFlat = Vector3.ProjectOnPlane(current, Vector3.up);
        Vector3 towardFlat = Vector3.ProjectOnPlane(toward, Vector3.up);
        if (currentFlat.sqrMagnitude < 1e-8f || towardFlat.sqrMagnitude < 1e-8f) return;
        float yaw = Mathf.Clamp(Vector3.SignedAngle(currentFlat, towardFlat, Vector3.up), -yawLimit, yawLimit);
        bone.rotation = Quaternion.AngleAxis(yaw, Vector3.up) * bone.rotation;
        current = bone.TransformDirection(restForward).normalized;
        Vector3 axis = Vector3.Cross(Vector3.up, Vector3.ProjectOnPlane(current, Vector3.up).normalized);
        float pitch = Mathf.Clamp(Vector3.SignedAngle(current, toward, axis), -pitchLimit, pitchLimit);
        bone.rotation = Quaternion.AngleAxis(pitch, axis) * bone.rotation;
        MaximumGazeCorrectionDegrees = Mathf.Max(MaximumGazeCorrectionDegrees, Mathf.Abs(yaw), Mathf.Abs(pitch));
    }

    private static Vector3 TravelDirection(string target)
    {
        switch (target)
        {
            case "Food": return new Vector3(1f, 0f, .20f).normalized;
            case "Water": return new Vector3(1f, 0f, -.30f).normalized;
            case "Bed": return new Vector3(-1f, 0f, .50f).normalized;
            case "Litter": return new Vector3(.7f, 0f, 1f).normalized;
            case "Toy": return new Vector3(-1f, 0f, -.50f).normalized;
            case "Player": return Vector3.forward;
            default: return Vector3.right;
        }
    }

    private void RegisterItems()
    {
        items.Clear();
        items["FoodBowl"] = foodBowl; items["WaterBowl"] = waterBowl; items["Bed"] = bed; items["LitterBox"] = litterBox; items["Toy"] = toy;
        // Items start hidden; each missing reference is recorded once as MISSING_ITEM.
        foreach (KeyValuePair<string, GameObject> item in items) if (item.Value) item.Value.SetActive(false); else
        {
            string code = "MISSING_ITEM:" + item.Key; if (!ValidationFailures.Contains(code)) ValidationFailures.Add(code);
        }
    }

    private void PositionItem(string target, Vector3 at)
    {
        // Core target names map to item keys; unmapped targets such as Explore or Player place
        // nothing.
        string key = target == "Food" ? "FoodBowl" : target == "Water" ? "WaterBowl" : target == "Bed" ? "Bed" : target == "Litter" ? "LitterBox" : target == "Toy" ? "Toy" : null;
        if (key != null && items.TryGetValue(key, out GameObject item) && item)
        {
            Quaternion heading = navigationHeading;
            // Offsets are in heading space. Bowls sit 0.112 ahead and are raised; bed and litter
            // box sit slightly behind; the toy sits ahead and to the side.
            Vector3 local = target == "Bed" ? new Vector3(-.010f, 0f, 0f)
                : target == "Litter" ? new Vector3(-.025f, 0f, 0f)
                : target == "Toy" ? new Vector3(.098f, 0f, -.023f)
                : new Vector3(0.112f, 0.03456514f, 0f);
            // Placing the toy also captures its base pose for UpdateToyMotion.
            item.transform.SetPositionAndRotation(at + heading * local, heading); if (target == "Toy") CaptureToyBase();
        }
    }

    private void SynchronizeItems(CatFrame frame)
    {
        // Only names that match a registered key change visibility.
        foreach (CatItemState item in frame.items ?? System.Array.Empty<CatItemState>()) if (items.TryGetValue(item.name, out GameObject o) && o) o.SetActive(item.visible);
        foreach (CatValue supply in frame.supplies ?? System.Array.Empty<CatValue>())
        {
            GameObject o = supply.name == "foodBowlGrams" ? foodBowl : supply.name == "waterBowlMl" ? waterBowl : null;
            if (o)
            {
                Transform contents = o.transform.Find("Contents");
                // Fill scales Contents height against 60 g of food or 240 ml of water, floored at
                // 2%. Example: 30 g gives half height; 0 hides it.
                if (contents) { contents.gameObject.SetActive(supply.value > 0); Vector3 initial; if (!contentScales.TryGetValue(contents, out initial)) { initial = contents.localScale; contentScales[contents] = initial; } float fill = Mathf.Clamp01(supply.value / (supply.name == "waterBowlMl" ? 240f : 60f)); contents.localScale = new Vector3(initial.x, initial.y * Mathf.Max(.02f, fill), initial.z); }
            }
        }
    }

    /// <summary>
    /// Shows the prop that matches a preview clip, at the motion root on its current heading;
    /// nothing is done while an autonomous gallery is running.
    /// </summary>
    public void PreparePreviewProps(string clipName)
    {
        CatProductionGallery gallery = UnityEngine.Object.FindFirstObjectByType<CatProductionGallery>();
        if (gallery && gallery.autonomous) return; // Never hide props used by the approved autonomous Edit-mode observation.
        if (gallery) { actor = gallery.actor; motionRoot = gallery.motionRoot; view = gallery.view; }
        if (!motionRoot) return;
        RegisterItems(); ClearPreviewProps(); navigationHeading = motionRoot.rotation;
        string normalized = Normalize(clipName);
        if (normalized == "rubhand" || normalized == "possiblerub" || normalized == "rubplayer")
        {
            if (RubTarget) { RubTarget.gameObject.SetActive(true); PositionRubTarget(); }
            return;
        }
        // Keyword order matters: drink is tested before eat or bowl, then litter, play and the
        // lying clips. Example: "EatLoop" picks Food and "DrinkEnter" picks Water.
        string key = normalized.Contains("drink") ? "Water" : normalized.Contains("eat") || normalized.Contains("bowl") ? "Food" : normalized.Contains("litter") ? "Litter" : normalized.Contains("play") ? "Toy" : normalized == "liedown" || normalized == "idlelie" || normalized == "wakeup" || normalized == "risefromlie" || normalized.StartsWith("sleep") ? "Bed" : null;
        if (key != null)
        {
            PositionItem(key, motionRoot.position);
            string itemName = key == "Food" ? "FoodBowl" : key == "Water" ? "WaterBowl" : key == "Litter" ? "LitterBox" : key == "Toy" ? "Toy" : "Bed";
            if (items.TryGetValue(itemName, out GameObject item) && item) item.SetActive(true);
        }
    }

    public void ClearPreviewProps()
    {
        foreach (GameObject item in new[] { foodBowl, waterBowl, bed, litterBox, toy }) if (item) item.SetActive(false);
        if (RubTarget) RubTarget.gameObject.SetActive(false);
        ResetToyMotion();
    }

    private void CaptureToyBase()
    {
        if (!toy) return; toyBasePosition = toy.transform.position; toyBaseRotation = toy.transform.rotation;
        toyBall = toy.transform.Find("Ball"); if (toyBall) ballBaseRotation = toyBall.localRotation;
        toyBaseCaptured = true; toyRolled = false;
    }
    private void ResetToyMotion()
    {
        if (!toyBaseCaptured || !toy) return;
        toy.transform.SetPositionAndRotation(toyBasePosition, toyBaseRotation);
        if (toyBall) toyBall.localRotation = ballBaseRotation;
        toyRolled = false;
    }
    public void UpdateToyMotion(string clipName, float seconds)
    {
        if (!toyBaseCaptured || !toy || !toy.activeSelf) return;
        if (Normalize(clipName) != "playpaw") { if (toyRolled) ResetToyMotion(); return; }
        // Smootherstep from 0.516667 s over 0.5 s pushes the toy up to 2 cm. Example: at 0.766667
        // s u is 0.5 and the toy sits 1 cm ahead.
        float u = Mathf.Clamp01((seconds - 0.516667f) / 0.5f); float eased = u * u * u * (u * (6 * u - 15) + 10);
        float distance = .020f * eased;
        Vector3 forward = toyBaseRotation * Vector3.right;
        toy.transform.position = toyBasePosition + forward * distance;
        if (toyBall)
        {
            Vector3 axis = Quaternion.Inverse(toyBaseRotation) * Vector3.Cross(Vector3.up, forward);
            // Rolls the ball by distance over a 0.014 m radius; 1 cm turns it about 41 degrees.
            toyBall.localRotation = Quaternion.AngleAxis(distance / .014f * Mathf.Rad2Deg, axis) * ballBaseRotation;
        }
        // Marks the toy as moved once the roll starts, so leaving PlayPaw puts it back at base.
        toyRolled = u > 0;
    }
    private void PositionRubTarget()
    {
        if (actor && RubTarget) RubTarget.SetPositionAndRotation(actor.transform.TransformPoint(new Vector3(.084f, .127f, -.048f)), actor.transform.rotation * Quaternion.Euler(0, 0, -90));
    }

    private void UpdateMicroMotion()
    {
        // Micro motions run only in a settled Interact Idle: no sleep, travel, turn, viewer facing
        // or reaction, and not during Stretch.
        bool settledIdle = CurrentGoal == "Idle" && phase == "Interact" && CurrentClip != "Stretch" && !sleeping && !traveling && !turnActive && !facePlayer && Time.time >= reactionUntil;
        if (!settledIdle) { layerMixer.SetInputWeight(2, 0); microUntil = 0; return; }
        if (Time.time >= nextMicroAt)
        {
            // Next micro starts 4 to 9 s later, chosen from EarLeft, EarRight or TailCurl.
            nextMicroAt = Time.time + 4f + (float)presentationRandom.NextDouble() * 5f;
            string microName = new[] { "EarLeft", "EarRight", "TailCurl" }[presentationRandom.Next(3)];
            AnimationClip c = Array.Find(microClips ?? System.Array.Empty<AnimationClip>(), value => value && value.name == "MicroBoneOnly_" + microName);
            if (!c)
            {
                string missingMicro = "MISSING_MECHANISM_CLIP:MicroBoneOnly_" + microName;
                if (!ValidationFailures.Contains(missingMicro)) ValidationFailures.Add(missingMicro);
                return;
            }
            if (micro.IsValid()) { graph.Disconnect(layerMixer, 2); graph.DestroyPlayable(micro); }
            micro = AnimationClipPlayable.Create(graph, c); micro.SetApplyFootIK(false); micro.SetDuration(c.length);
            graph.Connect(micro, 0, layerMixer, 2);
            AvatarMask mask = CreateAnimatorRelativeMask();
            for (int transformIndex = 0; transformIndex < mask.transformCount; transformIndex++)
            {
                string p = mask.GetTransformPath(transformIndex).ToLowerInvariant();
                // TailCurl drives only tail paths; the ear clips drive every path containing ear.
                mask.SetTransformActive(transformIndex, microName == "TailCurl" ? p.Contains("tail") : p.Contains("ear"));
            }
            layerMixer.SetLayerMaskFromAvatarMask(2, mask); UnityEngine.Object.Destroy(mask); microUntil = Time.time + c.length;
        }
        // Fades in over the first 0.15 s of the clip and out over its last 0.15 s.
        layerMixer.SetInputWeight(2, microUntil > Time.time ? Mathf.Min(Mathf.Clamp01((microUntil - Time.time) / 0.15f), Mathf.Clamp01((float)micro.GetTime() / 0.15f)) : 0);
    }

    private void CreateRubDialogue()
    {
        if (rubDialogue) return;
        rubDialogue = new GameObject("Rub-only dialogue"); rubLabel = rubDialogue.AddComponent<TextMesh>();
        // Requests listed OS fonts so the Chinese caption can render; if none is found the
        // material is not replaced.
        rubLabel.font = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei", "SimHei", "SimSun" }, 32);
        rubLabel.fontSize = 32; rubLabel.characterSize = .0035f; rubLabel.anchor = TextAnchor.MiddleCenter; rubLabel.alignment = TextAlignment.Center;
        rubLabel.color = new Color(.18f, .11f, .07f);
        if (rubLabel.font) rubDialogue.GetComponent<MeshRenderer>().sharedMaterial = rubLabel.font.material;
        // A background quad without a collider sits just behind the text.
        GameObject background = GameObject.CreatePrimitive(PrimitiveType.Quad); background.name = "Rub dialogue background"; UnityEngine.Object.Destroy(background.GetComponent<Collider>());
        background.transform.SetParent(rubDialogue.transform, false); background.transform.localPosition = new Vector3(0,0,.001f); background.transform.localScale = new Vector3(.18f,.024f,1);
        Material material = new Material(Shader.Find("Unlit/Color")); material.color = new Color(.98f,.96f,.88f); background.GetComponent<Renderer>().sharedMaterial = material;
        rubDialogue.SetActive(false);
    }

    /// <summary>
    /// Per-frame order matters: advance time, finish turns and walk segments, run micro layers,
    /// then handle loop wrap, end-holds, crossfade weights, chained clips and the idle ladder.
    /// </summary>
    private void Update()
    {
        if (!bound) return;
        graph.Evaluate(Time.deltaTime);
        UpdateRootTurn();
        UpdateNavigation();
        UpdateMicroMotion();
        if (bodyLoops && body[active].IsValid())
        {
            // Keep the preserved loop phase wrapped. Do not freeze Idle or Sniff on their last frame.
            float l = body[active].GetAnimationClip().length;
            if (l > 0 && body[active].GetTime() >= l) body[active].SetTime(body[active].GetTime() % l);
        }
        else if (body[active].IsValid() && nextBody == null && CurrentClipTime >= body[active].GetAnimationClip().length)
        {
            body[active].SetTime(body[active].GetAnimationClip().length); body[active].SetSpeed(0);
        }
        // Linear crossfade from blendAt; a zero blend gives the active slot full weight.
        float blend = blendDuration <= 0f ? 1f : Mathf.Clamp01((Time.time - blendAt) / blendDuration);
        bodyMixer.SetInputWeight(active, blend); bodyMixer.SetInputWeight(1 - active, 1f - blend);
        // When a finite clip ends, its follow-up starts. Idle and working holds start without
        // fade; other follow-ups use 0.15 s and may chain once more.
        if (nextBody != null && body[active].IsValid() && body[active].GetTime() >= body[active].GetAnimationClip().length - .001)
        {
            string following = nextBody; nextBody = null;
            // Second-step chain: rises, litter exit and play recovery go to Idle_Stand, Play_Paw
            // goes to PlayRecover, Look_Player goes to Wait_Stand.
            string afterFollowing = following == "Rise_Stand" || following == "LitterExit" || following == "PlayRecover" ? "Idle_Stand" : following == "Play_Paw" ? "PlayRecover" : following == "Look_Player" ? "Wait_Stand" : null;
            // A direct cue changes walk stage after WalkStart's exact interval.
            if (following == "Walk_Start") afterFollowing = "Walk_Loop";
            bool followingLoops = following == "Idle_Stand" || following == "IdleSit" || following == "IdleLie" || following == "Sleep_Hold" || following == "Walk_Loop" || following == "Eat_Loop" || following == "Drink_Loop" || following == "Groom_Loop" || following == "GroomLoopLie" || following == "GroomLoopSit" || following == "Litter_Hold" || following == "Wait_Stand";
            // A sustained working/petting state is a hold and starts without a crossfade.
            bool idleHold = following == "Idle_Stand" || following == "IdleSit" || following == "IdleLie" || following == "Sleep_Hold";
            bool workingHold = following == "Eat_Loop" || following == "Drink_Loop" || following == "Groom_Loop" || following == "GroomLoopSit" || following == "GroomLoopLie" || following == "Play_Paw";
            PlayBody(following, followingLoops, idleHold || workingHold ? 0f : 0.15f, afterFollowing);
        }
        if (CurrentGoal == "Idle" && phase == "Interact" && !sleeping && !traveling)
        {
            float elapsed = Time.time - idleStageAt;
            // One Stretch between 5 and 8 s into idle, only while standing in IdleStand with
            // nothing pending.
            if (!idleStretchDone && idleStage == 0 && elapsed >= 5f && elapsed < 8f && Posture == "stand" && !turnActive && !facePlayer && Time.time >= reactionUntil && nextBody == null && CurrentClip == "IdleStand" && awaitedClip == null)
            { idleStretchDone = true; PlayBody("Stretch", false, 0f, "Idle_Stand"); }
            // Idle ladder at 10, 22 and 34 s: sit, lie from sit, stand up.
            if (idleStage == 0 && elapsed >= 10f) { idleStage = 1; Posture = "sit"; PlayBody("SitDown", false, .2f, "IdleSit"); }
            else if (idleStage == 1 && elapsed >= 22f) { idleStage = 2; PlayBody("LieFromSit", false, .2f, "IdleLie"); Posture = "lie"; }
            else if (idleStage == 2 && elapsed >= 34f) { idleStage = 3; Posture = "stand"; PlayBody("Rise_Stand", false, .2f, "Idle_Stand"); }
        }
        // Reaction fades in over 0.15 s and out over the last 0.2 s before reactionUntil.
        if (reaction.IsValid()) layerMixer.SetInputWeight(1, Mathf.Min(Mathf.Clamp01((Time.time - reactionAt) / .15f), Mathf.Clamp01((reactionUntil - Time.time) / .2f)));
        // Scrapes every 9 s only while the LitterUse clip itself is playing.
        if (CurrentGoal == "UseLitter" && phase == "Interact" && CurrentClip == "LitterUse" && Time.time >= nextLitterScrape)
        {
            nextLitterScrape = Time.time + 9f;
            PlayBody("Litter_Scrape", false, 0.15f, "Litter_Hold");
        }
        if (RubTarget) RubTarget.gameObject.SetActive(Time.time < rubUntil);
        if (Time.time >= rubUntil) RubCaption = "";
        if (rubDialogue)
        {
            rubDialogue.SetActive(!string.IsNullOrEmpty(RubCaption));
            // The caption floats 0.23 m above the actor and takes the camera's rotation so it
            // faces the view.
            if (rubDialogue.activeSelf && actor) { rubLabel.text = RubCaption; if (rubLabel.font) rubLabel.font.RequestCharactersInTexture(RubCaption, 32, FontStyle.Normal); rubDialogue.transform.position = actor.transform.position + Vector3.up * .230f; if (view) rubDialogue.transform.rotation = view.transform.rotation; }
        }
    }


    /// <summary>
    /// Builds a mask for every transform under the actor, with paths relative to the actor,
    /// matching the bound Animator. The caller owns and destroys it.
    /// </summary>
    private AvatarMask CreateAnimatorRelativeMask()
    {
        AvatarMask mask = new AvatarMask();
        // Use deterministic Animator-local transform paths.
        Transform[] skeleton = actor.GetComponentsInChildren<Transform>();
        mask.transformCount = skeleton.Length;
        for (int transformIndex = 0; transformIndex < skeleton.Length; transformIndex++)
        {
            Transform transform = skeleton[transformIndex];
            string path = "";
            while (transform && transform != actor.transform)
            {
                path = path.Length == 0 ? transform.name : transform.name + "/" + path;
                transform = transform.parent;
            }
            // Throws if a transform's parent chain does not reach the actor.
            if (transform != actor.transform) throw new InvalidOperationException("Mask target lies outside the actual Animator root");
            mask.SetTransformPath(transformIndex, path);
        }
        return mask;
    }

    private void RecordPlaybackRate()
    {
        if (!recordPlaybackRates || !bound || !body[active].IsValid()) return;
        float rate = (float)body[active].GetSpeed();
        // One sample per change of generation, clip, rate to 4 decimals, goal or phase.
        string key = generation + ":" + CurrentClip + ":" + rate.ToString("F4") + ":" + CurrentGoal + ":" + phase;
        if (key == previousRateKey) return;
        previousRateKey = key;
        bool locomotion = CurrentClip.StartsWith("Walk", StringComparison.Ordinal);
        playbackSamples.Add(new PlaybackSample { clip = CurrentClip, goal = CurrentGoal, phase = phase, generation = generation, eventId = LastAppliedEventId, wallSeconds = Time.realtimeSinceStartup, coreSeconds = Frame != null ? Frame.time : 0f, actualRate = rate, clipSeconds = CurrentClipTime,
            classification = rate == 0f ? "COMPLETED_ENDPOINT_HOLD" : locomotion || bodyLoops ? "HOLD_GAIT_ACTUAL_RATE" : "FINITE_GESTURE_OR_TRANSITION_ACTUAL_RATE" });
        // Records any nonzero rate outside 0.75 to 1.25, with a small tolerance.
        if (rate != 0 && (rate < .74999f || rate > 1.25001f)) ValidationFailures.Add("PLAYBACK_RATE_OUTSIDE_BOUND:" + CurrentClip + ":" + rate);
    }

    public void WritePlaybackEvidence(string directory)
    {
        CatProductionGallery gallery = GetComponent<CatProductionGallery>();
        PlaybackEvidence evidence = new PlaybackEvidence {
            label = slowPresentation ? "HOLD_GAIT_SLOW_RUNTIME" : "NORMAL_CORE_RUNTIME",
            sourceHash = gallery && gallery.assets ? gallery.assets.sourceSha256 : "",
            slowPresentation = slowPresentation, unityTimeScale = Time.timeScale,
            clockScope = "Core simulation remains real wall 1x; Unity TimeScale remains 1. Actual hold/gait clip rates use the optional .75 candidate. Finite gestures/transitions retain .75-1.25 and final actual pose <=1.5 wall seconds. Per-segment rate is recorded; navigation may adapt within bounds, never claimed uniformly slow. Completed endpoint holds have rate0 and are not playing animations.", samples = playbackSamples.ToArray() };
        // Writes pretty-printed JSON into an existing directory, replacing any earlier file.
        File.WriteAllText(Path.Combine(directory, "presentation-playback-rates.json"), JsonUtility.ToJson(evidence, true));
    }

    /// <summary>
    /// Releases the graph and the caption object created in Bind.
    /// </summary>
    private void OnDestroy() { if (graph.IsValid()) graph.Destroy(); if (rubDialogue) UnityEngine.Object.Destroy(rubDialogue); }
}
