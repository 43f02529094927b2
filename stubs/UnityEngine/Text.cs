// Stand-in for Unity's 3D text: TextMesh keeps its settings (and brings a MeshRenderer); fonts come with a material and render nothing.
namespace UnityEngine
{
    public enum FontStyle { Normal }
    public enum TextAnchor { MiddleCenter }
    public enum TextAlignment { Center }

    public class Font : Object
    {
        public Material material { get; private set; }
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
            => new Font { name = fontnames[0], material = new Material(Shader.Find("GUI/Text Shader")) };
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text = "";
        public Font font;
        public int fontSize;
        public float characterSize = 1;
        public TextAnchor anchor;
        public TextAlignment alignment;
        public Color color = Color.white;
    }
}
