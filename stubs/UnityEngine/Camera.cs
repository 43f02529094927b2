// Stand-in for Unity's UnityEngine.Camera: real screen/world math for perspective and orthographic views; Render draws nothing but runs OnRenderImage.
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public class Camera : Behaviour
    {
        public static Camera main => EngineLoop.objects.SelectMany(g => g.components).OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));

        public float fieldOfView = 60, orthographicSize = 5, nearClipPlane = .3f;
        public bool orthographic;
        public Rect rect = new Rect(0, 0, 1, 1);
        public Color backgroundColor;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public int cullingMask = -1;
        public RenderTexture targetTexture;

        public Rect pixelRect
        {
            get
            {
                // With no target texture this uses the Screen stub's fixed 1280 by 720, unlike
                // Unity, which uses the actual window size.
                float w = targetTexture ? targetTexture.width : Screen.width, h = targetTexture ? targetTexture.height : Screen.height;
                return new Rect(rect.x * w, rect.y * h, rect.width * w, rect.height * h);
            }
        }
        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;
        public float aspect => pixelRect.width / pixelRect.height;
        float Tan => System.MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2);

        public Ray ScreenPointToRay(Vector3 position)
        {
            Rect r = pixelRect;
            float x = (position.x - r.x) / r.width * 2 - 1, y = (position.y - r.y) / r.height * 2 - 1;
            Quaternion q = transform.rotation;
            if (orthographic) return new Ray(transform.position + q * new Vector3(x * orthographicSize * aspect, y * orthographicSize, nearClipPlane), q * Vector3.forward);
            Vector3 d = q * new Vector3(x * Tan * aspect, y * Tan, 1);
            return new Ray(transform.position + d * nearClipPlane, d);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Rect r = pixelRect;
            Vector3 d = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = orthographic ? orthographicSize : d.z * Tan;
            return new Vector3(r.x + (d.x / (h * aspect) + 1) / 2 * r.width, r.y + (d.y / h + 1) / 2 * r.height, d.z);
        }

        public void Render()
        {
            var source = new RenderTexture(pixelWidth, pixelHeight, 24);
            foreach (var behaviour in GetComponents<MonoBehaviour>())
                if (behaviour.enabled)
                    behaviour.GetType().GetMethod("OnRenderImage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, new object[] { source, targetTexture });
        }

        /// <summary>
        /// Empty here, so nothing is drawn, unlike Unity, which renders the view with the given
        /// replacement shader.
        /// </summary>
        public void RenderWithShader(Shader shader, string replacementTag) { }

        public void CopyFrom(Camera other)
        {
            foreach (var field in typeof(Camera).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)) field.SetValue(this, field.GetValue(other));
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
    }
}
