/*
 * These tests cover how RopeWrapPath wraps around boxes, follows a leader and conserves material,
 * and they check RopeSag's curve and RopeSegmentation's counts. Move lays a rope from x=-2 to x=2
 * at height y across Wall, a slab spanning x from -0.5 to 0.5 with its top at y=1. After every
 * update it asserts that the leg materials still sum to the total. Since each test lowers and
 * lifts the rope step by step, the path state carries over between Update calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Velvinex.Core.Data;
using Velvinex.Core.Visual;
using Xunit;

namespace Velvinex.Tests.Core;

public class VisualTests
{
    private const float Radius = 0.05f;
    private readonly RopeWrapPath _path = new();

    private sealed class Segments : ISegmentSettings
    {
        public float SegmentLength => 0.5f;
        public SegmentMode SegmentMode { get; set; }
        public int FixedSegments => 30;
        public int SegmentBudget => 200;
        public int AutoMaxSegments => 60;
    }

    private void Move(float y, float total)
    {
        // The total length goes in the first field of the length state. The reeling test puts 1 in
        // the second field.
        _path.Update(new Vector3(-2f, y, 0f), new Vector3(2f, y, 0f), new RopeLengthState(total, 0f, 0f), Radius, 0.02f,
            Wall);
        Assert.Equal(total, _path.Materials.Sum(), 3);
    }

    private static readonly Boxes Wall = new Boxes().Add(new Vector3(-0.5f, -10f, -10f), new Vector3(0.5f, 1f, 10f));

    [Fact]
    public void RopeWrapsOverAWallKeepingItsMaterialAndUnwrapsWhenLifted()
    {
        // Sweeping down from y=2 to y=0 in steps of 0.1 drags the rope onto the top of the wall.
        for (var y = 2f; y >= 0f; y -= 0.1f) Move(y, 6f);

        // At least one contact forms, some interior point stays above the wall top at y=1, no leg
        // cuts the box even at half the radius, and the path runs longer than the straight 4 m
        // chord.
        Assert.InRange(_path.ContactCount, 1, RopeWrapPath.MaxContacts);
        Assert.True(_path.Points.Skip(1).SkipLast(1).Max(p => p.Y) > 1f);
        for (var i = 1; i < _path.Points.Count; i++)
            Assert.False(Wall.TryHit(_path.Points[i - 1], _path.Points[i], Radius * 0.5f, out _, out _));
        Assert.True(_path.PathLength() > 4.5f);

        // Lifting the rope back above the wall removes every contact, and all 6 m end up in a
        // single leg.
        for (var y = 0f; y <= 2.05f; y += 0.1f) Move(y, 6f);
        Assert.Equal(0, _path.ContactCount);
        Assert.Equal(6f, Assert.Single(_path.Materials), 3);
    }

    [Fact]
    public void ReelingTakesMaterialFromTheReelersOwnLeg()
    {
        for (var y = 2f; y >= 0f; y -= 0.1f) Move(y, 6f);
        var before = _path.Materials.ToArray();

        // The total drops by 1 with 1 in the second field. The first leg loses exactly that meter,
        // and the last leg is untouched.
        _path.Update(new Vector3(-2f, 0f, 0f), new Vector3(2f, 0f, 0f), new RopeLengthState(5f, 1f, 0f), Radius, 0f, Wall);

        Assert.Equal(before[0] - 1f, _path.Materials[0], 2);
        Assert.Equal(before[^1], _path.Materials[^1], 2);
    }

    [Fact]
    public void AnEndpointJumpRestartsTheStraightPath()
    {
        for (var y = 2f; y >= 0f; y -= 0.1f) Move(y, 6f);
        var version = _path.Version;

        // Both endpoints jump 12 m along z, which drops the contacts, puts the whole new total of
        // 7 into one leg and bumps Version.
        _path.Update(new Vector3(-2f, 0f, 12f), new Vector3(2f, 0f, 12f), new RopeLengthState(7f, 0f, 0f), Radius, 0.02f, Wall);
        Assert.Equal(0, _path.ContactCount);
        Assert.Equal(7f, Assert.Single(_path.Materials));
        Assert.True(_path.Version > version);
    }

    [Fact]
    public void FollowerTakesTheLeadersContactsAndKeepsTheTotal()
    {
        var start = Vector3.Zero;
        var end = new Vector3(4f, 0f, 0f);
        var contact = new Vector3(1f, 1f, 0f);
        var state = new RopeLengthState(6f, 0f, 0f);
        var open = new Boxes();
        _path.Update(start, end, state, Radius, 0.02f, open);

        // One contact needs two legs, but three materials are given. After Update the total still
        // comes from the state (6), and the legs are split in the same ratio as their chord
        // lengths.
        _path.Follow(new[] { contact }, new[] { 1f, 2f, 3f });
        _path.Update(start, end, state, Radius, 0.02f, open);
        Assert.Equal(new[] { start, contact, end }, _path.Points);
        Assert.Equal(6f, _path.Materials.Sum(), 4);
        Assert.Equal(_path.Chord(0) / _path.Chord(1), _path.Materials[0] / _path.Materials[1], 4);

        _path.Follow(new[] { new Vector3(3f, 1f, 0f) }, new[] { 2f, 3f });
        _path.Update(start, end, state, Radius, 0.05f, open);
        // With the new contact and materials, the expected contact sits at (2,1,0), and the legs
        // read 2 and 4, still summing to 6.
        Assert.Equal(new Vector3(2f, 1f, 0f), _path.Points[1]);
        Assert.Equal(new[] { 2f, 4f }, _path.Materials);

        _path.Lead();
        Assert.False(_path.IsFollowing);
    }

    [Fact]
    public void SagDepthFitsTheMaterialIntoTheChord()
    {
        // With no slack there is no sag. A 10 m chord with a 1 m sag has a parabola about 10.26
        // long, and SagDepth inverts ParabolaLength for a 12 m rope.
        Assert.Equal(0f, RopeSag.SagDepth(10f, 10f));
        Assert.Equal(10.26f, RopeSag.ParabolaLength(10f, 1f), 2);
        Assert.Equal(12f, RopeSag.ParabolaLength(10f, RopeSag.SagDepth(10f, 12f)), 3);
    }

    [Theory]
    [InlineData(12f)]
    [InlineData(10f)]
    public void SpanSagsDownByItsSlackAndIsPinnedAtItsEnds(float material)
    {
        _path.Update(Vector3.Zero, new Vector3(10f, 0f, 0f), new RopeLengthState(material, 0f, 0f), Radius, 0.02f,
            new Boxes());
        var points = new List<Vector3>();
        var freedoms = new List<float>();
        var spacings = new List<float>();
        // Ten segments give 11 points and 10 spacings. The two ends are pinned with freedom 0, the
        // spacings add up to the material, and the midpoint sits at the sag depth below the chord.
        new RopeSag().Build(_path, -Vector3.UnitY, 10, Radius, null, points, freedoms, spacings);

        Assert.Equal((11, 10), (points.Count, spacings.Count));
        Assert.Equal((0f, 0f), (freedoms[0], freedoms[^1]));
        Assert.All(freedoms, f => Assert.InRange(f, 0f, RopeSag.MaxFreedom));
        Assert.Equal(material, spacings.Sum(), 3);
        Assert.Equal(-RopeSag.SagDepth(10f, material), points[5].Y, 3);
    }

    /// <summary>
    /// In Auto mode, 7.3 ÷ SegmentLength 0.5 = 14.6 gives 15, and a tiny length is raised to
    /// MinSegments. With 8 ropes, budget 200 ÷ 8 = 25 caps the count. With 0 ropes the
    /// AutoMaxSegments cap of 60 applies. Fixed mode always uses 30.
    /// </summary>
    [Theory]
    [InlineData(SegmentMode.Auto, 7.3f, 8, 15)]
    [InlineData(SegmentMode.Auto, 0.1f, 8, RopeSegmentation.MinSegments)]
    [InlineData(SegmentMode.Auto, 100f, 8, 25)]
    [InlineData(SegmentMode.Auto, 100f, 0, 60)]
    [InlineData(SegmentMode.Fixed, 100f, 8, 30)]
    public void SegmentsFollowLengthWithinTheModesCap(SegmentMode mode, float length, int ropes, int expected) =>
        Assert.Equal(expected, new RopeSegmentation(new Segments { SegmentMode = mode }).Count(length, ropes));
}
