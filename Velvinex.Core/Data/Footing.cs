namespace Velvinex.Core.Data
{
    /// <summary>
    /// What an actor stands on, or hangs from, right now.
    /// </summary>
    public enum Footing
    {
        Standing,
        Braced,
        Hanging,
        Falling,
        Airborne,
        Climbing,
        Unconscious,
        LedgeStand,
        LedgeHang,
        Free
    }

    public interface IFootingSource
    {
        Footing FootingOf(int actor);
    }

    public interface IActorLifeSource
    {
        bool IsDead(int actor);
    }
}
