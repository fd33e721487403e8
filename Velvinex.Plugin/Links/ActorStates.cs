using Velvinex.Core.Data;
using Velvinex.Plugin.Visual;
using UnityEngine;

namespace Velvinex.Plugin.Links
{
    /// <summary>
    /// What the mesh knows about a Unity character: where its ropes attach and whether it is
    /// hanging or dead. Anchor sentinels answer from the board, the test dummy from itself.
    /// </summary>
    public sealed class ActorStates : IFootingSource, IActorLifeSource
    {
        private readonly CharacterDirectory _characters;
        private readonly AnchorBoard _anchors;
        private readonly SpoolProps _spools;
        private readonly TestDummy _dummy;

        public ActorStates(
            CharacterDirectory characters,
            AnchorBoard anchors,
            SpoolProps spools,
            TestDummy dummy)
        {
            _characters = characters;
            _anchors = anchors;
            _spools = spools;
            _dummy = dummy;
        }

        public Footing FootingOf(int actor)
        {
            // Anchors are set on the ground by their owner, so they can never hang.
            if (AnchorActors.IsAnchor(actor))
            {
                return Footing.Standing;
            }

            if (actor == TestDummy.Actor)
            {
                // The dummy can only be standing or airborne. It never climbs or passes out.
                return _dummy.IsGrounded ? Footing.Standing : Footing.Airborne;
            }

            if (!_characters.TryFind(actor, out Character character))
            {
                // An actor whose character cannot be found is treated as airborne.
                return Footing.Airborne;
            }

            CharacterData data = character.data;

            // Dead and passed out both count as helpless.
            if (data.dead || data.passedOut || data.fullyPassedOut)
            {
                return Footing.Unconscious;
            }

            if (data.fallSeconds > 0f) return data.isGrounded ? Footing.Falling : Footing.Hanging;

            // Vanilla's own climbing flag covers every kind of climbing.
            if (data.isClimbingAnything)
            {
                return Footing.Climbing;
            }

            return data.isGrounded ? Footing.Standing : Footing.Airborne;
        }

        public bool IsDead(int actor)
        {
            // Only positive actors are players. Anchors, the dummy and local sentinels are never
            // dead.
            return actor > 0 && _characters.TryFind(actor, out Character character) && character.data.dead;
        }

        /// <summary>
        /// A held spool end resolves to the spool's rope exit rather than the hand when one
        /// is available, because that is what the rope is made fast to.
        /// </summary>
        public bool TryGetRopePoint(int actor, bool holding, out Vector3 point)
        {
            if (AnchorActors.IsAnchor(actor))
            {
                // An anchor answers only when the board holds a rope point for it.
                return _anchors.TryGetRopePoint(actor, out point);
            }

            if (actor == TestDummy.Actor)
            {
                // An unplaced dummy gives zero and false.
                point = _dummy.IsPlaced ? _dummy.RopePoint : Vector3.zero;
                return _dummy.IsPlaced;
            }

            if (!_characters.TryFind(actor, out Character character))
            {
                point = Vector3.zero;
                return false;
            }

            // Only a holding end tries the spool exit. A non-holding end, or a holding end with no
            // exit found, falls through to the body.
            if (holding && _spools.TryGetRopeExit(
                    character,
                    out point,
                    out _))
            {
                return true;
            }

            // A holding end attaches at the right hand, any other end at the torso.
            point = character.GetBodypart(holding ? BodypartType.Hand_R : BodypartType.Torso)
                .transform.position;
            return true;
        }

        public bool TryGetRopeLead(int actor, out Vector3 lead)
        {
            lead = Vector3.zero;

            // Only positive actors with a spool exit have a lead. Anchors and the dummy never do.
            return actor > 0 &&
                   _characters.TryFind(actor, out Character character) &&
                   _spools.TryGetRopeExit(
                       character,
                       out _,
                       out lead);
        }
    }
}
