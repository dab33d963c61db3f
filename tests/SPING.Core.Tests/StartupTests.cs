/*
 * Tests command-line parsing, UI language selection, the registry auto-start entry and the
 * application-data paths. The language test saves and restores both the current and the default
 * thread UI culture because they are process-wide. The auto-start test works under a fresh random
 * registry key and deletes the whole test tree afterwards. The paths test relies on the
 * XDG_CONFIG_HOME temp directory set by TestSetup's module initializer.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using SPING.Core.Cli;
using SPING.Core.I18n;
using SPING.Core.Logging;
using SPING.Core.Paths;
using SPING.Core.Resources;
using SPING.Core.Startup;
using Xunit;

namespace SPING.Core.Tests
{
    public class StartupTests
    {
        [Fact]
        public void ParserReportsUnknownOptionsMissingValuesAndBadLevels()
        {
            // " WARN " is trimmed and matched regardless of case; "--config" takes the next token
            // as its value even though it looks like an option, so Diagnose stays false.
            var opts = CliParser.Parse(new[] { "--mute", "--log-level", " WARN ", "--config", "--diagnose" }, out var error);
            Assert.Null(error);
            Assert.Equal((true, LogLevel.Warn, "--diagnose", false), (opts.Mute, opts.LogLevel.Value, opts.ConfigPath, opts.Diagnose));

            // Option names are case-sensitive: "--Help" is unknown.
            CliParser.Parse(new[] { "--Help" }, out error);
            Assert.Equal("Unknown option: --Help", error);
            CliParser.Parse(new[] { "--log-level" }, out error);
            Assert.Equal("Missing value for --log-level", error);
            CliParser.Parse(new[] { "--log-level", "verbose" }, out error);
            Assert.StartsWith("Invalid value for --log-level: 'verbose'", error);
        }

        [Fact]
        public void LanguageSettingChoosesTheUiCultureAndTheTexts()
        {
            var (logger, live) = TestSetup.NewLogger();
            var saved = (CultureInfo.CurrentUICulture, CultureInfo.DefaultThreadCurrentUICulture);
            try
            {
                CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
                // " JA " is trimmed and matched regardless of case; it must also set the default
                // thread culture, since a new thread reports ja-JP.
                LanguageManager.Apply(" JA ", logger);
                Assert.Equal(("ja-JP", "ja"), (CultureInfo.CurrentUICulture.Name, LanguageManager.CurrentLanguage));
                Assert.Equal("ja-JP", new Thread(() => { }).CurrentUICulture.Name);
                var japanese = Strings.Cli_Help_Title;

                LanguageManager.Apply("en", logger);
                Assert.Equal("en-US", CultureInfo.CurrentUICulture.Name);
                Assert.NotEqual(japanese, Strings.Cli_Help_Title);

                // Back to the culture the first Apply found, not the last one forced.
                LanguageManager.Apply("fr", logger);
                // Unsupported "fr" falls back to the invariant culture present at the first Apply,
                // reports "auto" and logs a fallback event.
                Assert.Equal(("", "auto"), (CultureInfo.CurrentUICulture.Name, LanguageManager.CurrentLanguage));
                Assert.True(live.HasEvent("i18n.language.fallback"));
            }
            finally
            {
                CultureInfo.CurrentUICulture = saved.Item1;
                CultureInfo.DefaultThreadCurrentUICulture = saved.Item2;
            }
        }

        [Fact]
        public void AutoStartEntryIsEnabledSyncedAndDisabledInTheRegistry()
        {
            // A unique key per run keeps the test from touching any real auto-start entry.
            var keyPath = @"Software\SPING.Tests\" + Guid.NewGuid().ToString("N");
            var manager = new AutoStartManager(keyPath: keyPath);
            try
            {
                // Syncing returns null when nothing is registered, and also when the registered
                // path already matches.
                Assert.Null(manager.SyncPathIfRegistered("/opt/sping/SPING.exe"));
                Assert.False(manager.IsRegistered());

                manager.Enable("/opt/sping/SPING.exe");
                // The stored value is the path in double quotes.
                Assert.Equal("\"/opt/sping/SPING.exe\"", manager.GetRegisteredValue());
                // Comparison ignores case and surrounding spaces.
                Assert.True(manager.IsEnabledFor(" /OPT/sping/SPING.exe"));
                Assert.Null(manager.SyncPathIfRegistered("/opt/sping/SPING.exe"));

                // A different path rewrites the entry and returns the old and new quoted values.
                var moved = manager.SyncPathIfRegistered("/usr/local/sping/SPING.exe");
                Assert.Equal(("\"/opt/sping/SPING.exe\"", "\"/usr/local/sping/SPING.exe\""), (moved.Item1, moved.Item2));
                Assert.True(manager.IsEnabledFor("/usr/local/sping/SPING.exe"));

                manager.Disable();
                // A second Disable with nothing registered must not throw.
                manager.Disable();
                Assert.False(manager.IsRegistered());
            }
            finally
            {
                // false means a missing tree is not an error.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\SPING.Tests", false);
            }
        }

        [Fact]
        public void PathsLieUnderTheApplicationDataFolder()
        {
            SpingPaths.EnsureAllDirectoriesExist();
            // XDG_CONFIG_HOME is the temporary directory set when the test module is initialized.
            var root = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), "SPING");
            Assert.Equal(root, SpingPaths.AppDataRoot);
            Assert.True(Directory.Exists(Path.Combine(root, "history")));
            Assert.Equal(Path.Combine(root, "logs", "app.json.log"), SpingPaths.CurrentLogPath);
            Assert.Equal(SpingPaths.CurrentLogPath, SpingPaths.LogPathFor("app"));
        }
    }
}
