/*
 * Runs the whiteboard's on-screen toolbar and its colour, clear and export popups. Each button is
 * forwarded to the DrawableWhiteboard instance, and its tool and colour state is mirrored back
 * into icons, tooltip text and a cursor image that follows the mouse. Awake wires the listeners,
 * but Open must run before any button is used, because Open sets whiteboard, settings and
 * pointerData. The colour wheel, brightness slider and hex field all reach ChangeColour through
 * the wheel's ColourChanged event. Opening any popup hides the other two.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace DrawableWhiteboard.Behaviours;

public class WhiteboardHUD : MonoBehaviour {
  [Header("Toolbar")]
  [SerializeField]
  private Button colourButton = null!;
  [SerializeField]
  private Button colourPickerButton = null!;
  [SerializeField]
  private Image colourPickerIcon = null!;
  [SerializeField]
  private Image selectedColour = null!;
  [SerializeField]
  private Button toolButton = null!;
  [SerializeField]
  private Image toolButtonIcon = null!;
  [SerializeField]
  private Button clearButton = null!;
  [SerializeField]
  private Button undoButton = null!;
  [SerializeField]
  private Button exportButton = null!;

  [Header("Colour Popup")]
  [SerializeField]
  private GameObject colourPopup = null!;
  [SerializeField]
  private WhiteboardColourWheel colourWheel = null!;
  [SerializeField]
  private Slider brightnessSlider = null!;
  [SerializeField]
  private Image colourPreview = null!;
  [SerializeField]
  private TMP_InputField colourHexInput = null!;
  [SerializeField]
  private Button closeColourButton = null!;

  [Header("Clear Popup")]
  [SerializeField]
  private GameObject clearPopup = null!;
  [SerializeField]
  private Button confirmClearButton = null!;
  [SerializeField]
  private Button cancelClearButton = null!;

  [Header("Export Popup")]
  [SerializeField]
  private GameObject exportPopup = null!;
  [SerializeField]
  private TextMeshProUGUI exportPathText = null!;
  [SerializeField]
  private Button closeExportButton = null!;

  [Header("Cursor and Tips")]
  [SerializeField]
  private RectTransform cursorRect = null!;
  [SerializeField]
  private Image cursorImage = null!;
  [SerializeField]
  internal Image colourPickerCursorColour = null!;

  /// <summary>
  /// Reused by HasPointer so that no new list is allocated for each raycast.
  /// </summary>
  private readonly List<RaycastResult> pointerHits = new(8);

  private RectTransform hudRect = null!;
  private Canvas hudCanvas = null!;
  private DrawableWhiteboard whiteboard = null!;
  private WhiteboardHUDSettings settings = null!;
  private PointerEventData pointerData = null!;
  private TextMeshProUGUI tooltipText = null!;
  /// <summary>
  /// Read once in Open, so a changed setting only takes effect the next time Open runs.
  /// </summary>
  private bool simpleToolCursors;

  /// <summary>
  /// True while any popup is shown. The cursor then switches to popupCursor and the colour-picker
  /// swatch is hidden.
  /// </summary>
  public bool BlocksDrawing => colourPopup.activeSelf || clearPopup.activeSelf || exportPopup.activeSelf;

  private void Awake() {
    hudRect = (RectTransform)transform;
    hudCanvas = GetComponentInParent<Canvas>();

    colourButton.onClick.AddListener(OpenColourPopup);
    colourPickerButton.onClick.AddListener(SelectColourPicker);
    toolButton.onClick.AddListener(ToggleTool);
    clearButton.onClick.AddListener(OpenClearPopup);
    undoButton.onClick.AddListener(Undo);
    exportButton.onClick.AddListener(Export);
    closeColourButton.onClick.AddListener(CloseColourPopup);
    confirmClearButton.onClick.AddListener(ConfirmClear);
    cancelClearButton.onClick.AddListener(CloseClearPopup);
    closeExportButton.onClick.AddListener(CloseExportPopup);

    // Slider values go straight to the wheel, which clamps them to 0..1 and raises ColourChanged.
    brightnessSlider.onValueChanged.AddListener(colourWheel.ChangeBrightness);
    colourHexInput.onValidateInput += ValidateHexCharacter;
    colourHexInput.onValueChanged.AddListener(ChangeHexColour);
    colourHexInput.onEndEdit.AddListener(FinishHexEdit);
    // Every colour change, whether from the wheel, the slider or the hex field, ends in
    // ChangeColour.
    colourWheel.ColourChanged += ChangeColour;
  }

  /// <summary>
  /// Runs after Update so the cursor follows this frame's mouse position. For an overlay canvas the
  /// camera is left null, as ScreenPointToLocalPointInRectangle expects.
  /// </summary>
  private void LateUpdate() {
    // With no mouse device, the cursor stays where it was.
    if (Mouse.current == null)
      return;
    Camera? hudCamera = null;
    if (hudCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
      hudCamera = hudCanvas.worldCamera;
    if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
      hudRect, Mouse.current.position.ReadValue(), hudCamera, out Vector2 localPoint))
      cursorRect.anchoredPosition = localPoint;
  }

  public void Open(WhiteboardHUDSettings hudSettings) {
    whiteboard = DrawableWhiteboard.Instance!;
    settings = hudSettings;
    simpleToolCursors = ConfigManager.SimpleToolCursors.Value;
    pointerData = new PointerEventData(EventSystem.current);
    // Copies the font of the game's first control tip line onto every text, inactive ones
    // included, and finds the tooltip text by its object name.
    TMP_FontAsset gameFont = HUDManager.Instance.controlTipLines[0].font;
    foreach (TextMeshProUGUI text in GetComponentsInChildren<TextMeshProUGUI>(true)) {
      text.font = gameFont;
      text.fontSharedMaterial = gameFont.material;
      if (text.name == "TooltipText")
        tooltipText = text;
    }
    RefreshToolVisuals();
    // ChooseColour raises ColourChanged, which also fills the hex field and passes the colour to
    // ChooseBrushColour.
    colourWheel.ChooseColour(whiteboard.SelectedBrushColour);
    // SetValueWithoutNotify keeps the slider from calling ChangeBrightness and firing a second
    // colour change.
    brightnessSlider.SetValueWithoutNotify(colourWheel.Brightness);
  }

  /// <summary>
  /// Returns true when any UI raycast hit under the point belongs to this HUD's hierarchy, the HUD
  /// object itself included.
  /// </summary>
  public bool HasPointer(Vector2 screenPosition) {
    pointerData.position = screenPosition;
    pointerHits.Clear();
    EventSystem.current.RaycastAll(pointerData, pointerHits);
    foreach (RaycastResult result in pointerHits) {
      if (result.gameObject.transform.IsChildOf(transform))
        return true;
    }
    return false;
  }

  private void OpenColourPopup() {
    clearPopup.SetActive(false);
    exportPopup.SetActive(false);
    colourPopup.SetActive(true);
    colourWheel.ChooseColour(whiteboard.SelectedBrushColour);
    brightnessSlider.SetValueWithoutNotify(colourWheel.Brightness);
    RefreshCursorVisual();
  }

  private void CloseColourPopup() {
    colourPopup.SetActive(false);
    RefreshCursorVisual();
  }

  private void ToggleTool() {
    whiteboard.ToggleDrawingTool();
    RefreshToolVisuals();
    // Clears the UI selection so the clicked button does not keep focus.
    EventSystem.current.SetSelectedGameObject(null);
  }

  private void SelectColourPicker() {
    whiteboard.SelectColourPicker();
    RefreshToolVisuals();
    EventSystem.current.SetSelectedGameObject(null);
  }

  private void OpenClearPopup() {
    colourPopup.SetActive(false);
    exportPopup.SetActive(false);
    clearPopup.SetActive(true);
    RefreshCursorVisual();
  }

  private void ConfirmClear() {
    clearPopup.SetActive(false);
    RefreshCursorVisual();
    // The popup is closed before clearing, so the cursor shows the drawing tool again.
    whiteboard.ClearWhiteboard();
  }

  private void CloseClearPopup() {
    clearPopup.SetActive(false);
    RefreshCursorVisual();
  }

  private void Undo() {
    whiteboard.UndoWhiteboard();
    EventSystem.current.SetSelectedGameObject(null);
  }

  private void Export() {
    string? exportPath = whiteboard.ExportWhiteboard();
    // When ExportWhiteboard returns null, the popups are left as they are.
    if (exportPath != null) {
      colourPopup.SetActive(false);
      clearPopup.SetActive(false);
      exportPathText.text = exportPath;
      exportPopup.SetActive(true);
      RefreshCursorVisual();
    }
    EventSystem.current.SetSelectedGameObject(null);
  }

  private void CloseExportPopup() {
    exportPopup.SetActive(false);
    RefreshCursorVisual();
  }

  /// <summary>
  /// Accepts '#' only as the first character and only once, and accepts hex digits converted to
  /// upper case. Returning '\0' rejects any other character.
  /// </summary>
  private static char ValidateHexCharacter(string text, int characterIndex, char addedCharacter) {
    if (addedCharacter == '#' && characterIndex == 0 && !text.Contains('#'))
      return addedCharacter;
    if ((addedCharacter >= '0' && addedCharacter <= '9') ||
      (addedCharacter >= 'A' && addedCharacter <= 'F') ||
      (addedCharacter >= 'a' && addedCharacter <= 'f'))
      return char.ToUpperInvariant(addedCharacter);
    return '\0';
  }

  private void ChangeHexColour(string value) {
    string hexValue = value;
    if (!value.StartsWith("#"))
      hexValue = "#" + value;
    // Only complete six-digit colours are applied: "FF8000" becomes "#FF8000" and is parsed.
    // "#FFF" and other partial input are ignored until the entry is complete.
    if (hexValue.Length != 7 || !ColorUtility.TryParseHtmlString(hexValue, out Color colour))
      return;

    colourWheel.ChooseColour(colour);
    brightnessSlider.SetValueWithoutNotify(colourWheel.Brightness);
  }

  private void FinishHexEdit(string _) {
    // When editing ends, the field is rewritten from the brush colour, which discards partial
    // input.
    colourHexInput.SetTextWithoutNotify("#" + ColorUtility.ToHtmlStringRGB(whiteboard.SelectedBrushColour));
  }

  private void ChangeColour(Color colour) {
    colourPreview.color = colour;
    selectedColour.color = colour;
    colourPickerCursorColour.color = colour;
    // Set without notify so that ChangeHexColour is not triggered again.
    colourHexInput.SetTextWithoutNotify("#" + ColorUtility.ToHtmlStringRGB(colour));
    whiteboard.ChooseBrushColour(colour);
  }

  internal void ShowToolRadius(float radius) {
    string mode = whiteboard.EraserSelected ? "Eraser" : "Brush";
    // F1 shows one decimal place: radius 3.5 and step 0.1 read "Brush: 3.5 px … Resize by 0.1 px".
    tooltipText.text =
      $"{mode}: {radius:F1} px    [Wheel] Resize by {whiteboard.SelectedRadiusStep:F1} px    [-/+] Change step    [Ctrl+Z] Undo    [Esc] Exit";
  }

  internal void RefreshToolVisuals() {
    colourPickerIcon.sprite = settings.colourPickerIcon;
    selectedColour.color = whiteboard.SelectedBrushColour;
    colourPickerCursorColour.color = whiteboard.SelectedBrushColour;
    // The icon shows the tool the button switches to, so the brush icon appears while the eraser
    // is active.
    toolButtonIcon.sprite = whiteboard.EraserSelected ? settings.brushIcon : settings.eraserIcon;
    if (whiteboard.ColourPickerSelected)
      tooltipText.text = "Colour picker    [Click] Pick colour    [Ctrl+Z] Undo    [Esc] Exit";
    else
      ShowToolRadius(whiteboard.SelectedToolRadius);
    RefreshCursorVisual();
  }

  private void RefreshCursorVisual() {
    // Checked in priority order: an open popup first, then the colour picker, then the
    // simple-cursor setting, which overrides both the eraser and brush cursors.
    colourPickerCursorColour.gameObject.SetActive(!BlocksDrawing && whiteboard.ColourPickerSelected);
    if (BlocksDrawing)
      cursorImage.sprite = settings.popupCursor;
    else if (whiteboard.ColourPickerSelected)
      cursorImage.sprite = settings.colourPickerCursor;
    else if (simpleToolCursors)
      cursorImage.sprite = settings.simpleCursor;
    else if (whiteboard.EraserSelected)
      cursorImage.sprite = settings.eraserCursor;
    else
      cursorImage.sprite = settings.brushCursor;
  }
}
