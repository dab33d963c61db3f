/*
 * The start of SPING.exe. It parses the command line, prints the help or the version, builds the
 * logger stack (the JSON-lines file sink and the live sink behind one composite), and then either
 * runs the diagnostics and prints their report as JSON, or starts the monitoring service and keeps
 * it running until Ctrl+C or SIGTERM.
 */
using System;
using System.Threading;
using Newtonsoft.Json;
using SPING.Core.Cli;
using SPING.Core.Config;
using SPING.Core.Diagnostics;
using SPING.Core.I18n;
using SPING.Core.Logging;
using SPING.Core.Monitoring;
using SPING.Core.Paths;
using SPING.Core.Resources;
using SPING.Core.Startup;
#if MONO_POSIX
using Mono.Unix;
using Mono.Unix.Native;
#endif

namespace SPING
{
    public static class Program
    {
        /// <summary>How long --log-level trace or debug lasts, as the help's log-level note says.</summary>
        private static readonly TimeSpan VerboseLogTtl = TimeSpan.FromMinutes(30);

        public static int Main(string[] args)
        {
            var opts = CliParser.Parse(args, out var error);
            if (error != null)
            {
                Console.Error.WriteLine(error);
                Console.Error.WriteLine(Help());
                return 2;
            }
            if (opts.ShowHelp)
            {
                Console.WriteLine(Help());
                return 0;
            }
            if (opts.ShowVersion)
            {
                Console.WriteLine("SPING " + typeof(Program).Assembly.GetName().Version);
                return 0;
            }

            SpingPaths.EnsureAllDirectoriesExist();
            var file = new JsonLinesLogSink(SpingPaths.CurrentLogPath);
            var live = new LiveLogSink();
            // Disposing the composite disposes both sinks.
            using (var sink = new CompositeLogSink(file, live))
            {
                var logger = new Logger(sink);
                return opts.Diagnose ? Diagnose(logger) : Monitor(opts, logger, live, file);
            }
        }

        private static string Help() => string.Join(Environment.NewLine,
            Strings.Cli_Help_Title,
            Strings.Cli_Help_Usage,
            "",
            Strings.Cli_Help_OptionsHeader,
            Strings.Cli_Help_Opt_Config,
            Strings.Cli_Help_Opt_LogLevel,
            Strings.Cli_Help_Opt_LogLevel_Note,
            Strings.Cli_Help_Opt_Diagnose,
            Strings.Cli_Help_Opt_Mute,
            Strings.Cli_Help_Opt_Help,
            Strings.Cli_Help_Opt_Version,
            "",
            Strings.Cli_Help_RuntimeHeader,
            Strings.Cli_Help_RuntimeDesc,
            Strings.Cli_Help_RuntimeDesc2);

        /// <summary>Exit code: 2 with errors, 1 with warnings only, else 0.</summary>
        private static int Diagnose(ILogger logger)
        {
            var report = new DiagnosticsRunner(logger).Run();
            Console.WriteLine(JsonConvert.SerializeObject(report, Formatting.Indented));
            return report.Errors.Count > 0 ? 2 : report.Warnings.Count > 0 ? 1 : 0;
        }

        private static int Monitor(CliOptions opts, ILogger logger, LiveLogSink live, JsonLinesLogSink file)
        {
            var service = new MonitoringService(logger, live, file);
            ValidationResult result;
            try
            {
                result = service.Start(opts.ConfigPath);
            }
            catch (JsonException ex)
            {
                Console.Error.WriteLine(string.Format(Strings.Msg_ConfigJsonParseErrorFmt, service.ConfigPath, ex.Message));
                return 2;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(string.Format(Strings.App_Dialog_MonitorStartFailureFmt, ex.Message));
                return 1;
            }
            if (!result.IsValid)
            {
                Console.Error.WriteLine(string.Format(Strings.Msg_ConfigValidationFailedFmt, service.ConfigPath,
                    string.Join(Environment.NewLine, result.Errors)));
                return 2;
            }

            try
            {
                LanguageManager.Apply(service.CurrentConfig.Global?.Language, logger);
                try
                {
                    new AutoStartManager().SyncPathIfRegistered(typeof(Program).Assembly.Location);
                }
                catch (Exception ex)
                {
                    logger.Warn("autostart.sync.failure", "system", ex: ex);
                }
                if (opts.LogLevel.HasValue)
                {
                    var level = opts.LogLevel.Value;
                    service.SetLogLevel(level, level <= LogLevel.Debug ? VerboseLogTtl : (TimeSpan?)null);
                }
                if (opts.Mute) service.Muted = true;
                WaitForStop();
            }
            finally
            {
                service.Stop();
            }
            return 0;
        }

        private static void WaitForStop()
        {
#if MONO_POSIX
            UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
#else
            using (var stop = new ManualResetEventSlim())
            {
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
#endif
        }
    }
}
