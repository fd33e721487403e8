/*
 * Assembles the lines of the rope debug panel for the local character. It starts with a header
 * block: footing, stability, velocity, stamina, game language, ledge and mantle assist state, and
 * the lobby rope settings. Then comes one line per link the actor is not on and several lines per
 * link it is on. Every value is pulled on demand from the solvers and registries given to the
 * constructor. Links to anchors are evaluated with a separate TensionSolver built from the anchor
 * settings, so their load and pull cap differ from links between two players.
 */
using System.Collections.Generic;
using Photon.Pun;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Core.Physics;
using Velvinex.Plugin.Links;
using Velvinex.Unity;
using UnityEngine;

namespace Velvinex.Plugin.Visual;

public sealed class RopeDebugReport {
  public RopeDebugReport(
    LinkRegistry registry,
    ActorStates actors,
    StabilityResolver stability,
    TensionSolver tension,
    RopeReel reel,
    LinkLengths lengths,
    TeamPull team,
    LedgeAssist ledge,
    MantleAssist mantle,
    RopePresenterPool ropes,
    IRopeSettings settings,
    IRopeSettings anchorSettings) {
    _registry = registry;
    _actors = actors;
    _stability = stability;
    _tension = tension;
    _reel = reel;
    _lengths = lengths;
    _team = team;
    _ledge = ledge;
    _mantle = mantle;
    _ropes = ropes;
    _settings = settings;
    _anchorSettings = anchorSettings;
    // Only the regular solver is passed in; anchor links get their own solver, built here from
    // anchorSettings.
    _anchorTension = new TensionSolver(anchorSettings);
  }

  /// <summary>
  /// Returns the same list instance on every call, cleared and refilled, so a caller that keeps the
  /// reference sees it change on the next Build.
  /// </summary>
  public IReadOnlyList<string> Build(Character local, int actor) {
    _lines.Clear();
    // Stability is resolved once here and reused for every link of this actor below.
    float resolved = _stability.Resolve(actor, _registry.Links);
    Vector3 velocity = local.data.avarageVelocity;

    _lines.Add($"ТЫ  actor {actor}  опора {_actors.FootingOf(actor)}  устойчивость {resolved * Percent:0}%  скорость {velocity.magnitude:0.0} (верт {velocity.y:0.0})  в воздухе {local.data.sinceGrounded:0.00} с  выносливость {local.GetTotalStamina() * Percent:0}%");
    _lines.Add($"язык игры: {(int)LocalizedText.CURRENT_LANGUAGE} {LocalizedText.CURRENT_LANGUAGE}  подсказка «{Data.PelrirexTexts.Grab}»");
    _lines.Add($"уступ: застрял {_ledge.StuckFor:0.00} с{(_ledge.IsPushing ? "  ОТТАЛКИВАНИЕ" : string.Empty)}");
    _lines.Add($"на край: застрял {_mantle.StuckFor:0.00} с{(_mantle.IsPushing ? $"  ТОЛКАЮ к точке ({_mantle.Target.X:0.0}, {_mantle.Target.Y:0.0}, {_mantle.Target.Z:0.0})" : string.Empty)}");
    _lines.Add($"лобби  maxLength {_settings.MaxLength:0.0}  хост {PhotonNetwork.IsMasterClient}  твои силы: Stiffness {_settings.Stiffness:0}  Damping {_settings.Damping:0}  MaxPull {_settings.MaxPull:0}  ArmStrength {_settings.ArmStrength:0}");

    foreach (RopeLink link in _registry.Links) {
      if (!link.Contains(actor)) {
        _lines.Add($"{link.Key}  чужая  длина {_lengths.EffectiveLength(link):0.00}  держат {link.First.IsHeld}/{link.Second.IsHeld}");
        continue;
      }

      AddOwnLink(link, actor, resolved, velocity);
    }

    return _lines;
  }

  private void AddOwnLink(RopeLink link, int actor, float stability, Vector3 velocity) {
    int partner = link.Partner(actor);
    float length = _lengths.EffectiveLength(link);
    RopeSpan span = _ropes.SpanFor(link, actor);
    // Stretch is how far the current path exceeds the effective length; a slack rope gives a
    // negative value, for example path 4.5 against length 5 gives -0.50.
    float stretch = span.PathLength - length;
    bool anchor = AnchorActors.IsAnchor(partner);
    TensionSolver solver = anchor ? _anchorTension : _tension;
    float load = solver.Load(span, length);
    // Load is the tension for this span and length, while need is the size of the solved pull
    // vector once velocity and the actor's stability are taken into account.
    float need = solver.Solve(span, velocity.ToNumerics(), length, stability).Length();
    float cap = anchor ? _anchorSettings.MaxPull : _settings.MaxPull;
    // The ceiling marker shows when load reaches the cap, for example load 300 against MaxPull
    // 300.
    bool overCap = load >= cap;

    _lines.Add($"— {NameOf(partner)} ({link.Key})  держишь {link.IsHeldBy(actor)}  держит партнёр {link.IsHeldBy(partner)}  опора партнёра {_actors.FootingOf(partner)}");
    _lines.Add($"   длина {length:0.00}  путь {span.PathLength:0.00}  растяжение {stretch:0.00}  смотано тобой {link.EndOf(actor).Reel:0.00} / партнёром {link.EndOf(partner).Reel:0.00}  точек {_ropes.SegmentsOf(link)}");
    _lines.Add($"   на тебя: нагрузка {load:0.0}/{cap:0}{(overCap ? " ПОТОЛОК" : string.Empty)}  тяга с учётом устойчивости {need:0.0}");

    // For an anchor partner the report stops after the load line, with no partner estimate and no
    // reeling line.
    if (anchor) {
      return;
    }

    float partnerResolved = _stability.Resolve(partner, _registry.Links);
    // The partner's pull is only estimated from this client's load and stability: load 200 with
    // partner stability 0.25 gives 150.
    float partnerPull = load * (1f - partnerResolved);
    _lines.Add($"   на партнёра (оценка по твоим настройкам): устойчивость {partnerResolved * Percent:0}%  тяга {partnerPull:0.0}  (решает его MaxPull)");

    // Reel speed, helper count and arm load are reported only while this actor holds the rope.
    if (!link.IsHeldBy(actor)) {
      return;
    }

    int helpers = _team.HelpersFor(link, actor, _registry.Links);
    // The shared load is the load after team help is counted, and it alone drives the reel speed
    // and stamina-per-meter figures.
    float shared = _team.SharedLoad(link, actor, _registry.Links, load);
    _lines.Add($"   сматывание: скорость {_reel.ReelInFactor(shared) * Percent:0}%  помощников {helpers} (×{_team.Multiplier(helpers):0.00})  нагрузка на руки {shared:0.0}/{_settings.ArmStrength:0}  выносливость {_reel.StaminaPerMeter(shared):0.000}/м");
  }

  private string NameOf(int actor) {
    if (AnchorActors.IsAnchor(actor)) {
      return AnchorName;
    }

    // Names fall back in order: the anchor name, the test dummy name, the Photon player nickname,
    // then "?" when there is no room or no such player.
    if (actor == TestDummy.Actor) {
      return DummyName;
    }

    return PhotonNetwork.CurrentRoom?.GetPlayer(actor)?.NickName ?? UnknownName;
  }

  private readonly LinkRegistry _registry;
  private readonly ActorStates _actors;
  private readonly StabilityResolver _stability;
  private readonly TensionSolver _tension;
  private readonly TensionSolver _anchorTension;
  private readonly RopeReel _reel;
  private readonly LinkLengths _lengths;
  private readonly TeamPull _team;
  private readonly LedgeAssist _ledge;
  private readonly MantleAssist _mantle;
  private readonly RopePresenterPool _ropes;
  private readonly IRopeSettings _settings;
  private readonly IRopeSettings _anchorSettings;
  private readonly List<string> _lines = new();

  private const float Percent = 100f;
  private const string AnchorName = "крюк";
  private const string DummyName = "капсула";
  private const string UnknownName = "?";
}
