/*
 * Serializes announcements on one background STA worker thread, which takes requests from a
 * bounded blocking queue and speaks them synchronously, one after another. Enqueue stamps each
 * request and records it as the newest for its target ID before queuing it. When the worker takes
 * a request, it skips it if a newer one for the same target has arrived since, so only the latest
 * news per target is spoken. The mute delegate is checked next, and speech failures are logged
 * rather than stopping the worker.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using SPING.Core.Correlation;
using SPING.Core.Logging;

namespace SPING.Core.Speech
{
    /// <summary>
    /// STA専用スレッドで発声するキュー。
    /// 要求は BlockingCollection<SpeechRequest> に積み、専用STAスレッドが逐次取り出して発声する。
    /// 発声そのものは専用STAスレッド上で同期実行する。
    /// </summary>
    internal sealed class SpeechQueue : IDisposable
    {
        internal const int DefaultCapacity = 1000;

        private readonly ISpeechSynthesizer _synth;
        private readonly ILogger _logger;
        private readonly Func<bool> _isMuted;
        private readonly BlockingCollection<SpeechRequest> _queue;
        private readonly ConcurrentDictionary<string, SpeechRequest> _latest
            = new ConcurrentDictionary<string, SpeechRequest>(StringComparer.Ordinal);
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly Thread _worker;

        private int _disposed = 0;

        public SpeechQueue(ISpeechSynthesizer synth, ILogger logger, Func<bool> isMuted)
            : this(synth, logger, isMuted, DefaultCapacity)
        {
        }

        internal SpeechQueue(ISpeechSynthesizer synth, ILogger logger, Func<bool> isMuted, int capacity)
        {
            if (synth == null) throw new ArgumentNullException("synth");
            if (logger == null) throw new ArgumentNullException("logger");
            if (isMuted == null) throw new ArgumentNullException("isMuted");

            _synth = synth;
            _logger = logger;
            _isMuted = isMuted;
            // The bound makes TryAdd fail instead of blocking once this many requests are waiting,
            // which triggers the drop-oldest path in Enqueue.
            _queue = new BlockingCollection<SpeechRequest>(capacity);
            _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "SpeechQueueWorker" };
            _worker.SetApartmentState(ApartmentState.STA);
            _worker.Start();
        }

        private static string KeyOf(SpeechRequest req)
        {
            // Requests without a target ID all share the empty-string key, so they coalesce with
            // one another.
            return req.TargetId ?? string.Empty;
        }

        /// <summary>
        /// EnqueuedAt を設定し、対象IDごとの最新要求マップを更新してからキューに積む。
        /// キューが満杯なら最古の要求を捨てて新要求を採用する（warnログ）。
        /// </summary>
        public void Enqueue(SpeechRequest req)
        {
            if (req == null) return;
            if (Volatile.Read(ref _disposed) != 0) return;

            req.EnqueuedAt = DateTimeOffset.UtcNow;
            // The request is recorded before it is queued, so the worker, which compares against
            // this map, already sees it as newest when it is taken.
            _latest[KeyOf(req)] = req;

            try
            {
                if (_queue.IsAddingCompleted) return;
                if (!_queue.TryAdd(req))
                {
                    // queueが満杯。最古要求をdropしてから新要求を採用する。
                    SpeechRequest dropped;
                    _queue.TryTake(out dropped);
                    _queue.TryAdd(req);
                    _logger.Warn("speech.queue.full", "speech", null,
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            { "target_id", req.TargetId },
                            { "dropped_text", dropped == null ? null : dropped.Text },
                        });
                }
            }
            catch (InvalidOperationException)
            {
                // CompleteAdding 直後の競合など。握りつぶして終了を優先する。
            }
        }

        /// <summary>
        /// 専用STAスレッドの本体。要求ごとに相関IDのスコープを張って処理する。
        /// </summary>
        private void WorkerLoop()
        {
            try
            {
                // Because the token is passed in, cancellation ends the loop at the next take even
                // if requests remain, and those requests are never spoken.
                foreach (var req in _queue.GetConsumingEnumerable(_cts.Token))
                {
                    // Restores the correlation ID captured by the producer, so log entries written
                    // while speaking are tied to the change that caused them.
                    using (CorrelationContext.BeginScope(req.CorrelationId))
                    {
                        ProcessOne(req);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // 停止要求で終了。
            }
            catch (ObjectDisposedException)
            {
                // Dispose gave up its join while this request was spoken and has already disposed
                // the queue; the loop ends here instead of failing on this thread.
            }
        }

        private void ProcessOne(SpeechRequest req)
        {
            _logger.Trace("speech.dequeue", "speech", null,
                new System.Collections.Generic.Dictionary<string, object> { { "target_id", req.TargetId } });

            // 対象ID単位の最新要求でなくなったものは古い文脈として破棄する。
            SpeechRequest latest;
            // Down for host A is queued, then Up for A arrives before the worker reaches Down; the
            // map now holds Up, so Down is skipped here and only Up is spoken.
            if (_latest.TryGetValue(KeyOf(req), out latest) && !ReferenceEquals(latest, req))
            {
                _logger.Trace("speech.coalesce.skip", "speech", null,
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "target_id", req.TargetId },
                        { "skipped_text", req.Text },
                    });
                return;
            }

            // This check happens at dequeue time, so muting also discards requests queued before
            // the mute; they are dropped, not held for later.
            if (_isMuted())
            {
                _logger.Info("speech.muted-skip", "speech", null,
                    new System.Collections.Generic.Dictionary<string, object> { { "target_id", req.TargetId } });
                return;
            }

            try
            {
                _logger.Info("speech.start", "speech", null,
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "target_id", req.TargetId },
                        { "text", req.Text },
                    });

                var sw = Stopwatch.StartNew();
                // Blocks this worker until speech ends, so the next request is not taken until the
                // current one has been spoken.
                _synth.Speak(req.Text);   // 専用STAスレッド上で同期発声
                sw.Stop();

                _logger.Log(LogLevel.Info, "speech.spoken", "speech", null,
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "target_id", req.TargetId },
                    }, sw.ElapsedMilliseconds, null);
            }
            catch (Exception ex)
            {
                // Any exception from the synthesizer is logged and swallowed, so one failed
                // announcement does not stop the worker.
                _logger.Error("speech.failure", "speech", null,
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "target_id", req.TargetId },
                        { "text", req.Text },
                    }, ex);
            }
        }

        /// <summary>
        /// 専用STAスレッドを停止してリソースを解放する。Cancel → CompleteAdding → Thread.Join(10秒) の順で、
        /// 現在発声中の項目は強制停止せず終了を待つ。冪等。
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.CompareExchange(ref _disposed, 1, 0) != 0) return;

            _cts.Cancel();
            _queue.CompleteAdding();
            // A request being spoken is allowed to finish because Speak is not interrupted; the
            // join waits at most 10 seconds before the token source and collection are disposed,
            // and a worker still speaking then ends quietly at its next take.
            _worker.Join(TimeSpan.FromSeconds(10));

            _cts.Dispose();
            _queue.Dispose();
        }
    }
}
