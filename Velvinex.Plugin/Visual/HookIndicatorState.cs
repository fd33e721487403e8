namespace Velvinex.Plugin.Visual;

/// <summary>What the hook indicator shows: whether a hook is out, its state and its length in metres.</summary>
public readonly struct HookIndicatorState
{
    /// <summary>
    /// Meters may be fractional, since the view rounds it. The view ignores AtMax while Locked is
    /// set.
    /// </summary>
    public HookIndicatorState(bool placed, bool locked, bool atMax, bool retracting, float meters)
    {
        Placed = placed;
        Locked = locked;
        AtMax = atMax;
        Retracting = retracting;
        Meters = meters;
    }

    public bool Placed { get; }

    public bool Locked { get; }

    public bool AtMax { get; }

    public bool Retracting { get; }

    public float Meters { get; }
}
