/*
 * Keeps one RopePresenter per link key. For each rope it builds a GameObject under the root with
 * mesh, tube view and interactible components, and it tears that object down on Remove. Render
 * advances every presenter once per frame: it locates both rope points, builds the length state,
 * picks a segment count from the length and the total rope count, and decides whether obstacle
 * detail is needed. The pool also answers span, aim, held-rope and segment queries from its
 * presenters, and forwards interactible events through RopeInteracted. One material is resolved
 * lazily and shared by all ropes until Tint swaps in a recolored one.
 */
using System;
using Velvinex.Core.Data;
using Velvinex.Core.Interaction;
using Velvinex.Core.Links;
using Velvinex.Core.Physics;
using Velvinex.Core.Visual;
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Handling;
using Velvinex.Plugin.Links;
using Velvinex.Unity;
using UnityEngine;

namespace Velvinex.Plugin.Visual;

public sealed class RopePresenterPool {
  public RopePresenterPool(
    Transform root,
    PelrirexConfig config,
    LinkLengths lengths,
    RopeSegmentation segmentation,
    ActorStates actors,
    LinkRegistry registry,
    RopeHandPolicy policy,
    IRopeObstacles obstacles,
    VanillaRopeSpool spool) {
    _root = root;
    _config = config;
    _lengths = lengths;
    _segmentation = segmentation;
    _actors = actors;
    _registry = registry;
    _policy = policy;
    _obstacles = obstacles;
    _spool = spool;
  }

  public event Action<RopeLink>? RopeInteracted;

  public void Add(RopeLink link) {
    // The link key names the GameObject and keys the dictionary; a second Add with the same key
    // throws in Dictionary.Add.
    GameObject container = new(RopeObjectPrefix + link.Key);
    container.transform.SetParent(_root, false);
    MeshFilter filter = container.AddComponent<MeshFilter>();
    MeshRenderer renderer = container.AddComponent<MeshRenderer>();
    RopeTubeView view = container.AddComponent<RopeTubeView>();
    RopeInteractible interactible = container.AddComponent<RopeInteractible>();
    view.Initialize(filter, renderer, RopeMaterial(), _config.Thickness.Value, HighlightEmission);
    // The interactible calls back into the pool, so its answers follow the current local actor and
    // footing rather than values captured at creation.
    interactible.Initialize(link, view, CanInteract, IsHeldLocally, PartnerNameOf);
    interactible.Interacted += OnInteracted;
    _presenters.Add(link.Key, new RopePresenter(link, view, renderer, interactible));
  }

  public void Tint(RopeLink link, Color color) {
    if (!_presenters.TryGetValue(link.Key, out RopePresenter? presenter)) {
      return;
    }

    presenter.Interactible.Paint(color);
    // RopeColor acts as a blend strength. At 0 or below only the interactible is painted and the
    // mesh keeps its shared material.
    if (_config.RopeColor.Value > 0f) {
      presenter.ChangeMaterial(_recolor.For(RopeMaterial(), color, _config.RopeColor.Value));
    }
  }

  public void Remove(RopeLink link) {
    if (!_presenters.TryGetValue(link.Key, out RopePresenter? presenter)) {
      return;
    }

    // Unsubscribing before destroying means a removed rope no longer raises RopeInteracted.
    presenter.Interactible.Interacted -= OnInteracted;
    presenter.Destroy();
    _presenters.Remove(link.Key);
  }

  public void Render(float deltaTime) {
    // The total rope count feeds segmentation, so each rope's point budget can depend on how many
    // ropes exist.
    int ropeCount = _presenters.Count;
    foreach (RopePresenter presenter in _presenters.Values) {
      RopeLink link = presenter.Link;
      // If either end can't be located the rope is hidden, which also resets its path and
      // simulation.
      if (!_actors.TryGetRopePoint(link.FirstActor, link.First.IsHeld, out Vector3 start)
        || !_actors.TryGetRopePoint(link.SecondActor, link.Second.IsHeld, out Vector3 end)) {
        presenter.Hide();
        continue;
      }

      float length = _lengths.EffectiveLength(link);
      RopeLengthState state = new(length, link.First.HeldReel, link.Second.HeldReel);
      // Detail stays on for ropes on screen or with a midpoint within 40 units of the camera. Ends
      // 0 and 100 units from the camera along one axis put the midpoint at 50, so an off-screen
      // rope there is simplified.
      bool detailed = presenter.IsVisible || IsNearView((start + end) * Midpoint);
      presenter.Tick(start, end, state, _segmentation.Count(length, ropeCount), deltaTime, _config.Thickness.Value, _obstacles, detailed);
      presenter.Render(LeadOf(link.First), LeadOf(link.Second));
    }
  }

  public RopeSpan SpanFor(RopeLink link, int actor) {
    // The start-end span is chosen when the actor is the link's first actor.
    if (_presenters.TryGetValue(link.Key, out RopePresenter? presenter) && presenter.TrySpan(actor == link.FirstActor, out RopeSpan span)) {
      return span;
    }

    // Without a presenter or span, falls back to a straight span between the two rope points. If
    // either point can't be located, the span is empty: no direction and no length.
    int partner = link.Partner(actor);
    if (!_actors.TryGetRopePoint(actor, link.IsHeldBy(actor), out Vector3 a)
      || !_actors.TryGetRopePoint(partner, link.IsHeldBy(partner), out Vector3 b)) {
      return default;
    }

    return RopeSpan.Straight(a.ToNumerics(), b.ToNumerics());
  }

  public bool TryAim(Ray ray, int localActor, out RopeInteractible? aimed, out float distance) {
    aimed = null;
    distance = float.MaxValue;
    foreach (RopePresenter presenter in _presenters.Values) {
      // Only ropes the local actor is on can be aimed at, and ropes whose first actor is an anchor
      // are skipped.
      if (!presenter.Link.Contains(localActor) || AnchorActors.IsAnchor(presenter.Link.FirstActor)) {
        continue;
      }

      // The strict comparison keeps the closest hit; on an exact tie the rope found first wins.
      if (!presenter.TryPick(_picker, ray, _config.RopeAimReach.Value, _config.RopeAimTolerance.Value, out float hit) || hit >= distance) {
        continue;
      }

      distance = hit;
      aimed = presenter.Interactible;
    }

    if (aimed != null) {
      // The aim point lies on the ray at the hit distance.
      aimed.Aim(ray.origin + (ray.direction * distance));
    }

    return aimed != null;
  }

  public bool TryGetHeld(int actor, out RopeInteractible? held) {
    held = null;
    // A held link whose presenter has no loose points yet can't give a hand point, so the lookup
    // fails.
    if (!_registry.TryGetHeld(actor, out RopeLink? link) || !_presenters.TryGetValue(link!.Key, out RopePresenter? presenter) || presenter.Points.Count == 0) {
      return false;
    }

    held = presenter.Interactible;
    // The first loose point belongs to the first actor's end and the last point to the second
    // actor's end.
    held.Aim(link.FirstActor == actor ? presenter.Points[0].ToUnity() : presenter.Points[^1].ToUnity());
    return true;
  }

  public bool TryGetPath(RopeLink link, out RopeWrapPath? path) {
    bool found = _presenters.TryGetValue(link.Key, out RopePresenter? presenter);
    path = found ? presenter!.Path : null;
    return found;
  }

  public int SegmentsOf(RopeLink link) {
    return _presenters.TryGetValue(link.Key, out RopePresenter? presenter) ? presenter.SegmentCount : 0;
  }

  private bool IsNearView(Vector3 point) {
    // With no main camera every rope counts as near. Comparing squared distances avoids a square
    // root: the threshold is 1600.
    return MainCamera.instance == null || (point - MainCamera.instance.transform.position).sqrMagnitude < DetailDistance * DetailDistance;
  }

  private Vector3? LeadOf(RopeEnd end) {
    return end.IsHeld && _actors.TryGetRopeLead(end.Actor, out Vector3 lead) ? lead : null;
  }

  private bool CanInteract(RopeLink link) {
    int actor = _registry.LocalActor;
    return link.Contains(actor) && !AnchorActors.IsAnchor(link.FirstActor) && _policy.CanHold(_actors.FootingOf(actor));
  }

  private bool IsHeldLocally(RopeLink link) {
    return link.IsHeldBy(_registry.LocalActor);
  }

  private string? PartnerNameOf(RopeLink link) {
    return Photon.Pun.PhotonNetwork.CurrentRoom?.GetPlayer(link.Partner(_registry.LocalActor))?.NickName;
  }

  private void OnInteracted(RopeLink link) {
    RopeInteracted?.Invoke(link);
  }

  private Material RopeMaterial() {
    // The material is resolved on first use and then reused for every rope, so later config
    // changes don't rebuild it.
    if (_material == null) {
      _material = ResolveMaterial();
    }

    return _material;
  }

  private Material ResolveMaterial() {
    Material? vanilla = _config.UseVanillaRopeMaterial.Value ? _spool.RopeMaterial : null;
    if (vanilla == null) {
      // With the vanilla option off or no spool material, a plain URP Lit material in the fallback
      // color is created.
      return new Material(Shader.Find(FallbackShader)) { color = FallbackColor };
    }

    // The spool's material is copied, so setting the cutoff changes only the rope's own instance.
    Material copy = new(vanilla);
    if (copy.HasProperty(RopeCutoffProperty)) {
      copy.SetFloat(RopeCutoffProperty, FullCutoff);
    }

    return copy;
  }

  private readonly Transform _root;
  private readonly PelrirexConfig _config;
  private readonly LinkLengths _lengths;
  private readonly RopeSegmentation _segmentation;
  private readonly ActorStates _actors;
  private readonly LinkRegistry _registry;
  private readonly RopeHandPolicy _policy;
  private readonly IRopeObstacles _obstacles;
  private readonly VanillaRopeSpool _spool;
  private readonly System.Collections.Generic.Dictionary<string, RopePresenter> _presenters = new();
  private readonly RopeRayPicker _picker = new();
  private readonly RopeRecolor _recolor = new();
  private Material? _material;

  private const string RopeObjectPrefix = "Velvinex Rope ";
  private static readonly Color FallbackColor = new(0.55f, 0.36f, 0.18f);
  private static readonly Color HighlightEmission = new(0.55f, 0.4f, 0.1f);
  private const string RopeCutoffProperty = "_RopeCutoff";
  private const float FullCutoff = 2f;
  private const string FallbackShader = "Universal Render Pipeline/Lit";
  private const float DetailDistance = 40f;
  private const float Midpoint = 0.5f;
}
