/*
 * Turns left clicks on this object or any of its children into a queued pet request, but only
 * while the client is connected.
 */
using UnityEngine;
public class CatInteractionPresenter : MonoBehaviour {
    public CatWhiteboxClient client; public Camera viewCamera;
    /// <summary>
    /// Clicks left of screen x 372 are dropped, and the ray reaches 50 units.
    /// </summary>
    void Update() { if (!client || !client.Connected || !Input.GetMouseButtonDown(0)) return; if (Input.mousePosition.x < 372) return; if (Physics.Raycast(viewCamera.ScreenPointToRay(Input.mousePosition), out var hit, 50) && hit.transform.IsChildOf(transform)) client.Enqueue("/pet"); }
}
