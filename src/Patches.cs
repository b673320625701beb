/*
 * Harmony patches that link the game's player, HUD and menu code to the whiteboard. While the
 * board is open, the listed input handlers are skipped, and a local teleport closes the board
 * first. A save reset also resets the board's save, and hovering over the board with full hands
 * changes the prompt text. The patches reach the board only through its static Instance and IsOpen
 * members.
 */
using DrawableWhiteboard.Behaviours;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace DrawableWhiteboard;

internal static class Patches
{
    /// <summary>
    /// A Harmony prefix that returns false skips the original method, so every listed handler does
    /// nothing while a board is open and runs normally otherwise; the check ignores which player or
    /// HUD instance is calling.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Interact_performed))]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.ItemSecondaryUse_performed))]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.ItemTertiaryUse_performed))]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.QEItemInteract_performed))]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.ActivateItem_performed))]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.ActivateItem_canceled))]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Discard_performed))]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.ScrollMouse_performed))]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.UseUtilitySlot_performed))]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.InspectItem_performed))]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.OpenMenu_performed))]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Jump_performed))]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Crouch_performed))]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Emote1_performed))]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Emote2_performed))]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SetFreeCamera_performed))]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SpeedCheat_performed))]
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.SubmitChat_performed))]
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.EnableChat_performed))]
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.OpenMenu_performed))]
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.PingScan_performed))]
    [HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.OpenQuickMenu))]
    [HarmonyPatch(typeof(ShipBuildModeManager), nameof(ShipBuildModeManager.EnterBuildMode))]
    [HarmonyPrefix]
    static bool BlockInputMegaPrefix() => !Behaviours.DrawableWhiteboard.IsOpen;

    /// <summary>
    /// Referenced by string rather than nameof, so a renamed game method would only show up when
    /// patching runs.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "TeleportPlayer")]
    [HarmonyPrefix]
    static void TeleportPlayerPrefix(PlayerControllerB __instance)
    {
        // Only the local player's teleport leaves the board, and because this is a prefix, that
        // happens before the player is moved.
        if (__instance == GameNetworkManager.Instance.localPlayerController
            && Behaviours.DrawableWhiteboard.Instance != null)
        {
            Behaviours.DrawableWhiteboard.Instance.StopUsingBoard(true);
        }
    }

    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.ResetSavedGameValues))]
    [HarmonyPrefix]
    static void ResetSavedGameValuesPrefix()
    {
        // Runs before the game's own reset, and only when a board instance exists.
        if (Behaviours.DrawableWhiteboard.Instance != null)
        {
            Behaviours.DrawableWhiteboard.Instance.WriteBoardSave(null);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SetHoverTipAndCurrentInteractTrigger))]
    [HarmonyPostfix]
    static void SetHoverTipAndCurrentInteractTriggerPostfix(PlayerControllerB __instance)
    {
        // As a postfix, this runs after the game has written the hover tip, so the text set here
        // is what the player sees; all four conditions must hold, so a board marked
        // non-interactable keeps the game's text.
        if (__instance == GameNetworkManager.Instance.localPlayerController
            && Behaviours.DrawableWhiteboard.Instance != null
            && __instance.hoveringOverTrigger == Behaviours.DrawableWhiteboard.Instance.interactTrigger
            && Behaviours.DrawableWhiteboard.Instance.interactTrigger.interactable)
        {
            // Prevent putting stuff on board while holding something
            if (__instance.isHoldingObject
                || __instance.currentlyHeldObjectServer != null
                || __instance.twoHanded)
            {
                __instance.cursorTip.text = "[Hands full]";
            }
        }
    }
}
