using Velvinex.Core.Data;
using Velvinex.Core.Physics;

namespace Velvinex.Plugin.Links
{
    // The length a managed link is actually pulled: the model's own push and
    // retraction on ordinary ties, the stretch to the anchoring hook while one holds
    // a rope end.
    public sealed class LinkLengths
    {
        private readonly RopeReel _reel;
        private readonly HookLengths _hooks;

        public LinkLengths(RopeReel reel, HookLengths hooks)
        {
            _reel = reel;
            _hooks = hooks;
        }

        public float EffectiveLength(RopeLink link)
        {
            float hookLength;
            // A hook length exists only for the frame AnchorRopes wrote it. In every other case
            // the reel decides.
            return _hooks.TryGet(link, out hookLength) ? hookLength : _reel.EffectiveLength(link);
        }
    }
}
