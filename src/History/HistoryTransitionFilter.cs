namespace SPING.Core.History
{
    /// <summary>履歴の状態遷移方向フィルタ。</summary>
    public enum HistoryTransitionFilter
    {
        /// <summary>すべての遷移を対象とする (既定)。</summary>
        All = 0,
        /// <summary>Down への遷移のみ。</summary>
        ToDown = 1,
        /// <summary>Up への遷移のみ。</summary>
        ToUp = 2
    }
}
