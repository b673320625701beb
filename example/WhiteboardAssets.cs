// Stand-in for the plug-in's asset bundle (engine assets are not written): the whiteboard prefab,
// a parent with its PlaceableShipObject and AudioSource holding the board (DrawableWhiteboard,
// NetworkObject, InteractTrigger, camera point facing the board, BoxCollider tagged DoNotSet on
// layer 11, decal, two-pass brush material, HUD settings) and the WhiteboardHUD prefab laid out on
// the 1280x720 screen, its objects named after the fields that hold them. Sprites are blank.
using System.Reflection;
using DrawableWhiteboard.Behaviours;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using Whiteboard = DrawableWhiteboard.Behaviours.DrawableWhiteboard;

namespace Example;

internal static class WhiteboardAssets
{
  /// <summary>
  /// Sets a serialized field, as loading the bundle does.
  /// </summary>
  internal static void Set(object target, string field, object value)
  {
    // Walks from the runtime type up through its base types with DeclaredOnly, because a private
    // field of a base class is found only on the class that declares it. The first match is set,
    // and a name that no type declares is passed over without error.
    for (var type = target.GetType(); type != null; type = type.BaseType)
      if (type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is FieldInfo info)
      {
        info.SetValue(target, value);
        return;
      }
  }

  /// <summary>
  /// Places the whiteboard at the ship's spot, activates it and spawns it on the host.
  /// </summary>
  internal static Whiteboard Spawn()
  {
    // Kept inactive so the HUD prefab built under it stays dormant, as a prefab does, instead of
    // running its components now.
    var bundle = new GameObject("AssetBundle");
    bundle.SetActive(false);
    var settings = ScriptableObject.CreateInstance<WhiteboardHUDSettings>();
    settings.hudPrefab = BuildHUD(bundle.transform);
    (settings.brushIcon, settings.eraserIcon, settings.colourPickerIcon) = (Blank("BrushIcon"), Blank("EraserIcon"), Blank("ColourPickerIcon"));
    (settings.brushCursor, settings.eraserCursor, settings.colourPickerCursor) = (Blank("BrushCursor"), Blank("EraserCursor"), Blank("ColourPickerCursor"));
    (settings.popupCursor, settings.simpleCursor) = (Blank("PopupCursor"), Blank("SimpleCursor"));

    var root = new GameObject("Whiteboard");
    // The root stays inactive while components are added and fields are set, so the board's Awake
    // and OnEnable run only at SetActive(true), with every field already in place. Spawning
    // follows activation.
    root.SetActive(false);
    root.AddComponent<PlaceableShipObject>();
    root.AddComponent<AudioSource>();
    var boardObject = new GameObject("WhiteboardBoard") { tag = "DoNotSet", layer = 11 };
    boardObject.transform.SetParent(root.transform, false);
    // The board's local x and z span the drawing surface, its local y faces the player.
    boardObject.transform.SetPositionAndRotation(GameWorld.WhiteboardSpot, Quaternion.Euler(-90f, 0f, 0f));
    var board = boardObject.AddComponent<Whiteboard>();
    boardObject.AddComponent<NetworkObject>();
    var trigger = boardObject.AddComponent<InteractTrigger>();
    trigger.hoverTip = "Draw on whiteboard : [E]";
    var collider = boardObject.AddComponent<BoxCollider>();
    // The collider is 2 wide along local x, 1 high along local z, and 0.02 thick along the facing
    // axis.
    collider.size = new Vector3(2f, 0.02f, 1f);
    var decal = boardObject.AddComponent<DecalProjector>();
    decal.material = new Material("Whiteboard decal", 1);
    var marker = boardObject.AddComponent<AudioSource>();
    marker.clip = new AudioClip("Marker", 44100);
    var cameraPoint = new GameObject("CameraPosition").transform;
    cameraPoint.SetParent(boardObject.transform, false);
    // The world pose is set after parenting, so the point sits 1.5 units toward -z from the board,
    // with identity rotation, looking along +z at it.
    cameraPoint.SetPositionAndRotation(GameWorld.WhiteboardSpot + new Vector3(0f, 0f, -1.5f), Quaternion.identity);
    Set(board, "interactTrigger", trigger);
    Set(board, "cameraPosition", cameraPoint);
    Set(board, "drawingCollider", collider);
    Set(board, "drawingDecal", decal);
    Set(board, "brushMaterial", new Material("Whiteboard brush", 2));
    Set(board, "HUDSettings", settings);
    Set(board, "markerAudioSource", marker);
    root.SetActive(true);
    boardObject.GetComponent<NetworkObject>().Spawn();
    return board;
  }

  private static Sprite Blank(string name) => new() { name = name };

  /// <summary>
  /// Passes the component's transform as the parent. raycastTarget is false for icons, previews,
  /// markers and text, and true for popups and for the images that carry buttons, the slider, the
  /// wheel and the input field.
  /// </summary>
  private static T UI<T>(string name, Component parent, float x, float y, float w, float h, bool raycastTarget = true) where T : Component =>
    GameWorld.UIObject<T>(name, parent.transform, x, y, w, h, raycastTarget);

  /// <summary>
  /// The Image goes on first and the Button is added to the same object; the size defaults to 80 by
  /// 30.
  /// </summary>
  private static Button Button(string name, Component parent, float x, float y, float w = 80f, float h = 30f)
  {
    var image = UI<Image>(name, parent, x, y, w, h);
    return image.gameObject.AddComponent<Button>();
  }

  private static Image Popup(string name, Component parent, float h)
  {
    // Popups start inactive at x 520, so print reports popup=none and click cannot find their
    // buttons until the plug-in opens one.
    var popup = UI<Image>(name, parent, 520f, 0f, 220f, h);
    popup.gameObject.SetActive(false);
    return popup;
  }

  private static WhiteboardHUD BuildHUD(Transform bundle)
  {
    var rect = GameWorld.UIObject<RectTransform>("WhiteboardHUD", bundle, 0f, 0f, GameWorld.ScreenWidth, GameWorld.ScreenHeight);
    var hud = rect.gameObject.AddComponent<WhiteboardHUD>();
    // The toolbar is one row of six 60-by-60 buttons at y 320, spaced 80 apart from x -200 to 200:
    // colour, colour picker, tool, clear, undo, export.
    var colourButton = Button("colourButton", rect, -200f, 320f, 60f, 60f);
    var colourPickerButton = Button("colourPickerButton", rect, -120f, 320f, 60f, 60f);
    var toolButton = Button("toolButton", rect, -40f, 320f, 60f, 60f);
    // Each object's name matches the field it fills, so a command such as "click undoButton"
    // reaches the same button the HUD holds.
    Set(hud, "colourButton", colourButton);
    Set(hud, "selectedColour", UI<Image>("selectedColour", colourButton, 0f, 0f, 40f, 40f, false));
    Set(hud, "colourPickerButton", colourPickerButton);
    Set(hud, "colourPickerIcon", UI<Image>("colourPickerIcon", colourPickerButton, 0f, 0f, 40f, 40f, false));
    Set(hud, "toolButton", toolButton);
    Set(hud, "toolButtonIcon", UI<Image>("toolButtonIcon", toolButton, 0f, 0f, 40f, 40f, false));
    Set(hud, "clearButton", Button("clearButton", rect, 40f, 320f, 60f, 60f));
    Set(hud, "undoButton", Button("undoButton", rect, 120f, 320f, 60f, 60f));
    Set(hud, "exportButton", Button("exportButton", rect, 200f, 320f, 60f, 60f));

    var colourPopup = Popup("colourPopup", rect, 600f);
    var wheelImage = UI<Image>("colourWheel", colourPopup, 0f, 150f, 160f, 160f);
    // The wheel's rect and selection marker are set on the wheel component itself, not on the HUD.
    var wheel = wheelImage.gameObject.AddComponent<WhiteboardColourWheel>();
    Set(wheel, "wheelRect", wheelImage.rectTransform);
    Set(wheel, "selectionMarker", UI<Image>("selectionMarker", wheelImage, 0f, 0f, 10f, 10f, false).rectTransform);
    Set(hud, "colourPopup", colourPopup.gameObject);
    Set(hud, "colourWheel", wheel);
    Set(hud, "brightnessSlider", UI<Image>("brightnessSlider", colourPopup, 0f, 40f, 160f, 20f).gameObject.AddComponent<Slider>());
    Set(hud, "colourPreview", UI<Image>("colourPreview", colourPopup, -60f, -20f, 40f, 40f, false));
    Set(hud, "colourHexInput", UI<Image>("colourHexInput", colourPopup, 20f, -20f, 120f, 30f).gameObject.AddComponent<TMP_InputField>());
    Set(hud, "closeColourButton", Button("closeColourButton", colourPopup, 0f, -250f));

    var clearPopup = Popup("clearPopup", rect, 200f);
    Set(hud, "clearPopup", clearPopup.gameObject);
    Set(hud, "confirmClearButton", Button("confirmClearButton", clearPopup, -50f, -50f));
    Set(hud, "cancelClearButton", Button("cancelClearButton", clearPopup, 50f, -50f));

    var exportPopup = Popup("exportPopup", rect, 200f);
    Set(hud, "exportPopup", exportPopup.gameObject);
    Set(hud, "exportPathText", UI<TextMeshProUGUI>("exportPathText", exportPopup, 0f, 30f, 200f, 60f, false));
    Set(hud, "closeExportButton", Button("closeExportButton", exportPopup, 0f, -60f));

    // One image serves as both cursorRect and cursorImage. The picker colour swatch is its child,
    // offset by (10, -10).
    var cursor = UI<Image>("cursorRect", rect, 0f, 0f, 32f, 32f, false);
    Set(hud, "cursorRect", cursor.rectTransform);
    Set(hud, "cursorImage", cursor);
    Set(hud, "colourPickerCursorColour", UI<Image>("colourPickerCursorColour", cursor, 10f, -10f, 12f, 12f, false));
    // No field holds this object; print finds it by the name TooltipText.
    UI<TextMeshProUGUI>("TooltipText", rect, 0f, -320f, 1000f, 30f, false);
    return hud;
  }
}
