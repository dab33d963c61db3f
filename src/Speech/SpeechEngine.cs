/*
 * Logs each announcement request and hands it to a SpeechQueue that it creates and owns, while
 * voice settings pass straight through to the synthesizer. The mute flag lives here, but the queue
 * reads it through a delegate at the moment it takes a request, so muting also silences requests
 * already waiting. Disposal stops the queue before the synthesizer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SPING.Core.Logging;

namespace SPING.Core.Speech
{
    /// <summary>
    /// 専用STAスレッドのキュー（SpeechQueue）を単一所有する発声エンジン本体。
    /// <para>
    ///  - _muted は Volatile.Read/Interlocked.Exchange 経由 / _disposed は Interlocked で冪等化
    ///  - Dispose() 後の Enqueue は無視する。
    ///  - Muted が true なら SpeechQueue は取り出した要求の発声をスキップする。
    ///  - Rate / Volume / SelectVoice / InstalledVoices は合成器に委譲する。
    /// </para>
    /// </summary>
    public sealed class SpeechEngine : IDisposable
    {
        private readonly ISpeechSynthesizer _synth;
        private readonly ILogger _logger;
        private readonly SpeechQueue _queue;

        private int _muted = 0;     // 0=false / 1=true（Volatile.Read / Interlocked.Exchange 経由）
        private int _disposed = 0;  // 0=alive / 1=disposed（Interlocked.CompareExchange 冪等化）

        public SpeechEngine(ISpeechSynthesizer synth, ILogger logger)
        {
            if (synth == null) throw new ArgumentNullException("synth");
            if (logger == null) throw new ArgumentNullException("logger");
            _synth = synth;
            _logger = logger;
            _queue = new SpeechQueue(synth, logger, () => Muted);
        }

        /// <summary>
        /// true ならSpeechQueueは取り出した要求も発声せず破棄する。値が変化した瞬間に変化ログを出す。
        /// </summary>
        public bool Muted
        {
            get { return Volatile.Read(ref _muted) != 0; }
            set
            {
                int newVal = value ? 1 : 0;
                // Exchange returns the previous value atomically, so when several threads set the
                // same value, only the one that actually flips it writes a change log.
                int oldVal = Interlocked.Exchange(ref _muted, newVal);
                if (oldVal != newVal)
                {
                    _logger.Info("speech.muted.changed", "speech",
                        null, new Dictionary<string, object>
                        {
                            { "from", oldVal != 0 },
                            { "to", value },
                        });
                }
            }
        }

        /// <summary>発声速度。合成器に委譲する。</summary>
        public int Rate
        {
            get { return _synth.Rate; }
            // These calls run on the caller's thread; with a synthesizer that serializes its own
            // work, such as SapiSpeechSynthesizer, a setting change waits until any announcement
            // in progress has finished.
            set { _synth.Rate = value; }
        }

        /// <summary>発声音量。</summary>
        public int Volume
        {
            get { return _synth.Volume; }
            set { _synth.Volume = value; }
        }

        /// <summary>声の切替。</summary>
        public void SelectVoice(string name)
        {
            _synth.SelectVoice(name);
        }

        /// <summary>インストール済みの声名リスト。</summary>
        public IEnumerable<string> InstalledVoices()
        {
            return _synth.InstalledVoices();
        }

        /// <summary>
        /// 発声要求の投入。投入をログに残してキューへ渡す。disposed後は無視する。
        /// </summary>
        public void Enqueue(SpeechRequest req)
        {
            if (req == null) return;
            // A null request, or any request after disposal, is dropped without a log entry.
            if (Volatile.Read(ref _disposed) != 0) return;

            _logger.Info("speech.enqueue", "speech", null,
                new Dictionary<string, object>
                {
                    { "target_id", req.TargetId },
                    { "text", req.Text },
                    { "is_initial", req.IsInitialState },
                });

            _queue.Enqueue(req);
        }

        /// <summary>
        /// エンジンの停止。SpeechQueue を止め、続いて合成器を破棄する。冪等。
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.CompareExchange(ref _disposed, 1, 0) != 0) return;

            // The queue's worker may be inside Speak, so it is stopped first; disposing the
            // synthesizer before it would leave the worker calling a disposed object.
            _queue.Dispose();
            _synth.Dispose();

            _logger.Info("speech.engine.stop", "speech", null, null);
        }
    }
}
