using UnityEngine;

/// <summary>
/// Renders a silhouette of the objects on layer 8 into a mask texture with a replacement shader,
/// then composites that mask over the camera image to draw an outline.
/// </summary>
[RequireComponent(typeof(Camera))]
public class ToonOutline : MonoBehaviour
{
    public Material composite; //A post-effect material.
    public Shader maskShader; //Replacement shader for silhouette.
    public bool drawOutline;


    Camera maskCamera;
    RenderTexture mask;

    void OnRenderImage(RenderTexture src, RenderTexture dst)
    {
        // When the outline is off, the image is copied through unchanged and no mask is rendered.
        if (!drawOutline)
        {
            Graphics.Blit(src, dst);
            return;
        }
        if (!maskCamera)
        {
            maskCamera = new GameObject("Sample silhouette camera") { hideFlags = HideFlags.HideAndDontSave }
                .AddComponent<Camera>();
            maskCamera.enabled = false;
        }

        // The mask is rebuilt whenever the source size changes, so it lines up pixel for pixel
        // with src in the composite.
        if (!mask || mask.width != src.width || mask.height != src.height)
        {
            if (mask) Destroy(mask);
            mask = new RenderTexture(src.width, src.height, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4, filterMode = FilterMode.Bilinear };
        }

        // CopyFrom may reset the enabled state, so it is switched off again. This way the mask
        // camera renders only through the explicit RenderWithShader call.
        maskCamera.CopyFrom(GetComponent<Camera>());
        maskCamera.enabled = false;
        maskCamera.transform.SetPositionAndRotation(transform.position, transform.rotation);
        maskCamera.targetTexture = mask;
        maskCamera.clearFlags = CameraClearFlags.SolidColor;
        maskCamera.backgroundColor = Color.black;
        // Only objects on layer 8 reach the mask. Everything else stays at the black clear colour.
        maskCamera.cullingMask = 1 << 8;
        // With an empty replacement tag, every visible object is drawn with maskShader.
        maskCamera.RenderWithShader(maskShader, "");

        composite.SetTexture("_Mask", mask);
        Graphics.Blit(src, dst, composite);
    }

    void OnDestroy()
    {
        if (maskCamera) Destroy(maskCamera.gameObject);
        if (mask) { mask.Release(); Destroy(mask); }
    }
}
