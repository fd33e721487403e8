using System;
using System.Numerics;
using Velvinex.Core.Data;

namespace Velvinex.Core.Physics
{
    public sealed class TensionSolver
    {
        private readonly IRopeSettings _settings;

        public TensionSolver(IRopeSettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Force this actor feels, pointing towards the partner. Zero while the
        /// span is slack. <paramref name="stability"/> resists this actor only.
        /// </summary>
        public Vector3 Solve(RopeSpan span, Vector3 selfVelocity, float length, float stability)
        {
            // A span no longer than the rope is slack and pulls nothing.
            var stretch = span.PathLength - length;
            if (stretch <= 0f) return Vector3.Zero;

            // Damping only counts movement away from the partner. Closing speed adds nothing.
            var outwardSpeed = MathF.Max(-Vector3.Dot(selfVelocity, span.Direction), 0f);
            var magnitude = _settings.Stiffness * stretch + _settings.Damping * outwardSpeed;
            // The cap applies before stability. Example: stiffness 100 and stretch 0.5 give 50,
            // MaxPull 40 caps it to 40, and stability 0.25 leaves 30.
            magnitude = MathF.Min(magnitude, _settings.MaxPull) * (1f - stability);

            return span.Direction * magnitude;
        }

        /// <summary>The loading alone, without damping, which depends on velocity.</summary>
        public float Load(RopeSpan span, float length)
        {
            var stretch = span.PathLength - length;
            return stretch <= 0f ? 0f : MathF.Min(_settings.Stiffness * stretch, _settings.MaxPull);
        }

        public bool IsSnapped(Vector3 selfPosition, Vector3 partnerPosition)
        {
            // Compares squared distances, so no square root is taken.
            return Vector3.DistanceSquared(selfPosition, partnerPosition) >
                   _settings.SnapDistance * _settings.SnapDistance;
        }
    }
}
