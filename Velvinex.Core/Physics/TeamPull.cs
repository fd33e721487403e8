using System;
using System.Collections.Generic;
using Velvinex.Core.Data;
using Velvinex.Core.Interaction;

namespace Velvinex.Core.Physics
{
    /// <summary>
    /// Each extra person holding a rope to the same partner spares the holder
    /// more of the load, but the bonus tapers towards a cap instead of growing
    /// without limit.
    /// </summary>
    public sealed class TeamPull
    {
        public const float FirstHelperBonus = 0.6f;
        public const float HelperFalloff = 2f / 3f;

        private readonly RopeHandPolicy _policy;
        private readonly IFootingSource _footing;

        public TeamPull(RopeHandPolicy policy, IFootingSource footing)
        {
            _policy = policy;
            _footing = footing;
        }

        /// <summary>
        /// People pulling with the actor: everyone else holding a bracing grip
        /// on a rope that runs from the partner.
        /// </summary>
        public int HelpersFor(RopeLink link, int actor, IReadOnlyCollection<RopeLink> links)
        {
            var partner = link.Partner(actor);
            var helpers = 0;

            foreach (var other in links)
            {
                // Only other links that touch the partner are considered.
                if (ReferenceEquals(other, link) || !other.Contains(partner)) continue;

                var helper = other.Partner(partner);
                // A helper must be someone else, hold its own end, and be able to brace.
                if (helper != actor && other.IsHeldBy(helper) &&
                    _policy.CanBrace(_footing.FootingOf(helper))) helpers++;
            }

            return helpers;
        }

        public float Multiplier(int helpers)
        {
            if (helpers <= 0) return 1f;
            // This is the geometric series 1 + 0.6(1 + 2/3 + ...). One helper gives 1.6, two give
            // 2.0, three about 2.27, and it never reaches 2.8.
            return 1f + FirstHelperBonus * (1f - MathF.Pow(HelperFalloff, helpers))
                / (1f - HelperFalloff);
        }

        public float SharedLoad(RopeLink link, int actor, IReadOnlyCollection<RopeLink> links, float load)
        {
            // Example: load 10 with two helpers becomes 5.
            return load / Multiplier(HelpersFor(link, actor, links));
        }
    }
}
