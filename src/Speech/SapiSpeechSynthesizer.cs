/*
 * Runs a System.Speech SpeechSynthesizer entirely on one background STA thread, which creates it,
 * executes every operation on it and finally disposes it. Each member wraps its work in a closure,
 * posts it to a blocking work queue and waits until the STA thread has run it, so operations run
 * one at a time in posting order. An exception raised on the STA thread, at creation or inside an
 * operation, is rethrown on the calling thread with its original stack trace.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Speech.Synthesis;
using System.Threading;

namespace SPING.Core.Speech
{
    /// <summary>
    /// System.Speech の SpeechSynthesizer を専用STAスレッド上で生成・操作する合成器。
    /// 全操作は作業キュー経由でSTAスレッドに渡し、完了まで呼び出し元を待たせる。
    /// </summary>
    public sealed class SapiSpeechSynthesizer : ISpeechSynthesizer, IDisposable
    {
        private readonly Thread _staThread;
        private SpeechSynthesizer _synth;
        private Exception _startError;
        private int _disposed = 0;
        private readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
        private readonly ManualResetEventSlim _ready = new ManualResetEventSlim(false);

        public SapiSpeechSynthesizer()
        {
            _staThread = new Thread(StaThreadMain) { IsBackground = true, Name = "SapiSpeechSynthesizer" };
            _staThread.SetApartmentState(ApartmentState.STA);
            _staThread.Start();
            // Blocks until the STA thread has either built the synthesizer or recorded why it
            // could not, so _startError is settled before it is read below.
            _ready.Wait();

            // STAスレッドで合成器の生成に失敗していれば、その例外を呼び出し元へ再送出する。
            if (_startError != null)
            {
                ExceptionDispatchInfo.Capture(_startError).Throw();
            }
        }

        private void StaThreadMain()
        {
            try
            {
                _synth = new SpeechSynthesizer();
            }
            catch (Exception ex)
            {
                // The error is stored before _ready is set because the constructor reads it as
                // soon as its wait returns.
                _startError = ex;
                _ready.Set();
                return;
            }

            _ready.Set();

            try
            {
                // Runs posted actions in order until CompleteAdding has been called and the queue
                // is empty; Invoke already catches action exceptions, so this loop ends only on
                // completion or on the collection's own exceptions.
                foreach (var action in _work.GetConsumingEnumerable())
                {
                    action();
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            finally
            {
                try
                {
                    if (_synth != null)
                    {
                        _synth.Dispose();
                    }
                }
                catch
                {
                    // 終了時の破棄失敗は無視する。
                }
            }
        }

        /// <summary>STAスレッドで処理を実行し、完了を待つ。処理中の例外は呼び出し元へ再送出する。</summary>
        private void Invoke(Action action)
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                throw new ObjectDisposedException("SapiSpeechSynthesizer");
            }

            Exception captured = null;
            using (var done = new ManualResetEventSlim(false))
            {
                _work.Add(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        captured = ex;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                // Invoke must not be called from inside a posted action, because the STA thread
                // would then wait on work that only it can execute.
                done.Wait();
            }

            if (captured != null)
            {
                ExceptionDispatchInfo.Capture(captured).Throw();
            }
        }

        /// <summary>STAスレッドで値を返す処理を実行し、その結果を返す。</summary>
        private T Invoke<T>(Func<T> func)
        {
            T result = default(T);
            // result is written on the STA thread, and Invoke returns only after done is set, so
            // the value is in place when it is returned.
            Invoke(() => { result = func(); });
            return result;
        }

        public void Speak(string text)
        {
            Invoke(() => { _synth.Speak(text ?? string.Empty); });
        }

        public int Rate
        {
            get { return Invoke(() => _synth.Rate); }
            set { Invoke(() => { _synth.Rate = value; }); }
        }

        public int Volume
        {
            get { return Invoke(() => _synth.Volume); }
            set { Invoke(() => { _synth.Volume = value; }); }
        }

        public void SelectVoice(string name)
        {
            Invoke(() => { _synth.SelectVoice(name); });
        }

        /// <summary>有効なインストール済み音声の名前一覧。</summary>
        public IEnumerable<string> InstalledVoices()
        {
            // ToList runs the filter on the STA thread; a lazy query would otherwise be evaluated
            // later on the caller's thread.
            return Invoke<IEnumerable<string>>(() => _synth.GetInstalledVoices()
                .Where(v => v.Enabled)
                .Select(v => v.VoiceInfo.Name)
                .ToList());
        }

        /// <summary>作業キューを閉じてSTAスレッドの終了を最大10秒待つ。冪等。</summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

            // Lets the STA loop finish the actions already posted and then exit, which disposes
            // the synthesizer; after the flag is set, Invoke throws ObjectDisposedException.
            _work.CompleteAdding();
            _staThread.Join(TimeSpan.FromSeconds(10));
            _work.Dispose();
            _ready.Dispose();
        }
    }
}
