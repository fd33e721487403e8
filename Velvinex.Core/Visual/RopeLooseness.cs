/*
 * Keeps two parallel point lists, current and previous, and advances them once per Step call. Each
 * call does a Verlet move under gravity, then Iterations rounds of spacing and tether constraints,
 * then obstacle resolution. Points with freedom zero or less stay pinned to their targets. A
 * change in target count reseeds both lists from the targets. freedoms must therefore match
 * targets in length, and spacings needs one entry per neighbouring pair.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Velvinex.Core.Visual
{
    // The persistent Verlet state of every sagging span. Each point is pulled toward its
    // sag target within its own freedom, and the time step is clamped to a fixed maximum.
    public sealed class RopeLooseness
    {
        /// <summary>
        /// Fraction of last step's velocity kept each step, so 0.97 drops 3% per step.
        /// </summary>
        public const float Damping = 0.97f;
        public const int Iterations = 8;

        // Neighbouring points may stretch 2% past their rest spacing before they are pulled
        // back together.
        private const float LengthAllowance = 1.02f;
        /// <summary>
        /// When both points of a stretched pair are free, each moves half the excess.
        /// </summary>
        private const float SharedCorrection = 0.5f;
        /// <summary>
        /// Longer frames are cut to this step, so a 0.1 s frame integrates as 1/30 s.
        /// </summary>
        private const float MaxStep = 1f / 30f;
        private readonly List<Vector3> _positions = new();
        private readonly List<Vector3> _previous = new();

        public IReadOnlyList<Vector3> Positions => _positions;

        // spacings[i] is the rest distance between positions i and i+1.
        public void Step(
            IReadOnlyList<Vector3> targets, IReadOnlyList<float> freedoms,
            IReadOnlyList<float> spacings, Vector3 gravity, float deltaTime, float radius,
            IRopeObstacles obstacles)
        {
            if (_positions.Count != targets.Count) Reset(targets);

            var clamped = Math.Clamp(deltaTime, 0f, MaxStep);
            // Gravity's displacement for one step is g times dt squared, so at the 1/30 cap a g of
            // -9.8 gives about -0.011.
            var acceleration = gravity * clamped * clamped;
            var last = _positions.Count - 1;
            for (var i = 0; i <= last; i++)
            {
                var current = _positions[i];
                var moved = freedoms[i] <= 0
                    ? targets[i]
                    : current + (current - _previous[i]) * Damping + acceleration;
                // A pinned point also resets its previous position, so it carries no velocity once
                // freed.
                _previous[i] = freedoms[i] <= 0 ? targets[i] : current;
                _positions[i] = moved;
            }

            for (var iteration = 0; iteration < Iterations; iteration++)
            {
                KeepSpacing(spacings, freedoms);
                Tether(targets, freedoms);
            }

            Collide(targets, freedoms, radius, obstacles);
        }

        public void Clear()
        {
            _positions.Clear();
            _previous.Clear();
        }

        public void Reset(IReadOnlyList<Vector3> targets)
        {
            _positions.Clear();
            _previous.Clear();
            _positions.AddRange(targets);
            _previous.AddRange(targets);
        }

        private void KeepSpacing(IReadOnlyList<float> spacings, IReadOnlyList<float> freedoms)
        {
            for (var i = 0; i < _positions.Count - 1; i++)
            {
                var limit = spacings[i] * LengthAllowance;
                var offset = _positions[i + 1] - _positions[i];
                var distance = offset.Length();
                // Only stretched pairs are corrected, and coincident points are skipped to avoid
                // dividing by zero.
                if (distance <= limit || distance < float.Epsilon) continue;

                // The correction is the excess along the pair. For example, a spacing of 1 gives a
                // limit of 1.02, so a distance of 1.12 yields an excess of 0.1.
                var correction = offset * ((distance - limit) / distance);
                var firstFixed = freedoms[i] <= 0;
                var secondFixed = freedoms[i + 1] <= 0;
                switch (firstFixed, secondFixed)
                {
                    case (true, true): break;
                    case (true, false): _positions[i + 1] -= correction; break;
                    case (false, true): _positions[i] += correction; break;
                    default:
                        _positions[i] += correction * SharedCorrection;
                        _positions[i + 1] -= correction * SharedCorrection;
                        break;
                }
            }
        }

        private void Tether(IReadOnlyList<Vector3> targets, IReadOnlyList<float> freedoms)
        {
            for (var i = 0; i < _positions.Count; i++)
            {
                var offset = _positions[i] - targets[i];
                var distance = offset.Length();
                // A point farther than its freedom is projected back onto that sphere, and a
                // freedom of 0 lands it exactly on the target.
                if (distance > freedoms[i])
                    _positions[i] = distance < float.Epsilon
                        ? targets[i]
                        : targets[i] + offset * (freedoms[i] / distance);
            }
        }

        private void Collide(
            IReadOnlyList<Vector3> targets, IReadOnlyList<float> freedoms, float radius, IRopeObstacles obstacles)
        {
            // Collision runs after the constraints, so its output is what Positions shows, and
            // pinned points are left untouched.
            if (obstacles == null) return;
            for (var i = 0; i < _positions.Count; i++)
                if (freedoms[i] > 0)
                    _positions[i] = obstacles.Resolve(targets[i], _positions[i], radius);
        }
    }
}
