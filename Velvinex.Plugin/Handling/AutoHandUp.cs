/*
 * Starts when the local player reels in on a rope they hold and the partner is hanging or falling,
 * alive and found. The partner must also be within 3.5 m and inside a 60° look cone, with the
 * local player's hands empty and not climbing. Starting releases the link and makes the partner
 * Target. While Target is set, every tick goes to Keep and no new target is sought. Keep stops
 * after 3 s, on death, when the partner is lost or out of reach, or once they have been on their
 * feet for 0.3 s in a row. Stop clears all three pieces of state and also runs whenever the option
 * is off.
 */
using BepInEx.Configuration;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Plugin.Links;
using UnityEngine;

namespace Velvinex.Plugin.Handling
{
    // Helping a teammate who hangs helpless on the rope back onto their feet while
    // reeling them in: the rope is let go and the teammate is held until they stand.
    public sealed class AutoHandUp
    {
        private const float StartRange = 3.5f;
        /// <summary>
        /// Half a metre wider than StartRange, so a target picked at the edge is not dropped on the
        /// next tick.
        /// </summary>
        private const float KeepRange = 4f;
        private const float MaxLookAngle = 60f;
        private const float StandSeconds = 0.3f;
        private const float ArriveRange = 1.5f;
        private const float MaxSeconds = 3f;

        private readonly LinkRegistry _registry;
        private readonly CharacterDirectory _characters;
        private readonly ActorStates _actors;
        private readonly ConfigEntry<bool> _enabled;
        private float _activeFor;
        private float _standingFor;

        public AutoHandUp(LinkRegistry registry, CharacterDirectory characters, ActorStates actors, ConfigEntry<bool> enabled)
        {
            _registry = registry;
            _characters = characters;
            _actors = actors;
            _enabled = enabled;
        }

        // The teammate being helped up, or zero.
        public int Target { get; private set; }

        public void Tick(Character local, int actor, bool reelingIn, float deltaTime)
        {
            // Turning the option off drops a target in the middle of a hand-up.
            if (!_enabled.Value)
            {
                Stop();
                return;
            }
            // While helping, reelingIn is not looked at at all.
            if (Target != 0)
            {
                Keep(local, deltaTime);
                return;
            }
            RopeLink link;
            // Pulling in from the top end, so whoever is being carried is at the
            // bottom and there is something between the two to take hold of.
            if (reelingIn && _registry.TryGetHeld(actor, out link))
            {
                TryStart(local, actor, link);
            }
        }

        public void Stop()
        {
            Target = 0;
            _activeFor = 0f;
            _standingFor = 0f;
        }

        public static bool IsHelpless(Footing footing)
        {
            return footing == Footing.Hanging || footing == Footing.Falling;
        }

        private void TryStart(Character local, int actor, RopeLink link)
        {
            int target = link.Partner(actor);
            Character character;
            // A non-positive partner id is skipped, which covers the test dummy's negative id.
            if (target <= 0 || !IsHelpless(_actors.FootingOf(target)) || _actors.IsDead(target)
                || !_characters.TryFind(target, out character))
            {
                return;
            }
            if (!CanReach(local, character, StartRange))
            {
                return;
            }

            // The rope is let go before taking hold, and nothing here ties it again when the help
            // ends.
            _registry.Release(link);
            Target = target;
            _activeFor = 0f;
            _standingFor = 0f;
            // Keeps the reaching pose going while helping them up.
            local.data.sincePressReach = 0f;
        }

        private void Keep(Character local, float deltaTime)
        {
            _activeFor += deltaTime;
            Character character;
            // The 3 s limit counts from the start no matter how close the target is to standing.
            if (_activeFor > MaxSeconds || _actors.IsDead(Target) || !_characters.TryFind(Target, out character)
                || !CanReach(local, character, KeepRange))
            {
                Stop();
                return;
            }

            Footing footing = _actors.FootingOf(Target);
            bool onFeet = footing == Footing.Standing || footing == Footing.Braced
                || (footing == Footing.Falling && (character.Center - local.Center).sqrMagnitude < ArriveRange * ArriveRange);
            // Any tick off their feet resets the count, so 0.3 s must be continuous, for example
            // 15 ticks of 0.02 s.
            _standingFor = onFeet ? _standingFor + deltaTime : 0f;
            if (_standingFor >= StandSeconds)
            {
                Stop();
                return;
            }
            local.data.sincePressReach = 0f;
        }

        private bool CanReach(Character local, Character target, float range)
        {
            Vector3 offset = target.Center - local.Center;
            // Distance is compared squared; the angle is between the look direction and the offset
            // to the target's centre.
            return offset.sqrMagnitude <= range * range
                && Vector3.Angle(local.data.lookDirection, offset) <= MaxLookAngle
                && local.data.currentItem == null
                && !local.data.isClimbingAnything;
        }
    }
}
