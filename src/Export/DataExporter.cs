/*
 * Writes history records and per-target statistics to files as CSV or indented JSON, and copies a
 * file. Every public method hands its write step to Run, which logs a start event, performs the
 * write and logs the resulting file size; on failure it logs a warning and rethrows. CSV uses
 * invariant-culture numbers and is written with a UTF-8 byte order mark; JSON is written without
 * one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using SPING.Core.History;
using SPING.Core.Logging;

namespace SPING.Core.Export
{
    /// <summary>Write History/Statistics as CSV/JSON to a file (also copies a file).</summary>
    public sealed class DataExporter
    {
        private readonly ILogger? _logger;

        public DataExporter(ILogger? logger = null) => _logger = logger;

        /// <summary>
        /// The record sequence is enumerated inside the write callback, so errors it raises are
        /// logged and rethrown by Run. A null sequence yields a file with only the header.
        /// </summary>
        public void ExportHistoryCsv(string path, IEnumerable<HistoryRecord> records) => Run("history", "csv", path, () =>
        {
            var sb = new StringBuilder();
            sb.AppendLine("timestamp,target_id,name,from,to,protocol,rtt_ms");
            foreach (var r in records ?? Enumerable.Empty<HistoryRecord>())
                sb.AppendLine(string.Join(",",
                    Csv(r.Timestamp.ToString("o", CultureInfo.InvariantCulture)), Csv(r.TargetId), Csv(r.TargetName),
                    Csv(r.FromState), Csv(r.ToState), Csv(r.Protocol),
                    r.RttMs.HasValue ? r.RttMs.Value.ToString(CultureInfo.InvariantCulture) : ""));
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        });

        /// <summary>
        /// JSON field names come from the JsonProperty attributes on HistoryRecord, so they match
        /// the day files.
        /// </summary>
        public void ExportHistoryJson(string path, IEnumerable<HistoryRecord> records) => Run("history", "json", path, () =>
            File.WriteAllText(path, JsonConvert.SerializeObject(records ?? Enumerable.Empty<HistoryRecord>(), Formatting.Indented), new UTF8Encoding(false)));

        public void ExportStatsCsv(string path, IEnumerable<TargetStatistics> stats) => Run("stats", "csv", path, () =>
        {
            var sb = new StringBuilder();
            sb.AppendLine("target_id,name,up_pct,down_minutes,down_count,avg_rtt");
            foreach (var s in stats ?? Enumerable.Empty<TargetStatistics>())
                sb.AppendLine(string.Join(",",
                    Csv(s.TargetId), Csv(s.Name), s.UpPercent.ToString(CultureInfo.InvariantCulture),
                    s.DownMinutes.ToString(CultureInfo.InvariantCulture), s.DownCount.ToString(CultureInfo.InvariantCulture),
                    s.AvgRttMs.HasValue ? s.AvgRttMs.Value.ToString(CultureInfo.InvariantCulture) : ""));
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        });

        public void ExportStatsJson(string path, IEnumerable<TargetStatistics> stats) => Run("stats", "json", path, () =>
            File.WriteAllText(path, JsonConvert.SerializeObject(stats ?? Enumerable.Empty<TargetStatistics>(), Formatting.Indented), new UTF8Encoding(false)));

        /// <summary>Copy <paramref name="src"/> to <paramref name="dest"/> (an empty destination is created if <paramref name="src"/> is missing).</summary>
        public void CopyFile(string src, string dest) => Run("copy", Path.GetExtension(dest)?.TrimStart('.') ?? "", dest, () =>
        {
            if (File.Exists(src)) File.Copy(src, dest, overwrite: true);
            else File.WriteAllText(dest, "");
        });

        private void Run(string item, string format, string path, Action write)
        {
            _logger?.Info("export.start", "export", null, new Dictionary<string, object?> { { "item", item }, { "format", format } });
            try
            {
                write();
                // The byte count is read back from disk after the write, and is 0 when the file
                // does not exist.
                long bytes = File.Exists(path) ? new FileInfo(path).Length : 0;
                _logger?.Info("export.complete", "export", null, new Dictionary<string, object?> { { "path", path }, { "bytes", bytes } });
            }
            catch (Exception ex)
            {
                _logger?.Warn("export.error", "export", null, new Dictionary<string, object?> { { "path", path } }, ex);
                throw;
            }
        }

        /// <summary>
        /// Quotes a field only when it holds a comma, quote or line break, doubling any inner
        /// quotes: a,"b" becomes "a,""b""". Null becomes an empty field.
        /// </summary>
        private static string Csv(string? s) => s == null ? "" : (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s);
    }
}
