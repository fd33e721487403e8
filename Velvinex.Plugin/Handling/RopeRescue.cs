using BepInEx.Configuration;
using UnityEngine;

namespace Velvinex.Plugin.Handling;

/// <summary>
/// While a teammate is pulling, frees the player from being stuck and eases two afflictions. Optional on config.
/// </summary>
public sealed class RopeRescue
{
    private readonly ConfigEntry<bool> _enabled;

    public RopeRescue(ConfigEntry<bool> enabled)
    {
        _enabled = enabled;
    }

    public void Tick(Character local, bool pulledByTeammate)
    {
        // Nothing happens unless enabled and a teammate is pulling.
        if (!_enabled.Value || !pulledByTeammate) return;

        if (local.IsStuck()) local.UnStick();

        var afflictions = local.refs.afflictions;
        Free(afflictions, CharacterAfflictions.STATUSTYPE.Electrified);
        Free(afflictions, CharacterAfflictions.STATUSTYPE.Bleeding);
    }

    private void Free(CharacterAfflictions afflictions, CharacterAfflictions.STATUSTYPE status)
    {
        // Subtracts one unit per second, scaled by the physics step it runs on, and only while the
        // status is above zero.
        if (afflictions.GetCurrentStatus(status) > 0f) afflictions.SubtractStatus(status, Time.fixedDeltaTime, false, false);
    }
}
