using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using DrawableWhiteboard.Upgrades;
using Dawn;
using Dawn.Utils;
using GameNetcodeStuff;
using HatLib.Tools;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DrawableWhiteboard.Behaviours;

public partial class DrawableWhiteboard : NetworkBehaviour {
    private const float PointRate = 30f;
    private const float MinimumPointPixels = 3f;
    private const float MinimumRadiusStep = 0.1f;
    private const float RayDistance = 10f;
    private const int LegacyToolSaveSize = 5;
    private const int ToolSaveSize = 6;

    private const ulong NoDrawer = ulong.MaxValue;
    private static readonly NamespacedKey SaveKey = NamespacedKey.From("drawablewhiteboard", "drawable_whiteboard");
    private static readonly NamespacedKey ToolSaveKey = NamespacedKey.From("drawablewhiteboard", "drawable_whiteboard_tools");

    internal static DrawableWhiteboard Instance = null!;

    [Header("Whiteboard")]
    [SerializeField]
    internal InteractTrigger interactTrigger = null!;

    [SerializeField]
    private Transform cameraPosition = null!;

    [SerializeField]
    private BoxCollider drawingCollider = null!;

    [SerializeField]
    private DecalProjector drawingDecal = null!;

    [SerializeField]
    private Material brushMaterial = null!;

    [SerializeField]
    private WhiteboardHUDSettings HUDSettings = null!;

    [Header("Drawing")]
    [SerializeField]
    private int textureWidth = 1024;

    [SerializeField]
    private int textureHeight = 512;

    [Header("Audio")]
    [SerializeField]
    private AudioSource markerAudioSource = null!;

    private NetworkVariable<ulong> drawerClientId = null!;
    private NetworkVariable<uint> rememberedColour = null!;
    private NetworkVariable<byte> rememberedBrushRadius = null!;
    private NetworkVariable<byte> rememberedEraserRadius = null!;
    private NetworkVariable<byte> rememberedRadiusStep = null!;
    private NetworkList<WhiteboardPoint> points = null!;
    private List<int> undoStarts = null!;
    private AudioSource whiteboardAudio = null!;
    private InputAction exitAction = null!;
    private RaycastHit[] drawingHits = null!;
    private WhiteboardDrawingSurface drawingSurface = null!;
    private WhiteboardPlayerSession playerSession = null!;
    private WhiteboardPoint lastMousePoint;

    internal Color SelectedBrushColour;
    private int pointBudget;
    private float selectedBrushRadius;
    private float selectedEraserRadius;
    internal float SelectedRadiusStep;
    private bool prefabReady;
    private bool newAction;
    private bool newStroke = true;
    private bool hasMousePoint;
    private bool saveDirty;
    private bool pointLimitLogged;
    internal bool EraserSelected;
    internal bool ColourPickerSelected;
    private bool awaitingPickerRelease;
    private bool autoSaveRegistered;
    private float nextPointTime;

    internal static bool IsOpen => Instance != null && Instance.playerSession is not null;
    internal float SelectedToolRadius => EraserSelected ? selectedEraserRadius : selectedBrushRadius;

    private void Awake() {
        var pointLimit = (WhiteboardPointBudget)ConfigManager.PointBudget.Value;
        drawerClientId = new NetworkVariable<ulong>(NoDrawer);
        pointBudget = (int)pointLimit;
        points = new NetworkList<WhiteboardPoint>();
        undoStarts = [];
        var placeableObject = transform.parent.GetComponentInChildren<PlaceableShipObject>(true);
        whiteboardAudio = placeableObject.GetComponent<AudioSource>();
        drawingHits = new RaycastHit[8];

        var defaultColourText = ConfigManager.StartingColour.Value.Trim().TrimStart('#');
        Color defaultColour = default;
        var validColour = defaultColourText.Length == 6 && ColorUtility.TryParseHtmlString("#" + defaultColourText, out defaultColour);
        var validBudget = pointLimit is WhiteboardPointBudget.Points2K or WhiteboardPointBudget.Points4K or WhiteboardPointBudget.Points8K or WhiteboardPointBudget.Points16K or WhiteboardPointBudget.Points32K or WhiteboardPointBudget.Points48K;
        if (!validColour || !validBudget || ConfigManager.StartingBrushSize.Value < HUDSettings.minimumBrushRadius ||
            ConfigManager.StartingBrushSize.Value > HUDSettings.maximumBrushRadius || HUDSettings.brushRadiusStep < MinimumRadiusStep || HUDSettings.brushRadiusStep > HUDSettings.maximumBrushRadius) {
            Log.Error("Whiteboard config settings are invalid");
            enabled = false;
            return;
        }
        exitAction = InputSystem.actions.FindAction("OpenMenu", true);
        Color32 colour32 = defaultColour;
        byte brushRadius = (byte)Mathf.RoundToInt(ConfigManager.StartingBrushSize.Value * RayDistance);
        byte radiusStep = (byte)Mathf.RoundToInt(HUDSettings.brushRadiusStep * RayDistance);
        uint rememberedColour = ((uint)colour32.r << 16) | ((uint)colour32.g << 8) | colour32.b;
        this.rememberedColour = new NetworkVariable<uint>(rememberedColour);
        rememberedBrushRadius = new NetworkVariable<byte>(brushRadius);
        rememberedEraserRadius = new NetworkVariable<byte>(brushRadius);
        rememberedRadiusStep = new NetworkVariable<byte>(radiusStep);
        SelectedBrushColour = defaultColour;
        selectedBrushRadius = ConfigManager.StartingBrushSize.Value;
        selectedEraserRadius = ConfigManager.StartingBrushSize.Value;
        SelectedRadiusStep = HUDSettings.brushRadiusStep;

        drawingSurface = new WhiteboardDrawingSurface(drawingDecal, brushMaterial, textureWidth, textureHeight);
        if (!drawingSurface.Configure()) {
            enabled = false;
            return;
        }

        interactTrigger.disabledHoverTip = "Currently in use~";
        interactTrigger.onInteract.AddListener(UseWhiteboard);
        DawnSaveEvents.OnCollectData += WriteBoardSave;
        autoSaveRegistered = true;
        Instance = this;
        DawnFindResource.OnFreeze(LethalContent.Unlockables, AssignLoadedAssets);
        prefabReady = true;
    }

    public override void OnNetworkSpawn() {
        base.OnNetworkSpawn();
        if (!prefabReady) {
            return;
        }
        drawerClientId.OnValueChanged += DrawerChanged;
        if (IsServer) {
            ReadBoardSave();
            NetworkManager.OnClientDisconnectCallback += PlayerLeft;
        }
        interactTrigger.interactable = drawerClientId.Value == NoDrawer;
        drawingSurface.Restart(points);
        if (drawerClientId.Value == NetworkManager.LocalClientId) {
            StartUsingBoard();
        }
    }

    private void AssignLoadedAssets() {
        if (!DawnFindResource.Resolve(LethalContent.Unlockables, NamespacedKey<DawnUnlockableItemInfo>.Vanilla("shower"), info => info.UnlockableItem.prefabObject, "Shower prefab", out var shower)) {
            Log.Error("Whiteboard could not find the vanilla shower prefab");
            enabled = false;
            return;
        }
        var showerBase = shower.GetComponentInChildren<InteractTrigger>(true);
        var showerObject = shower.GetComponentInChildren<PlaceableShipObject>(true);
        showerObject.TryGetComponent<AudioSource>(out var showerAudio);
        interactTrigger.hoverIcon = showerBase.hoverIcon;
        whiteboardAudio.outputAudioMixerGroup = showerAudio.outputAudioMixerGroup;
        markerAudioSource.outputAudioMixerGroup = showerAudio.outputAudioMixerGroup;
        Log.Debug("Whiteboard assigned vanilla shower assets");
    }

    public override void OnNetworkDespawn() {
        if (prefabReady) {
            drawerClientId.OnValueChanged -= DrawerChanged;
            if (IsServer) {
                NetworkManager.OnClientDisconnectCallback -= PlayerLeft;
            }
            StopUsingBoard();
            interactTrigger.interactable = true;
        }
        base.OnNetworkDespawn();
    }

    public override void OnDestroy() {
        if (autoSaveRegistered) {
            DawnSaveEvents.OnCollectData -= WriteBoardSave;
        }
        if (interactTrigger != null) {
            interactTrigger.onInteract.RemoveListener(UseWhiteboard);
        }
        StopUsingBoard();
        Instance = null!;
        drawingSurface?.Release();
        base.OnDestroy();
    }

    public void UseWhiteboard(PlayerControllerB player) {
        if (!IsSpawned || drawerClientId.Value != NoDrawer || player == null || player != GameNetworkManager.Instance.localPlayerController || player.isPlayerDead) {
            return;
        }
        RequestBoardRpc();
    }

    private void Update() {
        if (!prefabReady || !IsSpawned) {
            return;
        }
        drawingSurface.DrawMissing(points);
        if (playerSession is null) {
            return;
        }

        var player = playerSession.Player;
        if (player == null || player.isPlayerDead || !player.isPlayerControlled || player.inAnimationWithEnemy != null || exitAction.WasPressedThisFrame()) {
            StopUsingBoard(true);
            return;
        }

        var keyboard = Keyboard.current;
        var mouse = Mouse.current;
        if (mouse is null) {
            EndStroke();
            return;
        }
        var mousePosition = mouse.position.ReadValue();
        var scroll = mouse.scroll.ReadValue().y;
        if (ColourPickerSelected) {
            playerSession.HUD.colourPickerCursorColour.color = SelectedBrushColour;
        }
        if (awaitingPickerRelease) {
            if (!mouse.leftButton.isPressed) {
                awaitingPickerRelease = false;
            }
            EndStroke();
            return;
        }
        if (!ColourPickerSelected && !playerSession.HUD.BlocksDrawing && !playerSession.HUD.HasPointer(mousePosition)) {
            if (!Mathf.Approximately(scroll, 0f)) {
                if (scroll > 0f) {
                    ChangeBrushRadius(1);
                } else {
                    ChangeBrushRadius(-1);
                }
            }
            if (keyboard is not null) {
                var decreaseRadiusStep = keyboard.minusKey.wasPressedThisFrame || keyboard.numpadMinusKey.wasPressedThisFrame;
                var increaseRadiusStep = keyboard.equalsKey.wasPressedThisFrame || keyboard.numpadPlusKey.wasPressedThisFrame;
                if (decreaseRadiusStep && !increaseRadiusStep) {
                    ChangeRadiusStep(-1);
                } else if (increaseRadiusStep && !decreaseRadiusStep) {
                    ChangeRadiusStep(1);
                }
            }
        }
        if (keyboard?.ctrlKey.isPressed == true && keyboard.zKey.wasPressedThisFrame && !playerSession.HUD.BlocksDrawing && !mouse.leftButton.isPressed) {
            UndoWhiteboard();
        }
        if (mouse.leftButton.wasPressedThisFrame) {
            EndStroke();
            newAction = true;
        }
        if (!ColourPickerSelected && points.Count >= pointBudget) {
            EndStroke();
            return;
        }
        if (playerSession.HUD.BlocksDrawing || playerSession.HUD.HasPointer(mousePosition)) {
            EndStroke();
            return;
        }
        var drawing = mouse.leftButton.isPressed;
        var releasedThisFrame = mouse.leftButton.wasReleasedThisFrame;
        if (!ColourPickerSelected && !drawing && !releasedThisFrame) {
            EndStroke();
            return;
        }

        var playerScreen = player.playerScreen.rectTransform;
        var screenCanvas = player.playerScreen.canvas;
        Camera? canvasCamera = null;
        if (screenCanvas.renderMode != RenderMode.ScreenSpaceOverlay) {
            canvasCamera = screenCanvas.worldCamera;
        }
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(playerScreen, mousePosition, canvasCamera, out var screenPoint)) {
            EndStroke();
            return;
        }

        var screenRect = player.playerScreen.GetPixelAdjustedRect();
        var screenTexture = player.playerScreen.uvRect;
        var cameraPoint = new Vector2(screenTexture.x + Mathf.InverseLerp(screenRect.xMin, screenRect.xMax, screenPoint.x) * screenTexture.width, screenTexture.y + Mathf.InverseLerp(screenRect.yMin, screenRect.yMax, screenPoint.y) * screenTexture.height);
        player.gameplayCamera.transform.SetPositionAndRotation(cameraPosition.position, cameraPosition.rotation);
        var ray = player.gameplayCamera.ViewportPointToRay(cameraPoint);
        int hitCount = Physics.RaycastNonAlloc(ray, drawingHits, RayDistance, 1 << 11, QueryTriggerInteraction.Collide);
        var hit = new RaycastHit();
        var hitFound = false;
        for (var index = 0; index < hitCount; index++) {
            if (drawingHits[index].collider == drawingCollider && drawingHits[index].collider.CompareTag("DoNotSet")) {
                hit = drawingHits[index];
                hitFound = true;
                break;
            }
        }
        if (!hitFound) {
            EndStroke();
            return;
        }
        var localPoint = drawingCollider.transform.InverseTransformPoint(hit.point);
        var localX = localPoint.x - drawingCollider.center.x;
        var localZ = localPoint.z - drawingCollider.center.z;
        var halfX = drawingCollider.size.x * 0.5f;
        var halfZ = drawingCollider.size.z * 0.5f;
        if (Mathf.Abs(localX) > halfX || Mathf.Abs(localZ) > halfZ) {
            EndStroke();
            return;
        }
        var normalizedX = Mathf.InverseLerp(-halfX, halfX, localX);
        var normalizedZ = Mathf.InverseLerp(-halfZ, halfZ, localZ);
        if (ColourPickerSelected) {
            if (drawingSurface.SampleColour(new Vector2(normalizedX, normalizedZ), out var pickedColour)) {
                playerSession.HUD.colourPickerCursorColour.color = pickedColour;
                if (mouse.leftButton.wasPressedThisFrame) {
                    ChooseBrushColour(pickedColour);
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

        var flags = EraserSelected ? (byte)2 : (byte)0;
        var point = new WhiteboardPoint((ushort)Mathf.RoundToInt(normalizedX * 65535f), (ushort)Mathf.RoundToInt(normalizedZ * 65535f), flags, (byte)Mathf.RoundToInt(SelectedBrushColour.r * 255f), (byte)Mathf.RoundToInt(SelectedBrushColour.g * 255f), (byte)Mathf.RoundToInt(SelectedBrushColour.b * 255f), (byte)Mathf.RoundToInt(SelectedToolRadius * RayDistance));
        var pointX = (point.X - lastMousePoint.X) / 65535f * drawingSurface.Width;
        var pointY = (point.Y - lastMousePoint.Y) / 65535f * drawingSurface.Height;
        var mouseDistanceSquared = pointX * pointX + pointY * pointY;

        var singleDot = newStroke || !hasMousePoint;
        var addPoint = drawing && (singleDot || Time.unscaledTime >= nextPointTime && mouseDistanceSquared >= MinimumPointPixels * MinimumPointPixels);
        if (releasedThisFrame && hasMousePoint && mouseDistanceSquared >= 1f) {
            addPoint = true;
            singleDot = false;
        }
        if (addPoint) {
            var previousPoint = lastMousePoint;
            var drawFromPreviousPoint = hasMousePoint;
            if (singleDot) {
                point.Flags |= 1;
            }
            if (!drawingSurface.DrawLocal(point, previousPoint, drawFromPreviousPoint && !singleDot)) {
                EndStroke();
                return;
            }
            lastMousePoint = point;
            hasMousePoint = true;
            newStroke = false;
            nextPointTime = Time.unscaledTime + 1f / PointRate;
            SendPointRpc(point, newAction);
            newAction = false;
        }
        if (releasedThisFrame) {
            newAction = false;
            EndStroke();
        }
    }

    private void LateUpdate() {
        if (playerSession is not null) {
            playerSession.KeepOpen(cameraPosition);
        }
    }

    private void DrawerChanged(ulong _, ulong currentDrawer) {
        interactTrigger.interactable = currentDrawer == NoDrawer;
        if (currentDrawer == NetworkManager.LocalClientId) {
            StartUsingBoard();
            return;
        }
        StopUsingBoard();
    }

    private void StartUsingBoard() {
        if (playerSession is not null) {
            return;
        }
        var player = GameNetworkManager.Instance.localPlayerController;
        if (player == null || player.isPlayerDead) {
            return;
        }
        if (ShipBuildModeManager.Instance.InBuildMode) {
            ShipBuildModeManager.Instance.CancelBuildMode(true);
            Log.Debug("Build mode cancelled for whiteboard drawing");
        }
        var colourRgb = rememberedColour.Value;
        SelectedBrushColour = new Color32((byte)(colourRgb >> 16), (byte)(colourRgb >> 8), (byte)colourRgb, 255);
        selectedBrushRadius = rememberedBrushRadius.Value / RayDistance;
        selectedEraserRadius = rememberedEraserRadius.Value / RayDistance;
        SelectedRadiusStep = rememberedRadiusStep.Value / RayDistance;
        EraserSelected = false;
        ColourPickerSelected = false;
        awaitingPickerRelease = false;
        EndStroke();
        newAction = false;
        nextPointTime = 0f;
        playerSession = new WhiteboardPlayerSession(player, cameraPosition, HUDSettings);
    }

    internal void StopUsingBoard(bool releaseBoard = false) {
        if (playerSession is null) {
            return;
        }
        EndStroke();
        playerSession.Close();
        playerSession = null!;
        newAction = false;
        if (releaseBoard && IsSpawned) {
            Color32 colour32 = SelectedBrushColour;
            var colourRgb = ((uint)colour32.r << 16) | ((uint)colour32.g << 8) | colour32.b;
            var brushRadius = (byte)Mathf.RoundToInt(selectedBrushRadius * RayDistance);
            var eraserRadius = (byte)Mathf.RoundToInt(selectedEraserRadius * RayDistance);
            var radiusStep = (byte)Mathf.RoundToInt(SelectedRadiusStep * RayDistance);
            ReleaseBoardRpc(colourRgb, brushRadius, eraserRadius, radiusStep);
        }
    }

    internal void ChooseBrushColour(Color colour) {
        SelectedBrushColour = new Color(colour.r, colour.g, colour.b, 1f);
        EndStroke();
    }

    internal void ToggleDrawingTool() {
        EndStroke();
        if (ColourPickerSelected) {
            ColourPickerSelected = false;
            EraserSelected = false;
        } else {
            EraserSelected = !EraserSelected;
        }
        if (playerSession is not null) {
            playerSession.HUD.ShowToolRadius(SelectedToolRadius);
        }
    }

    internal void SelectColourPicker() {
        EndStroke();
        EraserSelected = false;
        ColourPickerSelected = true;
    }

    private void EndStroke() {
        SetMarkerAudio(false);
        newStroke = true;
        hasMousePoint = false;
    }

    private void SetMarkerAudio(bool drawing) {
        if (drawing) {
            if (!markerAudioSource.isPlaying) {
                markerAudioSource.timeSamples = UnityEngine.Random.Range(0, markerAudioSource.clip.samples);
                markerAudioSource.Play();
            }
        } else if (markerAudioSource.isPlaying) {
            markerAudioSource.Stop();
        }
    }

    internal void UndoWhiteboard() {
        EndStroke();
        newAction = false;
        UndoRpc();
    }

    internal void ClearWhiteboard() {
        EndStroke();
        ClearWhiteboardRpc();
    }

    internal string ExportWhiteboard() {
        var exportFolder = Path.Combine(Paths.PluginPath, "lordavex-DrawableWhiteboard", "Exports");
        var fileName = $"Whiteboard_{DateTime.Now:yyyy-MM-dd_HH-mm-ss-fff}.png";
        var exportPath = Path.Combine(exportFolder, fileName);
        try {
            Directory.CreateDirectory(exportFolder);
            File.WriteAllBytes(exportPath, drawingSurface.ExportPng());
            Log.Info("Whiteboard exported to " + exportPath);
            return exportPath;
        } catch (Exception error) {
            Log.Error($"Whiteboard export failed at {exportPath}: {error}");
            return null!;
        }
    }

    private void ChangeBrushRadius(int direction) {
        var requestedRadius = SelectedToolRadius + SelectedRadiusStep * direction;
        var clampedRadius = Mathf.Round(Mathf.Clamp(requestedRadius, HUDSettings.minimumBrushRadius, HUDSettings.maximumBrushRadius) * RayDistance) / RayDistance;
        if (EraserSelected) {
            selectedEraserRadius = clampedRadius;
        } else {
            selectedBrushRadius = clampedRadius;
        }
        EndStroke();
        playerSession.HUD.ShowToolRadius(SelectedToolRadius);
    }

    private void ChangeRadiusStep(int direction) {
        var requestedStep = SelectedRadiusStep + MinimumRadiusStep * direction;
        SelectedRadiusStep = Mathf.Round(Mathf.Clamp(requestedStep, MinimumRadiusStep, HUDSettings.maximumBrushRadius) * RayDistance) / RayDistance;
        playerSession.HUD.ShowToolRadius(SelectedToolRadius);
    }

    private void ReadBoardSave() {
        undoStarts.Clear();
        var save = DawnLib.GetCurrentSave();
        if (save is null) {
            Log.Error("Whiteboard could not find the save");
            return;
        }
        var contract = DawnLib.GetCurrentContract();
        byte[]? contractBoard = null;
        byte[]? contractTools = null;
        var hasSavedBoard = !save.Has(SaveKey) && contract is not null && contract.TryGet<byte[]>(SaveKey, out contractBoard);
        var hasSavedTools = !save.Has(ToolSaveKey) && contract is not null && contract.TryGet<byte[]>(ToolSaveKey, out contractTools);
        if (hasSavedBoard || hasSavedTools) {
            using var saveEdit = save.CreateEditContext();
            if (hasSavedBoard) {
                save.Set(SaveKey, contractBoard);
            }
            if (hasSavedTools) {
                save.Set(ToolSaveKey, contractTools);
            }
        }
        if (save.TryGet<byte[]>(ToolSaveKey, out var toolBytes) && toolBytes is not null) {
            var includesEraserRadius = toolBytes.Length == ToolSaveSize;
            var validSize = toolBytes.Length is LegacyToolSaveSize or ToolSaveSize;
            if (!validSize || toolBytes[3] is < 10 or > 200 || toolBytes[4] is < 10 or > 200 || includesEraserRadius && (toolBytes[5] < 1 || toolBytes[5] > Mathf.RoundToInt(HUDSettings.maximumBrushRadius * RayDistance))) {
                Log.Error("Whiteboard tool save is invalid");
            } else {
                rememberedColour.Value = ((uint)toolBytes[0] << 16) | ((uint)toolBytes[1] << 8) | toolBytes[2];
                rememberedBrushRadius.Value = toolBytes[3];
                rememberedEraserRadius.Value = toolBytes[4];
                if (includesEraserRadius) {
                    rememberedRadiusStep.Value = toolBytes[5];
                }
            }
        }
        if (!save.TryGet<byte[]>(SaveKey, out var bytes) || bytes is null || bytes.Length == 0) {
            points.Clear();
            saveDirty = false;
            return;
        }
        if (bytes.Length % 9 != 0) {
            Log.Error("Whiteboard save has a bad point list");
            return;
        }
        var bytePointCount = bytes.Length / 9;
        if (bytePointCount > 49152) {
            Log.Error("Whiteboard save is over the point limit");
            return;
        }
        for (var index = 0; index < bytePointCount; index++) {
            if (!WhiteboardPoint.ReadBytes(bytes, index * 9).HasValidSaveValues) {
                Log.Error("Whiteboard save has a bad point list");
                return;
            }
        }
        points.Clear();
        for (var index = 0; index < bytePointCount; index++) {
            points.Add(WhiteboardPoint.ReadBytes(bytes, index * 9));
        }
        saveDirty = false;
        pointLimitLogged = bytePointCount >= pointBudget;
        Log.Info($"Whiteboard loaded {bytePointCount} points");
    }

    internal void WriteBoardSave(PersistentDataContainer? _ = null) {
        if (!saveDirty) {
            return;
        }
        var save = DawnLib.GetCurrentSave();
        if (save is null) {
            Log.Error("Whiteboard could not find the save");
            return;
        }
        var bytes = new byte[points.Count * 9];
        var colourRgb = rememberedColour.Value;
        var toolBytes = new[] { (byte)(colourRgb >> 16), (byte)(colourRgb >> 8), (byte)colourRgb, rememberedBrushRadius.Value, rememberedEraserRadius.Value, rememberedRadiusStep.Value };
        for (var index = 0; index < points.Count; index++) {
            points[index].WriteBytes(bytes, index * 9);
        }
        using (var saveEdit = save.CreateEditContext()) {
            save.Set(SaveKey, bytes);
            save.Set(ToolSaveKey, toolBytes);
        }
        saveDirty = false;
    }

    private void PlayerLeft(ulong clientId) {
        if (drawerClientId.Value != clientId) {
            return;
        }
        drawerClientId.Value = NoDrawer;
    }

    [Rpc(SendTo.Server)]
    private void RequestBoardRpc(RpcParams rpcParams = default) {
        if (drawerClientId.Value != NoDrawer) {
            return;
        }
        var sender = rpcParams.Receive.SenderClientId;
        var players = StartOfRound.Instance.allPlayerScripts;
        PlayerControllerB player = null!;
        foreach (var candidate in players) {
            if (candidate != null && candidate.OwnerClientId == sender && candidate.isPlayerControlled) {
                player = candidate;
                break;
            }
        }
        if (player == null || player.isPlayerDead) {
            return;
        }
        var allowedDistance = player.grabDistance + 1f;
        var offset = player.transform.position - interactTrigger.transform.position;
        if (offset.sqrMagnitude > allowedDistance * allowedDistance) {
            return;
        }
        drawerClientId.Value = sender;
    }

    [Rpc(SendTo.Server)]
    private void ReleaseBoardRpc(uint colourRgb, byte brushRadiusTenths, byte eraserRadiusTenths, byte radiusStepTenths, RpcParams rpcParams = default) {
        if (drawerClientId.Value != rpcParams.Receive.SenderClientId) {
            return;
        }
        if (brushRadiusTenths is < 10 or > 200 || eraserRadiusTenths is < 10 or > 200 || radiusStepTenths is < 1 || radiusStepTenths > Mathf.RoundToInt(HUDSettings.maximumBrushRadius * RayDistance)) {
            return;
        }
        rememberedColour.Value = colourRgb & 0xFFFFFFu;
        rememberedBrushRadius.Value = brushRadiusTenths;
        rememberedEraserRadius.Value = eraserRadiusTenths;
        rememberedRadiusStep.Value = radiusStepTenths;
        saveDirty = true;
        drawerClientId.Value = NoDrawer;
    }

    [Rpc(SendTo.Server)]
    private void ClearWhiteboardRpc(RpcParams rpcParams = default) {
        if (drawerClientId.Value != rpcParams.Receive.SenderClientId) {
            return;
        }
        points.Clear();
        undoStarts.Clear();
        pointLimitLogged = false;
        saveDirty = true;
    }

    [Rpc(SendTo.Server)]
    private void UndoRpc(RpcParams rpcParams = default) {
        if (drawerClientId.Value != rpcParams.Receive.SenderClientId || undoStarts.Count == 0) {
            return;
        }
        var lastStart = undoStarts.Count - 1;
        var removeStart = undoStarts[lastStart];
        undoStarts.RemoveAt(lastStart);
        for (var index = points.Count - 1; index >= removeStart; index--) {
            points.RemoveAt(index);
        }
        pointLimitLogged = false;
        saveDirty = true;
        Log.Debug("Whiteboard undid one action");
    }
}
