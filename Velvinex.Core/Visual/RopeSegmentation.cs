using System;
using Velvinex.Core.Data;

namespace Velvinex.Core.Visual
{
    // How much line one bone carries: a rope's bone count is its length divided by the
    // configured segment length, rounded up and clamped. The per-rope cap shares the
    // build's segment budget in Auto mode.
    public sealed class RopeSegmentation
    {
        public const int MinSegments = 4;
        private const float MinSegmentLength = 0.01f;

        private readonly ISegmentSettings _settings;

        public RopeSegmentation(ISegmentSettings settings) => _settings = settings;

        public int Count(float length, int ropeCount)
        {
            // The segment length is floored at MinSegmentLength, so a zero setting cannot divide
            // by zero. For example, length 7.3 at 0.5 gives 15.
            var wanted = (int)MathF.Ceiling(length / MathF.Max(_settings.SegmentLength, MinSegmentLength));
            // Cap never returns less than MinSegments, which keeps the clamp's lower bound at or
            // below its upper bound.
            return Math.Clamp(wanted, MinSegments, Cap(ropeCount));
        }

        public int Cap(int ropeCount)
        {
            if (_settings.SegmentMode == SegmentMode.Fixed)
                return Math.Max(_settings.FixedSegments, MinSegments);

            // The budget is split evenly between ropes, and zero ropes count as one. For example,
            // 200 over 8 ropes gives 25 each.
            var budgeted = _settings.SegmentBudget / Math.Max(ropeCount, 1);
            return Math.Clamp(budgeted, MinSegments, Math.Max(_settings.AutoMaxSegments, MinSegments));
        }
    }
}
