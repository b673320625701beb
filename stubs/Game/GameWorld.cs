// Stand-in for the game's ship scene (engine scenes are not written): a builder that makes the
// network host, three players (0 and 1 within reach of the whiteboard spot, 2 far away), the HUD
// manager with its six elements and control tips on a 1280x720 overlay canvas, the build-mode and
// quick-menu managers, the event system, input devices and the vanilla "shower" unlockable, with
// the unlockables registry frozen. Sprites, fonts and sounds are blank placeholders.
using Dawn;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public static class GameWorld
{
  public const float ScreenWidth = 1280f, ScreenHeight = 720f;
  public static readonly Vector3 WhiteboardSpot = new(0f, 1.5f, 0f);

  public static RectTransform HUDCanvas { get; private set; }
  public static PlayerControllerB[] Players { get; private set; }

  /// <summary>
  /// A UI object laid out at (x, y) from its parent's centre, w by h pixels.
  /// </summary>
  public static T UIObject<T>(string name, Transform parent, float x, float y, float w, float h, bool raycastTarget = true) where T : Component
  {
    var gameObject = new GameObject(name, typeof(RectTransform));
    var rect = (RectTransform)gameObject.transform;
    rect.SetParent(parent, false);
    rect.anchoredPosition = new Vector2(x, y);
    rect.sizeDelta = new Vector2(w, h);
    var component = rect is T self ? self : gameObject.AddComponent<T>();
    if (component is Graphic graphic) graphic.raycastTarget = raycastTarget;
    return component;
  }

  public static void Build(bool withShower = true)
  {
    new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
    EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();
    InputSystem.AddDevice<Mouse>();
    InputSystem.AddDevice<Keyboard>();

    var canvas = new GameObject("Canvas", typeof(RectTransform));
    HUDCanvas = (RectTransform)canvas.transform;
    // Set by hand here, whereas in Unity a screen-space overlay canvas drives its own
    // RectTransform to the screen's size and centre; the values match a 1280x720 screen, so
    // positions from UIObject come out as screen pixels with (0, 0) at the bottom left.
    HUDCanvas.position = new Vector3(ScreenWidth / 2f, ScreenHeight / 2f, 0f);
    HUDCanvas.sizeDelta = new Vector2(ScreenWidth, ScreenHeight);
    canvas.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
    var playerScreen = UIObject<RawImage>("PlayerScreen", HUDCanvas, 0f, 0f, ScreenWidth, ScreenHeight, false);
    var container = UIObject<RectTransform>("HUDContainer", HUDCanvas, 0f, 0f, ScreenWidth, ScreenHeight);
    var font = new TMP_FontAsset { name = "Game font", material = new Material("Game font material", 1) };
    var hudObject = new GameObject("HUDManager");
    hudObject.SetActive(false);
    var hud = hudObject.AddComponent<HUDManager>();
    hud.HUDContainer = container.gameObject;
    hud.controlTipLines = new TextMeshProUGUI[3];
    for (int i = 0; i < 3; i++)
    {
      hud.controlTipLines[i] = UIObject<TextMeshProUGUI>("ControlTip" + i, container, 560f, 300f - 30f * i, 140f, 30f, false);
      hud.controlTipLines[i].font = font;
    }
    HUDElement Element(string name) => new() { canvasGroup = UIObject<CanvasGroup>(name, container, 0f, 0f, 10f, 10f) };
    (hud.Inventory, hud.Chat, hud.PlayerInfo) = (Element("Inventory"), Element("Chat"), Element("PlayerInfo"));
    (hud.InstabilityCounter, hud.Clock, hud.Compass) = (Element("InstabilityCounter"), Element("Clock"), Element("Compass"));
    hudObject.SetActive(true);

    Players = new PlayerControllerB[3];
    Vector3[] places = [new(0.3f, 0f, -1.6f), new(1f, 0f, -1.5f), new(0f, 0f, -20f)];
    for (int i = 0; i < Players.Length; i++)
    {
      var playerObject = new GameObject("Player" + i);
      playerObject.transform.position = places[i];
      var player = Players[i] = playerObject.AddComponent<PlayerControllerB>();
      player.gameplayCamera = new GameObject("GameplayCamera").AddComponent<Camera>();
      player.gameplayCamera.transform.SetParent(playerObject.transform, false);
      player.gameplayCamera.transform.localPosition = new Vector3(0f, 1.5f, 0f);
      player.gameplayCamera.fieldOfView = 66f;
      player.gameplayCamera.aspect = ScreenWidth / ScreenHeight;
      player.localVisor = new GameObject("Visor").transform;
      player.localVisor.SetParent(player.gameplayCamera.transform, false);
      player.thisPlayerModelArms = new GameObject("Arms").AddComponent<SkinnedMeshRenderer>();
      player.thisPlayerModelArms.transform.SetParent(player.gameplayCamera.transform, false);
      new GameObject("Body").AddComponent<SkinnedMeshRenderer>().transform.SetParent(playerObject.transform, false);
      player.playerScreen = playerScreen;
      player.cursorIcon = UIObject<Image>("CursorIcon" + i, HUDCanvas, 0f, 20f, 20f, 20f, false);
      player.cursorTip = UIObject<TextMeshProUGUI>("CursorTip" + i, HUDCanvas, 0f, -20f, 300f, 30f, false);
      playerObject.AddComponent<NetworkObject>().SpawnWithOwnership((ulong)i);
    }
    new GameObject("StartOfRound").AddComponent<StartOfRound>().allPlayerScripts = Players;
    new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = Players[0];
    new GameObject("QuickMenuManager").AddComponent<QuickMenuManager>();
    new GameObject("ShipBuildModeManager").AddComponent<ShipBuildModeManager>();

    LethalContent.Unlockables = new Registry<DawnUnlockableItemInfo>();
    if (withShower)
    {
      var shower = new GameObject("ShowerPrefab");
      shower.SetActive(false);
      new GameObject("ShowerTrigger").AddComponent<InteractTrigger>().transform.SetParent(shower.transform, false);
      shower.GetComponentInChildren<InteractTrigger>(true).hoverIcon = new Sprite { name = "Hand icon" };
      var placeable = new GameObject("ShowerPlaceable");
      placeable.transform.SetParent(shower.transform, false);
      placeable.AddComponent<PlaceableShipObject>();
      placeable.AddComponent<AudioSource>().outputAudioMixerGroup = new AudioMixerGroup { name = "SFX" };
      LethalContent.Unlockables.Register(NamespacedKey<DawnUnlockableItemInfo>.Vanilla("shower"),
        new DawnUnlockableItemInfo(new UnlockableItem { unlockableName = "Shower", prefabObject = shower }));
    }
    LethalContent.Unlockables.Freeze();
  }
}
