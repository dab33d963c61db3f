using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SPING.Core.Logging;
using Xunit;

// Several parts of SPING.Core are process-wide (LogLevelManager, Strings.Culture, the UI culture),
// so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace SPING.Core.Tests
{
    internal static class TestSetup
    {
        /// <summary>
        /// Moves Mono's application-data folder, so no test writes to the user's real one, and has
        /// the speech stand-in write WAV files instead of playing sound.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RedirectAppData()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewTempDir());
            Environment.SetEnvironmentVariable("SPEECH_STUB_WAV_DIR", NewTempDir());
        }

        internal static string NewTempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "sping-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A logger whose entries can be read back from the returned live sink.</summary>
        internal static (Logger Logger, LiveLogSink Live) NewLogger()
        {
            var live = new LiveLogSink();
            return (new Logger(live), live);
        }

        internal static bool HasEvent(this LiveLogSink live, string @event) =>
            live.Snapshot().Any(e => e.Event == @event);

        /// <summary>Polls until the condition holds; fails the test after a generous bound.</summary>
        internal static void WaitUntil(Func<bool> condition, string what)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }
    }
}
