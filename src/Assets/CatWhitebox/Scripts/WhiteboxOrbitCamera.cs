/*
 * Orbits the camera around a fixed target point while the right mouse button drags, keeping the
 * distance it had at start. Awake turns the starting offset into yaw and pitch. All movement then
 * goes through SetView, which wraps yaw, clamps pitch and rebuilds position and facing.
 */
using UnityEngine;

[RequireComponent(typeof(Camera))]
public sealed class WhiteboxOrbitCamera : MonoBehaviour
{
    public Vector3 target = new Vector3(0f, 0.10f, 0f);
    public float degreesPerPixel = 0.35f;
    public float minPitch = 10f;
    public float maxPitch = 80f;
    public float Yaw { get; private set; }
    public float Pitch { get; private set; }

    private Camera view;
    private float distance;
    private float initialYaw;
    private float initialPitch;
    private bool dragging;
    private Vector3 lastMousePosition;

    private void Awake()
    {
        view = GetComponent<Camera>();
        Vector3 offset = transform.position - target;
        distance = Mathf.Max(.01f, offset.magnitude);
        // Yaw is measured from +Z toward +X and pitch from the horizontal; offset (0, 1, 1) gives
        // yaw 0 and pitch 45.
        initialYaw = Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg;
        initialPitch = Mathf.Asin(Mathf.Clamp(offset.y / distance, -1f, 1f)) * Mathf.Rad2Deg;
        SetView(initialYaw, initialPitch);
    }

    private void Update()
    {
        if (Input.GetMouseButtonDown(1))
        {
            // Whether a drag may start is decided once, on press; moving into the excluded strip
            // afterwards does not stop it.
            dragging = CanBeginDrag(Input.mousePosition);
            lastMousePosition = Input.mousePosition;
        }
        if (Input.GetMouseButtonUp(1)) dragging = false;
        if (!dragging || !Input.GetMouseButton(1)) return;
        Vector3 current = Input.mousePosition;
        Vector3 delta = current - lastMousePosition;
        lastMousePosition = current;
        Orbit(delta.x, delta.y);
    }

    public bool CanBeginDrag(Vector3 screenPosition)
        => view.pixelRect.Contains(screenPosition) && screenPosition.x >= 372f;

    /// <summary>
    /// Dragging right lowers yaw and dragging up raises pitch, at .35 degrees per pixel by default.
    /// </summary>
    public void Orbit(float horizontalPixels, float verticalPixels)
        => SetView(Yaw - horizontalPixels * degreesPerPixel, Pitch + verticalPixels * degreesPerPixel);

    public void SetView(float yaw, float pitch)
    {
        Yaw = Mathf.Repeat(yaw, 360f);
        // Pitch is clamped even for the starting pose, so a camera that began below 10 degrees
        // will not return to its exact starting spot.
        Pitch = Mathf.Clamp(pitch, minPitch, maxPitch);
        Quaternion rotation = Quaternion.Euler(-Pitch, Yaw, 0f);
        // Euler(-Pitch, Yaw, 0) applied to forward gives the same direction Awake measured, so the
        // height above target is sin(Pitch) × distance.
        transform.position = target + rotation * Vector3.forward * distance;
        transform.LookAt(target);
    }

    public void ResetView() => SetView(initialYaw, initialPitch);
    public void SetRelativeYaw(float offsetDegrees) => SetView(initialYaw + offsetDegrees, initialPitch);
}
