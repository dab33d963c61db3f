/*
 * Defines the JSON shape of the settings file, using Newtonsoft property names and in-code
 * defaults that take effect when a key is absent, and upgrades an older layout in place.
 * SpingConfig is the root: Global holds shared defaults and logging options, and Profiles holds
 * the monitored targets. ConfigMigrator turns a config that lacks a version-2 profile list into
 * one active "default" profile built from the top-level targets. Both ConfigReader and
 * ConfigValidator call it before they use Profiles.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SPING.Core.Logging;

namespace SPING.Core.Config
{
    /// <summary>
    /// One monitored host. Nullable numeric fields stay null when the key is absent; the validator
    /// then uses the global default interval and timeout for its overlap check, and it checks a
    /// threshold only when one is set.
    /// </summary>
    public sealed class TargetConfig
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("enabled")]
        public bool Enabled { get; set; } = true;

        [JsonProperty("host")]
        public string Host { get; set; }

        [JsonProperty("protocol")]
        public string Protocol { get; set; }

        [JsonProperty("port")]
        public int? Port { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("expected_status")]
        public string ExpectedStatus { get; set; }

        [JsonProperty("interval_ms")]
        public int? IntervalMs { get; set; }

        [JsonProperty("timeout_ms")]
        public int? TimeoutMs { get; set; }

        [JsonProperty("success_threshold")]
        public int? SuccessThreshold { get; set; }

        [JsonProperty("failure_threshold")]
        public int? FailureThreshold { get; set; }

        [JsonProperty("template_down")]
        public string TemplateDown { get; set; }

        [JsonProperty("template_up")]
        public string TemplateUp { get; set; }

        // ICMP is the default: targets whose Protocol is null, empty, or
        // unrecognized are treated as ICMP targets.
        [JsonIgnore]
        public string EffectiveProtocol
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Protocol))
                    return "icmp";

                string normalized = Protocol.Trim().ToLowerInvariant();
                // Example: " HTTP " gives "http", while "https" or "udp" give "icmp";
                // ConfigValidator.ValidateProtocol reports unknown names as errors before it
                // relies on this.
                if (normalized == "tcp" || normalized == "http")
                    return normalized;

                return "icmp";
            }
        }
    }

    /// <summary>
    /// A named group of targets; a profile created in code starts with an empty, non-null Targets
    /// list.
    /// </summary>
    public sealed class ProfileConfig
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("active")]
        public bool Active { get; set; } = true;

        [JsonProperty("targets")]
        public IList<TargetConfig> Targets { get; set; } = new List<TargetConfig>();
    }

    public static class ConfigMigrator
    {
        public const int CurrentVersion = 2;
        public const string DefaultProfileId = "default";
        public const string DefaultProfileName = "Default";

        /// <summary>
        /// Returns true only when it rebuilt Profiles. The early return covers version 2 with at
        /// least one profile, so a second call after a migration returns false. A version 2 config
        /// with a null or empty profile list is rebuilt from Targets, and any empty list it had is
        /// replaced.
        /// </summary>
        public static bool MigrateIfNeeded(SpingConfig config)
        {
            if (config == null)
                return false;

            // Already a v2 config: leave it untouched.
            if (config.Version == CurrentVersion && config.Profiles != null && config.Profiles.Count > 0)
                return false;

            // A v1 config's targets move into ONE active profile. No duplication, no copies.
            IList<TargetConfig> legacyTargets = config.Targets ?? new List<TargetConfig>();

            // Profiles[0].Targets and config.Targets end up as the same list instance, so a target
            // added through either one is seen through the other. Example: a version 1 file with
            // three top-level targets yields one profile "default" holding those three, with
            // Version set to 2; a file with no targets key yields an empty list in both places.
            config.Profiles = new List<ProfileConfig>
            {
                new ProfileConfig
                {
                    Id = DefaultProfileId,
                    Name = DefaultProfileName,
                    Active = true,
                    Targets = legacyTargets
                }
            };

            // Keep the legacy member populated (the v1 mirror of the active profile) so
            // existing read paths see a consistent shape during the transition.
            config.Targets = legacyTargets;
            config.Version = CurrentVersion;
            // After the upgraded config is saved and read back, the flag is false again, because
            // the early return then applies.
            config.WasMigratedFromV1 = true;

            return true;
        }
    }

    public sealed class GlobalConfig
    {
        [JsonProperty("speak_initial_state")]
        public bool SpeakInitialState { get; set; }

        /// <summary>
        /// Defaults here apply when a key is missing from the JSON; ConfigValidator.ValidateTargets
        /// falls back to the same 5000 and 2000 when the whole global section is absent.
        /// </summary>
        [JsonProperty("default_interval_ms")]
        public int DefaultIntervalMs { get; set; } = 5000;

        [JsonProperty("default_timeout_ms")]
        public int DefaultTimeoutMs { get; set; } = 2000;

        [JsonProperty("default_success_threshold")]
        public int DefaultSuccessThreshold { get; set; } = 2;

        [JsonProperty("default_failure_threshold")]
        public int DefaultFailureThreshold { get; set; } = 3;

        [JsonProperty("voice")]
        public string Voice { get; set; }

        [JsonProperty("speech_rate")]
        public int SpeechRate { get; set; }

        [JsonProperty("speech_volume")]
        public int SpeechVolume { get; set; } = 100;

        [JsonProperty("muted")]
        public bool Muted { get; set; }

        [JsonProperty("log_level")]
        public LogLevel LogLevel { get; set; } = LogLevel.Info;

        [JsonProperty("logging")]
        public LoggingConfig Logging { get; set; } = new LoggingConfig();

        [JsonProperty("language")]
        public string Language { get; set; } = "auto";

        [JsonProperty("toast_enabled")]
        public bool ToastEnabled { get; set; } = true;

        [JsonProperty("toast_filter")]
        public string ToastFilter { get; set; } = "all";

        [JsonProperty("history_retention_days")]
        public int HistoryRetentionDays { get; set; } = 90;
    }

    public sealed class LoggingConfig
    {
        /// <summary>
        /// These defaults match the values named in the warning ValidateLogging gives for a missing
        /// logging section.
        /// </summary>
        [JsonProperty("rotation")]
        public string Rotation { get; set; } = "daily";

        [JsonProperty("max_size_mb")]
        public int MaxSizeMb { get; set; } = 50;

        [JsonProperty("retention_days")]
        public int RetentionDays { get; set; } = 30;

        // Count-based retention cap: the number of rotated log files to keep.
        // 0 means unlimited; negative values are rejected by ConfigValidator.ValidateLogging.
        [JsonProperty("max_files")]
        public int MaxFiles { get; set; }
    }

    public sealed class SpingConfig
    {
        /// <summary>
        /// Stays 0 when the key is absent, which fails the version check in MigrateIfNeeded and so
        /// triggers migration.
        /// </summary>
        [JsonProperty("version")]
        public int Version { get; set; }

        [JsonProperty("global")]
        public GlobalConfig Global { get; set; }

        // A pre-profiles config keeps its targets here; a profiles config holds them
        // on profiles[] and may leave this member absent.
        [JsonProperty("targets", NullValueHandling = NullValueHandling.Ignore)]
        public IList<TargetConfig> Targets { get; set; }

        // Version 2 model: this array holds every profile. Populated by
        // MigrateIfNeeded when migrating a v1 config.
        [JsonProperty("profiles", NullValueHandling = NullValueHandling.Ignore)]
        public IList<ProfileConfig> Profiles { get; set; }

        // Runtime-only flag (never serialized): set when this config was migrated from
        // v1 by MigrateIfNeeded.
        [JsonIgnore]
        public bool WasMigratedFromV1 { get; set; }
    }
}
