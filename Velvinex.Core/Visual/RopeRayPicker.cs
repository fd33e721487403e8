/*
 * Finds the nearest distance along a ray at which it passes within tolerance of a polyline. Each
 * consecutive pair of points is tested as a segment, and the smallest qualifying ray distance is
 * kept. The math assumes a unit-length direction.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Velvinex.Core.Visual
{
    public sealed class RopeRayPicker
    {
        private const float ParallelThreshold = 0.000001f;

        public bool TryPick(
            Vector3 origin, Vector3 direction, float maxDistance, float tolerance,
            IReadOnlyList<Vector3> points, out float hitDistance)
        {
            hitDistance = float.MaxValue;
            var found = false;
            var tolerableGapSquared = tolerance * tolerance;

            // With fewer than two points there is no segment, and false is returned.
            for (var i = 1; i < points.Count; i++)
            {
                ClosestBetweenRayAndSegment(
                    origin, direction, points[i - 1], points[i], out var rayDistance, out var gapSquared);
                // Hits behind the origin, beyond maxDistance or no nearer than the current best
                // are skipped.
                if (gapSquared > tolerableGapSquared ||
                    rayDistance < 0 || rayDistance > maxDistance ||
                    rayDistance >= hitDistance) continue;

                hitDistance = rayDistance;
                found = true;
            }

            return found;
        }

        private void ClosestBetweenRayAndSegment(
            Vector3 origin, Vector3 direction, Vector3 start, Vector3 end,
            out float rayDistance, out float gapSquared)
        {
            var segment = end - start;
            var toStart = origin - start;

            var segmentLengthSquared = Vector3.Dot(segment, segment);
            var rayDirectionDotSegment = Vector3.Dot(direction, segment);
            var rayDirectionDotStart = Vector3.Dot(direction, toStart);
            var startDotSegment = Vector3.Dot(segment, toStart);

            // A denominator near zero means the ray and segment are parallel, so the segment start
            // is used.
            var denominator = segmentLengthSquared - rayDirectionDotSegment * rayDirectionDotSegment;
            var segmentDistance = denominator > ParallelThreshold
                ? (startDotSegment - rayDirectionDotSegment * rayDirectionDotStart) / denominator
                : 0f;
            // A degenerate segment collapses to its start, and otherwise the parameter is clamped
            // to the segment's ends.
            segmentDistance = segmentLengthSquared > ParallelThreshold
                ? Math.Clamp(segmentDistance, 0f, 1f)
                : 0f;

            var closestOnSegment = start + segment * segmentDistance;
            // The ray distance comes from projecting the segment point onto the ray, and it can be
            // negative.
            rayDistance = Vector3.Dot(closestOnSegment - origin, direction);
            var closestOnRay = origin + direction * rayDistance;
            gapSquared = Vector3.DistanceSquared(closestOnRay, closestOnSegment);
        }
    }
}
