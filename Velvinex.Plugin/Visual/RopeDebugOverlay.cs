/*
 * Draws a fixed-position IMGUI panel of text lines, one 20-pixel row per line, between a Show call
 * and a Hide call.
 */
using UnityEngine;

namespace Velvinex.Plugin.Visual;

public sealed class RopeDebugOverlay : MonoBehaviour {
  public void Show(System.Collections.Generic.IReadOnlyList<string> lines) {
    _visible = true;
    _lines.Clear();
    // The lines are copied, so the caller may refill its own list after Show without changing what
    // is drawn.
    _lines.AddRange(lines);
  }

  public void Hide() {
    _visible = false;
  }

  private void OnGUI() {
    if (!_visible || _lines.Count == 0) {
      return;
    }

    // The box is one row taller than the line count. Labels start at x 24, which is 12 pixels
    // inside the box edge.
    GUI.Box(new Rect(Margin, Margin, PanelWidth, LineHeight * (_lines.Count + 1)), GUIContent.none);
    for (int index = 0; index < _lines.Count; index++) {
      GUI.Label(new Rect(24f, Margin + (LineHeight * index), 876f, LineHeight), _lines[index]);
    }
  }

  private readonly System.Collections.Generic.List<string> _lines = new();
  private bool _visible;

  private const float Margin = 12f;
  private const float LineHeight = 20f;
  private const float PanelWidth = 900f;
}
