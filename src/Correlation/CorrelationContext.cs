/*
 * Keeps an ambient correlation id in an AsyncLocal slot so code deeper in the same logical flow
 * can read it through Current. BeginScope installs a new context and returns a Scope that restores
 * the one it replaced.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SPING.Core.Correlation
{
    /// <summary>AsyncLocal 上に置く相関 ID。
    /// スコープ内のログ等に同じ id を付け、一連の処理を一つのトレースとして追えるようにする。
    ///
    /// スコープの取り方:
    ///   using (CorrelationContext.BeginScope()) { ... }  // 新規 id を生成
    ///   using (CorrelationContext.BeginScope("tgt-abc:123"))  // 意味を持たせる時
    /// </summary>
    public sealed class CorrelationContext
    {
        public string CorrelationId { get; }
        public DateTimeOffset StartedAt { get; }

        private CorrelationContext(string id)
        {
            CorrelationId = id;
            // Records local time when the scope was opened.
            StartedAt = DateTimeOffset.Now;
        }

        /// <summary>
        /// The value flows into awaited continuations and child tasks, but a change made inside an
        /// async callee does not flow back to its caller.
        /// </summary>
        private static readonly AsyncLocal<CorrelationContext?> _current = new AsyncLocal<CorrelationContext?>();
        public static CorrelationContext? Current => _current.Value;

        public static IDisposable BeginScope(string? id = null)
        {
            // A null or empty id makes a fresh random one.
            var ctx = new CorrelationContext(string.IsNullOrEmpty(id) ? NewId() : id!);
            var prev = _current.Value;
            _current.Value = ctx;
            // Dispose restores the context captured here rather than whatever is current then, so
            // nested scopes must be disposed in reverse order.
            return new Scope(prev);
        }

        internal static string NewId()
        {
            // 短い人間可読 id: 8 文字の英小文字・数字 (base36)。
            var bytes = new byte[8];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            var sb = new StringBuilder(8);
            const string abc = "0123456789abcdefghijklmnopqrstuvwxyz";
            // Each random byte is reduced mod 36 to pick a character, e.g. byte 200 gives 200 % 36
            // = 20, which is 'k'.
            for (int i = 0; i < 8; i++) sb.Append(abc[bytes[i] % abc.Length]);
            return sb.ToString();
        }

        private sealed class Scope : IDisposable
        {
            private readonly CorrelationContext? _previous;
            private int _disposed;
            internal Scope(CorrelationContext? previous) { _previous = previous; }
            public void Dispose()
            {
                // Only the first Dispose restores the previous context; later calls return at
                // once.
                if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
                _current.Value = _previous;
            }
        }
    }
}
