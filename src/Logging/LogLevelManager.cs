/*
 * Holds the process-wide log level and lets it be raised for a limited time, after which a
 * one-shot timer puts back the level that was in force before. Set and the timer callback change
 * the level under one lock and raise LevelChanged afterwards, outside it, only when the value
 * actually changed.
 */
using System;
using System.Threading;

namespace SPING.Core.Logging
{
    public static class LogLevelManager
    {
        private static readonly object _lock = new object();
        private static LogLevel _currentLevel = LogLevel.Info;
        private static Timer? _revertTimer;
        private static LogLevel _previousLevel = LogLevel.Info;

        public static event EventHandler<LogLevel>? LevelChanged;

        public static LogLevel CurrentLevel
        {
            get
            {
                lock (_lock)
                {
                    return _currentLevel;
                }
            }
        }

        /// <summary>
        /// Trace and Debug need a TTL, and any TTL must be positive. A call with a TTL saves the
        /// current level only when no temporary override is running, so overlapping overrides all
        /// revert to the level before the first. A call without a TTL becomes the fallback level
        /// and cancels any pending revert. Example: at Info, Set(Debug, 10 min) then Set(Trace, 5
        /// min) returns to Info after 5 minutes.
        /// </summary>
        public static void Set(LogLevel level, TimeSpan? ttl = null)
        {
            // Trace / Debug は長期化させない
            if (level == LogLevel.Trace || level == LogLevel.Debug)
            {
                if (!ttl.HasValue)
                {
                    throw new ArgumentException(
                        "Trace / Debug level requires a TTL (would otherwise flood logs indefinitely).",
                        nameof(ttl));
                }
            }
            if (ttl.HasValue && ttl.Value <= TimeSpan.Zero)
            {
                throw new ArgumentException("ttl must be positive when specified.", nameof(ttl));
            }

            var changed = false;

            lock (_lock)
            {
                var wasOverride = _revertTimer != null;
                // The old timer is always cancelled first, so at most one revert is pending.
                DisposeTimerLocked();

                if (ttl.HasValue)
                {
                    if (!wasOverride)
                    {
                        _previousLevel = _currentLevel;
                    }
                }
                else
                {
                    _previousLevel = level;
                }

                changed = (_currentLevel != level);
                _currentLevel = level;

                if (ttl.HasValue)
                {
                    // The period is infinite, so the callback runs only once.
                    _revertTimer = new Timer(
                        OnRevert,
                        null,
                        ttl.Value,
                        Timeout.InfiniteTimeSpan);
                }
            }

            if (changed)
            {
                RaiseLevelChanged(level);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when the TTL expires.
        /// </summary>
        private static void OnRevert(object? state)
        {
            LogLevel target;
            bool changed;

            lock (_lock)
            {
                DisposeTimerLocked();
                target = _previousLevel;
                changed = (_currentLevel != target);
                _currentLevel = target;
            }

            if (changed)
            {
                RaiseLevelChanged(target);
            }
        }

        private static void DisposeTimerLocked()
        {
            if (_revertTimer != null)
            {
                try
                {
                    _revertTimer.Dispose();
                }
                catch
                {
                }
                _revertTimer = null;
            }
        }

        private static void RaiseLevelChanged(LogLevel level)
        {
            // Handler exceptions are swallowed, and the sender is null because the class is
            // static.
            var handler = LevelChanged;
            if (handler == null)
            {
                return;
            }
            try
            {
                handler(null, level);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets one level as both current and fallback, and does not raise LevelChanged.
        /// </summary>
        internal static void ResetForTests(LogLevel level = LogLevel.Info)
        {
            lock (_lock)
            {
                DisposeTimerLocked();
                _currentLevel = level;
                _previousLevel = level;
            }
        }
    }
}
