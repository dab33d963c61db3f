/*
 * Checks a settings object and gathers every problem into one ValidationResult instead of stopping
 * at the first; errors make IsValid false and warnings do not. Validate first migrates the config
 * in place, then checks the global section with its logging options, then each profile and, within
 * each profile, its targets and their protocol-specific fields. A null global section is accepted
 * with a warning, and the target checks then compare against the built-in 5000 ms interval and
 * 2000 ms timeout.
 */
using System;
using System.Collections.Generic;
using SPING.Core.Logging;

namespace SPING.Core.Config
{
    /// <summary>
    /// Collects messages in the order the checks run. IsValid depends only on Errors, so a result
    /// with only warnings still counts as valid.
    /// </summary>
    public sealed class ValidationResult
    {
        public IList<string> Errors { get; }
        public IList<string> Warnings { get; }

        public ValidationResult()
        {
            Errors = new List<string>();
            Warnings = new List<string>();
        }

        public bool IsValid => Errors.Count == 0;

        public void AddError(string message) => Errors.Add(message);
        public void AddWarning(string message) => Warnings.Add(message);
    }

    public sealed class ConfigValidator : IConfigValidator
    {
        /// <summary>
        /// Lower bounds shared by the global defaults and the per-target overrides. A value equal
        /// to the bound passes, because every check uses &lt;.
        /// </summary>
        internal const int MinIntervalMs = 100;
        internal const int MinTimeoutMs = 50;
        internal const int MinThreshold = 1;

        /// <summary>
        /// Returns a result instead of throwing; a null config yields one error and nothing else is
        /// checked. The passed object is modified, since migration runs before any check.
        /// </summary>
        public ValidationResult Validate(SpingConfig config)
        {
            ValidationResult result = new ValidationResult();
            if (config == null)
            {
                result.AddError("config is null");
                return result;
            }

            // A config that is not version 2 with profiles has its targets promoted into
            // one active profile in memory (Version == 2, WasMigratedFromV1 == true,
            // profiles[0] holds the former targets[]); a v2 config is left unchanged.
            ConfigMigrator.MigrateIfNeeded(config);

            ValidateGlobal(config.Global, result);
            ValidateProfiles(config.Profiles, config.Global, result);
            return result;
        }

        /// <summary>
        /// Each bound check adds its own error, so a section with several bad values reports all of
        /// them; for example, default_interval_ms 50 and default_timeout_ms 10 give two errors.
        /// </summary>
        private static void ValidateGlobal(GlobalConfig global, ValidationResult result)
        {
            if (global == null)
            {
                result.AddWarning("global section is missing; built-in defaults will be used");
                return;
            }

            if (global.DefaultIntervalMs < MinIntervalMs)
                result.AddError("global.default_interval_ms must be >= " + MinIntervalMs + " (was " + global.DefaultIntervalMs + ")");
            if (global.DefaultTimeoutMs < MinTimeoutMs)
                result.AddError("global.default_timeout_ms must be >= " + MinTimeoutMs + " (was " + global.DefaultTimeoutMs + ")");
            if (global.DefaultSuccessThreshold < MinThreshold)
                result.AddError("global.default_success_threshold must be >= " + MinThreshold + " (was " + global.DefaultSuccessThreshold + ")");
            if (global.DefaultFailureThreshold < MinThreshold)
                result.AddError("global.default_failure_threshold must be >= " + MinThreshold + " (was " + global.DefaultFailureThreshold + ")");

            // language: invalid strings (anything other than "auto" / "en" / "ja", case-insensitive)
            // are accepted with a warning. LanguageManager.Apply will then fall back to the OS / built-in default.
            // Empty / null is also accepted (Apply treats it as "auto").
            if (!string.IsNullOrEmpty(global.Language))
            {
                string norm = global.Language.Trim().ToLowerInvariant();
                // A whitespace-only value gets past IsNullOrEmpty, trims to an empty string and
                // gets this warning.
                if (norm != "auto" && norm != "en" && norm != "ja")
                    result.AddWarning("global.language '" + global.Language + "' is unknown; falling back to auto");
            }

            ValidateLogging(global.Logging, result);
        }

        // Invalid rotation/retention_days values are accepted with a warning (the config
        // still loads) and the built-in defaults are used; invalid max_size_mb and
        // max_files values are errors.
        internal static void ValidateLogging(LoggingConfig logging, ValidationResult result)
        {
            if (logging == null)
            {
                result.AddWarning("global.logging is null; built-in defaults will be used (rotation=daily, max_size_mb=50, retention_days=30, max_files=0)");
                return;
            }

            // A null rotation becomes an empty string here and so draws the unknown-rotation
            // warning. The comparison ignores case and surrounding spaces, so " Size " is
            // accepted.
            string normRotation = (logging.Rotation ?? string.Empty).Trim().ToLowerInvariant();
            if (normRotation != "daily" && normRotation != "size" && normRotation != "none")
                result.AddWarning("global.logging.rotation '" + logging.Rotation + "' is unknown; falling back to daily");

            if (logging.MaxSizeMb < 1)
                result.AddError("global.logging.max_size_mb must be >= 1 (was " + logging.MaxSizeMb + ")");

            if (logging.RetentionDays < 1)
                result.AddWarning("global.logging.retention_days must be >= 1 (was " + logging.RetentionDays + "); falling back to 30");

            if (logging.MaxFiles < 0)
                result.AddError("global.logging.max_files must be >= 0 (0 = unlimited; was " + logging.MaxFiles + ")");
        }

        // Per-protocol validation. A target is ICMP unless its protocol names tcp or
        // http; ICMP needs a host, TCP needs a host and port, HTTP(S) needs an
        // absolute url.
        private static void ValidateProtocol(TargetConfig t, string where, ValidationResult result)
        {
            // Most messages get this suffix so a problem can be traced to its target, because
            // where only carries the list index.
            string idHint = string.IsNullOrWhiteSpace(t.Id) ? "" : " (id=" + t.Id + ")";

            if (!string.IsNullOrWhiteSpace(t.Protocol))
            {
                string normalized = t.Protocol.Trim().ToLowerInvariant();
                if (normalized != "icmp"
                    && normalized != "tcp"
                    && normalized != "http")
                {
                    result.AddError(where + ".protocol '" + t.Protocol + "' is unknown; use icmp/tcp/http" + idHint);
                    // Returning here skips the host, port and url checks, so an unknown protocol
                    // reports one error instead of the several that would follow from treating it
                    // as ICMP.
                    return;
                }
            }

            string protocol = t.EffectiveProtocol;
            if (protocol == "tcp")
            {
                if (string.IsNullOrWhiteSpace(t.Host))
                    result.AddError(where + ".host is required for tcp" + idHint);
                // A missing port and an out-of-range port are separate errors: 0 or 70000 fail the
                // range check, while 1 and 65535 pass.
                if (!t.Port.HasValue)
                    result.AddError(where + ".port is required for tcp" + idHint);
                else if (t.Port.Value < 1 || t.Port.Value > 65535)
                    result.AddError(where + ".port must be 1-65535 (was " + t.Port.Value + ")" + idHint);
            }
            else if (protocol == "http")
            {
                if (string.IsNullOrWhiteSpace(t.Url))
                {
                    result.AddError(where + ".url is required for http" + idHint);
                }
                else
                {
                    Uri uri;
                    bool absolute = Uri.TryCreate(t.Url.Trim(), UriKind.Absolute, out uri)
                        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
                    if (!absolute)
                        result.AddError(where + ".url must be an absolute http(s) URL (was '" + t.Url + "')" + idHint);
                }
            }
            else if (string.IsNullOrWhiteSpace(t.Host))
            {
                // Reached only for ICMP, whether it is named explicitly or the protocol is left
                // empty.
                result.AddError(where + ".host is missing or empty" + idHint);
            }
        }

        // Profiles: validate profile ids, then traverse EVERY profile's targets with
        // the per-target rules. Active/inactive makes no difference to validation.
        private static void ValidateProfiles(IList<ProfileConfig> profiles, GlobalConfig global, ValidationResult result)
        {
            if (profiles == null || profiles.Count == 0)
            {
                result.AddWarning("profiles is empty; the pinger will have nothing to monitor");
                return;
            }

            // Profile ids are compared ordinally, so "Home" and "home" count as different. A
            // profile with a missing id is never added to the set.
            HashSet<string> seenIds = new HashSet<string>(StringComparer.Ordinal);

            for (int p = 0; p < profiles.Count; p++)
            {
                ProfileConfig profile = profiles[p];
                string pwhere = "profiles[" + p + "]";

                // A null entry is reported and skipped, so the remaining profiles are still
                // checked.
                if (profile == null)
                {
                    result.AddError(pwhere + " is null");
                    continue;
                }

                if (string.IsNullOrWhiteSpace(profile.Id))
                    result.AddError(pwhere + ".id is missing or empty");
                else if (!seenIds.Add(profile.Id))
                    result.AddError(pwhere + ".id '" + profile.Id + "' is duplicated (profile ids must be unique)");

                if (string.IsNullOrWhiteSpace(profile.Name))
                    result.AddError(pwhere + ".name is missing or empty" + (string.IsNullOrWhiteSpace(profile.Id) ? "" : " (id=" + profile.Id + ")"));

                // Each profile's targets are checked separately, against the same global defaults.
                ValidateTargets(profile.Targets, global, result);
            }
        }

        private static void ValidateTargets(IList<TargetConfig> targets, GlobalConfig global, ValidationResult result)
        {
            if (targets == null || targets.Count == 0)
            {
                result.AddWarning("targets is empty; the pinger will have nothing to monitor");
                return;
            }

            int effectiveDefaultInterval = global != null ? global.DefaultIntervalMs : 5000;
            int effectiveDefaultTimeout = global != null ? global.DefaultTimeoutMs : 2000;

            // A new set is made on every call, so target ids must be unique only within one
            // profile; the same id in two profiles draws no error.
            HashSet<string> seenIds = new HashSet<string>(StringComparer.Ordinal);

            for (int i = 0; i < targets.Count; i++)
            {
                TargetConfig t = targets[i];
                string where = "targets[" + i + "]";

                if (t == null)
                {
                    result.AddError(where + " is null");
                    continue;
                }

                if (string.IsNullOrWhiteSpace(t.Id))
                    result.AddError(where + ".id is missing or empty");
                else if (!seenIds.Add(t.Id))
                    result.AddError(where + ".id '" + t.Id + "' is duplicated (ids are case-sensitive)");

                if (string.IsNullOrWhiteSpace(t.Name))
                    result.AddError(where + ".name is missing or empty" + (string.IsNullOrWhiteSpace(t.Id) ? "" : " (id=" + t.Id + ")"));

                ValidateProtocol(t, where, result);

                // Per-target overrides are checked only when present. An absent value is not an
                // error and defers to the global default.
                if (t.IntervalMs.HasValue)
                {
                    if (t.IntervalMs.Value < MinIntervalMs)
                        result.AddError(where + ".interval_ms must be >= " + MinIntervalMs + " (was " + t.IntervalMs.Value + ")");
                }
                if (t.TimeoutMs.HasValue)
                {
                    if (t.TimeoutMs.Value < MinTimeoutMs)
                        result.AddError(where + ".timeout_ms must be >= " + MinTimeoutMs + " (was " + t.TimeoutMs.Value + ")");
                }
                if (t.SuccessThreshold.HasValue)
                {
                    if (t.SuccessThreshold.Value < MinThreshold)
                        result.AddError(where + ".success_threshold must be >= " + MinThreshold + " (was " + t.SuccessThreshold.Value + ")");
                }
                if (t.FailureThreshold.HasValue)
                {
                    if (t.FailureThreshold.Value < MinThreshold)
                        result.AddError(where + ".failure_threshold must be >= " + MinThreshold + " (was " + t.FailureThreshold.Value + ")");
                }

                // Warn when timeout >= effective interval: pings would overlap.
                int effInterval = t.IntervalMs.HasValue ? t.IntervalMs.Value : effectiveDefaultInterval;
                // Example: with global defaults 5000 and 2000, a target with interval_ms 1000 and
                // no timeout_ms gives an effective timeout of 2000, which is >= 1000, so it gets a
                // warning; interval_ms 3000 gives none. Equal values also warn. This check still
                // runs when the bounds above have already failed.
                int effTimeout = t.TimeoutMs.HasValue ? t.TimeoutMs.Value : effectiveDefaultTimeout;
                if (effTimeout >= effInterval)
                {
                    result.AddWarning(where + " timeout_ms (" + effTimeout + ") >= interval_ms (" + effInterval + "); pings may overlap" + (string.IsNullOrWhiteSpace(t.Id) ? "" : " (id=" + t.Id + ")"));
                }
            }
        }
    }
}
