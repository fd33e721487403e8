using System.Collections.Generic;
using UnityEngine;

namespace Velvinex.Unity;

/// <summary>
/// Draws one rope as a tube mesh through its points, and lights it up by emission while it is hovered.
/// </summary>
public sealed class RopeTubeView : MonoBehaviour
{
    /// <summary>Sides of the tube's cross-section.</summary>
    private const int Sides = 6;
    private const string EmissionKeyword = "_EMISSION";
    private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

    private readonly List<Vector3> _vertices = new List<Vector3>();
    private readonly List<Vector3> _normals = new List<Vector3>();
    private readonly List<int> _triangles = new List<int>();
    private MeshRenderer _renderer;
    private Mesh _mesh;
    private float _radius;
    private Color _highlightEmission;
    private bool _highlighted;

    /// <summary>
    /// The thickness is the tube's radius, the same distance the rope's path keeps off surfaces.
    /// </summary>
    public void Initialize(MeshFilter filter, MeshRenderer renderer, Material material, float thickness,
                           Color highlightEmission)
    {
        _renderer = renderer;
        _radius = thickness;
        _highlightEmission = highlightEmission;
        _mesh = new Mesh { name = name };
        filter.sharedMesh = _mesh;
        _renderer.sharedMaterial = material;
    }

    /// <summary>Rebuilds the tube through the points, given in world space. Fewer than two leave it empty.</summary>
    public void Render(IReadOnlyList<System.Numerics.Vector3> points)
    {
        _vertices.Clear();
        _normals.Clear();
        _triangles.Clear();
        Vector3 side = Vector3.zero;
        for (int i = 0; points.Count >= 2 && i < points.Count; i++)
        {
            Vector3 point = points[i].ToUnity();
            // The ring faces along the neighbours' chord; at the ends, along the end segment.
            Vector3 along = (points[Mathf.Min(i + 1, points.Count - 1)] - points[Mathf.Max(i - 1, 0)]).ToUnity();
            if (along.sqrMagnitude < 1e-10f) along = Vector3.up;
            along.Normalize();
            // Each ring's side axis is the last one carried onto its plane, so the tube does not twist.
            side = Vector3.ProjectOnPlane(side, along);
            if (side.sqrMagnitude < 1e-6f) side = Vector3.ProjectOnPlane(Mathf.Abs(along.y) < 0.9f ? Vector3.up : Vector3.right, along);
            side.Normalize();
            Vector3 up = Vector3.Cross(along, side);
            for (int s = 0; s < Sides; s++)
            {
                float angle = s * 2f * Mathf.PI / Sides;
                Vector3 normal = side * Mathf.Cos(angle) + up * Mathf.Sin(angle);
                _vertices.Add(transform.InverseTransformPoint(point + normal * _radius));
                _normals.Add(transform.InverseTransformDirection(normal));
            }

            if (i == 0) continue;
            int ring = i * Sides;
            int previous = ring - Sides;
            for (int s = 0; s < Sides; s++)
            {
                int next = (s + 1) % Sides;
                _triangles.Add(previous + s);
                _triangles.Add(ring + next);
                _triangles.Add(ring + s);
                _triangles.Add(previous + s);
                _triangles.Add(previous + next);
                _triangles.Add(ring + next);
            }
        }

        _mesh.Clear();
        _mesh.SetVertices(_vertices);
        _mesh.SetNormals(_normals);
        _mesh.SetTriangles(_triangles, 0);
        _mesh.RecalculateBounds();
    }

    public void ChangeMaterial(Material material)
    {
        _renderer.sharedMaterial = material;
        // The highlight lives on the renderer's own copy of the material, so a new material takes it on again.
        if (_highlighted) Highlight();
    }

    public void Highlight()
    {
        _highlighted = true;
        Material material = _renderer.material;
        material.EnableKeyword(EmissionKeyword);
        material.SetColor(EmissionColor, _highlightEmission);
    }

    public void Unhighlight()
    {
        _highlighted = false;
        _renderer.material.SetColor(EmissionColor, Color.black);
    }
}
