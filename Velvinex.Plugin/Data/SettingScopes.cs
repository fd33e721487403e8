using System.Collections.Generic;

namespace Velvinex.Plugin.Data;

/// <summary>
/// Whose game a setting acts in, as the config window labels it: the forces, stability, reeling and recovery your
/// game computes for your character, the host's maximum length, and local for the rest.
/// </summary>
public static class SettingScopes
{
    private const string OnYou = "на тебя";
    private const string Host = "от хоста";
    private const string Local = "локально";

    private static readonly HashSet<string> OnYouKeys = new HashSet<string>
    {
        nameof(PelrirexConfig.ReelSpeed), nameof(PelrirexConfig.ArmStrength), nameof(PelrirexConfig.ReelStaminaPerMeter),
        nameof(PelrirexConfig.Stiffness), nameof(PelrirexConfig.Damping), nameof(PelrirexConfig.MaxPull),
        nameof(PelrirexConfig.SnapDistance), nameof(PelrirexConfig.KnockdownSpeed), nameof(PelrirexConfig.KnockdownSeconds),
        nameof(PelrirexConfig.EnableKnockdown), nameof(PelrirexConfig.BraceResistance), nameof(PelrirexConfig.GroupBonus),
        nameof(PelrirexConfig.ChainSupport), nameof(PelrirexConfig.MaxStability), nameof(PelrirexConfig.AnchorStiffness),
        nameof(PelrirexConfig.AnchorDamping), nameof(PelrirexConfig.AnchorMaxPull), nameof(PelrirexConfig.HangRecoverySeconds),
        nameof(PelrirexConfig.RecoverWhenHeld), nameof(PelrirexConfig.HangAirTimeCap), nameof(PelrirexConfig.SupportLoadThreshold),
        nameof(PelrirexConfig.FreeWhenPulled), nameof(PelrirexConfig.LedgePush), nameof(PelrirexConfig.MantleStep),
        nameof(PelrirexConfig.MantlePush), nameof(PelrirexConfig.BelaySlideCap)
    };

    public static string Of(string key)
    {
        if (key == nameof(PelrirexConfig.MaxLength)) return Host;
        return OnYouKeys.Contains(key) ? OnYou : Local;
    }
}
