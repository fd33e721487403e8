/*
 * Each Tick turns the pull or unwind buttons, or the scroll input, into a target speed and eases
 * the reel velocity toward it. It then reels every held link through RopeReel, charges stamina,
 * and batches publishing. Reel sets a changed flag that Publish clears, so only ticks that
 * actually reeled lead to a send, and at most once per interval.
 */
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Core.Physics;
using Velvinex.Plugin.Visual;
using UnityEngine;

namespace Velvinex.Plugin.Handling;

/// <summary>
/// Reels every rope the local player holds, from the held end. Velocity smooths the input, which is what makes the
/// drag feel like it has weight, and the result is published at 10 Hz. Publishes only when something changed, so an
/// idle player sends nothing.
/// </summary>
public sealed class ReelDriver
{
    private const float PublishInterval = 0.1f;
    private const float ButtonScroll = 0.4f;
    private const float Smoothing = 4f;
    private const float MinVelocity = -1f;
    private const float MaxVelocity = 5f;
    private const float IdleVelocity = 0.001f;

    private readonly LinkRegistry _registry;
    private readonly RopeReel _reel;
    private readonly TensionSolver _tension;
    private readonly RopePresenterPool _ropes;
    private readonly TeamPull _team;

    private float _publishTimer;
    private float _velocity;
    private bool _changed;

    public ReelDriver(LinkRegistry registry, RopeReel reel, TensionSolver tension, RopePresenterPool ropes, TeamPull team)
    {
        _registry = registry;
        _reel = reel;
        _tension = tension;
        _ropes = ropes;
        _team = team;
    }

    public bool IsReelingIn { get; private set; }

    public void Tick(Character local, int actor, Footing footing, bool pulling, bool unwinding, float deltaTime)
    {
        var target = ScrollTarget(local.input, pulling, unwinding);
        // A negative target means reeling in, which comes from pulling or from scrolling backward.
        IsReelingIn = target < 0f;
        // The lerp factor is deltaTime times 4. At 60 fps each tick closes about 6.7% of the gap,
        // so going from 0 toward 0.4 the first tick gives about 0.027. The result is then clamped
        // to the range -1 to 5.
        _velocity = Mathf.Clamp(Mathf.Lerp(_velocity, target, deltaTime * Smoothing), MinVelocity, MaxVelocity);

        // A velocity below 0.001 in magnitude counts as idle: nothing is reeled and the changed
        // flag stays unset.
        if (Mathf.Abs(_velocity) > IdleVelocity) Reel(local, actor, footing, _velocity, deltaTime);
        Publish(actor, deltaTime);
    }

    /// <summary>
    /// Only the velocity and the reel-in state are reset. The publish timer and the changed flag
    /// are kept, so a pending change still goes out.
    /// </summary>
    public void Stop()
    {
        _velocity = 0f;
        IsReelingIn = false;
    }

    private float ScrollTarget(CharacterInput input, bool pulling, bool unwinding)
    {
        // Buttons win over scroll, and pulling wins over unwinding. Any button gives a fixed 0.4
        // in one direction, while raw scrollInput passes through unscaled.
        if (pulling) return -ButtonScroll;
        if (unwinding) return ButtonScroll;
        if (input.scrollForwardIsPressed) return ButtonScroll;
        if (input.scrollBackwardIsPressed) return -ButtonScroll;
        return input.scrollInput;
    }

    private void Reel(Character local, int actor, Footing footing, float velocity, float deltaTime)
    {
        foreach (var link in _registry.Links)
        {
            if (!link.IsHeldBy(actor)) continue;

            // The load comes from this actor's span and the link's effective length, and TeamPull
            // shares it across links before the reel step uses it.
            var partnerLoad = _team.SharedLoad(link, actor, _registry.Links,
                _tension.Load(_ropes.SpanFor(link, actor), _reel.EffectiveLength(link)));
            var step = _reel.StepReel(link, actor, velocity, deltaTime, partnerLoad, footing, local.GetTotalStamina());

            if (step.StaminaCost > 0f) local.UseStamina(step.StaminaCost, true, false);
            _registry.ReelLocally(link, step.Reel);
            _changed = true;
        }
    }

    private void Publish(int actor, float deltaTime)
    {
        _publishTimer += deltaTime;
        // The timer keeps growing while nothing has changed, so after an idle stretch the first
        // change is published on the same tick.
        if (!_changed || _publishTimer < PublishInterval) return;

        _publishTimer = 0f;
        _changed = false;
        // Every end this actor holds is sent, not only the ones reeled since the last publish.
        foreach (var link in _registry.Links)
            if (link.IsHeldBy(actor)) _registry.PublishOwnEnd(link);
    }
}
