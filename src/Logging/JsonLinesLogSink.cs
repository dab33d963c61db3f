/*
 * Appends each log entry as one compact JSON line to a single active file, switches that file out
 * by calendar day or by byte size, and then deletes old switched-out files. Write serializes
 * outside the lock. Then, under the shared lock, it checks ShouldRotate, runs TryRotate if needed,
 * and appends the line while counting its bytes. TryRotate closes the writer, renames the active
 * file to a stamped name, reopens a fresh file at the same path, records a log.rotation.rotated
 * line and calls TryPurge. Rotation and purge report their results as log lines written straight
 * to the writer, and every failure goes to standard error instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace SPING.Core.Logging
{
    /// <summary>
    /// ログエントリを JSON Lines 形式 (1 行 1 エントリ) でファイルに書き出すシンク。
    /// 日次/サイズによるローテーションと古いローテートファイルの削除を行う。
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item><description>書き込みは同期。AutoFlush により都度ファイルへ書き切る。</description></item>
    /// <item><description>タイムスタンプは Offset 付き ISO 8601 で書出す。Parse は <see cref="DateTimeOffset"/> に解決される。</description></item>
    /// <item><description>タイムゾーンは呼出元の <see cref="LogEntry.Timestamp"/> に Offset として埋め込まれる。UTC 化しない。</description></item>
    /// <item><description>エスケープは Newtonsoft.Json の <see cref="JsonConvert.SerializeObject(object, JsonSerializerSettings)"/> に準拠する。</description></item>
    /// </list>
    /// </remarks>
    public sealed class JsonLinesLogSink : ILogSink
    {
        // ログファイル拡張子。ローテートファイルもこの拡張子を保つ。
        private const string LogSuffix = ".json.log";

        /// <summary>
        /// シリアライズ設定。null 値は出力しない。
        /// 日付は ISO 8601 で書出し、読取りは DateTimeOffset として解決する。
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = BuildSettings();

        /// <summary>
        /// Guards the writer, the disposed flag, the options and both rotation counters. Write,
        /// UpdateRotationOptions and Dispose take it, and the rotation helpers assume the caller
        /// already holds it.
        /// </summary>
        private readonly object _lock = new object();
        private readonly string _path;
        private readonly string _directory;
        /// <summary>
        /// Used both to build rotated file names and as the prefix of the purge search pattern.
        /// </summary>
        private readonly string _nameBase; // 拡張子抜きのファイル名 ("log-20260514" 等)
        /// <summary>
        /// Rotation and purge decisions take their time from this value.
        /// </summary>
        private readonly Func<DateTimeOffset> _clock; // 注入可能なクロック (テストで擬似時刻を使うため)

        /// <summary>
        /// Null after Dispose, or when reopening after a failed rotation also failed; Write then
        /// reports to standard error instead of writing.
        /// </summary>
        private StreamWriter? _writer;
        private bool _disposed;

        // ローテーション状態 (ロック下で読み書きする)
        private LogRotationOptions _options;
        /// <summary>
        /// Starts from the existing file's last write date, so a file left from an earlier day is
        /// rotated on the first write after start-up.
        /// </summary>
        private DateTime _currentDate; // Local の日付 (この日付の 00:00 開始基準で日次切替判定)
        /// <summary>
        /// The writer uses UTF-8 without a byte order mark and a one-byte newline, so this count
        /// matches the bytes this instance appends. It is reset to zero only after a successful
        /// rotation.
        /// </summary>
        private long _currentBytes; // 現在ファイルの推定バイト数

        /// <param name="logFilePath">ログファイルの絶対パス。</param>
        public JsonLinesLogSink(string logFilePath)
            : this(logFilePath, null, null)
        {
        }

        /// <param name="logFilePath">ログファイルの絶対パス。</param>
        /// <param name="options">ローテーション設定。null なら <see cref="LogRotationOptions.Default"/> (日次ローテ + 30日保持)。</param>
        /// <param name="clock">現在時刻を返す関数。null なら <see cref="DateTimeOffset.Now"/>。テストで擬似時刻を注入する。</param>
        public JsonLinesLogSink(string logFilePath, LogRotationOptions? options, Func<DateTimeOffset>? clock)
        {
            // A null or empty path is rejected here; other invalid paths fail later inside the
            // Path or FileStream calls.
            if (string.IsNullOrEmpty(logFilePath))
            {
                throw new ArgumentException("logFilePath must not be empty", nameof(logFilePath));
            }

            _path = logFilePath;
            // A bare file name gives an empty directory, which skips directory creation and turns
            // purging off entirely.
            _directory = Path.GetDirectoryName(_path) ?? string.Empty;
            // For example, app.json.log and app.log both give app.
            _nameBase = ExtractNameBase(_path);
            _options = options ?? LogRotationOptions.Default;
            _clock = clock ?? (() => DateTimeOffset.Now);

            if (!string.IsNullOrEmpty(_directory))
            {
                // Creates any missing parent folders so the FileStream in OpenWriter can create
                // the file.
                Directory.CreateDirectory(_directory);
            }

            // 起動時に既存ファイルの最終書込日を _currentDate に入れる。
            // ファイルがない場合は、現在時刻の日付を採用する（次に書く瞬間から日次カウントが始まる）。
            if (File.Exists(_path))
            {
                try
                {
                    // Local date of the last write: a file last written yesterday makes today's
                    // first Daily check true, and it is rotated under yesterday's date stamp.
                    _currentDate = File.GetLastWriteTime(_path).Date;
                }
                catch
                {
                    _currentDate = _clock().LocalDateTime.Date;
                }

                try
                {
                    // Starting from the real size lets Size mode count bytes written before a
                    // restart.
                    _currentBytes = new FileInfo(_path).Length;
                }
                catch
                {
                    _currentBytes = 0L;
                }
            }
            else
            {
                _currentDate = _clock().LocalDateTime.Date;
                _currentBytes = 0L;
            }

            // Opens in append mode, so existing content is kept and writing continues after it.
            OpenWriter();
        }

        /// <summary>
        /// ローテーション設定を実行時に差替える（設定リロード時用）。
        /// 既に書込済みのファイルには影響しない。次の Write から新条件が適用される。
        /// </summary>
        public void UpdateRotationOptions(LogRotationOptions? options)
        {
            lock (_lock)
            {
                _options = options ?? LogRotationOptions.Default;
            }
        }

        /// <summary>
        /// Serializes before taking the lock, so only the rotation check and the file append are
        /// serialized between threads. A null entry is ignored, and no exception leaves this
        /// method.
        /// </summary>
        public void Write(LogEntry entry)
        {
            if (entry == null)
            {
                return;
            }

            string serialized;
            try
            {
                serialized = JsonConvert.SerializeObject(entry, JsonSettings);
            }
            catch (Exception ex)
            {
                // シリアライズ失敗は FATAL 標準エラー出力で報告し継続する。
                ReportFatal($"serialize: {ex.Message}");
                return;
            }

            // 改行文字 (\n) 分を含む UTF-8 バイト長で概算する ("\n" のみ使用)。
            var approxBytes = Encoding.UTF8.GetByteCount(serialized) + 1;

            try
            {
                lock (_lock)
                {
                    // After Dispose the writer is gone, so the entry is dropped with a standard
                    // error note.
                    if (_disposed)
                    {
                        ReportFatal("write after dispose");
                        return;
                    }

                    // Read once and passed down, so the rotation check, the new file date and any
                    // internal event lines share the same instant.
                    var now = _clock();

                    // ローテーション判定 (書込前に実施)
                    if (ShouldRotate(now, approxBytes))
                    {
                        // Rotation happens before this entry is written. The entry that crosses a
                        // day or size limit therefore becomes the first normal line of the new
                        // file, after the rotation event lines.
                        TryRotate(now);
                    }

                    if (_writer != null)
                    {
                        _writer.WriteLine(serialized);
                        // Example: a 120-character ASCII line adds 121 bytes, and each Japanese
                        // character counts three bytes.
                        _currentBytes += approxBytes;
                    }
                    else
                    {
                        // Reached when TryRotate could not reopen the file. Each later Write
                        // checks again and, if rotation is still due, tries it again.
                        ReportFatal("writer is null (rotation failed irrecoverably)");
                    }
                }
            }
            catch (Exception ex)
            {
                // 書込み失敗はアプリ動作を止めない。標準エラー出力で報告し継続する。
                ReportFatal(ex.Message);
            }
        }

        /// <summary>
        /// The flag is set first under the lock, so a second call returns at once and a later Write
        /// reports instead of touching the closed writer.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                try
                {
                    if (_writer != null)
                    {
                        _writer.Flush();
                        _writer.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    ReportFatal($"dispose: {ex.Message}");
                }
                // Cleared even when flushing failed, so no later path reuses a broken writer.
                _writer = null;
            }
        }

        // -------------------------------------------------------------------
        // ローテーション
        // -------------------------------------------------------------------

        private bool ShouldRotate(DateTimeOffset now, int incomingBytes)
        {
            // Called under the lock before every entry; incomingBytes is the size of the line
            // about to be written.
            switch (_options.Mode)
            {
                case RotationMode.None:
                    return false;
                // Compares local calendar dates only, and the test is strictly greater, so a clock
                // moved backwards never triggers it.
                case RotationMode.Daily:
                    // 前回ログの Local 日付が現在 Local 日付より前なら切替。
                    return now.LocalDateTime.Date > _currentDate;
                // The _currentBytes > 0 test keeps an empty file from rotating, so a single line
                // larger than the limit is still written. Example with a 100-byte limit: at 0
                // bytes a 150-byte line is written, then any next line rotates. At 90 bytes, a
                // 10-byte line gives exactly 100 and stays, while an 11-byte line rotates.
                case RotationMode.Size:
                    // 現在ファイルサイズ + 次の書込みが上限を超えるなら切替
                    return _currentBytes > 0 && (_currentBytes + incomingBytes) > _options.MaxSizeBytes;
                // Unknown modes behave like None.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Counters move to the new file only after the rename and reopen succeed. A failed rename
        /// therefore leaves rotation due, and the next Write tries again.
        /// </summary>
        private void TryRotate(DateTimeOffset now)
        {
            string rotatedPath;
            string reason;
            if (_options.Mode == RotationMode.Daily)
            {
                // 日付押印での退避パス。
                rotatedPath = BuildRotatedPath(_currentDate, withTime: false);
                // The daily name carries the date of the content being closed, not today. If that
                // name is already taken, a second-resolution stamp of the current local time is
                // used instead.
                if (File.Exists(rotatedPath))
                {
                    // 同日複数回で衝突する場合は時刻秒押印へフォールバック
                    rotatedPath = BuildRotatedPath(now.LocalDateTime, withTime: true);
                }
                reason = "daily";
            }
            else if (_options.Mode == RotationMode.Size)
            {
                // サイズローテは常に時刻秒押印 + 衝突時サフィックス
                rotatedPath = BuildRotatedPath(now.LocalDateTime, withTime: true);
                // Adds -1, -2 and so on while the name exists, stopping after -999. For example, a
                // second rotation within the same second gives
                // nameBase.yyyyMMdd-HHmmss-1.json.log.
                for (var suffix = 1; File.Exists(rotatedPath) && suffix < 1000; suffix++)
                {
                    rotatedPath = BuildRotatedPath(now.LocalDateTime, withTime: true, suffix: suffix);
                }
                reason = "size";
            }
            else
            {
                return;
            }

            // Captured before the counters reset, so the rotated event reports what was closed.
            var bytes = _currentBytes;

            try
            {
                // 1) writer を閉じてから退避する。Windows で開きっぱなしのファイルは Move できない。
                if (_writer != null)
                {
                    try
                    {
                        _writer.Flush();
                        _writer.Dispose();
                    }
                    catch
                    {
                        // 閉じに失敗しても退避を試みる（ファイルが開いたままなら Move が失敗して fall back する）
                    }
                    _writer = null;
                }

                // 2) 退避（直前に閉じており、別プロセスが掴んでいない限り成功する）
                if (File.Exists(_path))
                {
                    // Throws when the target exists or another process holds the file; the catch
                    // below then reopens the original path and appends to it.
                    File.Move(_path, rotatedPath);
                }

                // 3) 新ファイルを開けて書込を再開
                OpenWriter();
                // The new file takes the date of the rotation time, which becomes the next Daily
                // comparison point.
                _currentDate = now.LocalDateTime.Date;
                _currentBytes = 0L;

                // 4) log.rotation.rotated 内部イベントを書込む (通常の Write 経路を通さず
                //    WriteInternalEvent で直接書き、再帰を避ける)。
                WriteInternalEvent(
                    level: "info",
                    @event: "log.rotation.rotated",
                    now: now,
                    ex: null,
                    context: new Dictionary<string, object?>
                    {
                        ["from"] = _path,
                        ["to"] = rotatedPath,
                        ["reason"] = reason,
                        ["size_bytes"] = bytes
                    });

                // ローテーション後に古いファイルを purge する (切替が発生した時のみ実施して I/O 負荷を抑える)
                TryPurge(now);
            }
            catch (Exception ex)
            {
                // ローテーション失敗が出力処理を停止させてはならない。
                // writer が null のままなら再オープンを試みる。
                if (_writer == null)
                {
                    // Reopening at the same path resumes appending to whatever file is there,
                    // which is the unrenamed one when the rename failed.
                    try
                    {
                        OpenWriter();
                    }
                    catch
                    {
                        // 再オープンにも失敗したら下で FATAL として報告する
                    }
                }

                // 書込再開できたら rotation.failure を記録する
                if (_writer != null)
                {
                    // This line lands in the reopened file, so the failure is also visible in the
                    // log itself.
                    WriteInternalEvent(
                        level: "warn",
                        @event: "log.rotation.failure",
                        now: now,
                        ex: ex,
                        context: new Dictionary<string, object?>
                        {
                            ["reason"] = "rotate",
                            ["from"] = _path,
                            ["to"] = rotatedPath
                        });
                }
                else
                {
                    ReportFatal($"rotate failed and writer cannot be reopened: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Runs only after a successful rotation. It selects stamped files next to the active one
        /// by the date parsed from their names, never by file system times.
        /// </summary>
        private void TryPurge(DateTimeOffset now)
        {
            // With no directory part there is nowhere to search, so nothing is purged.
            if (string.IsNullOrEmpty(_directory))
            {
                return;
            }
            // Both limits at zero or below means keep everything; the Default options still purge
            // by age, at 30 days.
            if (_options.RetentionDays <= 0 && _options.MaxFiles <= 0)
            {
                return;
            }

            try
            {
                // Matches nameBase.anything.json.log; TryParseStamp then drops names whose middle
                // part is not a recognized stamp.
                var pattern = _nameBase + ".*" + LogSuffix;
                var candidates = Directory.GetFiles(_directory, pattern);

                // ローテートファイルを日付で並べる (現ログファイルは除外)
                var rotatedFiles = new List<RotatedFile>();
                var today = now.LocalDateTime.Date;

                foreach (var full in candidates)
                {
                    // The active file is skipped even when its name matches the pattern.
                    if (string.Equals(full, _path, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (!TryParseStamp(full, out var stamp))
                    {
                        continue;
                    }
                    // Files stamped with today's date are neither deleted nor counted toward
                    // MaxFiles.
                    if (stamp.Date == today)
                    {
                        // 当日分は保持（書込中のファイルも rename して当日分になりうる）
                        continue;
                    }
                    rotatedFiles.Add(new RotatedFile { Path = full, Date = stamp });
                }

                // 古い順
                rotatedFiles.Sort((a, b) => a.Date.CompareTo(b.Date));

                // 削除対象: 保持日数を超えたもの + ファイル数上限を超過する分
                var deleteSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (_options.RetentionDays > 0)
                {
                    // Example with 30 days: a file stamped 31 days ago is before the cutoff and is
                    // deleted. One stamped exactly 30 days ago is not before the cutoff and is
                    // kept.
                    var cutoff = today.AddDays(-_options.RetentionDays);
                    foreach (var file in rotatedFiles)
                    {
                        if (file.Date < cutoff)
                        {
                            deleteSet.Add(file.Path);
                        }
                    }
                }
                if (_options.MaxFiles > 0)
                {
                    // 既削除を反映した残りで上限を数える
                    var kept = new List<RotatedFile>();
                    foreach (var file in rotatedFiles)
                    {
                        if (!deleteSet.Contains(file.Path))
                        {
                            kept.Add(file);
                        }
                    }
                    // Example: 7 remaining files with MaxFiles 5 gives an overflow of 2, so the
                    // two oldest are deleted. A negative overflow deletes nothing.
                    var overflow = kept.Count - _options.MaxFiles;
                    for (var i = 0; i < overflow; i++)
                    {
                        deleteSet.Add(kept[i].Path);
                    }
                }

                var deletedNames = new List<string>();
                foreach (var path in deleteSet)
                {
                    try
                    {
                        // Only files actually deleted are reported, and one failure does not stop
                        // the others.
                        File.Delete(path);
                        deletedNames.Add(Path.GetFileName(path));
                    }
                    catch
                    {
                        // 個別ファイルの削除失敗は無視する（掴んでいる別プロセスがある等の可能性）
                    }
                }

                if (deletedNames.Count > 0)
                {
                    // kept_count is the number of candidate files older than today minus those
                    // deleted, so today's files are not included.
                    WriteInternalEvent(
                        level: "info",
                        @event: "log.rotation.purged",
                        now: now,
                        ex: null,
                        context: new Dictionary<string, object?>
                        {
                            ["deleted_files"] = deletedNames.ToArray(),
                            ["kept_count"] = rotatedFiles.Count - deletedNames.Count
                        });
                }
            }
            catch (Exception ex)
            {
                // A failure while listing or sorting is recorded as a log line instead of thrown,
                // since this runs inside a rotation that already succeeded.
                WriteInternalEvent(
                    level: "warn",
                    @event: "log.rotation.failure",
                    now: now,
                    ex: ex,
                    context: new Dictionary<string, object?>
                    {
                        ["reason"] = "purge"
                    });
            }
        }

        // -------------------------------------------------------------------
        // 内部ヘルパ
        // -------------------------------------------------------------------

        private void OpenWriter()
        {
            // Append creates the file if missing and keeps existing content. FileShare.Read lets
            // other programs read the log while it is open but not write to it.
            var fs = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read);
            // UTF-8 without a byte order mark plus a bare newline keeps each record exactly the
            // bytes counted in Write.
            _writer = new StreamWriter(fs, new UTF8Encoding(false))
            {
                AutoFlush = true,
                NewLine = "\n"
            };
        }

        /// <summary>
        /// ローテーション起因の内部イベント (log.rotation.*) を直接ライターに書く。
        /// シンクの通常 Write() 経路を経由しない (呼出元が _lock を保持している前提)。
        /// </summary>
        private void WriteInternalEvent(string level, string @event, DateTimeOffset now, Exception? ex, IDictionary<string, object?>? context)
        {
            // Skipped silently when no writer is open.
            if (_writer == null)
            {
                return;
            }
            try
            {
                // Service is fixed to system, and the serializer settings omit the null
                // CorrelationId from the output.
                var entry = new LogEntry
                {
                    Timestamp = now,
                    Level = level,
                    Event = @event,
                    Service = "system",
                    CorrelationId = null,
                    Context = context,
                    Error = ex != null ? ErrorPayload.FromException(ex) : null
                };
                var serialized = JsonConvert.SerializeObject(entry, JsonSettings);
                _writer.WriteLine(serialized);
                // Counted like normal entries, so rotation and purge lines count toward the Size
                // limit of the new file.
                _currentBytes += Encoding.UTF8.GetByteCount(serialized) + 1;
            }
            catch (Exception innerEx)
            {
                // 内部イベント書込の失敗も FATAL STDERR で報告
                ReportFatal($"internal event: {innerEx.Message}");
            }
        }

        /// <summary>
        /// Produces nameBase.stamp[-suffix].json.log in the active file's directory. The .json.log
        /// ending is used even when the active file has another extension, so app.log rotates to
        /// app.yyyyMMdd.json.log.
        /// </summary>
        private string BuildRotatedPath(DateTime date, bool withTime, int suffix = 0)
        {
            string stamp;
            if (withTime)
            {
                // Invariant culture keeps the digits and separators fixed, so TryParseStamp can
                // read them back.
                stamp = date.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            }
            else
            {
                stamp = date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            }

            if (suffix > 0)
            {
                stamp = stamp + "-" + suffix.ToString(CultureInfo.InvariantCulture);
            }

            var fileName = _nameBase + "." + stamp + LogSuffix;
            if (!string.IsNullOrEmpty(_directory))
            {
                return Path.Combine(_directory, fileName);
            }
            return fileName;
        }

        /// <summary>
        /// Reverses BuildRotatedPath. It returns false for any name that is not
        /// nameBase.stamp.json.log with a stamp in one of the two formats, optionally followed by a
        /// numeric -N.
        /// </summary>
        private bool TryParseStamp(string path, out DateTime date)
        {
            date = default;
            var fileName = Path.GetFileName(path);
            // 期待形式: "{nameBase}.{stamp}" + LogSuffix。
            // stamp は "yyyyMMdd" か "yyyyMMdd-HHmmss" か、衝突回避のサフィックスで "-N" が付く場合がある。
            var minLen = _nameBase.Length + 1 /* '.' */ + LogSuffix.Length;
            // For nameBase app the minimum is 3 + 1 + 9 = 13 characters, so app..json.log, with an
            // empty stamp, is rejected.
            if (fileName.Length <= minLen)
            {
                return false;
            }
            if (!fileName.StartsWith(_nameBase + ".", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (!fileName.EndsWith(LogSuffix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var middle = fileName.Substring(_nameBase.Length + 1, fileName.Length - _nameBase.Length - 1 - LogSuffix.Length);

            // "-N" サフィックスを切り離す (yyyyMMdd-HHmmss-N 形式)
            var stampOnly = middle;
            // dashIndex > 0 ignores a dash at the very start. A middle that already parses as
            // yyyyMMdd-HHmmss keeps its time digits, which are not a suffix.
            var dashIndex = middle.LastIndexOf('-');
            if (dashIndex > 0 && !DateTime.TryParseExact(middle, "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            {
                var tail = middle.Substring(dashIndex + 1);
                // NumberStyles.None accepts only plain digits, so a tail with a sign or spaces
                // stays part of the stamp and then fails both format parses.
                if (tail.Length > 0 && int.TryParse(tail, NumberStyles.None, CultureInfo.InvariantCulture, out _))
                {
                    stampOnly = middle.Substring(0, dashIndex);
                }
            }

            // The time format is tried first; a date-only stamp falls through to the second parse.
            if (DateTime.TryParseExact(stampOnly, "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return true;
            }
            if (DateTime.TryParseExact(stampOnly, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return true;
            }
            return false;
        }

        private static string ExtractNameBase(string path)
        {
            var fileName = Path.GetFileName(path);
            if (fileName.EndsWith(LogSuffix, StringComparison.OrdinalIgnoreCase))
            {
                return fileName.Substring(0, fileName.Length - LogSuffix.Length);
            }
            // ".json.log" 以外の拡張子 (例 ".log") の場合は拡張子を除いた部分を採る
            return Path.GetFileNameWithoutExtension(fileName);
        }

        /// <summary>
        /// ロガー異常を標準エラー出力に報告する。
        /// </summary>
        private static void ReportFatal(string reason)
        {
            // Swallows every exception, so reporting can never throw back into Write, Dispose or
            // rotation.
            try
            {
                Console.Error.WriteLine($"[FATAL][logger] {reason}");
            }
            catch
            {
                // 標準エラー出力への書込みにも失敗したら諦めるしかない。
            }
        }

        /// <summary>
        /// Built once and shared by all instances. Formatting.None keeps each record on one line,
        /// which the one-entry-per-line file format relies on.
        /// </summary>
        private static JsonSerializerSettings BuildSettings()
        {
            return new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateParseHandling = DateParseHandling.DateTimeOffset,
                Formatting = Formatting.None,
                // 列挙型を文字列でシリアライズする (LogLevel 等)。
                ContractResolver = new DefaultContractResolver(),
                Converters = { new StringEnumConverter() }
            };
        }

        /// <summary>
        /// Pairs a candidate path with its parsed stamp for sorting in TryPurge.
        /// </summary>
        private struct RotatedFile
        {
            public string Path;
            public DateTime Date;
        }
    }
}
