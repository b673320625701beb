/*
 * Declares the mod's user settings and binds them through a config injector created with this
 * mod's identifier. Each property stays null until Bind runs, so Bind must come before any read,
 * including the DebugLogsEnabled check in Log.Debug.
 */
using BepInEx.Configuration;
using HatLib.Tools;
using DrawableWhiteboard.Behaviours;

namespace DrawableWhiteboard;

internal static class ConfigManager
{
    /// <summary>
    /// A const has its value before any static field initialiser runs, so declaring DuskGuid below
    /// this line is fine.
    /// </summary>
    private static readonly DuskConfigInjector Dusk = new(DuskGuid);

    private const string DuskGuid = "LordaVex.DrawableWhiteboard";

    /// <summary>
    /// Assigned only by Bind; the null-forgiving initialisers let this compile, but any read before
    /// Bind throws.
    /// </summary>
    internal static ConfigEntry<WhiteboardPointBudget> PointBudget { get; private set; } = null!;
    internal static ConfigEntry<string> StartingColour { get; private set; } = null!;
    internal static ConfigEntry<float> StartingBrushSize { get; private set; } = null!;
    internal static ConfigEntry<bool> SimpleToolCursors { get; private set; } = null!;
    internal static ConfigEntry<bool> DebugLogsEnabled { get; private set; } = null!;

    internal static void Bind()
    {
        PointBudget = Dusk.Bind(
            "Drawable Whiteboard Options",
            "Point Budget",
            WhiteboardPointBudget.Points8K,
            "The maximum number of 'points' the whiteboard remembers. Higher values allow more drawing, but use more network data and save space. README has more info"
        );

        StartingColour = Dusk.Bind(
            "Drawable Whiteboard Options",
            "Starting Colour",
            "000000",
            "The colour selected whenever you start using the whiteboard for the first time"
        );

        // Unlike the other entries, this one passes two more values, 1.0 and 20.0, which bracket
        // the 3.0 default.
        StartingBrushSize = Dusk.Bind(
            "Drawable Whiteboard Options",
            "Starting Brush Size",
            3.0f,
            "The brush size selected whenever you start using the whiteboard for the first time",
            1.0f,
            20.0f
        );

        SimpleToolCursors = Dusk.Bind(
            "Drawable Whiteboard Options",
            "Simple Tool Cursors",
            false,
            "Replaces the brush and eraser cursor artwork with a simple dot"
        );

        DebugLogsEnabled = Dusk.Bind(
            "Internal",
            "Enable Debug Logging",
            false,
            "Enables debug logging."
        );
    }
}
