/*
 * Probes one target by opening a TCP connection to its host and port, and reports the outcome as a
 * PingResult instead of throwing. ExecuteAsync validates the port and races the connect against a
 * timer. It hands any SocketException to ClassifySocketException, which uses the pure
 * ClassifyTcpError mapping to pick an error kind and to decide which WARN to write. No state is
 * kept between calls apart from the logger, so one instance can serve concurrent probes; each call
 * creates and closes its own TcpClient. Only caller cancellation escapes as an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SPING.Core.Config;
using SPING.Core.Logging;

namespace SPING.Core.Pinging
{
    /// <summary>
    /// TCP 连接型探测实现。
    ///
    /// 【行为】
    /// 1. 配置校验：Port 必须存在且 1-65535；否则记 WARN 并返回
    ///    PingResult.Fail(target.Id, "ConnectFailure", "tcp")。
    /// 2. 使用 <see cref="Stopwatch"/> 测量 TcpClient.ConnectAsync(host, port) 耗时。
    /// 3. 超时基准：target.TimeoutMs ?? 兜底 2000ms；
    ///    "ConnectAsync vs Task.Delay(timeout)"竞速，
    ///    若 connect 未先完成 → 记 trace result=timeout，返回 PingResult.Fail(targetId, "Timeout", "tcp")；
    ///    未完成的 connect task 经 ObserveFault 观察其异常，防 UnobservedTaskException。
    /// 4. 外部取消：OperationCanceledException 原样上抛。
    ///    SocketException / 其余异常 → 写 WARN 不上抛，
    ///    返回 PingResult.Fail(target.Id, ErrorKind, "tcp") 且 ErrorKind in {Timeout, ConnectionRefused, DnsFailure, ConnectFailure}。
    /// 5. SocketException 判定：
    ///    - SocketError.ConnectionRefused → "ConnectionRefused"
    ///    - SocketError.HostNotFound / TryAgain / NoData → "DnsFailure"
    ///    - SocketError.TimedOut → "Timeout"
    ///    - 其他 → "ConnectFailure"
    /// 6. 成功路径：写 trace pinger.tcp.connect phase=end result=connected；
    ///    返回 PingResult.Ok(target.Id, rttMs, "tcp")。
    ///
    /// 本类不直写 _logger.Error —— 只保留 TRACE / WARN，失败原因通过 PingResult.ErrorKind 返回。
    /// </summary>
    public sealed class TcpPinger : IPinger
    {
        /// <summary>
        /// Protocol tag stamped on every PingResult this class returns, so its results can be told
        /// apart from those of the http and icmp pingers.
        /// </summary>
        private const string Proto = "tcp";

        /// <summary>兜底超时 2000ms（target.TimeoutMs 为 null 时）。</summary>
        private const int FallbackTimeoutMs = 2000;

        private readonly ILogger _logger;

        /// <summary>
        /// 构造 TcpPinger（仅字段赋值）。
        /// </summary>
        public TcpPinger(ILogger logger)
        {
            if (logger == null) throw new ArgumentNullException("logger");
            _logger = logger;
        }

        /// <summary>
        /// 执行一次 TCP 连接探测（IPinger.ExecuteAsync）。
        /// 超时应用：target.TimeoutMs ?? 2000ms 兜底。
        /// </summary>
        /// <param name="target">探测目标配置（校验不过记 WARN 并返回 Fail）。</param>
        /// <param name="ct">调用方取消令牌；外部 cancel 需让 outer 观察。</param>
        public async Task<PingResult> ExecuteAsync(TargetConfig target, CancellationToken ct)
        {
            if (target == null) throw new ArgumentNullException("target");

            var targetId = target.Id;
            var host = target.Host;
            // Example: TimeoutMs null gives 2000 ms, and TimeoutMs 500 gives 500. PingWorker
            // always passes a target whose TimeoutMs is set, so the fallback only applies to other
            // callers.
            var timeoutMs = target.TimeoutMs ?? FallbackTimeoutMs;

            // 1) 配置校验（Port 必填 1-65535）
            if (!target.Port.HasValue || target.Port.Value < 1 || target.Port.Value > 65535)
            {
                // A missing, zero, negative or above-65535 port is a configuration problem rather
                // than a network one, so it is reported as ConnectFailure without opening any
                // socket; for example, Port 0 or 70000 lands here.
                _logger.Warn("ping.tcp.config.invalid", "pinger", null,
                    new Dictionary<string, object>
                    {
                        { "target_id", targetId },
                        { "port", target.Port }
                    });
                return PingResult.Fail(targetId, "ConnectFailure", Proto);
            }
            var port = target.Port.Value;

            _logger.Trace("pinger.tcp.connect", "pinger", null,
                new Dictionary<string, object>
                {
                    { "target_id", targetId },
                    { "host", host },
                    { "port", port },
                    { "phase", "start" }
                });

            // 外部取消时让 outer 观察 OperationCanceledException
            ct.ThrowIfCancellationRequested();

            // Started before ConnectAsync is called with a host name, so the measured time
            // includes resolving that name as well as the handshake.
            var sw = Stopwatch.StartNew();
            // Created outside the try so the finally block always closes it. Closing it is also
            // what ends a connect still pending after a timeout, and ObserveFault absorbs that
            // connect's resulting fault.
            var client = new TcpClient();

            try
            {
                // 竞速 connect vs Task.Delay(timeout)；胜者不是 connectTask = connect 未按时完成。
                var connectTask = client.ConnectAsync(host, port);
                // The delay shares the caller's token, so a caller cancellation also wins the
                // race; the branch below tells the two cases apart by checking ct.
                var delayTask = Task.Delay(timeoutMs, ct);
                var winner = await Task.WhenAny(connectTask, delayTask).ConfigureAwait(false);

                // Reaching this branch means either the timer elapsed or ct was cancelled. In the
                // second case delayTask finishes as cancelled, and WhenAny returns it rather than
                // throwing.
                if (!ReferenceEquals(winner, connectTask))
                {
                    // 超时：观察未完成 connectTask 之后可能出现的异常，避免 Unobserved。
                    ObserveFault(connectTask);

                    // 外部取消优先于 Timeout 语义（cancel 让 outer 观察 OperationCanceled）
                    ct.ThrowIfCancellationRequested();

                    _logger.Trace("pinger.tcp.connect", "pinger", null,
                        new Dictionary<string, object>
                        {
                            { "target_id", targetId },
                            { "host", host },
                            { "port", port },
                            { "phase", "end" },
                            { "result", "timeout" }
                        });
                    return PingResult.Fail(targetId, "Timeout", Proto);
                }

                // WhenAny 胜出 = connectTask 已完成 —— await 以取得真正的结果或异常
                await connectTask.ConfigureAwait(false);
                // Stopped only on the success path, because Fail results carry no round-trip time.
                sw.Stop();

                _logger.Trace("pinger.tcp.connect", "pinger", null,
                    new Dictionary<string, object>
                    {
                        { "target_id", targetId },
                        { "host", host },
                        { "port", port },
                        { "phase", "end" },
                        { "result", "connected" },
                        { "rtt_ms", sw.ElapsedMilliseconds }
                    });

                // ElapsedMilliseconds truncates, so a sub-millisecond connect to a nearby port
                // reports 0.
                return PingResult.Ok(targetId, sw.ElapsedMilliseconds, Proto);
            }
            catch (OperationCanceledException)
            {
                // 外部取消：不吞，让 outer 观察 OperationCanceled
                throw;
            }
            catch (SocketException ex)
            {
                // Refused, DNS and other socket errors become a Fail result here; the exception is
                // logged, not rethrown.
                return ClassifySocketException(targetId, host, port, ex);
            }
            catch (Exception ex)
            {
                // 未知异常：不上抛；仅记 WARN
                _logger.Warn("pinger.tcp.error", "pinger", null,
                    new Dictionary<string, object>
                    {
                        { "target_id", targetId },
                        { "host", host },
                        { "port", port },
                        { "unexpected", true }
                    }, ex);
                // Non-socket failures, such as argument errors raised by the connect call, are
                // reported as ConnectFailure.
                return PingResult.Fail(targetId, "ConnectFailure", Proto);
            }
            finally
            {
                // Close is wrapped so that a failure during teardown cannot replace the result or
                // exception already chosen above.
                try { client.Close(); } catch { }
            }
        }

        /// <summary>
        /// 把 SocketException 映射到 ErrorKind，按类别记 WARN，并返回 Fail 结果。
        /// </summary>
        private PingResult ClassifySocketException(string targetId, string host, int port, SocketException ex)
        {
            // Example: SocketError.ConnectionRefused yields ConnectionRefused and a refused WARN.
            // SocketError.TimedOut yields Timeout and writes nothing, so an OS-level connect
            // timeout is returned silently, unlike the race timeout, which writes a trace line.
            var errorKind = ClassifyTcpError(ex.SocketErrorCode);

            // ConnectionRefused / DnsFailure / 其他错误记 WARN；Timeout 不记。
            if (errorKind == "ConnectionRefused")
            {
                _logger.Warn("pinger.tcp.refused", "pinger", null,
                    new Dictionary<string, object>
                    {
                        { "target_id", targetId },
                        { "host", host },
                        { "port", port }
                    });
            }
            else if (errorKind == "DnsFailure")
            {
                _logger.Warn("ping.dns.failure", "pinger", null,
                    new Dictionary<string, object>
                    {
                        { "target_id", targetId },
                        { "host", host },
                        { "port", port }
                    }, ex);
            }
            else if (errorKind != "Timeout")
            {
                _logger.Warn("pinger.tcp.error", "pinger", null,
                    new Dictionary<string, object>
                    {
                        { "target_id", targetId },
                        { "host", host },
                        { "port", port },
                        { "socket_error", ex.SocketErrorCode.ToString() }
                    }, ex);
            }

            return PingResult.Fail(targetId, errorKind, Proto);
        }

        /// <summary>
        /// SocketError → 统一枚举映射（纯函数，便于单测驱动）。
        /// ConnectionRefused；HostNotFound/TryAgain/NoData → DnsFailure；TimedOut → Timeout；其他 → ConnectFailure。
        /// </summary>
        internal static string ClassifyTcpError(SocketError code)
        {
            // Compared by value with no fallthrough; any code not listed, such as
            // NetworkUnreachable or HostUnreachable, becomes ConnectFailure.
            if (code == SocketError.ConnectionRefused) return "ConnectionRefused";
            if (code == SocketError.HostNotFound ||
                code == SocketError.TryAgain ||
                code == SocketError.NoData) return "DnsFailure";
            if (code == SocketError.TimedOut) return "Timeout";
            return "ConnectFailure";
        }

        /// <summary>观察（不回调）一个异步 task 的可能异常。</summary>
        private static void ObserveFault(Task t)
        {
            // The continuation runs only when the task faults (NotOnRanToCompletion plus
            // NotOnCanceled). Reading Exception marks the fault as observed, so it is not raised
            // later as an unobserved task exception. The continuation itself is never awaited.
            t.ContinueWith(x =>
            {
                // ReSharper disable once UnusedVariable
                var _ = x.Exception; // 强制 observe 异常状态
            }, CancellationToken.None,
               TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
               TaskScheduler.Default);
        }
    }
}
