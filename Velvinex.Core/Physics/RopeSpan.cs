using System.Numerics;

namespace Velvinex.Core.Physics
{
    /// <summary>
    /// The way the rope runs between two actors, as a direction and a path
    /// length.
    /// </summary>
    public readonly struct RopeSpan
    {
        public RopeSpan(Vector3 direction, float pathLength)
        {
            Direction = direction;
            PathLength = pathLength;
        }

        /// <summary>Unit vector pointing towards the partner.</summary>
        public Vector3 Direction { get; }

        /// <summary>
        /// Length the rope runs between the two actors.
        /// </summary>
        public float PathLength { get; }

        public static RopeSpan Straight(Vector3 self, Vector3 partner)
        {
            var toPartner = partner - self;
            var distance = toPartner.Length();
            // When both actors are at the same point, direction and length are both zero, so there
            // is no pull direction.
            return new RopeSpan(distance > 0f ? toPartner / distance : Vector3.Zero, distance);
        }
    }
}
