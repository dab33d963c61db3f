/*
 * Keeps the most recent log entries in memory for live display and notifies subscribers of each
 * new one. Write appends under a lock, drops the oldest entries beyond the capacity, then raises
 * EntryAdded outside the lock on the writing thread. Snapshot gives readers an oldest-first copy.
 */
using System;
using System.Collections.Generic;

namespace SPING.Core.Logging
{
    public sealed class LiveLogSink : ILogSink
    {
        private readonly int _capacity;
        private readonly LinkedList<LogEntry> _buffer = new LinkedList<LogEntry>();
        private readonly object _lock = new object();
        private bool _disposed;

        public LiveLogSink(int capacity = 5000)
        {
            if (capacity < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }
            _capacity = capacity;
        }

        public event EventHandler<LogEntry>? EntryAdded;

        public int Capacity => _capacity;

        public void Write(LogEntry entry)
        {
            if (entry == null)
            {
                return;
            }

            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }
                _buffer.AddLast(entry);
                // Example with capacity 3: after A, B, C and D are written, the buffer holds B, C,
                // D.
                while (_buffer.Count > _capacity)
                {
                    _buffer.RemoveFirst();
                }
            }

            // Raised after the lock is released, so a slow handler does not block other writers.
            // Entries written after Dispose return early and raise nothing.
            var handler = EntryAdded;
            if (handler != null)
            {
                try
                {
                    handler(this, entry);
                }
                catch
                {
                    // 購読側の例外は握り潰す（シンクは潰さない）
                }
            }
        }

        public IReadOnlyList<LogEntry> Snapshot()
        {
            lock (_lock)
            {
                // Copies references into a new array, so later writes and trimming do not change
                // the returned list, although the entries themselves are shared.
                var result = new LogEntry[_buffer.Count];
                var i = 0;
                foreach (var entry in _buffer)
                {
                    result[i++] = entry;
                }
                return result;
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _buffer.Clear();
            }
        }

        /// <summary>
        /// Unlike Clear, this also stops all later writes and notifications.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                _disposed = true;
                _buffer.Clear();
            }
        }
    }
}
