using System;
using System.Collections.Generic;

namespace Velvinex.Core.Physics
{
    /// <summary>
    /// How hard a link is being yanked right now, measured from how fast its
    /// stretch grows. The caller's own separating speed is subtracted, so only
    /// what others do to the link counts. A growth too large to be a yank is
    /// treated as a step in length and ignored.
    /// </summary>
    public sealed class RopeSnatch
    {
        public const float MaxStepGrowth = 2f;

        private readonly Dictionary<string, float> _lastStretch = new Dictionary<string, float>();

        public float Measure(string linkKey, float stretch, float ownSeparatingSpeed, float deltaTime)
        {
            var hadLast = _lastStretch.TryGetValue(linkKey, out var last);
            // The sample is stored before any early return, so the first and the rejected samples
            // still set the baseline.
            _lastStretch[linkKey] = stretch;

            if (!hadLast || stretch <= 0f || deltaTime <= 0f) return 0f;

            // A slack previous sample counts as 0. Example: last -1, stretch 0.5 gives growth 0.5,
            // not 1.5.
            var growth = stretch - Math.Max(last, 0f);
            if (growth > MaxStepGrowth) return 0f;

            var speed = growth / deltaTime;
            // Example: growth 0.1 over 0.05 s is 2 per second. With an own speed of 0.5 that
            // leaves 1.5.
            return Math.Max(speed - ownSeparatingSpeed, 0f);
        }

        public void Forget(string linkKey) => _lastStretch.Remove(linkKey);

        public void Clear() => _lastStretch.Clear();
    }
}
