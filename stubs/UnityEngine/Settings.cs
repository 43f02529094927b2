// Stand-in for Unity's quality, system and graphics settings: a built-in pipeline on a null graphics device.
namespace UnityEngine
{
    public enum ColorSpace { Linear }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        public static int vSyncCount { get; set; }
    }

    public static class SystemInfo
    {
        public static string graphicsDeviceName => "Stand-in";
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4 }
    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline => null;
    }
}
