/*
 * These tests drive LinkRegistry as actor 3 over the recording transport. They check how local
 * ties and unties, remote link updates and end updates are merged. Remote builds actor 7's updates
 * for the 3–7 link, and End builds an end update for a chosen actor. Local calls publish into the
 * transport lists, and Receive feeds updates back in as if they came from the room, which lets
 * tests replay the registry's own echoes in any order.
 */
using System.Linq;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Xunit;

namespace Velvinex.Tests.Core;

public class LinkRegistryTests
{
    private readonly FakeTransport _transport = new();
    private readonly LinkRegistry _registry;

    public LinkRegistryTests()
    {
        _registry = new LinkRegistry(_transport);
        // Binding to 3 makes the registry publish under writer 3 and ignore end updates for actor
        // 3 on receive.
        _registry.Bind(3);
    }

    private static LinkUpdate Remote(int sequence, bool tied, long tieId = 10) =>
        new(LinkKeys.Build(3, 7), new LinkState(tied, tieId), 7, sequence);

    private static EndUpdate End(int actor, long tieId, bool held, float reel) =>
        new(LinkKeys.BuildEnd(3, 7, actor), new EndState(tieId, held, reel));

    /// <summary>
    /// The lookup passes (7, 3) in reverse order and still finds the 3–7 link, or it returns null.
    /// </summary>
    private RopeLink Link() => _registry.TryGet(7, 3, out var link) ? link : null;

    [Fact]
    public void TieKeepsLowerActorFirstAndPublishesUnderOwnWriter()
    {
        var added = 0;
        _registry.LinkAdded += _ => added++;
        // The call names the higher actor first, yet the link is stored as 3, 7, one tied update
        // is published under writer 3, and LinkAdded fires once.
        _registry.Tie(7, 3);

        var link = Link();
        Assert.Equal((3, 7), (link.FirstActor, link.SecondActor));
        var sent = Assert.Single(_transport.Links);
        Assert.Equal(("rkb.link.3.7", 3, true, link.TieId), (sent.Key, sent.WriterActor, sent.State.IsTied, sent.State.TieId));
        Assert.Equal(1, added);
    }

    [Fact]
    public void StaleOwnEchoAndRemoteUpdatesWaitForTheLatestEcho()
    {
        // Tying and then untying publishes two updates, and the link is gone. Replaying the older
        // tied echo must not restore it. A remote update is also held back until the latest echo
        // (the untie) has been received, and only after that does the remote tie apply.
        _registry.Tie(3, 7);
        _registry.Untie(Link());
        var (tied, untied) = (_transport.Links[0], _transport.Links[1]);

        _registry.Receive(tied);
        Assert.Null(Link());
        _registry.Receive(Remote(1, true));
        Assert.Null(Link());

        _registry.Receive(untied);
        _registry.Receive(Remote(2, true));
        Assert.NotNull(Link());
    }

    [Fact]
    public void WithoutEchoesRemoteUpdatesAreNeverBlocked()
    {
        // Without echoes the registry cannot wait for its own update to come back, so the remote
        // untie applies at once.
        _transport.EchoesOwnUpdates = false;
        _registry.Tie(3, 7);
        _registry.Receive(Remote(1, false));
        Assert.Null(Link());
    }

    [Fact]
    public void SameTieIdIsNoOpAndNewTieIdRetiesTheSameLinkReleased()
    {
        var events = 0;
        _registry.LinkAdded += _ => events++;
        _registry.LinkRemoved += _ => events++;
        // A later sequence with the same tie id 10 changes nothing, so the hold survives. Tie id
        // 11 re-ties the same object instead: the new id is stored, ends are released and reels
        // reset. The single counted event is the first LinkAdded, so a re-tie raises neither
        // event.
        _registry.Receive(Remote(1, true, 10));
        var link = Link();
        link.EndOf(7).IsHeld = true;
        link.EndOf(7).Reel = 2f;

        _registry.Receive(Remote(2, true, 10));
        Assert.True(link.IsHeldBy(7));

        _registry.Receive(Remote(3, true, 11));
        Assert.Same(link, Link());
        Assert.Equal(11, link.TieId);
        Assert.False(link.IsHeldBy(7));
        Assert.Equal(0f, link.EndOf(7).Reel);
        Assert.Equal(1, events);
    }

    [Fact]
    public void EndBeforeItsLinkIsParkedAndAppliedWithTheMatchingTie()
    {
        // An end that arrives before its link is parked, and it is applied once a link with the
        // same tie id 10 arrives.
        _registry.ReceiveEnd(End(7, 10, true, 1.5f));
        Assert.Equal(1, _registry.PendingEndCount);

        _registry.Receive(Remote(1, true, 10));
        Assert.Equal(0, _registry.PendingEndCount);
        Assert.True(Link().IsHeldBy(7));
        Assert.Equal(1.5f, Link().EndOf(7).Reel);
    }

    [Fact]
    public void OrphanOfAnotherTieIsDiscardedWhenTheLinkArrives()
    {
        // An end parked for tie 9 is dropped when the link arrives with tie 10, and nothing from
        // it is applied.
        _registry.ReceiveEnd(End(7, 9, true, 1f));
        _registry.Receive(Remote(1, true, 10));
        Assert.Equal(0, _registry.PendingEndCount);
        Assert.False(Link().IsHeldBy(7));
    }

    [Fact]
    public void EndOfAnotherTieOnALiveLinkWaitsAndGoesWithTheUntie()
    {
        // On a live link with tie 10, an end for tie 11 stays parked instead of being applied, and
        // the untie then discards it.
        _registry.Receive(Remote(1, true, 10));
        _registry.ReceiveEnd(End(7, 11, true, 1f));
        Assert.Equal(1, _registry.PendingEndCount);
        Assert.False(Link().IsHeldBy(7));

        _registry.Receive(Remote(2, false));
        Assert.Equal(0, _registry.PendingEndCount);
    }

    [Fact]
    public void OwnEndUpdatesAreIgnoredAndReleasedEndsReadNoReel()
    {
        // Actor 3's own end coming back from the room is ignored. For actor 7, a release zeroes
        // the reel even though the payload says 4.
        _registry.Receive(Remote(1, true, 10));
        _registry.ReceiveEnd(End(3, 10, true, 2f));
        Assert.False(Link().IsHeldBy(3));

        _registry.ReceiveEnd(End(7, 10, true, 2f));
        _registry.ReceiveEnd(End(7, 10, false, 4f));
        Assert.Equal(0f, Link().EndOf(7).Reel);
    }

    [Fact]
    public void OwnEndIsPublishedUnderTheCurrentTieExceptLocalReels()
    {
        // Grab publishes held with reel 0, SetReel publishes reel 2, and ReelLocally changes only
        // local state, so no update is sent for 3. Release publishes released with reel 0. All
        // three updates use actor 3's end key and the current tie id.
        _registry.Tie(3, 7);
        var link = Link();
        _registry.Grab(link);
        _registry.SetReel(link, 2f);
        _registry.ReelLocally(link, 3f);
        Assert.True(_registry.TryGetHeld(3, out _));
        _registry.Release(link);

        Assert.Equal(new[] { (true, 0f), (true, 2f), (false, 0f) },
            _transport.Ends.Select(e => (e.State.IsHeld, e.State.Reel)));
        Assert.All(_transport.Ends, e => Assert.Equal((link.EndKey(3), link.TieId), (e.Key, e.State.TieId)));
        Assert.False(_registry.TryGetHeld(3, out _));
    }

    [Fact]
    public void ClearIsSilentAndLaterTiesStillGetFreshIds()
    {
        var removed = 0;
        _registry.LinkRemoved += _ => removed++;
        _registry.Tie(3, 7);
        var before = Link().TieId;

        // Clear raises LinkRemoved for the one link but publishes nothing: only the earlier tie is
        // on the transport. The next tie still gets a new id.
        _registry.Clear();
        Assert.Equal((1, 0, 1), (removed, _registry.Links.Count, _transport.Links.Count));

        _registry.Tie(3, 7);
        Assert.NotEqual(before, Link().TieId);
    }

    [Fact]
    public void UntieActorUntiesOnlyThatActorsLinks()
    {
        // Untying actor 7 removes 3–7 and 7–8 and keeps 3–8. The untie keys are sorted before
        // comparing because publish order is not part of the contract checked here.
        _registry.Tie(3, 7);
        _registry.Tie(3, 8);
        _registry.Tie(7, 8);
        _registry.UntieActor(7);

        Assert.Equal(new[] { "rkb.link.3.8" }, _registry.Links.Select(l => l.Key));
        Assert.Equal(new[] { "rkb.link.3.7", "rkb.link.7.8" },
            _transport.Links.Where(u => !u.State.IsTied).Select(u => u.Key).OrderBy(k => k));
    }
}
