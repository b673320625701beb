// Stand-in for the Unity engine's maths types as the engine defines them: vectors, quaternions,
// rects, Mathf (rounding half to even), colours with their conversions, Time and Random.
using System;
using System.Globalization;

namespace UnityEngine
{
  public struct Vector2
  {
    public float x, y;

    public Vector2(float x, float y)
    {
      this.x = x;
      this.y = y;
    }

    public static Vector2 zero => new(0f, 0f);
    public static Vector2 one => new(1f, 1f);
    public float sqrMagnitude => x * x + y * y;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector2 normalized => magnitude > 1e-5f ? this / magnitude : zero;
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
    public static Vector2 operator *(float d, Vector2 a) => new(a.x * d, a.y * d);
    public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
    public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0f);
    public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
    public static Vector2 ClampMagnitude(Vector2 v, float maxLength) => v.sqrMagnitude > maxLength * maxLength ? v.normalized * maxLength : v;
    public override string ToString() => $"({x:F2}, {y:F2})";
  }

  public struct Vector3
  {
    public float x, y, z;

    public Vector3(float x, float y, float z)
    {
      this.x = x;
      this.y = y;
      this.z = z;
    }

    public static Vector3 zero => new(0f, 0f, 0f);
    public static Vector3 forward => new(0f, 0f, 1f);
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
  }

  public struct Quaternion
  {
    public float x, y, z, w;

    public Quaternion(float x, float y, float z, float w)
    {
      this.x = x;
      this.y = y;
      this.z = z;
      this.w = w;
    }

    public static Quaternion identity => new(0f, 0f, 0f, 1f);

    /// <summary>
    /// Rotates around z, then x, then y, as the engine does.
    /// </summary>
    public static Quaternion Euler(float x, float y, float z) => Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);

    private static Quaternion Axis(float ax, float ay, float az, float degrees)
    {
      float half = degrees * Mathf.Deg2Rad * 0.5f, sin = MathF.Sin(half);
      return new Quaternion(ax * sin, ay * sin, az * sin, MathF.Cos(half));
    }

    public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
      a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
      a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
      a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
      a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
      var p = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
      return new Vector3(p.x, p.y, p.z);
    }
  }

  public struct Rect
  {
    public float x, y, width, height;

    public Rect(float x, float y, float width, float height)
    {
      this.x = x;
      this.y = y;
      this.width = width;
      this.height = height;
    }

    public float xMin => x;
    public float yMin => y;
    public float xMax => x + width;
    public float yMax => y + height;
    public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
  }

  public static class Mathf
  {
    public const float PI = MathF.PI, Deg2Rad = PI / 180f;
    public static float Round(float f) => MathF.Round(f, MidpointRounding.ToEven);
    public static int RoundToInt(float f) => (int)Round(f);
    public static int FloorToInt(float f) => (int)MathF.Floor(f);
    public static float Abs(float f) => MathF.Abs(f);
    public static float Min(float a, float b) => MathF.Min(a, b);
    public static float Sin(float f) => MathF.Sin(f);
    public static float Cos(float f) => MathF.Cos(f);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;
    public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);

    public static bool Approximately(float a, float b) =>
      MathF.Abs(b - a) < MathF.Max(1E-06f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), float.Epsilon * 8f);
  }

  public struct Color
  {
    public float r, g, b, a;

    public Color(float r, float g, float b, float a = 1f)
    {
      this.r = r;
      this.g = g;
      this.b = b;
      this.a = a;
    }

    public static Color white => new(1f, 1f, 1f);
    public static Color clear => new(0f, 0f, 0f, 0f);

    public static implicit operator Color32(Color c) => new(
      (byte)Mathf.Round(Mathf.Clamp01(c.r) * 255f), (byte)Mathf.Round(Mathf.Clamp01(c.g) * 255f),
      (byte)Mathf.Round(Mathf.Clamp01(c.b) * 255f), (byte)Mathf.Round(Mathf.Clamp01(c.a) * 255f));

    public static void RGBToHSV(Color rgb, out float H, out float S, out float V)
    {
      float max = MathF.Max(rgb.r, MathF.Max(rgb.g, rgb.b)), delta = max - MathF.Min(rgb.r, MathF.Min(rgb.g, rgb.b));
      V = max;
      S = max > 0f ? delta / max : 0f;
      if (delta <= 0f) H = 0f;
      else if (max == rgb.r) H = (rgb.g - rgb.b) / delta / 6f;
      else if (max == rgb.g) H = (2f + (rgb.b - rgb.r) / delta) / 6f;
      else H = (4f + (rgb.r - rgb.g) / delta) / 6f;
      if (H < 0f) H += 1f;
    }

    public static Color HSVToRGB(float H, float S, float V)
    {
      float h = (H - MathF.Floor(H)) * 6f, f = h - MathF.Floor(h);
      float p = V * (1f - S), q = V * (1f - S * f), t = V * (1f - S * (1f - f));
      return (int)MathF.Floor(h) switch
      {
        0 => new Color(V, t, p),
        1 => new Color(q, V, p),
        2 => new Color(p, V, t),
        3 => new Color(p, q, V),
        4 => new Color(t, p, V),
        _ => new Color(V, p, q)
      };
    }

    public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
  }

  public struct Color32
  {
    public byte r, g, b, a;

    public Color32(byte r, byte g, byte b, byte a)
    {
      this.r = r;
      this.g = g;
      this.b = b;
      this.a = a;
    }

    public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
  }

  public static class ColorUtility
  {
    /// <summary>
    /// Reads '#' followed by 3, 4, 6 or 8 hex digits (RGB, RGBA, RRGGBB, RRGGBBAA).
    /// </summary>
    public static bool TryParseHtmlString(string htmlString, out Color color)
    {
      color = default;
      // Only '#'-prefixed hex is read. Unity's version also accepts colour names such as red,
      // which give false here.
      if (htmlString == null || !htmlString.StartsWith('#')) return false;
      string digits = htmlString[1..];
      if (digits.Length is 3 or 4)
        digits = string.Concat(Array.ConvertAll(digits.ToCharArray(), c => $"{c}{c}"));
      if (digits.Length == 6) digits += "FF";
      if (digits.Length != 8 || !uint.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value)) return false;
      color = new Color32((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
      return true;
    }

    public static string ToHtmlStringRGB(Color color)
    {
      Color32 c = color;
      return $"{c.r:X2}{c.g:X2}{c.b:X2}";
    }
  }

  public static class Time
  {
    public static float unscaledTime { get; internal set; }
  }

  public static class Random
  {
    private static readonly System.Random generator = new();
    public static int Range(int minInclusive, int maxExclusive) => maxExclusive > minInclusive ? generator.Next(minInclusive, maxExclusive) : minInclusive;
  }

  public static class Cursor
  {
    /// <summary>
    /// Starts locked and hidden, unlike Unity, where the cursor starts unlocked and visible.
    /// </summary>
    public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
    public static bool visible { get; set; }
  }

  public enum CursorLockMode
  {
    None,
    Locked,
    Confined
  }
}
