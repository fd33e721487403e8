using System.Collections.Generic;
using Velvinex.Core.Data;

namespace Velvinex.Core.Links
{
    /// <summary>
    /// A dead actor has to let go. The host does it for every dead actor;
    /// every other client does it for the actor it drives. Doing it from both
    /// places is fine - an already released link is simply not released again.
    /// </summary>
    public sealed class DeathUntieRule
    {
        private readonly IActorLifeSource _lives;

        public DeathUntieRule(IActorLifeSource lives)
        {
            _lives = lives;
        }

        /// <summary>
        /// result is cleared first. A link is collected once even when both actors are dead.
        /// </summary>
        public void Collect(IReadOnlyCollection<RopeLink> links, int localActor, bool isHost,
            List<RopeLink> result)
        {
            result.Clear();
            foreach (var link in links)
            {
                if (ShouldUntie(link.FirstActor, localActor, isHost) ||
                    ShouldUntie(link.SecondActor, localActor, isHost))
                    result.Add(link);
            }
        }

        private bool ShouldUntie(int actor, int localActor, bool isHost)
        {
            // A non-host only unties its own actor; the host unties any dead actor.
            return _lives.IsDead(actor) && (actor == localActor || isHost);
        }
    }
}
