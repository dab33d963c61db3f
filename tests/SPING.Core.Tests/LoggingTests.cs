/*
 * Tests the logging stack: the JSON-lines file sink's rotation and purge, the global level manager
 * with its timed verbose levels, level filtering and correlation ids in the Logger, and the live
 * and composite sinks. The file sink gets a clock delegate, so tests can move time without
 * waiting. LogLevelManager is static shared state, so each test that changes it resets it in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SPING.Core.Correlation;
using SPING.Core.Logging;
using Xunit;

namespace SPING.Core.Tests
{
    public class LoggingTests
    {
        /// <summary>
        /// Rotated file names use this instant's local date, through Stamp.
        /// </summary>
        private static readonly DateTimeOffset Day1 = new DateTimeOffset(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);

        private static LogEntry Entry(string @event) => new LogEntry { Timestamp = Day1, Level = "info", Event = @event, Service = "test" };

        private static string[] Files(string dir) => Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n).ToArray();

        /// <summary>
        /// Gives the local date as yyyyMMdd, the same format the sink puts into rotated file names.
        /// </summary>
        private static string Stamp(DateTimeOffset day) => day.LocalDateTime.ToString("yyyyMMdd");

        [Fact]
        public void FileSinkRotatesByDayAndPurgesByAgeAndCount()
        {
            var dir = TestSetup.NewTempDir();
            var now = Day1;
            // Rotated files of earlier days: two past the 30-day retention, three inside it.
            foreach (var days in new[] { 40, 31, 5, 4, 3 })
                File.WriteAllText(Path.Combine(dir, "app." + Stamp(Day1.AddDays(-days)) + ".json.log"), "{}\n");
            var options = new LogRotationOptions { RetentionDays = 30, MaxFiles = 3 };
            // The clock reads the captured variable now, so changing now between writes makes the
            // sink see a new day.
            using (var sink = new JsonLinesLogSink(Path.Combine(dir, "app.json.log"), options, () => now))
            {
                sink.Write(Entry("first"));
                now = Day1.AddDays(1);
                // The first write after the day changes rotates the current file into
                // app.<Day1>.json.log and then applies the purge.
                sink.Write(Entry("second"));
            }

            // The day just closed makes four kept files, so the oldest inside the retention goes too.
            var expected = new[] { 4, 3, 0 }.Select(d => "app." + Stamp(Day1.AddDays(-d)) + ".json.log").Concat(new[] { "app.json.log" });
            Assert.Equal(expected.OrderBy(n => n), Files(dir));
            Assert.Contains("\"first\"", File.ReadAllText(Path.Combine(dir, "app." + Stamp(Day1) + ".json.log")));
            var events = File.ReadAllLines(Path.Combine(dir, "app.json.log")).Select(l => (string)JObject.Parse(l)["event"]);
            // The sink records its own rotation and purge as the first entries of the new current
            // file, before "second".
            Assert.Equal(new[] { "log.rotation.rotated", "log.rotation.purged", "second" }, events);
        }

        [Fact]
        public void FileSinkRotatesBySize()
        {
            var dir = TestSetup.NewTempDir();
            // Of two files from yesterday, the count limit keeps the later one, with no suffix.
            var yesterday = Stamp(Day1.AddDays(-1));
            foreach (var stamp in new[] { "-090000-1", "-230000" })
                File.WriteAllText(Path.Combine(dir, "app." + yesterday + stamp + ".json.log"), "{}\n");
            // In size mode the sink rotates once the current file would pass 300 bytes. A
            // RetentionDays of 0 purges nothing by age, since yesterday's later file survives.
            var options = new LogRotationOptions { Mode = RotationMode.Size, MaxSizeBytes = 300, RetentionDays = 0, MaxFiles = 1 };
            using (var sink = new JsonLinesLogSink(Path.Combine(dir, "app.json.log"), options, () => Day1))
            {
                // Six entries add up to more than 300 bytes several times over, which forces
                // several rotations.
                for (int i = 0; i < 6; i++) sink.Write(Entry("entry-" + i));
            }
            var files = Files(dir);
            Assert.Equal(new[] { "app." + yesterday + "-230000.json.log" }, files.Where(f => f.Contains(yesterday)));
            Assert.True(files.Length >= 4, string.Join(", ", files));
            // The 400-byte slack allows one entry to push a file past the limit before it rotates.
            Assert.All(Directory.GetFiles(dir), f => Assert.True(new FileInfo(f).Length <= 300 + 400, f));
            // The clock is frozen, so rotations in the same second get a time stamp plus a counter
            // suffix such as -1.
            Assert.Contains("app." + Day1.LocalDateTime.ToString("yyyyMMdd-HHmmss") + "-1.json.log", files);
        }

        [Fact]
        public void LevelManagerRefusesVerboseLevelsWithoutATtlAndRevertsAfterIt()
        {
            // Sets a known start level, because any earlier test may have changed the shared
            // level.
            LogLevelManager.ResetForTests(LogLevel.Warn);
            var reverted = new System.Threading.ManualResetEventSlim();
            EventHandler<LogLevel> onChange = (s, level) => { if (level == LogLevel.Warn) reverted.Set(); };
            LogLevelManager.LevelChanged += onChange;
            try
            {
                Assert.Throws<ArgumentException>(() => LogLevelManager.Set(LogLevel.Debug));
                // A zero TTL is refused too, even for Info, not only for the verbose levels.
                Assert.Throws<ArgumentException>(() => LogLevelManager.Set(LogLevel.Info, TimeSpan.Zero));
                LogLevelManager.Set(LogLevel.Trace, TimeSpan.FromMilliseconds(200));
                Assert.Equal(LogLevel.Trace, LogLevelManager.CurrentLevel);
                // After the 200 ms TTL the level falls back to the one it had before, Warn, and
                // raises LevelChanged. The 30 s wait only bounds a slow run.
                Assert.True(reverted.Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal(LogLevel.Warn, LogLevelManager.CurrentLevel);
            }
            finally
            {
                LogLevelManager.LevelChanged -= onChange;
                LogLevelManager.ResetForTests();
            }
        }

        [Fact]
        public void LoggerDropsEntriesBelowTheLevelAndStampsTheCorrelationId()
        {
            var (logger, live) = TestSetup.NewLogger();
            LogLevelManager.ResetForTests(LogLevel.Warn);
            try
            {
                logger.Info("dropped", "test");
                // Error passes the Warn level, but this entry with an empty event name is not
                // expected among the entries below.
                logger.Error("", "test");
                using (CorrelationContext.BeginScope("outer"))
                {
                    using (CorrelationContext.BeginScope())
                        logger.Warn("inner", null, ex: new InvalidOperationException("boom"));
                    // Once the inner scope ends, the outer scope's "outer" id applies again.
                    logger.Error("kept", "test");
                }
                // After both scopes end, entries carry no correlation id.
                logger.Error("unscoped", "test");
            }
            finally
            {
                LogLevelManager.ResetForTests();
            }
            var entries = live.Snapshot();
            Assert.Equal(new[] { "inner", "kept", "unscoped" }, entries.Select(e => e.Event));
            Assert.Equal(("warn", "system", "boom"), (entries[0].Level, entries[0].Service, entries[0].Error.Message));
            Assert.Equal(8, entries[0].CorrelationId.Length);
            Assert.Equal("outer", entries[1].CorrelationId);
            Assert.Null(entries[2].CorrelationId);
        }

        [Fact]
        public void LiveSinkKeepsItsCapacityAndCompositeGoesOnPastAThrowingSink()
        {
            var live = new LiveLogSink(capacity: 3);
            var added = new List<string>();
            live.EntryAdded += (s, e) => added.Add(e.Event);
            using (var composite = new CompositeLogSink(new ThrowingSink(), live))
            {
                foreach (var name in new[] { "a", "b", "c", "d" }) composite.Write(Entry(name));
                // With capacity 3 the live sink keeps the newest three. EntryAdded still fired for
                // all four, and the throwing sink before it did not stop any of the writes.
                Assert.Equal(new[] { "b", "c", "d" }, live.Snapshot().Select(e => e.Event));
                Assert.Equal(4, added.Count);
            }
            // Disposing the composite also disposed the live sink, although the throwing sink's
            // Dispose threw. A disposed live sink ignores writes.
            live.Write(Entry("after dispose"));
            Assert.Empty(live.Snapshot());
        }

        /// <summary>
        /// Both of its members throw, to check that the composite carries on past a failing sink.
        /// </summary>
        private sealed class ThrowingSink : ILogSink
        {
            public void Write(LogEntry entry) => throw new IOException("disk full");
            public void Dispose() => throw new IOException("disk full");
        }
    }
}
