/*
 * Declares the logging calls used by application code. One general Log method takes a level, event
 * and service, plus an optional message, context, duration and exception, and there is one
 * shortcut method per level.
 */
namespace SPING.Core.Logging
{
    /// <summary>
    /// 統一ロガーの上位抽象。アプリケーションロジックはこの定義のみに依存する。
    /// <para>
    /// 記録エンジン本体は下位抽象定義 <see cref="ILogSink"/> 経由でのみログを永続化する。
    /// 永続化先は本定義のスコープ外 (JSON Lines / <c>.json.log</c> / <c>yyyyMMdd</c>) であり、
    /// 時刻は Offset 付き ISO 8601 で書出す責務を下位抽象 <see cref="ILogSink"/> に委ねる。
    /// 呼出元はスキーマ化されたフィールドを指定する責務を負う。
    /// </para>
    /// </summary>
    public interface ILogger
    {
        /// <summary>汎用エントリ。任意のレベルで記録する。</summary>
        /// <param name="level">重大度レベル。</param>
        /// <param name="event">識別子 (必須)。</param>
        /// <param name="service">サービス名 (必須)。</param>
        /// <param name="message">人間可読なメッセージ (任意)。</param>
        /// <param name="context">カテゴリ固有の文脈辞書 (任意)。null/空なら省略扱い。</param>
        /// <param name="durationMs">性能計測値 (任意)。null は算出対象外。</param>
        /// <param name="ex">例外 (任意)。error ブロックに変換される。</param>
        void Log(LogLevel level,
                 string @event,
                 string service,
                 string? message = null,
                 System.Collections.Generic.IDictionary<string, object?>? context = null,
                 long? durationMs = null,
                 System.Exception? ex = null);

        /// <summary>
        /// The Trace, Debug and Info shortcuts take neither an exception nor a duration.
        /// </summary>
        void Trace(string @event, string service, string? message = null, System.Collections.Generic.IDictionary<string, object?>? context = null);
        void Debug(string @event, string service, string? message = null, System.Collections.Generic.IDictionary<string, object?>? context = null);
        void Info(string @event, string service, string? message = null, System.Collections.Generic.IDictionary<string, object?>? context = null);

        /// <summary>警告。<paramref name="ex"/> が指定されれば error ブロックも付与する。</summary>
        void Warn(string @event, string service, string? message = null, System.Collections.Generic.IDictionary<string, object?>? context = null, System.Exception? ex = null);
        /// <summary>
        /// Takes an exception the same way as Warn; neither shortcut accepts a duration, which only
        /// Log can record.
        /// </summary>
        void Error(string @event, string service, string? message = null, System.Collections.Generic.IDictionary<string, object?>? context = null, System.Exception? ex = null);
    }
}
