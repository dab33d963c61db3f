namespace SPING.Core.State
{
    /// <summary>
    /// ターゲットの論理状態.
    /// </summary>
    public enum StateValue
    {
        /// <summary>初期状態 (まだ判定不能)。</summary>
        Unknown = 0,
        /// <summary>Up と判定されている状態。</summary>
        Up = 1,
        /// <summary>Down と判定されている状態。</summary>
        Down = 2
    }
}
