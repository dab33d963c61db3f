/*
 * Turns log calls into LogEntry records. A call is dropped when its level is below
 * LogLevelManager.CurrentLevel or it has no event name. Otherwise it gets the current time and the
 * ambient correlation id, and the service falls back to a default. The finished entry goes
 * straight to the one sink, on the caller's thread.
 */
using System;
using System.Collections.Generic;
using SPING.Core.Correlation;

namespace SPING.Core.Logging
{
    /// <summary>
    /// ILogger の既定実装。
    /// レベルゲート → LogEntry 組立 → ILogSink へ送出。
    /// </summary>
    public sealed class Logger : ILogger
    {
        private readonly ILogSink _sink;
        private readonly string _service;

        public Logger(ILogSink sink, string defaultService = "system")
        {
            if (sink == null) throw new ArgumentNullException(nameof(sink));
            _sink = sink;
            // An empty or null default falls back to "system", so every entry names a service.
            _service = string.IsNullOrEmpty(defaultService) ? "system" : defaultService;
        }

        public void Log(
            LogLevel level,
            string @event,
            string service,
            string message = null,
            IDictionary<string, object> context = null,
            long? durationMs = null,
            Exception ex = null)
        {
            // 動的レベル（TTL/一時変更）を反映したゲートを使う
            if (level < LogLevelManager.CurrentLevel) return;
            // An entry without an event name is dropped silently, because the event name
            // identifies the record.
            if (string.IsNullOrEmpty(@event)) return;

            // The correlation id comes from the ambient context; it is null when no context is
            // current.
            var corr = CorrelationContext.Current;

            var entry = new LogEntry
            {
                Timestamp = DateTimeOffset.Now,
                Level = LevelToString(level),
                Event = @event,
                Service = string.IsNullOrEmpty(service) ? _service : service,
                CorrelationId = corr != null ? corr.CorrelationId : null,
                Message = message,
                Context = context,
                DurationMs = durationMs,
                Error = ErrorPayload.FromException(ex)
            };

            // No exception handling here: anything the sink throws reaches the code that logged.
            _sink.Write(entry);
        }

        /// <summary>
        /// Trace, Debug and Info carry no exception or duration; only Warn and Error pass an
        /// exception through.
        /// </summary>
        public void Trace(string @event, string service, string message = null, IDictionary<string, object> context = null)
            => Log(LogLevel.Trace, @event, service, message, context);

        public void Debug(string @event, string service, string message = null, IDictionary<string, object> context = null)
            => Log(LogLevel.Debug, @event, service, message, context);

        public void Info(string @event, string service, string message = null, IDictionary<string, object> context = null)
            => Log(LogLevel.Info, @event, service, message, context);

        public void Warn(string @event, string service, string message = null, IDictionary<string, object> context = null, Exception ex = null)
            => Log(LogLevel.Warn, @event, service, message, context, null, ex);

        public void Error(string @event, string service, string message = null, IDictionary<string, object> context = null, Exception ex = null)
            => Log(LogLevel.Error, @event, service, message, context, null, ex);

        private static string LevelToString(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Trace: return "trace";
                case LogLevel.Debug: return "debug";
                case LogLevel.Info: return "info";
                case LogLevel.Warn: return "warn";
                case LogLevel.Error: return "error";
                // A level outside the five known ones falls back to its lower-cased enum name.
                default: return level.ToString().ToLowerInvariant();
            }
        }
    }
}
