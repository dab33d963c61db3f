/*
 * Fans each entry out to a fixed list of child sinks in constructor order and disposes them
 * together, keeping one child's failure from reaching the others.
 */
using System;
using System.Collections.Generic;

namespace SPING.Core.Logging
{
    /// <summary>
    /// 複数のログシンクに同時に書込むデコレータシンク。
    /// 各子シンクへの Write が例外を投げても他の子シンクの処理を止めない。
    /// </summary>
    public sealed class CompositeLogSink : ILogSink
    {
        private readonly ILogSink[] _sinks;
        private bool _disposed;

        public CompositeLogSink(params ILogSink[] sinks)
        {
            if (sinks == null)
            {
                throw new ArgumentNullException(nameof(sinks));
            }
            foreach (var sink in sinks)
            {
                if (sink == null)
                {
                    throw new ArgumentException("sinks must not contain null", nameof(sinks));
                }
            }
            // The passed array is stored as is and exposed through Sinks; it is not copied here.
            _sinks = sinks;
        }

        public IReadOnlyList<ILogSink> Sinks => _sinks;

        public void Write(LogEntry entry)
        {
            // After Dispose, entries are dropped silently.
            if (_disposed || entry == null)
            {
                return;
            }

            foreach (var sink in _sinks)
            {
                try
                {
                    sink.Write(entry);
                }
                catch (Exception ex)
                {
                    // 子シンクの失敗も標準エラー出力で報告し他シンクに影響を与えない
                    try
                    {
                        // Only the exception message is printed; the failing sink stays in the
                        // list and still receives later entries.
                        Console.Error.WriteLine($"[FATAL][logger.sink] {ex.Message}");
                    }
                    catch
                    {
                    }
                }
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // Every child is disposed even if an earlier one throws, and the flag set above makes
            // a second Dispose do nothing.
            foreach (var sink in _sinks)
            {
                try
                {
                    sink.Dispose();
                }
                catch
                {
                }
            }
        }
    }
}
