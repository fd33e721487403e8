/*
 * Implements IDebugTools by forwarding each call. Input ticks go to the test dummy input.
 * ShowOverlay builds a fresh report on every call while the config flag is on, and hides the
 * overlay otherwise.
 */
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Input;
using Velvinex.Plugin.Visual;
using UnityEngine;

namespace Velvinex.Plugin.Debugging;

public sealed class DebugTools : IDebugTools
{
    private readonly PelrirexConfig _config;
    private readonly RopeDebugReport _report;
    private readonly RopeDebugOverlay _overlay;
    private readonly KeyBinding _dummyKey;
    private readonly TestDummyInput _dummyInput;

    public DebugTools(PelrirexConfig config, RopeDebugReport report, RopeDebugOverlay overlay,
                      KeyBinding dummyKey, TestDummyInput dummyInput)
    {
        _config = config;
        _report = report;
        _overlay = overlay;
        _dummyKey = dummyKey;
        _dummyInput = dummyInput;
    }

    public void TickInput(int actor, Transform view) => _dummyInput.Tick(actor, view);

    public void ShowOverlay(Character local, int actor)
    {
        if (_config.ShowDebugOverlay.Value) _overlay.Show(_report.Build(local, actor));
        else _overlay.Hide();
    }

    public void Hide() => _overlay.Hide();

    /// <summary>
    /// Disposing releases only the dummy key binding. The overlay and report are not disposed here.
    /// </summary>
    public void Dispose() => _dummyKey.Dispose();
}
