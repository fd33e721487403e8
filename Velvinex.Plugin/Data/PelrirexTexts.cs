namespace Velvinex.Plugin.Data;

/// <summary>
/// The mod's short prompt words: Russian when the game runs in Russian, English otherwise.
/// </summary>
public static class PelrirexTexts
{
    public static string Grab => Pick("Взять", "Grab");
    public static string Release => Pick("Отпустить", "Release");
    public static string RopeName => Pick("Верёвка", "Rope");
    public static string Pull => Pick("Сматывать", "Pull");
    public static string Unwind => Pick("Травить", "Unwind");
    public static string Tie => Pick("Пристегнуть", "Tie");
    public static string Untie => Pick("Отстегнуть", "Untie");

    /// <summary>Read on every call, so a language switch shows at once.</summary>
    private static string Pick(string russian, string english) =>
        LocalizedText.CURRENT_LANGUAGE == LocalizedText.Language.Russian ? russian : english;
}
