/*
 * Decides for each collider whether rope contact ignores it and which shell shape it has. Both
 * answers are cached in dictionaries keyed by the collider's instance ID, so the parent and
 * component lookups run once per collider. Ignores is true under a Luggage, MirageLuggage or
 * ScoutCannon parent. ShellOf returns Loose under a BreakableBridge, Solid for non-mesh or convex
 * mesh colliders, Open for concave meshes with foliage material, and Walkable for concave meshes
 * whose name has a floor marker and whose bounds are slab-like; everything else is Solid. Clear
 * empties both caches, so later calls recompute.
 */
using Velvinex.Unity;
using UnityEngine;

namespace Velvinex.Plugin.Visual;

public sealed class RopeColliderFilter : IColliderFilter {
  public bool Ignores(Collider collider) {
    int id = collider.GetInstanceID();
    // A cached answer is kept even if the collider's parents change afterwards; within this class
    // only Clear forces a fresh check.
    if (_ignored.TryGetValue(id, out bool ignored)) {
      return ignored;
    }

    ignored = IsChest(collider) || collider.GetComponentInParent<ScoutCannon>() != null;
    _ignored[id] = ignored;
    return ignored;
  }

  public ShellShape ShellOf(Collider collider) {
    int id = collider.GetInstanceID();
    if (_shells.TryGetValue(id, out ShellShape shape)) {
      return shape;
    }

    shape = Classify(collider);
    _shells[id] = shape;
    return shape;
  }

  public void Clear() {
    _ignored.Clear();
    _shells.Clear();
  }

  private ShellShape Classify(Collider collider) {
    if (collider.GetComponentInParent<BreakableBridge>() != null) {
      return ShellShape.Loose;
    }

    // A convex mesh counts as Solid just like a primitive collider; only concave meshes go on to
    // the foliage and floor tests.
    if (collider is not MeshCollider mesh || mesh.convex) {
      return ShellShape.Solid;
    }

    if (IsFoliage(collider.GetComponent<Renderer>())) {
      return ShellShape.Open;
    }

    // Both a floor-marker name and thin bounds are required, so a concave mesh named "Floor" that
    // is roughly cube-shaped stays Solid.
    return IsFloorName(collider.name) && IsThin(collider.bounds) ? ShellShape.Walkable : ShellShape.Solid;
  }

  private bool IsFloorName(string name) {
    foreach (string marker in FloorMarkers) {
      // The match is a case-insensitive substring test, so a name such as "MazeWall" counts as a
      // floor.
      if (name.IndexOf(marker, System.StringComparison.OrdinalIgnoreCase) >= 0) {
        return true;
      }
    }

    return false;
  }

  private bool IsThin(Bounds bounds) {
    Vector3 size = bounds.size;
    float smallest = Mathf.Min(size.x, Mathf.Min(size.y, size.z));
    float largest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
    // A slab is one whose smallest extent is under a third of its largest. Bounds of 6 x 1.5 x 6
    // give 1.5 < 2, so the mesh is thin, while 6 x 2.5 x 6 gives 2.5 ≥ 2, so it is not.
    return smallest < largest * SlabRatio;
  }

  private bool IsFoliage(Renderer? renderer) {
    return renderer != null && renderer.sharedMaterial != null && renderer.sharedMaterial.name.Contains(FoliageMarker);
  }

  private bool IsChest(Collider collider) {
    return collider.GetComponentInParent<Luggage>() != null || collider.GetComponentInParent<MirageLuggage>() != null;
  }

  private readonly System.Collections.Generic.Dictionary<int, bool> _ignored = new();
  private readonly System.Collections.Generic.Dictionary<int, ShellShape> _shells = new();

  private const string FoliageMarker = "Foliage";
  private static readonly string[] FloorMarkers = { "Floor", "maze" };
  private const float SlabRatio = 0.33333334f;
}
