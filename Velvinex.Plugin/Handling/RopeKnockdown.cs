using System.Collections.Generic;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Core.Physics;
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Visual;
using Velvinex.Unity;
using UnityEngine;

namespace Velvinex.Plugin.Handling;

/// <summary>
/// A rope going slack turns into relative motion, and speed is what decides whether that hurts more than a stumble.
/// A knock already in progress is left alone, and at most one knock lands per tick.
/// </summary>
public sealed class RopeKnockdown
{
    private readonly LinkRegistry _registry;
    private readonly RopeReel _reel;
    private readonly RopePresenterPool _ropes;
    private readonly PelrirexConfig _config;
    private readonly RopeSnatch _snatch = new();
    private readonly Dictionary<string, int> _pathVersions = new();

    public RopeKnockdown(LinkRegistry registry, RopeReel reel, RopePresenterPool ropes, PelrirexConfig config)
    {
        _registry = registry;
        _reel = reel;
        _ropes = ropes;
        _config = config;
    }

    public void Tick(Character local, int actor, float deltaTime)
    {
        // Computed once per tick and cleared after a fall, so at most one knock lands per tick.
        var canKnock = _config.EnableKnockdown.Value && local.data.fallSeconds <= 0f && !local.data.dead && !local.data.passedOut;
        var velocity = local.data.avarageVelocity;

        foreach (var link in _registry.Links)
        {
            // Only the first actor is tested for being an anchor.
            if (!link.Contains(actor) || AnchorActors.IsAnchor(link.FirstActor)) continue;

            // Done before measuring, so a reshape's length jump doesn't read as a snatch.
            ForgetIfReshaped(link);

            var span = _ropes.SpanFor(link, actor);
            // Example: path 6 m against an effective length of 5 m gives 1.
            var slack = span.PathLength - _reel.EffectiveLength(link);
            // Only velocity against the span direction counts; moving along it gives 0.
            var intoRope = Mathf.Max(-Vector3.Dot(velocity, span.Direction.ToUnity()), 0f);
            // Measured even when no knock can land, so the history stays continuous.
            var snatch = _snatch.Measure(link.Key, slack, intoRope, deltaTime);

            // The player holding this rope is never knocked down by it.
            if (canKnock && !link.IsHeldBy(actor) && snatch >= _config.KnockdownSpeed.Value)
            {
                local.Fall(_config.KnockdownSeconds.Value, 0f);
                canKnock = false;
            }
        }
    }

    /// <summary>The slack measured last time names a span that no longer exists.</summary>
    public void Forget(RopeLink link)
    {
        _snatch.Forget(link.Key);
        _pathVersions.Remove(link.Key);
    }

    public void Clear()
    {
        _snatch.Clear();
        _pathVersions.Clear();
    }

    /// <summary>
    /// A reshaped path changes the measured length on that reshape alone, so the snatch history for the link is
    /// forgotten. When no path is known the history is kept.
    /// </summary>
    private void ForgetIfReshaped(RopeLink link)
    {
        if (!_ropes.TryGetPath(link, out var path)) return;

        // The first sighting only records the version.
        if (_pathVersions.TryGetValue(link.Key, out var seen) && seen != path.Version) _snatch.Forget(link.Key);
        _pathVersions[link.Key] = path.Version;
    }
}
