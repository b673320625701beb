// Stand-in for the game's own types (the global namespace and GameNetcodeStuff): the fields and
// methods that the plug-in reads. Each input handler that the plug-in patches prints one line
// naming itself, so a run shows whether it ran; patched methods are never inlined.
using System;
using System.Runtime.CompilerServices;
using Dawn;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using GameNetcodeStuff;

public static class GameLog
{
  public static void Ran(string handler) => Console.WriteLine($"[Game] {handler}");
}

public class UnlockableItem
{
  public string unlockableName;
  public GameObject prefabObject;
}

public class InteractEvent : UnityEvent<PlayerControllerB>
{
}

public class InteractTrigger : MonoBehaviour
{
  public string hoverTip = "Interact : [E]";
  public string disabledHoverTip = "";
  public Sprite hoverIcon;
  public bool interactable = true;
  public InteractEvent onInteract = new();
}

public class PlaceableShipObject : MonoBehaviour
{
}

public class EnemyAI : NetworkBehaviour
{
}

public class GrabbableObject : NetworkBehaviour
{
}

[Serializable]
public class HUDElement
{
  public CanvasGroup canvasGroup;
  public float targetAlpha = 1f;
}

public class HUDManager : NetworkBehaviour
{
  public static HUDManager Instance { get; private set; }
  public TextMeshProUGUI[] controlTipLines;
  public HUDElement Inventory, Chat, PlayerInfo, InstabilityCounter, Clock, Compass;
  public GameObject HUDContainer;

  private void Awake() => Instance = this;
  [MethodImpl(MethodImplOptions.NoInlining)] public void SubmitChat_performed() => GameLog.Ran("HUDManager.SubmitChat_performed");
  [MethodImpl(MethodImplOptions.NoInlining)] public void EnableChat_performed() => GameLog.Ran("HUDManager.EnableChat_performed");
  [MethodImpl(MethodImplOptions.NoInlining)] public void OpenMenu_performed() => GameLog.Ran("HUDManager.OpenMenu_performed");
  [MethodImpl(MethodImplOptions.NoInlining)] public void PingScan_performed() => GameLog.Ran("HUDManager.PingScan_performed");
}

public class StartOfRound : NetworkBehaviour
{
  public static StartOfRound Instance { get; private set; }
  public PlayerControllerB[] allPlayerScripts;
  private void Awake() => Instance = this;
}

public class QuickMenuManager : MonoBehaviour
{
  [MethodImpl(MethodImplOptions.NoInlining)] public void OpenQuickMenu() => GameLog.Ran("QuickMenuManager.OpenQuickMenu");
}

public class ShipBuildModeManager : NetworkBehaviour
{
  public static ShipBuildModeManager Instance { get; private set; }
  public bool InBuildMode;
  private void Awake() => Instance = this;

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void EnterBuildMode()
  {
    GameLog.Ran("ShipBuildModeManager.EnterBuildMode");
    InBuildMode = true;
  }

  public void CancelBuildMode(bool cancelBeforePlacement = true) => InBuildMode = false;
}

public class GameNetworkManager : MonoBehaviour
{
  public static GameNetworkManager Instance { get; private set; }
  public PlayerControllerB localPlayerController;
  private void Awake() => Instance = this;

  /// <summary>
  /// Lets every mod put its data into the current save, then writes the save.
  /// </summary>
  public void SaveGame()
  {
    var save = DawnLib.GetCurrentSave();
    DawnSaveEvents.CollectData(save);
    save.Save();
    GameLog.Ran("GameNetworkManager.SaveGame");
  }

  [MethodImpl(MethodImplOptions.NoInlining)] public void ResetSavedGameValues() => GameLog.Ran("GameNetworkManager.ResetSavedGameValues");
}

namespace GameNetcodeStuff
{
  public class PlayerControllerB : NetworkBehaviour
  {
    public Camera gameplayCamera;
    public Transform localVisor;
    public SkinnedMeshRenderer thisPlayerModelArms;
    public RawImage playerScreen;
    public Image cursorIcon;
    public TextMeshProUGUI cursorTip;
    public InteractTrigger hoveringOverTrigger, previousHoveringOverTrigger;
    public EnemyAI inAnimationWithEnemy;
    public GrabbableObject currentlyHeldObjectServer;
    public Vector2 moveInputVector;
    public float grabDistance = 3f;
    public bool disableMoveInput, disableLookInput, disableInteract, isPlayerDead, isPlayerControlled = true, isHoldingObject, twoHanded;

    /// <summary>
    /// Finds the trigger the camera looks at within reach and shows its tip, or its disabled tip.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHoverTipAndCurrentInteractTrigger()
    {
      var hits = new RaycastHit[8];
      var ray = new Ray(gameplayCamera.transform.position, gameplayCamera.transform.forward);
      int count = Physics.RaycastNonAlloc(ray, hits, grabDistance, ~0, QueryTriggerInteraction.Collide);
      previousHoveringOverTrigger = hoveringOverTrigger;
      hoveringOverTrigger = null;
      for (int i = 0; i < count && hoveringOverTrigger == null; i++) hoveringOverTrigger = hits[i].collider.GetComponent<InteractTrigger>();
      cursorIcon.enabled = hoveringOverTrigger != null;
      cursorIcon.sprite = hoveringOverTrigger?.hoverIcon;
      cursorTip.text = hoveringOverTrigger == null ? "" : hoveringOverTrigger.interactable ? hoveringOverTrigger.hoverTip : hoveringOverTrigger.disabledHoverTip;
    }

    /// <summary>
    /// The game's input callbacks of these names take an InputAction.CallbackContext, but these
    /// stubs take none. Among the _performed handlers, only Interact_performed does more than
    /// print.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact_performed()
    {
      GameLog.Ran("PlayerControllerB.Interact_performed");
      if (hoveringOverTrigger != null && hoveringOverTrigger.interactable && !disableInteract) hoveringOverTrigger.onInteract.Invoke(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportPlayer(Vector3 pos)
    {
      GameLog.Ran("PlayerControllerB.TeleportPlayer");
      transform.position = pos;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void ItemSecondaryUse_performed() => GameLog.Ran("PlayerControllerB.ItemSecondaryUse_performed");
    [MethodImpl(MethodImplOptions.NoInlining)] public void ItemTertiaryUse_performed() => GameLog.Ran("PlayerControllerB.ItemTertiaryUse_performed");
    [MethodImpl(MethodImplOptions.NoInlining)] public void QEItemInteract_performed() => GameLog.Ran("PlayerControllerB.QEItemInteract_performed");
    [MethodImpl(MethodImplOptions.NoInlining)] public void ActivateItem_performed() => GameLog.Ran("PlayerControllerB.ActivateItem_performed");
    [MethodImpl(MethodImplOptions.NoInlining)] public void ActivateItem_canceled() => GameLog.Ran("PlayerControllerB.ActivateItem_canceled");
    [MethodImpl(MethodImplOptions.NoInlining)] public void Discard_performed() => GameLog.Ran("PlayerControllerB.Discard_performed");
    [MethodImpl(MethodImplOptions.NoInlining)] public void ScrollMouse_performed() => GameLog.Ran("PlayerControllerB.ScrollMouse_performed");
    [MethodImpl(MethodImplOptions.NoInlining)] public void UseUtilitySlot_performed() => GameLog.Ran("PlayerControllerB.UseUtilitySlot_performed");
    [MethodImpl(MethodImplOptions.NoInlining)] public void InspectItem_performed() => GameLog.Ran("PlayerControllerB.InspectItem_performed");
    [MethodImpl(MethodImplOptions.NoInlining)] public void OpenMenu_performed() => GameLog.Ran("PlayerControllerB.OpenMenu_performed");
    [MethodImpl(MethodImplOptions.NoInlining)] public void Jump_performed() => GameLog.Ran("PlayerControllerB.Jump_performed");
    [MethodImpl(MethodImplOptions.NoInlining)] public void Crouch_performed() => GameLog.Ran("PlayerControllerB.Crouch_performed");
    [MethodImpl(MethodImplOptions.NoInlining)] public void Emote1_performed() => GameLog.Ran("PlayerControllerB.Emote1_performed");
    [MethodImpl(MethodImplOptions.NoInlining)] public void Emote2_performed() => GameLog.Ran("PlayerControllerB.Emote2_performed");
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetFreeCamera_performed() => GameLog.Ran("PlayerControllerB.SetFreeCamera_performed");
    [MethodImpl(MethodImplOptions.NoInlining)] public void SpeedCheat_performed() => GameLog.Ran("PlayerControllerB.SpeedCheat_performed");
  }
}
