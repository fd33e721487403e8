/*
 * Copies one actor's link, rope, anchor and input state into the static PelrirexHooks fields,
 * where the Harmony patches read it. Publish runs once per character tick and rewrites those
 * fields, and Clear resets the flags, prompts and rope references to empty values. Prompt choice
 * follows a fixed order. A held link with no pending tie action shows release, pull and unwind
 * lines, with release bound to the game's interact key. Otherwise a pending action shows tie or
 * untie on the configured link key. The tied partners are rebuilt from the registry on every call.
 */
using BepInEx.Configuration;
using UnityEngine;
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Handling;
using Velvinex.Plugin.Input;
using Velvinex.Plugin.Links;
using Velvinex.Plugin.Visual;
using Velvinex.Core.Data;
using Velvinex.Core.Interaction;
using Velvinex.Core.Links;
using Velvinex.Core.Physics;

namespace Velvinex.Plugin.Patches;

/// <summary>
/// Writes the per-tick state that the patches read from PelrirexHooks; the patches never call this
/// object.
/// </summary>
public sealed class PelrirexHookFeed(LinkRegistry registry, RopeReel reel, RopeHandPolicy policy,
    RopePresenterPool ropes, LinkHoldInput linkHold, AnchorBoard anchors, AnchorRopes anchorRopes,
    AutoHandUp handUp, LinkColors colors, ConfigEntry<float> ropeColor, ConfigEntry<string> linkKey,
    ConfigEntry<string> pullKey, ConfigEntry<string> unwindKey, ConfigEntry<bool> stableCamera)
{
    private const string KeyboardPrefix = "<Keyboard>";
    // Fallback when the interact action has no keyboard binding.
    private const string DefaultInteractPath = "<Keyboard>/e";

    // One call per character tick.
    public void Publish(int actor, Footing footing, Transform view, bool hanging)
    {
        PelrirexHooks.CameraHanging = stableCamera.Value && hanging;
        // Without an anchor for this actor the hook state is the default value; otherwise the
        // lock, max-length and retract flags and the length of the actor's own rope come from
        // anchorRopes.
        PelrirexHooks.Hook = !anchors.Has(actor)
            ? default
            : new(true, anchorRopes.IsOwnLocked, anchorRopes.IsOwnAtMax,
                anchorRopes.IsOwnRetracting, anchorRopes.OwnMeters);
        // Tied means the actor appears in any registered link, anchor links included, while
        // CameraHanging above depends only on the hanging argument and the option.
        PelrirexHooks.StableCamera = stableCamera.Value && IsTied(actor);
        PelrirexHooks.HandUpTarget = handUp.Target;
        PelrirexHooks.LocalHelpless = AutoHandUp.IsHelpless(footing);
        CollectPartners(actor);
        PelrirexHooks.ShowCarabinerReticle = linkHold.HasAction;
        PelrirexHooks.LinkHoldProgress = linkHold.Progress;
        bool hasHeld = registry.TryGetHeld(actor, out var heldLink);
        // Release wins only while no tie or untie action is pending, and the pull and unwind
        // prompts follow the same flag.
        PelrirexHooks.ReleasePrompt = hasHeld && !linkHold.HasAction;
        PelrirexHooks.PullPrompt      = PelrirexHooks.ReleasePrompt ? PelrirexTexts.Pull   : null;
        PelrirexHooks.PullKeyPath     = pullKey.Value;
        PelrirexHooks.UnwindPrompt    = PelrirexHooks.ReleasePrompt ? PelrirexTexts.Unwind : null;
        PelrirexHooks.UnwindKeyPath   = unwindKey.Value;
        if (PelrirexHooks.ReleasePrompt)
        {
            PelrirexHooks.LinkPrompt = PelrirexTexts.Release;
            PelrirexHooks.LinkKeyPath = InteractKeyPath();
        }
        else
        {
            // For example, a pending action on a target that is already linked shows Untie, and
            // with no action the link line carries no text.
            PelrirexHooks.LinkPrompt = linkHold.HasAction
                ? linkHold.TargetIsLinked ? PelrirexTexts.Untie : PelrirexTexts.Tie
                : null;
            PelrirexHooks.LinkKeyPath = linkKey.Value;
        }
        PelrirexHooks.HeldRopeLength = hasHeld ? reel.EffectiveLength(heldLink) : 0f;
        // A tint needs a held link, a rope-colour strength above zero and a team colour for that
        // link; if any of these is missing, null is published.
        PelrirexHooks.HeldRopeColor = hasHeld && ropeColor.Value > 0f && colors.TryGetColor(heldLink, out var teamColor)
            ? teamColor : null;
        PelrirexHooks.HeldRopeTint = ropeColor.Value;
        PelrirexHooks.HeldRope = ropes.TryGetHeld(actor, out var rope) ? rope : null;
        // The aim ray starts at the view position and points along the view's forward. An aimed
        // rope is offered only when no link action is pending and the footing policy allows
        // holding.
        if (!linkHold.HasAction && policy.CanHold(footing)
            && ropes.TryAim(new Ray(view.position, view.forward), actor, out var aimed, out _))
            PelrirexHooks.AimedRope = aimed;
        else
            PelrirexHooks.AimedRope = null;
    }

    // Resets the published state so the patches see nothing stale.
    public void Clear()
    {
        // HeldRopeTint and the key paths keep their values here; Publish writes them again on its
        // next call.
        PelrirexHooks.HeldRope = null;
        PelrirexHooks.AimedRope = null;
        PelrirexHooks.Hook = default;
        PelrirexHooks.StableCamera = false;
        PelrirexHooks.CameraHanging = false;
        PelrirexHooks.HandUpTarget = 0;
        PelrirexHooks.LocalHelpless = false;
        PelrirexHooks.TiedPartners.Clear();
        PelrirexHooks.ShowCarabinerReticle = false;
        PelrirexHooks.LinkHoldProgress = 0f;
        PelrirexHooks.LinkPrompt = null;
        PelrirexHooks.ReleasePrompt = false;
        PelrirexHooks.PullPrompt = null;
        PelrirexHooks.UnwindPrompt = null;
        PelrirexHooks.HeldRopeLength = 0f;
        PelrirexHooks.HeldRopeColor = null;
    }

    private void CollectPartners(int actor)
    {
        // Cleared first so that partners from an earlier tick never linger. Links whose first
        // actor is an anchor are skipped, which leaves only character partners.
        PelrirexHooks.TiedPartners.Clear();
        foreach (var link in registry.Links)
            if (link.Contains(actor) && !AnchorActors.IsAnchor(link.FirstActor))
                PelrirexHooks.TiedPartners.Add(link.Partner(actor));
    }

    private bool IsTied(int actor)
    {
        foreach (var link in registry.Links)
            if (link.Contains(actor))
                return true;
        return false;
    }

    // Reads the game's keyboard binding for interact, so it survives a rebind;
    // without one it falls back to the stock key.
    private static string InteractKeyPath()
    {
        // The first binding whose effective path begins with the keyboard prefix wins, so gamepad
        // bindings are passed over.
        foreach (var binding in CharacterInput.action_interact.bindings)
            if (binding.effectivePath.StartsWith(KeyboardPrefix))
                return binding.effectivePath;
        return DefaultInteractPath;
    }
}
