using System.Collections.Generic;
using Velvinex.Core.Data;

namespace Velvinex.Core.Links
{
    /// <summary>
    /// When an actor stops being part of the world, every link it was part of
    /// has to go. Collects each link with an endpoint that is no longer present.
    /// </summary>
    public sealed class DepartedUntieRule
    {
        /// <summary>
        /// result is cleared first. A link is collected once even when both endpoints are gone.
        /// Contains runs twice per link, so a set keeps lookups cheap.
        /// </summary>
        public void Collect(IReadOnlyCollection<RopeLink> links, ICollection<int> presentActors,
            List<RopeLink> result)
        {
            result.Clear();
            foreach (var link in links)
            {
                if (!presentActors.Contains(link.FirstActor) ||
                    !presentActors.Contains(link.SecondActor))
                    result.Add(link);
            }
        }
    }
}
