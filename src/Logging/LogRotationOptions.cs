/*
 * Holds the rotation mode, size limit and purge limits that JsonLinesLogSink reads, and builds
 * them from the typed logging config with out-of-range values clamped.
 */
namespace SPING.Core.Logging
{
    using SPING.Core.Config;

    public sealed class LogRotationOptions
    {
        /// <summary>既定値。日次ローテ + 30 日保持 + サイズローテは MaxSizeBytes=50 MB。</summary>
        public static LogRotationOptions Default => new LogRotationOptions();

        /// <summary>ローテーションを行わない設定（テストや明示的に無効化したい場合に使用）。</summary>
        public static LogRotationOptions Disabled => new LogRotationOptions { Mode = RotationMode.None };

        /// <summary>
        /// config.json の型付き設定から LogRotationOptions を生成する。
        /// </summary>
        public static LogRotationOptions FromConfig(LoggingConfig? config)
        {
            if (config == null)
            {
                // Default builds a new object on every read, so callers may change the returned
                // instance without affecting others.
                return Default;
            }

            var options = new LogRotationOptions();
            // Trimmed and lowercased, so " Size " or "NONE" both work; null or any unknown text
            // selects Daily.
            var rotation = (config.Rotation ?? "daily").Trim().ToLowerInvariant();
            switch (rotation)
            {
                case "size":
                    options.Mode = RotationMode.Size;
                    break;
                case "none":
                    options.Mode = RotationMode.None;
                    break;
                default:
                    options.Mode = RotationMode.Daily;
                    break;
            }

            // Values below 1 become 1; for example, 10 gives 10 * 1024 * 1024 = 10,485,760 bytes.
            var maxSizeMb = config.MaxSizeMb >= 1 ? config.MaxSizeMb : 1;
            options.MaxSizeBytes = maxSizeMb * 1024L * 1024L;

            // Values below 1, including 0, become 30 days here.
            options.RetentionDays = config.RetentionDays >= 1 ? config.RetentionDays : 30;
            // Negative values become 0, which means no count limit.
            options.MaxFiles = config.MaxFiles >= 0 ? config.MaxFiles : 0;
            return options;
        }

        public RotationMode Mode { get; set; } = RotationMode.Daily;

        /// <summary>サイズローテの判定閾値。Mode.Size のときだけ参照。既定 50 MB。</summary>
        public long MaxSizeBytes { get; set; } = 50 * 1024L * 1024L;

        /// <summary>ファイル保持日数。0 以下は削除しない（無制限）。既定 30。</summary>
        public int RetentionDays { get; set; } = 30;

        /// <summary>残すローテートファイル数の上限。0 以下は削除しない（無制限）。既定 0。</summary>
        public int MaxFiles { get; set; } = 0;
    }
}
