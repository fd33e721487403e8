/*
 * These test doubles stand in for the rope core's dependencies: a transport that only records what
 * is published, settings with fixed defaults, a per-actor footing table, and a world of
 * axis-aligned boxes. Other test classes change their properties between steps to steer the code
 * under test, and they read the recorded lists to check outcomes. Boxes answers both swept-sphere
 * hits and push-out queries by growing each box by the radius.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Velvinex.Core.Data;
using Velvinex.Core.Visual;

namespace Velvinex.Tests.Core;

internal sealed class FakeTransport : ILinkTransport
{
    /// <summary>
    /// Tests turn this off to model a room that never returns the actor's own updates. The fake
    /// itself never replays anything in either mode.
    /// </summary>
    public bool EchoesOwnUpdates { get; set; } = true;
    public List<LinkUpdate> Links { get; } = new();
    public List<EndUpdate> Ends { get; } = new();
    /// <summary>
    /// Updates are kept in publish order, so tests can index the first and second publishes.
    /// </summary>
    public void Publish(LinkUpdate update) => Links.Add(update);
    public void PublishEnd(EndUpdate update) => Ends.Add(update);
}

/// <summary>
/// The physics tests derive their expected numbers from these defaults. For example, 0.5 m of
/// stretch × Stiffness 100 is capped at MaxPull 40.
/// </summary>
internal sealed class Settings : IRopeSettings
{
    public float MinLength { get; set; } = 2f;
    public float MaxLength { get; set; } = 10f;
    public float ReelSpeed { get; set; } = 2f;
    public float ArmStrength { get; set; } = 4f;
    public float ReelStaminaPerMeter { get; set; } = 4f;
    public float Stiffness { get; set; } = 100f;
    public float Damping { get; set; } = 10f;
    public float MaxPull { get; set; } = 40f;
    public float SnapDistance { get; set; } = 20f;
    public float BraceResistance { get; set; } = 0.5f;
    public float GroupBonus { get; set; } = 0f;
    public float ChainSupport { get; set; } = 0.5f;
    public float MaxStability { get; set; } = 0.9f;
    public float TieHoldSeconds { get; set; } = 1f;
    public float UntieHoldSeconds { get; set; } = 0.5f;
}

internal sealed class Footings : IFootingSource
{
    private readonly Dictionary<int, Footing> _footings = new();
    /// <summary>
    /// The indexer can only be set. An actor that was never set reads as Standing.
    /// </summary>
    public Footing this[int actor] { set => _footings[actor] = value; }
    public Footing FootingOf(int actor) => _footings.TryGetValue(actor, out var footing) ? footing : Footing.Standing;
}

/// <summary>Axis-aligned boxes; a swept sphere is a point against the box grown by the radius.</summary>
internal sealed class Boxes : IRopeObstacles
{
    private readonly List<(Vector3 Min, Vector3 Max)> _boxes = new();

    public Boxes Add(Vector3 min, Vector3 max)
    {
        _boxes.Add((min, max));
        return this;
    }

    /// <summary>
    /// This is a slab test over the move parameter t from 0 to 1. Each axis narrows [enter, exit],
    /// and face records the axis whose slab was entered last, with a normal opposing the motion.
    /// Example: a move from (-2,0,0) to (2,0,0) against x in [-0.5, 0.5] with radius 0.05 grows low
    /// to -0.55 and gives enter = 1.45/4 = 0.3625, face (-1,0,0). The hit is (-0.55,0,0) - face ×
    /// 0.05 = (-0.5,0,0), which lies on the real box surface.
    /// </summary>
    public bool TryHit(Vector3 from, Vector3 to, float radius, out Vector3 hit, out Vector3 normal)
    {
        hit = normal = Vector3.Zero;
        var best = float.MaxValue;
        var move = to - from;
        foreach (var (min, max) in _boxes)
        {
            // If the start already lies inside a grown box, enter stays 0 and the normal stays
            // UnitY.
            float enter = 0f, exit = 1f;
            var face = Vector3.UnitY;
            var inside = true;
            for (var axis = 0; axis < 3 && inside; axis++)
            {
                float start = from[axis], step = move[axis], low = min[axis] - radius, high = max[axis] + radius;
                // When the move is parallel to this axis, the interval does not change, and the
                // only question is whether the start lies inside the grown slab.
                if (MathF.Abs(step) < 1e-9f)
                {
                    inside = start >= low && start <= high;
                    continue;
                }

                float near = ((step > 0f ? low : high) - start) / step, far = ((step > 0f ? high : low) - start) / step;
                if (near > enter)
                {
                    enter = near;
                    face = Vector3.Zero;
                    face[axis] = step > 0f ? -1f : 1f;
                }

                exit = MathF.Min(exit, far);
                inside = enter <= exit;
            }

            // Only the box entered earliest along the move is kept.
            if (!inside || enter >= best) continue;
            best = enter;
            normal = face;
            hit = from + move * enter - face * radius;
        }

        // Any kept enter is at most exit, and exit starts at 1. So this test is true exactly when
        // some box was hit, and best stays MaxValue when none was.
        return best <= 1f;
    }

    /// <summary>
    /// For each grown box that contains the point, the point is moved onto the nearest face along a
    /// single axis. Boxes are handled in list order, and each later box sees the already moved
    /// point.
    /// </summary>
    public Vector3 Resolve(Vector3 from, Vector3 to, float radius)
    {
        foreach (var (min, max) in _boxes)
        {
            var low = min - new Vector3(radius);
            var high = max + new Vector3(radius);
            // Clamp leaves the point unchanged only when it lies inside the grown box or on its
            // surface.
            if (Vector3.Clamp(to, low, high) != to) continue;
            var best = float.MaxValue;
            var resolved = to;
            for (var axis = 0; axis < 3; axis++)
            {
                foreach (var wall in new[] { low[axis], high[axis] })
                {
                    // The comparison is strict, so on a tie the earlier axis and the low wall win.
                    // For example, (0.2,0,0) in a box grown to x [-0.55, 0.55] is 0.35 from the
                    // high x wall and moves to (0.55,0,0).
                    if (MathF.Abs(to[axis] - wall) >= best) continue;
                    best = MathF.Abs(to[axis] - wall);
                    resolved = to;
                    resolved[axis] = wall;
                }
            }

            to = resolved;
        }

        return to;
    }
}
