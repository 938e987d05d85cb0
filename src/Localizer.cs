/*
 * Keeps one language code, set from a saved choice and the current UI culture, and picks the
 * overlay's fixed words by it.
 */
using System.Globalization;

namespace SpareDesktopAgent
{
    /// <summary>
    /// The overlay's own fixed words, in the language that LanguagePolicy resolves.
    /// </summary>
    internal static class Localizer
    {
        static string language = "en";

        internal static void SetLanguage(string saved)
        {
            language = LanguagePolicy.ResolvePreferredLanguage(saved, CultureInfo.CurrentUICulture.Name);
        }

        internal static string Sponsored => Pick("赞助", "Sponsored", "Sponsorisé");

        internal static string Close => Pick("关闭", "Close", "Fermer");

        internal static string Caption(string platform)
        {
            return string.Format(Pick("{0} 正在思考…", "{0} is thinking…", "{0} réfléchit…"), platform);
        }

        static string Pick(string zhHans, string en, string fr)
        {
            // Only an exact "zh-Hans" or "fr" chooses those words; every other code, including the
            // default "en", gives English.
            return language == "zh-Hans" ? zhHans : language == "fr" ? fr : en;
        }
    }
}
