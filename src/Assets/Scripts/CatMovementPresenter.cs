/*
 * Steers the cat toward a desired point, and Update eases the transform there each frame. Travel
 * events set the origin and destination, and progress events lerp between them. Synchronize
 * instead places the cat directly from a frame's phase, target and progress.
 */
using UnityEngine;
public class CatMovementPresenter : MonoBehaviour {
    public Transform cat, food, water, bed, litter, toy, player, explore;
    /// <summary>
    /// origin and destination bound the current trip, and desired is where Update steers.
    /// </summary>
    Vector3 origin, destination, desired; public float Duration { get; private set; } public string Target { get; private set; } = "None";
    public Transform Anchor(string target) { switch (target) { case "Food": return food; case "Water": return water; case "Bed": return bed; case "Litter": return litter; case "Toy": return toy; case "Player": return player; case "Explore": return explore; default: return null; } }
    /// <summary>
    /// Starting desired at the current position keeps Update from pulling the cat toward the world
    /// origin.
    /// </summary>
    void Awake() { if (cat) desired = cat.position; }
    /// <summary>
    /// A target with no anchor makes destination equal origin, so the cat stays put. Leave heads
    /// for the world origin at the cat's current height.
    /// </summary>
    public void Consume(CatEvent e) { if (e.type == "TravelStarted") { origin = cat.position; Target = e.targetType; Duration = e.travelDuration; var anchor = Anchor(Target); destination = anchor ? anchor.position : origin; desired = origin; } if (e.type == "TravelProgress") desired = Vector3.Lerp(origin, destination, e.progress); if (e.type == "TravelCompleted") { desired = destination; cat.position = destination; } if (e.type == "PhaseChanged" && e.phase == "Leave") desired = new Vector3(0, cat.position.y, 0); }
    public void ResetView() { cat.position = new Vector3(0, .38f, 0); cat.rotation = Quaternion.Euler(0, 65, 0); desired = cat.position; Target = "None"; }
    /// <summary>
    /// During Travel the cat sits on the line from the reset point (0, .38, 0) to the anchor;
    /// progress .5 gives the midpoint. Selected and Prepare leave it wherever it already is.
    /// </summary>
    public void Synchronize(CatFrame frame) { Target = frame.targetType; Duration = frame.travelDuration; var anchor = Anchor(Target); if (anchor && frame.currentPhase != "Selected" && frame.currentPhase != "Prepare") cat.position = frame.currentPhase == "Travel" ? Vector3.Lerp(new Vector3(0, .38f, 0), anchor.position, frame.travelProgress) : anchor.position; desired = cat.position; }
    /// <summary>
    /// The cat rotates toward facing opposite the remaining offset and moves at 2 units per second.
    /// It stops within about .03 units, since the square root of .001 is about .0316.
    /// </summary>
    void Update() { if (!cat) return; var delta = desired - cat.position; if (delta.sqrMagnitude > .001f) { cat.rotation = Quaternion.Slerp(cat.rotation, Quaternion.LookRotation(-delta.normalized, Vector3.up), Time.deltaTime * 8); cat.position = Vector3.MoveTowards(cat.position, desired, Time.deltaTime * 2); } }
}
