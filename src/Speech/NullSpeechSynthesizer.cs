/*
 * Implements ISpeechSynthesizer without producing any sound: Speak and SelectVoice return at once,
 * Rate and Volume only keep what is assigned, and the voice list is always empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SPING.Core.Speech
{
    /// <summary>
    /// 何も発声しない合成器。音声を使わない環境やテスト用。
    /// </summary>
    public sealed class NullSpeechSynthesizer : ISpeechSynthesizer, IDisposable
    {
        public int Rate { get; set; }

        public int Volume { get; set; }

        public void Speak(string text)
        {
        }

        public void SelectVoice(string name)
        {
        }

        public IEnumerable<string> InstalledVoices()
        {
            return Enumerable.Empty<string>();
        }

        public void Dispose()
        {
        }
    }
}
