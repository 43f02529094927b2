/*
 * Exercises the whitebox scene in-process through EngineLoop clicks, sliders, typing and mouse
 * drags, and once more as the built Player. Open builds the scene, finds the client, sets its
 * scenario and pauses it. It then runs frames until the bridge holds a frame, after which tests
 * read the bridge's frame, needs, presenters and props. The last test reads the Player's output on
 * a background task and asks it to quit once the result line appears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;
using static Start;

public class WhiteboxTests : IDisposable
{
    CatWhiteboxClient client;
    CatPresentationBridge bridge;

    public void Dispose() => EngineLoop.Reset();


    void Open(string scenario)
    {
        WhiteboxScene.Build(false);
        client = UnityEngine.Object.FindFirstObjectByType<CatWhiteboxClient>();
        bridge = client.bridge;
        client.scenario = scenario;
        client.paused = true;
        // Until runs frames, so the first frame reaches the bridge before any test reads it.
        Until(() => bridge.Frame != null);
    }

    /// <summary>
    /// First throws if the frame has no need with that name.
    /// </summary>
    float Need(string name) => bridge.Frame.needs.First(n => n.name == name).value;

    [Fact]
    public void OrbitCameraTurnsClampsAndResets()
    {
        WhiteboxScene.Build(false);
        var view = Camera.main;
        var orbit = view.GetComponent<WhiteboxOrbitCamera>();
        Vector3 start = view.transform.position, right = view.transform.right;
        // A positive yaw step moves the camera toward its starting right.
        orbit.Orbit(20, 0);
        Assert.True(Vector3.Dot(view.transform.position - start, right) > 0);
        // Oversized pitch steps clamp at maxPitch and minPitch.
        orbit.Orbit(0, 1000);
        Assert.Equal(orbit.maxPitch, orbit.Pitch);
        orbit.Orbit(0, -1000);
        Assert.Equal(orbit.minPitch, orbit.Pitch);
        EngineLoop.Click("Side");
        EngineLoop.Frame();
        Assert.True(Vector3.Dot(view.transform.forward, (orbit.target - view.transform.position).normalized) > .999f);
        EngineLoop.Click("Reset");
        EngineLoop.Frame();
        Assert.True(Vector3.Distance(start, view.transform.position) < .001f);
        float yaw = orbit.Yaw;
        // A button-1 drag from x 200 to 300 must leave yaw unchanged, while one from 800 to 900
        // turns it. Whether a drag orbits therefore depends on where it starts.
        EngineLoop.Mouse(1, 200, 360, 300, 360);
        for (int i = 0; i < 20; i++) EngineLoop.Frame();
        Assert.Equal(yaw, orbit.Yaw);
        EngineLoop.Mouse(1, 800, 360, 900, 360);
        for (int i = 0; i < 20; i++) EngineLoop.Frame();
        Assert.NotEqual(yaw, orbit.Yaw);
    }

    [Fact]
    public void CaseButtonResetsAndSteppingMovesPosesAndProps()
    {
        Open("pet");
        // The case button resets to normal-food. After Pause and slider 1 at 60, the cat must
        // reach within .01 of the bowl and eat.
        EngineLoop.Click("normal-food");
        EngineLoop.Click("Pause");
        EngineLoop.Slide(1, 60);
        Until(() => bridge.animationPresenter.Pose == "Eat" && Vector3.Distance(bridge.movement.cat.position, bridge.movement.food.position) < .01f);
        // The bowl's active state must mirror the frame's FoodBowl item.
        Assert.Equal(bridge.Frame.items.First(i => i.name == "FoodBowl").visible, bridge.items.foodBowl.activeSelf);
    }

    [Fact]
    public void ClickingTheCatPetsItAndShowsTheHand()
    {
        Open("pet");
        // A button-0 click at the cat's screen point counts as a pet.
        var point = Camera.main.WorldToScreenPoint(bridge.movement.cat.position);
        EngineLoop.Mouse(0, point.x, point.y, point.x, point.y);
        Until(() => bridge.touchPresenter.hand.gameObject.activeSelf);
        Assert.Contains(bridge.Frame.events, e => e.type == "PlayerPet");
    }

    [Fact]
    public void AddFoodFillsTheEmptyBowl()
    {
        Open("empty-food");
        var contents = bridge.items.foodBowl.transform.Find("Contents").gameObject;
        Assert.False(contents.activeSelf);
        EngineLoop.Click("Add food");
        Until(() => contents.activeSelf);
        Assert.Contains(bridge.Frame.events, e => e.type == "FoodRefilled");
    }

    [Fact]
    public void LoadRestoresWhatSaveKept()
    {
        Open("normal-food");
        var before = bridge.Frame;
        EngineLoop.Click("Save");
        // Waits for the frame that follows Save, then records its time and hunger.
        Until(() => bridge.Frame != before);
        float time = bridge.Frame.time, hunger = Need("hunger");
        EngineLoop.Click("Pause");
        EngineLoop.Slide(1, 60);
        Until(() => bridge.Frame.time > time + 5);
        EngineLoop.Click("Load");
        // Load must bring the time back exactly, and the hunger value with it.
        Until(() => bridge.Frame.time == time);
        Assert.Equal(hunger, Need("hunger"));
    }

    [Fact]
    public void ReadabilityModeRecordsObserverAnswers()
    {
        Open("empty-food");
        string file = Path.Combine(Root, "Reports", "observer-feedback.jsonl");
        // The file persists across runs, so only a line added after this count shows that the
        // answers were recorded.
        int lines = File.Exists(file) ? File.ReadAllLines(file).Length : 0;
        EngineLoop.Click("Readability Mode");
        EngineLoop.Frame();
        Assert.Contains("button A", EngineLoop.Controls);
        // Readability Mode must show answer buttons and hide the debug control.
        Assert.DoesNotContain(EngineLoop.Controls, c => c.Contains("Show Debug"));
        EngineLoop.Type(1, "whitebox-test");
        EngineLoop.Type(2, "eat");
        EngineLoop.Click("Record answers");
        Until(() => File.Exists(file) && File.ReadAllLines(file).Length > lines);
        Assert.Contains("whitebox-test", File.ReadAllLines(file).Last());
    }

    [Fact]
    public void ApproachMeowsAndRubNarrationFollowsTheCaptionsToggle()
    {
        Open("approach");
        EngineLoop.Click("Pause");
        EngineLoop.Slide(1, 60);
        // Approach must end in the rub caption and play PlaceholderMeow.
        Until(() => bridge.captions.CurrentText == "猫猫蹭了蹭你的手。");
        Assert.Contains(bridge.audioPresenter.GetComponent<AudioSource>().played, clip => clip.name == "PlaceholderMeow");
        // One frame lets the dialogue object appear.
        EngineLoop.Frame();
        Assert.True(GameObject.Find("ActionDialogue") != null);
        EngineLoop.Click("Behaviour captions");
        // Turning captions off needs two frames before the dialogue object is gone.
        EngineLoop.Frame();
        EngineLoop.Frame();
        Assert.False(bridge.captions.captionsEnabled);
        Assert.True(GameObject.Find("ActionDialogue") == null);
    }

    [Fact]
    public void BridgeRefusesOtherContractsAndCatalogKeepsPetsAndMealsSilent()
    {
        WhiteboxScene.Build(false);
        var bridge = UnityEngine.Object.FindFirstObjectByType<CatPresentationBridge>();
        // Contract version 2 is refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => bridge.Apply(new CatFrame { contractVersion = 2 }));
        CatFrame Frame(params string[] types) => new CatFrame { contractVersion = 1, events = types.Select(t => new CatEvent { contractVersion = 1, type = t, goalType = t }).ToArray(), items = new CatItemState[0], supplies = new CatValue[0] };
        // None of these pet, refill, meal or wait events sets a caption; PossibleRub below does.
        bridge.Apply(Frame("PlayerPet", "PetEnjoy", "PetNeutral", "PetIrritated", "PetReject", "FoodRefilled", "WaterRefilled", "Eat", "Drink", "InspectEmptyFood", "Wait"));
        Assert.Equal("", bridge.captions.CurrentText);
        bridge.Apply(Frame("PossibleRub"));
        Assert.Equal("猫猫蹭了蹭你的手。", bridge.captions.CurrentText);
    }

    [Fact]
    public void WhiteboxValidationPassesEndToEnd()
    {
        var player = Player("whitebox-validation");
        var output = new List<string>();
        // Lines are collected as they arrive, and quit is sent once the result line shows.
        var run = Task.Run(() => { string line; while ((line = player.StandardOutput.ReadLine()) != null) { output.Add(line); if (line.StartsWith("WHITEBOX_RUNTIME_RESULT")) player.StandardInput.WriteLine("quit"); } });
        // If the reader has not finished within 150 s, the Player and its child processes are
        // killed.
        if (!run.Wait(TimeSpan.FromSeconds(150))) player.Kill(true);
        player.WaitForExit();
        // Passing needs a result line with zero failures. On failure the message shows every line
        // that does not start with PASS.
        Assert.True(output.Exists(l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^WHITEBOX_RUNTIME_RESULT \d+ passed, 0 failed$")), string.Join("\n", output.Where(l => !l.StartsWith("PASS"))));
        Assert.Equal(0, player.ExitCode);
    }
}
