using Velvinex.Core.Data;

namespace Velvinex.Plugin.Data;

/// <summary>
/// What the anchor's ropes are built from: the base rope settings, except for the stiffness, damping and maximum
/// pull, which come from the anchor's own config.
/// </summary>
public sealed class AnchorRopeSettings : IRopeSettings
{
    private readonly IRopeSettings _rope;
    private readonly PelrirexConfig _config;

    public AnchorRopeSettings(IRopeSettings rope, PelrirexConfig config)
    {
        _rope = rope;
        _config = config;
    }

    /// <summary>
    /// These follow the wrapped settings on every read.
    /// </summary>
    public float MinLength => _rope.MinLength;
    public float MaxLength => _rope.MaxLength;
    public float ReelSpeed => _rope.ReelSpeed;
    public float ArmStrength => _rope.ArmStrength;
    public float ReelStaminaPerMeter => _rope.ReelStaminaPerMeter;

    /// <summary>
    /// Read from config on each access, so changes apply without rebuilding.
    /// </summary>
    public float Stiffness => _config.AnchorStiffness.Value;
    public float Damping => _config.AnchorDamping.Value;
    public float MaxPull => _config.AnchorMaxPull.Value;

    public float SnapDistance => _rope.SnapDistance;
    public float BraceResistance => _rope.BraceResistance;
    public float GroupBonus => _rope.GroupBonus;
    public float ChainSupport => _rope.ChainSupport;
    public float MaxStability => _rope.MaxStability;
    public float TieHoldSeconds => _rope.TieHoldSeconds;
    public float UntieHoldSeconds => _rope.UntieHoldSeconds;
}
