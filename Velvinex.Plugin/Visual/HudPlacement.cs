using TMPro;
using UnityEngine;

namespace Velvinex.Plugin.Visual;

/// <summary>Sets one UI element right after another on the HUD.</summary>
public static class HudPlacement
{
    /// <summary>Centres the moved element on the anchor, then slides it right by the span between the two texts plus the gap.</summary>
    public static void RightOf(RectTransform anchor, TMP_Text anchorLast, RectTransform moved, TMP_Text movedFirst, float gap)
    {
        // Starting from the anchor's position makes the result independent of where the moved
        // element was before.
        moved.position = anchor.position;
        // Meshes are rebuilt so textBounds reflect text set earlier this frame.
        anchorLast.ForceMeshUpdate();
        movedFirst.ForceMeshUpdate();
        // Text bounds are local to each text, so both are brought into world space.
        float anchorRight = anchorLast.transform.TransformPoint(anchorLast.textBounds.max).x;
        float movedLeft = movedFirst.transform.TransformPoint(movedFirst.textBounds.min).x;
        // The gap is in parent units and is scaled to world units. Right edge 500, gap 8 at scale
        // 0.5 and left edge 480 move it by 500 + 4 − 480 = 24.
        moved.position += Vector3.right * (anchorRight + gap * moved.parent.lossyScale.x - movedLeft);
    }
}
