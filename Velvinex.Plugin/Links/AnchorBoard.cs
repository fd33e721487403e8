/*
 * Keeps one anchor placement per owner actor, each paired with a link between the owner and a hook
 * actor from AnchorActors.Of, and with a shown visual. Set overwrites the placement and ties the
 * link if it is missing. Remove unties, forgets and hides. EnsureLinks ties again any anchor whose
 * link has disappeared. TryGetRopePoint maps a hook actor back to its owner, preferring the
 * visual's rope point over the stored position.
 */
using System.Collections.Generic;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Plugin.Visual;
using Velvinex.Unity;
using UnityEngine;

namespace Velvinex.Plugin.Links
{
    public sealed class AnchorBoard
    {
        private readonly LinkRegistry _registry;
        private readonly AnchorVisuals _visuals;
        private readonly Dictionary<int, AnchorPlacement> _anchors = new Dictionary<int, AnchorPlacement>();
        /// <summary>
        /// Scratch list for a snapshot of the keys: Remove changes _anchors, and changing a
        /// Dictionary while enumerating its Keys throws.
        /// </summary>
        private readonly List<int> _owners = new List<int>();

        public AnchorBoard(LinkRegistry registry, AnchorVisuals visuals)
        {
            _registry = registry;
            _visuals = visuals;
        }

        public IReadOnlyDictionary<int, AnchorPlacement> Anchors
        {
            get { return _anchors; }
        }

        public bool Has(int owner)
        {
            return _anchors.ContainsKey(owner);
        }

        public void Set(int owner, AnchorPlacement placement)
        {
            _anchors[owner] = placement;
            _visuals.Show(owner, placement);

            RopeLink link;
            // Ties only when no link exists, so repeated Sets for one owner do not tie twice.
            if (!_registry.TryGet(owner, AnchorActors.Of(owner), out link))
            {
                _registry.Tie(owner, AnchorActors.Of(owner));
            }
        }

        public void Remove(int owner)
        {
            // An owner with no anchor is left alone, including any link it may have to its hook.
            if (!_anchors.ContainsKey(owner))
            {
                return;
            }
            RopeLink link;
            if (_registry.TryGet(owner, AnchorActors.Of(owner), out link))
            {
                _registry.Untie(link);
            }
            _anchors.Remove(owner);
            _visuals.Hide(owner);
        }

        public void EnsureLinks()
        {
            foreach (int owner in _anchors.Keys)
            {
                RopeLink link;
                if (!_registry.TryGet(owner, AnchorActors.Of(owner), out link))
                {
                    _registry.Tie(owner, AnchorActors.Of(owner));
                }
            }
        }

        public void Clear()
        {
            _owners.Clear();
            _owners.AddRange(_anchors.Keys);
            foreach (int owner in _owners)
            {
                Remove(owner);
            }
            // Visuals are cleared after the per-owner removals have hidden theirs.
            _visuals.Clear();
        }

        public bool TryGetRopePoint(int anchorActor, out Vector3 point)
        {
            int owner = AnchorActors.OwnerOf(anchorActor);
            // The visual's rope point wins; the placement position is the fallback when no visual
            // gives one.
            if (_visuals.TryGetRopePoint(owner, out point))
            {
                return true;
            }
            AnchorPlacement placement;
            if (_anchors.TryGetValue(owner, out placement))
            {
                point = VectorConversion.ToUnity(placement.Position);
                return true;
            }
            return false;
        }
    }
}
