/*
 * Locks one player into a whiteboard drawing view and later undoes it. The constructor first
 * snapshots state that will change: the input flags, the camera's local pose, the cursor, the
 * visor and arms, every player renderer's forceRenderingOff flag and six HUD elements' canvas
 * values. It then calls KeepOpen to hide and lock all of them, and spawns the drawing HUD.
 * KeepOpen writes only fixed values, so it can be called again to reassert the lock. Close writes
 * every snapshot back and destroys the HUD.
 */
using System;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;

namespace DrawableWhiteboard.Behaviours;

internal class WhiteboardPlayerSession
{
    private readonly HUDElement[] hiddenHUDElements;
    private readonly TextMeshProUGUI[] controlTipLines;
    /// <summary>
    /// One saved tuple per entry of hiddenHUDElements, at the same index, so Close can restore each
    /// element.
    /// </summary>
    private readonly (float alpha, float targetAlpha, bool interactable, bool blocksRaycasts)[] oldHUDValues;
    private readonly Vector3 oldCameraLocalPosition;
    private readonly Quaternion oldCameraLocalRotation;
    private readonly CursorLockMode oldCursorLockMode;
    private readonly bool oldCursorVisible;
    private readonly bool oldDisableMoveInput;
    private readonly bool oldDisableLookInput;
    private readonly bool oldDisableInteract;
    private readonly bool oldVisorActive;
    private readonly bool oldArmsEnabled;
    private readonly Renderer[] playerRenderers;
    /// <summary>
    /// Parallel to playerRenderers: the original forceRenderingOff flag of each renderer, index for
    /// index.
    /// </summary>
    private readonly bool[] oldPlayerRendererForceRenderingOff;
    internal readonly WhiteboardHUD HUD;
    internal PlayerControllerB Player { get; }

    internal WhiteboardPlayerSession
        (PlayerControllerB player, Transform cameraPosition, WhiteboardHUDSettings settings)
    {
        Player = player;
        oldDisableMoveInput = player.disableMoveInput;
        oldDisableLookInput = player.disableLookInput;
        oldDisableInteract = player.disableInteract;
        // Saved in local space because KeepOpen moves the camera in world space to the board's
        // camera point; Close puts back this local pose relative to the camera's parent.
        oldCameraLocalPosition = player.gameplayCamera.transform.localPosition;
        oldCameraLocalRotation = player.gameplayCamera.transform.localRotation;
        oldCursorLockMode = Cursor.lockState;
        oldCursorVisible = Cursor.visible;
        oldVisorActive = player.localVisor.gameObject.activeSelf;
        oldArmsEnabled = player.thisPlayerModelArms.enabled;
        // Collects renderers from every player, including inactive children, so all player models
        // are hidden, not just this player's.
        var renderers = new System.Collections.Generic.List<Renderer>();
        foreach (var playerScript in StartOfRound.Instance.allPlayerScripts)
            renderers.AddRange(playerScript.GetComponentsInChildren<Renderer>(true));
        playerRenderers = renderers.ToArray();
        oldPlayerRendererForceRenderingOff = new bool[playerRenderers.Length];
        for (int i = 0; i < playerRenderers.Length; i++)
        {
            // Each flag is saved before it is forced on; the other order would save true and leave
            // models hidden after Close.
            oldPlayerRendererForceRenderingOff[i] = playerRenderers[i].forceRenderingOff;
            playerRenderers[i].forceRenderingOff = true;
        }

        var hud = HUDManager.Instance;
        controlTipLines = hud.controlTipLines;
        hiddenHUDElements = new[]
        {
            hud.Inventory,
            hud.Chat,
            hud.PlayerInfo,
            hud.InstabilityCounter,
            hud.Clock,
            hud.Compass
        };
        oldHUDValues = new (float, float, bool, bool)[hiddenHUDElements.Length];
        // Captured before KeepOpen zeroes these values; otherwise Close would restore invisible,
        // non-interactive elements.
        for (int i = 0; i < hiddenHUDElements.Length; i++)
        {
            var group = hiddenHUDElements[i].canvasGroup;
            oldHUDValues[i] = (group.alpha, hiddenHUDElements[i].targetAlpha,
                group.interactable, group.blocksRaycasts);
        }

        player.localVisor.gameObject.SetActive(false);
        player.thisPlayerModelArms.enabled = false;
        KeepOpen(cameraPosition);

        // Spawned under the HUD container's parent rather than inside the container, with
        // worldPositionStays false so the prefab's local layout is kept.
        HUD = UnityEngine.Object.Instantiate(settings.hudPrefab, hud.HUDContainer.transform.parent, false);
        HUD.name = "Drawable whiteboard HUD";
        HUD.Open(settings);
    }

    internal void KeepOpen(Transform cameraPosition)
    {
        Player.disableMoveInput = true;
        Player.disableLookInput = true;
        Player.disableInteract = true;
        // Clears any movement input left over from before the lock.
        Player.moveInputVector = Vector2.zero;
        Player.gameplayCamera.transform.
            SetPositionAndRotation(cameraPosition.position, cameraPosition.rotation);
        Player.cursorIcon.enabled = false;
        Player.cursorTip.text = string.Empty;
        Player.localVisor.gameObject.SetActive(false);
        Player.thisPlayerModelArms.enabled = false;
        // Destroyed renderers compare equal to null in Unity, so they are skipped instead of
        // throwing.
        foreach (var playerRenderer in playerRenderers)
            if (playerRenderer != null)
                playerRenderer.forceRenderingOff = true;
        foreach (var tip in controlTipLines)
            tip.alpha = 0f;
        // The cursor is unlocked but stays hidden.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = false;
        foreach (var element in hiddenHUDElements)
        {
            element.canvasGroup.alpha = 0f;
            element.targetAlpha = 0f;
            element.canvasGroup.interactable = false;
            element.canvasGroup.blocksRaycasts = false;
        }
    }

    internal void Close()
    {
        Player.disableMoveInput = oldDisableMoveInput;
        Player.disableLookInput = oldDisableLookInput;
        Player.disableInteract = oldDisableInteract;
        Player.gameplayCamera.transform.SetLocalPositionAndRotation(oldCameraLocalPosition, oldCameraLocalRotation);
        Player.localVisor.gameObject.SetActive(oldVisorActive);
        Player.thisPlayerModelArms.enabled = oldArmsEnabled;
        for (int i = 0; i < playerRenderers.Length; i++)
            if (playerRenderers[i] != null)
                playerRenderers[i].forceRenderingOff = oldPlayerRendererForceRenderingOff[i];
        // Hover triggers are cleared so no interaction target from before the session carries
        // over.
        Player.hoveringOverTrigger = null;
        Player.previousHoveringOverTrigger = null;
        Player.cursorIcon.enabled = false;
        Player.cursorTip.text = string.Empty;
        // Control tips are set fully visible instead of restored from a snapshot, since their
        // alpha was never saved.
        foreach (var tip in controlTipLines)
            tip.alpha = 1f;
        Cursor.lockState = oldCursorLockMode;
        Cursor.visible = oldCursorVisible;

        for (int i = 0; i < hiddenHUDElements.Length; i++)
        {
            var group = hiddenHUDElements[i].canvasGroup;
            group.alpha = oldHUDValues[i].alpha;
            hiddenHUDElements[i].targetAlpha = oldHUDValues[i].targetAlpha;
            group.interactable = oldHUDValues[i].interactable;
            group.blocksRaycasts = oldHUDValues[i].blocksRaycasts;
        }

        UnityEngine.Object.Destroy(HUD.gameObject);
    }
}
