using System;
using System.IO;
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
        /// <summary>Moves Mono's application-data folder, so no test writes to the user's real one.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RedirectAppData()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewTempDir());
        }

        internal static string NewTempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "sping-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
