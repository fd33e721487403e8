using Velvinex.Core.Visual;
using UnityEngine;

using Vec3 = System.Numerics.Vector3;

namespace Velvinex.Unity;

/// <summary>
/// The rope's obstacles are the physics world on the given layers: sphere sweeps against its colliders, skipping
/// what the filter ignores and the mod's own objects. Open and Loose shells never stop a rope; a Walkable one stops
/// it only from above.
/// </summary>
public sealed class PhysicsRopeObstacles : IRopeObstacles
{
    /// <summary>Moves and offsets shorter than this count as none.</summary>
    private const float Epsilon = 1e-5f;

    private readonly int _mask;
    private readonly Transform _root;
    private readonly IColliderFilter _filter;

    public PhysicsRopeObstacles(int mask, Transform root, IColliderFilter filter)
    {
        _mask = mask;
        _root = root;
        _filter = filter;
    }

    public bool TryHit(Vec3 from, Vec3 to, float radius, out Vec3 hit, out Vec3 normal)
    {
        hit = Vec3.Zero;
        normal = Vec3.Zero;
        if (!TrySweep(from.ToUnity(), to.ToUnity(), radius, out RaycastHit nearest)) return false;

        hit = nearest.point.ToNumerics();
        normal = nearest.normal.ToNumerics();
        return true;
    }

    /// <summary>
    /// Moves a sphere from <paramref name="from"/> toward <paramref name="to"/>, stopping where it first touches an
    /// obstacle, then pushes it out of any obstacle it still overlaps. With from equal to to, only the push applies.
    /// </summary>
    public Vec3 Resolve(Vec3 from, Vec3 to, float radius)
    {
        Vector3 start = from.ToUnity();
        Vector3 end = to.ToUnity();
        Vector3 result = TrySweep(start, end, radius, out RaycastHit nearest)
            ? start + (end - start).normalized * nearest.distance
            : end;

        foreach (Collider collider in Physics.OverlapSphere(result, radius, _mask, QueryTriggerInteraction.Ignore))
        {
            if (Skips(collider)) continue;
            Vector3 surface = collider.ClosestPoint(result);
            Vector3 away = result - surface;
            // A centre inside the collider gives no direction to push in, and is left as it is.
            if (away.sqrMagnitude < Epsilon * Epsilon || away.sqrMagnitude >= radius * radius) continue;
            if (!Holds(collider, away)) continue;
            result = surface + away.normalized * radius;
        }

        return result.ToNumerics();
    }

    private bool TrySweep(Vector3 from, Vector3 to, float radius, out RaycastHit nearest)
    {
        nearest = default;
        Vector3 path = to - from;
        float distance = path.magnitude;
        if (distance < Epsilon) return false;

        bool found = false;
        foreach (RaycastHit hit in Physics.SphereCastAll(from, radius, path / distance, distance, _mask,
                     QueryTriggerInteraction.Ignore))
        {
            if ((found && hit.distance >= nearest.distance) || Skips(hit.collider) || !Holds(hit.collider, hit.normal))
                continue;
            nearest = hit;
            found = true;
        }

        return found;
    }

    /// <summary>The filter's ignored colliders and everything under the mod's root are no obstacle.</summary>
    private bool Skips(Collider collider) =>
        collider == null || _filter.Ignores(collider) || collider.transform.IsChildOf(_root);

    /// <summary>Whether the collider stops a rope arriving along <paramref name="outward"/>, its surface normal.</summary>
    private bool Holds(Collider collider, Vector3 outward)
    {
        switch (_filter.ShellOf(collider))
        {
            case ShellShape.Open:
            case ShellShape.Loose:
                return false;
            case ShellShape.Walkable:
                return outward.y > 0f;
            default:
                return true;
        }
    }
}
