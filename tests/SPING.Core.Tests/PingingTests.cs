/*
 * Tests the ping scheduler's worker lifecycle and the ICMP, TCP and HTTP pingers. Scheduler tests
 * use a pinger that always succeeds and records "id@host" plus the cancellation token of every
 * probe, so a test can tell which worker probed and whether Stop cancelled it. Because probes run
 * in the background, the queue is drained and then refilled by WaitUntil before asserting what is
 * probed after a change. The protocol tests use loopback, an OS-assigned TCP port and a stub HTTP
 * handler in place of a real server.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SPING.Core.Config;
using SPING.Core.Pinging;
using SPING.Core.State;
using Xunit;

namespace SPING.Core.Tests
{
    public class PingingTests
    {
        /// <summary>Answers every probe with success and records which hosts it was asked about.</summary>
        private sealed class RecordingPinger : IPinger
        {
            /// <summary>
            /// Concurrent queues because probes are enqueued from worker threads while the test
            /// thread reads them.
            /// </summary>
            public readonly ConcurrentQueue<string> Hosts = new ConcurrentQueue<string>();
            public readonly ConcurrentQueue<CancellationToken> Tokens = new ConcurrentQueue<CancellationToken>();

            public Task<PingResult> ExecuteAsync(TargetConfig target, CancellationToken ct)
            {
                Tokens.Enqueue(ct);
                Hosts.Enqueue(target.Id + "@" + target.Host);
                // Always reports success, so the state manager sees Up results and no probe ever
                // fails.
                return Task.FromResult(PingResult.Ok(target.Id, 1));
            }
        }

        private sealed class StubHandler : HttpMessageHandler
        {
            private readonly HttpStatusCode? _status;
            public StubHandler(HttpStatusCode? status) => _status = status;

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            {
                // No status: the server never answers.
                if (_status == null) await Task.Delay(Timeout.Infinite, ct);
                return new HttpResponseMessage(_status.Value);
            }
        }

        /// <summary>
        /// A 50 ms interval makes workers probe often enough for the waits to finish quickly.
        /// </summary>
        private static TargetConfig Target(string id, string host) =>
            new TargetConfig { Id = id, Name = id, Host = host, IntervalMs = 50 };

        [Fact]
        public void ApplyConfigAddsRemovesAndRestartsWorkers()
        {
            var (logger, _) = TestSetup.NewLogger();
            var pinger = new RecordingPinger();
            var state = new StateManager(logger, new GlobalConfig());
            using (var scheduler = new PingScheduler(pinger, logger, state, 100))
            {
                scheduler.Start(ConfigTests.Config(Target("a", "h1"), Target("b", "h1")));
                TestSetup.WaitUntil(() => pinger.Hosts.Contains("a@h1") && pinger.Hosts.Contains("b@h1"), "first probes");

                // From {a@h1, b@h1} to {b@h2, c@h1}: a is removed, b is restarted with its new
                // host and c is added, leaving two workers.
                scheduler.ApplyConfig(ConfigTests.Config(Target("b", "h2"), Target("c", "h1")));
                Assert.Equal(2, scheduler.WorkerCount);
                // Empties the queue so that only probes made after the apply are inspected.
                while (pinger.Hosts.TryDequeue(out _)) { }
                TestSetup.WaitUntil(() => pinger.Hosts.Contains("b@h2") && pinger.Hosts.Contains("c@h1"), "probes after the apply");
                Assert.DoesNotContain("a@h1", pinger.Hosts);
                Assert.DoesNotContain("b@h1", pinger.Hosts);

                scheduler.Stop();
                Assert.Equal(0, scheduler.WorkerCount);
            }
        }

        [Fact]
        public void NoWorkerOutlivesStop()
        {
            var (logger, _) = TestSetup.NewLogger();
            var pinger = new RecordingPinger();
            using (var scheduler = new PingScheduler(pinger, logger, new StateManager(logger, null), 100))
            {
                // Two targets with one id in a profile: the first is polled, and its loop is cancelled by Stop.
                scheduler.Start(ConfigTests.Config(Target("a", "h1"), Target("a", "h2")));
                TestSetup.WaitUntil(() => pinger.Hosts.Contains("a@h1"), "the first target's probe");
                scheduler.Stop();
                // Every token handed to the pinger must be cancelled once Stop returns.
                Assert.All(pinger.Tokens, t => Assert.True(t.IsCancellationRequested));

                // Once stopped, neither an apply nor an activation spawns a worker.
                var config = ConfigTests.Config(Target("b", "h1"));
                // After Stop, both calls must leave the worker count at zero.
                scheduler.ApplyConfig(config);
                scheduler.ActivateProfile(config.Profiles[0], config.Global);
                Assert.Equal(0, scheduler.WorkerCount);
            }
        }

        [Fact]
        public void ProfilesAreActivatedAndDeactivatedOnTheirOwn()
        {
            var (logger, _) = TestSetup.NewLogger();
            var pinger = new RecordingPinger();
            var config = ConfigTests.Config(Target("a", "h1"));
            // The second profile reuses target id "a" with another host; workers are counted per
            // profile, so both can run.
            var second = new ProfileConfig { Id = "q", Name = "Q", Active = false, Targets = { Target("a", "h9") } };
            config.Profiles.Add(second);
            using (var scheduler = new PingScheduler(pinger, logger, new StateManager(logger, null), 100))
            {
                scheduler.Start(config);
                Assert.Equal(1, scheduler.WorkerCount);
                scheduler.ActivateProfile(second, config.Global);
                // Activating an already active profile a second time adds no worker, so the count
                // stays at two.
                scheduler.ActivateProfile(second, config.Global);
                Assert.Equal(2, scheduler.WorkerCount);
                TestSetup.WaitUntil(() => pinger.Hosts.Contains("a@h9"), "the second profile's probe");

                // Removes only the first profile's worker; after the queue is drained, every new
                // probe must come from h9.
                scheduler.DeactivateProfile("p");
                Assert.Equal(1, scheduler.WorkerCount);
                while (pinger.Hosts.TryDequeue(out _)) { }
                TestSetup.WaitUntil(() => pinger.Hosts.Count >= 3, "more probes");
                Assert.All(pinger.Hosts, h => Assert.Equal("a@h9", h));
            }
        }

        [Fact]
        public async Task IcmpToLoopbackSucceeds()
        {
            var (logger, _) = TestSetup.NewLogger();
            var result = await new IcmpPinger(logger).ExecuteAsync(new TargetConfig { Id = "l", Host = "127.0.0.1", TimeoutMs = 2000 }, CancellationToken.None);
            // ErrorKind is passed as the assertion message so a failure shows why the ping failed.
            Assert.True(result.Success, result.ErrorKind);
            Assert.Equal("icmp", result.Protocol);
        }

        [Fact]
        public async Task TcpConnectsToAListeningPortAndIsRefusedByAClosedOne()
        {
            var (logger, _) = TestSetup.NewLogger();
            // Port 0 lets the OS choose a free port, which is read back from the endpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int open = ((IPEndPoint)listener.LocalEndpoint).Port;
            var pinger = new TcpPinger(logger);
            try
            {
                var ok = await pinger.ExecuteAsync(new TargetConfig { Id = "t", Host = "127.0.0.1", Port = open }, CancellationToken.None);
                Assert.True(ok.Success, ok.ErrorKind);
            }
            finally
            {
                // Stopping the listener before the next probe makes the same port refuse
                // connections.
                listener.Stop();
            }

            var refused = await pinger.ExecuteAsync(new TargetConfig { Id = "t", Host = "127.0.0.1", Port = open }, CancellationToken.None);
            Assert.Equal("ConnectionRefused", refused.ErrorKind);
            // With no Port set, the result must be ConnectFailure rather than ConnectionRefused.
            var noPort = await pinger.ExecuteAsync(new TargetConfig { Id = "t", Host = "127.0.0.1" }, CancellationToken.None);
            Assert.Equal("ConnectFailure", noPort.ErrorKind);
        }

        [Fact]
        public async Task HttpJudgesTheStatusAgainstTheExpectedListAndTimesOut()
        {
            var (logger, _) = TestSetup.NewLogger();
            var target = new TargetConfig { Id = "w", Url = "http://127.0.0.1/", TimeoutMs = 200 };

            // With no ExpectedStatus, a 302 still counts as success and its status code is
            // reported.
            var ok = await new HttpPinger(logger, new StubHandler(HttpStatusCode.Found)).ExecuteAsync(target, CancellationToken.None);
            Assert.True(ok.Success);
            Assert.Equal(302, ok.StatusCode);

            // The list is trimmed and the non-numeric "x" is tolerated, so only 204 is accepted:
            // 200 fails and 204 succeeds.
            target.ExpectedStatus = " 204, x";
            var unexpected = await new HttpPinger(logger, new StubHandler(HttpStatusCode.OK)).ExecuteAsync(target, CancellationToken.None);
            Assert.Equal(("UnexpectedStatus", 200), (unexpected.ErrorKind, unexpected.StatusCode.Value));
            var expected = await new HttpPinger(logger, new StubHandler(HttpStatusCode.NoContent)).ExecuteAsync(target, CancellationToken.None);
            Assert.True(expected.Success);

            // The stub never answers, so the 200 ms TimeoutMs is reported as a "Timeout" result
            // rather than thrown.
            var timeout = await new HttpPinger(logger, new StubHandler(null)).ExecuteAsync(target, CancellationToken.None);
            Assert.Equal("Timeout", timeout.ErrorKind);
            using (var cts = new CancellationTokenSource())
            {
                cts.Cancel();
                // A caller token that is already cancelled must propagate as an exception, unlike
                // the internal timeout.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new HttpPinger(logger, new StubHandler(null)).ExecuteAsync(target, cts.Token));
            }
        }

        [Fact]
        public void FactoryChoosesThePingerByEffectiveProtocol()
        {
            var (logger, _) = TestSetup.NewLogger();
            using (var factory = new PingerFactory(logger))
            {
                // The protocol is trimmed and matched without regard to case; unknown ("udp") or
                // missing protocols fall back to ICMP.
                Assert.IsType<TcpPinger>(factory.Create(new TargetConfig { Protocol = " TCP " }));
                Assert.IsType<HttpPinger>(factory.Create(new TargetConfig { Protocol = "http" }));
                Assert.IsType<IcmpPinger>(factory.Create(new TargetConfig { Protocol = "udp" }));
                Assert.IsType<IcmpPinger>(factory.Create(new TargetConfig()));
            }
        }
    }
}
