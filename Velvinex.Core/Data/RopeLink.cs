using System;

namespace Velvinex.Core.Data
{
    /// <summary>
    /// One actor's end of a rope: whether it is held, and how much line it has reeled in.
    /// </summary>
    public sealed class RopeEnd
    {
        public RopeEnd(int actor)
        {
            Actor = actor;
        }

        public int Actor { get; }
        public bool IsHeld { get; set; }

        /// <summary>
        /// Line wound in at this end. More reel means a shorter rope.
        /// </summary>
        public float Reel { get; set; }

        /// <summary>
        /// A released end counts no reel, whatever Reel still reads.
        /// </summary>
        public float HeldReel => IsHeld ? Reel : 0f;

        public void Reset()
        {
            IsHeld = false;
            Reel = 0f;
        }
    }

    /// <summary>
    /// A rope between two actors. The lower actor is always first, so every client keeps the
    /// pair, its key and its path in the same order.
    /// </summary>
    public sealed class RopeLink
    {
        public RopeLink(int firstActor, int secondActor, long tieId)
        {
            First = new RopeEnd(Math.Min(firstActor, secondActor));
            Second = new RopeEnd(Math.Max(firstActor, secondActor));
            Key = LinkKeys.Build(firstActor, secondActor);
            TieId = tieId;
        }

        public RopeEnd First { get; }
        public RopeEnd Second { get; }
        public int FirstActor => First.Actor;
        public int SecondActor => Second.Actor;
        public string Key { get; }
        public long TieId { get; private set; }

        /// <summary>
        /// Reel of both held ends; a released end adds nothing.
        /// </summary>
        public float TotalReel => First.HeldReel + Second.HeldReel;

        public bool Contains(int actor) => actor == FirstActor || actor == SecondActor;

        public int Partner(int actor) => actor == FirstActor ? SecondActor : FirstActor;

        public RopeEnd EndOf(int actor) => actor == FirstActor ? First : Second;

        public string EndKey(int actor) => LinkKeys.BuildEnd(FirstActor, SecondActor, actor);

        public bool IsHeldBy(int actor) => Contains(actor) && EndOf(actor).IsHeld;

        /// <summary>
        /// A new tie of the same pair starts with both ends released and unreeled.
        /// </summary>
        public void Retie(long tieId)
        {
            TieId = tieId;
            First.Reset();
            Second.Reset();
        }
    }
}
