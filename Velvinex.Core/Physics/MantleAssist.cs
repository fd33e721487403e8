/*
 * Produces a per-frame push that carries a stuck actor up over a lip onto walkable ground. While
 * idle, each call checks that the lip lies between 0.5 below and 1.5 above the center and that
 * speed is at most 0.5; after 0.4 seconds of such calls it probes past the lip and, on finding
 * footing, starts pushing. Each push call returns a vector of length push towards Target until the
 * actor is within 0.3 of it or 2 seconds pass. All other calls return zero.
 */
using System.Numerics;
using Velvinex.Core.Visual;

namespace Velvinex.Core.Physics
{
    /// <summary>
    /// Finish a reel with a mantle. Once the actor has gone nowhere for a
    /// moment near a lip it cannot clear, a probe looks for walkable ground
    /// beyond that lip. When found, the actor is pushed there until it arrives
    /// or the push times out. Losing the ability to assist stops the push.
    /// </summary>
    public sealed class MantleAssist
    {
        public const float MaxLipHeight = 1.5f;
        public const float MinLipHeight = -0.5f;
        public const float StuckSpeed = 0.5f;
        public const float StuckSeconds = 0.4f;
        public const float PushSeconds = 2f;
        public const float ProbeHeight = 1.5f;
        public const float ProbeDepth = 3f;
        public const float ProbeRadius = 0.2f;
        public const float WalkableNormal = 0.7f;
        public const float StandHeight = 1f;
        public const float ArriveDistance = 0.3f;

        private float _pushedFor;

        public float StuckFor { get; private set; }
        public bool IsPushing { get; private set; }
        public Vector3 Target { get; private set; }

        public Vector3 Push(Vector3 center, Vector3 velocity, Vector3 lip, Vector3 beyondLip,
            bool canAssist, float step, float push, float deltaTime, IRopeObstacles obstacles)
        {
            // Any of these ends a push in progress and clears the stuck time.
            if (!canAssist || step <= 0f || push <= 0f)
            {
                Reset();
                return Vector3.Zero;
            }

            // During a push the lip height and velocity checks are skipped; only arrival or the
            // time limit ends it.
            if (IsPushing) return KeepPushing(center, push, deltaTime);

            var lipHeight = lip.Y - center.Y;
            if (lipHeight > MaxLipHeight || lipHeight < MinLipHeight ||
                velocity.Length() > StuckSpeed)
            {
                StuckFor = 0f;
                return Vector3.Zero;
            }

            // Stuck time builds up over consecutive calls; one call out of range or moving too
            // fast resets it.
            StuckFor += deltaTime;
            if (StuckFor < StuckSeconds ||
                !TryFindFooting(lip, beyondLip, step, obstacles, out var target))
                return Vector3.Zero;

            Target = target;
            IsPushing = true;
            _pushedFor = 0f;
            // The first push frame already counts its deltaTime towards the 2 second limit.
            return KeepPushing(center, push, deltaTime);
        }

        public void Reset()
        {
            StuckFor = 0f;
            IsPushing = false;
            _pushedFor = 0f;
        }

        private Vector3 KeepPushing(Vector3 center, float push, float deltaTime)
        {
            _pushedFor += deltaTime;
            var toTarget = Target - center;
            if (_pushedFor > PushSeconds || toTarget.Length() < ArriveDistance)
            {
                Reset();
                return Vector3.Zero;
            }

            return Vector3.Normalize(toTarget) * push;
        }

        private bool TryFindFooting(Vector3 lip, Vector3 beyondLip, float step,
            IRopeObstacles obstacles, out Vector3 target)
        {
            target = Vector3.Zero;

            // The direction past the lip is flattened to horizontal; if beyondLip lies straight
            // above or below the lip there is no direction and no footing.
            var ahead = beyondLip - lip;
            ahead.Y = 0f;
            if (ahead.LengthSquared() < float.Epsilon) return false;

            // The probe starts step beyond the lip and 1.5 above it and sweeps 3 down, so it
            // reaches 1.5 below the lip; a hit normal Y under 0.7 (slopes steeper than about 45
            // degrees) is rejected.
            var above = lip + Vector3.Normalize(ahead) * step + Vector3.UnitY * ProbeHeight;
            if (!obstacles.TryHit(above, above - Vector3.UnitY * ProbeDepth, ProbeRadius,
                    out var hit, out var hitNormal) || hitNormal.Y < WalkableNormal)
                return false;

            // The target sits 1 above the hit point so the push aims where the actor's center
            // would be when standing.
            target = hit + Vector3.UnitY * StandHeight;
            return true;
        }
    }
}
