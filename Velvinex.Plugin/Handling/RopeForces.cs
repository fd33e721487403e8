using System.Collections.Generic;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Core.Physics;
using Velvinex.Core.Visual;
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Links;
using Velvinex.Plugin.Visual;
using Velvinex.Unity;
using UnityEngine;

using Vec3 = System.Numerics.Vector3;

namespace Velvinex.Plugin.Handling;

/// <summary>
/// Gives every rope a body to push. Each one stretches independently against its own springs, so a player pulled
/// from two sides is held as if by two taut ropes rather than one blend of them; the mount stability rides along,
/// letting a third player and the anchor firm up the same connection.
/// A foot hooked over a ledge stops supporting weight, so the rope is what holds the player against the wall.
/// </summary>
/// <remarks>Runs on FixedUpdate, the same schedule as the game's own physics.</remarks>
public sealed class RopeForces
{
    /// <summary>Height of a player's rope end above the floor; an anchor's end sits on the floor.</summary>
    private const float HandsAboveFloor = 1f;

    private readonly LinkRegistry _registry;
    private readonly StabilityResolver _stability;
    private readonly TensionSolver _tension;
    private readonly TensionSolver _anchorTension;
    private readonly LinkLengths _lengths;
    private readonly ActorStates _actors;
    private readonly RopePresenterPool _ropes;
    private readonly PelrirexConfig _config;
    private readonly IRopeObstacles _obstacles;
    private readonly LedgeAssist _ledge;
    private readonly MantleAssist _mantle;
    private readonly List<RopeLink> _snapped = new();

    public RopeForces(LinkRegistry registry, StabilityResolver stability, TensionSolver tension,
                      TensionSolver anchorTension, LinkLengths lengths, ActorStates actors,
                      RopePresenterPool ropes, PelrirexConfig config, IRopeObstacles obstacles,
                      LedgeAssist ledge, MantleAssist mantle)
    {
        _registry = registry;
        _stability = stability;
        _tension = tension;
        _anchorTension = anchorTension;
        _lengths = lengths;
        _actors = actors;
        _ropes = ropes;
        _config = config;
        _obstacles = obstacles;
        _ledge = ledge;
        _mantle = mantle;
    }

    /// <summary>A taut rope is somebody pulling the player toward their own plan, not a fall to come back from.</summary>
    public bool IsPulledByTeammate { get; private set; }
    public bool IsOnTautRope { get; private set; }

    public void Apply(Character local, int actor)
    {
        // Reset every call, so both reflect only this physics step.
        IsPulledByTeammate = false;
        IsOnTautRope = false;

        var stability = _stability.Resolve(actor, _registry.Links);
        var total = Vector3.zero;
        var anyPulled = false;
        var anyHeldByPartner = false;
        var anyLipped = false;
        var lip = Vec3.Zero;
        var beyondLip = Vec3.Zero;

        // Snapped links are untied after the loop. If Untie removes them from Links, doing it
        // inside the foreach would change the collection being walked.
        _snapped.Clear();
        foreach (var link in _registry.Links)
        {
            if (!link.Contains(actor)) continue;

            var partner = link.Partner(actor);
            var anchored = AnchorActors.IsAnchor(partner);
            var heldByPartner = link.IsHeldBy(partner);

            // A partner whose rope point can't be found contributes no force and can't snap the
            // rope.
            if (!_actors.TryGetRopePoint(partner, heldByPartner, out var partnerPoint)) continue;

            // Ropes to an anchor never snap; only player-to-player distance is tested.
            if (!anchored && _tension.IsSnapped(local.Center.ToNumerics(), partnerPoint.ToNumerics()))
            {
                _snapped.Add(link);
                continue;
            }
            // Records that the partner holds its end. Snapped links never reach this line.
            anyHeldByPartner |= heldByPartner;

            // Anchor ropes use their own solver, so anchor stiffness, damping and pull stay apart
            // from player ropes.
            var solver = anchored ? _anchorTension : _tension;
            var span = _ropes.SpanFor(link, actor);
            var effective = _lengths.EffectiveLength(link);

            var push = solver.Solve(span, local.data.avarageVelocity.ToNumerics(), effective, stability);
            var load = solver.Load(span, effective);

            total += push.ToUnity();
            var tight = load > 0f;
            // Only a taut rope whose far end is an anchor or a holding partner counts as being
            // pulled.
            var pulled = (anchored || heldByPartner) && tight;
            IsOnTautRope |= tight;
            // An anchor sets IsOnTautRope but never IsPulledByTeammate.
            IsPulledByTeammate |= pulled && !anchored;

            // Only the first counting rope supplies the lip.
            if (!anyLipped && pulled)
            {
                anyLipped = TryGetLip(link, actor, partnerPoint.ToNumerics(),
                    floorBelowPartner: anchored ? 0f : HandsAboveFloor,
                    local.Center.ToNumerics(), out lip, out beyondLip);
            }
        }

        foreach (var link in _snapped)
        {
            _registry.Untie(link);
        }

        var footing = _actors.FootingOf(actor);
        // Ledge push needs a positive config value and a ledge footing.
        var ledgePush = _config.LedgePush.Value > 0f &&
                        (footing == Footing.LedgeStand || footing == Footing.LedgeHang);
        // Adjusted after every rope is summed, so it sees the combined pull.
        total = _ledge.Adjust(total.ToNumerics(), local.Center.ToNumerics(),
            local.data.avarageVelocity.ToNumerics(), ledgePush, _config.LedgePush.Value,
            Time.fixedDeltaTime, _obstacles).ToUnity();

        // Never mantles on Free footing. The mantle may keep pushing with a holding partner after
        // the lip is lost.
        var mantling = (anyLipped || (_mantle.IsPushing && anyHeldByPartner)) && footing != Footing.Free;
        total += _mantle.Push(local.Center.ToNumerics(), local.data.avarageVelocity.ToNumerics(),
            lip, beyondLip, mantling, _config.MantleStep.Value, _config.MantlePush.Value,
            Time.fixedDeltaTime, _obstacles).ToUnity();

        // A zero total skips AddForce altogether.
        if (total.sqrMagnitude > 0f) local.AddForce(total, 1f, 1f);

        // Uses the total after the ledge and mantle adjustments.
        KeepHangingLight(local, total);
        if (anyHeldByPartner) Belay(local);
    }

    /// <summary>
    /// The test dummy has no registered ends, so it is solved here against every rope it is part of.
    /// </summary>
    public void ApplyToDummy(TestDummy dummy)
    {
        if (!dummy.IsPlaced) return;

        var stability = _stability.Resolve(TestDummy.Actor, _registry.Links);
        var total = Vector3.zero;

        foreach (var link in _registry.Links)
        {
            if (!link.Contains(TestDummy.Actor)) continue;
            // The dummy always uses the player solver and is never snapped.
            total += _tension.Solve(_ropes.SpanFor(link, TestDummy.Actor), dummy.Velocity.ToNumerics(),
                                    _lengths.EffectiveLength(link), stability).ToUnity();
        }

        if (total.sqrMagnitude > 0f) dummy.Push(total);
    }

    /// <summary>
    /// The lip the rope bends over next to this actor's end, and the point beyond it, taken from the same path the
    /// rope is drawn from. With no contacts the lip sits below the partner's end.
    /// </summary>
    private bool TryGetLip(RopeLink link, int actor, Vec3 partnerPoint,
                           float floorBelowPartner, Vec3 center, out Vec3 lip, out Vec3 beyondLip)
    {
        lip = Vec3.Zero;
        beyondLip = Vec3.Zero;

        if (!_ropes.TryGetPath(link, out var path)) return false;

        if (path.ContactCount == 0)
        {
            // Example: partner end (0,10,0), center (0,5,2), floor 1 gives lip (0,9,0) and
            // beyondLip (0,14,-2).
            lip = partnerPoint - Vec3.UnitY * floorBelowPartner;
            beyondLip = lip + (partnerPoint - center);
            return true;
        }

        var points = path.Points;
        var isFirst = actor == link.FirstActor;
        // With at least one contact the path has three or more points, so index 1 and ^3 exist.
        // [1] is the contact nearest the first actor's end.
        lip = isFirst ? points[1] : points[^2];
        beyondLip = isFirst ? points[2] : points[^3];
        return true;
    }

    /// <summary>
    /// A player the rope is holding up has not left the ledge, so while airborne under enough upward pull the
    /// airtime counter is capped rather than left to count toward a fall.
    /// </summary>
    private void KeepHangingLight(Character local, Vector3 pull)
    {
        // Only upward pull counts, and only while airborne.
        if (!local.data.isGrounded && pull.y >= _config.SupportLoadThreshold.Value)
            local.ClampSinceGrounded(_config.HangAirTimeCap.Value);
    }

    /// <summary>
    /// While the climb can still be paid for this has nothing to say. Once stamina runs out while climbing, the
    /// slide timer and the airtime are capped so the rope holds the player on the wall.
    /// </summary>
    private void Belay(Character local)
    {
        if (!local.data.isClimbing || !local.OutOfStamina()) return;

        // Min never raises the slide timer, only caps it.
        local.data.outOfStaminaClimbingFor = Mathf.Min(local.data.outOfStaminaClimbingFor, _config.BelaySlideCap.Value);
        local.ClampSinceGrounded(_config.HangAirTimeCap.Value);
    }
}
