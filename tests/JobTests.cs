// One test for each job in shared/design.md, each through the example's command runner.
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>
/// Each test starts a Session in a fresh temp folder, drives the command runner with text commands
/// such as use, move, down, click, key and scroll, and then checks one of four things: the captured
/// console output, the one-line state returned by Print, player and HUD fields, or pixels read back
/// from an exported PNG. Tests that need config or save data write it before Start, so the plugin
/// reads it at load. Each session is disposed by its using, which restores the console and the
/// working directory and deletes the folder.
/// </summary>
public class JobTests
{
  [Fact]
  public void PluginLoadBindsConfigRegistersSerializersAndPatches()
  {
    // Start returns the same Session, so the using still disposes it.
    using var s = new Session().Start();
    Assert.Contains("[Info   :DrawableWhiteboard] DrawableWhiteboard loaded", s.Output);
    var config = File.ReadAllText(s.ConfigPath);
    foreach (var line in new[] { "Point Budget = Points8K", "Starting Colour = 000000", "Starting Brush Size = 3", "Simple Tool Cursors = false", "Enable Debug Logging = false" })
      Assert.Contains(line, config);
    Assert.Contains("Serializer_UnmanagedINetworkSerializable<WhiteboardPoint>", NetworkVariableSerializationTypes.Registered);
    Assert.Contains("EqualityChecker_UnmanagedIEquatable<Byte>", NetworkVariableSerializationTypes.Registered);
    // The exact patch count fails the test as soon as a Harmony patch is added or removed.
    Assert.Equal(26, Harmony.GetAllPatchedMethods().Count());
  }

  [Theory]
  [InlineData("Starting Colour", "12345G")]
  [InlineData("Point Budget", "1000")]
  public void InvalidConfigDisablesTheBoard(string key, string value)
  {
    // Start is called only after Config, because the config line has to be on disk before the
    // plugin binds its settings.
    using var s = new Session();
    s.Config("Drawable Whiteboard Options", key, value);
    s.Start().Run("use");
    Assert.Contains("Whiteboard config settings are invalid", s.Output);
    Assert.False(s.Board.enabled);
    // The board stays disabled, so the use command leaves the drawer unset.
    Assert.StartsWith("drawer=none", s.Print());
  }

  [Fact]
  public void VanillaShowerAssetsAreBorrowedOrTheBoardIsDisabled()
  {
    using (var s = new Session().Start())
    {
      Assert.Equal("Hand icon", s.Board.interactTrigger.hoverIcon.name);
      // Field reads markerAudioSource by its name, so renaming that field on the board breaks this
      // test and the drawing test.
      Assert.Equal("SFX", Example.CommandRunner.Field<AudioSource>(s.Board, "markerAudioSource").outputAudioMixerGroup.name);
    }
    // A second, separate session is started without the shower, so the asset lookup takes its
    // failure branch.
    using (var s = new Session().Start(withShower: false))
    {
      Assert.Contains("Whiteboard could not find the vanilla shower prefab", s.Output);
      Assert.False(s.Board.enabled);
      s.Run("use");
      Assert.StartsWith("drawer=none", s.Print());
    }
  }

  [Fact]
  public void TakingTheBoardLocksThePlayerIntoTheBoardView()
  {
    using var s = new Session().Start();
    s.Run("game EnterBuildMode", "use");
    var player = GameWorld.Players[0];
    Assert.True(player.disableMoveInput && player.disableLookInput && player.disableInteract);
    Assert.Equal(-1.5f, player.gameplayCamera.transform.position.z, 3);
    Assert.Equal(0f, player.gameplayCamera.transform.position.x, 3);
    Assert.False(player.localVisor.gameObject.activeSelf || player.thisPlayerModelArms.enabled);
    // Passing true to GetComponentsInChildren includes inactive children, so every renderer of
    // every player must be hidden.
    Assert.All(GameWorld.Players.SelectMany(p => p.GetComponentsInChildren<Renderer>(true)), r => Assert.True(r.forceRenderingOff));
    Assert.Equal(0f, HUDManager.Instance.Inventory.canvasGroup.alpha);
    Assert.False(ShipBuildModeManager.Instance.InBuildMode);
    Assert.Contains("drawer=0 points=0 interactable=False tip=\"\" tooltip=\"Brush: 3.0 px", s.Print());
  }

  [Fact]
  public void BusyBoardShowsInUseAndFarPlayerIsRefused()
  {
    using var s = new Session().Start();
    // Remote 2 is refused, so the drawer stays none. Remote 1 then takes the board, and the local
    // player's look and use only show the in-use tip.
    s.Run("remote 2 use");
    Assert.StartsWith("drawer=none", s.Print());
    s.Run("remote 1 use", "look", "use");
    Assert.Contains("drawer=1 points=0 interactable=False tip=\"Currently in use<voffset=-5>~\"", s.Print());
  }

  [Fact]
  public void DrawingSendsRateAndDistanceLimitedPointsAndPaintsThem()
  {
    using var s = new Session().Start();
    var marker = Example.CommandRunner.Field<AudioSource>(s.Board, "markerAudioSource");
    // The press at x 600 makes one point. The 1 px move after four frames adds nothing, so the
    // count stays 1.
    s.Run("use", "move 600 360", "down", "frames 4", "move 601 360");
    Assert.Equal(1, s.Points);
    Assert.True(marker.isPlaying);
    // The 20 px steps are far enough apart to add one more point, and releasing adds the third.
    s.Run("move 620 360", "move 640 360");
    Assert.Equal(2, s.Points);
    s.Run("up");
    Assert.Equal(3, s.Points);
    Assert.False(marker.isPlaying);
    // Screen x 640 is the middle of the view, so the last point's X must be within 60 of half of
    // 65535.
    Assert.Equal(32767, s.LastPoint.X, 60f);
    // The release point does not start a stroke, and its radius of 30 tenths is the configured 3.0
    // px brush.
    Assert.True(s.LastPoint.StartsStroke == false && s.LastPoint.RadiusTenths == 30);
    Assert.Equal(new Color32(0, 0, 0, 255), s.PixelAt(s.LastPoint));
    // A texel away from the stroke row stays white.
    Assert.Equal(new Color32(255, 255, 255, 255), s.ExportedPixel(512, 400));
  }

  [Fact]
  public void EraserClearsThePaint()
  {
    using var s = new Session().Start();
    s.Run("use");
    s.Stroke(600, 680);
    s.Run("click toolButton");
    // The eraser stroke starts and ends at x 640, inside the black stroke from 600 to 680.
    s.Stroke(640, 640);
    Assert.True(s.LastPoint.Erases);
    Assert.Equal(new Color32(255, 255, 255, 255), s.PixelAt(s.LastPoint));
    // The board X is scaled to a column of the 1024-wide texture and moved 20 texels right, where
    // the brush paint is still black.
    Assert.Equal(new Color32(0, 0, 0, 255), s.ExportedPixel(s.LastPoint.X * 1024 / 65535 + 20, 256));
  }

  [Fact]
  public void WheelAndKeysChangeBrushSizeAndStep()
  {
    using var s = new Session().Start();
    // One wheel step at the starting step of 0.1 takes the brush from 3.0 to 3.1.
    s.Run("use", "move 640 360", "scroll 1");
    Assert.Contains("Brush: 3.1 px    [Wheel] Resize by 0.1 px", s.Print());
    // The equals key raises the step to 0.2, and the wheel then adds 0.2 to reach 3.3. The numpad
    // plus and minus keys cancel out, so the step ends at 0.2.
    s.Run("key equals", "scroll 1", "key numpadPlus", "key minus");
    Assert.Contains("Brush: 3.3 px    [Wheel] Resize by 0.2 px", s.Print());
  }

  [Fact]
  public void ColourPopupSetsTheBrushColour()
  {
    using var s = new Session().Start();
    s.Run("use", "click colourButton", "click colourHexInput", "type #00ff00");
    Assert.Contains("colour=#00FF00 popup=colourPopup", s.Print());
    s.Run("click brightnessSlider");
    // Clicking the brightness slider takes the green channel from 0xFF to 0x80.
    Assert.Contains("colour=#008000", s.Print());
    s.Run("click colourWheel", "click closeColourButton");
    Assert.Contains("colour=#808080 popup=none", s.Print());
  }

  [Fact]
  public void ColourPickerSamplesTheBoard()
  {
    using var s = new Session().Start();
    s.Run("use", "click colourButton", "click colourHexInput", "type FF0000", "click closeColourButton");
    s.Stroke(620, 660);
    // The brush is switched to green before picking, so the picker must restore red from the
    // middle of the red stroke.
    s.Run("click colourButton", "click colourHexInput", "type 00FF00", "click closeColourButton", "click colourPickerButton", "move 640 360", "down", "up");
    Assert.Contains("colour=#FF0000", s.Print());
    // Sampling adds no points, so only the red stroke's three remain.
    Assert.Equal(3, s.Points);
  }

  [Fact]
  public void UndoRemovesTheLastAction()
  {
    using var s = new Session().Start();
    s.Run("use");
    s.Stroke(600, 620);
    s.Stroke(660, 700);
    // Each Stroke adds three points, so two strokes make six.
    Assert.Equal(6, s.Points);
    s.Run("key ctrl+z");
    Assert.Equal(3, s.Points);
    // Ctrl+Z and the undo button each remove one stroke, first 660–700 and then 600–620.
    s.Run("click undoButton");
    Assert.Equal(0, s.Points);
  }

  [Fact]
  public void ClearNeedsConfirmation()
  {
    using var s = new Session().Start();
    s.Run("use");
    s.Stroke(600, 620);
    // Cancelling the clear keeps the stroke. Only the confirm button removes the points.
    s.Run("click clearButton", "click cancelClearButton");
    Assert.Equal(3, s.Points);
    s.Run("click clearButton", "click confirmClearButton");
    Assert.Equal(0, s.Points);
  }

  [Fact]
  public void ExportWritesAPngOrLogsTheFailure()
  {
    using var s = new Session().Start();
    s.Run("use", "click exportButton");
    var exports = Path.Combine(s.Folder, "BepInEx", "plugins", "lordavex-DrawableWhiteboard", "Exports");
    string file = Directory.GetFiles(exports).Single();
    // The HUD shows the full path of the single file written to Exports.
    Assert.Equal(file, GameObject.Find("exportPathText").GetComponent<TMPro.TextMeshProUGUI>().text);
    Assert.Contains("popup=exportPopup", s.Print());
    s.Run("click closeExportButton");
    Directory.Delete(exports, true);
    // A plain file now sits at the Exports path, so the next export fails and is logged.
    File.WriteAllText(exports, "not a folder");
    s.Run("click exportButton");
    Assert.Contains("[Error  :DrawableWhiteboard] Whiteboard export failed at", s.Output);
    // A failed export opens no popup.
    Assert.Contains("popup=none", s.Print());
  }

  [Theory]
  [InlineData("key escape")]
  [InlineData("die")]
  [InlineData("teleport")]
  public void LeavingRestoresThePlayerAndSendsToolsToTheHost(string leave)
  {
    using var s = new Session().Start();
    // Scroll 1 sets the brush to 3.1 px before leaving, so 31 tenths must reach the host's
    // lastSelectedBrushRadius on each of the three ways out.
    s.Run("use", "move 640 360", "scroll 1", leave);
    var player = GameWorld.Players[0];
    Assert.False(player.disableMoveInput || player.disableLookInput || player.disableInteract);
    Assert.Equal(1.5f, player.gameplayCamera.transform.localPosition.y, 3);
    Assert.True(player.localVisor.gameObject.activeSelf && player.thisPlayerModelArms.enabled);
    Assert.All(GameWorld.Players.SelectMany(p => p.GetComponentsInChildren<Renderer>(true)), r => Assert.False(r.forceRenderingOff));
    Assert.Equal(1f, HUDManager.Instance.Inventory.canvasGroup.alpha);
    Assert.Null(GameObject.Find("Drawable whiteboard HUD"));
    Assert.Equal(31, Example.CommandRunner.Field<NetworkVariable<byte>>(s.Board, "lastSelectedBrushRadius").Value);
    Assert.StartsWith("drawer=none points=0 interactable=True", s.Print());
  }

  [Fact]
  public void SaveAndResetWriteTheBoardThatTheNextSessionLoads()
  {
    using var s = new Session().Start();
    s.Run("save");
    // Saving an empty board writes no point key.
    Assert.DoesNotContain(Session.SaveKey.ToString(), File.ReadAllText(Path.Combine(s.Folder, "DawnSave.json")));
    s.Run("use");
    s.Stroke(600, 680);
    // Reset writes the drawn points, so the key appears in the file.
    s.Run("key escape", "reset");
    Assert.Contains(Session.SaveKey.ToString(), File.ReadAllText(Path.Combine(s.Folder, "DawnSave.json")));
    // Saving after the 3.1 px brush is sent to the host stores the tools as well.
    s.Run("use", "scroll 1", "key escape", "save");
    Assert.Contains("AAAAHx4B", File.ReadAllText(Path.Combine(s.Folder, "DawnSave.json")));
    // A second Start in the same folder builds a new runner that loads what was saved there.
    s.Start();
    Assert.Contains("Whiteboard loaded 3 points", s.Output);
    Assert.Equal(3, s.Points);
    s.Run("use");
    Assert.Contains("Brush: 3.1 px", s.Print());
    Assert.Equal(new Color32(0, 0, 0, 255), s.PixelAt(s.LastPoint));
    s.Stroke(600, 680);
    s.Run("save");
    // The new stroke joins the three loaded points, so six are reloaded.
    s.Start();
    Assert.Equal(6, s.Points);
  }

  [Fact]
  public void DrawingStopsAtTheBudgetAndTheHostRefusesMoreOnce()
  {
    using var s = new Session();
    s.Config("Drawable Whiteboard Options", "Point Budget", "Points2K");
    // The save is preloaded with 2047 points under a 2048-point budget, so the stroke can add only
    // its first point.
    Dawn.DawnLib.GetCurrentSave().Set(Session.SaveKey, Session.PointBytes(2047));
    s.Start().Run("use");
    s.Stroke(600, 680);
    Assert.Equal(2048, s.Points);
    var point = s.LastPoint;
    // The first argument after the RPC name is the sender id. Both sends repeat the last point
    // after the budget is full and are refused.
    NetworkManager.Singleton.DeliverRpc(s.Board, "SendPointRpc", 0, point, true);
    NetworkManager.Singleton.DeliverRpc(s.Board, "SendPointRpc", 0, point, false);
    Assert.Equal(2048, s.Points);
    // The budget message is logged once, even though the refusals repeat.
    Assert.Single(s.Output.Split('\n'), l => l.Contains("Whiteboard point budget is full"));
  }

  [Fact]
  public void GameInputIsBlockedWhileTheBoardIsOpen()
  {
    using var s = new Session().Start();
    s.Run("use", "game Jump_performed", "game QuickMenuManager.OpenQuickMenu");
    // The runner prints a [Game] line only when the game method runs, so a missing line means the
    // call was blocked.
    Assert.DoesNotContain("[Game] PlayerControllerB.Jump_performed", s.Output);
    Assert.DoesNotContain("[Game] QuickMenuManager.OpenQuickMenu", s.Output);
    s.Run("key escape", "game Jump_performed");
    // After Escape, the same command reaches the game again.
    Assert.Contains("[Game] PlayerControllerB.Jump_performed", s.Output);
  }

  [Fact]
  public void HandsFullShowsWhileHoldingAnItem()
  {
    using var s = new Session().Start();
    s.Run("hold", "look");
    Assert.Contains("tip=\"[Hands full]\"", s.Print());
    s.Run("drop", "look");
    // After dropping the item, looking shows the normal draw prompt.
    Assert.Contains("tip=\"Draw on whiteboard : [E]\"", s.Print());
  }

  [Fact]
  public void DrawerDisconnectingFreesTheBoard()
  {
    using var s = new Session().Start();
    s.Run("remote 1 use", "remote 2 leave");
    // Only the drawer leaving frees the board. Another player leaving does not.
    Assert.StartsWith("drawer=1", s.Print());
    s.Run("remote 1 leave");
    Assert.StartsWith("drawer=none points=0 interactable=True", s.Print());
  }

  [Fact]
  public void DebugLinesOnlyWhenEnabled()
  {
    using (var s = new Session().Start())
      Assert.DoesNotContain("[Debug", s.Output);
    using (var s = new Session())
    {
      s.Config("Internal", "Enable Debug Logging", "true");
      // Debug logging is enabled in config before Start, so the asset-assignment debug line is
      // written at load.
      s.Start();
      Assert.Contains("[Debug  :DrawableWhiteboard] Whiteboard assigned vanilla shower assets", s.Output);
    }
  }
}
