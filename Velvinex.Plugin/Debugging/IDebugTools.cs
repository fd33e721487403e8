using UnityEngine;

namespace Velvinex.Plugin.Debugging;

/// <summary>
/// The debug tools as the driver calls them every frame: DebugTools in builds that have them, NoDebugTools otherwise.
/// </summary>
public interface IDebugTools
{
    void TickInput(int actor, Transform view);
    void ShowOverlay(Character local, int actor);
    void Hide();
    void Dispose();
}
