using System.Numerics;

namespace Velvinex.Core.Visual
{
    public interface IRopeObstacles
    {
        /// <summary>
        /// A sphere of radius swept from from to to hits something: the first point hit and its
        /// surface normal.
        /// </summary>
        bool TryHit(Vector3 from, Vector3 to, float radius, out Vector3 hit, out Vector3 normal);

        /// <summary>
        /// Where a sphere moved from from toward to ends up, clear of the obstacles.
        /// </summary>
        Vector3 Resolve(Vector3 from, Vector3 to, float radius);
    }
}
