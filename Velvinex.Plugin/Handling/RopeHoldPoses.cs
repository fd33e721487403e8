using System;
using System.Collections.Generic;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Plugin.Links;

namespace Velvinex.Plugin.Handling;

/// <summary>
/// One actor's rope-hand pose this frame.
/// </summary>
public readonly struct RopeHoldPose
{
    /// <param name="actor">Whose hands reposition.</param>
    /// <param name="spoolAngle">
    /// The degrees those hands have been wound around the spool, which is the spin that reads as the rope being reeled.
    /// </param>
    public RopeHoldPose(int actor, float spoolAngle)
    {
        Actor = actor;
        SpoolAngle = spoolAngle;
    }

    public int Actor { get; }
    public float SpoolAngle { get; }
}

/// <summary>
/// Which actors are gripping a rope this frame, computed once for all of them together.
/// </summary>
public sealed class RopeHoldPoses
{
    /// <summary>Degrees of spin per metre of rope wound in, or let out.</summary>
    private const float SpoolDegreesPerMeter = 200f;
    private const float FullTurn = 360f;
    private const float HalfTurn = 180f;

    /// <summary>
    /// How fast the shown angle catches up with the real one.
    /// </summary>
    /// <remarks>
    /// The real angle jumps with each reel update; following it smooths the spin between updates.
    /// </remarks>
    private const float SpinFollowRate = 10f;

    private readonly LinkRegistry _registry;
    private readonly CharacterDirectory _characters;
    private readonly Dictionary<int, float> _angles = new();
    private readonly Dictionary<int, float> _shownAngles = new();
    private readonly Dictionary<Character, RopeHoldPose> _poses = new();
    /// <summary>
    /// Two dictionaries swapped each refresh rather than reallocated.
    /// </summary>
    private Dictionary<int, float> _heldReels = new();
    private Dictionary<int, float> _previousReels = new();

    public RopeHoldPoses(LinkRegistry registry, CharacterDirectory characters)
    {
        _registry = registry;
        _characters = characters;
    }

    /// <summary>Every character holding a rope end, and the angle their hands sit at around it.</summary>
    public IReadOnlyDictionary<Character, RopeHoldPose> Poses => _poses;

    /// <summary>
    /// Recomputes the poses for this frame.
    /// </summary>
    /// <param name="deltaTime">Seconds since the last refresh, which paces the spin's catch-up.</param>
    public void Refresh(float deltaTime)
    {
        _poses.Clear();
        _heldReels.Clear();

        foreach (var link in _registry.Links)
        {
            // An actor holding several ends sums their reels into one angle.
            CollectHeld(link.First);
            CollectHeld(link.Second);
        }

        foreach (var entry in _heldReels)
        {
            _angles.TryGetValue(entry.Key, out var angle);

            // An actor with no previous total keeps its angle, so a fresh grab doesn't jump by the
            // whole reel.
            if (_previousReels.TryGetValue(entry.Key, out var previous))
                angle = (angle + (entry.Value - previous) * SpoolDegreesPerMeter) % FullTurn;

            _angles[entry.Key] = angle;

            var shown = Follow(entry.Key, angle, deltaTime);
            if (_characters.TryFind(entry.Key, out var holder)) _poses[holder] = new RopeHoldPose(entry.Key, shown);
        }

        (_previousReels, _heldReels) = (_heldReels, _previousReels);
    }

    public void Clear()
    {
        _poses.Clear();
        _heldReels.Clear();
        _previousReels.Clear();
        _shownAngles.Clear();
    }

    private float Follow(int actor, float angle, float deltaTime)
    {
        // A newly seen actor starts on the real angle, with no spin-in.
        if (!_shownAngles.TryGetValue(actor, out var shown)) shown = angle;

        // Take the short way round to the real angle.
        var gap = ((angle - shown + HalfTurn) % FullTurn + FullTurn) % FullTurn - HalfTurn;
        // Capped at 1 so a long frame lands on the angle instead of passing it. At 60 fps about a
        // sixth of the gap.
        shown = (shown + gap * Math.Min(SpinFollowRate * deltaTime, 1f)) % FullTurn;
        _shownAngles[actor] = shown;
        return shown;
    }

    private void CollectHeld(RopeEnd end)
    {
        if (!end.IsHeld) return;

        _heldReels.TryGetValue(end.Actor, out var total);
        _heldReels[end.Actor] = total + end.Reel;
    }
}
