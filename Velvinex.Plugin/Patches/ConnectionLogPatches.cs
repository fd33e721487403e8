using HarmonyLib;

namespace Velvinex.Plugin.Patches;

/// <summary>
/// Keeps the latest log in PelrirexHooks; each Awake overwrites the previous one.
/// </summary>
[HarmonyPatch]
public static class ConnectionLogPatches
{
    [HarmonyPatch(typeof(PlayerConnectionLog), "Awake"), HarmonyPostfix]
    public static void Remember(PlayerConnectionLog __instance) =>
        PelrirexHooks.ConnectionLog = __instance;
}
