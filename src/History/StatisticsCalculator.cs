/*
 * Turns a flat list of state-change records into one availability row per monitored target for a
 * reporting period. Compute groups the records by target and walks each group in time order. It
 * passes the span between consecutive changes to AddInterval, which credits that span to up or
 * down seconds according to the state held during it. Clamp keeps every boundary inside the
 * period. The rows are rounded, sorted by target id and traced through the optional logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SPING.Core.Logging;

namespace SPING.Core.History
{
    /// <summary>One row of report data, per target.</summary>
    public sealed class TargetStatistics
    {
        [Newtonsoft.Json.JsonProperty("target_id")]
        public string TargetId { get; set; }

        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("up_pct")]
        public double UpPercent { get; set; }

        [Newtonsoft.Json.JsonProperty("down_minutes")]
        public double DownMinutes { get; set; }

        [Newtonsoft.Json.JsonProperty("down_count")]
        public int DownCount { get; set; }

        [Newtonsoft.Json.JsonProperty("avg_rtt_ms")]
        public double? AvgRttMs { get; set; }
    }

    /// <summary>
    /// Naive computation of a report PERIOD. Takes the raw records from <see cref="HistoryReader"/>
    /// and groups them per target.
    /// </summary>
    public sealed class StatisticsCalculator
    {
        /// <summary>
        /// May be null; the only use goes through a null-conditional call, so tracing is simply
        /// skipped.
        /// </summary>
        private readonly ILogger _logger;

        public StatisticsCalculator(ILogger logger = null)
        {
            _logger = logger;
        }

        /// <summary>
        /// For each target, computes uptime % (as the time spent in the "Up" state
        /// over the counted intervals). The intervals come from consecutive
        /// state changes, with the last record extended to <paramref name="end"/>.
        /// </summary>
        public IReadOnlyList<TargetStatistics> Compute(IEnumerable<HistoryRecord> records, DateTimeOffset start, DateTimeOffset end)
        {
            List<HistoryRecord> list = records?.ToList() ?? Enumerable.Empty<HistoryRecord>().ToList();
            // A reversed period gives zero here, so UpPercent falls back to 0 instead of dividing
            // by zero or going negative.
            double totalSeconds = Math.Max(0, (end - start).TotalSeconds);

            List<TargetStatistics> result = new List<TargetStatistics>();

            foreach (IGrouping<string, HistoryRecord> group in list.GroupBy(r => r.TargetId))
            {
                List<HistoryRecord> sorted = group.OrderBy(r => r.Timestamp).ToList();
                if (sorted.Count == 0)
                {
                    continue;
                }

                double upSeconds = 0;
                double downSeconds = 0;
                int downCount = 0;

                // The first interval runs from the period start and is credited to the state the
                // first record left. With a 10:00 start and a Down→Up record at 10:15, 15 minutes
                // count as down.
                DateTimeOffset prev = start;
                string prevState = sorted[0].FromState;

                foreach (HistoryRecord rec in sorted)
                {
                    // A record before start clamps to start and one after end clamps to end, so
                    // its interval has zero length and AddInterval ignores it.
                    DateTimeOffset boundary = Clamp(rec.Timestamp, start, end);
                    AddInterval(prevState, prev, boundary, ref upSeconds, ref downSeconds);
                    prevState = rec.ToState;
                    prev = boundary;

                    // Counts every record whose ToState is Down, whatever its timestamp.
                    if (string.Equals(rec.ToState, "Down", StringComparison.OrdinalIgnoreCase))
                    {
                        downCount++;
                    }
                }

                // The last state is assumed to hold until the end of the period. A host that went
                // Up at 11:00 in a 10:00–12:00 period gets 3600 up seconds here.
                AddInterval(prevState, prev, end, ref upSeconds, ref downSeconds);

                // Only RTTs recorded on transitions into Up are averaged; AvgRttMs stays null when
                // there are none.
                List<double> rtts = sorted
                    .Where(r => string.Equals(r.ToState, "Up", StringComparison.OrdinalIgnoreCase) && r.RttMs.HasValue)
                    .Select(r => (double)r.RttMs.Value)
                    .ToList();

                result.Add(new TargetStatistics
                {
                    TargetId = group.Key,
                    Name = sorted.Last().TargetName,
                    UpPercent = totalSeconds > 0 ? Math.Round(upSeconds / totalSeconds * 100.0, 2) : 0,
                    DownMinutes = Math.Round(downSeconds / 60.0, 1),
                    DownCount = downCount,
                    AvgRttMs = rtts.Count > 0 ? Math.Round(rtts.Average(), 1) : (double?)null,
                });
            }

            List<TargetStatistics> finalResult = result.OrderBy(s => s.TargetId).ToList();
            _logger?.Trace("stats.compute", "history", null, new Dictionary<string, object>
            {
                ["period_seconds"] = (long)totalSeconds,
                ["targets"] = finalResult.Count,
            });
            return finalResult;
        }

        /// <summary>
        /// Spans of zero or negative length add nothing. State names are matched without regard to
        /// case.
        /// </summary>
        private static void AddInterval(string state, DateTimeOffset from, DateTimeOffset to, ref double upSeconds, ref double downSeconds)
        {
            double seconds = (to - from).TotalSeconds;
            if (seconds <= 0)
            {
                return;
            }
            if (string.Equals(state, "Up", StringComparison.OrdinalIgnoreCase))
            {
                upSeconds += seconds;
            }
            else if (string.Equals(state, "Down", StringComparison.OrdinalIgnoreCase))
            {
                downSeconds += seconds;
            }
        }

        private static DateTimeOffset Clamp(DateTimeOffset v, DateTimeOffset lo, DateTimeOffset hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }
    }
}
