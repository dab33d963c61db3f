/*
 * Declares saving a configuration object to a file path.
 */
namespace SPING.Core.Config
{
    /// <summary>設定ファイルの書込み抽象。</summary>
    public interface IConfigWriter
    {
        void Write(string path, SpingConfig config);
    }
}
