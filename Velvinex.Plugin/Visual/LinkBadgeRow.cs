using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Velvinex.Plugin.Visual;

/// <summary>Coloured carabiners in a player's list row, one per link held from them, growing to the right.</summary>
public sealed class LinkBadgeRow
{
    private const string RowName = "Velvinex Link Badges";
    private const string IconName = "Carabiner";
    private const float IconSize = 18f;
    private const float Spacing = 2f;
    private const float Gap = 2f;
    /// <summary>
    /// (0, 1) is the top-left corner in normalised rectangle coordinates.
    /// </summary>
    private static readonly Vector2 TopLeft = new Vector2(0f, 1f);

    private readonly RectTransform _row;
    private readonly Sprite _sprite;
    private readonly Material _material;
    private readonly RectTransform _volume;
    private readonly RectTransform _kick;
    private readonly List<Image> _icons = new List<Image>();
    /// <summary>
    /// This buffer is reused for every WorldRect call so the checks do not allocate.
    /// </summary>
    private readonly Vector3[] _corners = new Vector3[4];

    public LinkBadgeRow(RectTransform avatar, RectTransform volume, RectTransform kick, Sprite sprite, Material material)
    {
        // Outside the layout, or the avatar would widen to make room for the carabiners.
        GameObject row = new GameObject(RowName, typeof(RectTransform));
        row.AddComponent<LayoutElement>().ignoreLayout = true;
        _row = (RectTransform)row.transform;
        _row.SetParent(avatar, false);
        _row.anchorMin = Vector2.zero;
        _row.anchorMax = Vector2.zero;
        // Anchored to the avatar's bottom-left corner, growing right and hanging just below it.
        _row.pivot = TopLeft;
        // Hangs 2 units below the avatar's bottom edge.
        _row.anchoredPosition = new Vector2(0f, -Gap);
        // Width starts at zero, so nothing overlaps before the first Show.
        _row.sizeDelta = new Vector2(0f, IconSize);
        _sprite = sprite;
        _material = material;
        _volume = volume;
        _kick = kick;
    }

    public int Count { get; private set; }

    /// <summary>Did the icons reach the volume slider? Compares the icons against the rectangle given to the constructor.</summary>
    public bool OverlapsVolume => Overlaps(_volume);

    /// <summary>Did the icons reach the kick button?</summary>
    public bool OverlapsKick => _kick != null && Overlaps(_kick);

    public void Show(IReadOnlyList<Color> colors)
    {
        // Count drives the overlap checks, including zero for no links.
        Count = colors.Count;
        // Icons are only ever added; going from 3 links to 1 keeps 3 icons and disables two.
        while (_icons.Count < colors.Count)
        {
            _icons.Add(CreateIcon(_icons.Count));
        }

        for (int i = 0; i < _icons.Count; i++)
        {
            bool on = i < colors.Count;
            _icons[i].enabled = on;
            if (on)
            {
                _icons[i].color = colors[i];
            }
        }

        // The width covers only the shown icons, 3 links × (18 + 2) = 60, so the overlap checks
        // measure just those.
        _row.sizeDelta = new Vector2(colors.Count * (IconSize + Spacing), IconSize);
    }

    private bool Overlaps(RectTransform other)
    {
        // No icons, or a hidden target, never counts as an overlap.
        return Count > 0 && other.gameObject.activeInHierarchy && WorldRect(_row).Overlaps(WorldRect(other));
    }

    private Image CreateIcon(int index)
    {
        GameObject iconObject = new GameObject(IconName, typeof(RectTransform));
        RectTransform icon = (RectTransform)iconObject.transform;
        icon.SetParent(_row, false);
        icon.anchorMin = TopLeft;
        icon.anchorMax = TopLeft;
        icon.pivot = TopLeft;
        // Each icon is placed 20 units right of the previous one.
        icon.anchoredPosition = new Vector2(index * (IconSize + Spacing), 0f);
        icon.sizeDelta = new Vector2(IconSize, IconSize);
        Image image = iconObject.AddComponent<Image>();
        image.sprite = _sprite;
        image.material = _material;
        image.preserveAspect = true;
        image.raycastTarget = false;
        return image;
    }

    private Rect WorldRect(RectTransform rect)
    {
        rect.GetWorldCorners(_corners);
        // GetWorldCorners gives bottom-left first and top-right third, which are the minimum and
        // maximum for an unrotated rectangle.
        return Rect.MinMaxRect(_corners[0].x, _corners[0].y, _corners[2].x, _corners[2].y);
    }
}
