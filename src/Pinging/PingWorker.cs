/*
 * Runs the endless probe cycle for one target. Each pass opens a correlation scope, traces the
 * start, asks the protocol's shared pinger for a result, logs it and passes it to
 * StateManager.ApplyResult, then sleeps for the interval. The constructor resolves interval and
 * timeout against the global defaults once. It keeps a copy of the target carrying the resolved
 * timeout for the pinger, while the original target goes to logging and state. Cancelling the
 * token ends the loop normally; any other exception is logged as ERROR and followed by the retry
 * delay instead of the interval.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SPING.Core.Config;
using SPING.Core.Correlation;
using SPING.Core.Logging;
using SPING.Core.State;

namespace SPING.Core.Pinging
{
    /// <summary>
    /// 目标生命周期基建：
    /// 取 IPinger → 定时 loop → 应用结果给 StateManager → 出错写 ERROR。
    /// 间隔 = target.IntervalMs ?? global.DefaultIntervalMs；超时同理回退。
    /// 取消令牌可穿透（取消时跳出循环并正常返回）。
    /// RetryDelayMs 默认 5000ms，用于 Ping/ApplyResult 抛出非 Cancel 异常后的等待，
    /// 之后再进入下一轮。
    ///
    /// <para>worker 产生的 trace 带 <c>target_id</c> 与 <c>profile_id</c> 维度。</para>
    /// </summary>
    internal sealed class PingWorker
    {
        private readonly TargetConfig _target;
        private readonly TargetConfig _effectiveTarget; // TimeoutMs 已解析成全局或 target 值
        private readonly IPinger _pinger;                // 由工厂按协议返回 icmp/tcp/http 单例
        private readonly ILogger _logger;
        private readonly StateManager _stateManager;
        private readonly string _profileId;
        private readonly int _intervalMs;
        private readonly int _timeoutMs;
        private readonly int _retryDelayMs;

        /// <summary>兼容旧签名（PingWorker 测试直接 new 的方式）。默认 profileId = ""。</summary>
        internal PingWorker(
            TargetConfig target,
            GlobalConfig global,
            IPingerFactory pingerFactory,
            ILogger logger,
            StateManager stateManager,
            int retryDelayMs = 5000)
            : this(target, global, pingerFactory, logger, stateManager, retryDelayMs, profileId: null)
        {
        }

        /// <summary>
        /// 多 profile trace 归属：profileId 为 null 时按 "" 处理，用于 trace 行的 profile_id
        /// 及 StateManager.ApplyResult。pinger 按 target 自己的协议由工厂解析。
        /// </summary>
        internal PingWorker(
            TargetConfig target,
            GlobalConfig global,
            IPingerFactory pingerFactory,
            ILogger logger,
            StateManager stateManager,
            int retryDelayMs,
            string profileId)
        {
            if (target == null) throw new ArgumentNullException("target");
            if (global == null) throw new ArgumentNullException("global");
            if (pingerFactory == null) throw new ArgumentNullException("pingerFactory");
            if (logger == null) throw new ArgumentNullException("logger");
            if (stateManager == null) throw new ArgumentNullException("stateManager");

            _target = target;
            _logger = logger;
            _stateManager = stateManager;
            _retryDelayMs = retryDelayMs;
            // Example: a worker built through the shorter constructor passes profileId null, which
            // becomes the empty string in every trace and in ApplyResult.
            _profileId = profileId ?? "";

            // Interval and timeout are fixed here for the worker's lifetime. Example: IntervalMs
            // null with DefaultIntervalMs 10000 gives a 10000 ms sleep between cycles.
            _intervalMs = target.IntervalMs ?? global.DefaultIntervalMs;
            _timeoutMs = target.TimeoutMs ?? global.DefaultTimeoutMs;

            // The pinger receives this copy, whose TimeoutMs is always set, so the pingers' own
            // 2000 ms fallback never applies to worker probes.
            _effectiveTarget = CloneWithResolvedTimeout(target, _timeoutMs);
            // Chosen once from the original target; the returned pinger is shared with other
            // workers that use the same protocol.
            _pinger = pingerFactory.Create(target);

            // 启动期 TRACE：确认当前目标适用的 pinger 协议
            _logger.Trace("pinger.protocol.selected", "pinger", null,
                new Dictionary<string, object>
                {
                    { "target_id", target.Id },
                    { "protocol", target.EffectiveProtocol }
                });
        }

        /// <summary>本 worker 负责的目标 id。</summary>
        internal string TargetId { get { return _target.Id; } }

        internal async Task RunLoopAsync(CancellationToken ct)
        {
            // Checked only between cycles; cancellation during a probe or a delay is handled by
            // the catch and by DelayAsync instead.
            while (!ct.IsCancellationRequested)
            {
                bool retry = false;
                // A new scope is opened for each cycle and disposed before any delay, so the sleep
                // runs outside it.
                using (CorrelationContext.BeginScope(null))
                {
                    try
                    {
                        _logger.Trace("ping.cycle.start", "pinger", null,
                            new Dictionary<string, object>
                            {
                                { "target_id", _target.Id },
                                { "profile_id", _profileId },
                                { "host", _target.Host },
                                // Ping 实际用的协议与超时（只读传值，不改判定）
                                { "protocol", _target.EffectiveProtocol },
                                { "timeout_ms", _timeoutMs }
                            });

                        // The caller's token flows into the pinger, so a cancellation during the
                        // probe surfaces as OperationCanceledException and ends the loop through
                        // the catch below.
                        var result = await _pinger.ExecuteAsync(_effectiveTarget, ct).ConfigureAwait(false);

                        _logger.Info("ping.result", "pinger", null,
                            new Dictionary<string, object>
                            {
                                { "target_id", _target.Id },
                                { "profile_id", _profileId },
                                // PingResult.Protocol 缺失时回退到目标的协议
                                { "protocol", result.Protocol ?? _target.EffectiveProtocol },
                                { "success", result.Success },
                                { "rtt_ms", result.RttMs },
                                { "status_code", result.StatusCode },
                                { "error_kind", result.ErrorKind }
                            });

                        // Receives the original target, not the copy with the resolved timeout.
                        _stateManager.ApplyResult(_target, result, _profileId);
                    }
                    catch (OperationCanceledException)
                    {
                        // The break leaves the loop after the scope is disposed, and the method
                        // returns normally rather than rethrowing.
                        break; // 取消：退出 loop
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("ping.worker.unexpected", "pinger", null,
                            new Dictionary<string, object> { { "target_id", _target.Id } }, ex);
                        // The flag defers the wait until the correlation scope has been disposed.
                        retry = true;
                    }
                }
                // Example: with a retry delay of 5000 and an interval of 10000, a failed cycle
                // waits 5000 ms and then continue skips the interval wait, so the next attempt
                // starts 5000 ms later, not 15000.
                if (retry)
                {
                    // 异常后按 RetryDelayMs 等待，
                    // 以免反复出现的异常刷日志制造噪音。
                    if (await DelayAsync(_retryDelayMs, ct).ConfigureAwait(false)) continue;
                    break; // ct 已 cancel
                }

                if (!await DelayAsync(_intervalMs, ct).ConfigureAwait(false))
                {
                    break; // ct cancel → Delay 已抛 TaskCanceledException → 本方法返回 false
                }
            }
        }

        /// <summary>让 target 携带已解析的 timeout（只在 PingWorker 内部用，StateManager 不受影响）。</summary>
        private static TargetConfig CloneWithResolvedTimeout(TargetConfig src, int timeoutMs)
        {
            // Every TargetConfig property is copied here by hand, so a property added to
            // TargetConfig but not listed here would reach the pinger with its default value.
            return new TargetConfig
            {
                Id = src.Id,
                Name = src.Name,
                Host = src.Host,
                Enabled = src.Enabled,
                Protocol = src.Protocol,
                Port = src.Port,
                Url = src.Url,
                ExpectedStatus = src.ExpectedStatus,
                IntervalMs = src.IntervalMs,
                TimeoutMs = timeoutMs,                                    // worker 内部按解析后的值
                SuccessThreshold = src.SuccessThreshold,
                FailureThreshold = src.FailureThreshold,
                TemplateDown = src.TemplateDown,
                TemplateUp = src.TemplateUp
            };
        }

        /// <summary>
        /// Returns false only when the token cancels the wait, which lets the loop break without a
        /// catch of its own.
        /// </summary>
        private static async Task<bool> DelayAsync(int ms, CancellationToken ct)
        {
            try
            {
                await Task.Delay(ms, ct).ConfigureAwait(false);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }
    }
}
