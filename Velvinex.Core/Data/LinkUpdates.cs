namespace Velvinex.Core.Data
{
    public readonly struct LinkState
    {
        public LinkState(bool isTied, long tieId)
        {
            IsTied = isTied;
            TieId = tieId;
        }

        public static LinkState Untied => new LinkState(false, 0L);

        public bool IsTied { get; }
        public long TieId { get; }

        /// <summary>
        /// Writer in the high half, sequence in the low half, so no two writers or sequences
        /// share an id.
        /// </summary>
        public static long ComposeTieId(int actor, int sequence) => ((long)actor << 32) | (uint)sequence;
    }

    /// <summary>
    /// A link state as written by WriterActor under its Sequence.
    /// </summary>
    public readonly struct LinkUpdate
    {
        public LinkUpdate(string key, LinkState state, int writerActor, int sequence)
        {
            Key = key;
            State = state;
            WriterActor = writerActor;
            Sequence = sequence;
        }

        public string Key { get; }
        public LinkState State { get; }
        public int WriterActor { get; }
        public int Sequence { get; }
    }

    /// <summary>
    /// One end's held state, valid only for the tie it names.
    /// </summary>
    public readonly struct EndState
    {
        public EndState(long tieId, bool isHeld, float reel)
        {
            TieId = tieId;
            IsHeld = isHeld;
            Reel = reel;
        }

        public long TieId { get; }
        public bool IsHeld { get; }
        public float Reel { get; }
    }

    public readonly struct EndUpdate
    {
        public EndUpdate(string key, EndState state)
        {
            Key = key;
            State = state;
        }

        public string Key { get; }
        public EndState State { get; }
    }
}
