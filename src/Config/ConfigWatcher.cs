/*
 * Keeps the active configuration in step with one file on disk. A FileSystemWatcher on the file's
 * directory, filtered to its name, feeds change, create and rename events into a one-shot debounce
 * timer. When the timer fires, DoReload reads, validates and swaps in the new config, then raises
 * ConfigReloaded or ConfigError. The shared fields _current, _disposed and _debounceMs and the
 * watcher swap are guarded by _lock, while reading and validating run outside it so slow disk
 * access never blocks Current. Watcher errors trigger a delayed rebuild on the thread pool. After
 * Dispose the _disposed flag is never cleared, so the instance stays inert.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;
using SPING.Core.Correlation;
using SPING.Core.Logging;
using Timer = System.Timers.Timer;

namespace SPING.Core.Config
{
    /// <summary>
    /// Hot reload — watches the SPING config file for
    /// modifications and emits <see cref="ConfigReloaded"/> on each
    /// successful reload (parse + validate both pass).
    ///
    /// Failure modes raise <see cref="ConfigError"/> without touching the
    /// active config so the watcher keeps running indefinitely:
    ///
    /// - File-system error → re-create FileSystemWatcher after 5 s
    ///   recovery delay; if recreation fails, log an error and stop.
    /// - Read failure (Newtonsoft JSON parse error, IO error) → keep
    ///   active config, raise <see cref="ConfigError"/> with
    ///   <see cref="ConfigErrorArgs.Exception"/> set.
    /// - Validation failure → keep active config, raise
    ///   <see cref="ConfigError"/> with <see cref="ConfigErrorArgs.Errors"/>
    ///   set.
    ///
    /// Debounce: a single timer coalesces FileSystemWatcher events. Each
    /// Changed/Created/Renamed arms the timer (re-arming if already running);
    /// when it elapses, a single reload fires. The default 500 ms is
    /// adjustable via the test-visible internal setter.
    /// </summary>
    public sealed class ConfigWatcher : IDisposable
    {
        /// <summary>
        /// The full path is resolved once at construction, so later changes to the process's
        /// current directory do not redirect the watcher or the reader.
        /// </summary>
        private readonly string _configPath;
        private readonly string _directory;
        private readonly string _filename;
        private readonly IConfigReader _reader;
        private readonly IConfigValidator _validator;
        private readonly ILogger _logger;
        /// <summary>
        /// AutoReset is false, so each arm yields at most one Elapsed, which runs DoReload on a
        /// thread-pool thread.
        /// </summary>
        private readonly Timer _debounceTimer;
        /// <summary>
        /// Guards _current, _disposed, _debounceMs and the watcher swap. ConfigReloaded and
        /// ConfigError are always raised with this lock released.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Serializes DoReload, so a reload armed while an earlier one is still reading waits for
        /// it, and the newest read is the one swapped in last.
        /// </summary>
        private readonly object _reloadLock = new object();

        private FileSystemWatcher _fsw;
        /// <summary>
        /// Replaced only after a read and a validation both succeed, so a bad file never displaces
        /// a working config.
        /// </summary>
        private SpingConfig _current;
        private int _debounceMs = 500;
        private bool _disposed;

        public ConfigWatcher(
            string configPath,
            IConfigReader reader,
            IConfigValidator validator,
            ILogger logger,
            SpingConfig initialConfig)
        {
            if (string.IsNullOrEmpty(configPath)) throw new ArgumentException("configPath required", "configPath");
            if (reader == null) throw new ArgumentNullException("reader");
            if (validator == null) throw new ArgumentNullException("validator");
            if (logger == null) throw new ArgumentNullException("logger");

            _configPath = Path.GetFullPath(configPath);
            _directory = Path.GetDirectoryName(_configPath);
            _filename = Path.GetFileName(_configPath);
            _reader = reader;
            _validator = validator;
            _logger = logger;
            _current = initialConfig; // may be null if mocked at construction

            // The interval starts at the 500 ms default. Each re-arm copies _debounceMs again, so
            // a later change applies from the next file event.
            _debounceTimer = new Timer { AutoReset = false, Interval = _debounceMs };
            _debounceTimer.Elapsed += OnDebounceElapsed;

            // The watcher is started last because an event raised as soon as EnableRaisingEvents
            // is set calls RestartDebounceLocked, which needs the timer to exist.
            CreateFsw();
        }

        /// <summary>Currently active config. May be null until first reload completes.</summary>
        public SpingConfig Current
        {
            // Reads under the same lock DoReload uses for its swap, so a caller sees either the
            // old object or the new one, never a mix of steps.
            get { lock (_lock) return _current; }
        }

        /// <summary>Raised after a successful reload + validation.</summary>
        public event EventHandler<SpingConfig> ConfigReloaded;

        /// <summary>Raised when read OR validation fails. Active config is unchanged.</summary>
        public event EventHandler<ConfigErrorArgs> ConfigError;

        /// <summary>
        /// Test-visible debounce interval setter. Production code never
        /// touches this; tests use a small value (e.g. 100 ms) to keep
        /// the suite fast.
        /// </summary>
        internal int DebounceMs
        {
            get { return _debounceMs; }
            set
            {
                // Zero is allowed and mapped to a 1 ms interval; negative values are rejected
                // before the lock is taken.
                if (value < 0) throw new ArgumentOutOfRangeException("value");
                lock (_lock)
                {
                    _debounceMs = value;
                    _debounceTimer.Interval = value > 0 ? value : 1; // System.Timers.Timer requires Interval >= 1
                }
            }
        }

        private void CreateFsw()
        {
            // Created and Renamed are wired next to Changed, and FileName is watched, so a save
            // that writes a new file, or renames a temporary one onto the old, still arms the
            // debounce.
            FileSystemWatcher fsw = new FileSystemWatcher(_directory, _filename)
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName,
                EnableRaisingEvents = true
            };
            fsw.Changed += OnFileChanged;
            fsw.Created += OnFileChanged;
            fsw.Renamed += OnFileChanged;
            fsw.Error += OnError;
            _fsw = fsw;
        }

        private void DisposeFsw()
        {
            // Returns early when no watcher exists. Otherwise the handlers are detached before
            // Dispose, so a late event from the old instance cannot reach this class.
            FileSystemWatcher fsw = _fsw;
            if (fsw == null) return;
            // Failures while stopping or disposing are swallowed, so teardown always reaches the
            // handler removal and the final null assignment.
            try { fsw.EnableRaisingEvents = false; } catch { }
            fsw.Changed -= OnFileChanged;
            fsw.Created -= OnFileChanged;
            fsw.Renamed -= OnFileChanged;
            fsw.Error -= OnError;
            try { fsw.Dispose(); } catch { }
            _fsw = null;
        }

        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            lock (_lock)
            {
                // Events that arrive after Dispose are dropped here and never arm the disposed
                // timer.
                if (_disposed) return;
                _logger.Trace("config.fs.raw", "config", null, new Dictionary<string, object>
                {
                    { "path", e.FullPath },
                    { "change_type", e.ChangeType.ToString() }
                });
                // Every raw event re-arms the timer, so a burst of writes from one save collapses
                // into a single reload.
                RestartDebounceLocked();
            }
        }

        /// <summary>
        /// Re-arms the debounce timer. Stopping + restarting matches the
        /// "stable for X ms" semantic — the
        /// reload happens X ms after the LAST file event, not X ms after
        /// the first.
        ///
        /// Caller MUST hold <see cref="_lock"/>.
        /// </summary>
        private void RestartDebounceLocked()
        {
            // Stop followed by Start resets the countdown. Example with 500 ms: events at 0, 200
            // and 350 ms each restart the timer, so the single reload fires at about 850 ms.
            _debounceTimer.Stop();
            _debounceTimer.Interval = _debounceMs > 0 ? _debounceMs : 1;
            _debounceTimer.Start();
            _logger.Trace("config.debounce.start", "config", null, new Dictionary<string, object>
            {
                { "wait_ms", _debounceMs }
            });
        }

        private void OnDebounceElapsed(object sender, ElapsedEventArgs e)
        {
            // Intentionally NOT holding _lock during the body — DoReload
            // takes a short lock at the start to check disposal and later
            // to swap _current, but the expensive file IO runs lock-free
            // so foreground may continue mutating state. (Same pattern as
            // ConfigRepository.Save.)
            DoReload();
        }

        /// <summary>
        /// Reload pipeline: read → validate → swap → raise event.
        /// Errors on any stage leave the active config untouched.
        /// </summary>
        private void DoReload()
        {
            // Returns when Dispose ran while the timer was pending; the lock is released again
            // before the slow read.
            lock (_lock) { if (_disposed) return; }

            // A new correlation scope groups the log entries of this one reload, and the using
            // block closes it on every return path.
            lock (_reloadLock)
            using (CorrelationContext.BeginScope())
            {
                _logger.Info("config.reload.start", "config", null, new Dictionary<string, object>
                {
                    { "path", _configPath }
                });

                SpingConfig loaded;
                try
                {
                    // Runs without _lock so Current stays readable during disk I/O. Any exception,
                    // including a JSON parse error, ends the reload and leaves the old config
                    // active.
                    loaded = _reader.Read(_configPath);
                }
                catch (Exception readEx)
                {
                    _logger.Warn("config.reload.read.failure", "config", null, new Dictionary<string, object>
                    {
                        { "path", _configPath }
                    }, readEx);
                    RaiseError(new ConfigErrorArgs { Path = _configPath, Exception = readEx });
                    return;
                }

                // Validation also runs outside the lock. Its error list is copied into a List for
                // both the log entry and ConfigErrorArgs.Errors.
                ValidationResult vr = _validator.Validate(loaded);
                if (!vr.IsValid)
                {
                    _logger.Warn("config.reload.invalid", "config", null, new Dictionary<string, object>
                    {
                        { "errors", vr.Errors.ToList() }
                    }, null);
                    RaiseError(new ConfigErrorArgs { Path = _configPath, Errors = vr.Errors.ToList() });
                    return;
                }

                // Capture old= + swap atomically.
                SpingConfig old;
                // Reading the previous value and storing the new one in one locked block makes the
                // diff compare against exactly the config that was replaced, even if a re-armed
                // timer starts another reload.
                lock (_lock)
                {
                    old = _current;
                    _current = loaded;
                }

                // The diff only feeds the counts in the log entry; the event carries the whole
                // loaded config, not the diff.
                ConfigDiff diff = ConfigDiffCalculator.Compute(old, loaded);
                _logger.Info("config.reload.success", "config", null, new Dictionary<string, object>
                {
                    { "targets_count", loaded.Targets != null ? loaded.Targets.Count : 0 },
                    { "added", diff.Added.Count },
                    { "removed", diff.Removed.Count },
                    { "modified", diff.Modified.Count }
                });

                // Raised with the lock released, so a handler that reads Current or calls Dispose
                // never runs while this thread holds _lock.
                RaiseReloaded(loaded);
            }
        }

        private void OnError(object sender, ErrorEventArgs e)
        {
            // The failed watcher may have missed events; the error is logged before the rebuild is
            // queued below.
            Exception ex = e.GetException();
            _logger.Error("config.fs.watcher.error", "config", null, null, ex);

            // Queue a re-creation attempt 5s later. We avoid Thread.Sleep on
            // the FSW callback thread (which would block the watcher's own
            // delivery); ThreadPool keeps the wait off the failing thread.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // 5-second recovery delay.
                try { Thread.Sleep(5000); }
                catch { return; }

                // Holding the lock makes the disposed check and the watcher swap one step with
                // respect to Dispose setting its flag and to incoming file events.
                lock (_lock)
                {
                    if (_disposed) return;
                    try
                    {
                        // The old instance is torn down first so it cannot deliver events
                        // alongside the new one. If CreateFsw throws, _fsw stays null and no
                        // further file events arrive.
                        DisposeFsw();
                        CreateFsw();
                        _logger.Warn("config.fs.watcher.recreate", "config", null, new Dictionary<string, object>
                        {
                            { "reason", "error event recovery" }
                        });
                    }
                    catch (Exception recreateEx)
                    {
                        _logger.Error("config.fs.watcher.error", "config", null, new Dictionary<string, object>
                        {
                            { "reason", "recreate failed" }
                        }, recreateEx);
                    }
                }
            });
        }

        private void RaiseReloaded(SpingConfig cfg)
        {
            // The delegate is copied first, so an unsubscribe on another thread between the null
            // check and the call cannot cause a NullReferenceException.
            EventHandler<SpingConfig> h = ConfigReloaded;
            if (h == null) return;
            try
            {
                h(this, cfg);
            }
            catch (Exception handlerEx)
            {
                // A throwing subscriber is logged and ignored, and the new config stays active.
                // Subscribers after it in the invocation list are skipped for this event.
                _logger.Warn("config.reload.handler.failure", "config", null, null, handlerEx);
            }
        }

        private void RaiseError(ConfigErrorArgs args)
        {
            EventHandler<ConfigErrorArgs> h = ConfigError;
            if (h == null) return;
            try
            {
                h(this, args);
            }
            catch (Exception handlerEx)
            {
                // Error subscribers get the same isolation: the exception is logged and the
                // watcher keeps running.
                _logger.Warn("config.error.handler.failure", "config", null, null, handlerEx);
            }
        }

        public void Dispose()
        {
            // The flag is set under the lock so OnFileChanged, DoReload and the recovery work item
            // all see it; a second Dispose call returns here.
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
            }
            // Timer and watcher teardown run after the lock is released, and any failure while
            // stopping or disposing the timer is ignored.
            try { _debounceTimer.Stop(); } catch { }
            try { _debounceTimer.Dispose(); } catch { }
            DisposeFsw();
        }
    }
}
