/*
 * Defines the serializable frame and event shapes and fans each frame out to the presenters. With
 * synchronize set, the view is reset and rebuilt from the frame's state. Otherwise each event
 * goes, in order, to every presenter, then item visibility is re-synced from the frame.
 */
using System;
using UnityEngine;
/// <summary>
/// One event type carries the fields for every kind of event, and each presenter reads only what
/// its kinds use.
/// </summary>
[Serializable] public class CatEvent { public int contractVersion, eventId; public float time, logicalDistance, travelDuration, progress, amount; public string type, goalType, phase, targetType, itemType, reaction, reason; }
[Serializable] public class CatValue { public string name; public float value; }
[Serializable] public class CatItemState { public string name; public bool visible; }
[Serializable] public class CatFrame { public int contractVersion, seed, lastEventId; public float time, travelDuration, travelProgress, currentGoalDuration; public string currentGoal, currentPhase, targetType; public CatEvent[] events; public CatValue[] needs, scores, supplies; public CatItemState[] items; public string[] recentGoals; }
public class CatPresentationBridge : MonoBehaviour {
    public CatMovementPresenter movement; public CatAnimationPresenter animationPresenter; public CatItemPresenter items; public CatAudioPresenter audioPresenter; public CatTouchPresenter touchPresenter; public CatActionCaptionPresenter captions;
    public CatFrame Frame { get; private set; }
    public void Apply(CatFrame frame, bool synchronize = false) {
        // Rejected frames throw before Frame is replaced, so the last accepted frame stays.
        if (frame == null || frame.contractVersion != 1) throw new InvalidOperationException("Presentation contract mismatch");
        Frame = frame;
        // ResetView runs before movement.Synchronize, so Selected and Prepare start from the reset
        // pose. Touch and captions are skipped when unassigned, and audio is left out of sync, so
        // no sound replays.
        if (synchronize) { movement.ResetView(); items.Synchronize(frame); movement.Synchronize(frame); animationPresenter.Synchronize(frame); if (touchPresenter) touchPresenter.Clear(); if (captions) captions.Clear(); } else { foreach (var e in frame.events) { movement.Consume(e); animationPresenter.Consume(e); items.Consume(e); audioPresenter.Consume(e); if (touchPresenter) touchPresenter.Consume(e); if (captions) captions.Consume(e); } items.Synchronize(frame); }
    }
}
