/*
 * Severity levels numbered upward from Trace 0 to Error 4.
 */
namespace SPING.Core.Logging
{
    /// <summary>ログの重大度レベル。</summary>
    public enum LogLevel
    {
        Trace = 0,
        Debug = 1,
        Info = 2,
        Warn = 3,
        Error = 4
    }
}
