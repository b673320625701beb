// The host's part: starts the plug-in as BepInEx does, builds the ship and spawns the board, then
// runs one command a line, one frame each, for the example and the tests alike.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DrawableWhiteboard;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Whiteboard = DrawableWhiteboard.Behaviours.DrawableWhiteboard;

namespace Example;

/// <summary>
/// Drives one game session from text commands. Each handled command ends with one engine frame, so
/// the plug-in sees its input on that frame. The exceptions are scroll, which runs its own frame,
/// and print, which runs none.
/// </summary>
public class CommandRunner
{
  internal Whiteboard Board { get; }
  private static PlayerControllerB Player => GameNetworkManager.Instance.localPlayerController;

  /// <summary>
  /// A new game session in the working directory, the game folder.
  /// </summary>
  public CommandRunner(bool withShower = true)
  {
    EngineLoop.Reset();
    // UnpatchAll with no id removes every Harmony patch in the process, so a runner made after
    // another does not stack the new plug-in's patches on the old ones.
    new Harmony("Example").UnpatchAll();
    new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    GameWorld.Build(withShower);
    Board = WhiteboardAssets.Spawn();
  }

  /// <summary>
  /// Reads a non-public instance field by reflection. A private field declared on a base class is
  /// not found, and a missing name ends in a NullReferenceException, which Run reports as an error
  /// line.
  /// </summary>
  internal static T Field<T>(object target, string name) =>
    (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

  internal int PointCount => Field<NetworkList<DrawableWhiteboard.Behaviours.WhiteboardPoint>>(Board, "points").Count;

  /// <summary>
  /// Lines are trimmed first; blank lines and lines starting with '#' are skipped as comments.
  /// </summary>
  public void RunAll(TextReader input)
  {
    for (string line; (line = input.ReadLine()) != null;)
      if (line.Trim() is { Length: > 0 } command && !command.StartsWith('#')) Run(command);
  }

  public void Run(string command)
  {
    var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var mouse = Mouse.current;
    // Only ArgumentException, FormatException, IndexOutOfRangeException and NullReferenceException
    // become an error line; any other exception ends the whole run.
    try
    {
      // An empty command leaves words empty, so words[0] throws IndexOutOfRangeException and is
      // reported like any bad command.
      switch (words[0])
      {
        case "look":
          Player.SetHoverTipAndCurrentInteractTrigger();
          break;
        case "use":
          Player.SetHoverTipAndCurrentInteractTrigger();
          Player.Interact_performed();
          break;
        case "hold" or "drop":
          Player.isHoldingObject = words[0] == "hold";
          break;
        case "move":
          mouse.position.SetValue(new Vector2(float.Parse(words[1]), float.Parse(words[2])));
          break;
        case "down" or "up":
          mouse.leftButton.SetPressed(words[0] == "down");
          break;
        case "scroll":
          // The scroll value lasts exactly one frame and is then set back to zero, which is why
          // the return skips the frame that every other command runs.
          mouse.scroll.SetValue(new Vector2(0f, float.Parse(words[1])));
          EngineLoop.Frame();
          mouse.scroll.SetValue(Vector2.zero);
          return;
        case "key":
          // Each '+'-joined name gets "Key" appended and is read as a field of the current
          // keyboard, so "key leftCtrl+z" presses leftCtrlKey and zKey together. An unknown name
          // gives a null field and a NullReferenceException.
          var keys = words[1].Split('+').Select(k => (ButtonControl)typeof(Keyboard).GetField(k + "Key").GetValue(Keyboard.current)).ToArray();
          Tap(keys);
          break;
        case "frames":
          // Starts at 1 because the frame after the switch makes the last one: "frames 3" runs two
          // here plus one, and "frames 0" or "frames 1" still runs one.
          for (int i = 1; i < int.Parse(words[1]); i++) EngineLoop.Frame();
          break;
        case "click":
          // GameObject.Find sees only active objects, so the buttons of a closed popup cannot be
          // clicked. The mouse moves to the object's position before the tap.
          var target = GameObject.Find(words[1]) ?? throw new ArgumentException($"no active object '{words[1]}'");
          mouse.position.SetValue(target.transform.position);
          Tap(mouse.leftButton);
          break;
        case "type":
          // Takes the raw text after "type " rather than the split words, so inner spaces are
          // kept.
          Keyboard.current.Type(command[5..].Trim());
          break;
        case "game":
          Game(words[1]);
          break;
        case "die":
          Player.isPlayerDead = true;
          break;
        case "teleport":
          Player.TeleportPlayer(new Vector3(0f, 0f, -10f));
          break;
        case "remote":
          Remote(ulong.Parse(words[1]), words[2]);
          break;
        case "save":
          GameNetworkManager.Instance.SaveGame();
          break;
        case "reset":
          GameNetworkManager.Instance.ResetSavedGameValues();
          break;
        case "print":
          Console.WriteLine(Describe());
          return;
        default:
          throw new ArgumentException($"unknown command '{words[0]}'");
      }
      EngineLoop.Frame();
    }
    catch (Exception e) when (e is ArgumentException or FormatException or IndexOutOfRangeException or NullReferenceException)
    {
      Console.WriteLine($"error: {command}: {e.Message}");
    }
  }

  /// <summary>
  /// Presses the buttons for one frame; the release frame follows the command.
  /// </summary>
  private static void Tap(params ButtonControl[] buttons)
  {
    foreach (var button in buttons) button.SetPressed(true);
    EngineLoop.Frame();
    foreach (var button in buttons) button.SetPressed(false);
  }

  /// <summary>
  /// Calls one of the game's input handlers, named alone or as Type.Method.
  /// </summary>
  private static void Game(string handler)
  {
    // The array is built before the name is looked up, so a missing QuickMenuManager object makes
    // every game command fail with a NullReferenceException.
    object[] targets = [Player, HUDManager.Instance, GameObject.Find("QuickMenuManager").GetComponent<QuickMenuManager>(), ShipBuildModeManager.Instance];
    var parts = handler.Split('.');
    // The first target in array order with a public parameterless method of that name wins:
    // "OpenMenu_performed" alone reaches the player, while "HUDManager.OpenMenu_performed" reaches
    // the HUD manager.
    var target = targets.FirstOrDefault(t => (parts.Length == 1 || t.GetType().Name == parts[0]) && t.GetType().GetMethod(parts[^1], Type.EmptyTypes) != null)
      ?? throw new ArgumentException($"no game handler '{handler}'");
    target.GetType().GetMethod(parts[^1], Type.EmptyTypes).Invoke(target, null);
  }

  /// <summary>
  /// Client id's request, release (its tools as they were) or disconnect reaching the host.
  /// </summary>
  private void Remote(ulong clientId, string action)
  {
    var network = NetworkManager.Singleton;
    if (action == "use") network.DeliverRpc(Board, "RequestBoardRpc", clientId);
    else if (action == "exit")
      network.DeliverRpc(Board, "ReleaseBoardRpc", clientId, Field<NetworkVariable<uint>>(Board, "lastSelectedColour").Value,
        Field<NetworkVariable<byte>>(Board, "lastSelectedBrushRadius").Value, Field<NetworkVariable<byte>>(Board, "lastSelectedEraserRadius").Value,
        Field<NetworkVariable<byte>>(Board, "lastSelectedRadiusStep").Value);
    else if (action == "leave") network.DisconnectClient(clientId);
    else throw new ArgumentException($"unknown remote action '{action}'");
  }

  private string Describe()
  {
    // A drawerClientId of ulong.MaxValue prints as none. The popup shown is the first of the three
    // that is active, and the tooltip is empty when TooltipText is not active.
    ulong drawer = Field<NetworkVariable<ulong>>(Board, "drawerClientId").Value;
    string popup = new[] { "colourPopup", "clearPopup", "exportPopup" }.FirstOrDefault(p => GameObject.Find(p) != null) ?? "none";
    string tooltip = GameObject.Find("TooltipText")?.GetComponent<TextMeshProUGUI>().text ?? "";
    return $"drawer={(drawer == ulong.MaxValue ? "none" : drawer)} points={PointCount} interactable={Board.interactTrigger.interactable} " +
      $"tip=\"{Player.cursorTip.text}\" tooltip=\"{tooltip}\" colour=#{ColorUtility.ToHtmlStringRGB(Board.SelectedBrushColour)} popup={popup}";
  }
}
