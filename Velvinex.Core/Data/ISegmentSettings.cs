namespace Velvinex.Core.Data
{
    /// <summary>
    /// Fixed caps every rope at FixedSegments; Auto shares SegmentBudget between the ropes.
    /// </summary>
    public enum SegmentMode
    {
        Fixed,
        Auto
    }

    public interface ISegmentSettings
    {
        float SegmentLength { get; }
        SegmentMode SegmentMode { get; }
        int FixedSegments { get; }
        int SegmentBudget { get; }
        int AutoMaxSegments { get; }
    }
}
