/*
 * Tests the config pipeline: reading a file and migrating the older top-level "targets" layout
 * into profiles, writing it back, validating with errors and warnings, diffing two configs, and
 * the watcher that reloads an edited file. The helpers Config and Icmp build a version 2 config
 * with one profile and minimal targets, which the validator and watcher tests start from. Tests
 * that touch disk work in a directory from TestSetup.NewTempDir and write there with ConfigWriter
 * or File.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SPING.Core.Config;
using Xunit;

namespace SPING.Core.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Puts every given target, in argument order, into the single profile "p". Validator
        /// messages index targets by this order: in the bad config below, the second Icmp("a") is
        /// reported as targets[1].
        /// </summary>
        internal static SpingConfig Config(params TargetConfig[] targets) => new SpingConfig
        {
            Version = 2,
            Global = new GlobalConfig(),
            Profiles = new List<ProfileConfig> { new ProfileConfig { Id = "p", Name = "P", Targets = targets.ToList() } },
        };

        /// <summary>
        /// Has no Protocol and no Port. The validator tests treat such a target as ICMP: it needs
        /// only a Host, and target "i" below, which has none, fails on the host alone.
        /// </summary>
        internal static TargetConfig Icmp(string id) => new TargetConfig { Id = id, Name = id, Host = "127.0.0.1" };

        [Fact]
        public void V1FileIsMigratedWrittenAsProfilesAndReadBackToTheSameTargets()
        {
            var dir = TestSetup.NewTempDir();
            var v1 = Path.Combine(dir, "v1.json");
            // The text starts with a byte-order mark, so the reader must skip it. It has no
            // version and a top-level "targets" array, which makes it the v1 layout that the
            // reader migrates.
            File.WriteAllText(v1, "\uFEFF{ \"targets\": [ { \"id\": \"a\", \"name\": \"A\", \"host\": \"127.0.0.1\" }, " +
                "{ \"id\": \"b\", \"name\": \"B\", \"protocol\": \"tcp\", \"host\": \"127.0.0.1\", \"port\": 80 } ] }");

            var config = new ConfigReader().Read(v1);
            Assert.True(config.WasMigratedFromV1);
            Assert.Equal(2, config.Version);
            // Migration puts both v1 targets into one profile and keeps their order.
            Assert.Equal(new[] { "a", "b" }, config.Profiles.Single().Targets.Select(t => t.Id));
            // A second migration finds a version 2 config with profiles and leaves it alone.
            Assert.False(ConfigMigrator.MigrateIfNeeded(config));

            var v2 = Path.Combine(dir, "v2.json");
            // Writes the migrated config, so the file checked below is the v2 form.
            new ConfigWriter().Write(v2, config);
            var json = JObject.Parse(File.ReadAllText(v2));
            // The written JSON drops the top-level targets and holds a profile with id "default".
            // The in-memory Targets list still exists after the write, so writing does not clear
            // it.
            Assert.Null(json["targets"]);
            Assert.Equal("default", (string)json["profiles"][0]["id"]);
            Assert.NotNull(config.Targets);

            var again = new ConfigReader().Read(v2);
            // Reading a file that already has profiles is not a migration.
            Assert.False(again.WasMigratedFromV1);
            var target = again.Profiles.Single().Targets[1];
            // The tcp protocol and port 80 of the second v1 target survive the migrate, write and
            // read round trip.
            Assert.Equal(("b", "tcp", 80), (target.Id, target.Protocol, target.Port.Value));
        }

        [Fact]
        public void ReaderReportsAMissingFileAndAnEmptyOne()
        {
            var dir = TestSetup.NewTempDir();
            Assert.Throws<FileNotFoundException>(() => new ConfigReader().Read(Path.Combine(dir, "none.json")));
            File.WriteAllText(Path.Combine(dir, "null.json"), "null");
            // A file whose JSON is the literal null is refused with a reader exception instead of
            // giving back a null config.
            Assert.Throws<JsonReaderException>(() => new ConfigReader().Read(Path.Combine(dir, "null.json")));
        }

        [Fact]
        public void ValidatorAcceptsAGoodConfigAndReportsErrorsAndWarnings()
        {
            // The upper-case "HTTP" is accepted, so the protocol check ignores case at least here.
            // A valid config also gives no warnings.
            var good = Config(Icmp("a"), new TargetConfig { Id = "b", Name = "B", Protocol = "HTTP", Url = "http://127.0.0.1/" });
            var ok = new ConfigValidator().Validate(good);
            Assert.True(ok.IsValid);
            Assert.Empty(ok.Warnings);

            // Three faults in one config: a duplicated id, a target "c" with no name, and a
            // timeout equal to its interval.
            var bad = Config(Icmp("a"), Icmp("a"), new TargetConfig { Id = "c", Host = "127.0.0.1", IntervalMs = 1000, TimeoutMs = 1000 });
            bad.Global.Language = "fr";
            bad.Global.Logging.Rotation = "weekly";
            // The unknown language and rotation only warn, while a negative max_files is an error
            // and makes the config invalid.
            bad.Global.Logging.MaxFiles = -1;
            var result = new ConfigValidator().Validate(bad);
            Assert.False(result.IsValid);
            Assert.Contains(result.Errors, e => e.Contains("targets[1].id 'a' is duplicated"));
            Assert.Contains(result.Errors, e => e.Contains("targets[2].name is missing"));
            Assert.Contains(result.Errors, e => e.Contains("max_files"));
            Assert.Contains(result.Warnings, w => w.Contains("language 'fr'"));
            Assert.Contains(result.Warnings, w => w.Contains("rotation 'weekly'"));
            // The timeout check uses >=, so a timeout equal to the interval is enough to warn. It
            // is a warning, not an error.
            Assert.Contains(result.Warnings, w => w.Contains("targets[2] timeout_ms (1000) >= interval_ms (1000)"));
        }

        [Fact]
        public void ValidatorBoundsPassAtTheLimitAndFailBelowIt()
        {
            // 100 ms intervals, 50 ms timeouts and thresholds of 1 are the lowest values that
            // still pass.
            var atLimit = Config(new TargetConfig { Id = "a", Name = "A", Host = "h", IntervalMs = 100, TimeoutMs = 50, SuccessThreshold = 1, FailureThreshold = 1 });
            atLimit.Global.DefaultIntervalMs = 100;
            atLimit.Global.DefaultTimeoutMs = 50;
            Assert.True(new ConfigValidator().Validate(atLimit).IsValid);

            var below = Config(new TargetConfig { Id = "a", Name = "A", Host = "h", IntervalMs = 99, TimeoutMs = 49, SuccessThreshold = 0, FailureThreshold = 0 });
            below.Global.DefaultIntervalMs = 99;
            below.Global.DefaultTimeoutMs = 49;
            below.Global.DefaultSuccessThreshold = 0;
            below.Global.DefaultFailureThreshold = 0;
            below.Global.Logging.MaxSizeMb = 0;
            // Nine values one below their limits: the target's interval, timeout, success and
            // failure thresholds (4), the same four global defaults (4), and max_size_mb of 0 (1).
            // Each gives one error, and 9 shows that none is merged with or hides another. The
            // timeout of 49 stays below the interval of 99, so no timeout warning is involved.
            Assert.Equal(9, new ConfigValidator().Validate(below).Errors.Count);
        }

        [Fact]
        public void ValidatorChecksWhatEachProtocolRequires()
        {
            var config = Config(
                new TargetConfig { Id = "i", Name = "I" },
                new TargetConfig { Id = "t1", Name = "T", Protocol = "tcp", Host = "h" },
                new TargetConfig { Id = "t2", Name = "T", Protocol = "tcp", Host = "h", Port = 65536 },
                new TargetConfig { Id = "h1", Name = "H", Protocol = "http" },
                new TargetConfig { Id = "h2", Name = "H", Protocol = "http", Url = "/status" },
                new TargetConfig { Id = "u", Name = "U", Protocol = "udp" });
            var errors = new ConfigValidator().Validate(config).Errors;
            // One error per target, in target order, each ending with its id. The cases are: a
            // missing host, a tcp target without a port, a port above 65535, an http target
            // without a url, a relative url, and an unknown protocol.
            Assert.Equal(new[]
            {
                "targets[0].host is missing or empty (id=i)",
                "targets[1].port is required for tcp (id=t1)",
                "targets[2].port must be 1-65535 (was 65536) (id=t2)",
                "targets[3].url is required for http (id=h1)",
                "targets[4].url must be an absolute http(s) URL (was '/status') (id=h2)",
                "targets[5].protocol 'udp' is unknown; use icmp/tcp/http (id=u)",
            }, errors);
        }

        [Fact]
        public void DiffReportsAddedRemovedModifiedAndGlobalChanges()
        {
            // Target "d" starts out disabled, and "a", "b" and "c" are plain ICMP targets.
            var oldCfg = new SpingConfig
            {
                Global = new GlobalConfig { DefaultIntervalMs = 500 },
                Targets = new List<TargetConfig> { Icmp("a"), Icmp("b"), Icmp("c"), new TargetConfig { Id = "d", Enabled = false } },
            };
            var b = Icmp("b");
            b.Port = 7;
            b.TimeoutMs = 900;
            var newCfg = new SpingConfig
            {
                Global = new GlobalConfig { DefaultIntervalMs = 1000, Voice = "Japanese" },
                Targets = new List<TargetConfig> { Icmp("c"), b, new TargetConfig { Id = "d" } },
            };

            var diff = ConfigDiffCalculator.Compute(oldCfg, newCfg);
            // "d" was present but disabled in the old config and is enabled in the new one, yet
            // the diff reports it as added. A disabled target therefore counts as absent.
            Assert.Equal(new[] { "d" }, diff.Added.Select(t => t.Id));
            // Removed holds ids only, while Added holds whole targets.
            Assert.Equal(new[] { "a" }, diff.Removed);
            var change = Assert.Single(diff.Modified);
            Assert.Equal("b", change.TargetId);
            // Only b's changed fields are listed, by their JSON names. "c" moved from third place
            // to first without being reported, so a change of order is not a modification.
            Assert.Equal(new[] { "port", "timeout_ms" }, change.ChangedFields);
            Assert.True(diff.HasGlobalChanges);
            Assert.Equal("500→1000", diff.ChangedGlobalFields["default_interval_ms"]);
            // A global change is shown as old→new, with a missing old value written as "(null)".
            // The count of 2 shows that unchanged defaults are left out.
            Assert.Equal("(null)→Japanese", diff.ChangedGlobalFields["voice"]);
            Assert.Equal(2, diff.ChangedGlobalFields.Count);
        }

        [Fact]
        public void WatcherReloadsAGoodEditAndKeepsTheOldConfigOnABadOne()
        {
            var path = Path.Combine(TestSetup.NewTempDir(), "config.json");
            var initial = Config(Icmp("a"));
            new ConfigWriter().Write(path, initial);
            var (logger, _) = TestSetup.NewLogger();
            // The debounce is cut to 50 ms so each edit reloads quickly. The initial config is
            // passed in as the watcher's starting Current.
            using (var watcher = new ConfigWatcher(path, new ConfigReader(), new ConfigValidator(), logger, initial) { DebounceMs = 50 })
            {
                var reloaded = new List<SpingConfig>();
                var errors = new List<ConfigErrorArgs>();
                // The lists are locked because the test thread polls them while the watcher's
                // events add to them.
                watcher.ConfigReloaded += (s, c) => { lock (reloaded) reloaded.Add(c); };
                watcher.ConfigError += (s, e) => { lock (errors) errors.Add(e); };

                new ConfigWriter().Write(path, Config(Icmp("a"), Icmp("b")));
                TestSetup.WaitUntil(() => { lock (reloaded) return reloaded.Count > 0; }, "ConfigReloaded");
                var good = watcher.Current;
                // A valid edit raises ConfigReloaded and replaces Current.
                Assert.Equal(new[] { "a", "b" }, good.Profiles[0].Targets.Select(t => t.Id));

                // Target "x" has no name or host. Validation fails, so ConfigError carries the
                // errors and no exception.
                new ConfigWriter().Write(path, Config(new TargetConfig { Id = "x" }));
                TestSetup.WaitUntil(() => { lock (errors) return errors.Count > 0; }, "ConfigError on an invalid config");
                Assert.NotEmpty(errors[0].Errors);
                Assert.Null(errors[0].Exception);

                // Truncated JSON fails while parsing, so the error carries an exception. Current
                // is still the same instance as the last good config.
                File.WriteAllText(path, "{ \"version\": ");
                TestSetup.WaitUntil(() => { lock (errors) return errors.Any(e => e.Exception != null); }, "ConfigError on a JSON error");
                Assert.Same(good, watcher.Current);

                // An editor's save: a temporary file renamed onto the config.
                new ConfigWriter().Write(path + ".tmp", Config(Icmp("c")));
                // File.Replace moves the temporary file over the config, so the watcher must also
                // react to a rename, not only to writes.
                File.Replace(path + ".tmp", path, null);
                TestSetup.WaitUntil(() => watcher.Current.Profiles[0].Targets[0].Id == "c", "a reload after a save by rename");
            }
        }
    }
}
