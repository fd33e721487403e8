using Velvinex.Core.Data;
using Velvinex.Core.Interaction;
using Velvinex.Core.Links;
using Velvinex.Plugin.Links;

namespace Velvinex.Plugin.Handling;

/// <summary>
/// Grabbing and releasing ropes, and the guards that let go again: a footing the policy rejects, or an item picked
/// up once the grab grace has passed.
/// </summary>
public sealed class RopeHands
{
    private const float GrabGraceSeconds = 0.5f;

    private readonly LinkRegistry _registry;
    private readonly RopeHandPolicy _policy;
    private readonly ActorStates _actors;
    private float _grabGrace;

    public RopeHands(LinkRegistry registry, RopeHandPolicy policy, ActorStates actors)
    {
        _registry = registry;
        _policy = policy;
        _actors = actors;
    }

    /// <summary>
    /// Holding means the registry reports a held end for this actor.
    /// </summary>
    public bool IsHolding(int actor) => _registry.TryGetHeld(actor, out _);

    public void Toggle(Character local, RopeLink link)
    {
        var actor = _registry.LocalActor;

        if (link.IsHeldBy(actor))
        {
            // Release is checked first, so letting go ignores footing and a null character.
            _registry.Release(link);
            return;
        }

        if (local == null || !_policy.CanHold(_actors.FootingOf(actor))) return;

        // Put the held item away so the hands are free for the rope.
        if (local.data.currentItem != null) local.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.None);

        // Only one rope is held at a time.
        _registry.ReleaseAllHeld();
        _registry.Grab(link);
        // For half a second an item in hand won't release the rope, which covers the item being
        // put away.
        _grabGrace = GrabGraceSeconds;
    }

    public void Enforce(Character local, int actor, Footing footing, float deltaTime)
    {
        // Counts down every tick even when nothing is held, so it just keeps going negative.
        _grabGrace -= deltaTime;
        if (!IsHolding(actor)) return;

        var itemPicked = _grabGrace <= 0f && local.data.currentItem != null;
        if (!_policy.CanHold(footing) || itemPicked) _registry.ReleaseAllHeld();
    }
}
