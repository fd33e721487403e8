/*
 * These tests cover three pieces: the hold-to-confirm timer, the footing rules that decide what
 * hands may do, and the sweeper that reports keys left untied too long. The calls run in the order
 * a per-frame loop would make them. The assertions check both the return values and the state left
 * behind for the next call.
 */
using System.Collections.Generic;
using System.Linq;
using Velvinex.Core.Data;
using Velvinex.Core.Interaction;
using Velvinex.Core.Links;
using Xunit;

namespace Velvinex.Tests.Core;

public class InteractionTests
{
    private readonly HoldAction _hold = new();

    [Fact]
    public void HoldCompletesOnceAfterItsTime()
    {
        // Advancing before any Begin never completes.
        Assert.False(_hold.Advance(true, 5, 1f));
        _hold.Begin(5, 1f);
        // After Begin(5, 1f), 0.6 s and then 0.4 s reach the 1 s total and complete. The next
        // Advance returns false and progress is back to 0, so a hold fires only once.
        Assert.False(_hold.Advance(true, 5, 0.6f));
        Assert.Equal(0.6f, _hold.Progress, 4);
        Assert.True(_hold.Advance(true, 5, 0.4f));
        Assert.False(_hold.Advance(true, 5, 1f));
        Assert.Equal(0f, _hold.Progress);
    }

    [Theory]
    [InlineData(false, 5)]
    [InlineData(true, 6)]
    public void LettingGoOrTurningAwayCancelsTheHold(bool pressed, int target)
    {
        _hold.Begin(5, 1f);
        _hold.Advance(true, 5, 0.5f);
        // After a cancel, even a full second of holding does not complete without a new Begin.
        Assert.False(_hold.Advance(pressed, target, 0.1f));
        Assert.Equal(0f, _hold.Progress);
        Assert.False(_hold.Advance(true, 5, 1f));
    }

    [Theory]
    [InlineData(Footing.Standing, true, true, true)]
    [InlineData(Footing.Airborne, true, false, true)]
    [InlineData(Footing.LedgeHang, true, false, false)]
    [InlineData(Footing.Hanging, false, false, false)]
    public void HandsFollowFooting(Footing footing, bool hold, bool brace, bool reelOut)
    {
        var policy = new RopeHandPolicy();
        Assert.Equal((hold, brace, brace, reelOut),
            (policy.CanHold(footing), policy.CanBrace(footing), policy.CanReelIn(footing), policy.CanReelOut(footing)));
    }

    [Fact]
    public void SweeperCollectsOldUntiedKeysStillInTheRoomOnce()
    {
        // Every update here is written by actor 7 with tie id 0.
        static LinkUpdate Update(string key, bool tied, int sequence = 1) => new(key, new LinkState(tied, 0), 7, sequence);
        var sweeper = new UntiedKeySweeper();
        var stale = new List<LinkUpdate>();
        // "a" goes untied at t=0 with sequence 4, and "b" at t=20. "c" is tied again at t=1, and
        // "d" is forgotten, so neither of those two should ever be collected.
        sweeper.Observe(Update("a", false, 4), 0f);
        sweeper.Observe(Update("b", false), 20f);
        sweeper.Observe(Update("c", false), 0f);
        sweeper.Observe(Update("c", true), 1f);
        sweeper.Observe(Update("d", false), 0f);
        sweeper.Forget("d");

        // At time 31 with a 30 s age limit, only "a" is old enough, and it comes back with its own
        // sequence 4. The later call returns just "b", so Collect replaces the list contents and
        // never reports a key twice.
        sweeper.Collect(31f, 30f, stale);
        Assert.Equal(("a", 4), (Assert.Single(stale).Key, stale[0].Sequence));
        sweeper.Collect(100f, 30f, stale);
        Assert.Equal(new[] { "b" }, stale.Select(u => u.Key));
    }
}
