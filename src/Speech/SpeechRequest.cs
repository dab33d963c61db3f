using System;
using Newtonsoft.Json;

namespace SPING.Core.Speech
{
    /// <summary>
    /// 発声要求。対象ID・読み上げ文・相関IDと、初回状態確定か否か、キュー投入時刻を保持する値オブジェクト。
    /// </summary>
    public sealed class SpeechRequest
    {
        /// <summary>対象ID。</summary>
        [JsonProperty("target_id")]
        public string TargetId { get; set; }

        /// <summary>読み上げ文。プレースホルダ置換済みの文を受け取る。</summary>
        [JsonProperty("text")]
        public string Text { get; set; }

        /// <summary>相関ID。ワーカースレッドでスコープを再現するために受け渡す。</summary>
        [JsonProperty("correlation_id")]
        public string CorrelationId { get; set; }

        /// <summary>起動直後の初回状態確定か否か。</summary>
        [JsonProperty("is_initial_state")]
        public bool IsInitialState { get; set; }

        /// <summary>要求がキューに積まれた時刻。</summary>
        [JsonProperty("enqueued_at")]
        public DateTimeOffset EnqueuedAt { get; set; }
    }
}
