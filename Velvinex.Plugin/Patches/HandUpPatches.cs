using HarmonyLib;
using Velvinex.Plugin.Links;

namespace Velvinex.Plugin.Patches;

[HarmonyPatch]
public static class HandUpPatches
{
    // Lets the local player help the hand-up target, and lets tied partners help
    // the local player while helpless.
    [HarmonyPatch(typeof(CharacterGrabbing), nameof(CharacterGrabbing.TargetCanBeHelped), typeof(Character), typeof(Character)),
     HarmonyPostfix]
    public static void HelpTiedTeammate(Character target, Character helper, ref bool __result)
    {
        // Only widens the game's answer, never revokes it; nobody helps themselves.
        if (__result || target == helper)
            return;
        // HandUpTarget 0 means no target, so it never matches.
        if (helper.IsLocal && PelrirexHooks.HandUpTarget != 0
            && PelrirexHooks.HandUpTarget == CharacterDirectory.ActorOf(target))
        {
            __result = true;
            return;
        }
        // TiedPartners leaves out anchor links, so an anchor never counts as a helper.
        if (target.IsLocal && PelrirexHooks.LocalHelpless
            && PelrirexHooks.TiedPartners.Contains(CharacterDirectory.ActorOf(helper)))
            __result = true;
    }
}
