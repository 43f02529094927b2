// Stand-in for Unity's rendering resources: materials hold no shader properties, shaders are names, Texture2D keeps real pixels and encodes real PNGs; nothing is drawn (Blit copies nothing, ReadPixels leaves the texture blank).
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default }
    public enum FilterMode { Bilinear }

    public class Shader : Object
    {
        /// <summary>
        /// Any name yields a new shader here, whereas Unity returns null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { }
        public Color color;
        public Texture mainTexture;
        /// <summary>
        /// This is always false, whereas Unity answers from the material's shader.
        /// </summary>
        public bool HasProperty(string name) => false;
        public void SetFloat(string name, float value) { }
        public void SetTexture(string name, Texture value) { }
    }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode;
    }

    public class Texture2D : Texture
    {
        readonly Color[] pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void Apply() { }

        public byte[] EncodeToPNG()
        {
            var data = new MemoryStream();
            using (var z = new ZLibStream(data, CompressionLevel.Fastest, true))
            {
                var row = new byte[1 + width * 3];
                for (int y = height - 1; y >= 0; y--)
                {
                    for (int x = 0; x < width; x++)
                    {
                        Color p = pixels[y * width + x]; int o = 1 + x * 3;
                        row[o] = Byte(p.r); row[o + 1] = Byte(p.g); row[o + 2] = Byte(p.b);
                    }
                    z.Write(row);
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(png, "IHDR", new byte[] { (byte)(width >> 24), (byte)(width >> 16), (byte)(width >> 8), (byte)width,
                (byte)(height >> 24), (byte)(height >> 16), (byte)(height >> 8), (byte)height, 8, 2, 0, 0, 0 });
            Chunk(png, "IDAT", data.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static byte Byte(float value) => (byte)Mathf.RoundToInt(Mathf.Clamp01(value) * 255);

        static void Chunk(Stream png, string type, byte[] data)
        {
            var body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            data.CopyTo(body, 4);
            uint crc = ~0u;
            foreach (byte b in body) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1))); }
            crc = ~crc;
            png.Write(new[] { (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length });
            png.Write(body);
            png.Write(new[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc });
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public int antiAliasing = 1;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }
        /// <summary>
        /// Each call makes a new texture and ReleaseTemporary keeps nothing, whereas Unity reuses
        /// released temporaries from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
            => new RenderTexture(width, height, depthBuffer) { antiAliasing = antiAliasing };
        public static void ReleaseTemporary(RenderTexture temp) { }
        public void Release() { }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest, Material mat = null) { }
    }
}
