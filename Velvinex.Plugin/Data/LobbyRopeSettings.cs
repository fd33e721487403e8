using Velvinex.Core.Data;

namespace Velvinex.Plugin.Data;

/// <summary>
/// The values rope physics is actually solved with, for the session as it stands: the local config, with the
/// host's maximum length once it has arrived.
/// </summary>
public sealed class LobbyRopeSettings : IRopeSettings
{
    private readonly PelrirexConfig _local;
    /// <summary>
    /// -1 means no host value. Any value at or below zero falls back to the local one.
    /// </summary>
    private float _hostMaxLength = -1f;

    public LobbyRopeSettings(PelrirexConfig local)
    {
        _local = local;
    }

    public float MinLength => _local.MinLength;
    public float MaxLength => _hostMaxLength > 0f ? _hostMaxLength : _local.MaxLength;
    public float ReelSpeed => _local.ReelSpeed;
    public float ArmStrength => _local.ArmStrength;
    public float ReelStaminaPerMeter => _local.ReelStaminaPerMeter;
    public float Stiffness => _local.Stiffness;
    public float Damping => _local.Damping;
    public float MaxPull => _local.MaxPull;
    public float SnapDistance => _local.SnapDistance;
    public float BraceResistance => _local.BraceResistance;
    public float GroupBonus => _local.GroupBonus;
    public float ChainSupport => _local.ChainSupport;
    public float MaxStability => _local.MaxStability;
    public float TieHoldSeconds => _local.TieHoldSeconds;
    public float UntieHoldSeconds => _local.UntieHoldSeconds;

    /// <summary>
    /// A host value at or below zero leaves the local maximum in force.
    /// </summary>
    public void ApplyHostMaxLength(float maxLength) => _hostMaxLength = maxLength;

    public void ForgetHost() => _hostMaxLength = -1f;
}
