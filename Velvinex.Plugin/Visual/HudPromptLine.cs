namespace Velvinex.Plugin.Visual;

/// <summary>Text of one prompt line and the path of the key it shows.</summary>
public readonly struct HudPromptLine
{
    /// <summary>
    /// A null Text makes HudPrompt.Show hide the line. KeyPath is an Input System control path.
    /// </summary>
    public HudPromptLine(string text, string keyPath)
    {
        Text = text;
        KeyPath = keyPath;
    }

    public string Text { get; }

    public string KeyPath { get; }
}
