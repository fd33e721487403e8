/*
 * Map of hook-rope lengths, filled by AnchorRopes and cleared each tick. It is keyed by the link's
 * Key string, so any RopeLink objects with the same key share one entry.
 */
using System.Collections.Generic;
using Velvinex.Core.Data;

namespace Velvinex.Plugin.Links
{
    // Length of vanilla ropes to anchoring hooks, by link.
    public sealed class HookLengths
    {
        private readonly Dictionary<string, float> _lengths = new Dictionary<string, float>();

        public void Set(RopeLink link, float length)
        {
            // A second Set for the same key overwrites the first.
            _lengths[link.Key] = length;
        }

        public void Clear()
        {
            _lengths.Clear();
        }

        public bool TryGet(RopeLink link, out float length)
        {
            return _lengths.TryGetValue(link.Key, out length);
        }
    }
}
