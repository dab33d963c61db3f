/*
 * Maps a language setting to a UI culture, applies it to the calling thread and as the default for
 * threads created later, and keeps the normalized setting for readers on other threads. Apply is
 * the only writer; CurrentLanguage returns "auto" until the first Apply and afterwards one of
 * "auto", "ja" or "en".
 */
using System;
using System.Globalization;
using System.Threading;
using SPING.Core.Logging;

namespace SPING.Core.I18n
{
    public static class LanguageManager
    {
        private const string AutoCulture = "";
        // Read before the first Apply changes the thread's UI culture.
        private static readonly CultureInfo SystemUICulture = CultureInfo.CurrentUICulture;

        private static readonly object _lock = new object();
        private static string _currentLanguage = "auto";

        public static string CurrentLanguage
        {
            get
            {
                // The lock pairs with the write in Apply, so readers on other threads see the
                // value Apply stored.
                lock (_lock) { return _currentLanguage; }
            }
        }

        public static void Apply(string languageSetting, ILogger logger)
        {
            // Null is read as "auto". Trimming and lowercasing make " JA " select ja-JP, and
            // whitespace-only input reaches the empty case and becomes "auto".
            string normalized = (languageSetting ?? "auto").Trim().ToLowerInvariant();

            CultureInfo culture;
            string resolvedCulture;
            bool fallback = false;

            switch (normalized)
            {
                case "ja":
                    culture = new CultureInfo("ja-JP");
                    resolvedCulture = "ja-JP";
                    break;
                case "en":
                    culture = new CultureInfo("en-US");
                    resolvedCulture = "en-US";
                    break;
                case "auto":
                case "":
                    // The UI culture the process started with, not the thread's, which an earlier
                    // Apply may have forced to ja-JP or en-US.
                    culture = SystemUICulture;
                    resolvedCulture = culture.Name;
                    normalized = "auto";
                    break;
                // Any other value, such as "fr", resolves like "auto" to the UI culture the process
                // started with, but is flagged so a warning can be logged.
                default:
                    fallback = true;
                    culture = SystemUICulture;
                    resolvedCulture = culture.Name;
                    normalized = "auto";
                    break;
            }

            Thread.CurrentThread.CurrentUICulture = culture;
            // Setting only the thread would leave threads created later on the process default;
            // DefaultThreadCurrentUICulture covers them.
            CultureInfo.DefaultThreadCurrentUICulture = culture;

            lock (_lock)
            {
                _currentLanguage = normalized;
            }

            if (fallback && logger != null)
            {
                logger.Warn("i18n.language.fallback", "i18n", null,
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "requested", languageSetting },
                        { "fallback", "auto" }
                    }, null);
            }

            if (logger != null)
            {
                logger.Info("i18n.language.applied", "i18n", null,
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "requested", languageSetting },
                        { "resolved_culture", resolvedCulture }
                    });
            }
        }
    }
}
