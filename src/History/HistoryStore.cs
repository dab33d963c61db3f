/*
 * Appends transition records as single-line JSON to one file per local calendar day, and deletes
 * day files older than the retention period. Append and PurgeOld share one lock, so a purge never
 * runs while a line is being written. Write failures are logged instead of thrown, so recording
 * history never interrupts the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using SPING.Core.Logging;
using SPING.Core.Paths;

namespace SPING.Core.History
{
    /// <summary>
    /// One-line JSON history of state transitions: one file per day (yyyy-MM-dd.jsonl).
    /// <see cref="PurgeOld"/> deletes files older than the retention period.
    /// </summary>
    public sealed class HistoryStore
    {
        private readonly ILogger _logger;
        private readonly string _dir;
        private readonly int _retentionDays;
        private readonly Func<DateTimeOffset> _clock;
        private readonly object _lock = new object();

        /// <summary>
        /// Day key of the previous Append, used only to log a rotation. It starts null, so the
        /// first write after construction never logs one.
        /// </summary>
        private string? _lastDateKey;

        public HistoryStore(ILogger logger, string? dir = null, int retentionDays = 90,
            Func<DateTimeOffset>? clock = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // A null or empty directory falls back to the shared history directory, which is
            // created right away.
            _dir = string.IsNullOrEmpty(dir) ? SpingPaths.HistoryDir : dir!;
            // Zero or negative retention is treated as the 90-day default.
            _retentionDays = retentionDays < 1 ? 90 : retentionDays;
            // Injectable clock, used only by PurgeOld; Append dates each file from the record's
            // own timestamp.
            _clock = clock ?? (() => DateTimeOffset.Now);
            Directory.CreateDirectory(_dir);
        }

        public string Directory_ => _dir;

        /// <summary>Append one transition record to the day's file.</summary>
        public void Append(HistoryRecord record)
        {
            if (record == null) throw new ArgumentNullException(nameof(record));
            // The file is chosen by the record's local date, so a record stamped just before local
            // midnight goes to the earlier day's file even if it is written after midnight.
            var dateKey = record.Timestamp.LocalDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var file = Path.Combine(_dir, dateKey + ".jsonl");
            var line = JsonConvert.SerializeObject(record, Formatting.None);

            lock (_lock)
            {
                bool rotated = _lastDateKey != null && _lastDateKey != dateKey;
                _lastDateKey = dateKey;
                try
                {
                    // Recreates the directory on every write in case it was removed while running.
                    Directory.CreateDirectory(_dir);
                    File.AppendAllText(file, line + Environment.NewLine);
                    if (rotated)
                        _logger.Info("history.rotate", "history", null,
                            new Dictionary<string, object?> { { "file", Path.GetFileName(file) } });
                    _logger.Trace("history.write", "history", null, new Dictionary<string, object?>
                    {
                        { "target_id", record.TargetId },
                        { "to", record.ToState },
                        { "file", Path.GetFileName(file) }
                    });
                }
                catch (Exception ex)
                {
                    _logger.Warn("history.write.failure", "history", null,
                        new Dictionary<string, object?> { { "target_id", record.TargetId } }, ex);
                }
            }
        }

        /// <summary>Delete daily files older than <c>retention_days</c> (dated before local midnight of <c>today - retention_days</c>). Failures are ignored.</summary>
        public void PurgeOld()
        {
            lock (_lock)
            {
                int deleted = 0;
                try
                {
                    if (!Directory.Exists(_dir)) return;
                    // Example with retention 90: the cutoff is local today minus 90 days. A file
                    // dated 91 days ago is deleted, while one dated exactly 90 days ago is kept
                    // because the comparison is strict. Files whose names are not a yyyy-MM-dd
                    // date are never touched.
                    var today = _clock().LocalDateTime.Date;
                    var cutoff = today.AddDays(-_retentionDays);
                    foreach (var f in Directory.GetFiles(_dir, "*.jsonl"))
                    {
                        if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(f), "yyyy-MM-dd",
                                CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                            && d < cutoff)
                        {
                            try { File.Delete(f); deleted++; } catch { /* ignore */ }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn("history.purge.failure", "history", null, null, ex);
                    return;
                }
                if (deleted > 0)
                    _logger.Info("history.purge", "history", null,
                        new Dictionary<string, object?> { { "deleted_count", deleted }, { "retention_days", _retentionDays } });
            }
        }
    }
}
