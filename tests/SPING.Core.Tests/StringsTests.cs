/*
 * Checks that every public string in the Strings resources has neutral and Japanese text and that
 * formatted strings keep the same placeholders in both, restoring Strings.Culture afterwards.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using SPING.Core.Resources;
using Xunit;

namespace SPING.Core.Tests
{
    public class StringsTests
    {
        [Fact]
        public void EveryKeyHasNeutralAndJapaneseTextWithTheSamePlaceholders()
        {
            var saved = Strings.Culture;
            try
            {
                var neutral = ReadAll(CultureInfo.InvariantCulture);
                var japanese = ReadAll(new CultureInfo("ja-JP"));
                foreach (var key in neutral.Keys)
                {
                    Assert.False(string.IsNullOrEmpty(neutral[key]), key);
                    Assert.False(string.IsNullOrEmpty(japanese[key]), key);
                    // Only keys ending in "Fmt" are format strings, so only those are compared by
                    // placeholder.
                    if (key.EndsWith("Fmt"))
                        Assert.Equal(Placeholders(neutral[key]), Placeholders(japanese[key]));
                }
                // Confirms the Japanese lookup really differs from the neutral one rather than
                // falling back to it.
                Assert.NotEqual(neutral["Cli_Help_Title"], japanese["Cli_Help_Title"]);
            }
            finally
            {
                Strings.Culture = saved;
            }
        }

        private static Dictionary<string, string> ReadAll(CultureInfo culture)
        {
            Strings.Culture = culture;
            // Reflects over every public static string property, reading each with the culture
            // just set.
            return typeof(Strings).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(string))
                .ToDictionary(p => p.Name, p => (string)p.GetValue(null));
        }

        /// <summary>
        /// Duplicates are removed and the rest sorted, so order and repetition don't matter: "{1}
        /// of {0}, {0}" gives {0}, {1}.
        /// </summary>
        private static string[] Placeholders(string text) =>
            Regex.Matches(text, @"\{\d+\}").Cast<Match>().Select(m => m.Value).Distinct().OrderBy(v => v).ToArray();
    }
}
