// Stand-in for Unity's rendering objects. There is no GPU: a texture holds its pixels in memory (bottom row first,
// as Unity orders them), Graphics.Blit and ReadPixels copy them, and EncodeToPNG writes a real PNG file.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        /// <summary>The pixels, row by row from the bottom.</summary>
        public Color[] pixels;

        protected Texture(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }

        internal Color Sample(float u, float v)
        {
            int x = Math.Min((int)(u * width), width - 1), y = Math.Min((int)(v * height), height - 1);
            return pixels[y * width + x];
        }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// Format, mipChain and linear are ignored and pixels stay full-precision floats, so
        /// GetPixels returns exactly what was set, whereas a Unity RGBA32 texture keeps 8 bits per
        /// channel and returns values rounded to steps of 1/255.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true, bool linear = false)
            : base(width, height) { }

        public Color[] GetPixels() { return (Color[])pixels.Clone(); }
        public void SetPixels(Color[] colors) { Array.Copy(colors, pixels, pixels.Length); }
        public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i]; }
        /// <summary>
        /// Empty here because ReadPixels, Blit and EncodeToPNG use pixels directly, whereas in
        /// Unity pixel changes reach the GPU, and so Blit, only after Apply.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        /// <summary>Reads a rectangle of RenderTexture.active into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // Throws when no RenderTexture is active, whereas Unity then reads from the screen.
            var from = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels needs an active RenderTexture.");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }

        /// <summary>An 8-bit RGBA PNG of the pixels (top row first, as PNG stores them).</summary>
        public byte[] EncodeToPNG()
        {
            var raw = new MemoryStream();
            for (int y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++)
                {
                    var c = pixels[y * width + x];
                    foreach (var channel in new[] { c.r, c.g, c.b, c.a }) raw.WriteByte((byte)Math.Round(Mathf.Clamp01(channel) * 255f));
                }
            }
            var packed = new MemoryStream();
            using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true)) raw.WriteTo(zlib);
            var header = new byte[13];
            Png.BigEndian(header, 0, (uint)width);
            Png.BigEndian(header, 4, (uint)height);
            header[8] = 8; header[9] = 6;
            var file = new MemoryStream();
            file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Png.Chunk(file, "IHDR", header);
            Png.Chunk(file, "IDAT", packed.ToArray());
            Png.Chunk(file, "IEND", new byte[0]);
            return file.ToArray();
        }
    }

    internal static class Png
    {
        private static readonly uint[] table = MakeTable();

        private static uint[] MakeTable()
        {
            var result = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                result[n] = c;
            }
            return result;
        }

        internal static void BigEndian(byte[] into, int at, uint value)
        {
            into[at] = (byte)(value >> 24); into[at + 1] = (byte)(value >> 16); into[at + 2] = (byte)(value >> 8); into[at + 3] = (byte)value;
        }

        internal static void Chunk(Stream file, string type, byte[] data)
        {
            var bytes = new byte[12 + data.Length];
            BigEndian(bytes, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) bytes[4 + i] = (byte)type[i];
            data.CopyTo(bytes, 8);
            uint crc = 0xFFFFFFFFu;
            for (int i = 4; i < 8 + data.Length; i++) crc = table[(crc ^ bytes[i]) & 0xFF] ^ (crc >> 8);
            BigEndian(bytes, 8 + data.Length, crc ^ 0xFFFFFFFFu);
            file.Write(bytes);
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int width, int height) : base(width, height) { }

        /// <summary>
        /// Always a new texture of zeroed pixels, with depthBuffer, format and readWrite ignored,
        /// whereas Unity may hand back a pooled texture that still holds earlier contents.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return new RenderTexture(width, height);
        }

        public static void ReleaseTemporary(RenderTexture temporary) { Destroy(temporary); }
    }

    public static class Graphics
    {
        /// <summary>Draws source over the whole of dest, sampling the nearest pixel.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Takes the nearest pixel whatever source.filterMode says, whereas Unity's Blit
            // samples with the texture's own filter mode, bilinear by default.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
        }
    }

    public static class GL
    {
        public static bool sRGBWrite = true;
    }

    public sealed class Shader : Object
    {
        /// <summary>The shader's properties by name and type, in order.</summary>
        public List<KeyValuePair<string, ShaderPropertyType>> properties = new List<KeyValuePair<string, ShaderPropertyType>>();

        /// <summary>A built-in shader by name.</summary>
        public static Shader Find(string name) { return new Shader { name = name }; }

        public int GetPropertyCount() { return properties.Count; }
        public string GetPropertyName(int index) { return properties[index].Key; }
        public ShaderPropertyType GetPropertyType(int index) { return properties[index].Value; }
    }

    public sealed class Material : Object
    {
        public Shader shader;
        public string[] shaderKeywords = new string[0];
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            shaderKeywords = (string[])source.shaderKeywords.Clone();
            values = new Dictionary<string, object>(source.values);
        }

        public bool HasProperty(string name) { return shader != null && shader.properties.Exists(p => p.Key == name); }
        public Color GetColor(string name) { return Get<Color>(name); }
        public void SetColor(string name, Color value) { values[name] = value; }
        public Vector4 GetVector(string name) { return Get<Vector4>(name); }
        public float GetFloat(string name) { return Get<float>(name); }
        public Texture GetTexture(string name) { return Get<Texture>(name); }
        public void SetTexture(string name, Texture value) { values[name] = value; }
        private T Get<T>(string name) { return values.TryGetValue(name, out var value) ? (T)value : default; }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial
        {
            get { return sharedMaterials.Length > 0 ? sharedMaterials[0] : null; }
            set { if (sharedMaterials.Length == 0) sharedMaterials = new Material[1]; sharedMaterials[0] = value; }
        }
        /// <summary>
        /// Always false because this stub keeps no property blocks, whereas Unity gives true once a
        /// block has been set on the renderer.
        /// </summary>
        public bool HasPropertyBlock() { return false; }
    }

    public sealed class MeshRenderer : Renderer { }

    /// <summary>A line through points; every live one is kept in drawn, so a run can read what is drawn.</summary>
    public sealed class LineRenderer : Renderer
    {
        private static readonly List<LineRenderer> all = new List<LineRenderer>();
        public bool useWorldSpace = true, loop, receiveShadows = true;
        public float startWidth = 1f, endWidth = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public int positionCount;
        public Vector3[] positions = new Vector3[0];

        public LineRenderer() { all.Add(this); }

        public static List<LineRenderer> drawn { get { all.RemoveAll(line => !line); return all; } }

        public void SetPositions(Vector3[] points)
        {
            positions = (Vector3[])points.Clone();
            positionCount = points.Length;
        }
    }

    public sealed class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
    }
}
