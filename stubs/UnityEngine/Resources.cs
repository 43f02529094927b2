// Stand-in for Unity's Resources and TextAsset: Load<TextAsset>(name) reads name.* from any Resources folder under Application.dataPath.
using System.IO;
namespace UnityEngine
{
    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            foreach (var d in Directory.EnumerateDirectories(Application.dataPath, "Resources", SearchOption.AllDirectories))
            {
                var folder = Path.GetDirectoryName(Path.Combine(d, path));
                if (Directory.Exists(folder))
                    foreach (var f in Directory.EnumerateFiles(folder, Path.GetFileName(path) + ".*"))
                        if (new TextAsset(File.ReadAllText(f)) { name = Path.GetFileNameWithoutExtension(f) } is T t) return t;
            }
            return null;
        }
    }
}
