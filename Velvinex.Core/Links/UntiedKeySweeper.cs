using System.Collections.Generic;
using Velvinex.Core.Data;

namespace Velvinex.Core.Links
{
    /// <summary>
    /// Remembers untied link keys still held in the room, so the host can delete the old ones.
    /// Each keeps the update last seen, which the delete expects to find unchanged.
    /// </summary>
    public sealed class UntiedKeySweeper
    {
        private readonly Dictionary<string, (LinkUpdate Update, float Seen)> _untied =
            new Dictionary<string, (LinkUpdate Update, float Seen)>();

        /// <summary>
        /// A tied update puts the key back in use, so it is no longer tracked.
        /// </summary>
        public void Observe(LinkUpdate update, float now)
        {
            if (update.State.IsTied) _untied.Remove(update.Key);
            else _untied[update.Key] = (update, now);
        }

        public void Forget(string key) => _untied.Remove(key);

        /// <summary>
        /// result is cleared first, then gets every key seen more than maxAge ago. Collected keys
        /// are dropped; a rewrite of one is observed afresh.
        /// </summary>
        public void Collect(float now, float maxAge, List<LinkUpdate> result)
        {
            result.Clear();
            foreach (var entry in _untied.Values)
                if (now - entry.Seen > maxAge) result.Add(entry.Update);
            foreach (var update in result) _untied.Remove(update.Key);
        }

        public void Clear() => _untied.Clear();
    }
}
