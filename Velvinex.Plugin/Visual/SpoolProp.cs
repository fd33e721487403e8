/*
 * Holds what a cloned spool needs once Initialize has run: the wheel, the two rope points, the
 * grip centre and the renderers. Place turns the prop to a rotation and then shifts it so that its
 * grip centre lands on a world point. Paint and Unpaint swap the renderers' shared material
 * between a tint and the source material taken from the first renderer.
 */
using UnityEngine;

namespace Velvinex.Plugin.Visual;

// A visual copy of the game's rope spool, posed in a character's hands and
// tinted to the colour of the held link.
public sealed class SpoolProp : MonoBehaviour
{
    [SerializeField] private Transform?  _wheel;
    [SerializeField] private Transform?  _ropeStart;
    [SerializeField] private Transform?  _ropeBase;
    [SerializeField] private Vector3     _gripCenter;
    [SerializeField] private Quaternion  _wheelRest;
    [SerializeField] private MeshRenderer[]?  _renderers;
    [SerializeField] private Material?   _source;
    private Color? _paintedColor;

    public Vector3  RopeStart => _ropeStart!.position;
    public Vector3  RopeBase  => _ropeBase!.position;
    public Material Source    => _source!;

    public void Initialize(Transform wheel, Transform ropeStart, Transform ropeBase,
        Vector3 gripCenter, MeshRenderer[] renderers)
    {
        _wheel       = wheel;
        _ropeStart   = ropeStart;
        _ropeBase    = ropeBase;
        _gripCenter  = gripCenter;
        _wheelRest   = wheel.localRotation;
        _renderers   = renderers;
        _source      = renderers[0].sharedMaterial;
    }

    public void Place(Vector3 grip, Quaternion rotation, float wheelAngle)
    {
        transform.rotation = rotation;
        // The rotation is set first because TransformPoint of the grip centre depends on it; the
        // offset then moves that point exactly onto grip.
        transform.position += grip - transform.TransformPoint(_gripCenter);
        // The wheel turns about its local z from its rest rotation, so the angle is absolute and
        // does not add up across calls.
        _wheel!.localRotation = _wheelRest * Quaternion.Euler(0f, 0f, wheelAngle);
    }

    // Tracks only our own tint, not whether the game uses the prop.
    public bool IsPainted(Color color) =>
        _paintedColor == color;

    public void Paint(Color color, Material material)
    {
        _paintedColor = color;
        ApplyMaterial(material);
    }

    public void Unpaint()
    {
        if (_paintedColor == null)
            return;
        _paintedColor = null;
        ApplyMaterial(_source);
    }

    private void ApplyMaterial(Material? material)
    {
        foreach (var renderer in _renderers!)
            renderer.sharedMaterial = material;
    }
}
