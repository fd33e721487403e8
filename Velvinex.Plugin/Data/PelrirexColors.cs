/*
 * Fixed colors for the mod's visuals: a palette of ten entries for telling links apart, plus the
 * HookLocked and HookAtMax colors for the hook.
 */
using UnityEngine;

namespace Velvinex.Plugin.Data;

public static class PelrirexColors
{
    public static readonly Color[] LinkPalette =
    {
        new(0.95f, 0.3f, 0.25f),
        new(0.25f, 0.65f, 1f),
        new(0.4f, 0.85f, 0.3f),
        new(1f, 0.8f, 0.2f),
        new(0.75f, 0.4f, 0.95f),
        new(1f, 0.55f, 0.15f),
        new(0.2f, 0.9f, 0.85f),
        new(1f, 0.45f, 0.75f),
        new(0.6f, 0.45f, 0.25f),
        new(0.85f, 0.85f, 0.85f)
    };

    public static readonly Color HookLocked = new(0.95f, 0.2f, 0.2f);
    public static readonly Color HookAtMax = new(1f, 0.6f, 0.15f);
}
