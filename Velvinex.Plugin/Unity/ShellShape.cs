namespace Velvinex.Unity;

/// <summary>How a collider's surface holds a rope.</summary>
public enum ShellShape
{
    /// <summary>Stops a rope from every side.</summary>
    Solid,
    /// <summary>Moves under load, so a rope is not laid over it.</summary>
    Loose,
    /// <summary>Foliage and the like: a rope passes through.</summary>
    Open,
    /// <summary>A thin floor: holds a rope only from above.</summary>
    Walkable
}
