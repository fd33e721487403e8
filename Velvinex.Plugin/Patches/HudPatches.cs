using HarmonyLib;
using UnityEngine;
using Velvinex.Plugin.Handling;
using Velvinex.Plugin.Visual;

namespace Velvinex.Plugin.Patches;

[HarmonyPatch]
public static class HudPatches
{
    // Create the widgets once the canvas exists: plugin Awake runs before it.
    [HarmonyPatch(typeof(GUIManager), "Start"), HarmonyPostfix]
    public static void CreateWidgets(GUIManager __instance) =>
        PelrirexHooks.Hud?.Attach(__instance);

    // Swaps the reticle vanilla picks for the carabiner one while a link action is possible.
    [HarmonyPatch(typeof(GUIManager), nameof(GUIManager.SetReticle)), HarmonyPrefix]
    public static void KeepCarabinerReticle(ref GameObject? activeReticle)
    {
        // Only replaces a reticle the game actually shows; a hidden (null) one stays hidden.
        if (activeReticle != null && PelrirexHooks.ShowCarabinerReticle
            && PelrirexHooks.Hud != null && PelrirexHooks.Hud.Reticle != null)
            activeReticle = PelrirexHooks.Hud.Reticle;
    }

    // Refreshes the vanilla prompt when a rope's text changed, then shows the link widgets.
    [HarmonyPatch(typeof(GUIManager), nameof(GUIManager.UpdateReticle)), HarmonyPostfix]
    public static void UpdateWidgets(GUIManager __instance)
    {
        var mine = __instance.currentInteractable as RopeInteractible;
        bool onRope = mine != null;
        // A rope's text can change while it stays the current interactable, so compare the text
        // and refresh.
        if (onRope && __instance.interactPromptText!.text != mine!.GetInteractionText())
            __instance.RefreshInteractablePrompt();
        // The release line is left out while the vanilla prompt already shows it.
        bool interactPromptVisible = onRope && __instance.interactPromptPrimary!.activeSelf;
        // A null text drops the release line, because the game's prompt already shows it.
        var link    = new HudPromptLine(PelrirexHooks.ReleasePrompt && interactPromptVisible ? null : PelrirexHooks.LinkPrompt,
            PelrirexHooks.LinkKeyPath);
        var pull    = new HudPromptLine(PelrirexHooks.PullPrompt,   PelrirexHooks.PullKeyPath);
        var unwind  = new HudPromptLine(PelrirexHooks.UnwindPrompt, PelrirexHooks.UnwindKeyPath);
        PelrirexHooks.Hud?.Show(__instance, PelrirexHooks.ShowCarabinerReticle, link, pull, unwind,
            onRope ? mine!.PartnerName : null, onRope ? mine!.Color : Color.white, PelrirexHooks.Hook);
    }

    // Shows the link hold progress on the item-use fill when nothing else fills it.
    [HarmonyPatch(typeof(UI_UseItemProgress), nameof(UI_UseItemProgress.UpdateFillAmount)), HarmonyPostfix]
    public static void ShowLinkHoldProgress(UI_UseItemProgress __instance, ref bool __result)
    {
        // The game's own fill wins, and progress 0 leaves the bar untouched.
        if (__result || PelrirexHooks.LinkHoldProgress <= 0f)
            return;
        __instance.fill.fillAmount = PelrirexHooks.LinkHoldProgress;
        // Returning true tells the caller the bar has a fill to show.
        __result = true;
    }

    // Keeps the cursor shown and input blocked while the config window is open.
    [HarmonyPatch(typeof(GUIManager), "UpdateWindowStatus"), HarmonyPostfix]
    public static void BlockInputForConfigWindow(GUIManager __instance)
    {
        if (!PelrirexHooks.ConfigWindowOpen)
            return;
        __instance.windowShowingCursor = true;
        __instance.windowBlockingInput = true;
    }
}
