namespace SPING.Core.Logging
{
    /// <summary>
    /// ログ出力の下位抽象。Logger エンジンから参照され、
    /// <para>
    /// 書込まれたエントリの永続化を責務とする。
    /// 同期実装を既定とし、将来的な非同期化はシンク側の責務とする。
    /// 例外を呼出元に戻さない責務は呼出元 (Logger 側) に課すが、
    /// シンク自身が局所的に例外を吸収することは禁止しない。
    /// </para>
    /// </summary>
    public interface ILogSink : System.IDisposable
    {
        /// <summary>
        /// 1 件のログエントリを書込む。フィールドの検証・既定値補完・例外非伝播は
        /// 外部の責務とする (シンクは受け取ったエントリを原則そのまま書き出す)。
        /// </summary>
        void Write(LogEntry entry);
    }
}
