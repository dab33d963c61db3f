/*
 * Declares checking a loaded configuration and returning a validation result.
 */
namespace SPING.Core.Config
{
    /// <summary>設定内容の検証抽象。</summary>
    public interface IConfigValidator
    {
        ValidationResult Validate(SpingConfig config);
    }
}
