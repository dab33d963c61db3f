namespace SPING.Core.Logging
{
    /// <summary>ログファイルのローテーション方式。</summary>
    public enum RotationMode
    {
        /// <summary>ローテーションしない。</summary>
        None = 0,
        /// <summary>日付が変わったら切替える。</summary>
        Daily = 1,
        /// <summary>サイズ上限を超えたら切替える。</summary>
        Size = 2
    }
}
