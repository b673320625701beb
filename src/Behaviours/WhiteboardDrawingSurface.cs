/*
 * Keeps a render texture that an HDRP decal projector displays, and draws whiteboard points into
 * it as immediate-mode GL triangles with a brush material. Pass 0 of that material paints and pass
 * 1 erases. Configure must run first: it builds the circle table, the texture, a one-pixel sample
 * texture and a copy of the decal material pointing at the texture. DrawMissing replays a
 * networked point list incrementally, remembering how many points are already drawn, while
 * DrawLocal paints one point immediately. ExportPng and SampleColour read pixels back, and Release
 * destroys the objects Configure made.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace DrawableWhiteboard.Behaviours;

internal class WhiteboardDrawingSurface {
  /// <summary>
  /// Number of triangles in each dot. circlePoints holds one extra entry so the last side can close
  /// back to angle 0.
  /// </summary>
  private const int CircleSides = 12;

  private static readonly int DecalBaseMapId = Shader.PropertyToID("_BaseColorMap");
  private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
  private static readonly int DecalBlendId = Shader.PropertyToID("_DecalBlend");
  private static readonly int AffectAlbedoId = Shader.PropertyToID("_AffectAlbedo");
  private static readonly int BrushColorId = Shader.PropertyToID("_BrushColor");

  private readonly DecalProjector drawingDecal;
  private readonly Material brushMaterial;

  private RenderTexture? drawingTexture;
  private Texture2D? colourSampleTexture;
  private Material? decalMaterialCopy;
  private Vector2[]? circlePoints;
  /// <summary>
  /// How many entries of the networked list are already drawn on the texture; DrawMissing resumes
  /// from this index.
  /// </summary>
  private int drawnPointCount;
  /// <summary>
  /// Keeps a failing brush pass from logging an error for every point.
  /// </summary>
  private bool brushPassFailedLogged;

  internal int Width { get; }
  internal int Height { get; }

  internal WhiteboardDrawingSurface(DecalProjector drawingDecal, Material brushMaterial, int width, int height) {
    this.drawingDecal = drawingDecal;
    this.brushMaterial = brushMaterial;
    Width = width;
    Height = height;
  }

  internal bool Configure() {
    Material originalMaterial = drawingDecal.material;
    // Builds a unit circle with its first point repeated at the end (12 sides, 13 points), so
    // DrawDot can read index i+1 without wrapping.
    circlePoints = new Vector2[CircleSides + 1];
    for (int i = 0; i <= CircleSides; i++) {
      float angle = Mathf.PI * 2f * i / CircleSides;
      circlePoints[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
    }

    drawingTexture = new RenderTexture(Width, Height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) {
      name = "Drawable whiteboard drawing",
      filterMode = FilterMode.Bilinear,
      wrapMode = TextureWrapMode.Clamp,
      useMipMap = false,
      autoGenerateMips = false
    };
    // Returns false before the sample texture and material copy are made when the GPU texture
    // cannot be created.
    if (!drawingTexture.Create()) {
      Log.Error("Whiteboard drawing texture could not be made");
      return false;
    }

    colourSampleTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false, false) {
      name = "Drawable whiteboard colour sample"
    };

    // Changes go to a copy, which leaves the properties of originalMaterial untouched.
    decalMaterialCopy = new Material(originalMaterial) {
      name = originalMaterial.name + " Whiteboard"
    };
    decalMaterialCopy.SetTexture(DecalBaseMapId, drawingTexture);
    decalMaterialCopy.SetColor(BaseColorId, Color.white);
    decalMaterialCopy.SetFloat(DecalBlendId, 1f);
    decalMaterialCopy.SetFloat(AffectAlbedoId, 1f);
    // Lets HDRP update the copy's keywords and passes after the property changes above.
    HDMaterial.ValidateMaterial(decalMaterialCopy);

    drawingDecal.material = decalMaterialCopy;
    drawingDecal.uvScale = Vector2.one;
    drawingDecal.uvBias = Vector2.zero;
    drawingDecal.fadeFactor = 1f;
    // Starts from a fully transparent texture.
    Clear();
    return true;
  }

  internal void Restart(NetworkList<WhiteboardPoint> points) {
    // Wipes the texture and replays every point from index 0.
    Clear();
    drawnPointCount = 0;
    DrawMissing(points);
  }

  internal void DrawMissing(NetworkList<WhiteboardPoint> points) {
    // A list shorter than what has been drawn means points were removed. Drawn pixels cannot be
    // taken back one at a time, so the texture is rebuilt from scratch.
    if (drawnPointCount > points.Count) {
      Clear();
      drawnPointCount = 0;
    }
    if (drawnPointCount == points.Count)
      return;

    // GL draws into RenderTexture.active, so the previous target is saved here and restored at the
    // end. LoadOrtho maps 0..1 onto the texture, matching the UVs from PointUv.
    RenderTexture? previousRenderTexture = RenderTexture.active;
    RenderTexture.active = drawingTexture;
    GL.PushMatrix();
    GL.LoadOrtho();

    while (drawnPointCount < points.Count) {
      int pointIndex = drawnPointCount;
      WhiteboardPoint point = points[pointIndex];
      WhiteboardPoint previousPoint = default;
      if (pointIndex > 0)
        previousPoint = points[pointIndex - 1];

      // The first point, and any point that starts a stroke, is drawn as a dot; every other point
      // is joined to the previous one with a line.
      bool drawLine = pointIndex > 0 && !point.StartsStroke;
      if (!DrawPoint(point, previousPoint, drawLine))
        break;
      drawnPointCount++;
    }

    GL.PopMatrix();
    drawingTexture!.IncrementUpdateCount();
    RenderTexture.active = previousRenderTexture;
  }

  internal bool DrawLocal(WhiteboardPoint point, WhiteboardPoint previousPoint, bool drawLine) {
    RenderTexture? previousRenderTexture = RenderTexture.active;
    RenderTexture.active = drawingTexture;
    GL.PushMatrix();
    GL.LoadOrtho();
    bool drawn = DrawPoint(point, previousPoint, drawLine);
    GL.PopMatrix();
    // The texture is only marked as updated when something was actually drawn.
    if (drawn)
      drawingTexture!.IncrementUpdateCount();
    RenderTexture.active = previousRenderTexture;
    return drawn;
  }

  internal byte[] ExportPng() {
    RenderTexture? previousRenderTexture = RenderTexture.active;
    var exportTexture = new Texture2D(Width, Height, TextureFormat.RGBA32, false, false);
    try {
      RenderTexture.active = drawingTexture;
      exportTexture.ReadPixels(new Rect(0f, 0f, Width, Height), 0, 0, false);
      exportTexture.Apply(false);

      var pixels = exportTexture.GetPixels32();
      // Composites each pixel over white: r' = (r·a + 255·(255−a))/255. A transparent pixel (a =
      // 0) becomes white, and a = 128 with r = 0 gives 127.
      for (int i = 0; i < pixels.Length; i++) {
        int alpha = pixels[i].a;
        int blend = 255 * (255 - alpha);
        pixels[i].r = (byte)((pixels[i].r * alpha + blend) / 255);
        pixels[i].g = (byte)((pixels[i].g * alpha + blend) / 255);
        pixels[i].b = (byte)((pixels[i].b * alpha + blend) / 255);
        pixels[i].a = 255;
      }
      exportTexture.SetPixels32(pixels);
      exportTexture.Apply(false);
      return ImageConversion.EncodeToPNG(exportTexture);
    } finally {
      RenderTexture.active = previousRenderTexture;
      // Destroyed in finally, so the temporary texture does not remain if reading or encoding
      // throws.
      Object.Destroy(exportTexture);
    }
  }

  internal bool SampleColour(Vector2 uv, out Color32 colour) {
    // UV 1.0 would give index Width, so the clamp keeps it at Width−1. For example, Width 1024 and
    // uv.x 0.5 give pixel 512.
    int pixelX = Mathf.Clamp(Mathf.FloorToInt(uv.x * Width), 0, Width - 1);
    int pixelY = Mathf.Clamp(Mathf.FloorToInt(uv.y * Height), 0, Height - 1);
    RenderTexture? previousRenderTexture = RenderTexture.active;
    try {
      RenderTexture.active = drawingTexture;
      colourSampleTexture!.ReadPixels(new Rect(pixelX, pixelY, 1, 1), 0, 0, false);
      colour = colourSampleTexture.GetRawTextureData<Color32>()[0];
      // A fully transparent pixel counts as undrawn and returns false.
      return colour.a != 0;
    } finally {
      RenderTexture.active = previousRenderTexture;
    }
  }

  internal void Release() {
    if (drawingTexture != null) {
      drawingTexture.Release();
      Object.Destroy(drawingTexture);
    }
    if (colourSampleTexture != null)
      Object.Destroy(colourSampleTexture);
    if (decalMaterialCopy != null)
      Object.Destroy(decalMaterialCopy);
  }

  private void Clear() {
    RenderTexture? previousRenderTexture = RenderTexture.active;
    RenderTexture.active = drawingTexture;
    // Clears to transparent black, which ExportPng later turns white.
    GL.Clear(true, true, Color.clear);
    drawingTexture!.IncrementUpdateCount();
    RenderTexture.active = previousRenderTexture;
  }

  private bool DrawPoint(WhiteboardPoint point, WhiteboardPoint previousPoint, bool drawLine) {
    // Alpha is forced to 255. The colour is set even for the erase pass.
    brushMaterial.SetColor(BrushColorId, new Color32(point.Red, point.Green, point.Blue, 255));
    int passIndex = point.Erases ? 1 : 0;
    if (!brushMaterial.SetPass(passIndex)) {
      if (!brushPassFailedLogged) {
        brushPassFailedLogged = true;
        Log.Error("Whiteboard brush material pass could not be used");
      }
      return false;
    }

    GL.Begin(GL.TRIANGLES);
    Vector2 pointUv = PointUv(point);
    // Radius is stored in tenths of a pixel, so 35 gives 3.5 px.
    float pointRadius = point.RadiusTenths / 10f;
    if (drawLine)
      DrawLine(PointUv(previousPoint), pointUv, pointRadius);
    else
      DrawDot(pointUv, pointRadius);
    GL.End();
    return true;
  }

  private void DrawLine(Vector2 start, Vector2 end, float radius) {
    var startPixel = new Vector2(start.x * Width, start.y * Height);
    var endPixel = new Vector2(end.x * Width, end.y * Height);
    Vector2 direction = endPixel - startPixel;
    // Points less than 0.01 px apart give no direction that can be normalised, so only a dot is
    // drawn.
    if (direction.sqrMagnitude <= 0.0001f) {
      DrawDot(end, radius);
      return;
    }

    // The perpendicular is found in pixel space and then converted to UV. This keeps the stroke
    // `radius` pixels wide when Width and Height differ.
    Vector2 normal = new Vector2(-direction.y, direction.x).normalized * radius;
    Vector2 pixelNormal = new Vector2(normal.x / Width, normal.y / Height);
    Vector2 startLeft = start + pixelNormal;
    Vector2 startRight = start - pixelNormal;
    Vector2 endRight = end - pixelNormal;
    Vector2 endLeft = end + pixelNormal;

    // Two triangles form the quad, and the dot at the end rounds the join with the next segment.
    GL.Vertex3(startLeft.x, startLeft.y, 0f);
    GL.Vertex3(startRight.x, startRight.y, 0f);
    GL.Vertex3(endRight.x, endRight.y, 0f);

    GL.Vertex3(startLeft.x, startLeft.y, 0f);
    GL.Vertex3(endRight.x, endRight.y, 0f);
    GL.Vertex3(endLeft.x, endLeft.y, 0f);

    DrawDot(end, radius);
  }

  private void DrawDot(Vector2 center, float radius) {
    // Separate X and Y radii in UV keep the dot round in pixels on a non-square texture.
    float radiusX = radius / Width;
    float radiusY = radius / Height;
    for (int sideIndex = 0; sideIndex < CircleSides; sideIndex++) {
      Vector2 first = center + new Vector2(circlePoints![sideIndex].x * radiusX, circlePoints[sideIndex].y * radiusY);
      Vector2 second = center + new Vector2(circlePoints[sideIndex + 1].x * radiusX, circlePoints[sideIndex + 1].y * radiusY);
      GL.Vertex3(center.x, center.y, 0f);
      GL.Vertex3(first.x, first.y, 0f);
      GL.Vertex3(second.x, second.y, 0f);
    }
  }

  private static Vector2 PointUv(WhiteboardPoint point) {
    // Coordinates 0..65535 map onto 0..1, so 32768 gives about 0.5.
    return new Vector2(point.X / (float)ushort.MaxValue, point.Y / (float)ushort.MaxValue);
  }
}
