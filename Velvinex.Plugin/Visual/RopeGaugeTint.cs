using UnityEngine;
using UnityEngine.UI;

namespace Velvinex.Plugin.Visual;

/// <summary>
/// Tints the gauge images and puts back their colors; originals are captured when a UI_Rope is seen
/// after another, which is put back first.
/// </summary>
public sealed class RopeGaugeTint {
  public void Paint(UI_Rope rope, Color color, float strength) {
    Collect(rope);
    for (int index = 0; index < _images.Count; index++) {
      // Strength 0 keeps the original color, 1 gives the full tint.
      Apply(_images[index], Color.Lerp(_originals[index], color, strength));
    }

    _painted = true;
  }

  public void Restore(UI_Rope rope) {
    if (!_painted) {
      return;
    }

    Collect(rope);
    for (int index = 0; index < _images.Count; index++) {
      Apply(_images[index], _originals[index]);
    }

    _painted = false;
  }

  private void Collect(UI_Rope rope) {
    // Same gauge skips recollection; collecting again while painted would record tinted colors as
    // originals.
    if (_rope == rope) {
      return;
    }

    // A gauge left tinted is put back before its colors are forgotten.
    if (_painted && _rope != null) {
      Restore(_rope);
    }

    _rope = rope;
    _images.Clear();
    _originals.Clear();
    foreach (Image image in rope.GetComponentsInChildren<Image>(true)) {
      // Only images drawn with the rope gauge shader are touched.
      if (image.material.shader.name != GaugeShader) {
        continue;
      }

      _images.Add(image);
      _originals.Add(image.color);
    }
  }

  private void Apply(Image image, Color color) {
    // Alpha is kept from the image so its own fades still apply.
    image.color = new Color(color.r, color.g, color.b, image.color.a);
  }

  private UI_Rope? _rope;
  private readonly System.Collections.Generic.List<Image> _images = new();
  private readonly System.Collections.Generic.List<Color> _originals = new();
  private bool _painted;

  private const string GaugeShader = "Scouts/UI_Rope";
}
