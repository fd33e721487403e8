using System.Collections.Generic;
using UnityEngine;

namespace Velvinex.Plugin.Visual;

// Returns the recoloured variant of the reel material for a link's team colour. Cached so a shared
// colour and strength reuse one material; the renderer's sharedMaterial is left untouched.
public sealed class RopeRecolor
{
    private static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");
    private static readonly int[] AccentProperties = { Shader.PropertyToID("_Color1"), Shader.PropertyToID("_Color2") };

    private readonly Dictionary<(Color, float), Material> _materials = new();

    public Material For(Material source, Color color, float strength)
    {
        // Keyed by colour and strength, so a changed strength gives a new material; the first
        // source used for a pair fixes its material for every later call.
        if (_materials.TryGetValue((color, strength), out var existing))
            return existing;

        var tinted = new Material(source);
        // The team colour's value is dropped; only its hue and saturation carry over.
        Color.RGBToHSV(color, out var hue, out var saturation, out _);
        if (tinted.HasProperty(BaseColorProperty))
            Paint(tinted, BaseColorProperty, hue, saturation, strength);
        foreach (var accent in AccentProperties)
            if (tinted.HasProperty(accent))
                Paint(tinted, accent, hue, null, strength);
        _materials.Add((color, strength), tinted);
        return tinted;
    }

    // Keeps each channel's own value, and its own saturation unless one is given.
    private void Paint(Material material, int property, float hue, float? saturation, float strength)
    {
        var original = material.GetColor(property);
        Color.RGBToHSV(original, out _, out var origSaturation, out var origValue);
        // With hdr true, an original value above 1 is kept rather than clamped.
        var painted = Color.HSVToRGB(hue, saturation ?? origSaturation, origValue, true);
        painted.a = original.a;
        // Strength 0 keeps the original and 1 gives the full repaint; 0.5 lands halfway.
        material.SetColor(property, Color.Lerp(original, painted, strength));
    }
}
