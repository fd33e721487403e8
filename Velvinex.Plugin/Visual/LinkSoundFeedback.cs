/*
 * Turns link tie and untie events into positioned carabiner clicks. When the link's first actor is
 * an anchor, the hook variant plays at that actor's rope point. Otherwise the plain click plays at
 * the midpoint between both actors' rope points.
 */
using Velvinex.Core.Data;
using Velvinex.Plugin.Links;
using UnityEngine;

namespace Velvinex.Plugin.Visual;

/// <summary>Plays the carabiner click where a link was tied or untied: at the hook for anchors, midway between two players otherwise.</summary>
public sealed class LinkSoundFeedback
{
    private readonly CarabinerSounds _sounds;
    private readonly ActorStates _actors;

    public LinkSoundFeedback(CarabinerSounds sounds, ActorStates actors)
    {
        _sounds = sounds;
        _actors = actors;
    }

    public void Tied(RopeLink link)
    {
        // A hook clicks where it landed, not where it is held.
        if (AnchorActors.IsAnchor(link.FirstActor))
        {
            // If the hook's point cannot be found, nothing plays, and the method returns without
            // falling back to the midpoint.
            if (_actors.TryGetRopePoint(link.FirstActor, false, out Vector3 hookPoint))
            {
                _sounds.PlayHookLock(hookPoint);
            }

            return;
        }

        if (TryMiddle(link, out Vector3 middle))
        {
            _sounds.PlayLock(middle);
        }
    }

    public void Untied(RopeLink link)
    {
        if (AnchorActors.IsAnchor(link.FirstActor))
        {
            // As in Tied, a missing hook point means silence rather than a midpoint click.
            if (_actors.TryGetRopePoint(link.FirstActor, false, out Vector3 hookPoint))
            {
                _sounds.PlayHookUnlock(hookPoint);
            }

            return;
        }

        if (TryMiddle(link, out Vector3 middle))
        {
            _sounds.PlayUnlock(middle);
        }
    }

    private bool TryMiddle(RopeLink link, out Vector3 middle)
    {
        middle = Vector3.zero;
        // If either point is missing, no sound plays. For example, points (0,0,0) and (2,0,4) give
        // a click at (1,0,2).
        if (!_actors.TryGetRopePoint(link.FirstActor, false, out Vector3 first)
            || !_actors.TryGetRopePoint(link.SecondActor, false, out Vector3 second))
        {
            return false;
        }

        middle = (first + second) / 2f;
        return true;
    }
}
