/*
 * Turns the raw argument array into a CliOptions record in one left-to-right pass. Flags simply
 * set booleans, while --config and --log-level take the next argument as their value through
 * TryTakeValue. The first problem stops the pass and comes back through errorMessage, together
 * with the options gathered so far.
 */
using SPING.Core.Logging;

namespace SPING.Core.Cli
{
    /// <summary>Application CLI の引数パース結果。
    /// 既知オプション: --config PATH / --log-level LEVEL / --diagnose / --mute / --help / --version。
    /// CliParser を別クラスに分けて最小化してテスタビリティを確保する。</summary>
    public sealed class CliOptions
    {
        public string? ConfigPath { get; set; }
        /// <summary>
        /// Null means the option was not given, which is distinct from an explicit level.
        /// </summary>
        public LogLevel? LogLevel { get; set; }
        public bool Diagnose { get; set; }
        public bool Mute { get; set; }
        public bool ShowHelp { get; set; }
        public bool ShowVersion { get; set; }
    }

    public static class CliParser
    {
        /// <summary>未知オプションや不正値は errorMessage に格納して戻る (null なら成功)。
        /// 既知の --config/--log-level は値付き。残りはフラグのみ。</summary>
        public static CliOptions Parse(string?[] args, out string? errorMessage)
        {
            errorMessage = null;
            var opts = new CliOptions();
            // A null array is accepted and gives all defaults with no error.
            if (args == null) return opts;
            for (int i = 0; i < args.Length; i++)
            {
                var a = args[i];
                // Null or empty arguments are skipped, not reported as unknown.
                if (string.IsNullOrEmpty(a)) continue;
                // Matching is exact and case-sensitive, so "--Help" falls to the default branch; a
                // repeated option overwrites the earlier value.
                switch (a)
                {
                    case "--help":
                    case "-h":
                        opts.ShowHelp = true;
                        break;
                    case "--version":
                        opts.ShowVersion = true;
                        break;
                    case "--diagnose":
                        opts.Diagnose = true;
                        break;
                    case "--mute":
                        opts.Mute = true;
                        break;
                    case "--config":
                        // The value is whatever argument comes next, even one that starts with
                        // "--".
                        if (!TryTakeValue(args, ref i, a, out var v1, out errorMessage)) return opts;
                        opts.ConfigPath = v1;
                        break;
                    case "--log-level":
                        if (!TryTakeValue(args, ref i, a, out var v2, out errorMessage)) return opts;
                        // Example: "--log-level", " WARN " is trimmed and lowered to "warn",
                        // giving Warn.
                        if (!TryParseLogLevel(v2, out var lvl))
                        {
                            errorMessage = "Invalid value for --log-level: '" + v2 + "' (expected one of: trace, debug, info, warn, error)";
                            return opts;
                        }
                        opts.LogLevel = lvl;
                        break;
                    default:
                        // Parsing stops at the first unknown argument, and later arguments are not
                        // examined.
                        errorMessage = "Unknown option: " + a;
                        return opts;
                }
            }
            return opts;
        }

        private static bool TryTakeValue(string?[] args, ref int i, string opt, out string? value, out string? errorMessage)
        {
            // The option is the last argument, so there is nothing left to take as its value.
            if (i + 1 >= args.Length)
            {
                value = null;
                errorMessage = "Missing value for " + opt;
                return false;
            }
            // Advancing the caller's index makes the outer loop skip the consumed value.
            i += 1;
            value = args[i];
            errorMessage = null;
            return true;
        }

        private static bool TryParseLogLevel(string? s, out LogLevel level)
        {
            // The out value has to be assigned even on failure, so Info is a placeholder that
            // callers ignore when false is returned.
            level = Logging.LogLevel.Info;
            if (string.IsNullOrEmpty(s)) return false;
            switch (s!.Trim().ToLowerInvariant())
            {
                case "trace": level = Logging.LogLevel.Trace; return true;
                case "debug": level = Logging.LogLevel.Debug; return true;
                case "info":  level = Logging.LogLevel.Info;  return true;
                case "warn":  level = Logging.LogLevel.Warn;  return true;
                case "error": level = Logging.LogLevel.Error; return true;
                default: return false;
            }
        }
    }
}
