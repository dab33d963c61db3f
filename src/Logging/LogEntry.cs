/*
 * Defines the shape of one JSON Lines log record and its error part, with snake_case property
 * names. Timestamp, level, event, service and correlation_id are always written, null or not.
 * Message, context, duration and error are left out when null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SPING.Core.Logging
{
    /// <summary>
    /// 構造化ログの 1 エントリ（JSON Lines）。
    /// </summary>
    public sealed class LogEntry
    {
        [JsonProperty("timestamp")]
        public DateTimeOffset Timestamp { get; set; }

        [JsonProperty("level")]
        public string Level { get; set; }

        [JsonProperty("event")]
        public string Event { get; set; }

        [JsonProperty("service")]
        public string Service { get; set; }

        [JsonProperty("correlation_id")]
        public string CorrelationId { get; set; }

        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
        public string Message { get; set; }

        /// <summary>
        /// The dictionary is serialised as given, so every value must be something Newtonsoft.Json
        /// can write.
        /// </summary>
        [JsonProperty("context", NullValueHandling = NullValueHandling.Ignore)]
        public IDictionary<string, object> Context { get; set; }

        [JsonProperty("duration_ms", NullValueHandling = NullValueHandling.Ignore)]
        public long? DurationMs { get; set; }

        [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)]
        public ErrorPayload Error { get; set; }
    }

    /// <summary>
    /// ログエントリに埋め込むエラー情報。
    /// </summary>
    public sealed class ErrorPayload
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("stack_trace", NullValueHandling = NullValueHandling.Ignore)]
        public string StackTrace { get; set; }

        /// <summary>
        /// A null exception gives null, so the entry has no error field. Only the outer exception's
        /// type, message and stack trace are captured.
        /// </summary>
        public static ErrorPayload FromException(Exception ex)
        {
            if (ex == null) return null;
            return new ErrorPayload
            {
                Type = ex.GetType().FullName,
                Message = ex.Message,
                StackTrace = ex.StackTrace
            };
        }
    }
}
