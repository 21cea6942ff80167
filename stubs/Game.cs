// Stand-in for the game's own types that the plug-in uses (localisation). Plain data holders
// with the behaviour the plug-in relies on.
using System;

public class LocalizedText
{
    public enum Language { English, French, Italian, German, SpanishSpain, SpanishLatam, BRPortuguese, Russian, Ukrainian, SimplifiedChinese, TraditionalChinese, Japanese, Korean, Polish, Turkish }

    private static Language _current = Language.English;
    public static Action OnLangugageChanged;

    /// <summary>Setting the language tells every listener, as the game's language menu does.</summary>
    public static Language CURRENT_LANGUAGE
    {
        get => _current;
        set { _current = value; OnLangugageChanged?.Invoke(); }
    }
}
