using HarmonyLib;
using UnityEngine;

namespace Velvinex.Plugin.Patches
{
    /// <summary>
    /// Dresses vanilla's rope gauge as the rope the player is carrying: it takes the rope's
    /// own segment count and tints the segments with the rope's colour.
    /// </summary>
    [HarmonyPatch]
    public static class RopeGaugePatches
    {
        /// <summary>
        /// Four gauge segments per metre, so a 10 m rope shows 40 segments.
        /// </summary>
        private const float MetersPerSegment = 0.25f;

        /// <summary>
        /// Keeps the gauge up while the player is holding a rope, sized to the rope in hand. The
        /// original method is skipped in that case.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(GUIManager), "UpdateRope")]
        public static bool ShowHeldRope(GUIManager __instance)
        {
            // Any item in hand takes over the gauge. The tint is undone first so vanilla's gauge
            // is never left in the rope's colour.
            if (PelrirexHooks.HeldRopeLength <= 0f ||
                Character.localCharacter.data.currentItem != null)
            {
                PelrirexHooks.GaugeTint.Restore(__instance.ui_rope);
                return true;
            }

            __instance.ui_rope.gameObject.SetActive(true);

            if (PelrirexHooks.HeldRopeColor.HasValue)
            {
                PelrirexHooks.GaugeTint.Paint(__instance.ui_rope, PelrirexHooks.HeldRopeColor.Value, PelrirexHooks.HeldRopeTint);
            }
            else
            {
                PelrirexHooks.GaugeTint.Restore(__instance.ui_rope);
            }

            // Rounded to the nearest segment: 2.6 m gives 10.4, shown as 10.
            __instance.ui_rope.UpdateRope(Mathf.RoundToInt(PelrirexHooks.HeldRopeLength / MetersPerSegment));
            // Skips the original UpdateRope, which would otherwise redraw the gauge over the held
            // rope.
            return false;
        }
    }
}
