/*
 * A postfix on the interactable raycast acts on the default raycast only. It puts the held rope in
 * the result outright, while an aimed rope only fills a result that holds no real interactable.
 */
using HarmonyLib;

namespace Velvinex.Plugin.Patches;

[HarmonyPatch(typeof(Interaction), nameof(Interaction.DoInteractableRaycasts))]
public static class InteractionPatches
{
    // Only the default raycast, without an override distance, is affected.
    private const float DefaultDistance = -1f;

    [HarmonyPostfix]
    public static void ApplyRopePriority(ref IInteractible? interactableResult, float overrideDistance)
    {
        if (overrideDistance != DefaultDistance)
            return;
        if (PelrirexHooks.HeldRope != null)
        {
            // Returning here keeps an aimed rope from replacing the held one.
            interactableResult = PelrirexHooks.HeldRope;
            return;
        }
        // Loses to a real interactable.
        if (PelrirexHooks.AimedRope != null && interactableResult as UnityEngine.Object == null)
            interactableResult = PelrirexHooks.AimedRope;
    }
}
