namespace SPING.Core.Startup
{
    /// <summary>
    /// 起動時起動設定用のレジストリアクセス抽象。
    /// </summary>
    public interface IRegistryKeyProvider
    {
        /// <summary>
        /// 指定されたフルパス (HKCU:\... 形式、または HKCU\... 形式) からレジストリ値を取得する。
        /// キーが存在しない場合や値名が空の場合は null を返す。
        /// </summary>
        string? GetValue(string keyPath, string valueName);

        /// <summary>
        /// 指定されたフルパスにレジストリ値を設定する。
        /// キーが存在しない場合は自動作成。
        /// </summary>
        void SetValue(string keyPath, string valueName, string value);

        /// <summary>
        /// 指定されたフルパスのレジストリ値を削除する。
        /// 既に存在しない場合は何もしない。
        /// </summary>
        void DeleteValue(string keyPath, string valueName);
    }
}
