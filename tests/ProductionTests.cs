/*
 * Drives the production scene in-process through EngineLoop frames. The Core client receives
 * envelopes, the presenter turns their frames into clips, goals and props, and the gallery exposes
 * buttons, sliders and face controls. Open builds the scene, enables the client only when a
 * scenario is given, and runs one frame; Until then runs frames until a condition holds or times
 * out. Some tests skip the Core and apply envelopes built by Envelope straight to the presenter.
 * Dispose restores the culture a test may change and resets EngineLoop.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;
using static Start;

public class ProductionTests : IDisposable
{
    /// <summary>
    /// Set by Open; all three fields are components on the same scene root.
    /// </summary>
    CatProductionCoreClient client;
    CatProductionPresenter presenter;
    CatProductionGallery gallery;

    /// <summary>
    /// Captured when xUnit constructs the instance, before any test body changes CurrentCulture.
    /// </summary>
    readonly CultureInfo culture = CultureInfo.CurrentCulture;

    public void Dispose() { CultureInfo.CurrentCulture = culture; EngineLoop.Reset(); }


    // The production scene as the start builds it; without the Core the client never starts.
    void Open(string scenario)
    {
        var root = ProductionScene.Build();
        client = root.GetComponent<CatProductionCoreClient>();
        presenter = root.GetComponent<CatProductionPresenter>();
        gallery = root.GetComponent<CatProductionGallery>();
        // A null scenario disables the client, so no Core connection starts and envelopes can be
        // applied by hand.
        client.enabled = scenario != null;
        if (scenario != null) client.scenario = scenario;
        // One frame lets the freshly built components start before the test inspects them.
        EngineLoop.Frame();
    }

    /// <summary>
    /// Every event gets contract version 1 and the envelope's goal as its goalType; the phase is
    /// always Interact. Example: Envelope("a", 1, true, "Sleep", 5, (5, "Sleep")) is session a,
    /// generation 1, asking to synchronize, carrying one Sleep event with id 5.
    /// </summary>
    static CatProductionCoreEnvelope Envelope(string session, int generation, bool synchronize, string goal, int last, params (int id, string type)[] events) => new CatProductionCoreEnvelope
    {
        sessionId = session, generation = generation, requiresSynchronization = synchronize,
        frame = new CatFrame { contractVersion = 1, currentGoal = goal, currentPhase = "Interact", lastEventId = last, events = events.Select(e => new CatEvent { contractVersion = 1, eventId = e.id, type = e.type, goalType = goal }).ToArray() }
    };

    [Fact]
    public void PresenterFollowsAResetCaseFromTheCore()
    {
        Open("normal-food");
        Until(() => presenter.CurrentClip == "WalkLoop");
        Assert.True(presenter.foodBowl.activeSelf);
        Assert.False(presenter.bed.activeSelf);
        Until(() => presenter.CurrentClip == "EatLoop");
        Assert.Equal("Eat", presenter.CurrentGoal);
        // ResetCase switches the scenario mid-run. The presenter must swap the props shown as well
        // as the goal and the clip.
        client.ResetCase("sleep");
        Until(() => presenter.CurrentClip == "IdleLie");
        Assert.Equal("Sleep", presenter.CurrentGoal);
        Assert.True(presenter.bed.activeSelf);
        Assert.False(presenter.foodBowl.activeSelf);
    }

    [Fact]
    public void RubDialogueShowsTheCaptionInTheSystemLanguage()
    {
        CultureInfo.CurrentCulture = new CultureInfo("zh-CN");
        Open("approach");
        // Waits for any caption, then runs one more frame so the dialogue's TextMesh catches up
        // before the comparison.
        Until(() => presenter.RubCaption != "");
        EngineLoop.Frame();
        Assert.Equal("猫猫蹭了蹭你的手。", presenter.RubCaption);
        Assert.Equal(presenter.RubCaption, GameObject.Find("Rub-only dialogue").GetComponent<TextMesh>().text);
        CultureInfo.CurrentCulture = new CultureInfo("en-US");
        // Text picks between its two arguments by CurrentCulture; with en-US it returns the
        // second, English string.
        Assert.Equal("The cat rubs against your hand.", CatProductionLocalization.Text("猫猫蹭了蹭你的手。", "The cat rubs against your hand."));
    }

    [Fact]
    public void DuplicateFramesChangeNothing()
    {
        Open("normal-food");
        CatProductionCoreEnvelope seen = null;
        // Keeps the latest envelope that carried events, so the replay below has events to count
        // as duplicates.
        client.OnFrame += e => { if (e.frame.events.Length > 0) seen = e; };
        Until(() => presenter.CurrentClip == "WalkLoop");
        int transitions = presenter.BodyTransitions, last = presenter.LastAppliedEventId, duplicates = presenter.DuplicateEvents;
        Vector3 position = presenter.motionRoot.position;
        // Replays the same events twice, once as an envelope and once as a bare frame. Nothing may
        // change, and the duplicate count grows by two per event; for example, three events add
        // six.
        presenter.ApplyEnvelope(seen);
        presenter.Apply(seen.frame);
        Assert.Equal(transitions, presenter.BodyTransitions);
        Assert.Equal(last, presenter.LastAppliedEventId);
        Assert.Equal(position, presenter.motionRoot.position);
        Assert.Equal(duplicates + 2 * seen.frame.events.Length, presenter.DuplicateEvents);
    }

    [Fact]
    public void SameSessionResynchronizesWhileNewGenerationsStartOver()
    {
        Open(null);
        // Same session a and generation 1 with the synchronize flag set: each such envelope counts
        // one synchronization. Event 6, Wake, plays RiseFromLie.
        presenter.ApplyEnvelope(Envelope("a", 1, true, "Sleep", 5, (5, "Sleep")));
        Assert.Equal(1, presenter.SynchronizationCount);
        Assert.Equal("IdleLie", presenter.CurrentClip);
        presenter.ApplyEnvelope(Envelope("a", 1, true, "Sleep", 6, (6, "Wake")));
        Assert.Equal(2, presenter.SynchronizationCount);
        Assert.Equal(6, presenter.LastAppliedEventId);
        Assert.Equal("RiseFromLie", presenter.CurrentClip);
        // Generation 2 starts over, so last event id 2 is accepted even though id 6 was applied
        // before.
        presenter.ApplyEnvelope(Envelope("a", 2, true, "Idle", 2, (2, "GoalStarted")));
        Assert.Equal(2, presenter.LastAppliedEventId);
        Assert.Equal("IdleStand", presenter.CurrentClip);
        // A new session b counts a synchronization even with the flag false, so the count reaches
        // 4 after four envelopes.
        presenter.ApplyEnvelope(Envelope("b", 2, false, "Sleep", 1, (1, "Sleep")));
        Assert.Equal(4, presenter.SynchronizationCount);
        Assert.Equal("IdleLie", presenter.CurrentClip);
    }

    [Fact]
    public void ClientReconnectsToTheSameSessionAfterADisconnect()
    {
        Open("sleep");
        Until(() => client.Frame != null && client.Frame.time > .5f);
        string session = client.SessionId; int generation = client.Generation, synchronizations = presenter.SynchronizationCount;
        // Forces a drop. While disconnected the frame time must stay frozen, and the reconnect
        // must keep the session and generation and add exactly one synchronization.
        client.DisconnectForAcceptance(1);
        Assert.False(client.Connected);
        EngineLoop.Frame();
        float frozen = client.Frame.time;
        Until(() => client.Connected, 5);
        Assert.Equal(frozen, client.Frame.time);
        Assert.Equal(session, client.SessionId);
        Assert.Equal(generation, client.Generation);
        Assert.Equal(synchronizations + 1, presenter.SynchronizationCount);
        // The reconnected link must still carry commands. A refill must show up as a FoodRefilled
        // event, and a save followed by a load must raise the generation by one.
        client.RefillFood();
        Until(() => client.Frame.events.Any(e => e.type == "FoodRefilled"), 5);
        client.Save(); client.Load();
        Until(() => client.Generation == generation + 1, 5);
    }

    [Fact]
    public void GalleryControlsAct()
    {
        Open(null);
        // Autonomous mode must disable the presenter. Two frames follow each of these first clicks
        // before the check.
        EngineLoop.Click("Autonomous (Core)"); EngineLoop.Frame(); EngineLoop.Frame();
        Assert.False(presenter.enabled);
        EngineLoop.Click("Next clip"); EngineLoop.Frame(); EngineLoop.Frame();
        Assert.Contains("label " + gallery.assets.clips[1].name, EngineLoop.Controls);
        EngineLoop.Click("Pause"); EngineLoop.Frame(); EngineLoop.Frame();
        Assert.Contains("button Play", EngineLoop.Controls);
        EngineLoop.Click("B"); EngineLoop.Frame();
        // Button B must put the second material variant on the actor's skin.
        Assert.Same(gallery.variants[1], gallery.actor.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial);
        EngineLoop.Click("Dark"); EngineLoop.Frame();
        Assert.Equal(new Color(.09f, .12f, .16f), gallery.view.backgroundColor);
        EngineLoop.Click("Side"); EngineLoop.Frame();
        Vector3 toView = gallery.view.transform.position - gallery.actor.transform.position;
        // Side must place the camera more than .59 m along +z from the actor, with an x offset
        // under a millimetre.
        Assert.True(toView.z > .59f && Mathf.Abs(toView.x) < .001f);
    }

    [Fact]
    public void FacePanelDrivesTheFaceLayer()
    {
        Open(null);
        var face = gallery.FaceController;
        // Half starts a timed face pose, which must end on its own within 2 seconds.
        EngineLoop.Click("Half"); EngineLoop.Frame();
        Assert.True(face.IsTimed);
        Until(() => !face.IsTimed, 2);
        // Slider 1 at .4 followed by Hold sets both closures to .4. The Blink_L blend shape then
        // reads 40, which is the closure times 100.
        EngineLoop.Slide(1, .4f); EngineLoop.Click("Hold live pose (closure / squint / mouth)"); EngineLoop.Frame();
        Assert.Equal(.4f, face.LeftClosure, 4);
        Assert.Equal(.4f, face.RightClosure, 4);
        var body = gallery.actor.GetComponentInChildren<SkinnedMeshRenderer>();
        Assert.Equal(40, body.GetBlendShapeWeight(body.sharedMesh.GetBlendShapeIndex("Blink_L")), 3);
        EngineLoop.Click("Restore authored"); EngineLoop.Frame();
        // Restore authored must hand control back and clear the held closure to 0.
        Assert.Equal("Authored", face.Authority);
        Assert.Equal(0, face.LeftClosure);
    }

    [Fact]
    public void LocomotionAndTurnProfiles()
    {
        // Worked profile: WalkLoop moves at .05 m/s, so 1.2 s gives .06 m. WalkStart ramps from
        // near zero to .05 m/s by .4 s. WalkStop slows to near zero by .6 s and stays put, so 5 s
        // gives the same displacement as .6 s.
        float D(string clip, float seconds) => CatProductionGallery.LocomotionDisplacement(clip, seconds);
        Assert.Equal(.06f, D("WalkLoop", 1.2f), 5);
        Assert.Equal(.05f, (D("WalkLoop", .7f) - D("WalkLoop", .5f)) / .2f, 5);
        Assert.Equal(.05f, (D("WalkStart", .4f) - D("WalkStart", .39f)) / .01f, 3);
        Assert.True(D("WalkStart", .02f) < .001f * .02f);
        Assert.True(D("WalkStop", .6f) - D("WalkStop", .58f) < .001f * .02f);
        Assert.Equal(D("WalkStop", .6f), D("WalkStop", 5));
        // TurnLeft45 must reach -45 degrees by .8 s, and TurnRight45ToBowl must be at half of 45
        // degrees, 22.5, at .4 s. A turn has barely started at .04 s, and a non-turn clip yaws 0.
        Assert.Equal(-45, CatProductionGallery.TurnYaw("TurnLeft45", .8f));
        Assert.Equal(22.5f, CatProductionGallery.TurnYaw("TurnRight45ToBowl", .4f), 4);
        Assert.True(CatProductionGallery.TurnYaw("TurnRight45", .04f) < .1f);
        Assert.Equal(0, CatProductionGallery.TurnYaw("WalkLoop", .4f));
    }
}
