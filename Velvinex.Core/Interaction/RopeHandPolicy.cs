using Velvinex.Core.Data;

namespace Velvinex.Core.Interaction
{
    /// <summary>
    /// What hands can do with a rope on a given footing.
    /// </summary>
    public sealed class RopeHandPolicy
    {
        /// <summary>
        /// Helpless (hanging or falling), unconscious and climbing hands hold nothing.
        /// </summary>
        public bool CanHold(Footing footing) =>
            footing != Footing.Hanging && footing != Footing.Falling &&
            footing != Footing.Unconscious && footing != Footing.Climbing;

        /// <summary>
        /// Only a stance braces. A foot hooked over a ledge bears no weight, so it is no stance.
        /// </summary>
        public bool CanBrace(Footing footing) => footing == Footing.Standing || footing == Footing.Braced;

        public bool CanReelIn(Footing footing) => CanBrace(footing);

        /// <summary>
        /// Reeling out also works airborne, where RopeReel runs it slower.
        /// </summary>
        public bool CanReelOut(Footing footing) => CanBrace(footing) || footing == Footing.Airborne;
    }
}
