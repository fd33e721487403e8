using System;
using Velvinex.Core.Data;
using Velvinex.Plugin.Data;
using Velvinex.Unity;
using UnityEngine;

namespace Velvinex.Plugin.Handling;

/// <summary>
/// Makes a rope interactible: the prompt, the hover highlight, and the grab or release it triggers.
/// </summary>
public sealed class RopeInteractible : MonoBehaviour, IInteractible
{
    /// <summary>
    /// Initialize must run before the game queries this; every member but Color and AimPoint reads
    /// what it supplies.
    /// </summary>
    private RopeLink _link;
    private RopeTubeView _view;
    private Func<RopeLink, bool> _canInteract;
    private Func<RopeLink, bool> _isHeldLocally;
    private Func<RopeLink, string> _partnerName;

    public Color Color { get; private set; } = Color.white;
    public Vector3 AimPoint { get; private set; }
    public string PartnerName => _partnerName(_link);
    public event Action<RopeLink> Interacted;

    public void Initialize(RopeLink link, RopeTubeView view,
                           Func<RopeLink, bool> canInteract, Func<RopeLink, bool> isHeldLocally,
                           Func<RopeLink, string> partnerName)
    {
        _link = link;
        _view = view;
        _canInteract = canInteract;
        _isHeldLocally = isHeldLocally;
        _partnerName = partnerName;
    }

    /// <summary>Sets the color the prompt shows.</summary>
    public void Paint(Color color)
    {
        Color = color;
    }

    /// <summary>Marks where the player was actually looking.</summary>
    public void Aim(Vector3 point)
    {
        AimPoint = point;
    }

    public bool IsInteractible(Character interactor) => _canInteract(_link);
    /// <summary>
    /// Only raises the event; grabbing or releasing is up to the subscriber, and with none nothing
    /// happens.
    /// </summary>
    public void Interact(Character interactor) => Interacted?.Invoke(_link);
    public void HoverEnter() => _view.Highlight();
    public void HoverExit() => _view.Unhighlight();

    /// <summary>Where the crosshair looked, so the prompt names what it is pointing at.</summary>
    public Vector3 Center() => AimPoint;
    public Transform GetTransform() => transform;
    /// <summary>
    /// The prompt follows the local hold state, so the same rope offers Grab or Release.
    /// </summary>
    public string GetInteractionText() => _isHeldLocally(_link) ? PelrirexTexts.Release : PelrirexTexts.Grab;
    public string GetName() => PelrirexTexts.RopeName;
}
