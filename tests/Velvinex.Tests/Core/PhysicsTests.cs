/*
 * These numeric tests cover tension, stability, reeling, team pull and snatch, all traced from the
 * default Settings. Held builds a link with tie id 1 and marks the listed actors' ends as held,
 * and Footings defaults everyone to Standing until a test sets a value. Each expected number is
 * derived from the settings in the comments below. Some tests change a setting mid-test to show
 * that it takes effect on the next call.
 */
using System.Collections.Generic;
using System.Numerics;
using Velvinex.Core.Data;
using Velvinex.Core.Interaction;
using Velvinex.Core.Physics;
using Xunit;

namespace Velvinex.Tests.Core;

public class PhysicsTests
{
    private readonly Settings _settings = new();
    private readonly Footings _footings = new();
    private readonly RopeHandPolicy _policy = new();

    private static RopeLink Held(int first, int second, params int[] holders)
    {
        var link = new RopeLink(first, second, 1);
        foreach (var holder in holders) link.EndOf(holder).IsHeld = true;
        return link;
    }

    [Fact]
    public void TensionIsZeroWhileSlackAndCappedBeforeStability()
    {
        var solver = new TensionSolver(_settings);
        // The span length equals the rope length of 5, so the rope is slack and the force is zero
        // even while moving.
        Assert.Equal(Vector3.Zero, solver.Solve(new RopeSpan(Vector3.UnitX, 5f), -Vector3.UnitX, 5f, 0f));
        // 0.5 of stretch × Stiffness 100 = 50, which is capped at MaxPull 40. Stability 0.25 then
        // leaves 40 × 0.75 = 30, so the cap comes before stability.
        Assert.Equal(30f, solver.Solve(new RopeSpan(Vector3.UnitX, 5.5f), Vector3.Zero, 5f, 0.25f).X, 3);
    }

    [Fact]
    public void DampingCountsOnlyMovementAwayFromThePartner()
    {
        var solver = new TensionSolver(_settings);
        var span = new RopeSpan(Vector3.UnitX, 5.1f);
        // 0.1 of stretch × 100 = 10 N of spring. Moving at 1 m/s along -X adds Damping 10 × 1 for
        // 20 in total, while moving along +X adds nothing. Load reports only the spring's 10.
        Assert.Equal(20f, solver.Solve(span, -Vector3.UnitX, 5f, 0f).X, 3);
        Assert.Equal(10f, solver.Solve(span, Vector3.UnitX, 5f, 0f).X, 3);
        Assert.Equal(10f, solver.Load(span, 5f), 3);
    }

    [Fact]
    public void RopeSnapsOnlyBeyondSnapDistance()
    {
        var solver = new TensionSolver(_settings);
        // With SnapDistance 20, 19.9 holds and 20.1 snaps, and the second case shows the axis does
        // not matter.
        Assert.False(solver.IsSnapped(Vector3.Zero, new Vector3(19.9f, 0, 0)));
        Assert.True(solver.IsSnapped(Vector3.Zero, new Vector3(0, 20.1f, 0)));
    }

    [Fact]
    public void OnlyAHoldingActorOnAStanceResists()
    {
        var resolver = new StabilityResolver(_settings, _policy, _footings);
        // An actor who does not hold the rope gives 0. A standing holder gives BraceResistance
        // 0.5, and the same holder airborne gives 0.
        Assert.Equal(0f, resolver.Resolve(3, new[] { Held(3, 7) }));
        var links = new[] { Held(3, 7, 3) };
        Assert.Equal(0.5f, resolver.Resolve(3, links), 4);
        _footings[3] = Footing.Airborne;
        Assert.Equal(0f, resolver.Resolve(3, links));
    }

    [Fact]
    public void BracingChainAndGroupFirmUpToTheCap()
    {
        var resolver = new StabilityResolver(_settings, _policy, _footings);
        // Actor 3 braces on 3–7, partner 7 also holds, 7–9 is unheld, and 8 holds 8–9. The base
        // result 0.625 leaves 0.375 unresisted. GroupBonus 0.2 is expected to shrink that
        // remainder by 0.64, and MaxStability then caps the total.
        var links = new[] { Held(3, 7, 3, 7), Held(7, 9), Held(8, 9, 8) };
        Assert.Equal(0.625f, resolver.Resolve(3, links), 4);

        _settings.GroupBonus = 0.2f;
        Assert.Equal(1f - 0.375f * 0.64f, resolver.Resolve(3, links), 4);
        _settings.MaxStability = 0.7f;
        Assert.Equal(0.7f, resolver.Resolve(3, links), 4);
    }

    [Fact]
    public void ReelInStopsWhereThePartnersHeldReelLeavesMinLength()
    {
        var reel = new RopeReel(_settings, _policy);
        var link = Held(3, 7, 3, 7);
        link.EndOf(7).Reel = 3f;
        // MaxLength 10 minus the partner's held reel 3 minus MinLength 2 leaves 5 for actor 3.
        // Once the partner lets go, their reel no longer counts, so 3 reaches 10 - 2 = 8.
        // ReelForLength gives 10 - 7 = 3.
        Assert.Equal(5f, reel.StepReel(link, 3, -100f, 1f, 0f, Footing.Standing, 0f).Reel);

        link.EndOf(7).IsHeld = false;
        link.EndOf(3).Reel = reel.StepReel(link, 3, -100f, 1f, 0f, Footing.Standing, 0f).Reel;
        Assert.Equal(8f, link.EndOf(3).Reel);
        Assert.Equal(2f, reel.EffectiveLength(link));
        Assert.Equal(3f, reel.ReelForLength(Held(3, 7, 3), 3, 7f));
    }

    [Fact]
    public void StaminaCapsTheStepAndOnlyTheGainIsCharged()
    {
        var reel = new RopeReel(_settings, _policy);
        var link = Held(3, 7, 3);
        // The load of 4 costs StaminaPerMeter 4 per meter, so the 2 stamina available buys 0.5 m.
        // From reel 7.8 only 0.2 m remains before the limit of 8, so the charge is 0.2 × 4 = 0.8.
        var step = reel.StepReel(link, 3, -1f, 10f, 4f, Footing.Standing, 2f);
        Assert.Equal((0.5f, 2f), (step.Reel, step.StaminaCost));

        link.EndOf(3).Reel = 7.8f;
        step = reel.StepReel(link, 3, -1f, 10f, 4f, Footing.Standing, 2f);
        Assert.Equal(8f, step.Reel, 4);
        Assert.Equal(0.8f, step.StaminaCost, 4);
    }

    [Fact]
    public void ReelingOutIsSlowerAirborneAndFootingGatesBothWays()
    {
        var reel = new RopeReel(_settings, _policy);
        var link = Held(3, 7, 3);
        link.EndOf(3).Reel = 1f;
        // Reeling out 0.25 × ReelSpeed 2 for 1 s takes the reel from 1 to 0.5. Airborne moves it
        // only 0.15, and a large input stops at 0. Reeling in while airborne and reeling out while
        // climbing both leave it at 1.
        Assert.Equal(0.5f, reel.StepReel(link, 3, 0.25f, 1f, 0f, Footing.Standing, 0f).Reel, 4);
        Assert.Equal(0.85f, reel.StepReel(link, 3, 0.25f, 1f, 0f, Footing.Airborne, 0f).Reel, 4);
        Assert.Equal(0f, reel.StepReel(link, 3, 5f, 1f, 0f, Footing.Standing, 0f).Reel);
        Assert.Equal(1f, reel.StepReel(link, 3, -1f, 1f, 0f, Footing.Airborne, 9f).Reel);
        Assert.Equal(1f, reel.StepReel(link, 3, 1f, 1f, 0f, Footing.Climbing, 9f).Reel);
    }

    [Fact]
    public void LoadSlowsReelingAndCostsStaminaUpToTheArmsLimit()
    {
        var reel = new RopeReel(_settings, _policy);
        // With ArmStrength 4, a load of 3 leaves factor 1 - 3/4 = 0.25, and a load of 4 falls to
        // the MinReelInFactor floor. Stamina per meter follows the load up to ReelStaminaPerMeter
        // 4. With zero arm strength the factor is 0 and the cost is the full 4.
        Assert.Equal((1f, 0.25f, RopeReel.MinReelInFactor), (reel.ReelInFactor(0f), reel.ReelInFactor(3f), reel.ReelInFactor(4f)));
        Assert.Equal((0f, 3f, 4f), (reel.StaminaPerMeter(0f), reel.StaminaPerMeter(3f), reel.StaminaPerMeter(8f)));
        _settings.ArmStrength = 0f;
        Assert.Equal((0f, 4f), (reel.ReelInFactor(1f), reel.StaminaPerMeter(1f)));
    }

    [Fact]
    public void HelpersAreOtherBracingHoldersOnRopesToTheSamePartnerAndTheirBonusTapers()
    {
        // Only 7 counts as a helper. Actor 8 holds a rope to partner 9 but is airborne, 9–10 is
        // held by the partner itself, and 3–7 does not reach 9.
        _footings[8] = Footing.Airborne;
        var own = Held(3, 9, 3);
        var links = new List<RopeLink> { own, Held(7, 9, 7), Held(8, 9, 8), Held(9, 10, 9), Held(3, 7, 7) };
        var team = new TeamPull(_policy, _footings);
        Assert.Equal(1, team.HelpersFor(own, 3, links));
        Assert.Equal(6.25f, team.SharedLoad(own, 3, links, 10f), 4);
        Assert.Equal(1f, team.Multiplier(0));
        Assert.Equal(2f, team.Multiplier(2), 4);
        Assert.True(team.Multiplier(20) < 2.8f);
    }

    [Fact]
    public void SnatchMeasuresOthersYankAndIgnoresFirstSamplesAndSteps()
    {
        var snatch = new RopeSnatch();
        // The first sample for a key returns 0. A jump to 3 in one step is treated as a step and
        // also returns 0. Forget drops the key's history, so the next sample counts as a first one
        // again.
        Assert.Equal(0f, snatch.Measure("k", 0.5f, 0f, 0.05f));
        Assert.Equal(1.5f, snatch.Measure("k", 0.6f, 0.5f, 0.05f), 3);
        Assert.Equal(0f, snatch.Measure("k", 3f, 0f, 0.05f));
        snatch.Measure("k", -1f, 0f, 0.05f);
        Assert.Equal(1f, snatch.Measure("k", 0.5f, 0f, 0.5f), 3);
        snatch.Forget("k");
        Assert.Equal(0f, snatch.Measure("k", 1f, 0f, 0.05f));
    }
}
