/*
 * Declares a disposable speech output that speaks text, adjusts rate and volume, chooses a voice
 * by name and lists installed voice names.
 */
using System;
using System.Collections.Generic;

namespace SPING.Core.Speech
{
    /// <summary>音声合成の抽象。</summary>
    public interface ISpeechSynthesizer : IDisposable
    {
        void Speak(string text);

        int Rate { get; set; }

        int Volume { get; set; }

        void SelectVoice(string name);

        IEnumerable<string> InstalledVoices();
    }
}
