/*
 * These tests round-trip the text and float-array formats that carry rope state: link and end
 * payloads, anchor placements, wrap paths and link keys. Each round-trip test encodes a value and
 * decodes it with the matching Try method, then compares every field. The theory cases feed
 * malformed input and expect the Try method to return false. xUnit builds a new class instance for
 * each test, so the codec fields are never shared between tests.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Core.Visual;
using Xunit;

namespace Velvinex.Tests.Core;

public class CodecTests
{
    private readonly LinkPayloadCodec _links = new();
    private readonly AnchorPayloadCodec _anchors = new();
    private readonly RopePathCodec _paths = new();

    [Fact]
    public void LinkAndEndPayloadsRoundTrip()
    {
        var sent = new LinkUpdate("k", new LinkState(true, LinkState.ComposeTieId(7, 3)), 7, 3);
        // TryDecodeLink gets the key as a separate argument, not from the payload text, and the
        // decoded update carries that key back.
        Assert.True(_links.TryDecodeLink("k", _links.EncodeLink(sent), out var link));
        Assert.Equal(("k", true, sent.State.TieId, 7, 3),
            (link.Key, link.State.IsTied, link.State.TieId, link.WriterActor, link.Sequence));

        // The end round trip uses a negative tie id and the fractional reel 0.1f, and it asserts
        // exact equality, so the text form must keep the float bit-exact.
        Assert.True(_links.TryDecodeEnd("e", _links.EncodeEnd(new EndState(-5, true, 0.1f)), out var end));
        Assert.Equal(("e", -5L, true, 0.1f), (end.Key, end.State.TieId, end.State.IsHeld, end.State.Reel));

        Assert.True(_links.TryDecodeLink("k", "1|yes|42|7|3", out var odd)); // any flag but "1" reads as untied
        Assert.False(odd.State.IsTied);
    }

    /// <summary>
    /// The rejected link payloads are null, a leading 2 where the valid payloads have 1, only four
    /// fields, a non-numeric third field and a fractional last field.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("2|1|42|7|3")]
    [InlineData("1|1|42|7")]
    [InlineData("1|1|x|7|3")]
    [InlineData("1|1|42|7|3.5")]
    public void MalformedLinkPayloadsAreRejected(string payload) =>
        Assert.False(_links.TryDecodeLink("k", payload, out _));

    /// <summary>
    /// End payloads have four fields, and they are rejected on null, a leading 2, a missing field,
    /// or a non-numeric second or last field.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("2|42|1|0.5")]
    [InlineData("1|42|1")]
    [InlineData("1|x|1|0.5")]
    [InlineData("1|42|1|far")]
    public void MalformedEndPayloadsAreRejected(string payload) =>
        Assert.False(_links.TryDecodeEnd("e", payload, out _));

    [Fact]
    public void PayloadsIgnoreTheCurrentCulture()
    {
        // de-DE writes 12.5 as "12,5", so a culture-sensitive encoder would fail the EndsWith
        // check. The finally block restores the saved culture so later tests on this thread are
        // not affected.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.EndsWith("|12.5", _links.EncodeEnd(new EndState(1, true, 12.5f)));
            // The components have many significant digits and one has a tiny exponent, so any
            // rounding or culture-dependent text would break the exact equality below.
            var placement = new AnchorPlacement(new Vector3(0.1f, -3.3333333f, 1e-7f), Vector3.UnitZ, Vector3.UnitY);
            Assert.True(_anchors.TryDecode(_anchors.Encode(placement), out var back));
            Assert.Equal((placement.Position, placement.Forward, placement.Up), (back.Position, back.Forward, back.Up));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>
    /// Eight numeric fields are refused, and so is a ninth field that is not a number.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("1|2|3|4|5|6|7|8")]
    [InlineData("1|2|3|4|5|6|7|8|z")]
    public void MalformedAnchorPayloadsAreRejected(string payload) => Assert.False(_anchors.TryDecode(payload, out _));

    [Fact]
    public void AnchorKeysParseOnlyForPositiveOwners()
    {
        // A key built for owner 4 parses back to 4. Owner 0 produces a key that TryParseKey
        // refuses, and a link-style key is never read as an anchor key.
        Assert.True(_anchors.TryParseKey(_anchors.KeyOf(4), out var owner));
        Assert.Equal(4, owner);
        Assert.False(_anchors.TryParseKey(_anchors.KeyOf(0), out _));
        Assert.False(_anchors.TryParseKey("rkb.link.4", out _));
    }

    [Fact]
    public void PathCarriesInteriorContactsAndEveryMaterial()
    {
        // The two inner points are the contacts, and the three materials give one per leg. The
        // encoded length is 1 count + 2 contacts × 3 + 3 materials = 10.
        var points = new[] { Vector3.Zero, new Vector3(1, 2, 3), new Vector3(4, 5, 6), Vector3.One };
        var data = _paths.Encode(points, new[] { 1f, 2f, 3f });
        Assert.Equal(10, data.Length);

        var contacts = new List<Vector3>();
        var materials = new List<float>();
        // TryDecode fills the caller's lists: contacts get only the interior points, and materials
        // get every leg.
        Assert.True(_paths.TryDecode(data, contacts, materials));
        Assert.Equal(new[] { points[1], points[2] }, contacts);
        Assert.Equal(new[] { 1f, 2f, 3f }, materials);
    }

    [Theory]
    [InlineData(new float[0])]
    [InlineData(new[] { 2f, 1, 2, 3, 4, 5, 6, 1, 2 })]
    [InlineData(new[] { -1f })]
    public void MalformedPathsAreRejectedAndLeaveTheListsEmpty(float[] data)
    {
        var contacts = new List<Vector3> { Vector3.One };
        var materials = new List<float> { 1f };
        Assert.False(_paths.TryDecode(data, contacts, materials));
        Assert.Empty(contacts);
        Assert.Empty(materials);
    }

    [Fact]
    public void PathsBeyondMaxContactsAreRejected()
    {
        // The array is sized exactly for count contacts (count, xyz per contact, count + 1
        // materials), so only the MaxContacts limit can cause the rejection.
        var count = RopeWrapPath.MaxContacts + 1;
        var data = new float[1 + count * 3 + count + 1];
        data[0] = count;
        Assert.False(_paths.TryDecode(data, new List<Vector3>(), new List<float>()));
    }

    [Fact]
    public void KeysKeepLowerActorFirstAndParseBack()
    {
        // The lower actor comes first whatever the argument order, and negative ids appear in
        // plain minus form.
        Assert.Equal("rkb.link.-1000000.3", LinkKeys.Build(3, -1000000));
        Assert.True(LinkKeys.TryParse(LinkKeys.Build(7, 3), out var first, out var second));
        Assert.Equal((3, 7), (first, second));
        // The pair is reordered to -2, 7, while the end's own actor -2 stays as the third part.
        Assert.True(LinkKeys.TryParseEnd(LinkKeys.BuildEnd(7, -2, -2), out first, out second, out var actor));
        Assert.Equal((-2, 7, -2), (first, second, actor));

        // PairId ignores argument order, yet (-2, 1) and (-1, 2) must still give different ids.
        Assert.Equal(LinkKeys.PairId(3, 7), LinkKeys.PairId(7, 3));
        Assert.NotEqual(LinkKeys.PairId(3, 7), LinkKeys.PairId(3, 8));
        Assert.NotEqual(LinkKeys.PairId(-2, 1), LinkKeys.PairId(-1, 2));
        // ComposeTieId depends on order: (1, 2) and (2, 1) must give two different ids, so the set
        // holds 3.
        Assert.Equal(3, new HashSet<long>
            { LinkState.ComposeTieId(1, 2), LinkState.ComposeTieId(2, 1), LinkState.ComposeTieId(1, 3) }.Count);
    }

    /// <summary>
    /// A reversed pair such as 7.3 is refused, so valid keys must already be in ascending order. A
    /// missing part, a non-number, an explicit plus sign and the end prefix are refused too.
    /// </summary>
    [Theory]
    [InlineData("rkb.link.7.3")]
    [InlineData("rkb.link.3")]
    [InlineData("rkb.link.3.x")]
    [InlineData("rkb.link.+3.7")]
    [InlineData("rkb.end.3.7")]
    public void MalformedLinkKeysAreRejected(string key) => Assert.False(LinkKeys.TryParse(key, out _, out _));

    /// <summary>
    /// End keys are refused when the actor is not in the pair, when the pair is reversed, when the
    /// actor is missing, or when the prefix is the link prefix.
    /// </summary>
    [Theory]
    [InlineData("rkb.end.3.7.8")]
    [InlineData("rkb.end.7.3.3")]
    [InlineData("rkb.end.3.7")]
    [InlineData("rkb.link.3.7.3")]
    public void MalformedEndKeysAreRejected(string key) => Assert.False(LinkKeys.TryParseEnd(key, out _, out _, out _));
}
