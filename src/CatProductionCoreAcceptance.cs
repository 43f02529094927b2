/*
 * Runs an unattended acceptance pass of the Unity Player against the Core bridge and writes a JSON
 * verdict. The Start coroutine waits for CatProductionCoreClient to connect, then runs exactly one
 * mode picked from the command line: a face-ownership probe, a Pet-layer reaction probe, an
 * autonomous soak, or the scripted scenario list followed by save/load, disconnect recovery and a
 * repeated-pet sleep check. Observe is subscribed to the client's OnFrame and fills per-scenario
 * event and clip sets, which the scenario checks read after each case. SampleMeshes and Update
 * gather mesh, disconnect and frame-time evidence. Finish runs once: it folds in presenter and
 * probe failures, sets the status and writes the result file, and a stop-request file or an early
 * quit also routes through it as INTERRUPTED.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;

public sealed class CatProductionCoreAcceptance : MonoBehaviour
{
    /// <summary>
    /// Report serialized by JsonUtility in Finish; its fields are filled there from counters
    /// collected during the run, and status is overwritten with INTERRUPTED, FAIL or RUNTIME_PASS.
    /// </summary>
    [Serializable] public class Result
    {
        public string mode; public string coverage; public string engine = "Unity standalone Player"; public string status = "UNVERIFIED";
        public float wallSeconds; public float coreSeconds; public float minimumFps; public float maximumFrameMilliseconds; public float averageFrameMilliseconds;
        public int frames; public int duplicateEventsIgnored; public int synchronizations; public int targetFps; public int actualMeshSamples; public long startManagedBytes;
        public long endManagedBytes; public long startWorkingSetBytes; public long endWorkingSetBytes; public int startProcessHandles; public int endProcessHandles;
        public bool actualDisconnectObserved; public bool reconnectVerified; public bool legalSleepInterruptVerified;
        public float maximumClipPlaybackSpeed; public float maximumCompletedTransitionSeconds; public float maximumSettledBodyErrorMeters; public float maximumNavigationLagSeconds;
        public int verifiedActualBodyPoseTransitions; public string processCounterAvailability;
        public string[] scenarios; public string[] failures; public string[] semanticEvents; public string[] clipsObserved;
    }
    public CatProductionCoreClient client;
    /// <summary>
    /// Failure messages collected across the run; any entry makes the status FAIL and the exit code
    /// 1. Producers that can repeat every frame check Contains first, so their message is stored
    /// once.
    /// </summary>
    private readonly List<string> failures = new List<string>();
    /// <summary>
    /// Event types seen in any scenario, reported as semanticEvents.
    /// </summary>
    private readonly HashSet<string> events = new HashSet<string>();
    /// <summary>
    /// Main and overlay clip names seen across all envelopes, reported as clipsObserved.
    /// </summary>
    private readonly HashSet<string> played = new HashSet<string>();
    /// <summary>
    /// Per-scenario event keys built by Observe: the bare type, type:goalType,
    /// PhaseChanged:goal:phase and ItemHide:item, so checks can match phase and item detail.
    /// </summary>
    private readonly Dictionary<string,HashSet<string>> scenarioEvents=new Dictionary<string,HashSet<string>>();
    private readonly Dictionary<string,HashSet<string>> scenarioClips=new Dictionary<string,HashSet<string>>();
    /// <summary>
    /// Case names for the report; a case is added after it runs whether or not it passed.
    /// </summary>
    private readonly List<string> cases = new List<string>();
    /// <summary>
    /// Scenario-plus-generation keys already captured, so each reset gets at most one screenshot.
    /// </summary>
    private readonly HashSet<string> capturedCases=new HashSet<string>();
    private Result result = new Result();
    /// <summary>
    /// Scenario name of the latest envelope; the scenario loop waits for it to match the reset name
    /// before timing a case.
    /// </summary>
    private string observedScenario;
    /// <summary>
    /// Frame-time accumulators fed by Update: previous is the last realtime stamp, and maxFrame and
    /// sumFrames are in seconds.
    /// </summary>
    private float start, previous, maxFrame, sumFrames; private long initialMemory; private int frameCount, meshSamples;
    /// <summary>
    /// finished guards Finish against running twice; interrupted selects the INTERRUPTED status.
    /// </summary>
    private string output; private bool finished, interrupted; private string stopRequestFile;
    /// <summary>
    /// Set only around the deliberate disconnect, so that SampleMeshes does not record it as a
    /// failure.
    /// </summary>
    private bool expectedDisconnect;
    private CatProductionCoreContactProbe liveContacts;
    private CatProductionCoreReactionProbe reactionProbe;
    private CatProductionCoreFaceOwnershipProbe faceOwnershipProbe;
    IEnumerator Start()
    {
        // Baselines for wall time, frame deltas and managed memory; GetTotalMemory(false) reads
        // the value without forcing a collection.
        start = Time.realtimeSinceStartup; previous = start; initialMemory = System.GC.GetTotalMemory(false);
        // The Process object is disposed right after the snapshot; Finish reports whether these
        // counts came back as zero.
        using (Process process = Process.GetCurrentProcess())
        {
            result.startWorkingSetBytes = process.WorkingSet64; result.startProcessHandles = process.HandleCount;
        }
        if (!client) client = GetComponent<CatProductionCoreClient>();
        // Without a client no mode can run, but Finish still writes a FAIL report before the
        // Player quits with code 1.
        if (!client) { failures.Add("Missing Core client"); Finish(); Application.Quit(1); yield break; }
        // Evidence goes to -evidenceOutput or to a default under persistentDataPath; the same
        // folder is handed to every probe and to the screenshots.
        output = CatProductionGallery.Argument("-evidenceOutput", Path.Combine(Application.persistentDataPath, "CatProduction", "Acceptance"));
        Directory.CreateDirectory(output);
        // An empty value disables the stop-file check in Update.
        stopRequestFile = CatProductionGallery.Argument("-acceptanceStopFile", "");
        // The contact probe runs in every mode, and Finish merges its failures.
        liveContacts = gameObject.AddComponent<CatProductionCoreContactProbe>();
        liveContacts.Begin(client, output);
        // Subscribed before the connect wait, so the first envelopes are already recorded.
        client.OnFrame += Observe;
        // Only an exact 60 selects 60 fps; any other value, e.g. 45, runs at 30. vSync is turned
        // off so that targetFrameRate governs the frame rate.
        result.targetFps = CatProductionLauncher.IntArgument("--fps", 30) == 60 ? 60 : 30;
        QualitySettings.vSyncCount = 0; Application.targetFrameRate = result.targetFps;
        // Waits up to 20 real seconds for the client's first successful Core reply.
        float timeout = Time.realtimeSinceStartup + 20f;
        while (!client.Connected && Time.realtimeSinceStartup < timeout) yield return null;
        if (!client.Connected) { failures.Add("Core launch/connect timeout: " + client.Error); Finish(); Application.Quit(1); yield break; }
        bool soak = CatProductionLauncher.HasArgument("-soakCore");
        bool petLayers = CatProductionLauncher.HasArgument("-verifyPetLayers");
        bool faceOwnership = CatProductionLauncher.HasArgument("-verifyFaceOwnership");
        // Flags are checked in priority order: face ownership, then Pet layers, then soak. The
        // mode string also names the output file.
        result.mode = faceOwnership ? "real-time 1x Core micro Wake face ownership" : petLayers ? "real-time 1x Core mixed Pet layers" : soak ? "real-time 1x autonomous soak" : "real-time 1x Core scenarios";
        // Slow presentation is tagged in the mode, so such runs are written under a different file
        // name.
        if (client.presenter && client.presenter.SlowPresentation) result.mode += " HOLD_GAIT_SLOW_RUNTIME";
        result.coverage = "Core transport/session/event dedup, real Player clip selection, finite actual skinned vertices, settled stand/sit/lie Body mesh versus independent Unity clip references (head/neck/tail excluded; <=1mm), full final blend and <=1.5s transition completion, runtime continuity and memory/frame observations. Actual source-tagged live foot contact results are recorded separately in live-presenter-contacts.json and their failures fail this run. This does not certify unobserved contacts, general collisions, source fidelity, perceived motion quality or desktop hit testing.";
        if (faceOwnership) {
            faceOwnershipProbe = gameObject.AddComponent<CatProductionCoreFaceOwnershipProbe>();
            faceOwnershipProbe.Begin(client, output);
            // Yields until the probe's own coroutine completes. Its case names are then copied
            // into the report, and one mesh sample is taken so meshSamples can be nonzero.
            yield return faceOwnershipProbe.Run();
            cases.AddRange(faceOwnershipProbe.Cases);
            SampleMeshes();
        }
        else if (petLayers) {
            reactionProbe = gameObject.AddComponent<CatProductionCoreReactionProbe>();
            reactionProbe.Begin(client, output);
            yield return reactionProbe.Run();
            cases.AddRange(reactionProbe.Cases);
            SampleMeshes();
        }
        else if (soak) {
            // Resets to the autonomous scenario and waits one real second before sampling starts.
            client.ResetCase("autonomous"); yield return new WaitForSecondsRealtime(1f);
            // The soak never runs shorter than 600 s: -soakSeconds 300 still gives 600, while 1200
            // gives 1200.
            float duration = Mathf.Max(600, CatProductionLauncher.IntArgument("-soakSeconds", 600)), end = Time.realtimeSinceStartup + duration;
            // Samples meshes twice per real second for the whole duration.
            while (Time.realtimeSinceStartup < end) { SampleMeshes(); yield return new WaitForSecondsRealtime(0.5f); }
            cases.Add("autonomous-1x-600s");
        } else {
            // Default case list. The suffixes -exit and -leave mark cases that also check the
            // recover and leave exit path, and those cases get a longer window.
            string[] scenarios = new[] { "normal-food","empty-food","normal-water","empty-water","sleep","litter","play","groom","groom-sit","groom-lie","explore","approach","pet","pet-sit","sleep-pet","eat-pet","idle-exit","explore-exit","normal-food-exit","normal-water-exit","sleep-exit","litter-exit","play-exit","groom-exit","groom-sit-exit","groom-lie-exit","approach-exit","empty-food-leave","empty-water-leave" };
            // -coreCases replaces the list with a comma-separated set, e.g. pet,sleep-exit.
            string requestedCases = CatProductionGallery.Argument("-coreCases",""); if (requestedCases.Length>0) scenarios=requestedCases.Split(',');
            foreach (string name in scenarios)
            {
                // The generation is captured before the reset. Before the case is timed, the reply
                // must raise it and an envelope tagged with this scenario must arrive.
                int previousGeneration=client.Generation; client.ResetCase(name);
                // Waits up to 10 s. On timeout the case is skipped with no case entry and no
                // further checks.
                float resetDeadline=Time.realtimeSinceStartup+10f; while((client.Generation<=previousGeneration||observedScenario!=name)&&Time.realtimeSinceStartup<resetDeadline) yield return null;
                if(client.Generation<=previousGeneration||observedScenario!=name){failures.Add(name+": reset acknowledgement timeout"); continue;}
                bool exitCase=name.EndsWith("-exit",StringComparison.Ordinal)||name.EndsWith("-leave",StringComparison.Ordinal);
                // Exit cases run for 15 real seconds and other cases for 12; the two flags make
                // the pet and supply commands fire once per case.
                float until = Time.realtimeSinceStartup + (exitCase ? 15 : 12); bool petted=false; bool supplyCommand=false;
                while (Time.realtimeSinceStartup < until)
                {
                    // Once Core time reaches 7 s, pets are queued. pet, pet-sit and eat-pet get 15
                    // touches, and their checks later expect all four Pet overlay levels;
                    // sleep-pet, which must not wake, and litter get one touch.
                    if(client.Frame!=null&&client.Frame.time>=7f&&!petted&&(name=="pet"||name=="pet-sit"||name=="sleep-pet"||name=="eat-pet"||name=="litter")){petted=true;int touches=name=="pet"||name=="pet-sit"||name=="eat-pet"?15:1;for(int touch=0;touch<touches;touch++) client.Pet();}
                    // At Core time 8 s the matching refill or litter-clean command is queued once;
                    // other scenarios set the flag without sending anything.
                    if(client.Frame!=null&&client.Frame.time>=8f&&!supplyCommand){supplyCommand=true;if(name=="empty-food") client.RefillFood(); else if(name=="empty-water") client.RefillWater(); else if(name=="litter") client.CleanLitter();}
                    // Four samples per real second while the case window runs.
                    SampleMeshes(); yield return new WaitForSecondsRealtime(0.25f);
                }
                // If the Core clock is still below 8 s after the window, the case never reached
                // the supply step and is failed as not progressing.
                cases.Add(name); var frame = client.Frame; if (frame == null || frame.time < 8f) failures.Add(name + ": Core did not progress in real time");
                // Exit cases strip the last suffix, so groom-sit-exit gives groom-sit and
                // empty-food-leave gives empty-food. The base name selects the expected cue: pet
                // variants fall through to PlayerPet, and idle expects GoalCompleted.
                string baseCase = exitCase ? name.Substring(0, name.LastIndexOf('-')) : name; string expected = baseCase == "normal-food" ? "Eat" : baseCase == "empty-food" ? "InspectEmptyFood" : baseCase == "normal-water" ? "Drink" : baseCase == "empty-water" ? "InspectEmptyWater" : baseCase == "sleep" ? "Sleep" : baseCase == "litter" ? "UseLitter" : baseCase == "play" ? "Play" : baseCase.StartsWith("groom") ? "Groom" : baseCase == "explore" ? "TravelCompleted" : baseCase == "approach" ? "PossibleRub" : baseCase == "idle" ? "GoalCompleted" : "PlayerPet";
                // observed stays null if no envelope ever carried this scenario. That is recorded
                // here, and the checks below guard on null so they add nothing more.
                if (!scenarioEvents.TryGetValue(name,out var observed) || !observed.Contains(expected)) failures.Add(name + ": missing actual Core cue " + expected);
                if(name=="empty-food" && observed!=null && (!observed.Contains("FoodRefilled") || !observed.Contains("Eat"))) failures.Add("Empty food refill did not resume actual Core Eat");
                if(name=="empty-water" && observed!=null && (!observed.Contains("WaterRefilled") || !observed.Contains("Drink"))) failures.Add("Empty water refill did not resume actual Core Drink");
                if(name=="litter" && observed!=null && !observed.Contains("LitterCleaned")) failures.Add("Clean litter did not forward actual Core command");
                // A single pet must not wake a sleeping cat; the repeated-pet interrupt is tested
                // separately after the loop.
                if(name=="sleep-pet" && observed!=null && observed.Contains("Wake")) failures.Add("First pet incorrectly woke sleeping cat");
                HashSet<string> actualClips;
                // For exit cases the base name maps to a Core goal whose Recover phase, Leave
                // phase and GoalCompleted must all appear, plus ItemHide for goals that own an
                // item. The base name also names the exit clip, which defaults to IdleStand for
                // approach, explore, idle and the empty-bowl leave cases. Sleep exits must also
                // show a Wake event.
                if(exitCase){string goal=baseCase=="idle"?"Idle":baseCase=="explore"?"Explore":baseCase=="normal-food"||baseCase=="empty-food"?"Eat":baseCase=="normal-water"||baseCase=="empty-water"?"Drink":baseCase=="sleep"?"Sleep":baseCase=="litter"?"UseLitter":baseCase=="play"?"Play":baseCase=="approach"?"ApproachPlayer":"Groom";foreach(string key in new[]{"PhaseChanged:"+goal+":Recover","PhaseChanged:"+goal+":Leave","GoalCompleted:"+goal}) if(observed==null||!observed.Contains(key)) failures.Add(name+": missing real exit "+key);string item=goal=="Eat"?"FoodBowl":goal=="Drink"?"WaterBowl":goal=="Sleep"?"Bed":goal=="UseLitter"?"LitterBox":goal=="Play"?"Toy":null;if(item!=null&&(observed==null||!observed.Contains("ItemHide:"+item))) failures.Add(name+": missing authoritative ItemHide "+item);string exitClip=baseCase=="normal-food"?"EatExit":baseCase=="normal-water"?"DrinkExit":baseCase=="sleep"?"RiseFromLie":baseCase=="litter"?"LitterExit":baseCase=="play"?"PlayRecover":baseCase=="groom-sit"?"GroomExitSit":baseCase=="groom-lie"?"GroomExitLie":baseCase=="groom"?"GroomExit":"IdleStand";if(!scenarioClips.TryGetValue(name,out actualClips)||!actualClips.Contains(exitClip)) failures.Add(name+": real exit clip not observed "+exitClip);if(baseCase=="sleep"&&(observed==null||!observed.Contains("Wake"))) failures.Add(name+": natural Core Wake absent");}
                // Each groom variant, including its -exit form via baseCase, must have selected
                // the loop for its pose: GroomLoopLie, GroomLoopSit or plain GroomLoop.
                if(name.StartsWith("groom")&&(!scenarioClips.TryGetValue(name,out actualClips)||!actualClips.Contains(baseCase=="groom-lie"?"GroomLoopLie":baseCase=="groom-sit"?"GroomLoopSit":"GroomLoop"))) failures.Add(name+": real pose-specific Groom loop was not selected");
                if(name=="idle-exit"&&(!scenarioClips.TryGetValue(name,out actualClips)||!actualClips.Contains("Stretch"))) failures.Add("idle-exit: actual finite stand Stretch was not observed");
                // Overlay clip names are Pet + level + pose. For example, pet-sit needs
                // PetRelaxedSit through PetRejectSit, and eat-pet uses the Eat pose.
                if((name=="pet"||name=="pet-sit"||name=="eat-pet")){string pose=name=="pet-sit"?"Sit":name=="eat-pet"?"Eat":"Stand";foreach(string level in new[]{"Relaxed","Neutral","Irritated","Reject"}) if(!scenarioClips.TryGetValue(name,out actualClips)||!actualClips.Contains("Pet"+level+pose)) failures.Add(name+": real overlay missing Pet"+level+pose);}
                // Re-applies the last frame twice without synchronization. If the transition
                // count, the last event id or the root position changes, the case fails.
                if (client.presenter && frame!=null) { int transitions=client.presenter.BodyTransitions; int id=client.presenter.LastAppliedEventId; Vector3 root=client.presenter.motionRoot.position; client.presenter.Apply(frame,false); client.presenter.Apply(frame,false); if(client.presenter.BodyTransitions!=transitions||client.presenter.LastAppliedEventId!=id||client.presenter.motionRoot.position!=root) failures.Add(name+": duplicate frames changed presentation state"); }
                observed=null; actualClips=null;
            }
            // Save and Load go through the client's queue in order. A generation above the
            // pre-save value within 15 s is taken as proof that they were processed.
            int oldGeneration = client.Generation; client.Save(); client.Load();
            float loadDeadline=Time.realtimeSinceStartup+15f; while(client.Generation<=oldGeneration&&Time.realtimeSinceStartup<loadDeadline) yield return null;
            if(client.Generation<=oldGeneration) failures.Add("Save/load did not update generation");
            // Session, generation and synchronization count before the drop. Recovery must keep
            // the first two and raise the third.
            int beforeSync=client.presenter?client.presenter.SynchronizationCount:0; string sameSession=client.SessionId; int sameGeneration=client.Generation;
            // Marks the drop as expected so SampleMeshes does not fail it; the client stays silent
            // for 2 s and then sends /connect.
            expectedDisconnect=true; client.DisconnectForAcceptance(2f);
            float reconnectDeadline=Time.realtimeSinceStartup+10f;
            // First latches that the client really reported a disconnect, then stops as soon as it
            // is connected again, all within 10 s.
            while(Time.realtimeSinceStartup<reconnectDeadline){if(!client.Connected)result.actualDisconnectObserved=true;if(result.actualDisconnectObserved&&client.Connected)break;yield return null;}
            result.reconnectVerified=result.actualDisconnectObserved&&client.Connected&&client.SessionId==sameSession&&client.Generation==sameGeneration&&client.presenter&&client.presenter.SynchronizationCount>beforeSync;
            expectedDisconnect=false;
            if(!result.reconnectVerified) failures.Add("Actual disconnect/snapshot recovery failed");
            cases.Add("actual-tcp-disconnect-recovery");
            // Clears the earlier sleep-pet results so only this run's events and clips are judged;
            // Observe recreates the sets on the next envelope.
            scenarioEvents.Remove("sleep-pet"); scenarioClips.Remove("sleep-pet");
            // Waits 8 real seconds before queuing 35 pets at once, then waits 5 s for the Core to
            // react.
            client.ResetCase("sleep-pet"); yield return new WaitForSecondsRealtime(8f);
            for(int touch=0;touch<35;touch++) client.Pet();
            yield return new WaitForSecondsRealtime(5f);
            // A legal interrupt means the Core emitted both Wake and GoalInterrupted for this
            // scenario.
            result.legalSleepInterruptVerified=scenarioEvents.TryGetValue("sleep-pet",out var sleepEvents)&&sleepEvents.Contains("Wake")&&sleepEvents.Contains("GoalInterrupted");
            if(!result.legalSleepInterruptVerified) failures.Add("Core-authorized repeated-pet sleep interruption not observed");
            // The sleeping cat is petted in the Lie pose, so all four levels are expected with the
            // Lie suffix.
            foreach(string level in new[]{"Relaxed","Neutral","Irritated","Reject"}) if(!scenarioClips.TryGetValue("sleep-pet",out var sleepClips)||!sleepClips.Contains("Pet"+level+"Lie")) failures.Add("sleep-pet: real overlay missing Pet"+level+"Lie");
            cases.Add("sleep-pet-legal-interrupt");
        }
        // The exit code is 0 only when no failure was collected.
        Finish(); Application.Quit(failures.Count == 0 ? 0 : 1);
    }
    /// <summary>
    /// Handles every envelope the client applies. It records the scenario name and files event keys
    /// and current clips under that scenario, creating each set the first time the scenario
    /// appears.
    /// </summary>
    void Observe(CatProductionCoreEnvelope envelope)
    {
        observedScenario=envelope.scenario;
        if(!scenarioEvents.TryGetValue(envelope.scenario,out var scenarioEventSet)){scenarioEventSet=new HashSet<string>();scenarioEvents[envelope.scenario]=scenarioEventSet;}
        // A null event array counts as empty. For example, a PhaseChanged event with goal Eat and
        // phase Leave adds PhaseChanged, PhaseChanged:Eat and PhaseChanged:Eat:Leave.
        foreach (CatEvent e in envelope.frame.events ?? Array.Empty<CatEvent>()) {events.Add(e.type);scenarioEventSet.Add(e.type);scenarioEventSet.Add(e.type+":"+e.goalType);if(e.type=="PhaseChanged"){scenarioEventSet.Add(e.type+":"+e.goalType+":"+e.phase);}if(e.type=="ItemHide")scenarioEventSet.Add("ItemHide:"+e.itemType);}
        // Clips are read from the presenter after the client has applied this envelope, because
        // the client calls the presenter before raising OnFrame.
        if (client.presenter && !string.IsNullOrEmpty(client.presenter.CurrentClip)) played.Add(client.presenter.CurrentClip);
        if (client.presenter && !string.IsNullOrEmpty(client.presenter.CurrentOverlayClip)) played.Add(client.presenter.CurrentOverlayClip);
        if(!scenarioClips.TryGetValue(envelope.scenario,out var scenarioClipSet)){scenarioClipSet=new HashSet<string>();scenarioClips[envelope.scenario]=scenarioClipSet;}
        if (client.presenter && !string.IsNullOrEmpty(client.presenter.CurrentClip)) scenarioClipSet.Add(client.presenter.CurrentClip);
        if (client.presenter && !string.IsNullOrEmpty(client.presenter.CurrentOverlayClip)) scenarioClipSet.Add(client.presenter.CurrentOverlayClip);
    }
    /// <summary>
    /// Bakes every skinned mesh under the actor and fails on any NaN or infinite vertex, recording
    /// each renderer's failure once. Each baked renderer counts as one sample, even when it fails.
    /// </summary>
    void SampleMeshes()
    {
        if (!client.presenter || !client.presenter.actor) return;
        SkinnedMeshRenderer[] renderers = client.presenter.actor.GetComponentsInChildren<SkinnedMeshRenderer>();
        // A fresh Mesh is baked and destroyed per renderer so baked meshes do not accumulate; the
        // vertex scan stops at the first bad vertex.
        foreach (var r in renderers) { Mesh m = new Mesh(); r.BakeMesh(m); Vector3[] v = m.vertices; for (int i = 0; i < v.Length; i++) if (!Finite(v[i].x) || !Finite(v[i].y) || !Finite(v[i].z)) { string failure="Non-finite evaluated vertex: "+r.name; if(!failures.Contains(failure)) failures.Add(failure); break; } meshSamples++; UnityEngine.Object.Destroy(m); }
        // Once the Core clock reaches 7 s and the envelope scenario matches the client's, one
        // screenshot is taken per scenario and generation (e.g. key pet_generation3), if a gallery
        // exists in the scene.
        if(client.Frame!=null&&client.Frame.time>=7f&&observedScenario==client.scenario){string captureKey=observedScenario+"_generation"+client.Generation;if(capturedCases.Add(captureKey)){CatProductionGallery gallery=UnityEngine.Object.FindFirstObjectByType<CatProductionGallery>();if(gallery)gallery.Capture(Path.Combine(output,"ActualView",captureKey+".png"),768);}}
        // Any disconnect outside the deliberate one becomes a single deduplicated failure that
        // carries the client's error.
        if (!client.Connected && !expectedDisconnect) { string failure="Core disconnected: "+client.Error; if(!failures.Contains(failure)) failures.Add(failure); }
    }
    private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    /// <summary>
    /// Each frame first checks for the stop file. If it exists, the run is marked interrupted,
    /// coroutines stop, the report is written and the Player exits with code 2. Otherwise the
    /// real-time delta feeds the max and the sum, and a zero delta is ignored.
    /// </summary>
    void Update() { if (!finished && !string.IsNullOrEmpty(stopRequestFile) && File.Exists(stopRequestFile)) { interrupted = true; failures.Add("INTERRUPTED_BY_STOP_REQUEST"); StopAllCoroutines(); Finish(); Application.Quit(2); return; } float now = Time.realtimeSinceStartup, delta = now - previous; previous = now; if (delta > 0) { maxFrame = Mathf.Max(maxFrame, delta); sumFrames += delta; ++frameCount; } }
    void Finish()
    {
        // Runs once; later calls from OnApplicationQuit or the stop file return here.
        if (finished) return; finished = true;
        if (client) client.OnFrame -= Observe;
        if (client && client.presenter) failures.AddRange(client.presenter.ValidationFailures);
        if (liveContacts) failures.AddRange(liveContacts.Finish());
        if (reactionProbe) failures.AddRange(reactionProbe.Finish());
        if (faceOwnershipProbe) failures.AddRange(faceOwnershipProbe.Finish());
        // Fails the run if no mesh was baked, e.g. when the presenter or actor never existed.
        if (meshSamples == 0) failures.Add("No real skinned mesh was sampled");
        // Status is set here and again below, because the pose-transition check can still add a
        // failure.
        result.status = interrupted ? "INTERRUPTED" : (failures.Count == 0 ? "RUNTIME_PASS" : "FAIL");
        result.wallSeconds = Time.realtimeSinceStartup - start; result.coreSeconds = client && client.Frame != null ? client.Frame.time : 0; result.frames = frameCount;
        // minimumFps is derived from the longest frame: a 50 ms worst frame gives 20 fps. The
        // average is sumFrames over frameCount, e.g. 30 s over 900 frames gives 33.3 ms.
        result.actualMeshSamples = meshSamples; result.maximumFrameMilliseconds = maxFrame * 1000f; result.minimumFps = maxFrame > 0 ? 1f / maxFrame : 0; result.averageFrameMilliseconds = frameCount > 0 ? sumFrames / frameCount * 1000f : 0; result.startManagedBytes = initialMemory; result.endManagedBytes = System.GC.GetTotalMemory(false);
        using (Process process = Process.GetCurrentProcess()) { result.endWorkingSetBytes = process.WorkingSet64; result.endProcessHandles = process.HandleCount; }
        // A zero working set or handle count is reported as unavailable rather than as a
        // measurement.
        result.processCounterAvailability = result.endWorkingSetBytes > 0 && result.endProcessHandles > 0 ? "AVAILABLE" : "UNAVAILABLE: Unity Process API returned zero; use external owned-process samples";
        result.maximumClipPlaybackSpeed = client && client.presenter ? client.presenter.MaximumPlaybackSpeed : 0f;
        result.maximumCompletedTransitionSeconds = client && client.presenter ? client.presenter.MaximumCompletedTransitionSeconds : 0f;
        result.maximumSettledBodyErrorMeters = client && client.presenter ? client.presenter.MaximumSettledBodyErrorMeters : 0f;
        result.maximumNavigationLagSeconds = client && client.presenter ? client.presenter.MaximumNavigationLagSeconds : 0f; result.verifiedActualBodyPoseTransitions = client && client.presenter ? client.presenter.VerifiedBodyPoseTransitions : 0;
        // A run with no verified final blended Body pose transition fails, whatever the mode.
        if(result.verifiedActualBodyPoseTransitions == 0) failures.Add("No final blended actual Body pose transition was verified");
        result.status = interrupted ? "INTERRUPTED" : (failures.Count == 0 ? "RUNTIME_PASS" : "FAIL");
        result.duplicateEventsIgnored = client && client.presenter ? client.presenter.DuplicateEvents : 0; result.synchronizations = client && client.presenter ? client.presenter.SynchronizationCount : 0;
        result.scenarios = cases.ToArray(); result.failures = failures.ToArray(); result.semanticEvents = new List<string>(events).ToArray(); result.clipsObserved = new List<string>(played).ToArray();
        if (string.IsNullOrEmpty(output)) output = Path.Combine(Application.persistentDataPath, "CatProduction", "Acceptance");
        // The file name combines the target fps with the mode, spaces turned to underscores, e.g.
        // core-runtime-30fps-real-time_1x_Core_scenarios.json. A null mode is written as failed.
        Directory.CreateDirectory(output); if (client && client.presenter) client.presenter.WritePlaybackEvidence(output); File.WriteAllText(Path.Combine(output,"core-runtime-"+result.targetFps+"fps-"+(result.mode??"failed").Replace(" ","_")+".json"), JsonUtility.ToJson(result,true));
    }
    /// <summary>
    /// Quitting before Finish has run records an interruption and still writes the report.
    /// </summary>
    void OnApplicationQuit() { if (!finished) { interrupted = true; failures.Add("Run interrupted before required duration"); Finish(); } }
}
/// <summary>
/// Helper that, once connected, issues the scripted refill or pet input for the client's current
/// scenario at a fixed Core time; other scenarios get nothing.
/// </summary>
public sealed class CatProductionCoreCaptureFixture : MonoBehaviour
{
    private CatProductionCoreClient client;
    /// <summary>
    /// Must be called before Start runs; with no client, Start exits immediately.
    /// </summary>
    public void Configure(CatProductionCoreClient core){client=core;}
    IEnumerator Start()
    {
        while(client && !client.Connected) yield return null; if(!client) yield break;
        if (client.scenario == "empty-water" || client.scenario == "empty-food")
        {
            while (client.Frame != null && client.Frame.time < 8f) yield return null;
            // Queues a single refill for the empty bowl once Core time reaches 8 s.
            if (client.scenario == "empty-water") client.RefillWater(); else client.RefillFood();
        }
        else if (client.scenario == "pet" || client.scenario == "pet-sit")
        {
            while (client.Frame != null && client.Frame.time < 2f) yield return null;
            // Fifteen pets half a second apart, starting at Core time 2 s.
            for (int touch = 0; touch < 15; touch++) { client.Pet(); yield return new WaitForSecondsRealtime(0.5f); }
        }
    }
}
