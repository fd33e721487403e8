using System.Numerics;
using Velvinex.Core.Visual;

namespace Velvinex.Core.Physics
{
    /// <summary>
    /// Lend the reeling actor a hand when its climb is blocked. Moving steadily
    /// is the actor's business and the assist steps aside. Once it has gone
    /// nowhere for a moment and a wall lies in the direction of the pull, the
    /// part of the pull that drives into the wall is dropped and a small push
    /// away from the wall is added instead.
    /// </summary>
    public sealed class LedgeAssist
    {
        /// <summary>
        /// Speed along the pull at or below StuckSpeed counts as a stall; above it the stall timer
        /// restarts.
        /// </summary>
        public const float StuckSpeed = 0.3f;
        public const float StuckSeconds = 0.3f;
        public const float ProbeDistance = 0.6f;
        public const float ProbeRadius = 0.2f;

        public float StuckFor { get; private set; }
        public bool IsPushing { get; private set; }

        public Vector3 Adjust(Vector3 pull, Vector3 center, Vector3 velocity,
            bool canAssist, float push, float deltaTime, IRopeObstacles obstacles)
        {
            IsPushing = false;
            // With no pull, or with assist off, the stall timer is cleared, so a later stall
            // counts from zero.
            if (!canAssist || pull.LengthSquared() < float.Epsilon)
            {
                StuckFor = 0f;
                return pull;
            }

            var pullDirection = Vector3.Normalize(pull);
            if (Vector3.Dot(velocity, pullDirection) > StuckSpeed)
            {
                StuckFor = 0f;
                return pull;
            }

            StuckFor += deltaTime;
            // The wall probe only runs after StuckSeconds of continuous stall. Until then the pull
            // passes through unchanged.
            if (StuckFor < StuckSeconds ||
                !obstacles.TryHit(center, center + pullDirection * ProbeDistance, ProbeRadius,
                    out _, out var normal))
                return pull;

            // A pull that does not drive into the wall (dot with the normal >= 0) is left alone.
            var outward = Vector3.Dot(pull, normal);
            if (outward >= 0f) return pull;

            IsPushing = true;
            // Example: pull (0,0,2) with normal (0,0,-1) gives outward -2. The into-wall part
            // cancels to zero, leaving only normal * push.
            return pull - normal * outward + normal * push;
        }
    }
}
