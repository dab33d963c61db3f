/*
 * Builds one pinger per protocol up front and hands the same shared instance to every caller,
 * choosing by the target's EffectiveProtocol; Dispose releases the HTTP pinger's client.
 */
using System;
using SPING.Core.Config;
using SPING.Core.Logging;

namespace SPING.Core.Pinging
{
    /// <summary>
    /// 默认工厂：按 target.EffectiveProtocol 返回对应 IPinger 单例。
    /// 含 <c>tcp</c> / <c>http</c> 分支，其余走 ICMP。
    ///
    /// 【并发契约：单实例共享，不得做单线程假设】
    /// <see cref="Create"/> 返回的引用不为 null，同一协议总是同一个 IPinger 实例。
    /// factory 的字段在构造之后不再赋值，Create 不改变状态。
    /// </summary>
    public sealed class PingerFactory : IPingerFactory, IDisposable
    {
        // 单例共享：各 pinger 被多个 worker 并发使用。
        // TcpPinger 每次探测新建 TcpClient；HttpPinger 复用自己的一份 HttpClient。
        private readonly IcmpPinger _icmp;
        private readonly TcpPinger _tcp;
        private readonly HttpPinger _http;

        public PingerFactory(ILogger logger)
        {
            if (logger == null) throw new ArgumentNullException("logger");
            _icmp = new IcmpPinger(logger);
            _tcp = new TcpPinger(logger);
            _http = new HttpPinger(logger);                 // 构造时即创建 HttpClient
        }

        /// <summary>
        /// 按 EffectiveProtocol 返回单例 pinger：
        /// - tcp → TcpPinger
        /// - http → HttpPinger
        /// - 其他（icmp / null / 未知值）→ IcmpPinger 单例
        /// </summary>
        public IPinger Create(TargetConfig target)
        {
            if (target == null) throw new ArgumentNullException("target");
            // This is an exact, case-sensitive string match: only "tcp" and "http" select those
            // pingers, and every other value, including null, gets ICMP.
            switch (target.EffectiveProtocol)
            {
                case "tcp":
                    return _tcp;
                case "http":
                    return _http;
                default:
                    return _icmp;              // icmp / null / 未知兜底
            }
        }

        /// <summary>
        /// Only the HttpPinger is released here. After this call, Create still returns that same
        /// pinger for HTTP targets, but its client is disposed.
        /// </summary>
        public void Dispose()
        {
            // 释放 HttpPinger 持有的 HttpClient；吞掉异常保持幂等。
            try { _http.Dispose(); } catch { }
        }
    }
}
