/*
 * Stand-in for Windows' speech engine (System.Speech), which has no Mono build. It holds only the
 * members that SPING calls and hands the work to Debian's espeak-ng: the voices are those that
 * `espeak-ng --voices` lists, and Speak runs espeak-ng once per utterance. When the environment
 * variable SPEECH_STUB_WAV_DIR is set, each utterance is written there as a new WAV file instead of
 * being played.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace System.Speech.Synthesis
{
    public sealed class VoiceInfo
    {
        internal VoiceInfo(string name, string file)
        {
            Name = name;
            File = file;
        }

        public string Name { get; }

        // espeak-ng selects a voice by its file identifier, not by its display name.
        internal string File { get; }
    }

    public sealed class InstalledVoice
    {
        internal InstalledVoice(VoiceInfo info) => VoiceInfo = info;

        public bool Enabled => true;

        public VoiceInfo VoiceInfo { get; }
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        private const string Program = "espeak-ng";

        private readonly ReadOnlyCollection<InstalledVoice> _voices;
        private VoiceInfo _voice;

        /// <summary>Throws when espeak-ng cannot be run.</summary>
        public SpeechSynthesizer()
        {
            // Columns: Pty Language Age/Gender VoiceName File [Other Languages]; names hold no spaces.
            _voices = Run("--voices", null)
                .Split('\n')
                .Skip(1)
                .Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Where(cols => cols.Length >= 5)
                .Select(cols => new InstalledVoice(new VoiceInfo(cols[3], cols[4])))
                .ToList()
                .AsReadOnly();
        }

        /// <summary>SAPI's -10..10; 0 is espeak-ng's default speed.</summary>
        public int Rate { get; set; }

        /// <summary>0..100; 100 is espeak-ng's default amplitude.</summary>
        public int Volume { get; set; } = 100;

        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices() => _voices;

        public void SelectVoice(string name)
        {
            var voice = _voices.FirstOrDefault(v => v.VoiceInfo.Name == name);
            if (voice == null) throw new ArgumentException("Voice is not installed: " + name, nameof(name));
            _voice = voice.VoiceInfo;
        }

        /// <summary>Returns when the utterance has ended.</summary>
        public void Speak(string textToSpeak)
        {
            // SAPI's rate is roughly a factor of three per ten steps either way.
            int wordsPerMinute = Math.Max(80, Math.Min(450, (int)Math.Round(175 * Math.Pow(3, Rate / 10.0))));
            int amplitude = Math.Max(0, Math.Min(200, Volume));
            var args = "--stdin -s " + wordsPerMinute + " -a " + amplitude;
            if (_voice != null) args += " -v " + _voice.File;
            var wavDir = Environment.GetEnvironmentVariable("SPEECH_STUB_WAV_DIR");
            if (!string.IsNullOrEmpty(wavDir))
            {
                Directory.CreateDirectory(wavDir);
                args += " -w \"" + Path.Combine(wavDir, Guid.NewGuid().ToString("N") + ".wav") + "\"";
            }
            Run(args, textToSpeak ?? string.Empty);
        }

        public void Dispose()
        {
        }

        private static string Run(string arguments, string stdin)
        {
            var psi = new ProcessStartInfo(Program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = stdin != null,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(psi))
            {
                if (stdin != null)
                {
                    // espeak-ng reads UTF-8, whatever the process's default encoding is.
                    var bytes = new UTF8Encoding(false).GetBytes(stdin);
                    process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                    process.StandardInput.Close();
                }
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(Program + " failed (exit " + process.ExitCode + "): " + error.Result.Trim());
                return output;
            }
        }
    }
}
