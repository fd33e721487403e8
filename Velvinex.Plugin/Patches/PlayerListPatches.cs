using HarmonyLib;

namespace Velvinex.Plugin.Patches;

[HarmonyPatch]
public static class PlayerListPatches
{
    // Stale graphics outlive their scene, so the cache is rebuilt each run.
    [HarmonyPatch(typeof(GUIManager), "Start"), HarmonyPostfix]
    public static void ForgetRows() => PelrirexHooks.Badges?.Forget();

    // Badges the player-list rows, using the default reticle's material.
    [HarmonyPatch(typeof(AudioLevels), "Update"), HarmonyPostfix]
    public static void ShowLinkBadges(AudioLevels __instance)
    {
        // Skipped until GUIManager exists, since the badges borrow its reticle material.
        if (GUIManager.instance != null)
            PelrirexHooks.Badges?.Show(__instance,
                GUIManager.instance.reticleDefaultImage.material);
    }
}
