/*
 * Declares choosing a pinger implementation for a given target configuration.
 */
using SPING.Core.Config;

namespace SPING.Core.Pinging
{
    /// <summary>ターゲット設定に応じた <see cref="IPinger"/> を生成する。</summary>
    public interface IPingerFactory
    {
        IPinger Create(TargetConfig target);
    }
}
