/*
 * Each tick, refreshes the dummy and unties the local link to it once the dummy is gone. On a key
 * press it toggles: a placed dummy is untied and removed, otherwise a new one is dropped where the
 * view ray hits terrain within 30 m. A miss places nothing.
 */
using BepInEx.Logging;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Plugin.Links;
using UnityEngine;

namespace Velvinex.Plugin.Input
{
    public sealed class TestDummyInput
    {
        private const float PlaceReach = 30f; // m, how far the key reaches to drop the sandbag

        private readonly LinkRegistry _registry;
        private readonly TestDummy _dummy;
        private readonly KeyBinding _key;
        private readonly ManualLogSource _log;

        public TestDummyInput(LinkRegistry registry, TestDummy dummy, KeyBinding key, ManualLogSource log)
        {
            _registry = registry;
            _dummy = dummy;
            _key = key;
            _log = log;
        }

        public void Tick(int actor, Transform view)
        {
            _dummy.Refresh();

            RopeLink link;
            // Keeps the registry from holding a link to a dummy that is no longer there.
            if (!_dummy.IsPlaced && _registry.TryGet(actor, TestDummy.Actor, out link))
            {
                _registry.Untie(link);
            }

            if (!_key.WasPressed)
            {
                return;
            }
            if (_dummy.IsPlaced)
            {
                Remove(actor);
                return;
            }

            RaycastHit hit;
            if (!Physics.Raycast(view.position, view.forward, out hit, PlaceReach,
                HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMapAndMapObjects)))
            {
                return;
            }
            _dummy.Place(hit.point);
            _log.LogInfo(LogPrefix + ": dummy placed at " + hit.point);
        }

        private void Remove(int actor)
        {
            // Does nothing when no dummy is placed.
            if (!_dummy.IsPlaced)
            {
                return;
            }
            // Untied before the body is destroyed, so no link is left pointing at it.
            RopeLink link;
            if (_registry.TryGet(actor, TestDummy.Actor, out link))
            {
                _registry.Untie(link);
            }
            _dummy.Remove();
        }

        private const string LogPrefix = "TestDummyInput";
    }
}
