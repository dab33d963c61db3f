/*
 * Probes a target by sending an HTTP GET to its Url and comparing the response status with an
 * expected set; network and protocol failures come back as a PingResult rather than an exception.
 * The constructor builds one HttpClient that every ExecuteAsync call shares, with its built-in
 * timeout disabled so that only a per-call linked token source enforces the target's timeout.
 * ParseExpected and IsExpected judge the status. ClassifyHttpException walks the inner-exception
 * chain for TLS or DNS evidence. Caller cancellation is the only case rethrown, and disposing the
 * instance releases the client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using SPING.Core.Config;
using SPING.Core.Logging;

namespace SPING.Core.Pinging
{
    /// <summary>
    /// HTTP 内容型探测实现。
    ///
    /// 【行为契约】
    /// 1. 配置校验：Url 为空/空白 → 记 ping.http.config.invalid WARN 并返回
    ///    PingResult.Fail(target.Id, "ConnectFailure", "http")。
    /// 2. 超时基准：target.TimeoutMs ?? 兜底 2000ms；用与外部 ct 链接的 CTS 的 CancelAfter 计时。
    ///    被取消时分流：外部 ct 已 cancel → 让 OperationCanceledException 冒泡；
    ///    否则为内部超时 → PingResult.Fail="Timeout"。
    /// 3. 状态码判定：
    ///    - response.StatusCode 落在 expected 集合（未配置时默认 200-399）
    ///      → PingResult.Ok(target.Id, rttMs, "http", statusCode)
    ///    - 不在 expected 集合 → PingResult.Fail(target.Id, "UnexpectedStatus", "http", statusCode)
    /// 4. expected 格式：逗号分隔的整数列表，拆分 + Trim，
    ///    不可 int.TryParse 的条目静默跳过；解析到零条 → 沿用默认 200-399。
    /// 5. 错误分类（HttpRequestException 沿 InnerException 链）：
    ///    - AuthenticationException → SslError
    ///    - SocketException(HostNotFound/NoData/TryAgain) → DnsFailure
    ///    - 其他 SocketException → ConnectFailure
    ///    - 其他 → HttpException
    /// 6. 重定向策略：AllowAutoRedirect = true（.NET HttpClient 默认跟进 3xx）。
    /// 7. 日志：
    ///    - pinger.http.request phase=start（发请求前），phase=end（收到响应后）；
    ///    - pinger.http.status.unexpected WARN（状态码不达预期）；
    ///    - ping.http.config.invalid WARN（Url 无效）；
    ///    - 其他非预期异常 → pinger.http.error WARN（unexpected=true + ex）。
    /// 8. 外部取消传播：外部 ct 先 cancel 时抛 OperationCanceledException 不吞，
    ///    不得把取消伪装成 Fail。
    /// 9. HttpClient 在实例内复用（不每次新建）。
    /// </summary>
    public sealed class HttpPinger : IPinger, IDisposable
    {
        private const string Proto = "http";

        /// <summary>兜底超时 2000ms（target.TimeoutMs 为 null 时）。</summary>
        private const int FallbackTimeoutMs = 2000;

        private readonly ILogger _logger;
        /// <summary>
        /// Shared by all concurrent probes through this instance and only read after the
        /// constructor; GetAsync on one HttpClient can run concurrently.
        /// </summary>
        private readonly HttpClient _client;

        /// <summary>
        /// 构造 HttpPinger，创建一份 HttpClient：
        /// - AllowAutoRedirect = true（允许自动跟进 3xx）。
        /// - Timeout = Timeout.InfiniteTimeSpan（超时全靠 ExecuteAsync 内的 linked CTS）。
        /// </summary>
        /// <param name="handler">[测试用] 注入 HttpMessageHandler（MockHandler）；传 null 时用默认。</param>
        public HttpPinger(ILogger logger, HttpMessageHandler handler = null)
        {
            if (logger == null) throw new ArgumentNullException("logger");
            _logger = logger;

            if (handler != null)
            {
                // The injected handler is not disposed with the client, so whoever passed it keeps
                // ownership of it.
                _client = new HttpClient(handler, disposeHandler: false);
            }
            else
            {
                var defaultHandler = new HttpClientHandler
                {
                    AllowAutoRedirect = true
                };
                // Here the client owns the handler it created, so disposing the client also
                // releases the handler's connections.
                _client = new HttpClient(defaultHandler, disposeHandler: true);
            }

            // Disabled so that the only timer is the per-call CancelAfter. Otherwise HttpClient's
            // own default limit would also apply and would cap any target timeout longer than that
            // limit.
            _client.Timeout = Timeout.InfiniteTimeSpan;
        }

        /// <summary>
        /// 执行一次 HTTP 探测（IPinger.ExecuteAsync）。
        /// 超时应用：target.TimeoutMs ?? 2000ms 兜底做 HttpClient 级 CancellationToken。
        /// </summary>
        /// <param name="target">探测目标配置（target.Url 缺失记 WARN 并返回 Fail）。</param>
        /// <param name="ct">调用方取消令牌；外部取消优先冒泡。</param>
        public async Task<PingResult> ExecuteAsync(TargetConfig target, CancellationToken ct)
        {
            if (target == null) throw new ArgumentNullException("target");

            var targetId = target.Id;
            var url = target.Url;
            var timeoutMs = target.TimeoutMs ?? FallbackTimeoutMs;

            // 1) 配置校验：不上抛异常，返回 Fail
            if (string.IsNullOrWhiteSpace(url))
            {
                // Only an empty or whitespace Url is caught here. A malformed value gets past this
                // check, and the exception GetAsync raises for it is reported by the general catch
                // as HttpException.
                _logger.Warn("ping.http.config.invalid", "pinger", null,
                    new Dictionary<string, object> { { "target_id", targetId } });
                return PingResult.Fail(targetId, "ConnectFailure", Proto);
            }

            // expected 集合解析（解析到零条 = null → 沿用默认）
            var expected = ParseExpected(target.ExpectedStatus);

            _logger.Trace("pinger.http.request", "pinger", null,
                new Dictionary<string, object>
                {
                    { "target_id", targetId },
                    { "url", url },
                    { "phase", "start" }
                });

            // 外部取消时让 outer 观察 OperationCanceledException
            ct.ThrowIfCancellationRequested();

            // Started after the start trace and the cancellation check, so neither counts toward
            // the round-trip time.
            var sw = Stopwatch.StartNew();

            // linked timeout：内部计时器按 target.TimeoutMs ?? 2000ms 倒计；
            // 外部 ct 单独 cancel 时会被 linkedCts 同步一并取消（标准 LinkedSource 模式）。
            using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // Example: timeoutMs 2000 cancels linkedCts.Token two seconds from now, and
                // cancelling ct cancels the linked token at once. The catch filters below tell the
                // two apart by looking at ct alone.
                linkedCts.CancelAfter(timeoutMs); // 内部计时：timeout 计时器开始跑

                try
                {
                    // With ResponseHeadersRead the await ends as soon as the headers arrive and
                    // the body is never read, so the token only covers the wait for headers and
                    // the measured time excludes any body download.
                    var response = await _client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, linkedCts.Token)
                                               .ConfigureAwait(false);

                    try
                    {
                        sw.Stop();
                        // The numeric code goes into both Ok and Fail results, so callers see it
                        // even when the status was unexpected. With the default handler, redirects
                        // are followed, so this is normally the final response's code rather than
                        // a 3xx.
                        var status = (int)response.StatusCode;
                        var matched = IsExpected(status, expected);

                        _logger.Trace("pinger.http.request", "pinger", null,
                            new Dictionary<string, object>
                            {
                                { "target_id", targetId },
                                { "url", url },
                                { "phase", "end" },
                                { "status_code", status },
                                { "rtt_ms", sw.ElapsedMilliseconds }
                            });

                        if (matched)
                        {
                            return PingResult.Ok(targetId, sw.ElapsedMilliseconds, Proto, status);
                        }

                        _logger.Warn("pinger.http.status.unexpected", "pinger", null,
                            new Dictionary<string, object>
                            {
                                { "target_id", targetId },
                                { "url", url },
                                { "status_code", status },
                                { "expected", target.ExpectedStatus ?? "2xx,3xx" }
                            });
                        // A reachable server returning the wrong status is a failure of kind
                        // UnexpectedStatus; for example, a 404 against the default 200-399 range,
                        // or a 200 when ExpectedStatus is "204".
                        return PingResult.Fail(targetId, "UnexpectedStatus", Proto, status);
                    }
                    finally
                    {
                        if (response != null) response.Dispose();
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // 外部 ct 标记 cancel：不吞 + 不伪装成 Fail
                    throw;
                }
                catch (OperationCanceledException)
                {
                    // 内部计时 timeout 火了 → 属 Timeout 分支
                    return PingResult.Fail(targetId, "Timeout", Proto);
                }
                catch (HttpRequestException ex)
                {
                    // DNS, TLS and connection failures arrive wrapped in HttpRequestException and
                    // are sorted by its inner chain.
                    return ClassifyHttpException(targetId, url, ex);
                }
                catch (Exception ex)
                {
                    // 未知异常：不上抛；仅记 WARN
                    _logger.Warn("pinger.http.error", "pinger", null,
                        new Dictionary<string, object>
                        {
                            { "target_id", targetId },
                            { "url", url },
                            { "unexpected", true }
                        }, ex);
                    return PingResult.Fail(targetId, "HttpException", Proto);
                }
            } // using linked CTS
        }

        /// <summary>
        /// HttpRequestException 分类（区分 SSL / DNS / 连接失败）。
        /// 沿整条 InnerException 链找 SSL/DNS 证据，而不是只看直接 InnerException
        /// （HttpClient 可能把真正的 SocketException/AuthenticationException 再包一层）。
        ///  - AuthenticationException → SslError
        ///  - SocketException(HostNotFound/NoData/TryAgain) → DnsFailure
        ///  - SocketException(其他) → ConnectFailure
        ///  - 其他 → HttpException
        /// </summary>
        private PingResult ClassifyHttpException(string targetId, string url, Exception ex)
        {
            // 沿内部异常链找到 SSL / DNS 的证据
            Exception cur = ex;
            // Walks from the outer exception inward and stops at the first AuthenticationException
            // or SocketException, so the outermost piece of evidence decides. Example: an
            // HttpRequestException wrapping an exception that wraps a SocketException with
            // HostNotFound yields DnsFailure even two levels down.
            while (cur != null)
            {
                if (cur is AuthenticationException)
                {
                    // Each WARN in this method logs the outer exception ex rather than cur, so the
                    // full chain appears in the log.
                    _logger.Warn("pinger.http.error", "pinger", null,
                        new Dictionary<string, object>
                        {
                            { "target_id", targetId },
                            { "url", url },
                            { "error_kind", "SslError" }
                        }, ex);
                    return PingResult.Fail(targetId, "SslError", Proto);
                }
                if (cur is SocketException se)
                {
                    if (se.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound ||
                        se.SocketErrorCode == System.Net.Sockets.SocketError.NoData ||
                        se.SocketErrorCode == System.Net.Sockets.SocketError.TryAgain)
                    {
                        _logger.Warn("ping.dns.failure", "pinger", null,
                            new Dictionary<string, object>
                            {
                                { "target_id", targetId },
                                { "url", url }
                            }, ex);
                        return PingResult.Fail(targetId, "DnsFailure", Proto);
                    }
                    _logger.Warn("pinger.http.error", "pinger", null,
                        new Dictionary<string, object>
                        {
                            { "target_id", targetId },
                            { "url", url },
                            { "socket_error", se.SocketErrorCode.ToString() }
                        }, ex);
                    // Any other socket error, for example ConnectionRefused, becomes
                    // ConnectFailure, with the error code recorded in the WARN fields.
                    return PingResult.Fail(targetId, "ConnectFailure", Proto);
                }
                cur = cur.InnerException;
            }

            // 兜底：其他 HTTP 异常
            _logger.Warn("pinger.http.error", "pinger", null,
                new Dictionary<string, object>
                {
                    { "target_id", targetId },
                    { "url", url }
                }, ex);
            return PingResult.Fail(targetId, "HttpException", Proto);
        }

        /// <summary>
        /// 解析 expected 规范串：逗号分隔的整数列表，忽略空白 + 非整数。
        /// 解析到零条 → 返回 null（调用方回退默认 200-399）。
        /// </summary>
        internal static HashSet<int> ParseExpected(string spec)
        {
            // Example: "200, 204,abc" gives {200,204}. "abc" or ",," gives null, as does null or
            // whitespace input, so the caller falls back to 200-399. Duplicates collapse in the
            // set, and numbers such as -5 or 999 are kept as given.
            if (string.IsNullOrWhiteSpace(spec)) return null;
            var result = new HashSet<int>();
            foreach (var part in spec.Split(','))
            {
                if (int.TryParse(part.Trim(), out var n)) result.Add(n);
                // 非合法整数条目静默跳过
            }
            return result.Count > 0 ? result : null;
        }

        private static bool IsExpected(int code, HashSet<int> expected)
        {
            // An empty set is treated like null, so it can never make every status fail.
            if (expected != null && expected.Count > 0)
            {
                return expected.Contains(code);
            }
            // The default range is half-open: 200 and 399 pass, while 199 and 400 fail.
            return code >= 200 && code < 400;
        }

        public void Dispose()
        {
            // Exceptions from disposing the client are swallowed, so Dispose never throws. A later
            // ExecuteAsync hits the disposed client and is reported through the general catch as
            // HttpException.
            try { _client.Dispose(); } catch { }
        }
    }
}
