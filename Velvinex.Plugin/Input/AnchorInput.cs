/*
 * Holding the key while standing aims an anchor: a ray from the view, up to the tier's ghost
 * distance, gives a placement shown as a ghost. Releasing the key with an in-range placement sends
 * it through AnchorSync. If an anchor already exists, a key press, death or drifting beyond
 * SnapDistance removes it instead. _waitForRelease makes a press that removed an anchor, or one
 * taken by another handler, do nothing further until the key is let go.
 */
using Velvinex.Core.Data;
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Links;
using Velvinex.Plugin.Network;
using Velvinex.Plugin.Visual;
using Velvinex.Unity;
using UnityEngine;

namespace Velvinex.Plugin.Input
{
    public sealed class AnchorInput
    {
        private readonly AnchorBoard _board;
        private readonly AnchorSync _sync;
        private readonly AnchorVisuals _visuals;
        private readonly VanillaRopeSpool _spool;
        private readonly KeyBinding _key;
        private readonly IRopeSettings _settings;
        private AnchorPlacement? _pending;
        private bool _waitForRelease;

        public AnchorInput(AnchorBoard board, AnchorSync sync, AnchorVisuals visuals, VanillaRopeSpool spool, KeyBinding key, IRopeSettings settings)
        {
            _board = board;
            _sync = sync;
            _visuals = visuals;
            _spool = spool;
            _key = key;
            _settings = settings;
        }

        public void Tick(Character local, int actor, Footing footing, Transform view, bool keyTaken)
        {
            bool hasAnchor = _board.Has(actor);
            if (hasAnchor)
            {
                // keyTaken only masks the key press; death and distance still remove the anchor.
                if (local.data.dead || (!keyTaken && _key.WasPressed) || IsTooFar(local, actor))
                {
                    _sync.RemoveOwn();
                    _waitForRelease = true;
                    return;
                }
            }
            if (keyTaken)
            {
                // Takes the current pressed state, so aiming cannot begin partway through a hold
                // that belonged to someone else.
                _waitForRelease = _key.IsPressed;
                Cancel();
                return;
            }
            if (_waitForRelease)
            {
                _waitForRelease = _key.IsPressed;
                return;
            }
            // Places on the release frame; _pending is only set in range, so an out-of-range
            // release places nothing.
            if (_key.WasReleased && _pending.HasValue)
            {
                _sync.Place(_pending.Value);
                Cancel();
                return;
            }
            // Aiming needs no anchor, a standing footing and input allowed; anything else drops
            // the pending placement and the ghost.
            if (!hasAnchor && _key.IsPressed && footing == Footing.Standing && local.CanDoInput() && !local.data.dead)
            {
                Aim(local, view);
            }
            else
            {
                Cancel();
            }
        }

        public void Cancel()
        {
            _pending = null;
            _visuals.HideGhost();
        }

        private bool IsTooFar(Character local, int actor)
        {
            // Squared compare: a SnapDistance of 10 removes the anchor beyond 100 in squared
            // metres.
            return (VectorConversion.ToUnity(_board.Anchors[actor].Position) - local.Center).sqrMagnitude
                > _settings.SnapDistance * _settings.SnapDistance;
        }

        private void Aim(Character local, Transform view)
        {
            RopeTier tier = _spool.Tier;
            RaycastHit hit = HelperFunctions.LineCheck(
                view.position,
                view.position + view.forward * tier.maxAnchorGhostDistance,
                HelperFunctions.LayerType.TerrainMapAndMapObjects,
                0f,
                QueryTriggerInteraction.Ignore);
            if (hit.collider == null)
            {
                Cancel();
                return;
            }

            // On flat ground, where the normal points up, this is the view's forward direction
            // laid flat.
            Vector3 side = Vector3.Cross(view.right, hit.normal);
            AnchorPlacement placement = new AnchorPlacement(VectorConversion.ToNumerics(hit.point), VectorConversion.ToNumerics(side), VectorConversion.ToNumerics(hit.normal));
            // The ghost is shown up to maxAnchorGhostDistance from the camera, but is only
            // placeable within maxAnchorDistance of the character's centre.
            bool inRange = (hit.point - local.Center).sqrMagnitude < tier.maxAnchorDistance * tier.maxAnchorDistance;
            _visuals.ShowGhost(placement, inRange);
            _pending = inRange ? placement : null;
        }
    }
}
