/*
 * Checks one target with a single ICMP echo and reports the outcome as a PingResult rather than an
 * exception. The host is used directly when it parses as an IP address; otherwise it is resolved
 * through DNS and the first IPv4 address is pinged. Resolution failures, non-success reply
 * statuses and exceptions while sending all become failed results with an error kind; only a null
 * target or a cancellation requested before starting escapes as an exception.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using SPING.Core.Config;
using SPING.Core.Logging;

namespace SPING.Core.Pinging
{
    /// <summary>
    /// ICMPプロトコルでの死活確認を行うIPinger実装。
    /// 成功 => Ok（rttMs付き）、失敗系 => Fail（error_kind付き）。
    /// 送信中の例外はこの層で吸収して Fail を返す。
    /// </summary>
    public sealed class IcmpPinger : IPinger
    {
        private const string Proto = "icmp";
        private const int FallbackTimeoutMs = 2000;

        private readonly ILogger _logger;

        public IcmpPinger(ILogger logger)
        {
            if (logger == null) throw new ArgumentNullException("logger");
            _logger = logger;
        }

        public async Task<PingResult> ExecuteAsync(TargetConfig target, CancellationToken ct)
        {
            if (target == null) throw new ArgumentNullException("target");

            var targetId = target.Id;
            var host = target.Host;
            // A target without its own timeout waits 2000 milliseconds for a reply.
            var timeoutMs = target.TimeoutMs ?? FallbackTimeoutMs;

            // 送信開始/終了を phase 付きで記録する。
            _logger.Trace("ping.executor.send", "pinger", null,
                new System.Collections.Generic.Dictionary<string, object>
                {
                    { "target_id", targetId },
                    { "host", host },
                    { "phase", "start" },
                });

            // The token is checked only here, outside any try block, so cancellation throws to the
            // caller instead of becoming a failed result; once DNS or the send has started, the
            // token is not observed.
            ct.ThrowIfCancellationRequested();

            // DNS解決。失敗時は DnsFailure。
            IPAddress address;
            if (!IPAddress.TryParse(host, out address))
            {
                try
                {
                    // A null host fails IPAddress.TryParse and makes GetHostAddressesAsync throw,
                    // so it also ends as DnsFailure through the catch below.
                    var resolved = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
                    // Only IPv4 addresses are considered, so a host that resolves only to IPv6
                    // addresses is reported as DnsFailure.
                    address = resolved.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                    if (address == null)
                    {
                        _logger.Warn("ping.dns.failure", "pinger", null,
                            new System.Collections.Generic.Dictionary<string, object>
                            {
                                { "target_id", targetId },
                                { "host", host },
                                { "reason", "no IPv4 address resolved" },
                            });
                        return PingResult.Fail(targetId, "DnsFailure", Proto);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn("ping.dns.failure", "pinger", null,
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            { "target_id", targetId },
                            { "host", host },
                        }, ex);
                    return PingResult.Fail(targetId, "DnsFailure", Proto);
                }
            }

            try
            {
                // A new Ping is created and disposed for each attempt.
                using (var ping = new Ping())
                {
                    var reply = await ping.SendPingAsync(address, timeoutMs).ConfigureAwait(false);

                    PingResult result;
                    // TimedOut maps to Timeout; every other non-success status, such as an
                    // unreachable destination, maps to Unreachable.
                    if (reply.Status == IPStatus.Success)
                    {
                        // RoundtripTime is in milliseconds, the same unit as RttMs.
                        result = PingResult.Ok(targetId, reply.RoundtripTime, Proto);
                    }
                    else if (reply.Status == IPStatus.TimedOut)
                    {
                        result = PingResult.Fail(targetId, "Timeout", Proto);
                    }
                    else
                    {
                        result = PingResult.Fail(targetId, "Unreachable", Proto);
                    }

                    // The end-phase trace is written only when a reply arrived; DNS failures and
                    // exceptions log warnings instead.
                    _logger.Trace("ping.executor.send", "pinger", null,
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            { "target_id", targetId },
                            { "host", host },
                            { "phase", "end" },
                            { "icmp_status", reply.Status.ToString() },
                        });
                    return result;
                }
            }
            catch (PingException ex)
            {
                _logger.Warn("ping.exception", "pinger", null,
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "target_id", targetId },
                        { "host", host },
                    }, ex);
                // This differs from the catch-all below only in its log context; both return the
                // same error kind.
                return PingResult.Fail(targetId, "PingException", Proto);
            }
            catch (Exception ex)
            {
                // 想定外の例外も呼び出し元へ伝えず、unexpected 付きで記録して PingException として返す。
                _logger.Warn("ping.exception", "pinger", null,
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "target_id", targetId },
                        { "host", host },
                        { "unexpected", true },
                    }, ex);
                return PingResult.Fail(targetId, "PingException", Proto);
            }
        }
    }
}
