namespace Velvinex.Core.Data
{
    /// <summary>
    /// An anchor takes part in links as an actor of its own. Its number lies below the test
    /// dummy's -1000000, so it is negative (its key stays local), sorts first in its link, and
    /// is never the dummy's.
    /// </summary>
    public static class AnchorActors
    {
        private const int DummyActor = -1000000;

        /// <summary>Owner 1 gives -1000001, owner 2 gives -1000002.</summary>
        public static int Of(int owner) => DummyActor - owner;

        public static int OwnerOf(int anchorActor) => DummyActor - anchorActor;

        public static bool IsAnchor(int actor) => actor < DummyActor;
    }
}
