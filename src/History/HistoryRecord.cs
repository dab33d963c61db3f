/*
 * Holds one state transition of a target. The JsonProperty names fix the snake_case field names
 * used in the day files, by HistoryReader and in JSON export.
 */
using System;
using Newtonsoft.Json;

namespace SPING.Core.History
{
    /// <summary>One state transition of a target, stored as one line of a day file.</summary>
    public sealed class HistoryRecord
    {
        [JsonProperty("timestamp")]
        public DateTimeOffset Timestamp { get; set; }

        [JsonProperty("profile_id")]
        public string? ProfileId { get; set; }

        [JsonProperty("target_id")]
        public string? TargetId { get; set; }

        [JsonProperty("target_name")]
        public string? TargetName { get; set; }

        [JsonProperty("from_state")]
        public string? FromState { get; set; }

        [JsonProperty("to_state")]
        public string? ToState { get; set; }

        [JsonProperty("protocol")]
        public string? Protocol { get; set; }

        /// <summary>
        /// Null when no round-trip time applies. It is serialized as JSON null and exported to CSV
        /// as an empty field.
        /// </summary>
        [JsonProperty("rtt_ms")]
        public long? RttMs { get; set; }

        [JsonProperty("consecutive_count")]
        public int ConsecutiveCount { get; set; }
    }
}
