/*
 * Declares one asynchronous reachability check for a configured target, which the token can
 * cancel.
 */
using System.Threading;
using System.Threading.Tasks;
using SPING.Core.Config;

namespace SPING.Core.Pinging
{
    /// <summary>1 つのターゲットに対する疎通確認を実行する。</summary>
    public interface IPinger
    {
        Task<PingResult> ExecuteAsync(TargetConfig target, CancellationToken ct);
    }
}
