/*
 * Owns the visual rope for one link. The rope is built in three layers: a wrap path that bends
 * around obstacles, a sag shape built from that path, and a loose point simulation that follows
 * the sag targets; the result is drawn through a RopeTubeView. Tick must run before Render in each
 * frame, because Render draws the loose positions that Tick produced. Hide disables the renderer
 * and clears the path and the simulation, so the next Tick starts over from the new endpoints.
 */
using System.Collections.Generic;
using Velvinex.Core.Data;
using Velvinex.Core.Physics;
using Velvinex.Core.Visual;
using Velvinex.Plugin.Handling;
using Velvinex.Unity;
using UnityEngine;

namespace Velvinex.Plugin.Visual;

public sealed class RopePresenter {
  public RopePresenter(RopeLink link, RopeTubeView view, MeshRenderer renderer, RopeInteractible interactible) {
    Link = link;
    _view = view;
    _renderer = renderer;
    Interactible = interactible;
  }

  public RopeLink Link { get; }
  public RopeInteractible Interactible { get; }
  public RopeWrapPath Path => _path;
  public int SegmentCount => _targets.Count;
  public int ContactCount => _path.ContactCount;
  public IReadOnlyList<System.Numerics.Vector3> Points => _loose.Positions;
  public bool IsVisible => _renderer.isVisible;

  public void ChangeMaterial(Material material) {
    _view.ChangeMaterial(material);
  }

  public void Tick(Vector3 start, Vector3 end, RopeLengthState length, int segments, float deltaTime, float radius, IRopeObstacles obstacles, bool detailed) {
    // The renderer is switched back on each tick, undoing an earlier Hide.
    _renderer.enabled = true;
    _path.Update(start.ToNumerics(), end.ToNumerics(), length, radius, deltaTime, obstacles);
    // Only detailed ropes test sag and loose points against obstacles; the wrap path is always
    // given them.
    IRopeObstacles? live = detailed ? obstacles : null;
    // Sag fills _targets, _freedoms and _spacings, which the loose step reads right after;
    // SegmentCount reports the target count from the last build.
    _sag.Build(_path, UnityEngine.Physics.gravity.normalized.ToNumerics(), segments, radius, live, _targets, _freedoms, _spacings);
    _loose.Step(_targets, _freedoms, _spacings, UnityEngine.Physics.gravity.ToNumerics(), deltaTime, radius, live);
  }

  public void Render(Vector3? startLead, Vector3? endLead) {
    _renderPoints.Clear();
    // Lead points, when given, sit before and after the simulated points, so the tube extends to
    // them at either end.
    if (startLead.HasValue) {
      _renderPoints.Add(startLead.Value.ToNumerics());
    }

    _renderPoints.AddRange(_loose.Positions);
    if (endLead.HasValue) {
      _renderPoints.Add(endLead.Value.ToNumerics());
    }

    _view.Render(_renderPoints);
  }

  public void Hide() {
    _renderer.enabled = false;
    _path.Clear();
    _loose.Clear();
  }

  public bool TrySpan(bool fromStart, out RopeSpan span) {
    return _path.TrySpan(fromStart, out span);
  }

  /// <summary>
  /// Picking tests the ray against the loose positions, matching the drawn rope apart from its lead
  /// points, not against the wrap path.
  /// </summary>
  public bool TryPick(RopeRayPicker picker, Ray ray, float reach, float tolerance, out float distance) {
    return picker.TryPick(ray.origin.ToNumerics(), ray.direction.ToNumerics(), reach, tolerance, _loose.Positions, out distance);
  }

  public void Destroy() {
    // The pool adds the renderer and interactible to this same GameObject, so they are destroyed
    // along with the view.
    Object.Destroy(_view.gameObject);
  }

  private readonly RopeTubeView _view;
  private readonly MeshRenderer _renderer;
  private readonly RopeWrapPath _path = new();
  private readonly RopeSag _sag = new();
  private readonly RopeLooseness _loose = new();
  private readonly System.Collections.Generic.List<System.Numerics.Vector3> _targets = new();
  private readonly System.Collections.Generic.List<float> _freedoms = new();
  private readonly System.Collections.Generic.List<float> _spacings = new();
  private readonly System.Collections.Generic.List<System.Numerics.Vector3> _renderPoints = new();
}
