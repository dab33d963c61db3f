/*
 * Reads transition records back from the daily files for a timestamp range, optionally filtered by
 * target id and by transition direction, and returns them sorted by timestamp. It opens only the
 * files named for local dates from the start to the end of the range, matching how HistoryStore
 * names them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using SPING.Core.Paths;

namespace SPING.Core.History
{
    /// <summary>
    /// Reads the day-file store sequentially over a range (for History and the statistics/reports).
    /// The result is sorted by timestamp.
    /// </summary>
    public sealed class HistoryReader
    {
        private readonly string _dir;

        public HistoryReader(string? dir = null) => _dir = string.IsNullOrEmpty(dir) ? SpingPaths.HistoryDir : dir!;

        /// <summary>Collect transitions within <paramref name="fromInclusive"/>..<paramref name="toInclusive"/> (inclusive), filtered by <paramref name="targetId"/> (null/empty = all) and <paramref name="transition"/>.</summary>
        public IReadOnlyList<HistoryRecord> Read(DateTimeOffset fromInclusive, DateTimeOffset toInclusive,
            string? targetId = null, HistoryTransitionFilter transition = HistoryTransitionFilter.All)
        {
            var list = new List<HistoryRecord>();
            if (!Directory.Exists(_dir)) return list;

            var day = fromInclusive.LocalDateTime.Date;
            var last = toInclusive.LocalDateTime.Date;
            // If the start is later than the end, no day is visited and the result is empty.
            for (; day <= last; day = day.AddDays(1))
            {
                var file = Path.Combine(_dir, day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".jsonl");
                if (!File.Exists(file)) continue;
                foreach (var line in File.ReadLines(file))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    HistoryRecord? r;
                    // Blank or unparseable lines are skipped one at a time, so a damaged line
                    // never stops the read.
                    try { r = JsonConvert.DeserializeObject<HistoryRecord>(line); }
                    catch { continue; }
                    if (r == null) continue;
                    // Day files are picked by date alone, so this exact check drops records that
                    // fall outside the range within the first and last day.
                    if (r.Timestamp < fromInclusive || r.Timestamp > toInclusive) continue;
                    if (!string.IsNullOrEmpty(targetId) && !string.Equals(r.TargetId, targetId, StringComparison.Ordinal)) continue;
                    // State names are matched case-insensitively, so "down" and "DOWN" both count
                    // as Down.
                    if (transition == HistoryTransitionFilter.ToDown && !string.Equals(r.ToState, "Down", StringComparison.OrdinalIgnoreCase)) continue;
                    if (transition == HistoryTransitionFilter.ToUp && !string.Equals(r.ToState, "Up", StringComparison.OrdinalIgnoreCase)) continue;
                    list.Add(r);
                }
            }
            return list.OrderBy(r => r.Timestamp).ToList();
        }
    }
}
