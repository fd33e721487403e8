/*
 * Chooses the character whose centre lies at the smallest angle from the view forward. It must be
 * within interaction distance, under the configured aim angle, and not hidden behind terrain;
 * self, bots and the dead are skipped. The test dummy then competes against the best angle found
 * so far, and wins outright when the view ray hits its collider.
 */
using UnityEngine;
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Links;

namespace Velvinex.Plugin.Input
{
    public sealed class LinkTargetPicker
    {
        private readonly PelrirexConfig _config;
        private readonly TestDummy _dummy;

        public LinkTargetPicker(PelrirexConfig config, TestDummy dummy)
        {
            _config = config;
            _dummy = dummy;
        }

        public bool TryPick(Character self, Transform view, out int target)
        {
            target = 0;
            // The best angle starts at the configured limit, so with 30° a teammate at 25° is
            // taken and one at 10° then replaces it.
            float best = _config.LinkAimAngle.Value;
            foreach (Character character in Character.AllCharacters)
            {
                if (character != null && character != self && !character.isBot && !character.data.dead
                    && IsBetter(view, character.Center, ref best))
                {
                    target = CharacterDirectory.ActorOf(character);
                }
            }
            // The dummy is nobody's teammate, so it is tied by aiming at it rather
            // than through the peer list.
            if (_dummy.IsPlaced && IsDummyAimed(view, ref best))
            {
                target = TestDummy.Actor;
            }
            return target != 0;
        }

        private bool IsDummyAimed(Transform view, ref float bestAngle)
        {
            // The collider hit test is limited to the interaction distance.
            if (_dummy.IsHitBy(new Ray(view.position, view.forward), Interaction.instance.distance))
            {
                // Aimed straight at it: that wins over any teammate's offset.
                bestAngle = 0f;
                return true;
            }
            return IsBetter(view, _dummy.Center, ref bestAngle);
        }

        private bool IsBetter(Transform view, Vector3 center, ref float bestAngle)
        {
            float range = Interaction.instance.distance;
            // Distance is checked first, squared, before the angle and the line test.
            if ((center - view.position).sqrMagnitude > range * range)
            {
                return false;
            }
            float angle = Vector3.Angle(view.forward, center - view.position);
            // The line-of-sight ray only runs for a candidate that beats the current best.
            if (angle >= bestAngle || IsBlocked(view.position, center))
            {
                return false;
            }
            bestAngle = angle;
            return true;
        }

        private bool IsBlocked(Vector3 from, Vector3 to)
        {
            // Any terrain or map-object collider between the view and the centre blocks the pick;
            // triggers are ignored.
            return HelperFunctions.LineCheck(from, to, HelperFunctions.LayerType.TerrainMapAndMapObjects, 0f, QueryTriggerInteraction.Ignore).collider != null;
        }
    }
}
