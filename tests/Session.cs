// Runs the example's command runner in a fresh game folder and keeps what it printed.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Dawn;
using DrawableWhiteboard.Behaviours;
using Example;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// A session sends Console.Out to a StringWriter and moves the working directory to a new temp
/// folder, so everything the runner writes and prints is kept per test. Start builds a
/// CommandRunner. Calling Start again in the same folder builds a new runner that reads the config
/// and saves left by the previous one. Dispose undoes both process-wide changes and deletes the
/// folder, which is why parallel tests are disabled for the assembly.
/// </summary>
public sealed class Session : IDisposable
{
  internal static readonly NamespacedKey SaveKey = NamespacedKey.From("drawablewhiteboard", "drawable_whiteboard"),
    ToolSaveKey = NamespacedKey.From("drawablewhiteboard", "drawable_whiteboard_tools");
  private readonly StringWriter output = new();
  private readonly TextWriter console = Console.Out;
  private readonly string previousFolder = Directory.GetCurrentDirectory();
  internal readonly string Folder = Directory.CreateTempSubdirectory("whiteboard").FullName;
  internal CommandRunner Runner { get; private set; }
  internal DrawableWhiteboard.Behaviours.DrawableWhiteboard Board => Runner.Board;
  internal string Output => output.ToString();
  internal string ConfigPath => Path.Combine(Folder, "BepInEx", "config", "LordaVex.DrawableWhiteboard.cfg");
  internal int Points => Runner.PointCount;

  public Session()
  {
    // The directory and console are switched in the constructor, so Config and save setup done
    // before Start already land in this session.
    Directory.SetCurrentDirectory(Folder);
    Console.SetOut(output);
  }

  internal Session Start(bool withShower = true)
  {
    Runner = new CommandRunner(withShower);
    return this;
  }

  internal void Config(string section, string key, string value)
  {
    Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
    // Each call appends its own section header, so several keys produce repeated sections in the
    // file.
    File.AppendAllText(ConfigPath, $"[{section}]\n{key} = {value}\n");
  }

  internal static byte[] PointBytes(int count, byte radiusTenths = 30)
  {
    var bytes = new byte[count * 9];
    // Point i gets X i*7, Y 100, flag 1, black and the given radius, packed nine bytes apart. For
    // example, three points make 27 bytes.
    for (int i = 0; i < count; i++) new WhiteboardPoint((ushort)(i * 7), 100, 1, 0, 0, 0, radiusTenths).WriteBytes(bytes, i * 9);
    return bytes;
  }

  internal void Run(params string[] commands)
  {
    foreach (var command in commands) Runner.Run(command);
  }

  internal string Print()
  {
    Runner.Run("print");
    // The state line is the last line printed, so the trailing newline is trimmed before
    // splitting.
    return Output.TrimEnd().Split('\n')[^1];
  }

  /// <summary>
  /// Draws a stroke of three points across the board's middle row: the press, the middle once the
  /// rate allows, and the release.
  /// </summary>
  internal void Stroke(int fromX, int toX) => Run($"move {fromX} 360", "down", "frames 2", $"move {(fromX + toX) / 2} 360", $"move {toX} 360", "up");

  /// <summary>
  /// This reads index Points - 1, so it only works once the board holds a point.
  /// </summary>
  internal WhiteboardPoint LastPoint => CommandRunner.Field<Unity.Netcode.NetworkList<WhiteboardPoint>>(Board, "points")[Points - 1];

  /// <summary>
  /// Exports through the HUD and reads the PNG's pixel at texture (x, y), bottom-left origin.
  /// </summary>
  internal Color32 ExportedPixel(int x, int y)
  {
    Run("click exportButton");
    var png = File.ReadAllBytes(GameObject.Find("exportPathText").GetComponent<TextMeshProUGUI>().text);
    Run("click closeExportButton");
    // The IHDR chunk keeps width and height as big-endian values at bytes 16–19 and 20–23. Only
    // the two low bytes of each are read.
    int width = png[19] | png[18] << 8, height = png[23] | png[22] << 8;
    var compressed = new MemoryStream();
    // Chunks start after the eight-byte signature. Each has a four-byte length, a four-byte type,
    // the data and a four-byte CRC, hence the step of 12 + length. Every IDAT payload is
    // concatenated in order.
    for (int at = 8; at < png.Length;)
    {
      int length = png[at] << 24 | png[at + 1] << 16 | png[at + 2] << 8 | png[at + 3];
      if (png[at + 4] == 'I' && png[at + 5] == 'D') compressed.Write(png, at + 8, length);
      at += 12 + length;
    }
    compressed.Position = 0;
    var raw = new MemoryStream();
    new ZLibStream(compressed, CompressionMode.Decompress).CopyTo(raw);
    // Each decompressed row is one filter byte followed by four RGBA bytes per pixel, and rows run
    // top-down, so y is flipped. At 1024 by 512, pixel (512, 400) is at (511 - 400) * 4097 + 1 +
    // 2048. The filter byte is skipped, not applied.
    int offset = (height - 1 - y) * (1 + 4 * width) + 1 + 4 * x;
    var pixels = raw.ToArray();
    return new Color32(pixels[offset], pixels[offset + 1], pixels[offset + 2], pixels[offset + 3]);
  }

  /// <summary>
  /// Board coordinates from 0 to 65535 are scaled to the 1024 by 512 texture.
  /// </summary>
  internal Color32 PixelAt(WhiteboardPoint point) => ExportedPixel(point.X * 1024 / 65535, point.Y * 512 / 65535);

  public void Dispose()
  {
    Console.SetOut(console);
    Directory.SetCurrentDirectory(previousFolder);
    // The folder is deleted only after the working directory has left it.
    Directory.Delete(Folder, true);
  }
}
