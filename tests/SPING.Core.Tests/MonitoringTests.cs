/*
 * Tests MonitoringService end to end against a real config file and a JSON-lines log file in a
 * fresh temporary directory. Each test writes a config, starts the service from that path, then
 * checks the events, snapshots, history records and rewritten file that follow. The service logs
 * to a file sink and a live sink through a composite logger, and also receives both sinks
 * directly. Polling runs on other threads, so results that arrive asynchronously are awaited with
 * TestSetup.WaitUntil.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SPING.Core.Config;
using SPING.Core.History;
using SPING.Core.Logging;
using SPING.Core.Monitoring;
using SPING.Core.State;
using Xunit;

namespace SPING.Core.Tests
{
    public class MonitoringTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own directory, so config and log files never collide between
        /// tests.
        /// </summary>
        private readonly string _path = Path.Combine(TestSetup.NewTempDir(), "config.json");
        private readonly JsonLinesLogSink _file;
        private readonly LiveLogSink _live = new LiveLogSink();
        private readonly MonitoringService _service;

        public MonitoringTests()
        {
            // The log file sits beside the config file, in the same per-test directory.
            _file = new JsonLinesLogSink(Path.Combine(Path.GetDirectoryName(_path), "app.json.log"));
            _service = new MonitoringService(new Logger(new CompositeLogSink(_file, _live)), _live, _file);
        }

        public void Dispose()
        {
            // The service is disposed first, while the file sink it logs to is still open.
            _service.Dispose();
            _file.Dispose();
        }

        /// <summary>Two profiles polling 127.0.0.1 quickly; the second one starts inactive.</summary>
        private ValidationResult Start(bool muted = false)
        {
            // The 100 ms interval and thresholds of 1 mean a single probe confirms a state, which
            // keeps the waits short.
            var config = new SpingConfig
            {
                Version = 2,
                Global = new GlobalConfig { DefaultIntervalMs = 100, DefaultTimeoutMs = 50, DefaultSuccessThreshold = 1, DefaultFailureThreshold = 1, Muted = muted },
                Profiles = new List<ProfileConfig>
                {
                    new ProfileConfig { Id = "p1", Name = "One", Targets = { ConfigTests.Icmp("loop") } },
                    new ProfileConfig { Id = "p2", Name = "Two", Active = false, Targets = { ConfigTests.Icmp("loop2") } },
                },
            };
            // The config is written to disk first because Start reads it from the path, not from
            // the object.
            new ConfigWriter().Write(_path, config);
            return _service.Start(_path);
        }

        [Fact]
        public void AStateChangeIsRaisedAndLandsInTheHistory()
        {
            var changes = new List<StateChangedEventArgs>();
            // StateChanged is raised from polling threads, so the list is locked both here and
            // where it is read.
            _service.StateChanged += (s, e) => { lock (changes) changes.Add(e); };
            Assert.True(Start().IsValid);
            TestSetup.WaitUntil(() => { lock (changes) return changes.Count > 0; }, "StateChanged");

            Assert.Equal(("loop", StateValue.Up, "p1"), (changes[0].Target.Id, changes[0].To, changes[0].ProfileId));
            // Reads the last five minutes of history for "loop"; the last record must be the first
            // transition, from Unknown to Up.
            var record = new HistoryReader().Read(DateTimeOffset.Now.AddMinutes(-5), DateTimeOffset.Now, "loop").Last();
            Assert.Equal(("Unknown", "Up", "icmp"), (record.FromState, record.ToState, record.Protocol));
            // Only the active profile's targets appear, so "loop2" from the inactive p2 is absent.
            Assert.Equal(new[] { "loop" }, _service.SnapshotTargets().Select(t => t.Target.Id));
            Assert.Equal(StateValue.Up, _service.SnapshotTargetsFor("p1").Single().State.Confirmed);
        }

        [Fact]
        public void ProfileTogglesAreWrittenToTheFileAndAppliedToPolling()
        {
            Start();
            var reloads = 0;
            _service.ConfigReloaded += (s, c) => reloads++;

            // Activation must both rewrite the file and start polling, so the file is checked at
            // once and the poll is awaited.
            _service.ActivateProfile("p2");
            Assert.True(new ConfigReader().Read(_path).Profiles[1].Active);
            TestSetup.WaitUntil(() => _service.SnapshotTargetsFor("p2").Single().State != null, "p2 polled");
            Assert.True(reloads >= 1);

            _service.DeactivateProfile("p1");
            Assert.False(new ConfigReader().Read(_path).Profiles[0].Active);
            // Deactivation clears the target's state at once; no wait is needed before this check.
            Assert.Null(_service.SnapshotTargetsFor("p1").Single().State);
            // Profiles keep config order: p1 is now inactive and p2 active.
            Assert.Equal(new[] { false, true }, _service.SnapshotProfiles().Select(p => p.IsActive));
            Assert.Equal(new[] { "loop2" }, _service.SnapshotTargets().Select(t => t.Target.Id));
        }

        [Fact]
        public void SaveConfigWritesAValidConfigAndRefusesAnInvalidOne()
        {
            Start();
            var valid = ConfigTests.Config(ConfigTests.Icmp("saved"));
            Assert.True(_service.SaveConfig(valid).IsValid);
            Assert.Equal("saved", new ConfigReader().Read(_path).Profiles[0].Targets[0].Id);

            // A target with only an Id is expected to fail validation, and the file must keep the
            // previously saved config.
            Assert.False(_service.SaveConfig(ConfigTests.Config(new TargetConfig { Id = "bad" })).IsValid);
            Assert.Equal("saved", new ConfigReader().Read(_path).Profiles[0].Targets[0].Id);
        }

        [Fact]
        public void MutedStartsFromTheConfigAndRaisesMutedChangedOncePerChange()
        {
            Start(muted: true);
            Assert.True(_service.Muted);
            var raised = new List<bool>();
            _service.MutedChanged += (s, m) => raised.Add(m);
            // Setting the same value twice raises nothing the second time, so only the two real
            // changes are recorded.
            _service.Muted = false;
            _service.Muted = false;
            _service.Muted = true;
            Assert.Equal(new[] { false, true }, raised);
        }

        [Fact]
        public void AnInvalidConfigDoesNotStartAndSetLogLevelNeedsATtlForTrace()
        {
            // The tcp target here has no Port; Start is expected to refuse the config, leave the
            // service stopped and expose no targets.
            new ConfigWriter().Write(_path, ConfigTests.Config(new TargetConfig { Id = "x", Name = "X", Protocol = "tcp", Host = "127.0.0.1" }));
            Assert.False(_service.Start(_path).IsValid);
            Assert.False(_service.IsRunning);
            Assert.Empty(_service.SnapshotTargets());

            // Trace is refused without a time-to-live, while Warn is applied to the process-wide
            // LogLevelManager and then reset.
            Assert.Throws<ArgumentException>(() => _service.SetLogLevel(LogLevel.Trace));
            _service.SetLogLevel(LogLevel.Warn);
            Assert.Equal(LogLevel.Warn, LogLevelManager.CurrentLevel);
            LogLevelManager.ResetForTests();
        }
    }
}
