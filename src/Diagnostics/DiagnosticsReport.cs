/*
 * Holds the results of the host checks in a shape that serializes to snake_case JSON. Each key
 * comes from an explicit JsonProperty name, so renaming a C# property never changes the output.
 * Each check fills a flag plus a detail field, such as a path, a voice name or a round-trip time,
 * and may append text to Warnings or Errors. Both lists start empty, so they serialize as [] even
 * when no check adds anything.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SPING.Core.Diagnostics
{
    /// <summary>
    /// Output of <see cref="DiagnosticsRunner.Run"/> — snake_case JSON to
    /// match SPING.Core's existing convention (see
    /// <c>Config/SpingConfig.cs</c> via Newtonsoft.Json.Serialization.SnakeCaseNamingStrategy,
    /// and <c>Cli/Commands/DoctorCommand</c> which emits <c>sapi5_available</c>,
    /// <c>config_readable</c>, <c>log_writable</c>).
    ///
    /// <para>This same shape is what <c>spingctl diagnose
    /// --json</c> emits. Backward-compat is preserved by keeping the original
    /// fields (<see cref="Sapi5Available"/>, <see cref="ConfigReadable"/>,
    /// <see cref="LogWritable"/>, <see cref="Errors"/>) and adding new keys
    /// (<see cref="IcmpAvailable"/>, <see cref="IcmpTestTarget"/>,
    /// <see cref="IcmpTestRttMs"/>, <see cref="ConfigPath"/>,
    /// <see cref="LogPath"/>, <see cref="Sapi5Voice"/>, <see cref="Warnings"/>).
    /// Existing CLI parsers reading only the old keys remain compatible.</para>
    ///
    /// <para>Empty <see cref="Warnings"/> and <see cref="Errors"/> lists are
    /// serialized as <c>[]</c> — callers can unconditionally enumerate.</para>
    /// </summary>
    public sealed class DiagnosticsReport
    {
        /// <summary>
        /// True iff a <c>SpeechSynthesizer</c> can be constructed AND
        /// <c>GetInstalledVoices()</c> returns at least one enabled voice.
        /// Unknown — treated as false (degraded) since we cannot assert audibility.
        /// </summary>
        [JsonProperty("sapi5_available")]
        public bool Sapi5Available { get; set; }

        /// <summary>
        /// Name of the first enabled voice when <see cref="Sapi5Available"/> is
        /// true; null otherwise. Lets <c>--json</c> consumers verify which voice
        /// will actually fire on a test /speak without re-querying SAPI5.
        /// </summary>
        [JsonProperty("sapi5_voice")]
        public string Sapi5Voice { get; set; }

        /// <summary>True iff <c>%APPDATA%\SPING\config.json</c> exists and parses as JSON.
        /// NOTE: this check explicitly does NOT validate against SpingConfig.schema
        /// (that would create a Diagnostics → Config-aware dependency we don't want yet;
        /// SPING Core's own hot-reload validation surface handles that area).</summary>
        [JsonProperty("config_readable")]
        public bool ConfigReadable { get; set; }

        /// <summary>Absolute path of the config file (always populated, even when missing).</summary>
        [JsonProperty("config_path")]
        public string ConfigPath { get; set; }

        /// <summary>True iff the SPING log directory can be created and written to.</summary>
        [JsonProperty("log_writable")]
        public bool LogWritable { get; set; }

        /// <summary>The CURRENT log file path (date-tagged).</summary>
        [JsonProperty("log_path")]
        public string LogPath { get; set; }

        /// <summary>True iff an ICMP echo to <see cref="IcmpTestTarget"/> completes
        /// within the per-call timeout (default 1000 ms).</summary>
        [JsonProperty("icmp_available")]
        public bool IcmpAvailable { get; set; }

        /// <summary>The IP literal used for the ICMP connectivity test.
        /// Defaults to 8.8.8.8 (Google Public DNS).</summary>
        [JsonProperty("icmp_test_target")]
        public string IcmpTestTarget { get; set; }

        /// <summary>Round-trip latency in milliseconds when
        /// <see cref="IcmpAvailable"/> is true; null when ICMP failed
        /// (timeout, no-route, blocked, etc.).</summary>
        [JsonProperty("icmp_test_rtt_ms")]
        public long? IcmpTestRttMs { get; set; }

        /// <summary>Recoverable issues that the user SHOULD see but that don't
        /// block SPING from running (e.g. ICMP unavailable in a corporate
        /// network, config absent before first run, no enabled voices).
        /// Always present as an empty list (never null) so consumers can
        /// unconditionally enumerate.</summary>
        [JsonProperty("warnings")]
        public IList<string> Warnings { get; set; }

        /// <summary>Names of failed checks. Empty when the host is fully OK.
        /// Always present as an empty list (never null).</summary>
        [JsonProperty("errors")]
        public IList<string> Errors { get; set; }

        /// <summary>
        /// The constructor is the only place the lists are created. Every bool starts false and
        /// every string and the round-trip time start null, so a check that never runs reads as
        /// unavailable.
        /// </summary>
        public DiagnosticsReport()
        {
            // Checks append to these lists in the order Run calls them (speech, config, log, then
            // ICMP), so messages appear in the JSON in that order.
            Warnings = new List<string>();
            // Errors also starts empty, so an all-clear report serializes "errors": [] instead of
            // leaving the key out.
            Errors = new List<string>();
        }
    }
}
