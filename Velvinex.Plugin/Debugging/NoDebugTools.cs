/*
 * Implements IDebugTools with every method empty, so callers can invoke it without checks.
 */
using UnityEngine;

namespace Velvinex.Plugin.Debugging;

public sealed class NoDebugTools : IDebugTools
{
    public void TickInput(int actor, Transform view) { }
    public void ShowOverlay(Character local, int actor) { }
    public void Hide() { }
    public void Dispose() { }
}
