using System;
using System.Collections.Generic;
using System.Numerics;

namespace Velvinex.Core.Visual
{
    // Sag, measured from the wrap path. Each chord between contacts owns a
    // length-proportional share of the bones and sags by the parabola depth that fits its
    // own material into its chord, along the part of down that is sideways to the chord.
    public sealed class RopeSag
    {
        public const float MaxFreedom = 0.45f;
        public const float TautFreedom = 0.03f;

        // A chord running almost straight along down gets no sag.
        private const float MinSideways = 0.1f;
        private const float PeakFactor = 4f;
        private const float FreedomPerDepth = 0.8f;
        private const int DepthSearchSteps = 20;

        // freedoms is the per-point reach the Verlet stage may stray off curve; the contacts
        // are fixed at 0 so the span can never pull off them. spacings share each chord's
        // material evenly between its bones.
        public void Build(
            RopeWrapPath path, Vector3 down, int bones, float radius, IRopeObstacles obstacles,
            List<Vector3> points, List<float> freedoms, List<float> spacings)
        {
            points.Clear();
            freedoms.Clear();
            spacings.Clear();
            var contacts = path.Points;
            if (contacts.Count < 2) return;

            var total = path.PathLength();
            points.Add(contacts[0]);
            freedoms.Add(0f);
            for (var segment = 0; segment < contacts.Count - 1; segment++)
            {
                var chord = path.Chord(segment);
                // A zero-length path gives every chord a share of 1.
                var share = total < float.Epsilon ? 1f : chord / total;
                // Every chord gets at least one bone, so rounding and tiny chords can push the
                // total past bones. For example, 10 bones with shares 0.04 and 0.96 become 1 + 10
                // = 11.
                var segmentBones = Math.Max(1, (int)MathF.Round(bones * share));
                // A chord stretched past its material gets zero slack and no sag.
                var slack = MathF.Max(path.Materials[segment] - chord, 0f);
                AddSegment(
                    contacts[segment], contacts[segment + 1], slack, down, segmentBones,
                    radius, obstacles, points, freedoms);

                // Each chord adds segmentBones spacings and segmentBones points after the first,
                // so spacings always holds one fewer entry than points.
                for (var b = 0; b < segmentBones; b++)
                    spacings.Add(path.Materials[segment] / segmentBones);
            }
        }

        public static float SagDepth(float chord, float material)
        {
            // Bisection over [0, material]; 20 halvings narrow the depth to about material / 2^20.
            if (material <= chord || chord < float.Epsilon) return 0f;

            var low = 0f;
            var high = material;
            for (var i = 0; i < DepthSearchSteps; i++)
            {
                var depth = (low + high) * 0.5f;
                if (ParabolaLength(chord, depth) < material) low = depth;
                else high = depth;
            }

            return (low + high) * 0.5f;
        }

        /// <summary>
        /// This is the arc length of a parabola spanning the chord with mid-depth depth. For
        /// example, chord 10 and depth 1 give about 10.26.
        /// </summary>
        public static float ParabolaLength(float chord, float depth)
        {
            if (depth < float.Epsilon) return chord;
            var slope = PeakFactor * depth / chord;
            var root = MathF.Sqrt(1f + slope * slope);
            return chord * 0.5f * root + chord * chord / (8f * depth) * MathF.Log(slope + root);
        }

        private void AddSegment(
            Vector3 from, Vector3 to, float slack, Vector3 down, int count, float radius,
            IRopeObstacles obstacles, List<Vector3> points, List<float> freedoms)
        {
            var offset = to - from;
            var chord = offset.Length();
            var along = chord < float.Epsilon ? Vector3.Zero : offset / chord;
            // For a unit down, this vector's length is the sine of the angle between down and the
            // chord. Below 0.1, that is within about 6° of vertical, there is no sag.
            var sideways = down - along * Vector3.Dot(down, along);
            var depth = 0f;
            if (sideways.Length() >= MinSideways && slack > 0f)
            {
                sideways = Vector3.Normalize(sideways);
                depth = SagDepth(chord, chord + slack);
            }

            // For example, depth 0.2 and slack 0.05 give 0.03 + 0.2·0.8 = 0.19, capped at 0.45.
            var freedom = MathF.Min(MaxFreedom, TautFreedom + MathF.Max(depth, slack) * FreedomPerDepth);
            for (var bone = 1; bone < count; bone++)
            {
                var fraction = (float)bone / count;
                var on = Vector3.Lerp(from, to, fraction);
                // 4f(1-f) is 1 at the midpoint, so the middle bone sits exactly depth off the
                // chord.
                var sagged = on + sideways * (depth * PeakFactor * fraction * (1f - fraction));
                // A sag point that would pass through an obstacle is placed one radius off the
                // surface that was hit.
                if (obstacles != null && obstacles.TryHit(on, sagged, radius, out var hit, out var normal))
                    sagged = hit + normal * radius;

                points.Add(sagged);
                // sin(πf) tapers freedom to zero toward both contacts.
                freedoms.Add(freedom * MathF.Sin(MathF.PI * fraction));
            }

            points.Add(to);
            freedoms.Add(0f);
        }
    }
}
