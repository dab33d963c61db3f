/*
 * Declares loading a configuration object from a file path.
 */
namespace SPING.Core.Config
{
    /// <summary>設定ファイルの読込み抽象。</summary>
    public interface IConfigReader
    {
        SpingConfig Read(string path);
    }
}
