/*
 * Carries the outcome of one ping attempt; StateManager reads Success to drive its counters, RttMs
 * on success, and Timestamp as the time of the last result.
 */
using System;

namespace SPING.Core.Pinging
{
    /// <summary>
    /// PING試行1回ごとの結果を表すクラス。状態管理が連続回数のカウントに使用する。
    /// </summary>
    public sealed class PingResult
    {
        public string TargetId { get; set; }

        public bool Success { get; set; }

        public long? RttMs { get; set; }

        public string ErrorKind { get; set; }

        public string Protocol { get; set; }

        public int? StatusCode { get; set; }

        public DateTimeOffset Timestamp { get; set; }

        public static PingResult Ok(string targetId, long rttMs, string protocol = "icmp", int? statusCode = null)
        {
            // Timestamp is the local time at which the result object is built, which is after the
            // reply or failure, not when the request was sent.
            return new PingResult
            {
                TargetId = targetId,
                Success = true,
                RttMs = rttMs,
                ErrorKind = null,
                Protocol = protocol,
                StatusCode = statusCode,
                Timestamp = DateTimeOffset.Now,
            };
        }

        public static PingResult Fail(string targetId, string errorKind, string protocol = "icmp", int? statusCode = null)
        {
            // A failure carries no round-trip time, so RttMs is null and ErrorKind names the
            // failure instead.
            return new PingResult
            {
                TargetId = targetId,
                Success = false,
                RttMs = null,
                ErrorKind = errorKind,
                Protocol = protocol,
                StatusCode = statusCode,
                Timestamp = DateTimeOffset.Now,
            };
        }
    }
}
