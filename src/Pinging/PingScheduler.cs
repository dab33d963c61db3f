/*
 * Runs one background ping loop per enabled target and keeps that set of loops in line with the
 * configuration. Start creates workers for every active profile. ApplyConfig later compares the
 * desired set with the running workers and removes, restarts or adds them. ActivateProfile and
 * DeactivateProfile add or remove the workers of one profile, and Stop cancels all of them.
 * Workers live in a concurrent dictionary keyed by profile id plus target id, and every change to
 * that set runs under one apply lock, so these calls never interleave. Each worker that is added
 * or removed is mirrored into the StateManager with AddTarget or RemoveTarget.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SPING.Core.Config;
using SPING.Core.Correlation;
using SPING.Core.Logging;
using SPING.Core.State;

namespace SPING.Core.Pinging
{
    /// <summary>
    /// Owns the set of <see cref="PingWorker"/>s, one per target. Manages task lifetime, cancellation,
    /// and coordination at stop.
    /// </summary>
    public sealed class PingScheduler : IDisposable
    {
        // Separator for the per-target scoping key "profileId<Sep>targetId" (U+001F is not a plausible
        // character inside an id). Used so two profiles can carry an identical target id without one worker
        // overwriting / stop-racing another in the shared _workers dictionary.
        private const char Sep = '\u001F';

        /// <summary>
        /// Keys come from ScopedKey. Each handle holds what is needed to cancel the worker, wait
        /// for it and later diff its settings. WorkerCount reads this dictionary without taking the
        /// apply lock.
        /// </summary>
        private readonly ConcurrentDictionary<string, WorkerHandle> _workers =
            new ConcurrentDictionary<string, WorkerHandle>(StringComparer.Ordinal);
        private readonly IPingerFactory _pingerFactory;
        private readonly ILogger _logger;
        private readonly StateManager _stateManager;
        private readonly int _retryDelayMs;
        /// <summary>
        /// Serializes Start, ApplyConfig, ActivateProfile, DeactivateProfile, the snapshot step of
        /// Stop and the disposed flag, so each diff sees a stable set of workers.
        /// </summary>
        private readonly object _applyLock = new object();

        private SpingConfig? _lastAppliedConfig;

        /// <summary>
        /// Both values are captured once at Start for the stop log. Runtime is measured from this
        /// instant, and the logged target count is the one from Start, not the current number of
        /// workers.
        /// </summary>
        private DateTimeOffset _startedAt;
        private int _initialTargetCount;
        /// <summary>
        /// _started blocks a second Start and makes Stop, ApplyConfig and ActivateProfile do
        /// nothing until Start has run. _disposed is only ever set, never cleared.
        /// </summary>
        private bool _started;
        private bool _disposed;

        /// <summary>The per-target key: <c>profileId + Sep + targetId</c>.</summary>
        internal static string ScopedKey(string profileId, string targetId) =>
            profileId + Sep + (targetId ?? "");

        /// <summary>
        /// Production constructor: every PingWorker gets a 5000 ms retry delay.
        /// </summary>
        public PingScheduler(IPingerFactory pingerFactory, ILogger logger, StateManager stateManager)
            : this(pingerFactory, logger, stateManager, retryDelayMs: 5000)
        {
        }

        /// <summary>Constructor with a configurable retry delay.</summary>
        internal PingScheduler(IPingerFactory pingerFactory, ILogger logger,
            StateManager stateManager, int retryDelayMs)
        {
            _pingerFactory = pingerFactory ?? throw new ArgumentNullException(nameof(pingerFactory));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));
            _retryDelayMs = retryDelayMs;
        }

        /// <summary>
        /// Every target shares the single given IPinger through SinglePingerFactory.
        /// </summary>
        internal PingScheduler(IPinger pinger, ILogger logger, StateManager stateManager, int retryDelayMs)
            : this(new SinglePingerFactory(pinger), logger, stateManager, retryDelayMs)
        {
        }

        public void Start(IEnumerable<TargetConfig> targets, GlobalConfig global)
        {
            if (targets == null) throw new ArgumentNullException(nameof(targets));
            if (global == null) throw new ArgumentNullException(nameof(global));
            // Wraps the flat target list as a config without profiles, so ResolveActiveProfiles
            // yields it under the empty profile id.
            var config = new SpingConfig { Version = 1, Global = global, Targets = targets.ToList() };
            Start(config);
        }

        public void Start(SpingConfig config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            // A missing Global falls back to default settings instead of failing.
            var global = config.Global ?? new GlobalConfig();

            lock (_applyLock)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(PingScheduler));
                // Start can run again after Stop; only a second Start with no Stop in between
                // throws.
                if (_started) throw new InvalidOperationException("PingScheduler is already started");

                int targetsCount = 0;
                foreach (var (profileId, name, targets) in ResolveActiveProfiles(config))
                {
                    foreach (var target in targets)
                    {
                        // Disabled targets and targets without an id get neither a worker nor a
                        // state entry.
                        if (target == null || !target.Enabled) continue;
                        if (string.IsNullOrEmpty(target.Id)) continue;
                        // A second target with the same id in one profile is skipped, as in
                        // ActivateProfile, so no running worker's handle is overwritten.
                        if (_workers.ContainsKey(ScopedKey(profileId, target.Id))) continue;
                        SpawnWorker(profileId, target, global);
                        _stateManager.AddTarget(target.Id, profileId);
                        targetsCount++;
                    }
                    // target_count in this log is the size of the profile's whole list, including
                    // skipped entries, unlike targetsCount, which counts only spawned workers.
                    _logger.Info("profile.activate", "monitor", null,
                        new Dictionary<string, object?> { { "profile_id", profileId }, { "name", name }, { "target_count", targets.Count } });
                }

                _startedAt = DateTimeOffset.Now;
                _initialTargetCount = targetsCount;
                _started = true;
                _lastAppliedConfig = config;
                _logger.Info("system.scheduler.start", "system", null,
                    new Dictionary<string, object?> { { "targets_count", targetsCount } });
            }
        }

        public void ApplyConfig(SpingConfig config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            var global = config.Global ?? new GlobalConfig();

            lock (_applyLock)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(PingScheduler));
                // Before Start or after Stop there are no workers to keep in line, and any spawned
                // here would outlive Stop and Dispose.
                if (!_started) return;
                using (CorrelationContext.BeginScope(null)) // global — no correlation needed
                {
                // Build the new desired set of (profileId, target) pairs from the apply (only Active profiles).
                var newProfileTargets = new Dictionary<string, (string ProfileId, TargetConfig Target)>(StringComparer.Ordinal);
                // Keys are ScopedKey values, so a duplicate id inside one profile keeps only the
                // later target, while the same id in two profiles gives two separate entries.
                foreach (var (profileId, _, targets) in ResolveActiveProfiles(config))
                    foreach (var target in targets)
                    {
                        if (target == null || !target.Enabled || string.IsNullOrEmpty(target.Id)) continue;
                        newProfileTargets[ScopedKey(profileId, target.Id)] = (profileId, target);
                    }

                // The running keys are snapshotted, then split three ways. Example: running {p+a,
                // p+b} and desired {p+b, p+c} give remove p+a, add p+c and compare p+b.
                var existingKeys = _workers.Keys.ToList();
                var existingSet = new HashSet<string>(existingKeys, StringComparer.Ordinal);
                var desiredSet = new HashSet<string>(newProfileTargets.Keys, StringComparer.Ordinal);

                var toRemove = existingKeys.Where(k => !desiredSet.Contains(k)).ToList();
                var toAdd = newProfileTargets.Keys.Where(k => !existingSet.Contains(k)).ToList();
                var toCompare = newProfileTargets.Keys.Where(k => existingSet.Contains(k)).ToList();

                _logger.Info("scheduler.apply.start", "scheduler", null,
                    new Dictionary<string, object?> { { "added", toAdd.Count }, { "removed", toRemove.Count }, { "both", toCompare.Count } });

                var sw = Stopwatch.StartNew();

                // Removals run first, then reconfigurations, then additions. The three key sets
                // are disjoint, so no key is handled twice.
                foreach (var key in toRemove)
                {
                    // Skip if the worker was already removed concurrently.
                    if (!_workers.TryRemove(key, out var h)) continue;
                    // Each stop can hold this apply, and the lock, for up to 5 seconds per worker.
                    StopWorker(h, waitMs: 5000);
                    _stateManager.RemoveTarget(h.TargetId, h.ProfileId);
                    _logger.Info("scheduler.worker.remove", "scheduler", null,
                        new Dictionary<string, object?> { { "target_id", h.TargetId }, { "profile_id", h.ProfileId } });
                }

                foreach (var key in toCompare)
                {
                    var (profileId, nt) = newProfileTargets[key];
                    if (!_workers.TryGetValue(key, out var h)) continue;

                    // Compares the target the worker was started with against the new one. A
                    // target with no changes keeps its running worker untouched.
                    var changed = DiffTarget(h.LastSnapshot, nt);
                    if (changed.Count == 0) continue;

                    // A restart stops the old worker and spawns a new one with the new settings.
                    // RemoveTarget and AddTarget are not called here, so the StateManager is not
                    // told about the restart.
                    if (!_workers.TryRemove(key, out h)) continue;
                    StopWorker(h, waitMs: 5000);
                    SpawnWorker(profileId, nt, global);
                    _logger.Info("scheduler.worker.reconfigure", "scheduler", null,
                        new Dictionary<string, object?> { { "target_id", nt.Id }, { "profile_id", profileId }, { "changed_fields", changed } });
                }

                foreach (var key in toAdd)
                {
                    var (profileId, target) = newProfileTargets[key];
                    SpawnWorker(profileId, target, global);
                    _stateManager.AddTarget(target.Id, profileId);
                    _logger.Info("scheduler.worker.add", "scheduler", null,
                        new Dictionary<string, object?> { { "target_id", target.Id }, { "profile_id", profileId } });
                }

                _lastAppliedConfig = config;

                sw.Stop();
                // The measured duration covers only the stop, restart and spawn work, not building
                // the diff.
                _logger.Log(LogLevel.Info, "scheduler.apply.done", "scheduler", null, null,
                    durationMs: sw.ElapsedMilliseconds);
                }
            }
        }

        /// <summary>Yields the profiles to actually monitor: when the config has profiles, every Active one
        /// (with its Name for logging); otherwise a legacy/test config -> the flat Targets under a single
        /// empty-id/empty-name entry (one-level back-compat).</summary>
        private static IEnumerable<(string ProfileId, string Name, IList<TargetConfig> Targets)> ResolveActiveProfiles(SpingConfig config)
        {
            // An empty Profiles list counts as none, so the flat Targets list is used.
            if (config.Profiles != null && config.Profiles.Count > 0)
            {
                // Null and inactive profiles are skipped. Null ids and names become empty strings,
                // so ScopedKey and the logs never see null.
                foreach (var p in config.Profiles)
                    if (p != null && p.Active)
                        yield return (p.Id ?? "", p.Name ?? "", p.Targets ?? new List<TargetConfig>());
            }
            else
            {
                yield return ("", "", config.Targets ?? new List<TargetConfig>());
            }
        }

        /// <summary>List of property names that differ (comparison ignoring <see cref="TargetConfig.Enabled"/>).</summary>
        private static List<string> DiffTarget(TargetConfig oldT, TargetConfig newT)
        {
            var changed = new List<string>();
            // A missing side counts as a full change, so the worker is always restarted.
            if (oldT == null || newT == null) { changed.Add("(replaced)"); return changed; }

            // Enabled is not compared, because ApplyConfig filters out disabled targets before
            // this point. Example: only IntervalMs going from 1000 to 2000 yields ["interval_ms"].
            if (!Eq(oldT.Name, newT.Name)) changed.Add("name");
            if (!Eq(oldT.Host, newT.Host)) changed.Add("host");
            if (!Eq(oldT.Protocol, newT.Protocol)) changed.Add("protocol");
            if (oldT.Port != newT.Port) changed.Add("port");
            if (!Eq(oldT.Url, newT.Url)) changed.Add("url");
            if (!Eq(oldT.ExpectedStatus, newT.ExpectedStatus)) changed.Add("expected_status");
            if (oldT.IntervalMs != newT.IntervalMs) changed.Add("interval_ms");
            if (oldT.TimeoutMs != newT.TimeoutMs) changed.Add("timeout_ms");
            if (oldT.SuccessThreshold != newT.SuccessThreshold) changed.Add("success_threshold");
            if (oldT.FailureThreshold != newT.FailureThreshold) changed.Add("failure_threshold");
            if (!Eq(oldT.TemplateDown, newT.TemplateDown)) changed.Add("template_down");
            if (!Eq(oldT.TemplateUp, newT.TemplateUp)) changed.Add("template_up");
            return changed;
        }

        /// <summary>
        /// Ordinal and case-sensitive: a host that changes only in letter case counts as changed,
        /// and two nulls are equal.
        /// </summary>
        private static bool Eq(string a, string b) =>
            string.Equals(a, b, StringComparison.Ordinal);

        /// <summary>Start all (enabled) workers of <paramref name="profile"/> — e.g. the profile that was just
        /// activated. Idempotent: a target whose worker already exists under the same profile is skipped.</summary>
        public void ActivateProfile(ProfileConfig profile, GlobalConfig global)
        {
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            // Unlike Start, a null global is accepted here and replaced by defaults.
            if (global == null) global = new GlobalConfig();
            lock (_applyLock)
            {
                // As in ApplyConfig, nothing is spawned while the scheduler is stopped.
                if (!_started) return;
                int added = 0;
                foreach (var target in profile.Targets ?? new List<TargetConfig>())
                {
                    if (target == null || !target.Enabled || string.IsNullOrEmpty(target.Id)) continue;
                    var key = ScopedKey(profile.Id ?? "", target.Id);
                    // The check uses the scoped key, so the same target id running under another
                    // profile does not block this one.
                    if (_workers.ContainsKey(key)) continue; // already running under this profile
                    SpawnWorker(profile.Id ?? "", target, global);
                    _stateManager.AddTarget(target.Id, profile.Id ?? "");
                    added++;
                }
                // target_count here is the number of workers actually added, which is zero on a
                // repeated call.
                _logger.Info("profile.activate", "monitor", null,
                    new Dictionary<string, object?> { { "profile_id", profile.Id ?? "" }, { "name", profile.Name }, { "target_count", added } });
            }
        }

        /// <summary>Stop the workers belonging to <paramref name="profileId"/> (waiting for each to exit).
        /// Other profiles' workers — including one sharing a monitored endpoint — are unaffected.</summary>
        public void DeactivateProfile(string profileId)
        {
            profileId = profileId ?? "";
            lock (_applyLock)
            {
                // The separator in the prefix keeps apart profile ids that share leading text:
                // "p1" matches "p1"+Sep+"x" but not "p10"+Sep+"x". An empty profile id selects the
                // workers of a config without profiles.
                var prefix = profileId + Sep;
                var toStop = _workers.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList();
                foreach (var key in toStop)
                {
                    if (!_workers.TryRemove(key, out var h)) continue;
                    StopWorker(h, waitMs: 5000);
                    _stateManager.RemoveTarget(h.TargetId, h.ProfileId);
                }
                _logger.Info("profile.deactivate", "monitor", null,
                    new Dictionary<string, object?> { { "profile_id", profileId }, { "worker_count", toStop.Count } });
            }
        }

        private void SpawnWorker(string profileId, TargetConfig target, GlobalConfig global)
        {
            // Each worker gets its own cancellation source, so it can be stopped without touching
            // the others.
            var worker = new PingWorker(target, global, _pingerFactory, _logger, _stateManager, _retryDelayMs, profileId);
            var cts = new CancellationTokenSource();
            // Because the token is also passed to Task.Run, a token cancelled before the task
            // starts leaves the task Canceled without ever running the loop.
            var task = Task.Run(() => worker.RunLoopAsync(cts.Token), cts.Token);
            // The target instance is kept as the snapshot that DiffTarget compares against on the
            // next ApplyConfig.
            var handle = new WorkerHandle(worker, cts, task, profileId, target.Id, target);
            // The indexer overwrites any handle already under this key without stopping it, which
            // is why every caller first removes the key or checks that it is absent.
            _workers[ScopedKey(profileId, target.Id)] = handle;
        }

        private static void StopWorker(WorkerHandle h, int waitMs)
        {
            try { h.Cts.Cancel(); }
            catch (ObjectDisposedException) { /* already torn down — ignore */ }
            // Wait returns after waitMs even if the loop has not exited. Its result is not
            // checked, and the source is disposed either way. A cancelled loop surfaces as an
            // AggregateException, which is swallowed.
            try { h.Task.Wait(waitMs); }
            catch (AggregateException) { /* root cause is OperationCanceledException — silenced intentionally */ }
            try { h.Cts.Dispose(); } catch { /* swallow */ }
        }

        public void Stop()
        {
            List<WorkerHandle> handles;
            int initialCount;
            DateTimeOffset startedAt;

            lock (_applyLock)
            {
                // Returns at once when Start never ran or Stop already ran.
                if (!_started) return;  // second-call idempotent
                handles = _workers.Values.ToList();
                initialCount = _initialTargetCount;
                startedAt = _startedAt;

                // The map is cleared inside the lock, but cancelling and waiting happen outside
                // it, so _applyLock stays free during the wait of up to 10 seconds.
                _workers.Clear();
                _started = false;
            }

            foreach (var h in handles)
            {
                // All workers are cancelled before any is awaited, so shutdown takes about as long
                // as the slowest loop rather than the sum of all of them.
                try { h.Cts.Cancel(); }
                catch (ObjectDisposedException) { /* already torn down — ignore */ }
            }

            try
            {
                // One shared 10-second limit covers all tasks together. Tasks still running after
                // that are not awaited further, and their sources are disposed anyway.
                Task.WhenAll(handles.Select(h => h.Task))
                    .Wait(TimeSpan.FromSeconds(10));
            }
            catch (AggregateException) { /* root cause is OperationCanceledException — silenced */ }
            finally
            {
                foreach (var h in handles)
                {
                    try { h.Cts.Dispose(); }
                    catch { /* swallow */ }
                }
            }

            // Whole seconds since Start, truncated: 59.9 seconds logs as 59.
            long runtimeSeconds = (long)(DateTimeOffset.Now - startedAt).TotalSeconds;
            _logger.Info("system.scheduler.stop", "system", null, new Dictionary<string, object?>
            {
                { "targets_count", initialCount },
                { "runtime_seconds", runtimeSeconds }
            });
        }

        internal int WorkerCount => _workers.Count;

        /// <summary>
        /// The disposed flag is set under the lock before stopping, so a concurrent Start or
        /// ApplyConfig either finishes first or throws ObjectDisposedException. A second Dispose
        /// returns early.
        /// </summary>
        public void Dispose()
        {
            lock (_applyLock)
            {
                if (_disposed) return;
                _disposed = true;
            }
            Stop();
        }

        /// <summary>
        /// Returns the same IPinger for every target, so all workers share one instance.
        /// </summary>
        private sealed class SinglePingerFactory : IPingerFactory
        {
            private readonly IPinger _pinger;
            public SinglePingerFactory(IPinger pinger)
            {
                _pinger = pinger ?? throw new ArgumentNullException(nameof(pinger));
            }
            public IPinger Create(TargetConfig target) => _pinger;
        }

        /// <summary>
        /// Read-only record of one running worker: its cancellation source, its task, the two key
        /// parts and the target it was spawned from.
        /// </summary>
        private sealed class WorkerHandle
        {
            public WorkerHandle(PingWorker worker,
                CancellationTokenSource cts, Task task, string profileId, string targetId, TargetConfig snapshot)
            {
                Worker = worker;
                Cts = cts;
                Task = task;
                ProfileId = profileId ?? "";
                TargetId = targetId;
                LastSnapshot = snapshot;
            }

            public PingWorker Worker { get; }
            public CancellationTokenSource Cts { get; }
            public Task Task { get; }
            public string ProfileId { get; }
            public string TargetId { get; }
            public TargetConfig LastSnapshot { get; }
        }
    }
}
