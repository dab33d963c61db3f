/*
 * Tests the history store and reader, the uptime statistics built from state changes, the CSV and
 * JSON exporters, and the diagnostic zip. Records come from Record as ICMP state changes at minute
 * offsets from the fixed instant T0. The store is expected to keep one yyyy-MM-dd.jsonl file per
 * day, which the purge test builds with Day. The diagnostic test writes a log into the real
 * SpingPaths.LogDir, while everything else uses temporary directories.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using SPING.Core.Diagnostics;
using SPING.Core.Export;
using SPING.Core.History;
using SPING.Core.Paths;
using Xunit;

namespace SPING.Core.Tests
{
    public class HistoryTests
    {
        /// <summary>
        /// A fixed instant, so the minute offsets in Record give the same timestamps on every run.
        /// </summary>
        private static readonly DateTimeOffset T0 = new DateTimeOffset(2026, 3, 10, 10, 0, 0, TimeSpan.Zero);

        private static HistoryRecord Record(string target, int minutes, string from, string to, long? rtt = null) =>
            new HistoryRecord { TargetId = target, TargetName = target, Timestamp = T0.AddMinutes(minutes), FromState = from, ToState = to, Protocol = "icmp", RttMs = rtt };

        [Fact]
        public void AppendedRecordsAreReadBackByRangeTargetAndTransition()
        {
            var (logger, _) = TestSetup.NewLogger();
            var dir = TestSetup.NewTempDir();
            var store = new HistoryStore(logger, dir);
            // Offsets 0 and 10 fall on T0's day, and 1440 and 1445 fall one day later.
            store.Append(Record("a", 0, "Unknown", "Up"));
            store.Append(Record("b", 10, "Up", "Down"));
            store.Append(Record("a", 60 * 24, "Up", "Down"));
            store.Append(Record("a", 60 * 24 + 5, "Down", "Up"));
            // A line that is not JSON is added to a history file. The count of 4 below shows the
            // reader skips it instead of failing.
            File.AppendAllText(Directory.GetFiles(dir).First(), "not json\n");

            var reader = new HistoryReader(dir);
            Assert.Equal(4, reader.Read(T0, T0.AddDays(2)).Count);
            // The window ends exactly at minute 1440, and that record is included, so the end
            // bound is inclusive. The record at 1445 falls outside.
            Assert.Equal(new[] { 0, 1440 }, reader.Read(T0, T0.AddMinutes(1440), "a").Select(r => (int)(r.Timestamp - T0).TotalMinutes));
            Assert.Equal(new[] { "b", "a" }, reader.Read(T0, T0.AddDays(2), transition: HistoryTransitionFilter.ToDown).Select(r => r.TargetId));
            // Minutes 1 to 9 hold no record, so the result is empty rather than the nearest
            // records.
            Assert.Empty(reader.Read(T0.AddMinutes(1), T0.AddMinutes(9)));
        }

        [Fact]
        public void PurgeOldDeletesOnlyDayFilesOlderThanTheRetention()
        {
            var (logger, _) = TestSetup.NewLogger();
            var dir = TestSetup.NewTempDir();
            // Noon of the local day, so adding whole days lands on the intended calendar date.
            var today = new DateTimeOffset(DateTime.Today.AddHours(12));
            foreach (var name in new[] { Day(today, -11), Day(today, -10), Day(today, 0), "notes.jsonl" })
                File.WriteAllText(Path.Combine(dir, name), "{}\n");

            new HistoryStore(logger, dir, retentionDays: 10, clock: () => today).PurgeOld();
            // With a 10-day retention, the file 11 days old goes and the one exactly 10 days old
            // stays. A name that is not a date is never touched.
            Assert.Equal(new[] { Day(today, -10), Day(today, 0), "notes.jsonl" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
        }

        private static string Day(DateTimeOffset today, int days) => today.AddDays(days).ToString("yyyy-MM-dd") + ".jsonl";

        [Fact]
        public void StatisticsOfAKnownTimeline()
        {
            // 10:00-12:00: a is up until 10:30, down until 11:00, then up; b only has records after the end.
            var records = new[]
            {
                Record("a", 0, "Unknown", "Up", 4), Record("a", 30, "Up", "Down"), Record("a", 60, "Down", "Up", 8),
                Record("b", 200, "Up", "Down"),
            };
            // Over a 120-minute window, a is up for 30 + 60 minutes and down for 30. That gives
            // 90/120 = 75% up, 30 down minutes and one outage. The average RTT is (4 + 8) / 2 = 6,
            // because the Down record, which has no RTT, is left out.
            var stats = new StatisticsCalculator().Compute(records, T0, T0.AddHours(2));
            var a = stats[0];
            Assert.Equal(("a", 75.0, 30.0, 1, 6.0), (a.TargetId, a.UpPercent, a.DownMinutes, a.DownCount, a.AvgRttMs.Value));
            var b = stats[1];
            // b has no record inside the window, so it counts as fully up, with no down minutes
            // and no RTT average.
            Assert.Equal((100.0, 0.0, 1), (b.UpPercent, b.DownMinutes, b.DownCount));
            Assert.Null(b.AvgRttMs);
        }

        [Fact]
        public void ExporterWritesCsvAndJsonAndCopiesAFile()
        {
            var dir = TestSetup.NewTempDir();
            var exporter = new DataExporter();
            var record = Record("a", 0, "Down", "Up", 12);
            record.TargetName = "Main \"core\", rack 1";
            exporter.ExportHistoryCsv(Path.Combine(dir, "h.csv"), new[] { record });
            var csv = File.ReadAllLines(Path.Combine(dir, "h.csv"), Encoding.UTF8);
            Assert.Equal("timestamp,target_id,name,from,to,protocol,rtt_ms", csv[0]);
            // The timestamp is written in round-trip format with its offset. The name holds a
            // comma and quotes, so it is wrapped in quotes and each inner quote is doubled.
            Assert.Equal("2026-03-10T10:00:00.0000000+00:00,a,\"Main \"\"core\"\", rack 1\",Down,Up,icmp,12", csv[1]);

            exporter.ExportHistoryJson(Path.Combine(dir, "h.json"), new[] { record });
            Assert.Equal("Main \"core\", rack 1", (string)JArray.Parse(File.ReadAllText(Path.Combine(dir, "h.json")))[0]["target_name"]);

            var stats = new[] { new TargetStatistics { TargetId = "a", Name = "A", UpPercent = 99.5, DownMinutes = 1.5, DownCount = 2 } };
            exporter.ExportStatsCsv(Path.Combine(dir, "s.csv"), stats);
            // The empty last field is the null average RTT, so the row still has all its columns.
            Assert.Equal("a,A,99.5,1.5,2,", File.ReadAllLines(Path.Combine(dir, "s.csv"))[1]);
            exporter.ExportStatsJson(Path.Combine(dir, "s.json"), stats);
            Assert.Equal(99.5, (double)JArray.Parse(File.ReadAllText(Path.Combine(dir, "s.json")))[0]["up_pct"]);

            exporter.CopyFile(Path.Combine(dir, "s.csv"), Path.Combine(dir, "copy.csv"));
            Assert.Equal(File.ReadAllText(Path.Combine(dir, "s.csv")), File.ReadAllText(Path.Combine(dir, "copy.csv")));
            // Copying a source that does not exist leaves an empty destination file instead of
            // throwing.
            exporter.CopyFile(Path.Combine(dir, "missing"), Path.Combine(dir, "empty.log"));
            Assert.Equal("", File.ReadAllText(Path.Combine(dir, "empty.log")));
        }

        [Fact]
        public void DiagnosticZipHoldsItsSectionsAndTheLogTail()
        {
            var (logger, _) = TestSetup.NewLogger();
            SpingPaths.EnsureAllDirectoriesExist();
            var log = Path.Combine(SpingPaths.LogDir, "diag-test.json.log");
            // Writes 100 bytes of filler and then a 17-byte line. With MaxLogBytes = 17, the tail
            // in the zip must be exactly that last line.
            File.WriteAllText(log, new string('x', 100) + "{\"event\":\"last\"}\n");
            // The "out" subdirectory is not created here, so Collect has to create the zip's
            // parent directory.
            var zipPath = Path.Combine(TestSetup.NewTempDir(), "out", "diag.zip");

            var collector = new DiagnosticCollector(logger);
            collector.Collect(zipPath, new DiagnosticReportRequest { AppVersion = "9.9", MaxLogBytes = 17, VoiceMuted = true });

            using (var zip = ZipFile.OpenRead(zipPath))
            {
                var names = zip.Entries.Select(e => e.FullName).ToList();
                foreach (var section in new[] { "environment.json", "sapi.json", "config.json", "state-snapshot.json", "healthcheck.json", "README.md" })
                    Assert.Contains(section, names);
                // LastSections lists exactly the zip's entries, in the same order.
                Assert.Equal(names, collector.LastSections);
                Assert.Equal("{\"event\":\"last\"}\n", Read(zip, "logs/diag-test.json.log"));
                Assert.Equal("9.9", (string)JObject.Parse(Read(zip, "environment.json"))["sping_version"]);
                Assert.True((bool)JObject.Parse(Read(zip, "state-snapshot.json"))["voice_muted"]);
                // The health check pings localhost over ICMP, so this assert needs a machine where
                // that ping succeeds.
                Assert.True((bool)JObject.Parse(Read(zip, "healthcheck.json"))["icmp_localhost"]["ok"]);
            }
        }

        private static string Read(ZipArchive zip, string entry)
        {
            // GetEntry returns null for a missing entry, so a missing section fails here with a
            // null reference.
            using (var reader = new StreamReader(zip.GetEntry(entry).Open())) return reader.ReadToEnd();
        }
    }
}
