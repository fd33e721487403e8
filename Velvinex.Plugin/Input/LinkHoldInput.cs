/*
 * Each tick, finds the aimed teammate through the picker and checks whether the local actor is
 * already linked to them. On a key press it starts a HoldAction with either the untie or the tie
 * duration. When Advance reports that the hold is done, Complete ties or unties. Holding towards a
 * partner already linked while already holding the rope starts nothing.
 */
using Velvinex.Core.Data;
using Velvinex.Core.Interaction;
using Velvinex.Core.Links;

namespace Velvinex.Plugin.Input
{
    public sealed class LinkHoldInput
    {
        private readonly LinkRegistry _registry;
        private readonly LinkTargetPicker _picker;
        private readonly KeyBinding _key;
        private readonly IRopeSettings _settings;
        private readonly HoldAction _hold = new HoldAction();
        private bool _unties;
        private int _target;
        private bool _holdingRope;

        public LinkHoldInput(LinkRegistry registry, LinkTargetPicker picker, KeyBinding key, IRopeSettings settings)
        {
            _registry = registry;
            _picker = picker;
            _key = key;
            _settings = settings;
        }

        public bool HasTarget
        {
            get { return _target != 0; }
        }

        // Holding a link towards what it is already tied to is just the vanilla hand
        // grip; only ties and unties are our business.
        public bool HasAction
        {
            get { return HasTarget && (!_holdingRope || !TargetIsLinked); }
        }

        public bool TargetIsLinked { get; private set; }

        public float Progress
        {
            get { return _hold.Progress; }
        }

        public void Tick(Character local, int actor, Footing footing, UnityEngine.Transform view, bool holdingRope, float deltaTime)
        {
            // Recomputed from scratch each tick; there is no target while input is blocked or
            // while falling.
            _target = 0;
            _holdingRope = holdingRope;
            int target;
            if (local.CanDoInput() && footing != Footing.Falling && _picker.TryPick(local, view, out target))
            {
                _target = target;
            }
            TargetIsLinked = HasTarget && _registry.TryGet(actor, _target, out _);

            if (_key.WasPressed && HasAction)
            {
                // Whether this hold ties or unties is fixed at the press. Complete checks the
                // registry again, so if the link state changed during the hold, nothing happens.
                _unties = TargetIsLinked;
                _hold.Begin(_target, _unties ? _settings.UntieHoldSeconds : _settings.TieHoldSeconds);
            }
            // Called every tick with the current key state and target; HoldAction decides when the
            // hold completes.
            if (_hold.Advance(_key.IsPressed, _target, deltaTime))
            {
                Complete(actor, _target);
            }
        }

        public void Cancel()
        {
            // TargetIsLinked and the tie/untie choice are left as they were; the next Tick
            // recomputes the first.
            _target = 0;
            _hold.Cancel();
        }

        private void Complete(int actor, int partner)
        {
            RopeLink link;
            bool tied = _registry.TryGet(actor, partner, out link);
            if (_unties && tied)
            {
                _registry.Untie(link);
            }
            else if (!_unties && !tied)
            {
                _registry.Tie(actor, partner);
            }
        }
    }
}
