/*
 * Picks a UI language code: a saved choice wins only when it exactly matches one of three
 * supported codes, otherwise the system culture decides, with English as fallback.
 */
using System;

namespace SpareDesktopAgent
{
    internal static class LanguagePolicy
    {
        internal static string ResolvePreferredLanguage(string savedLanguage, string cultureName)
        {
            string saved = (savedLanguage ?? "").Trim();
            if (saved == "zh-Hans" || saved == "en" || saved == "fr") return saved;
            return ResolveSystemLanguage(cultureName);
        }

        internal static string ResolveSystemLanguage(string cultureName)
        {
            // The match is on the culture prefix only, case-insensitive: "fr-CA" gives "fr",
            // "ZH-TW" gives "zh-Hans", and null or "de-DE" gives "en".
            string culture = (cultureName ?? "").Trim().ToLowerInvariant();
            if (culture.StartsWith("fr")) return "fr";
            if (culture.StartsWith("zh")) return "zh-Hans";
            return "en";
        }
    }
}
