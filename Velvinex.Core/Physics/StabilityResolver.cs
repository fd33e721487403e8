/*
 * Computes how strongly an actor resists rope pull, from 0 up to MaxStability. Only an actor whose
 * footing lets it brace and that holds some link gets any. Its own BraceResistance is strengthened
 * by each bracing partner that holds the link back to it, recursively along the chain; the leak
 * left over is then multiplied by (1 - GroupBonus) for each other bracing actor linked to it by
 * any path. The sets and queue are fields reused on every call.
 */
using System;
using System.Collections.Generic;
using Velvinex.Core.Data;
using Velvinex.Core.Interaction;

namespace Velvinex.Core.Physics
{
    public sealed class StabilityResolver
    {
        private readonly IRopeSettings _settings;
        private readonly RopeHandPolicy _policy;
        private readonly IFootingSource _footing;
        private readonly HashSet<int> _visited = new HashSet<int>();
        private readonly HashSet<int> _group = new HashSet<int>();
        private readonly Queue<int> _frontier = new Queue<int>();

        public StabilityResolver(IRopeSettings settings, RopeHandPolicy policy, IFootingSource footing)
        {
            _settings = settings;
            _policy = policy;
            _footing = footing;
        }

        public float Resolve(int actor, IReadOnlyCollection<RopeLink> links)
        {
            if (!IsBracing(actor, links)) return 0f;

            var others = CountBracingInGroup(actor, links) - 1;
            // Example: GroupBonus 0.1 with two other bracers gives 0.81 of the leak kept.
            var bonus = MathF.Pow(1f - _settings.GroupBonus, others);

            _visited.Clear();
            // _visited is cleared once per call; ResolveChain marks each actor so cycles of links
            // end instead of recursing forever.
            var remainingLeak = (1f - ResolveChain(actor, links)) * bonus;
            return MathF.Min(1f - remainingLeak, _settings.MaxStability);
        }

        private float ResolveChain(int actor, IReadOnlyCollection<RopeLink> links)
        {
            _visited.Add(actor);
            // Example: BraceResistance 0.5, ChainSupport 0.5 and one upstream returning 0.5: leak
            // 0.5 × 0.75 = 0.375, result 0.625.
            var leak = 1f - _settings.BraceResistance;

            foreach (var link in links)
            {
                if (!link.Contains(actor)) continue;

                var upstream = link.Partner(actor);
                // Support flows only from a partner that holds its end of this link, can brace,
                // and is not already in the chain.
                if (!link.IsHeldBy(upstream) || !_policy.CanBrace(_footing.FootingOf(upstream)) ||
                    _visited.Contains(upstream)) continue;

                leak *= 1f - _settings.ChainSupport * ResolveChain(upstream, links);
            }

            return 1f - leak;
        }

        private int CountBracingInGroup(int actor, IReadOnlyCollection<RopeLink> links)
        {
            _group.Clear();
            _frontier.Clear();
            _group.Add(actor);
            _frontier.Enqueue(actor);

            // Breadth-first walk over every link, held or not; the group includes the actor
            // itself, which is why Resolve subtracts one.
            while (_frontier.Count > 0)
            {
                var current = _frontier.Dequeue();
                foreach (var link in links)
                {
                    if (!link.Contains(current)) continue;
                    if (_group.Add(link.Partner(current))) _frontier.Enqueue(link.Partner(current));
                }
            }

            var bracing = 0;
            foreach (var member in _group)
                if (IsBracing(member, links)) bracing++;
            return bracing;
        }

        private bool IsBracing(int actor, IReadOnlyCollection<RopeLink> links)
        {
            if (!_policy.CanBrace(_footing.FootingOf(actor))) return false;

            foreach (var link in links)
                if (link.IsHeldBy(actor)) return true;
            return false;
        }
    }
}
