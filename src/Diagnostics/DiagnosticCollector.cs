/*
 * Writes one diagnostic ZIP by running a fixed sequence of section builders, each returning text
 * that becomes one archive entry, plus a log step that copies raw bytes from recent log files.
 * Collect owns the output file and the archive for the whole run. AddSection isolates each
 * builder, so one failure does not stop the builders after it. The health probes each run through
 * TimedCheck, which wraps every result in an ok/elapsed/detail-or-error object. Names of the
 * entries actually written build up in a local list, which becomes LastSections only after the
 * archive is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using SPING.Core.Logging;
using SPING.Core.Monitoring;
using SPING.Core.Paths;
using SPING.Core.Speech;

namespace SPING.Core.Diagnostics
{
    /// <summary>環境情報・設定・状態・ログ・ライブプローブ (SAPI5, ICMP echo, DNS resolve, レジストリ読み取り,
    /// Mutex try-lock, app-data 書き込みチェック) の結果を ZIP に収集する。
    /// プローブ失敗も診断に含めることが目的なので、例外を飲んで "error" 文字列に詰める。</summary>
    public sealed class DiagnosticCollector
    {
        /// <summary>
        /// Same Run key and value name that AutoStartManager writes; the healthcheck reads them
        /// directly rather than through that class.
        /// </summary>
        private const string AutoStartKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string AutoStartValueName = "SPING";

        private readonly ILogger _logger;
        /// <summary>
        /// Only used to stamp collected_at, so tests can inject a fixed time.
        /// </summary>
        private readonly Func<DateTimeOffset> _clock;
        /// <summary>
        /// Replaced only at the end of a Collect that did not throw, so a failed run leaves the
        /// previous list in place. It holds successful section names and log entry names, never the
        /// .error.txt entries.
        /// </summary>
        public IReadOnlyList<string> LastSections { get; private set; } = new List<string>();

        public DiagnosticCollector(ILogger logger, Func<DateTimeOffset>? clock = null)
        {
            if (logger == null) throw new ArgumentNullException(nameof(logger));
            _logger = logger;
            // Without an injected clock, local time with its offset is used.
            _clock = clock ?? (() => DateTimeOffset.Now);
        }

        /// <summary>ZIP を destZipPath に生成する。</summary>
        public void Collect(string destZipPath, DiagnosticReportRequest req)
        {
            if (string.IsNullOrEmpty(destZipPath)) throw new ArgumentException("destZipPath required", nameof(destZipPath));
            if (req == null) throw new ArgumentNullException(nameof(req));
            _logger.Info("diagnostic.collect.start", "diag", context: new Dictionary<string, object?> { ["dest_path"] = destZipPath });
            var sections = new List<string>();
            // A bare file name has no directory part, so nothing is created and the ZIP goes to
            // the current directory.
            var dir = Path.GetDirectoryName(destZipPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Any existing file is removed so the archive always starts empty.
            if (File.Exists(destZipPath)) File.Delete(destZipPath);
            // The inner archive is disposed before the stream, which writes the ZIP central
            // directory; only then is the file a complete archive.
            using (var fs = new FileStream(destZipPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                // Call order fixes entry order in the ZIP, and the health probes run last, after
                // the logs have been copied.
                AddSection(zip, sections, "environment.json", () => BuildEnvironmentJson(req));
                AddSection(zip, sections, "sapi.json", () => BuildSapiJson());
                AddSection(zip, sections, "config.json", () => ReadConfigCopy(req));
                AddSection(zip, sections, "state-snapshot.json", () => BuildStateSnapshotJson(req));
                AddLogs(zip, sections, req.MaxLogBytes);
                AddSection(zip, sections, "healthcheck.json", () => BuildHealthcheckJson(req));
                AddSection(zip, sections, "README.md", () => BuildReadme());
            }
            long size = 0;
            // Size is read after both usings have closed, so it counts the finished archive; if
            // the stat fails the done event reports 0.
            try { size = new FileInfo(destZipPath).Length; } catch { }
            LastSections = sections;
            _logger.Info("diagnostic.collect.done", "diag", context: new Dictionary<string, object?>
            {
                ["dest_path"] = destZipPath,
                ["bytes"] = size,
                ["sections"] = sections.Count,
            });
        }

        /// <summary>セクション単位で一つ失敗しても ZIP 全体を中止しない。
        /// 失敗時は .error.txt を同名で書き出し、原因が見える構造にする。</summary>
        private void AddSection(ZipArchive zip, List<string> sections, string entryName, Func<string> build)
        {
            try
            {
                // A null result from a builder is written as an empty entry and still counts as a
                // success.
                var content = build() ?? string.Empty;
                WriteEntry(zip, entryName, content);
                sections.Add(entryName);
                _logger.Trace("diagnostic.collect.section", "diag", context: new Dictionary<string, object?>
                {
                    ["section"] = entryName, ["ok"] = true,
                });
            }
            catch (Exception ex)
            {
                _logger.Error("diagnostic.collect.failure", "diag", context: new Dictionary<string, object?>
                {
                    ["section"] = entryName,
                }, ex: ex);
                // The error entry is named after the section, e.g. "sapi.json.error.txt", and
                // holds the full exception text with stack; it is not added to sections, and a
                // failure writing it is ignored.
                try { WriteEntry(zip, entryName + ".error.txt", ex.ToString()); } catch { }
            }
        }

        private static void WriteEntry(ZipArchive zip, string entryName, string content)
        {
            // UTF-8 without a byte-order mark, so JSON readers see '{' as the first byte.
            var e = zip.CreateEntry(entryName, CompressionLevel.Optimal);
            using (var s = e.Open())
            using (var sw = new StreamWriter(s, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
            {
                sw.Write(content);
            }
        }

        // ---------- 各セクション の生成 ----------

        private string BuildEnvironmentJson(DiagnosticReportRequest req)
        {
            // Stays an empty object when the key is missing or the read throws; values keep their
            // registry types, so UBR comes out as a number.
            var os = new Dictionary<string, object?>();
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        os["product_name"] = key.GetValue("ProductName");
                        os["display_version"] = key.GetValue("DisplayVersion");
                        os["current_build"] = key.GetValue("CurrentBuild");
                        os["ubr"] = key.GetValue("UBR");
                    }
                }
            }
            catch { }
            // working_set_mb uses integer division, e.g. 157,286,400 bytes gives 150.
            // dotnet_target is a fixed string, while clr_version is read from the running runtime.
            var o = new Dictionary<string, object?>
            {
                ["sping_version"] = req.AppVersion,
                ["collected_at"] = _clock().ToString("o"),
                ["os"] = os,
                ["os_version_raw"] = Environment.OSVersion.ToString(),
                ["is_64bit_os"] = Environment.Is64BitOperatingSystem,
                ["is_64bit_process"] = Environment.Is64BitProcess,
                ["clr_version"] = Environment.Version.ToString(),
                ["dotnet_target"] = ".NET Framework 4.8",
                ["machine_name"] = SafeMachineName(),
                ["processor_count"] = Environment.ProcessorCount,
                ["working_set_mb"] = Environment.WorkingSet / (1024L * 1024L),
                ["current_culture"] = System.Globalization.CultureInfo.CurrentCulture.Name,
                ["current_ui_culture"] = System.Globalization.CultureInfo.CurrentUICulture.Name,
                ["appdata_root"] = SpingPaths.AppDataRoot,
            };
            return Pretty(o);
        }

        /// <summary>
        /// Any exception while reading the machine name becomes the literal "(n/a)" rather than
        /// failing the section.
        /// </summary>
        private static string SafeMachineName()
        {
            try { return Environment.MachineName; } catch { return "(n/a)"; }
        }

        private string BuildSapiJson()
        {
            // On failure voices stays empty and error carries only the exception message, so the
            // section itself still succeeds with voice_count 0.
            var voices = new List<string>();
            string? error = null;
            try
            {
                using (var synth = new SapiSpeechSynthesizer())
                {
                    voices = synth.InstalledVoices().ToList();
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            var result = new Dictionary<string, object?>
            {
                ["installed_voices"] = voices,
                ["voice_count"] = voices.Count,
                ["error"] = error,
            };
            return Pretty(result);
        }

        private string ReadConfigCopy(DiagnosticReportRequest req)
        {
            // A null or empty ConfigPath falls back to the default location under AppDataRoot.
            var path = string.IsNullOrEmpty(req.ConfigPath) ? SpingPaths.DefaultConfigPath : req.ConfigPath;
            if (!File.Exists(path))
            {
                // Builds JSON by hand; backslashes are doubled so a Windows path stays a legal
                // JSON string, e.g. C:\a becomes C:\\a.
                return "{ \"_note\": \"config.json not found at " + path.Replace("\\", "\\\\") + "\" }";
            }
            // Copied as text without parsing; a read failure throws out to AddSection, which
            // writes the error entry instead.
            return File.ReadAllText(path, Encoding.UTF8);
        }

        private string BuildStateSnapshotJson(DiagnosticReportRequest req)
        {
            var list = new List<object?>();
            // A null Targets list gives an empty array. For each entry, a null Target leaves the
            // target fields null, and a null State gives confirmed "Unknown" and both counters 0.
            if (req.Targets != null)
            {
                foreach (var s in req.Targets)
                {
                    list.Add(new Dictionary<string, object?>
                    {
                        ["id"] = s.Target?.Id,
                        ["name"] = s.Target?.Name,
                        ["host"] = s.Target?.Host,
                        ["enabled"] = s.Target?.Enabled,
                        ["confirmed"] = s.State?.Confirmed.ToString() ?? "Unknown",
                        ["last_rtt_ms"] = s.State?.LastRttMs,
                        ["consecutive_success"] = s.State?.ConsecutiveSuccess ?? 0,
                        ["consecutive_failure"] = s.State?.ConsecutiveFailure ?? 0,
                    });
                }
            }
            var o = new Dictionary<string, object?>
            {
                ["monitoring_running"] = req.MonitoringRunning,
                ["voice_muted"] = req.VoiceMuted,
                ["start_muted"] = req.StartMuted,
                ["auto_start_enabled"] = req.AutoStartEnabled,
                ["targets"] = list,
            };
            return Pretty(o);
        }

        private void AddLogs(ZipArchive zip, List<string> sections, long maxBytes)
        {
            try
            {
                var logDir = SpingPaths.LogDir;
                // A missing log folder adds no entries and logs no error.
                if (!Directory.Exists(logDir)) return;
                // Newest first, so the byte budget goes to the most recent files.
                var files = new DirectoryInfo(logDir).GetFiles("*.json.log")
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .ToList();
                // A zero or negative MaxLogBytes falls back to 5 MiB.
                long budget = maxBytes > 0 ? maxBytes : 5L * 1024L * 1024L;
                foreach (var fi in files)
                {
                    if (budget <= 0) break;
                    // Example: with a 5 MiB budget and files of 3 MiB then 4 MiB, the first is
                    // copied whole, the second gives its last 2 MiB, and the budget reaches 0
                    // before a third file.
                    long want = Math.Min(fi.Length, budget);
                    var tail = ReadTailBytes(fi.FullName, want);
                    // Entries are written directly rather than through AddSection, so one
                    // exception ends the log step for all remaining files while entries already
                    // written stay in the ZIP.
                    var e = zip.CreateEntry("logs/" + fi.Name, CompressionLevel.Optimal);
                    using (var s = e.Open()) { s.Write(tail, 0, tail.Length); }
                    budget -= want;
                    sections.Add("logs/" + fi.Name);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("diagnostic.collect.failure", "diag", context: new Dictionary<string, object?>
                {
                    ["section"] = "logs",
                }, ex: ex);
            }
        }

        /// <summary>ファイル末尾 N バイトを返す (率直な JSON Lines なので、途中切りの先頭行はそのまま含まれても可読性は損なわない)。</summary>
        private static byte[] ReadTailBytes(string path, long count)
        {
            // FileShare.ReadWrite lets this open a log file the logger still holds open for
            // appending.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Re-clamps against the length seen now, since the file may have changed after
                // FileInfo.Length was read.
                if (count >= fs.Length) count = fs.Length;
                long start = fs.Length - count;
                fs.Seek(start, SeekOrigin.Begin);
                var buf = new byte[count];
                int read = 0;
                while (read < count)
                {
                    // Loops because Read may return fewer bytes than asked; each request is capped
                    // at int.MaxValue.
                    int r = fs.Read(buf, read, (int)Math.Min(int.MaxValue, count - read));
                    // A zero return means end of stream, which ends the loop early.
                    if (r <= 0) break;
                    read += r;
                }
                return buf;
            }
        }

        /// <summary>
        /// Probes run one after another, in the order listed.
        /// </summary>
        private string BuildHealthcheckJson(DiagnosticReportRequest req)
        {
            // 各プローブは独立して Timed する。失敗しても他のプローブ結果は残るように
            // 個別 try/catch で包む。
            var o = new Dictionary<string, object?>
            {
                ["sapi5"] = TimedCheck(() =>
                {
                    using (var synth = new SapiSpeechSynthesizer())
                    {
                        var names = synth.InstalledVoices();
                        return new Dictionary<string, object?> { ["available"] = true, ["voice_count"] = names.Count() };
                    }
                }),
                ["icmp_localhost"] = TimedCheck(() =>
                {
                    using (var ping = new System.Net.NetworkInformation.Ping())
                    {
                        // Two-second timeout. A non-success status such as TimedOut still reports
                        // ok true with rtt_ms null; only an exception gives ok false.
                        var r = ping.Send("127.0.0.1", 2000);
                        return new Dictionary<string, object?>
                        {
                            ["status"] = r.Status.ToString(),
                            ["rtt_ms"] = r.Status == System.Net.NetworkInformation.IPStatus.Success ? (object?)r.RoundtripTime : null,
                        };
                    }
                }),
                ["dns_resolve"] = TimedCheck(() =>
                {
                    // Resolves a fixed public host name; a lookup failure throws, and TimedCheck
                    // records it as ok false with the message.
                    var entry = System.Net.Dns.GetHostEntry("google.com");
                    return new Dictionary<string, object?>
                    {
                        ["resolved"] = entry.AddressList.Length > 0,
                        ["address_count"] = entry.AddressList.Length,
                    };
                }),
                ["autostart_registry"] = TimedCheck(() =>
                {
                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(AutoStartKeyPath))
                    {
                        // A missing key or a non-string value yields null, which reports present
                        // false.
                        var v = key?.GetValue(AutoStartValueName) as string;
                        return new Dictionary<string, object?>
                        {
                            ["present"] = !string.IsNullOrEmpty(v),
                            ["value"] = v,
                        };
                    }
                }),
                ["single_instance_mutex"] = TimedCheck(() =>
                {
                    // 2 インスタンス不整合の決定的な手がかり。開始前に他インスタンスがいることがわからない場合が多いので、
                    // 先手で WaitOne(0) を試し、取れたら即 Release する (副作用なし)。
                    bool created;
                    // initiallyOwned false means construction does not take the mutex; the created
                    // flag is not reported.
                    using (var m = new System.Threading.Mutex(false, "Global\\DRAVEVEX.SPING.SingleInstance", out created))
                    {
                        bool locked = false;
                        // WaitOne(0) returns at once. If another holder owns the mutex it returns
                        // false, which is reported as another instance running.
                        try { locked = m.WaitOne(0); }
                        finally { if (locked) m.ReleaseMutex(); }
                        return new Dictionary<string, object?>
                        {
                            ["another_instance_running"] = !locked,
                        };
                    }
                }),
                ["appdata_writable"] = TimedCheck(() =>
                {
                    // A random 8-hex-digit suffix keeps the probe from colliding with an existing
                    // file; if AppDataRoot does not exist the write throws and the probe reports
                    // ok false.
                    var probe = Path.Combine(SpingPaths.AppDataRoot, ".diag-probe-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                    File.WriteAllText(probe, "probe");
                    File.Delete(probe);
                    return new Dictionary<string, object?> { ["writable"] = true };
                }),
            };
            return Pretty(o);
        }

        /// <summary>
        /// Every probe result is wrapped with ok and elapsed_ms. A success carries the probe's
        /// return value as detail; a failure carries only the exception message, with no stack.
        /// </summary>
        private object TimedCheck(Func<object?> check)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var result = check();
                sw.Stop();
                return new Dictionary<string, object?>
                {
                    ["ok"] = true,
                    ["elapsed_ms"] = sw.ElapsedMilliseconds,
                    ["detail"] = result,
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                return new Dictionary<string, object?>
                {
                    ["ok"] = false,
                    ["elapsed_ms"] = sw.ElapsedMilliseconds,
                    ["error"] = ex.Message,
                };
            }
        }

        /// <summary>
        /// Static text; its file table mirrors the section names Collect writes.
        /// </summary>
        private string BuildReadme()
        {
            // 技術キー・コードスパン等の可読性を保ちつつ、常設キー一覧を添える。
            var sb = new StringBuilder();
            sb.AppendLine("# SPING Diagnostic Report / SPING 診断レポート");
            sb.AppendLine();
            sb.AppendLine("This ZIP was generated by SPING's \"Diagnostics\" feature.");
            sb.AppendLine("この ZIP は SPING の「診断」 機能で生成されました。");
            sb.AppendLine();
            sb.AppendLine("## Contents / 内容物");
            sb.AppendLine();
            sb.AppendLine("| File | Description (EN) | 説明 (JA) |");
            sb.AppendLine("|---|---|---|");
            sb.AppendLine("| environment.json | OS / .NET / locale / CPU / memory / SPING version | OS / .NET / ロケール / CPU / メモリ / SPING バージョン |");
            sb.AppendLine("| sapi.json | Installed SAPI5 voices | インストール済 SAPI5 音声 |");
            sb.AppendLine("| config.json | Copy of %APPDATA%\\SPING\\config.json | 設定ファイルのコピー |");
            sb.AppendLine("| state-snapshot.json | Current target states + mute / running flags | 現在の各対象状態 + ミュート / 稼働フラグ |");
            sb.AppendLine("| logs/*.json.log | Recent log tail (JSON Lines, up to ~5 MB) | 直近ログの末尾 (JSON Lines, 最大 ~5 MB) |");
            sb.AppendLine("| healthcheck.json | SAPI5 / ICMP / DNS / autostart / mutex / dir checks | 実時間ヘルスチェック |");
            sb.AppendLine();
            sb.AppendLine("## How to analyze / 解析方法");
            sb.AppendLine();
            sb.AppendLine("You can upload this ZIP to claude.ai and ask for an analysis.");
            sb.AppendLine("この ZIP を claude.ai にアップロードして解析を依頼できます。");
            sb.AppendLine();
            sb.AppendLine("Hints / ヒント:");
            sb.AppendLine("- Check `healthcheck.json` first for environment problems (SAPI5/ICMP/DNS).");
            sb.AppendLine("  まず healthcheck.json で環境問題 (SAPI5/ICMP/DNS) を確認。");
            sb.AppendLine("- `logs/app.json.log` contains structured events (event/service/context).");
            sb.AppendLine("  logs/app.json.log は構造化イベント (event/service/context) を含む。");
            sb.AppendLine("- `state-snapshot.json` shows whether monitoring was running and muted.");
            sb.AppendLine("  state-snapshot.json は監視稼働中か / ミュート状態かを示す。");
            sb.AppendLine("- No passwords or secrets are included (SPING config has none by design).");
            sb.AppendLine("  パスワード等の秘密情報は含まれません (SPING の config は元々持たない設計)。");
            return sb.ToString();
        }

        /// <summary>
        /// Indented output so the JSON entries read well when opened directly.
        /// </summary>
        private static string Pretty(object o) =>
            JsonConvert.SerializeObject(o, Formatting.Indented);
    }

    /// <summary>レポート生成リクエスト。UI 側が現在値をパックして渡す。
    /// ここには UI 依存の型を一切持たせない (ViewModel のスナップショット)。</summary>
    public sealed class DiagnosticReportRequest
    {
        /// <summary>
        /// Captured values for the snapshot; null AppVersion and ConfigPath are allowed.
        /// </summary>
        public string? AppVersion { get; set; }
        public string? ConfigPath { get; set; }
        public IReadOnlyList<TargetSnapshot>? Targets { get; set; }
        public bool VoiceMuted { get; set; }
        public bool StartMuted { get; set; }
        public bool MonitoringRunning { get; set; }
        public bool AutoStartEnabled { get; set; }
        /// <summary>
        /// Defaults to 5 MiB; AddLogs also uses 5 MiB for zero or negative values.
        /// </summary>
        public long MaxLogBytes { get; set; } = 5L * 1024L * 1024L;
    }
}
