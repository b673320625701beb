// Stand-in for the graphics card as far as the plug-in reads it back: textures holding RGBA pixels
// (bottom-left origin), materials keeping their properties, GL triangles filled into the active
// render texture with the brush material's pass (0 paints _BrushColor, 1 erases; this stands in
// for the brush shader from the missing asset bundle), ReadPixels and a real PNG encoder.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace UnityEngine
{
  public static class Shader
  {
    private static readonly Dictionary<string, int> ids = new();

    /// <summary>
    /// IDs here count up from 1 in order of first request. Unity's values differ, though each name
    /// still maps to one stable ID.
    /// </summary>
    public static int PropertyToID(string name)
    {
      if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
      return id;
    }
  }

  public class Material : Object
  {
    private readonly Dictionary<int, object> properties = new();
    public int passCount { get; }

    public Material(string name, int passCount)
    {
      this.name = name;
      this.passCount = passCount;
    }

    public Material(Material source)
    {
      name = source.name;
      passCount = source.passCount;
      properties = new Dictionary<int, object>(source.properties);
    }

    public void SetTexture(int id, Texture value) => properties[id] = value;
    public void SetColor(int id, Color value) => properties[id] = value;
    public void SetFloat(int id, float value) => properties[id] = value;
    public Color GetColor(int id) => properties.TryGetValue(id, out var value) ? (Color)value : default;

    /// <summary>
    /// Makes this material's pass the one GL draws with; false for a pass the material lacks.
    /// </summary>
    public bool SetPass(int pass)
    {
      if (pass < 0 || pass >= passCount) return false;
      GL.brush = pass == 0 ? GetColor(Shader.PropertyToID("_BrushColor")) : new Color32(0, 0, 0, 0);
      return true;
    }
  }

  public enum FilterMode { Point, Bilinear, Trilinear }
  public enum TextureWrapMode { Repeat, Clamp }
  public enum TextureFormat { RGBA32 = 4 }
  public enum RenderTextureFormat { ARGB32 }
  public enum RenderTextureReadWrite { Default, Linear, sRGB }

  public class Texture : Object
  {
    internal Color32[] pixels;
    public int width { get; }
    public int height { get; }
    public FilterMode filterMode { get; set; }
    public TextureWrapMode wrapMode { get; set; }

    protected Texture(int width, int height)
    {
      this.width = width;
      this.height = height;
      pixels = new Color32[width * height];
    }

    public void IncrementUpdateCount()
    {
    }
  }

  public class RenderTexture : Texture
  {
    public static RenderTexture active { get; set; }
    public bool useMipMap { get; set; }
    public bool autoGenerateMips { get; set; }

    public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : base(width, height)
    {
    }

    public bool Create() => width > 0 && height > 0;

    public void Release()
    {
    }
  }

  public class Texture2D : Texture
  {
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : base(width, height)
    {
    }

    /// <summary>
    /// Copies the source rect of the active render texture to (destX, destY) of this texture.
    /// </summary>
    public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
    {
      var from = RenderTexture.active;
      for (int y = 0; y < (int)source.height; y++)
        for (int x = 0; x < (int)source.width; x++)
        {
          int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
          if (sx < from.width && sy < from.height && dx < width && dy < height)
            pixels[dy * width + dx] = from.pixels[sy * from.width + sx];
        }
    }

    /// <summary>
    /// This is empty because pixels live in memory and ReadPixels or SetPixels32 take effect at
    /// once. Unity needs Apply to upload changes to the GPU.
    /// </summary>
    public void Apply(bool updateMipmaps)
    {
    }

    public Color32[] GetPixels32() => (Color32[])pixels.Clone();
    public void SetPixels32(Color32[] colors) => colors.CopyTo(pixels, 0);
    /// <summary>
    /// This returns a copy, so writing to it leaves the texture unchanged. Unity returns a
    /// NativeArray that views the texture's own memory.
    /// </summary>
    public T[] GetRawTextureData<T>() where T : struct => MemoryMarshal.Cast<Color32, T>(pixels).ToArray();
  }

  public class Sprite : Object
  {
  }

  public static class GL
  {
    public const int TRIANGLES = 4;
    internal static Color32 brush;
    private static readonly List<Vector2> vertices = new();

    /// <summary>
    /// This is empty, like PopMatrix, because this stub keeps no matrix state to save or restore.
    /// </summary>
    public static void PushMatrix()
    {
    }

    public static void PopMatrix()
    {
    }

    /// <summary>
    /// Coordinates from here on run from 0 to 1 across the target; the only mode this stand-in has.
    /// </summary>
    public static void LoadOrtho()
    {
    }

    public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
    {
      if (clearColor && RenderTexture.active != null) Array.Fill(RenderTexture.active.pixels, (Color32)backgroundColor);
    }

    /// <summary>
    /// The mode is ignored, and End always treats the vertices as triangles. Unity also draws
    /// lines, quads and strips.
    /// </summary>
    public static void Begin(int mode) => vertices.Clear();
    public static void Vertex3(float x, float y, float z) => vertices.Add(new Vector2(x, y));

    /// <summary>
    /// Fills each triangle's pixels, those whose centre lies inside it, with the brush colour.
    /// </summary>
    public static void End()
    {
      var target = RenderTexture.active;
      for (int i = 0; target != null && i + 2 < vertices.Count; i += 3)
      {
        Vector2 a = Scale(vertices[i], target), b = Scale(vertices[i + 1], target), c = Scale(vertices[i + 2], target);
        float area = Edge(a, b, c);
        if (MathF.Abs(area) < 1e-9f) continue;
        int minX = Math.Max(0, (int)MathF.Floor(MathF.Min(a.x, MathF.Min(b.x, c.x)))), maxX = Math.Min(target.width - 1, (int)MathF.Ceiling(MathF.Max(a.x, MathF.Max(b.x, c.x))));
        int minY = Math.Max(0, (int)MathF.Floor(MathF.Min(a.y, MathF.Min(b.y, c.y)))), maxY = Math.Min(target.height - 1, (int)MathF.Ceiling(MathF.Max(a.y, MathF.Max(b.y, c.y))));
        for (int y = minY; y <= maxY; y++)
          for (int x = minX; x <= maxX; x++)
          {
            var p = new Vector2(x + 0.5f, y + 0.5f);
            float u = Edge(b, c, p) / area, v = Edge(c, a, p) / area, w = Edge(a, b, p) / area;
            if (u >= 0f && v >= 0f && w >= 0f) target.pixels[y * target.width + x] = brush;
          }
      }
      vertices.Clear();
    }

    private static Vector2 Scale(Vector2 v, Texture target) => new(v.x * target.width, v.y * target.height);
    private static float Edge(Vector2 a, Vector2 b, Vector2 p) => (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);
  }

  public static class ImageConversion
  {
    /// <summary>
    /// An RGBA PNG of the texture, top row first.
    /// </summary>
    public static byte[] EncodeToPNG(Texture2D texture)
    {
      var raw = new MemoryStream();
      using (var zlib = new ZLibStream(raw, CompressionLevel.Optimal, true))
        for (int y = texture.height - 1; y >= 0; y--)
        {
          zlib.WriteByte(0);
          for (int x = 0; x < texture.width; x++)
          {
            var p = texture.pixels[y * texture.width + x];
            zlib.Write([p.r, p.g, p.b, p.a]);
          }
        }
      var png = new MemoryStream();
      png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
      var header = new byte[13];
      WriteBigEndian(header, 0, (uint)texture.width);
      WriteBigEndian(header, 4, (uint)texture.height);
      header[8] = 8; // bits per channel
      header[9] = 6; // RGBA
      WriteChunk(png, "IHDR", header);
      WriteChunk(png, "IDAT", raw.ToArray());
      WriteChunk(png, "IEND", []);
      return png.ToArray();
    }

    private static void WriteChunk(Stream png, string type, byte[] data)
    {
      var bytes = new byte[12 + data.Length];
      WriteBigEndian(bytes, 0, (uint)data.Length);
      for (int i = 0; i < 4; i++) bytes[4 + i] = (byte)type[i];
      data.CopyTo(bytes, 8);
      uint crc = 0xFFFFFFFF;
      for (int i = 4; i < 8 + data.Length; i++)
      {
        crc ^= bytes[i];
        for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ crc >> 1 : crc >> 1;
      }
      WriteBigEndian(bytes, 8 + data.Length, ~crc);
      png.Write(bytes);
    }

    private static void WriteBigEndian(byte[] bytes, int at, uint value)
    {
      for (int i = 0; i < 4; i++) bytes[at + i] = (byte)(value >> 24 - 8 * i);
    }
  }
}
