/*
 * Runs a scripted end-to-end check of the whitebox scene against the simulation server. It pauses
 * the client's own stepping and drives each scenario by queueing reset, step, pet, refill, save
 * and load requests, waiting after each for the bridge to hold a new frame. Checks read needs,
 * supplies, accumulated events and scene objects, and results are logged and collected.
 * Screenshots go under docs/Reports/Images, and Finish writes a JSON summary. With
 * -catCaptureClips it also records frame sequences.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class WhiteboxRuntimeValidation : MonoBehaviour
{
    CatWhiteboxClient client;
    CatPresentationBridge bridge;
    List<string> passed = new List<string>();
    List<string> failed = new List<string>();
    /// <summary>
    /// Events gathered from every frame since the last Case, so Has sees everything within the
    /// current scenario, not just the latest frame.
    /// </summary>
    List<CatEvent> events = new List<CatEvent>();
    string output;

    [System.Serializable] class Result { public string[] passed; public string[] failed; public int count; }

    void Check(string name, bool ok)
    {
        if (ok) passed.Add(name); else failed.Add(name);
        Debug.Log((ok ? "PASS " : "FAIL ") + name);
    }

    /// <summary>
    /// Returns -1 when no entry has that name; with two missing reads, a strict &lt; check is false
    /// but &gt;= is true.
    /// </summary>
    float Need(string name) { foreach (var v in bridge.Frame.needs) if (v.name == name) return v.value; return -1; }
    float Supply(string name) { foreach (var v in bridge.Frame.supplies) if (v.name == name) return v.value; return -1; }
    bool Has(string type) => events.Exists(e => e.type == type);

    /// <summary>
    /// Completion is detected by reference: it waits until bridge.Frame is a different object, for
    /// at most 15 s of real time. A failed request leaves the frame unchanged, so it ends in the
    /// timeout, recorded with the client's last Error.
    /// </summary>
    IEnumerator Command(string path, string json = null, bool sync = false)
    {
        var before = bridge.Frame;
        if (json == null) client.Enqueue(path, sync); else client.EnqueueJson(path, json);
        float end = Time.realtimeSinceStartup + 15f;
        while (before == bridge.Frame && Time.realtimeSinceStartup < end) yield return null;
        if (before == bridge.Frame) { failed.Add("Command timeout " + path + ": " + client.Error); yield break; }
        if (bridge.Frame.events != null) events.AddRange(bridge.Frame.events);
    }

    IEnumerator Case(string name)
    {
        events.Clear();
        client.scenario = name;
        yield return Command("/reset", null, true);
    }

    IEnumerator Step(float seconds)
    {
        // Invariant culture keeps the decimal point as '.'; .25 with Cursor 17 gives
        // {"seconds":0.25,"after":17}.
        yield return Command("/step", "{\"seconds\":" + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"after\":" + client.Cursor + "}");
        // A further .15 s of real time passes before the caller checks or captures.
        yield return new WaitForSecondsRealtime(.15f);
    }

    /// <summary>
    /// Renders the main camera into a temporary texture of the given size and saves it as a PNG
    /// under the output folder. The camera's rect and target texture, and the active render
    /// texture, are put back afterwards.
    /// </summary>
    void Capture(string name, int width = 1280, int height = 720)
    {
        var cam = Camera.main;
        Rect oldRect = cam.rect;
        // The full-viewport rect makes the render fill the texture, whatever rect the camera had.
        cam.rect = new Rect(0, 0, 1, 1);
        var texture = new RenderTexture(width, height, 24);
        cam.targetTexture = texture;
        cam.Render();
        var active = RenderTexture.active;
        // ReadPixels copies from the active render texture, so the texture must be made active
        // first.
        RenderTexture.active = texture;
        var image = new Texture2D(width, height, TextureFormat.RGB24, false);
        image.ReadPixels(new Rect(0, 0, width, height), 0, 0);
        image.Apply();
        string file = System.IO.Path.Combine(output, name + ".png");
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
        System.IO.File.WriteAllBytes(file, image.EncodeToPNG());
        cam.targetTexture = null;
        cam.rect = oldRect;
        RenderTexture.active = active;
        Destroy(image);
        texture.Release();
        Destroy(texture);
    }

    IEnumerator CaptureClip(string label, string scenario, bool narrated = false)
    {
        bridge.captions.captionsEnabled = narrated;
        yield return Case(scenario);
        // 80 steps of .25 s cover 20 s of simulation. For clip D a pet is sent on each even i from
        // 24 to 62, which is 20 pets between 6 s and 16 s.
        for (int i = 0; i < 80; i++)
        {
            if (label == "D" && i >= 24 && i < 64 && i % 2 == 0) yield return Command("/pet");
            yield return Step(.25f);
            // Narrated clip E frame 5, for example, goes to Frames/R3/Narrated/E/0005.png.
            Capture("Frames/R3/" + (narrated ? "Narrated/" : "") + label + "/" + i.ToString("D4"), 960, 540);
        }
    }

    /// <summary>
    /// Each item name in the frame maps to one scene object. An unknown name leaves obj null, so
    /// its check fails.
    /// </summary>
    void ItemsMatch()
    {
        foreach (var item in bridge.Frame.items)
        {
            GameObject obj = null;
            switch (item.name)
            {
                case "FoodBowl": obj = bridge.items.foodBowl; break;
                case "WaterBowl": obj = bridge.items.waterBowl; break;
                case "Bed": obj = bridge.items.bed; break;
                case "LitterBox": obj = bridge.items.litterBox; break;
                case "Toy": obj = bridge.items.toy; break;
            }
            Check("Rendered visibility " + item.name, obj && obj.activeSelf == item.visible);
        }
    }

    IEnumerator Start()
    {
        client = Object.FindFirstObjectByType<CatWhiteboxClient>();
        bridge = client.bridge;
        // Pausing stops the client's own stepping, so only the steps requested below advance the
        // simulation.
        client.paused = true;
        string project = System.IO.Directory.GetParent(Application.dataPath).FullName;
        output = System.IO.Path.Combine(System.IO.Directory.GetParent(project).FullName, "docs", "Reports", "Images");
        System.IO.Directory.CreateDirectory(output);
        float timeout = Time.realtimeSinceStartup + 30f;
        while (bridge.Frame == null && Time.realtimeSinceStartup < timeout) yield return null;
        // The run waits up to 30 s for a first frame; without one it writes results containing
        // only this failure.
        if (bridge.Frame == null) { failed.Add("Bridge unavailable " + client.Error); Finish(); yield break; }

        yield return Case("normal-food");
        float hunger = Need("hunger");
        yield return Step(15);
        // Hunger sampled right after the reset must be higher than after 15 s of stepping.
        Check("Normal food uses real supplies", Need("hunger") < hunger && Supply("foodBowlGrams") < 55 && Has("Eat"));
        Check("Travel event reaches anchor", Has("TravelStarted") && Has("TravelCompleted"));
        ItemsMatch();

        yield return Case("empty-food");
        hunger = Need("hunger");
        yield return Step(10);
        Check("Empty food semantic expression", Has("Inspect") && Has("Sniff") && Has("InspectEmptyFood") && Has("LookAtPlayer") && Has("Wait"));
        Check("Empty food does not lower hunger", Need("hunger") >= hunger);
        Capture("empty_food_wait", 1280, 720);
        Check("Empty food raises attention rather than chewing", bridge.animationPresenter.Pose == "Wait" && !Has("Eat") && !bridge.animationPresenter.tongue.gameObject.activeSelf);
        // The negated head forward must point within about 18 degrees of the camera, since cos 18°
        // ≈ .95.
        Check("Player gaze looks out through the camera", Vector3.Dot(-bridge.animationPresenter.head.forward, (Camera.main.transform.position - bridge.animationPresenter.head.position).normalized) > .95f);
        yield return Step(60);
        Check("Empty food hides on completion", Has("GoalCompleted") && Has("ItemHide"));

        yield return Case("empty-water");
        float thirst = Need("thirst");
        yield return Step(10);
        Check("Empty water expression and safety", Has("InspectEmptyWater") && Has("LookAtPlayer") && Need("thirst") >= thirst);
        Capture("empty_water_wait", 1280, 720);
        Check("Empty water does not animate licking", bridge.animationPresenter.Pose == "Wait" && !Has("Drink") && !bridge.animationPresenter.tongue.gameObject.activeSelf);

        yield return Case("sleep");
        yield return Step(15);
        // Fatigue is sampled after 15 s and must be lower after 60 s more.
        float fatigue = Need("fatigue");
        yield return Step(60);
        Check("Sleep holds and recovers", bridge.Frame.currentGoal == "Sleep" && Need("fatigue") < fatigue && Has("Sleep"));
        Capture("sleep_placeholder", 1280, 720);

        yield return Case("litter");
        yield return Step(15);
        Check("Critical litter is presented", Has("UseLitter") && Need("litterNeed") < 95);
        yield return Command("/pet");
        Check("Litter ignores pet", Has("PetIgnored") && bridge.Frame.currentGoal == "UseLitter");

        yield return Case("play");
        float play = Need("playNeed");
        yield return Step(15);
        Check("Toy play presents action", Has("Play") && bridge.items.toy.activeSelf && Need("playNeed") < play);

        yield return Case("pet");
        for (int i = 0; i < 10; i++) yield return Command("/pet");
        // Ten pets in a row must produce all four reaction event types within this case.
        Check("Four pet reactions received", Has("PetEnjoy") && Has("PetNeutral") && Has("PetIrritated") && Has("PetReject"));
        Check("Pet fixture shows touch without unrelated toy play", bridge.Frame.currentGoal == "Idle" && !bridge.items.toy.activeSelf && bridge.touchPresenter.hand.gameObject.activeSelf);
        Check("Pet rejection does not show a caption", bridge.captions.CurrentText == "");
        yield return Case("sleep-pet");
        yield return Step(15);
        yield return Command("/pet");
        yield return Step(.25f);
        Check("First pet preserves sleep", bridge.Frame.currentGoal == "Sleep");
        for (int i = 0; i < 20; i++) yield return Command("/pet");
        yield return Step(.25f);
        // Twenty more pets must yield Wake and a GoalInterrupted event whose reason is
        // RepeatedPetting.
        Check("Repeated pet wakes and interrupts", Has("Wake") && events.Exists(e => e.type == "GoalInterrupted" && e.reason == "RepeatedPetting"));
        yield return Case("eat-pet");
        yield return Step(15);
        yield return Command("/pet");
        yield return Step(.25f);
        Check("First pet preserves eating", bridge.Frame.currentGoal == "Eat");

        yield return Case("approach");
        yield return Step(15);
        Check("Approach player presents social intent", bridge.Frame.currentGoal == "ApproachPlayer" && Has("LookAtPlayer") && Has("PossibleRub"));
        Capture("approach_player", 1280, 720);
        Check("Rubbing uses behaviour narration", bridge.captions.CurrentText == "猫猫蹭了蹭你的手。");
        Capture("approach_dialogue", 1280, 720);
        bridge.captions.captionsEnabled = false;
        // Waits .05 s of real time before the ActionDialogue object is looked up by name.
        yield return new WaitForSecondsRealtime(.05f);
        Check("Caption toggle hides the dialogue", GameObject.Find("ActionDialogue") == null);
        bridge.captions.captionsEnabled = true;

        float savedTime = bridge.Frame.time;
        float savedHunger = Need("hunger");
        yield return Command("/save");
        yield return Step(10);
        yield return Command("/load", null, true);
        // Exact float equality is expected: the synchronous load must bring back the time and
        // hunger saved before the 10 s step.
        Check("Unity save/load restores core state", bridge.Frame.time == savedTime && Need("hunger") == savedHunger);

        // A ray through the cat's pivot on screen must hit, within 50 units, the cat transform or
        // one of its children.
        Check("Left click cat raycast can reach collider", Physics.Raycast(Camera.main.ScreenPointToRay(Camera.main.WorldToScreenPoint(bridge.movement.cat.position)), out RaycastHit hit, 50f) && hit.transform.IsChildOf(bridge.movement.cat));

        var orbit = Camera.main.GetComponent<WhiteboxOrbitCamera>();
        Check("Whitebox view rotation control exists", orbit != null);
        if (orbit)
        {
            // A point 80% across the screen must start a drag; x = 100, inside the excluded
            // 372-pixel strip, must not.
            Check("Right drag starts only in model viewport", orbit.CanBeginDrag(new Vector3(Screen.width * .8f, Screen.height * .5f)) && !orbit.CanBeginDrag(new Vector3(100, Screen.height * .5f)));
            Vector3 catPosition = bridge.movement.cat.position;
            Quaternion catRotation = bridge.movement.cat.rotation;
            Vector3 initialCamera = Camera.main.transform.position;
            var dragRight = Camera.main.transform.right;
            // At the default .35 degrees per pixel, 20 pixels lowers yaw by 7 degrees. The camera
            // must move along its earlier right vector.
            orbit.Orbit(20, 0);
            Check("Right drag orbits whitebox camera toward screen right", Vector3.Dot(Camera.main.transform.position - initialCamera, dragRight) > 0);
            orbit.ResetView();
            // 180 and 40 pixels change yaw by -63 and pitch by +14 degrees; the cat's position and
            // rotation must stay exactly the same.
            orbit.Orbit(180, 40);
            Check("Orbit changes camera view without changing cat navigation", Vector3.Distance(initialCamera, Camera.main.transform.position) > .1f && bridge.movement.cat.position == catPosition && bridge.movement.cat.rotation == catRotation);
            orbit.SetRelativeYaw(90);
            // cos of about 2.6 degrees is .999, so the camera must face the orbit target almost
            // exactly.
            Check("Side preset faces the whitebox center", Vector3.Dot(Camera.main.transform.forward, (orbit.target - Camera.main.transform.position).normalized) > .999f);
            orbit.ResetView();
            // ResetView rebuilds from the yaw and pitch stored in Awake, so the camera must come
            // back within .001.
            Check("Reset view restores original camera position", Vector3.Distance(initialCamera, Camera.main.transform.position) < .001f);
        }

        yield return Case("pet");
        yield return Step(.25f);
        Check("No visible player marker exists", GameObject.Find("PlayerMarker") == null);
        // Below .8 means the head points more than about 37 degrees away from the camera.
        Check("Idle gaze does not continually face the viewer", Vector3.Dot(-bridge.animationPresenter.head.forward, (Camera.main.transform.position - bridge.animationPresenter.head.position).normalized) < .8f);

        // Each bowl is tested twice: refilled after 10 s while the cat waits, expecting intake
        // within 2 s; and refilled after 20 s, expecting intake within the next 60 s.
        foreach (var scenario in new[] { "empty-food", "empty-water" })
        {
            bool food = scenario == "empty-food";
            string goal = food ? "Eat" : "Drink";
            string need = food ? "hunger" : "thirst";
            string supply = food ? "foodBowlGrams" : "waterBowlMl";
            yield return Case(scenario);
            yield return Step(10);
            float before = Need(need);
            yield return Command(food ? "/refill-food" : "/refill-water");
            // The supply is read right after the refill, so a lower reading after 2 s shows real
            // consumption.
            float filled = Supply(supply);
            yield return Step(2);
            Check(goal + " resumes after refill while waiting", Has(goal) && Need(need) < before && Supply(supply) < filled);
            Check(goal + " refill presents real intake without dialogue", bridge.animationPresenter.Pose == goal && bridge.captions.CurrentText == "");
            Capture(food ? "refilled_food" : "refilled_water", 1280, 720);
            yield return Case(scenario);
            yield return Step(20);
            before = Need(need);
            yield return Command(food ? "/refill-food" : "/refill-water");
            yield return Step(60);
            Check(goal + " returns after refill following departure", Has(goal) && Need(need) < before);
        }

        // Clips are captured only when the player is started with -catCaptureClips. Clip E is
        // recorded twice, the second time with captions, into its own Narrated folder.
        if (System.Array.Exists(System.Environment.GetCommandLineArgs(), arg => arg == "-catCaptureClips"))
        {
            bridge.captions.captionsEnabled = false;
            yield return CaptureClip("A", "empty-food");
            yield return CaptureClip("B", "empty-water");
            yield return CaptureClip("C", "sleep");
            yield return CaptureClip("D", "pet");
            yield return CaptureClip("E", "approach");
            yield return CaptureClip("E", "approach", true);
        }

        Finish();
    }

    void Finish()
    {
        // Results go to Reports under the folder above the Unity project, apart from the images
        // under docs/Reports/Images. Finish also runs on the early no-frame path.
        string root = System.IO.Directory.GetParent(System.IO.Directory.GetParent(Application.dataPath).FullName).FullName;
        System.IO.File.WriteAllText(System.IO.Path.Combine(root, "Reports", "unity-runtime-results.json"), JsonUtility.ToJson(new Result { passed = passed.ToArray(), failed = failed.ToArray(), count = passed.Count + failed.Count }, true));
        Debug.Log("WHITEBOX_RUNTIME_RESULT " + passed.Count + " passed, " + failed.Count + " failed");
    }
}
