/*
 * A Harmony postfix on the character camera step passes the camera transform, the look direction
 * and the published camera flags to the shared hanging-camera object, once a local character
 * exists.
 */
using HarmonyLib;
using UnityEngine;

namespace Velvinex.Plugin.Patches;

// Steadies the main camera while the local character is tied or hanging.
[HarmonyPatch]
public static class CameraPatches
{
    [HarmonyPatch(typeof(MainCameraMovement), "CharacterCam"), HarmonyPostfix]
    public static void SteadyWhileTied(MainCameraMovement __instance)
    {
        var local = Character.localCharacter;
        if (local == null || PelrirexHooks.HangingCamera == null)
            return;
        PelrirexHooks.HangingCamera.Apply(__instance.transform, local.data.lookDirection,
            PelrirexHooks.StableCamera, PelrirexHooks.CameraHanging, Time.deltaTime);
    }
}
