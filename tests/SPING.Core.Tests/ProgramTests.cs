/*
 * Runs Program.Main in process with stdout and stderr captured, checking exit codes and output for
 * help, version, a bad argument and the diagnose report.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SPING.Core.Resources;
using Xunit;

namespace SPING.Core.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Swaps the console writers and restores them in finally, so a throwing Main cannot leave
        /// later tests writing into these buffers.
        /// </summary>
        private static (int Code, string Out, string Err) Run(params string[] args)
        {
            var (stdout, stderr) = (Console.Out, Console.Error);
            var (output, error) = (new StringWriter(), new StringWriter());
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                return (Program.Main(args), output.ToString(), error.ToString());
            }
            finally
            {
                Console.SetOut(stdout);
                Console.SetError(stderr);
            }
        }

        [Fact]
        public void HelpPrintsTheUsage()
        {
            var (code, output, _) = Run("--help");
            Assert.Equal(0, code);
            Assert.Contains(Strings.Cli_Help_Usage, output);
            Assert.Contains(Strings.Cli_Help_Opt_LogLevel_Note, output);
        }

        [Fact]
        public void VersionPrintsTheNameAndTheAssemblyVersion()
        {
            var (code, output, _) = Run("--version");
            Assert.Equal(0, code);
            // The version line is the name plus the assembly version, with nothing else once
            // trimmed.
            Assert.Equal("SPING " + typeof(Program).Assembly.GetName().Version, output.Trim());
        }

        [Fact]
        public void ABadArgumentExitsWithTwoAndTheParsersMessage()
        {
            var (code, _, error) = Run("--bogus");
            // Argument errors exit with 2, and the usage text goes to stderr.
            Assert.Equal(2, code);
            Assert.Contains("Unknown option: --bogus", error);
            Assert.Contains(Strings.Cli_Help_Usage, error);
        }

        [Fact]
        public void DiagnoseExitCodeMatchesItsReport()
        {
            // Points the ICMP check at loopback so the report's availability check can succeed on
            // the test machine.
            Environment.SetEnvironmentVariable("SPING_ICMP_TEST_TARGET", "127.0.0.1");
            try
            {
                var (code, output, _) = Run("--diagnose");
                var report = JObject.Parse(output);
                Assert.Equal("127.0.0.1", (string)report["icmp_test_target"]);
                Assert.True((bool)report["icmp_available"]);
                // The exit code follows the report: 2 if any errors, otherwise 1 if any warnings,
                // otherwise 0.
                int expected = report["errors"].Any() ? 2 : report["warnings"].Any() ? 1 : 0;
                Assert.Equal(expected, code);
            }
            finally
            {
                // Clears the variable so other tests see the process environment unchanged.
                Environment.SetEnvironmentVariable("SPING_ICMP_TEST_TARGET", null);
            }
        }
    }
}
