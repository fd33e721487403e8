using System.Collections.Generic;
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Handling;
using Velvinex.Plugin.Visual;

namespace Velvinex.Plugin.Patches
{
    /// <summary>
    /// Shared state between the thin Harmony patches and the Unity behaviours: what the
    /// camera is aimed at, what the player holds, whether a link is being prepared.
    /// </summary>
    public static class PelrirexHooks
    {
        /// <summary>
        /// Read by the behaviours each frame. Null when the camera is aimed at no rope.
        /// </summary>
        public static RopeInteractible AimedRope { get; set; }

        /// <summary>The rope the player is holding.</summary>
        public static RopeInteractible HeldRope { get; set; }

        public static bool ShowCarabinerReticle { get; set; }
        public static float LinkHoldProgress { get; set; }
        public static string LinkPrompt { get; set; }
        public static bool ReleasePrompt { get; set; }
        public static string PullPrompt { get; set; }

        public static string PullKeyPath { get; set; }

        public static string UnwindPrompt { get; set; }
        public static string UnwindKeyPath { get; set; }
        public static string LinkKeyPath { get; set; }
        /// <summary>
        /// Zero or less means no rope is in hand, and the gauge patch then leaves vanilla's gauge
        /// alone.
        /// </summary>
        public static float HeldRopeLength { get; set; }

        public static VanillaRopeSpool Spool { get; set; }

        public static CarabinerHud Hud { get; set; }

        public static PlayerListBadges Badges { get; set; }

        /// <summary>Spool colour of the rope in hand, or null when it follows the item color.</summary>
        public static UnityEngine.Color? HeldRopeColor { get; set; }

        /// <summary>Tint strength used when painting the gauge with the held rope's colour.</summary>
        public static float HeldRopeTint { get; set; }

        /// <summary>
        /// The gauge patch calls this without a null check, so it must be assigned before
        /// GUIManager.UpdateRope first runs.
        /// </summary>
        public static RopeGaugeTint GaugeTint { get; set; }
        /// <summary>
        /// May be null. ModVersionCheck then writes its warning to the BepInEx log only.
        /// </summary>
        public static PlayerConnectionLog ConnectionLog { get; set; }
        public static HookIndicatorState Hook { get; set; }

        /// <summary>Actor numbers the local player is tying with carabiners.</summary>
        public static HashSet<int> TiedPartners { get; } = new HashSet<int>();

        /// <summary>
        /// Actor number, kept as a plain int like the other actor keys.
        /// </summary>
        public static int HandUpTarget { get; set; }

        public static bool LocalHelpless { get; set; }

        public static bool StableCamera { get; set; }
        public static bool CameraHanging { get; set; }
        public static HangingCamera HangingCamera { get; set; }
        public static bool ConfigWindowOpen { get; set; }

        /// <summary>How every visible body is draping over what it is tied to, keyed by character.</summary>
        public static IReadOnlyDictionary<Character, RopeHoldPose> HoldPoses { get; set; }
    }
}
