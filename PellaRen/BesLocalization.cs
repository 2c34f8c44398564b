/*
 * Resolves the plug-in's $tokens against the tables JsonLoader fills. Each lookup builds a fresh
 * copy of the English table with the selected language laid over it, strips the leading $ and
 * returns the value found. Format fills that text with invariant-culture arguments. English reads
 * the English table alone, without any overlay.
 */
using System.Globalization;

namespace PellaRen
{
    /// <summary>
    /// The translation tables JsonLoader reads, one per language (the file name), and English as
    /// the base every other language is laid over.
    /// </summary>
    internal static class BrivovelTranslator
    {
        /// <summary>
        /// Language names match in any letter case, while the token keys inside each table are
        /// compared ordinally.
        /// </summary>
        internal static readonly Dictionary<string, Dictionary<string, string>> translations =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        internal static Dictionary<string, string> getLanguage(string language)
        {
            Dictionary<string, string> table;
            return language != null && translations.TryGetValue(language, out table) ? table : null;
        }

        internal static Dictionary<string, string> GetMergedLanguage(string language)
        {
            Dictionary<string, string> english = getLanguage("English");
            // Without an English table no merged table exists, so Text returns tokens unchanged
            // even when the selected language was loaded.
            if (english == null) return null;
            Dictionary<string, string> merged = new Dictionary<string, string>(english, StringComparer.Ordinal);
            Dictionary<string, string> overlay = getLanguage(language);
            if (overlay != null && !ReferenceEquals(overlay, english))
                foreach (KeyValuePair<string, string> entry in overlay) merged[entry.Key] = entry.Value;
            return merged;
        }
    }

    /// <summary>
    /// Looks up the plug-in's own $tokens in the selected language, falling back to English and
    /// then to the token itself.
    /// </summary>
    internal static class BesLocalization
    {
        internal static string Text(string token)
        {
            if (string.IsNullOrEmpty(token)) return token ?? string.Empty;
            // With no Localization instance yet, English is used.
            string language = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English";
            Dictionary<string, string> table = BrivovelTranslator.GetMergedLanguage(language);
            string value;
            // An empty value counts as missing: if tag_x maps to an empty string, $tag_x itself
            // comes back.
            return table != null && table.TryGetValue(token.TrimStart('$'), out value) && !string.IsNullOrEmpty(value) ? value : token;
        }

        internal static string Format(string token, params object[] args)
        {
            string format = Text(token);
            // A null argument array becomes empty. A malformed format, or one with more
            // placeholders than arguments, returns the unformatted text.
            try { return string.Format(CultureInfo.InvariantCulture, format, args ?? new object[0]); }
            catch (FormatException) { return format; }
        }

        internal static string English(string token, string fallback)
        {
            Dictionary<string, string> english = BrivovelTranslator.getLanguage("English");
            string value;
            return english != null && token != null && english.TryGetValue(token.TrimStart('$'), out value) && !string.IsNullOrEmpty(value) ? value : fallback;
        }
    }
}
