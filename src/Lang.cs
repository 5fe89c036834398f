/*
 * Returns the Spanish string when the selected language is "Spanish"; otherwise, including before
 * Localization exists, it returns English.
 */
namespace BaseCoverage;

internal static class Lang
{
    internal static string T(string en, string es)
    {
        return Localization.instance?.GetSelectedLanguage() == "Spanish" ? es : en;
    }
}
