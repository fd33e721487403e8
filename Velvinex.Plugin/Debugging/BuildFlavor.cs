namespace Velvinex.Plugin.Debugging;

/// <summary>What this build was compiled with: DEBUG builds carry the debug tools.</summary>
public static class BuildFlavor
{
#if DEBUG
    public static bool HasDebugTools => true;
#else
    public static bool HasDebugTools => false;
#endif
}
