using System.Collections.Generic;
using Velvinex.Core.Data;
using Velvinex.Unity;
using UnityEngine;

namespace Velvinex.Plugin.Visual;

/// <summary>
/// An anchor in the world, built from the game's own rope anchor prefabs, plus a ghost preview
/// while one is being placed.
/// </summary>
public sealed class AnchorVisuals
{
    private const string AnchorName = "Velvinex Anchor ";
    private const string GhostName = "Velvinex Anchor Ghost";

    private readonly Velvinex.Plugin.Data.VanillaRopeSpool _spool;
    private RopeAnchor _ghost;

    // One anchor per owner.
    private readonly Dictionary<int, RopeAnchor> _anchors = new Dictionary<int, RopeAnchor>();

    public AnchorVisuals(Velvinex.Plugin.Data.VanillaRopeSpool spool)
    {
        _spool = spool;
    }

    public void Show(int owner, AnchorPlacement placement)
    {
        // A destroyed Unity object also compares equal to null, so an entry whose anchor was
        // destroyed elsewhere is rebuilt instead of reused.
        if (!_anchors.TryGetValue(owner, out RopeAnchor anchor) || anchor == null)
        {
            anchor = CreateSolid(AnchorName + owner);
            _anchors[owner] = anchor;
        }
        Place(anchor.transform, placement);
    }

    public void Hide(int owner)
    {
        if (_anchors.TryGetValue(owner, out RopeAnchor anchor) && anchor != null)
            UnityEngine.Object.Destroy(anchor.gameObject);
        // The key is removed even when its object was already destroyed.
        _anchors.Remove(owner);
    }

    public bool TryGetRopePoint(int owner, out Vector3 point)
    {
        if (_anchors.TryGetValue(owner, out RopeAnchor anchor) && anchor != null)
        {
            // Set to the centre of the hook's sphere collider when the anchor is built.
            point = anchor.anchorPoint.position;
            return true;
        }
        point = Vector3.zero;
        return false;
    }

    public void ShowGhost(AnchorPlacement placement, bool valid)
    {
        if (_ghost == null)
        {
            _ghost = Create(GhostName);
            // The ghost's rope point is hidden because a preview has no rope attached.
            _ghost.anchorPoint.gameObject.SetActive(false);
        }
        // An invalid placement shows the ghost look.
        _ghost.Ghost = !valid;
        Place(_ghost.transform, placement);
    }

    public void HideGhost()
    {
        if (_ghost != null) UnityEngine.Object.Destroy(_ghost.gameObject);
        _ghost = null;
    }

    public void Clear()
    {
        foreach (RopeAnchor anchor in _anchors.Values)
            if (anchor != null) UnityEngine.Object.Destroy(anchor.gameObject);
        _anchors.Clear();
        HideGhost();
    }

    private RopeAnchor Create(string name)
    {
        // Cloned off the vanilla spool's anchor preview.
        RopeAnchor anchor = UnityEngine.Object.Instantiate(_spool.Tier.anchorPreview).GetComponent<RopeAnchor>();
        anchor.name = name;
        return anchor;
    }

    // A preview anchor with the solid prefab's hook laid into it at the same local pose. The
    // anchor point moves to the hook's sphere collider, the hook loses its colliders, and the
    // preview's own parts are hidden.
    private RopeAnchor CreateSolid(string name)
    {
        RopeAnchor anchor = Create(name);

        RopeAnchor solid = _spool.Tier.anchorPrefab.GetComponent<RopeAnchor>();
        Transform solidRoot = solid.transform;
        Transform solidCoil = solid.normalPart.transform;
        // The hook is parented to the preview and given the coil's pose relative to the solid
        // prefab's root, so it sits where it would on a solid anchor.
        GameObject hook = UnityEngine.Object.Instantiate(solid.normalPart, anchor.transform);
        hook.transform.SetLocalPositionAndRotation(
            solidRoot.InverseTransformPoint(solidCoil.position),
            Quaternion.Inverse(solidRoot.rotation) * solidCoil.rotation);
        hook.SetActive(true);

        SphereCollider coilShape = hook.GetComponentInChildren<SphereCollider>();
        // The rope point is read from the sphere collider before the loop below destroys it.
        anchor.anchorPoint.position = coilShape.transform.TransformPoint(coilShape.center);

        // The visual copy keeps no physics shapes of its own.
        foreach (Collider collider in hook.GetComponentsInChildren<Collider>())
            UnityEngine.Object.Destroy(collider);

        anchor.normalPart.SetActive(false);
        anchor.ghostPart.SetActive(false);
        return anchor;
    }

    private void Place(Transform anchor, AnchorPlacement placement)
    {
        // Forward sets the facing and Up sets the roll, both taken from the placement.
        anchor.SetPositionAndRotation(
            placement.Position.ToUnity(),
            Quaternion.LookRotation(placement.Forward.ToUnity(), placement.Up.ToUnity()));
    }
}
