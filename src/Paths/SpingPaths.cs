/*
 * Derives every SPING path from the per-user roaming application-data folder, under a "SPING"
 * subfolder. Each property recomputes its path on every access rather than caching it. For
 * example, with %APPDATA% as the roaming folder, CurrentLogPath is
 * %APPDATA%\SPING\logs\app.json.log.
 */
using System;
using System.IO;

namespace SPING.Core.Paths
{
    /// <summary>SPING が使うディレクトリ/ファイルパスの単一参照点。
    /// AppDataRoot / LogDir などを一箇所に集約する。</summary>
    public static class SpingPaths
    {
        public static string AppDataRoot
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SPING"); }
        }

        public static string DefaultConfigPath
        {
            get { return Path.Combine(AppDataRoot, "config.json"); }
        }

        public static string LogDir
        {
            get { return Path.Combine(AppDataRoot, "logs"); }
        }

        public static string HistoryDir
        {
            get { return Path.Combine(AppDataRoot, "history"); }
        }

        public static string CurrentLogPath
        {
            get { return Path.Combine(LogDir, "app.json.log"); }
        }

        /// <summary>サービス名を渡すと SPING\logs\{service}.json.log を返す。
        /// 空或いは null は例外。</summary>
        public static string LogPathFor(string serviceName)
        {
            if (string.IsNullOrEmpty(serviceName)) throw new ArgumentException("serviceName must not be empty", nameof(serviceName));
            // LogPathFor("app") gives the same path as CurrentLogPath.
            return Path.Combine(LogDir, serviceName + ".json.log");
        }

        /// <summary>AppDataRoot / LogDir / HistoryDir を冪等に作成する。</summary>
        public static void EnsureAllDirectoriesExist()
        {
            // CreateDirectory does nothing for a folder that already exists, so repeated calls are
            // harmless.
            Directory.CreateDirectory(AppDataRoot);
            Directory.CreateDirectory(LogDir);
            Directory.CreateDirectory(HistoryDir);
        }
    }
}
