using Velvinex.Core.Data;

namespace Velvinex.Core.Links
{
    /// <summary>
    /// Who leads a rope's wrap path. A link between two players is shared, and every client
    /// names the same owner: the first (lower) actor, whose end the path starts from. A
    /// local-only link (an anchor, the test dummy) is led locally.
    /// </summary>
    public sealed class RopePathAuthority
    {
        public bool IsShared(RopeLink link) => link.FirstActor > 0 && link.SecondActor > 0;

        public int OwnerOf(RopeLink link) => link.FirstActor;

        public bool Owns(RopeLink link, int actor) => !IsShared(link) || OwnerOf(link) == actor;
    }
}
