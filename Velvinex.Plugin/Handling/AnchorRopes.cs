/*
 * Each tick, sets the pulled length of every anchored link and marks its hook end as held, with a
 * reel equal to the slack left below the maximum rope length. The local actor's own anchor gets
 * its length from an AnchorLength model. That length is clamped between the minimum and the
 * configured hook length, then shortened at the configured retract speed. Any other anchor uses
 * the rendered path length, raised to the minimum if shorter. Lengths are written into the shared
 * HookLengths. OwnMeters, IsOwnAtMax and IsOwnRetracting are only recomputed while the local actor
 * has an anchor, and are zeroed when it has none.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Core.Physics;
using Velvinex.Plugin.Links;
using Velvinex.Plugin.Visual;
using UnityEngine;

namespace Velvinex.Plugin.Handling
{
    public sealed class AnchorRopes
    {
        private readonly LinkRegistry _registry;
        private readonly AnchorBoard _board;
        private readonly RopePresenterPool _ropes;
        private readonly IRopeSettings _settings;
        private readonly ConfigEntry<float> _retractSpeed;
        private readonly ConfigEntry<float> _hookLength;
        private readonly HookLengths _lengths;
        private readonly AnchorLength _ownLength = new AnchorLength();

        public AnchorRopes(LinkRegistry registry, AnchorBoard board, RopePresenterPool ropes,
            IRopeSettings settings, ConfigEntry<float> retractSpeed, ConfigEntry<float> hookLength, HookLengths lengths)
        {
            _registry = registry;
            _board = board;
            _ropes = ropes;
            _settings = settings;
            _retractSpeed = retractSpeed;
            _hookLength = hookLength;
            _lengths = lengths;
        }

        public bool IsOwnLocked
        {
            get { return _ownLength.IsLocked; }
        }

        public float OwnMeters { get; private set; }
        public bool IsOwnAtMax { get; private set; }
        public bool IsOwnRetracting { get; private set; }

        public void Tick(Character local, int actor, Footing footing, float deltaTime)
        {
            // Without an own anchor, the length model and the displayed values are reset, so a
            // later anchor starts fresh rather than from the last retracted length.
            if (!_board.Has(actor))
            {
                _ownLength.Reset();
                OwnMeters = 0f;
                IsOwnAtMax = false;
                IsOwnRetracting = false;
            }

            // Runs before the loop so each anchor on the board has a link tied to its hook, which
            // lets the TryGet below find it.
            _board.EnsureLinks();

            // The hook length is only trusted for the frame it is written: every link
            // that lost its hook falls back to the model's own length, nothing stale.
            _lengths.Clear();

            foreach (KeyValuePair<int, AnchorPlacement> pair in _board.Anchors)
            {
                // The hook end is a separate actor id derived from the owner's key, and the link
                // is looked up between the owner and that id.
                int hookActor = AnchorActors.Of(pair.Key);
                RopeLink link;
                if (!_registry.TryGet(pair.Key, hookActor, out link))
                {
                    continue;
                }
                float pathLength = _ropes.SpanFor(link, pair.Key).PathLength;
                // For another player's anchor, the path length is only floored: a 2.5 m path with
                // a MinLength of 4 gives 4.
                float length = pair.Key == actor ? OwnLength(local, footing, pathLength, deltaTime)
                    : Mathf.Max(pathLength, _settings.MinLength);

                _lengths.Set(link, length);

                RopeEnd hookEnd = link.EndOf(hookActor);
                hookEnd.IsHeld = true;
                // Reel is the slack below MaxLength and is kept at zero or above: MaxLength 20
                // with length 6 reels 14, and a length of 25 reels 0.
                hookEnd.Reel = Mathf.Max(_settings.MaxLength - length, 0f);
            }
        }

        private float OwnLength(Character local, Footing footing, float pathLength, float deltaTime)
        {
            bool secured = footing == Footing.Standing || footing == Footing.Braced;
            // Counts as free falling only when hanging or falling and the average vertical speed
            // is faster than 3 m/s downward. Both flags are handed to the length model.
            bool freeFalling = (footing == Footing.Hanging || footing == Footing.Falling) && local.data.avarageVelocity.y < -FallSpeed;
            float max = Mathf.Max(_hookLength.Value, _settings.MinLength);
            float clamped = _ownLength.Next(pathLength, secured, freeFalling, _settings.MinLength, max);

            // The retract step is the configured speed times the frame time, for example 2 × 0.02
            // = 0.04 m. The floor is the larger of 1 m and MinLength.
            OwnMeters = _ownLength.Retract(_retractSpeed.Value * deltaTime, Mathf.Max(ClosestToHook, _settings.MinLength));
            // Retracting means the retracted length is still below what Next clamped the path to.
            IsOwnRetracting = OwnMeters < clamped;
            // With a max of 10, anything from 9.95 m up counts as at max.
            IsOwnAtMax = OwnMeters >= max - AtMaxTolerance;
            return OwnMeters;
        }

        private const float FallSpeed = 3f;
        private const float ClosestToHook = 1f;
        private const float AtMaxTolerance = 0.05f;
    }
}
