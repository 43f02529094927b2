/*
 * Shows a hand above the head for .65 seconds after each PlayerPet event, swaying it sideways in
 * one arc.
 */
using UnityEngine;
public class CatTouchPresenter : MonoBehaviour {
    public Transform hand, head; float remaining;
    public void Clear() { remaining = 0; if (hand) hand.gameObject.SetActive(false); }
    public void Consume(CatEvent e) { if (e.type == "PlayerPet") remaining = .65f; }
    /// <summary>
    /// progress runs from 0 to 1 over the timer, so the sideways offset peaks at .1 halfway. A new
    /// pet restarts the timer.
    /// </summary>
    void Update() { if (!hand || !head) return; remaining = Mathf.Max(0, remaining - Time.deltaTime); hand.gameObject.SetActive(remaining > 0); if (remaining > 0) { float progress = (.65f - remaining) / .65f; hand.position = head.position + new Vector3(Mathf.Sin(progress * Mathf.PI) * .1f, .27f, -.04f); hand.rotation = Quaternion.Euler(15, 0, 0); } }
}
