/*
 * Editor asset, created from the Drawable Whiteboard menu, that holds the HUD prefab, the toolbar
 * icons and cursor sprites WhiteboardHUD switches between, and the brush radius limits and step.
 */
using UnityEngine;

namespace DrawableWhiteboard.Behaviours;

[CreateAssetMenu(menuName = "Drawable Whiteboard/HUD Settings", fileName = "WhiteboardHUDSettings")]
public class WhiteboardHUDSettings : ScriptableObject {
  [Header("HUD")]
  [SerializeField]
  internal WhiteboardHUD hudPrefab = null!;
  [SerializeField]
  internal Sprite brushIcon = null!;
  [SerializeField]
  internal Sprite eraserIcon = null!;
  [SerializeField]
  internal Sprite colourPickerIcon = null!;

  [Header("Cursors")]
  [SerializeField]
  internal Sprite brushCursor = null!;
  [SerializeField]
  internal Sprite eraserCursor = null!;
  [SerializeField]
  internal Sprite colourPickerCursor = null!;
  [SerializeField]
  internal Sprite popupCursor = null!;
  [SerializeField]
  internal Sprite simpleCursor = null!;

  [Header("Brush Size")]
  [SerializeField]
  internal float minimumBrushRadius = 1f;
  [SerializeField]
  internal float maximumBrushRadius = 20f;
  [SerializeField]
  internal float brushRadiusStep = 0.1f;
}
