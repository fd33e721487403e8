/*
 * Builds one settings object from the plugin's config file. The constructor binds every setting
 * once, each with a default and a Russian description, and the class never writes a value
 * afterwards. Section names come from the constants and key names come from nameof of each
 * property, so the file's layout mirrors this class. Rope, force, stability and segment values sit
 * in private entries and reach callers as plain float, int and enum properties. The keys and the
 * anchor, aim, recovery, assist and visual values are handed out as the entries themselves.
 */
using BepInEx.Configuration;
using Velvinex.Core.Data;

namespace Velvinex.Plugin.Data;

/// <summary>
/// Every setting of the mod, bound in the plugin's config file. Keys are Input System control paths, and a blank one
/// turns its key off. The rope physics values are read as plain numbers; the rest are handed on as entries, so their
/// readers follow changes made in the file or the config window.
/// </summary>
public sealed class PelrirexConfig : ISegmentSettings
{
    /// <summary>
    /// Each constant becomes a bracketed heading in the file; renaming one moves its settings under
    /// the new heading, and values saved under the old heading are then not read into them.
    /// </summary>
    private const string KeysSection = "Keys";
    private const string RopeSection = "Rope";
    private const string ForcesSection = "Forces";
    private const string StabilitySection = "Stability";
    private const string AnchorSection = "Anchor";
    private const string AimSection = "Aim";
    private const string RecoverySection = "Recovery";
    private const string AssistSection = "Assist";
    private const string VisualSection = "Visual";
    private const string SegmentsSection = "Segments";

    /// <summary>
    /// Entries behind the plain properties below. Each property reads Value on every call, so a
    /// change to the entry shows on the next read, but readers of these properties cannot subscribe
    /// to SettingChanged as holders of the public entries can.
    /// </summary>
    private readonly ConfigEntry<float> _minLength;
    private readonly ConfigEntry<float> _reelSpeed;
    private readonly ConfigEntry<float> _armStrength;
    private readonly ConfigEntry<float> _reelStaminaPerMeter;
    private readonly ConfigEntry<float> _tieHoldSeconds;
    private readonly ConfigEntry<float> _untieHoldSeconds;
    private readonly ConfigEntry<float> _stiffness;
    private readonly ConfigEntry<float> _damping;
    private readonly ConfigEntry<float> _maxPull;
    private readonly ConfigEntry<float> _snapDistance;
    private readonly ConfigEntry<float> _braceResistance;
    private readonly ConfigEntry<float> _groupBonus;
    private readonly ConfigEntry<float> _chainSupport;
    private readonly ConfigEntry<float> _maxStability;
    private readonly ConfigEntry<SegmentMode> _segmentMode;
    private readonly ConfigEntry<float> _segmentLength;
    private readonly ConfigEntry<int> _fixedSegments;
    private readonly ConfigEntry<int> _segmentBudget;
    private readonly ConfigEntry<int> _autoMaxSegments;

    /// <summary>
    /// Bind returns the value already stored in the file under that section and key, and uses the
    /// default given here only when none is stored, so changing a default here leaves existing
    /// files as they are.
    /// </summary>
    public PelrirexConfig(ConfigFile file)
    {
        File = file;

        // Key names come from nameof, so renaming a property renames its key in the file and
        // leaves any value saved under the old name unused.
        LinkKey = file.Bind(KeysSection, nameof(LinkKey), "<Keyboard>/g",
            "Удерживай, наведясь на напарника (или манекен), чтобы пристегнуться или отстегнуться.");
        AnchorKey = file.Bind(KeysSection, nameof(AnchorKey), "<Keyboard>/h",
            "Удерживай, чтобы нацелить крюк, отпусти, чтобы вбить; нажми снова, чтобы снять.");
        PullKey = file.Bind(KeysSection, nameof(PullKey), "<Keyboard>/r", "Удерживай, чтобы сматывать верёвку в руках.");
        UnwindKey = file.Bind(KeysSection, nameof(UnwindKey), "<Keyboard>/f", "Удерживай, чтобы травить верёвку в руках.");
        ConfigEditorKey = file.Bind(KeysSection, nameof(ConfigEditorKey), "<Keyboard>/f7", "Открывает и закрывает окно настроек.");
        TestDummyKey = file.Bind(KeysSection, nameof(TestDummyKey), "<Keyboard>/f9",
            "Ставит и убирает манекен для проверки (только в отладочной сборке).");

        // Going by the metre and metre-per-second units in the descriptions, reeling at full speed
        // from the default longest rope to the shortest takes (20 − 2) / 2 = 9 seconds.
        _minLength = file.Bind(RopeSection, nameof(MinLength), 2f, "Самая короткая верёвка, м.");
        // The one rope value bound to a public entry instead of a private field, so code outside
        // can reach the entry itself and not only the float behind MaxLength.
        MaxLengthEntry = file.Bind(RopeSection, nameof(MaxLength), 20f,
            "Самая длинная верёвка, м. В комнате действует значение хоста.");
        _reelSpeed = file.Bind(RopeSection, nameof(ReelSpeed), 2f, "Скорость сматывания и травления, м/с.");
        _armStrength = file.Bind(RopeSection, nameof(ArmStrength), 40f,
            "Нагрузка, против которой руки ещё сматывают: чем ближе к ней, тем медленнее.");
        // Going by the description, reeling 10 m against full load costs 10 × 0.05 = 0.5 stamina;
        // ArmStrength above defaults to the same 40 as MaxPull.
        _reelStaminaPerMeter = file.Bind(RopeSection, nameof(ReelStaminaPerMeter), 0.05f,
            "Выносливость за метр, смотанный против полной нагрузки.");
        // Both hold times belong to LinkKey, which ties and unties with the same key, and untying
        // is the longer hold by default (1.5 s against 1 s).
        _tieHoldSeconds = file.Bind(RopeSection, nameof(TieHoldSeconds), 1f, "Сколько держать клавишу, чтобы пристегнуться, с.");
        _untieHoldSeconds = file.Bind(RopeSection, nameof(UntieHoldSeconds), 1.5f, "Сколько держать клавишу, чтобы отстегнуться, с.");

        // Going by the descriptions, pull grows by Stiffness per metre of stretch and by Damping
        // per m/s of separating speed, up to MaxPull. With the defaults 100 and 40 and the ends
        // not moving apart, the cap is reached at 0.4 m of stretch.
        _stiffness = file.Bind(ForcesSection, nameof(Stiffness), 100f, "Жёсткость: тяга на метр натяжения.");
        _damping = file.Bind(ForcesSection, nameof(Damping), 10f, "Гашение: тяга на м/с движения от напарника.");
        _maxPull = file.Bind(ForcesSection, nameof(MaxPull), 40f, "Предел тяги одной верёвки.");
        _snapDistance = file.Bind(ForcesSection, nameof(SnapDistance), 30f,
            "Дальше этого расстояния, м, верёвка рвётся, а крюк снимается.");
        KnockdownSpeed = file.Bind(ForcesSection, nameof(KnockdownSpeed), 6f,
            "Рывок верёвки, м/с, с которого она сбивает с ног.");
        KnockdownSeconds = file.Bind(ForcesSection, nameof(KnockdownSeconds), 1.5f, "Сколько лежать после рывка, с.");
        EnableKnockdown = file.Bind(ForcesSection, nameof(EnableKnockdown), true, "Резкий рывок верёвки сбивает с ног.");

        // All four are fractions of the pull, and the defaults keep MaxStability 0.75 above the
        // 0.5 a single bracer cancels, leaving room for GroupBonus and ChainSupport on top.
        _braceResistance = file.Bind(StabilitySection, nameof(BraceResistance), 0.5f,
            "Доля тяги, которую гасит тот, кто стоит упором.");
        _groupBonus = file.Bind(StabilitySection, nameof(GroupBonus), 0.2f,
            "Насколько каждый другой упирающийся в связке уменьшает остаток тяги.");
        _chainSupport = file.Bind(StabilitySection, nameof(ChainSupport), 0.5f,
            "Насколько упор напарника, держащего верёвку, добавляется к твоему.");
        _maxStability = file.Bind(StabilitySection, nameof(MaxStability), 0.75f, "Наибольшая доля тяги, которую гасит упор.");

        // Anchor ropes have their own force values, each above its rope-between-players default
        // (120, 12 and 60 against Stiffness 100, Damping 10 and MaxPull 40), and HookLength 10 m
        // is half the default MaxLength.
        AnchorStiffness = file.Bind(AnchorSection, nameof(AnchorStiffness), 120f, "Жёсткость верёвки к крюку.");
        AnchorDamping = file.Bind(AnchorSection, nameof(AnchorDamping), 12f, "Гашение верёвки к крюку.");
        AnchorMaxPull = file.Bind(AnchorSection, nameof(AnchorMaxPull), 60f, "Предел тяги верёвки к крюку.");
        HookLength = file.Bind(AnchorSection, nameof(HookLength), 10f, "Самая длинная верёвка к своему крюку, м.");
        HookRetractSpeed = file.Bind(AnchorSection, nameof(HookRetractSpeed), 2f,
            "Скорость, с которой верёвка к крюку выбирается, пока длина заперта (в падении), м/с.");

        LinkAimAngle = file.Bind(AimSection, nameof(LinkAimAngle), 15f,
            "Наибольший угол, град., между взглядом и напарником, которого можно пристегнуть.");
        RopeAimReach = file.Bind(AimSection, nameof(RopeAimReach), 4f, "Как далеко можно взять верёвку, м.");
        RopeAimTolerance = file.Bind(AimSection, nameof(RopeAimTolerance), 0.25f,
            "Насколько можно промахнуться мимо верёвки, м.");

        // Zero here means never rather than at once; any positive value is a wait in seconds.
        HangRecoverySeconds = file.Bind(RecoverySection, nameof(HangRecoverySeconds), 4f,
            "Через сколько секунд вису на натянутой верёвке ты встаёшь; 0 — никогда.");
        RecoverWhenHeld = file.Bind(RecoverySection, nameof(RecoverWhenHeld), true,
            "Встаёшь сразу, если верёвку держит напарник.");
        HangAirTimeCap = file.Bind(RecoverySection, nameof(HangAirTimeCap), 0.5f,
            "Пока верёвка держит тебя в воздухе, время полёта не растёт выше этого, с.");
        SupportLoadThreshold = file.Bind(RecoverySection, nameof(SupportLoadThreshold), 5f,
            "Тяга вверх, с которой верёвка держит тебя в воздухе.");
        FreeWhenPulled = file.Bind(RecoverySection, nameof(FreeWhenPulled), true,
            "Тяга напарника вытаскивает из застревания и ослабляет удар током и кровотечение.");
        AutoHandUp = file.Bind(RecoverySection, nameof(AutoHandUp), true,
            "Беспомощному напарнику, которого ты сматываешь, подаёшь руку сам.");

        // For LedgePush, MantleStep and MantlePush, 0 turns the assist off, so the weakest setting
        // that still acts is a small positive number.
        LedgePush = file.Bind(AssistSection, nameof(LedgePush), 5f, "Толчок от стены, когда верёвка тянет в неё; 0 — выкл.");
        MantleStep = file.Bind(AssistSection, nameof(MantleStep), 0.6f,
            "Как далеко за краем искать опору, чтобы на него выбраться, м; 0 — выкл.");
        MantlePush = file.Bind(AssistSection, nameof(MantlePush), 15f, "Толчок, которым верёвка выводит на край; 0 — выкл.");
        BelaySlideCap = file.Bind(AssistSection, nameof(BelaySlideCap), 0.5f,
            "Пока верёвку держат, без выносливости на стене ты не сползаешь дольше этого, с.");

        StableCamera = file.Bind(VisualSection, nameof(StableCamera), true,
            "Камера спокойна, пока ты пристёгнут, и отстаёт, пока висишь.");
        // RopeColor and SoundVolume are described as 0..1, but they are bound with a plain text
        // description only, so no range is enforced and the file may hold values outside it.
        RopeColor = file.Bind(VisualSection, nameof(RopeColor), 0.5f, "Сила окраски верёвки в цвет связки, 0..1; 0 — выкл.");
        Thickness = file.Bind(VisualSection, nameof(Thickness), 0.03f, "Толщина верёвки, м.");
        UseVanillaRopeMaterial = file.Bind(VisualSection, nameof(UseVanillaRopeMaterial), true,
            "Верёвка из материала игровой верёвки.");
        SoundVolume = file.Bind(VisualSection, nameof(SoundVolume), 0.5f, "Громкость щелчков карабина, 0..1.");
        ShowDebugOverlay = file.Bind(VisualSection, nameof(ShowDebugOverlay), false,
            "Показывает отчёт о верёвках (только в отладочной сборке).");

        // Stored by the enum member's name, so the file holds Auto or Fixed.
        _segmentMode = file.Bind(SegmentsSection, nameof(SegmentMode), SegmentMode.Auto,
            "Auto — делить общий запас звеньев между верёвками, Fixed — одинаковый предел для каждой.");
        // At the default 0.5 m per link, the Fixed limit of 24 links spans 12 m and the Auto limit
        // of 48 spans 24 m, against a 20 m default MaxLength. The Auto budget of 200 covers four
        // ropes at that limit (4 × 48 = 192).
        _segmentLength = file.Bind(SegmentsSection, nameof(SegmentLength), 0.5f, "Длина одного звена, м.");
        // FixedSegments, SegmentBudget and AutoMaxSegments are int entries, so a value with a
        // fractional part in the file does not parse for them.
        _fixedSegments = file.Bind(SegmentsSection, nameof(FixedSegments), 24, "Предел звеньев верёвки в режиме Fixed.");
        _segmentBudget = file.Bind(SegmentsSection, nameof(SegmentBudget), 200, "Общий запас звеньев в режиме Auto.");
        _autoMaxSegments = file.Bind(SegmentsSection, nameof(AutoMaxSegments), 48, "Предел звеньев верёвки в режиме Auto.");
    }

    public ConfigFile File { get; }

    public ConfigEntry<string> LinkKey { get; }
    public ConfigEntry<string> AnchorKey { get; }
    public ConfigEntry<string> PullKey { get; }
    public ConfigEntry<string> UnwindKey { get; }
    public ConfigEntry<string> ConfigEditorKey { get; }
    public ConfigEntry<string> TestDummyKey { get; }

    public float MinLength => _minLength.Value;
    /// <summary>The local maximum; in a room the host's value takes its place, see LobbyRopeSettings.</summary>
    public float MaxLength => MaxLengthEntry.Value;
    public ConfigEntry<float> MaxLengthEntry { get; }
    public float ReelSpeed => _reelSpeed.Value;
    public float ArmStrength => _armStrength.Value;
    public float ReelStaminaPerMeter => _reelStaminaPerMeter.Value;
    public float TieHoldSeconds => _tieHoldSeconds.Value;
    public float UntieHoldSeconds => _untieHoldSeconds.Value;

    public float Stiffness => _stiffness.Value;
    public float Damping => _damping.Value;
    public float MaxPull => _maxPull.Value;
    public float SnapDistance => _snapDistance.Value;
    public ConfigEntry<float> KnockdownSpeed { get; }
    public ConfigEntry<float> KnockdownSeconds { get; }
    public ConfigEntry<bool> EnableKnockdown { get; }

    public float BraceResistance => _braceResistance.Value;
    public float GroupBonus => _groupBonus.Value;
    public float ChainSupport => _chainSupport.Value;
    public float MaxStability => _maxStability.Value;

    public ConfigEntry<float> AnchorStiffness { get; }
    public ConfigEntry<float> AnchorDamping { get; }
    public ConfigEntry<float> AnchorMaxPull { get; }
    public ConfigEntry<float> HookLength { get; }
    public ConfigEntry<float> HookRetractSpeed { get; }

    public ConfigEntry<float> LinkAimAngle { get; }
    public ConfigEntry<float> RopeAimReach { get; }
    public ConfigEntry<float> RopeAimTolerance { get; }

    public ConfigEntry<float> HangRecoverySeconds { get; }
    public ConfigEntry<bool> RecoverWhenHeld { get; }
    public ConfigEntry<float> HangAirTimeCap { get; }
    public ConfigEntry<float> SupportLoadThreshold { get; }
    public ConfigEntry<bool> FreeWhenPulled { get; }
    public ConfigEntry<bool> AutoHandUp { get; }

    public ConfigEntry<float> LedgePush { get; }
    public ConfigEntry<float> MantleStep { get; }
    public ConfigEntry<float> MantlePush { get; }
    public ConfigEntry<float> BelaySlideCap { get; }

    public ConfigEntry<bool> StableCamera { get; }
    public ConfigEntry<float> RopeColor { get; }
    public ConfigEntry<float> Thickness { get; }
    public ConfigEntry<bool> UseVanillaRopeMaterial { get; }
    public ConfigEntry<float> SoundVolume { get; }
    public ConfigEntry<bool> ShowDebugOverlay { get; }

    /// <summary>
    /// The property shares its name with the SegmentMode type; C# still resolves SegmentMode.Auto
    /// in the constructor to the enum member, so the default there binds as written.
    /// </summary>
    public SegmentMode SegmentMode => _segmentMode.Value;
    public float SegmentLength => _segmentLength.Value;
    public int FixedSegments => _fixedSegments.Value;
    public int SegmentBudget => _segmentBudget.Value;
    public int AutoMaxSegments => _autoMaxSegments.Value;
}
