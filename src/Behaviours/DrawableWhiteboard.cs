/*
 * Runs a shared whiteboard on which the server lets one client at a time draw, and every client
 * renders the same strokes. A replicated point list carries the drawing, and the drawer's client
 * is held in a server-written network variable. The drawer's Update samples the mouse, raycasts
 * onto the board collider and draws each point locally before sending it. Requests to take,
 * release, clear or undo the board go to the server, which checks that the sender is the current
 * drawer. Only the server reads and writes the save, and only after a change has marked it dirty.
 */
using Dawn;
using GameNetcodeStuff;
using HatLib.Tools;
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

namespace DrawableWhiteboard.Behaviours;

public class DrawableWhiteboard : NetworkBehaviour
{
  #region Variables & Constants
  /// <summary>
  /// RayDistance (10) is also the factor that turns radii into tenths for byte storage. PointRate
  /// of 30 gives at least about 0.033 s between sent points.
  /// </summary>
  private const float
    PointRate = 30f, // samples per second
    MinimumPointPixels = 3f,
    MinimumRadiusStep = 0.1f,
    RayDistance = 10f;

  private const int
    LegacyToolSaveSize = 5, // 3 bytes colour, brush and eraser sizes, no radius step
    ToolSaveSize = 6; // 3 bytes colour, 3 brush sizes

  /// <summary>
  /// Sentinel meaning nobody holds the board; ulong.MaxValue is never a real client id here.
  /// </summary>
  private const ulong NoDrawer = ulong.MaxValue;
  [Header("Whiteboard")]
  [SerializeField] internal InteractTrigger interactTrigger;
  [SerializeField] private Transform cameraPosition;
  [SerializeField] private BoxCollider drawingCollider;
  [SerializeField] private DecalProjector drawingDecal;
  [SerializeField] private Material brushMaterial;
  [SerializeField] private WhiteboardHUDSettings HUDSettings;
  [Header("Audio")]
  [SerializeField] private AudioSource markerAudioSource;
  [Header("Drawing")]
  [SerializeField] private int textureWidth = 1024;
  [SerializeField] private int textureHeight = 512;
  /// <summary>
  /// Only the server writes this value, and every client reacts to it in DrawerChanged.
  /// </summary>
  private NetworkVariable<ulong> drawerClientId;
  /// <summary>
  /// Colour packed as 0xRRGGBB; the three radius fields hold tenths, so 25 means 2.5.
  /// </summary>
  private NetworkVariable<uint> lastSelectedColour;
  private NetworkVariable<byte> lastSelectedBrushRadius;
  private NetworkVariable<byte> lastSelectedEraserRadius;
  private NetworkVariable<byte> lastSelectedRadiusStep;
  private NetworkList<WhiteboardPoint> points;
  /// <summary>
  /// Server-side indices into points where each undoable action begins; UndoRpc trims points back
  /// to the last one.
  /// </summary>
  private List<int> undoStarts;
  private static readonly NamespacedKey SaveKey = NamespacedKey.From("drawablewhiteboard", "drawable_whiteboard"), ToolSaveKey = NamespacedKey.From("drawablewhiteboard", "drawable_whiteboard_tools");
  private AudioSource whiteboardAudio;
  private InputAction exitAction;
  private RaycastHit[] drawingHits;
  private WhiteboardDrawingSurface drawingSurface;
  private WhiteboardPlayerSession playerSession;
  private WhiteboardPoint lastMousePoint;
  internal static DrawableWhiteboard Instance = null;
  internal static bool IsOpen => Instance != null && Instance.playerSession != null;
  internal Color SelectedBrushColour;
  private int pointBudget;
  private float selectedBrushRadius, selectedEraserRadius;
  internal float SelectedRadiusStep;
  internal float SelectedToolRadius => EraserSelected ? selectedEraserRadius : selectedBrushRadius;
  /// <summary>
  /// prefabReady stays false when Awake bails out, so the spawn, despawn and Update paths all skip
  /// a misconfigured board.
  /// </summary>
  private bool prefabReady, newStroke = true, newAction, hasMousePoint, saveDirty, pointLimitLogged;
  internal bool EraserSelected, ColourPickerSelected;
  /// <summary>
  /// awaitingPickerRelease swallows the click that picked a colour until the button goes up, so
  /// that click does not also draw.
  /// </summary>
  private bool awaitingPickerRelease, autoSaveRegistered;
  private float nextPointTime;
  #endregion
  #region Others
  private void Awake()
  {
    // Config checks come first, so a bad config disables the component before any listener or save
    // hook is added.
    var budget = ConfigManager.PointBudget.Value;
    drawerClientId = new(NoDrawer, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    pointBudget = (int)budget;
    points = new();
    undoStarts = [];
    var shower = transform.parent.GetComponentInChildren<PlaceableShipObject>(true);
    whiteboardAudio = shower.GetComponent<AudioSource>();
    drawingHits = new RaycastHit[8];
    var colourText = ConfigManager.StartingColour.Value.Trim().TrimStart('#');
    Color startingColour = default;
    // Colour must be exactly six hex digits once '#' is trimmed, e.g. "#FF8800" becomes "FF8800".
    // The radius step must be between 0.1 and the maximum brush radius.
    bool invalidStartingColour = colourText.Length != 6 || !ColorUtility.TryParseHtmlString("#" + colourText, out startingColour),
      invalidBrushSettings = ConfigManager.StartingBrushSize.Value < HUDSettings.minimumBrushRadius || ConfigManager.StartingBrushSize.Value > HUDSettings.maximumBrushRadius ||
        HUDSettings.brushRadiusStep < MinimumRadiusStep || HUDSettings.brushRadiusStep > HUDSettings.maximumBrushRadius;
    bool invalidBudget = budget is not (WhiteboardPointBudget.Points2K or WhiteboardPointBudget.Points4K or
      WhiteboardPointBudget.Points8K or WhiteboardPointBudget.Points16K or WhiteboardPointBudget.Points32K or
      WhiteboardPointBudget.Points48K);
    if (invalidStartingColour || invalidBudget || invalidBrushSettings)
    {
      Log.Error("Whiteboard config settings are invalid");
      enabled = false;
      return;
    }
    exitAction = InputSystem.actions.FindAction("OpenMenu", true);
    var startingColour32 = (Color32)startingColour;
    // Radius in tenths: a size of 2.5 gives 25, and a step of 0.5 gives 5.
    byte startingBrushRadiusTenths = (byte)Mathf.RoundToInt(ConfigManager.StartingBrushSize.Value * RayDistance),
      startingRadiusStepTenths = (byte)Mathf.RoundToInt(HUDSettings.brushRadiusStep * RayDistance);
    // Packs RGB into 24 bits: r=255, g=128, b=0 gives 0xFF8000, the same layout that
    // StartUsingBoard and the save decode.
    uint startingColourRgb = (uint)startingColour32.r << 16 | (uint)startingColour32.g << 8 | startingColour32.b;
    lastSelectedColour = new NetworkVariable<uint>(startingColourRgb);
    lastSelectedBrushRadius = new NetworkVariable<byte>(startingBrushRadiusTenths);
    lastSelectedEraserRadius = new NetworkVariable<byte>(startingBrushRadiusTenths);
    lastSelectedRadiusStep = new NetworkVariable<byte>(startingRadiusStepTenths);
    SelectedBrushColour = startingColour;
    selectedBrushRadius = ConfigManager.StartingBrushSize.Value;
    selectedEraserRadius = ConfigManager.StartingBrushSize.Value;
    SelectedRadiusStep = HUDSettings.brushRadiusStep;
    drawingSurface = new WhiteboardDrawingSurface(drawingDecal, brushMaterial, textureWidth, textureHeight);
    if (!drawingSurface.Configure())
    {
      enabled = false;
      return;
    }
    interactTrigger.disabledHoverTip = "Currently in use<voffset=-5>~";
    interactTrigger.onInteract.AddListener(UseWhiteboard);
    DawnSaveEvents.OnCollectData += WriteBoardSave;
    autoSaveRegistered = true;
    Instance = this;
    // Copying the vanilla assets waits until the unlockables registry is frozen, because the
    // shower prefab can only be resolved then.
    DawnFindResource.OnFreeze(LethalContent.Unlockables, AssignLoadedAssets);
    prefabReady = true;
  }

  public override void OnNetworkSpawn()
  {
    base.OnNetworkSpawn();
    if (!prefabReady) return;
    drawerClientId.OnValueChanged += DrawerChanged;
    if (IsServer)
    {
      // Loading on the server fills the replicated list, which then reaches the clients.
      ReadBoardSave();
      NetworkManager.OnClientDisconnectCallback += PlayerLeft;
    }
    interactTrigger.interactable = drawerClientId.Value == NoDrawer;
    // Rebuilds the texture from whatever points are already replicated, so a late joiner sees the
    // existing drawing.
    drawingSurface.Restart(points);
    // If this client already holds the board when it spawns, its drawing session opens at once.
    if (drawerClientId.Value == NetworkManager.LocalClientId) StartUsingBoard();
  }

  private void AssignLoadedAssets()
  {
    if (!DawnFindResource.Resolve(LethalContent.Unlockables, NamespacedKey<DawnUnlockableItemInfo>.Vanilla("shower"), x => x.UnlockableItem.prefabObject, "Shower prefab", out var shower))
    {
      Log.Error("Whiteboard could not find the vanilla shower prefab");
      enabled = false;
      return;
    }
    // The hover icon and mixer group are borrowed from the vanilla shower so the board matches the
    // game's own audio routing and prompt.
    var showerTrigger = shower.GetComponentInChildren<InteractTrigger>(true);
    var showerObject = shower.GetComponentInChildren<PlaceableShipObject>(true);
    showerObject.TryGetComponent(out AudioSource showerAudio);
    interactTrigger.hoverIcon = showerTrigger.hoverIcon;
    whiteboardAudio.outputAudioMixerGroup = showerAudio.outputAudioMixerGroup;
    markerAudioSource.outputAudioMixerGroup = showerAudio.outputAudioMixerGroup;
    Log.Debug("Whiteboard assigned vanilla shower assets");
  }

  public override void OnNetworkDespawn()
  {
    if (prefabReady)
    {
      drawerClientId.OnValueChanged -= DrawerChanged;
      if (IsServer) NetworkManager.OnClientDisconnectCallback -= PlayerLeft;
      // Closes any local session without a release RPC, since the object is leaving the network.
      StopUsingBoard();
      interactTrigger.interactable = true;
    }
    base.OnNetworkDespawn();
  }

  public override void OnDestroy()
  {
    // Unhooking the save event only if Awake hooked it avoids removing a handler that was never
    // added.
    if (autoSaveRegistered) DawnSaveEvents.OnCollectData -= WriteBoardSave;
    if (interactTrigger != null) interactTrigger.onInteract.RemoveListener(UseWhiteboard);
    StopUsingBoard();
    Instance = null;
    drawingSurface?.Release();
    base.OnDestroy();
  }

  public void UseWhiteboard(PlayerControllerB player)
  {
    // Only the local, living player can ask, and only while the board is enabled and free; the
    // server repeats the free check, since two clients can ask at once.
    if (!enabled || !IsSpawned || drawerClientId.Value != NoDrawer ||
        player == null || player != GameNetworkManager.Instance.localPlayerController || player.isPlayerDead)
      return;
    RequestBoardRpc();
  }

  private void Update()
  {
    if (!prefabReady || !IsSpawned) return;
    // Live clients and late joiners redraw from the replicated list without clearing local drawing.
    drawingSurface.DrawMissing(points);
    if (playerSession == null) return;
    var player = playerSession.Player;
    // Death, losing control, an enemy animation or the menu key ends the session and sends a
    // release so the board frees up.
    if (player == null || player.isPlayerDead || !player.isPlayerControlled || player.inAnimationWithEnemy != null ||
        exitAction.WasPressedThisFrame())
    {
      StopUsingBoard(true);
      return;
    }
    var keyboard = Keyboard.current;
    var mouse = Mouse.current;
    if (mouse == null)
    {
      EndStroke();
      return;
    }
    var pointer = mouse.position.ReadValue();
    var scroll = mouse.scroll.ReadValue().y;
    if (ColourPickerSelected) playerSession.HUD.colourPickerCursorColour.color = SelectedBrushColour;
    // After a colour pick, every frame is ignored until the left button is released.
    if (awaitingPickerRelease)
    {
      if (!mouse.leftButton.isPressed) awaitingPickerRelease = false;
      EndStroke();
      return;
    }
    // Scroll and the size keys apply only while drawing tools are active and the pointer is off
    // the HUD.
    if (!ColourPickerSelected && !playerSession.HUD.BlocksDrawing && !playerSession.HUD.HasPointer(pointer))
    {
      if (!Mathf.Approximately(scroll, 0f))
      {
        if (scroll > 0f) ChangeBrushRadius(1);
        else ChangeBrushRadius(-1);
      }
      if (keyboard != null)
      {
        bool decrease = keyboard.minusKey.wasPressedThisFrame || keyboard.numpadMinusKey.wasPressedThisFrame,
          increase = keyboard.equalsKey.wasPressedThisFrame || keyboard.numpadPlusKey.wasPressedThisFrame;
        // Pressing minus and plus in the same frame cancels out.
        if (decrease && !increase) ChangeRadiusStep(-1);
        else if (increase && !decrease) ChangeRadiusStep(1);
      }
    }
    // Undo is refused while the button is held, so a stroke in progress is never cut in two.
    if (keyboard != null && keyboard.ctrlKey.isPressed && keyboard.zKey.wasPressedThisFrame &&
        !playerSession.HUD.BlocksDrawing && !mouse.leftButton.isPressed)
      UndoWhiteboard();
    if (mouse.leftButton.wasPressedThisFrame)
    {
      // Each new press starts a fresh stroke, and newAction makes its first sent point begin a new
      // undo action.
      EndStroke();
      newAction = true;
    }
    // Once the point budget is full, drawing stops but the colour picker still works.
    if (!ColourPickerSelected && points.Count >= pointBudget)
    {
      EndStroke();
      return;
    }
    if (playerSession.HUD.BlocksDrawing || playerSession.HUD.HasPointer(pointer))
    {
      EndStroke();
      return;
    }
    bool drawing = mouse.leftButton.isPressed, releasedDrawStroke = mouse.leftButton.wasReleasedThisFrame;
    if (!ColourPickerSelected && !drawing && !releasedDrawStroke)
    {
      EndStroke();
      return;
    }
    var screenRect = player.playerScreen.rectTransform;
    var canvas = player.playerScreen.canvas;
    Camera screenCamera = null;
    // An overlay canvas needs a null camera for the screen-to-local conversion; other render modes
    // need the canvas's world camera.
    if (canvas.renderMode != RenderMode.ScreenSpaceOverlay) screenCamera = canvas.worldCamera;
    if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(screenRect, pointer, screenCamera, out var local))
    {
      EndStroke();
      return;
    }
    var rect = player.playerScreen.GetPixelAdjustedRect();
    var uv = player.playerScreen.uvRect;
    // Maps the local point into the screen image's uvRect. With uvRect (0,0,1,1), a pointer at the
    // rect's centre gives viewport (0.5, 0.5).
    var viewport = new Vector2(uv.x + Mathf.InverseLerp(rect.xMin, rect.xMax, local.x) * uv.width,
                               uv.y + Mathf.InverseLerp(rect.yMin, rect.yMax, local.y) * uv.height);
    // Moves the gameplay camera to the board anchor before building the ray, so the viewport point
    // is cast from the board view.
    player.gameplayCamera.transform.SetPositionAndRotation(cameraPosition.position, cameraPosition.rotation);
    var ray = player.gameplayCamera.ViewportPointToRay(viewport);
    // Hits only layer 11 within RayDistance and includes triggers, and is capped at the 8
    // preallocated hit slots.
    int hitCount = Physics.RaycastNonAlloc(ray, drawingHits, RayDistance, 1 << 11, QueryTriggerInteraction.Collide);
    var hit = new RaycastHit();
    bool foundSurface = false;
    for (int i = 0; i < hitCount; i++)
    {
      // Only a hit on this board's own collider with that tag counts, so hits on other objects are
      // skipped.
      if (drawingHits[i].collider == drawingCollider && drawingHits[i].collider.CompareTag("DoNotSet"))
      {
        hit = drawingHits[i];
        foundSurface = true;
        break;
      }
    }
    if (!foundSurface)
    {
      EndStroke();
      return;
    }
    var localHitPoint = drawingCollider.transform.InverseTransformPoint(hit.point);
    // The collider's local x and z span the drawing plane, and its centre offset is removed so
    // that 0 is the middle.
    float localX = localHitPoint.x - drawingCollider.center.x, localY = localHitPoint.z - drawingCollider.center.z;
    float halfWidth = drawingCollider.size.x * .5f, halfHeight = drawingCollider.size.z * .5f;
    if (Mathf.Abs(localX) > halfWidth || Mathf.Abs(localY) > halfHeight)
    {
      EndStroke();
      return;
    }
    // Converts to 0..1 across the box: a hit on the left edge gives u=0, and one in the centre
    // gives u=0.5.
    float u = Mathf.InverseLerp(-halfWidth, halfWidth, localX), v = Mathf.InverseLerp(-halfHeight, halfHeight, localY);
    if (ColourPickerSelected)
    {
      if (drawingSurface.SampleColour(new Vector2(u, v), out var sampledColour))
      {
        playerSession.HUD.colourPickerCursorColour.color = sampledColour;
        if (mouse.leftButton.wasPressedThisFrame)
        {
          ChooseBrushColour(sampledColour);
          ColourPickerSelected = false;
          awaitingPickerRelease = true;
          newAction = false;
          playerSession.HUD.RefreshToolVisuals();
        }
      }
      EndStroke();
      return;
    }
    SetMarkerAudio(drawing && !EraserSelected);
    // The eraser flag marks an erase point; the stroke start flag is added below.
    // u and v are stored as ushort fractions (u=0.5 gives 32768), and the radius is in tenths.
    var point = new WhiteboardPoint(
      (ushort)Mathf.RoundToInt(u * ushort.MaxValue),
      (ushort)Mathf.RoundToInt(v * ushort.MaxValue),
      EraserSelected ? WhiteboardPoint.EraserFlag : (byte)0,
      (byte)Mathf.RoundToInt(SelectedBrushColour.r * 255f),
      (byte)Mathf.RoundToInt(SelectedBrushColour.g * 255f),
      (byte)Mathf.RoundToInt(SelectedBrushColour.b * 255f),
      (byte)Mathf.RoundToInt(SelectedToolRadius * RayDistance));
    // Converts the ushort delta to texture pixels: a 192-unit change on a 1024-wide texture is
    // about 3 px.
    float pixelDeltaX = (point.X - lastMousePoint.X) / (float)ushort.MaxValue * drawingSurface.Width,
      pixelDeltaY = (point.Y - lastMousePoint.Y) / (float)ushort.MaxValue * drawingSurface.Height;
    float squaredPixelDistance = pixelDeltaX * pixelDeltaX + pixelDeltaY * pixelDeltaY; // squared avoids a sqrt in the input poll
    bool startingStroke = newStroke || !hasMousePoint;
    // After the first point of a stroke, a point is sent only if 1/PointRate has passed and it has
    // moved at least 3 px (squared distance 9).
    bool shouldSendPoint = drawing &&
      (startingStroke || (Time.unscaledTime >= nextPointTime && squaredPixelDistance >= MinimumPointPixels * MinimumPointPixels));
    // On release, a last point that moved at least 1 px is sent despite the rate limit, so the
    // stroke ends where the button went up.
    if (releasedDrawStroke && hasMousePoint && squaredPixelDistance >= 1f)
    {
      shouldSendPoint = true;
      startingStroke = false;
    }
    if (shouldSendPoint)
    {
      if (startingStroke) point.Flags |= WhiteboardPoint.StrokeStartFlag;
      // Draws locally first, joining to the previous point only when continuing a stroke; if the
      // local draw fails, the point is neither kept nor sent.
      if (!drawingSurface.DrawLocal(point, lastMousePoint, !startingStroke && hasMousePoint))
      {
        EndStroke();
        return;
      }
      lastMousePoint = point;
      hasMousePoint = true;
      newStroke = false;
      nextPointTime = Time.unscaledTime + 1f / PointRate;
      // newAction is sent with only the first point after a press, then cleared.
      SendPointRpc(point, newAction);
      newAction = false;
    }
    if (releasedDrawStroke)
    {
      newAction = false;
      EndStroke();
    }
  }

  private void LateUpdate()
  {
    if (playerSession != null) playerSession.KeepOpen(cameraPosition);
  }
  #endregion
  #region Drawer
  /// <summary>
  /// Runs on every client, so each one toggles the prompt and opens or closes its own session to
  /// match the server.
  /// </summary>
  private void DrawerChanged(ulong _, ulong currentDrawer)
  {
    interactTrigger.interactable = currentDrawer == NoDrawer;
    if (currentDrawer == NetworkManager.LocalClientId) StartUsingBoard();
    else StopUsingBoard();
  }

  private void StartUsingBoard()
  {
    // Repeat calls are ignored while a session exists.
    if (playerSession != null) return;
    var player = GameNetworkManager.Instance.localPlayerController;
    if (player == null || player.isPlayerDead) return;
    if (ShipBuildModeManager.Instance.InBuildMode)
    {
      ShipBuildModeManager.Instance.CancelBuildMode(true);
      Log.Debug("Build mode cancelled for whiteboard drawing");
    }
    // Seed the HUD pickers from the values the host last stored
    uint colourRgb = lastSelectedColour.Value;
    // Unpacks 0xRRGGBB and divides the tenths by 10, so 25 becomes 2.5.
    SelectedBrushColour = new Color32((byte)(colourRgb >> 16), (byte)(colourRgb >> 8), (byte)colourRgb, 255);
    selectedBrushRadius = lastSelectedBrushRadius.Value / RayDistance;
    selectedEraserRadius = lastSelectedEraserRadius.Value / RayDistance;
    SelectedRadiusStep = lastSelectedRadiusStep.Value / RayDistance;
    EraserSelected = false;
    ColourPickerSelected = false;
    awaitingPickerRelease = false;
    EndStroke();
    newAction = false;
    nextPointTime = 0f;
    playerSession = new(player, cameraPosition, HUDSettings);
  }

  internal void StopUsingBoard(bool releaseBoard = false)
  {
    if (playerSession == null) return;
    EndStroke();
    playerSession.Close();
    playerSession = null;
    newAction = false;
    // Only the local exit path sends a release; the tool settings go with it so the server can
    // keep them for the next drawer.
    if (releaseBoard && IsSpawned)
    {
      var colour = (Color32)SelectedBrushColour;
      ReleaseBoardRpc((uint)colour.r << 16 | (uint)colour.g << 8 | colour.b,
        (byte)Mathf.RoundToInt(selectedBrushRadius * RayDistance),
        (byte)Mathf.RoundToInt(selectedEraserRadius * RayDistance),
        (byte)Mathf.RoundToInt(SelectedRadiusStep * RayDistance));
    }
  }
  #endregion
  #region Actions
  internal void ChooseBrushColour(Color colour)
  {
    // Alpha is forced to 1 because only RGB is sent and saved.
    SelectedBrushColour = new(colour.r, colour.g, colour.b, 1f);
    EndStroke();
  }

  internal void ToggleDrawingTool()
  {
    EndStroke();
    // From the colour picker this returns to the marker; otherwise it flips between marker and
    // eraser.
    EraserSelected = !ColourPickerSelected && !EraserSelected;
    ColourPickerSelected = false;
    if (playerSession != null) playerSession.HUD.ShowToolRadius(SelectedToolRadius);
  }

  internal void SelectColourPicker()
  {
    EndStroke();
    EraserSelected = false;
    ColourPickerSelected = true;
  }

  private void EndStroke()
  {
    SetMarkerAudio(false);
    newStroke = true;
    hasMousePoint = false;
  }

  private void SetMarkerAudio(bool drawing)
  {
    if (markerAudioSource.isPlaying == drawing) return;
    if (drawing)
    {
      // Playback starts at a random sample, so each stroke begins at a different place in the
      // clip.
      markerAudioSource.timeSamples = UnityEngine.Random.Range(0, markerAudioSource.clip.samples);
      markerAudioSource.Play();
    }
    else markerAudioSource.Stop();
  }

  internal void UndoWhiteboard()
  {
    EndStroke();
    newAction = false;
    // Undo only asks the server; the removed points reach this client through the replicated list.
    UndoRpc();
  }

  internal void ClearWhiteboard()
  {
    EndStroke();
    ClearWhiteboardRpc();
  }

  internal string ExportWhiteboard()
  {
    string exportDirectory = System.IO.Path.Combine(BepInEx.Paths.PluginPath, "lordavex-DrawableWhiteboard", "Exports");
    // A timestamp with milliseconds gives each export its own file name; on any IO error the
    // method returns null.
    string path = System.IO.Path.Combine(exportDirectory, $"Whiteboard_{DateTime.Now:yyyy-MM-dd_HH-mm-ss-fff}.png");
    try
    {
      System.IO.Directory.CreateDirectory(exportDirectory);
      System.IO.File.WriteAllBytes(path, drawingSurface.ExportPng());
      Log.Info("Whiteboard exported to " + path);
      return path;
    }
    catch (Exception e)
    {
      Log.Error($"Whiteboard export failed at {path}: {e}");
      return null;
    }
  }

  private void ChangeBrushRadius(int direction)
  {
    // With a radius of 2.0 and a step of 0.5, one scroll up gives 2.5. The result is clamped to
    // the HUD limits and snapped to tenths so it fits the byte encoding.
    float radius = SelectedToolRadius + SelectedRadiusStep * direction;
    float radiusTenths = Mathf.Round(Mathf.Clamp(radius, HUDSettings.minimumBrushRadius,
      HUDSettings.maximumBrushRadius) * RayDistance);
    float snappedRadius = radiusTenths / RayDistance;
    if (EraserSelected) selectedEraserRadius = snappedRadius;
    else selectedBrushRadius = snappedRadius;
    EndStroke();
    playerSession.HUD.ShowToolRadius(SelectedToolRadius);
  }

  private void ChangeRadiusStep(int direction)
  {
    float step = SelectedRadiusStep + MinimumRadiusStep * direction;
    // Each key press moves the step by 0.1, kept between 0.1 and the maximum brush radius: a 0.5
    // step becomes 0.6.
    SelectedRadiusStep = Mathf.Round(Mathf.Clamp(step, MinimumRadiusStep, HUDSettings.maximumBrushRadius) *
      RayDistance) / RayDistance;
    playerSession.HUD.ShowToolRadius(SelectedToolRadius);
  }

  private void ReadBoardSave()
  {
    undoStarts.Clear();
    var save = DawnLib.GetCurrentSave();
    if (save == null)
    {
      Log.Error("Whiteboard could not find the save");
      return;
    }
    // Board and tool data found in the current contract move into the save, each only when the
    // save lacks it.
    var contract = DawnLib.GetCurrentContract();
    byte[] contractData = null, contractToolData = null;
    bool moveData = !save.Has(SaveKey) && contract != null && contract.TryGet(SaveKey, out contractData),
      moveToolData = !save.Has(ToolSaveKey) && contract != null && contract.TryGet(ToolSaveKey, out contractToolData);
    if (moveData || moveToolData)
    {
      using (save.CreateEditContext())
      {
        if (moveData) save.Set(SaveKey, contractData);
        if (moveToolData) save.Set(ToolSaveKey, contractToolData);
      }
    }
    // Tool bytes must number six, or five in the older save without a step, with radii between 10
    // and 200 tenths (1.0 to 20.0) and a step from 1 tenth up to the maximum radius. Bad tool
    // bytes are only logged, and the points still load.
    if (save.TryGet(ToolSaveKey, out byte[] toolData) && toolData != null &&
      (toolData.Length != ToolSaveSize && toolData.Length != LegacyToolSaveSize ||
      toolData[3] < WhiteboardPoint.MinimumRadiusTenths || toolData[3] > WhiteboardPoint.MaximumRadiusTenths ||
      toolData[4] < WhiteboardPoint.MinimumRadiusTenths || toolData[4] > WhiteboardPoint.MaximumRadiusTenths ||
      toolData.Length == ToolSaveSize && (toolData[5] < 1 ||
      toolData[5] > Mathf.RoundToInt(HUDSettings.maximumBrushRadius * RayDistance))))
      Log.Error("Whiteboard tool save is invalid");
    else if (toolData != null)
    {
      lastSelectedColour.Value = (uint)toolData[0] << 16 | (uint)toolData[1] << 8 | toolData[2];
      lastSelectedBrushRadius.Value = toolData[3];
      lastSelectedEraserRadius.Value = toolData[4];
      // The older save has no step, so the configured one stays.
      if (toolData.Length == ToolSaveSize) lastSelectedRadiusStep.Value = toolData[5];
    }
    if (!save.TryGet(SaveKey, out byte[] data) || data == null || data.Length == 0)
    {
      points.Clear();
      saveDirty = false;
      return;
    }
    // Each saved point takes 9 bytes, so any other length means the data is corrupt and the
    // current points stay.
    if (data.Length % WhiteboardPoint.SaveSize != 0)
    {
      Log.Error("Whiteboard save has a bad point list");
      return;
    }
    int savedPointCount = data.Length / WhiteboardPoint.SaveSize;
    // 49152 is the largest budget (48K). This cap holds whatever budget is configured, so a
    // smaller budget can still load a bigger save.
    if (savedPointCount > (int)WhiteboardPointBudget.Points48K)
    {
      Log.Error("Whiteboard save is over the point limit");
      return;
    }
    // Every point is checked before the list is cleared, so one bad point leaves the current board
    // untouched.
    for (int i = 0; i < savedPointCount; i++)
    {
      if (WhiteboardPoint.ReadBytes(data, i * WhiteboardPoint.SaveSize).HasValidSaveValues) continue;
      Log.Error("Whiteboard save has a bad point list");
      return;
    }
    points.Clear();
    for (int i = 0; i < savedPointCount; i++)
      points.Add(WhiteboardPoint.ReadBytes(data, i * WhiteboardPoint.SaveSize));
    saveDirty = false;
    // A save that fills the budget counts as already logged at the limit.
    pointLimitLogged = savedPointCount >= pointBudget;
    Log.Info($"Whiteboard loaded {savedPointCount} points");
  }

  internal void WriteBoardSave(PersistentDataContainer _ = null)
  {
    // Nothing is written unless a point, clear, undo or release has marked the board dirty.
    if (!saveDirty) return;
    var save = DawnLib.GetCurrentSave();
    if (save == null)
    {
      Log.Error("Whiteboard could not find the save");
      return;
    }
    var data = new byte[points.Count * WhiteboardPoint.SaveSize];
    uint colour = lastSelectedColour.Value;
    var toolData = new[] { (byte)(colour >> 16), (byte)(colour >> 8), (byte)colour, lastSelectedBrushRadius.Value,
      lastSelectedEraserRadius.Value, lastSelectedRadiusStep.Value };
    for (int i = 0; i < points.Count; i++) points[i].WriteBytes(data, i * WhiteboardPoint.SaveSize);
    // Points and tool settings are written in one edit context.
    using (save.CreateEditContext())
    {
      save.Set(SaveKey, data);
      save.Set(ToolSaveKey, toolData);
    }
    saveDirty = false;
  }
  #endregion
  #region Networking
  private void PlayerLeft(ulong clientId)
  {
    if (drawerClientId.Value != clientId) return;
    // Frees the board when its drawer disconnects without a release RPC.
    drawerClientId.Value = NoDrawer;
  }

  [Rpc(SendTo.Server)]
  private void RequestBoardRpc(RpcParams rpcParams = default)
  {
    var networkManager = NetworkManager;
    // Each RPC does nothing unless the network manager is still running.
    if (networkManager == null || !networkManager.IsListening) return;
    if (drawerClientId.Value != NoDrawer) return;
    // Never trust a client's reported position: use the sender's own player and the interaction range
    ulong senderClientId = rpcParams.Receive.SenderClientId;
    var players = StartOfRound.Instance.allPlayerScripts;
    PlayerControllerB sender = null;
    for (int i = 0; i < players.Length; i++)
    {
      var candidate = players[i];
      if (candidate != null && candidate.OwnerClientId == senderClientId && candidate.isPlayerControlled)
      {
        sender = candidate;
        break;
      }
    }
    if (sender == null || sender.isPlayerDead) return;
    // A grab distance of 3 allows 4 units, which is compared as 16 against the squared offset.
    float maximumDistance = sender.grabDistance + 1f;
    var toSender = sender.transform.position - interactTrigger.transform.position;
    if (toSender.sqrMagnitude > maximumDistance * maximumDistance) return;
    drawerClientId.Value = senderClientId;
  }

  [Rpc(SendTo.Server)]
  private void ReleaseBoardRpc(uint colourRgb, byte brushRadiusTenths, byte eraserRadiusTenths, byte radiusStepTenths, RpcParams rpcParams = default)
  {
    var networkManager = NetworkManager;
    if (networkManager == null || !networkManager.IsListening) return;
    // Only the current drawer can release the board, and a stale or duplicate release is ignored.
    if (drawerClientId.Value != rpcParams.Receive.SenderClientId) return;
    // The same ranges as the save check, so stored tool values always pass validation when loaded.
    if (brushRadiusTenths < WhiteboardPoint.MinimumRadiusTenths ||
        brushRadiusTenths > WhiteboardPoint.MaximumRadiusTenths ||
        eraserRadiusTenths < WhiteboardPoint.MinimumRadiusTenths ||
        eraserRadiusTenths > WhiteboardPoint.MaximumRadiusTenths ||
        radiusStepTenths < 1 ||
        radiusStepTenths > Mathf.RoundToInt(HUDSettings.maximumBrushRadius * RayDistance)) return;
    // Keeps only the low 24 bits so the value stays 0xRRGGBB.
    lastSelectedColour.Value = colourRgb & 0xff_ffff;
    lastSelectedBrushRadius.Value = brushRadiusTenths;
    lastSelectedEraserRadius.Value = eraserRadiusTenths;
    lastSelectedRadiusStep.Value = radiusStepTenths;
    saveDirty = true;
    // Clearing the drawer last makes DrawerChanged re-enable the prompt on every client.
    drawerClientId.Value = NoDrawer;
  }

  [Rpc(SendTo.Server)]
  private void SendPointRpc(WhiteboardPoint point, bool newAction, RpcParams rpcParams = default)
  {
    var networkManager = NetworkManager;
    if (networkManager == null || !networkManager.IsListening) return;
    // Only the drawer's points count, and only those that the save check would load again.
    if (drawerClientId.Value != rpcParams.Receive.SenderClientId || !point.HasValidSaveValues) return;
    if (points.Count >= pointBudget)
    {
      // Logged once until a clear or undo makes room again.
      if (!pointLimitLogged) Log.Warn("Whiteboard point budget is full");
      pointLimitLogged = true;
      return;
    }
    // The first point after a press begins a new action, which one undo removes as a whole.
    if (newAction) undoStarts.Add(points.Count);
    points.Add(point);
    saveDirty = true;
  }

  [Rpc(SendTo.Server)]
  private void ClearWhiteboardRpc(RpcParams rpcParams = default)
  {
    var networkManager = NetworkManager;
    if (networkManager == null || !networkManager.IsListening) return;
    if (drawerClientId.Value != rpcParams.Receive.SenderClientId) return;
    points.Clear();
    // Undo history goes with the points, since its indices would no longer match.
    undoStarts.Clear();
    pointLimitLogged = false;
    saveDirty = true;
  }

  [Rpc(SendTo.Server)]
  private void UndoRpc(RpcParams rpcParams = default)
  {
    var networkManager = NetworkManager;
    if (networkManager == null || !networkManager.IsListening) return;
    if (drawerClientId.Value != rpcParams.Receive.SenderClientId || undoStarts.Count == 0) return;
    // With 100 points and undoStarts [0, 40, 75], undo removes points 75 to 99 and leaves [0, 40].
    // Removing from the end keeps the earlier indices valid.
    int lastAction = undoStarts.Count - 1, from = undoStarts[lastAction];
    undoStarts.RemoveAt(lastAction);
    for (int i = points.Count - 1; i >= from; i--) points.RemoveAt(i);
    pointLimitLogged = false;
    saveDirty = true;
    Log.Debug("Whiteboard undid one action");
  }
  #endregion
}
