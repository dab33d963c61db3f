/*
 * Probes the local host for a speech voice, a parseable configuration file, a writable log
 * directory and outbound ICMP. Run creates an empty report and passes it through the four checks
 * in a fixed order. Each check writes its own fields and catches its own exceptions, so one
 * failing probe never stops the rest. Conditions that break a check go to Errors, while
 * recoverable ones, such as no config file yet or blocked ping, go to Warnings. The runner's
 * fields are readonly, so Run can be repeated and returns a fresh report each time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SPING.Core.Logging;
using SPING.Core.Paths;

namespace SPING.Core.Diagnostics
{
    /// <summary>
    /// Host-environment diagnostic runner consumed by
    /// <c>SPING.exe --diagnose</c>. Each check is independent — failure of
    /// one does not abort the others. Results aggregate into a
    /// <see cref="DiagnosticsReport"/> that the caller serializes as JSON
    /// to stdout and uses as the process exit code.
    ///
    /// Exit code semantics (consumer responsibility — Runner does not exit):
    /// 0 (clean) / 1 (warnings only) / 2 (errors).
    /// </summary>
    public sealed class DiagnosticsRunner
    {
        private readonly ILogger _logger;
        private readonly string _icmpTarget;
        private readonly int _icmpTimeoutMs;
        private readonly bool _skipSapi5;

        /// <summary>
        /// The public defaults are a 1000 ms ping timeout and the speech check enabled; the ICMP
        /// target is the environment variable SPING_ICMP_TEST_TARGET when it is set.
        /// </summary>
        public DiagnosticsRunner(ILogger logger)
            : this(logger, Environment.GetEnvironmentVariable("SPING_ICMP_TEST_TARGET") ?? "8.8.8.8", 1000, false)
        {
        }

        /// <summary>Internal ctor surface that lets tests inject the ICMP target,
        /// timeout, and a SAPI5 skip flag without exposing them as public API.
        /// Production callers always go through the single-argument
        /// constructor's defaults.</summary>
        internal DiagnosticsRunner(ILogger logger, string icmpTarget, int icmpTimeoutMs, bool skipSapi5)
        {
            if (logger == null) throw new ArgumentNullException("logger");
            _logger = logger;
            // Target and timeout are not checked here. A null or unreachable target shows up later
            // as an ICMP warning, from either CheckIcmp's catch or its status branch.
            _icmpTarget = icmpTarget;
            _icmpTimeoutMs = icmpTimeoutMs;
            _skipSapi5 = skipSapi5;
        }

        /// <summary>
        /// Run every check. Each check swallows its own exceptions: a SAPI5 init
        /// crash must not abort the log-write probe, etc.
        /// </summary>
        public DiagnosticsReport Run()
        {
            _logger.Trace("diagnose.run.start", "system", null);
            DiagnosticsReport report = new DiagnosticsReport();

            // With the skip flag set, the speech check is replaced by a warning, so such a report
            // always carries at least one warning.
            if (_skipSapi5)
            {
                report.Sapi5Available = false;
                report.Warnings.Add("SAPI5 check skipped (test mode)");
            }
            else
            {
                CheckSapi5(report);
            }

            CheckConfig(report);
            CheckLog(report);
            CheckIcmp(report);

            _logger.Trace("diagnose.run.end", "system", null, new Dictionary<string, object>
            {
                { "sapi5_available", report.Sapi5Available },
                { "config_readable", report.ConfigReadable },
                { "log_writable", report.LogWritable },
                { "icmp_available", report.IcmpAvailable }
            });

            return report;
        }

        private void CheckSapi5(DiagnosticsReport report)
        {
            try
            {
                // Speech is fundamental — using a forward reference here keeps the
                // SAPI5 dependency contained inside this Diagnostics class.
                using (System.Speech.Synthesis.SpeechSynthesizer synth = new System.Speech.Synthesis.SpeechSynthesizer())
                {
                    // Only enabled voices count; installed but disabled voices neither make speech
                    // available nor become the reported voice.
                    List<string> enabledVoices = synth.GetInstalledVoices()
                        .Where(v => v.Enabled)
                        .Select(v => v.VoiceInfo.Name)
                        .ToList();

                    report.Sapi5Available = enabledVoices.Count > 0;
                    // FirstOrDefault returns null for an empty list, so on this path Sapi5Voice is
                    // null exactly when Sapi5Available is false.
                    report.Sapi5Voice = enabledVoices.FirstOrDefault();
                    // Having no enabled voice is only a warning, while an exception from the
                    // synthesizer below is recorded as an error.
                    if (!report.Sapi5Available)
                    {
                        report.Warnings.Add("SAPI5: no enabled voices installed");
                    }
                }
            }
            catch (Exception ex)
            {
                report.Sapi5Available = false;
                report.Errors.Add("SAPI5 init failed: " + ex.Message);
                _logger.Warn("diagnose.sapi5.failure", "system", null, null, ex);
            }
        }

        private void CheckConfig(DiagnosticsReport report)
        {
            // Use SpingPaths.DefaultConfigPath so the check observes the same
            // path SpingBootstrap will later open.
            string configPath = SpingPaths.DefaultConfigPath;
            // ConfigPath is set before any I/O, so the JSON shows the probed path even when
            // reading fails.
            report.ConfigPath = configPath;

            try
            {
                // A missing file returns early with a warning only, leaving ConfigReadable false
                // and Errors untouched.
                if (!File.Exists(configPath))
                {
                    // Not an error — first-run wizard creates this lazily.
                    report.ConfigReadable = false;
                    report.Warnings.Add(
                        "Config not found at " + configPath + " (will be created on first run by Phase 3)");
                    return;
                }

                string json = File.ReadAllText(configPath);
                // Only checks that the text is a JSON object, not that its content fits the
                // configuration model. A top-level array or scalar also throws a JsonException
                // here.
                JObject.Parse(json); // throws JsonReaderException on syntax error
                report.ConfigReadable = true;
            }
            catch (JsonException jex)
            {
                // The JsonException catch comes first so parse failures get their own message and
                // log event. Other failures, such as access denied, fall through to the general
                // catch below.
                report.ConfigReadable = false;
                report.Errors.Add("Config JSON parse error: " + jex.Message);
                _logger.Warn("diagnose.config.parse.failure", "system", null, null, jex);
            }
            catch (Exception ex)
            {
                report.ConfigReadable = false;
                report.Errors.Add("Config read error: " + ex.Message);
                _logger.Warn("diagnose.config.read.failure", "system", null, null, ex);
            }
        }

        private void CheckLog(DiagnosticsReport report)
        {
            report.LogPath = SpingPaths.CurrentLogPath;
            // A fixed probe file name inside the log directory tests the directory real logs use
            // without touching the current log file.
            string probePath = Path.Combine(SpingPaths.LogDir, "diagnose-probe.tmp");

            try
            {
                // The directory is created first, so a missing directory is not a failure by
                // itself; only being unable to create or write counts.
                Directory.CreateDirectory(SpingPaths.LogDir);
                File.WriteAllText(probePath, "probe");
                // Deleting the probe is part of the test, so a directory that allows writes but
                // refuses deletes also reports as not writable.
                File.Delete(probePath);
                report.LogWritable = true;
            }
            catch (Exception ex)
            {
                report.LogWritable = false;
                report.Errors.Add("Log directory not writable (" + SpingPaths.LogDir + "): " + ex.Message);
                _logger.Warn("diagnose.log.write.failure", "system", null, new Dictionary<string, object>
                {
                    { "log_dir", SpingPaths.LogDir }
                }, ex);
                // Best-effort cleanup; absence is fine since the dir may be missing.
                try { if (File.Exists(probePath)) File.Delete(probePath); } catch { }
            }
        }

        private void CheckIcmp(DiagnosticsReport report)
        {
            // Recorded before sending, so the target appears in the report even when the send
            // throws.
            report.IcmpTestTarget = _icmpTarget;

            try
            {
                using (Ping pinger = new Ping())
                {
                    // Send blocks for up to the timeout (1000 ms by default), so an unanswered
                    // probe adds about that much to Run's duration.
                    PingReply reply = pinger.Send(_icmpTarget, _icmpTimeoutMs);
                    // Any status other than Success, such as TimedOut, leaves IcmpTestRttMs null
                    // and adds a warning naming the status.
                    if (reply != null && reply.Status == IPStatus.Success)
                    {
                        report.IcmpAvailable = true;
                        report.IcmpTestRttMs = reply.RoundtripTime;
                    }
                    else
                    {
                        report.IcmpAvailable = false;
                        string statusStr = reply == null ? "null reply" : reply.Status.ToString();
                        report.Warnings.Add(
                            "ICMP to " + _icmpTarget + " did not succeed (status=" + statusStr + ")");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from Ping is recorded as a warning, not an error, so ICMP problems
                // alone never raise the report to the error level.
                report.IcmpAvailable = false;
                report.Warnings.Add("ICMP send failed: " + ex.Message);
                _logger.Warn("diagnose.icmp.failure", "system", null, new Dictionary<string, object>
                {
                    { "target", _icmpTarget }
                }, ex);
            }
        }
    }
}
