/*
 * Gives each link a palette slot, the lowest one not held by another registered link; Release
 * frees it. A link whose first actor is an anchor gets no colour from TryGetColor or CollectFor,
 * even if a slot is stored for it.
 */
using System.Collections.Generic;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Plugin.Data;
using UnityEngine;

namespace Velvinex.Plugin.Links
{
    public sealed class LinkColors
    {
        private readonly LinkRegistry _registry;
        private readonly Dictionary<string, int> _slots = new Dictionary<string, int>();
        private readonly HashSet<int> _used = new HashSet<int>();

        public LinkColors(LinkRegistry registry)
        {
            _registry = registry;
        }

        public void Assign(RopeLink link)
        {
            // Rebuilt from the registry's current links only, so a slot kept for a key no longer
            // registered does not block reuse.
            _used.Clear();
            foreach (RopeLink other in _registry.Links)
            {
                int slot;
                // The link itself is left out, so assigning again can keep or lower its slot. For
                // example, with slots 0 and 2 held by others it gets 1.
                if (other.Key != link.Key && _slots.TryGetValue(other.Key, out slot))
                {
                    _used.Add(slot);
                }
            }

            int chosen = 0;
            while (chosen < PelrirexColors.LinkPalette.Length && _used.Contains(chosen))
            {
                chosen++;
            }
            // Once every slot is taken, slots repeat: with a 4-colour palette and 4 links holding
            // slots, the 5th link gets 4 % 4, slot 0, and the 6th slot 1.
            _slots[link.Key] = chosen < PelrirexColors.LinkPalette.Length ? chosen : _slots.Count % PelrirexColors.LinkPalette.Length;
        }

        public void Release(RopeLink link)
        {
            _slots.Remove(link.Key);
        }

        public bool TryGetColor(RopeLink link, out Color color)
        {
            color = Color.white;
            int slot;
            // The anchor check comes first, so anchor links report white and false.
            if (AnchorActors.IsAnchor(link.FirstActor) || !_slots.TryGetValue(link.Key, out slot))
            {
                return false;
            }
            color = PelrirexColors.LinkPalette[slot];
            return true;
        }

        public void CollectFor(int actor, List<Color> colors)
        {
            // The caller's list is cleared and refilled, so one list can be reused every frame.
            colors.Clear();
            foreach (RopeLink link in _registry.Links)
            {
                int slot;
                if (link.Contains(actor) && !AnchorActors.IsAnchor(link.FirstActor) && _slots.TryGetValue(link.Key, out slot))
                {
                    colors.Add(PelrirexColors.LinkPalette[slot]);
                }
            }
        }
    }
}
