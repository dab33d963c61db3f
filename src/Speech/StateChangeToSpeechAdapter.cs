/*
 * Turns each confirmed state change into a spoken sentence and queues it on the speech engine. The
 * handler runs synchronously on whichever thread called StateManager.ApplyResult, inside its own
 * correlation scope whose ID is copied into the request so the speech worker can reopen it. A
 * first confirmation after start is dropped unless SpeakInitialState is on; otherwise the target's
 * Up or Down template is filled in and enqueued.
 */
using System;
using SPING.Core.Config;
using SPING.Core.Correlation;
using SPING.Core.Logging;
using SPING.Core.State;

namespace SPING.Core.Speech
{
    /// <summary>
    /// StateManager の StateChanged を SpeechEngine につなぐ薄いアダプタ。
    /// 状態に応じたテンプレートの {name} を対象名称（無ければ対象ID）で置換して発声要求を作る。
    /// SpeakInitialState=false の場合は初回状態確定から来た変化を抑制する（ログには trace で残す）。
    /// </summary>
    public sealed class StateChangeToSpeechAdapter
    {
        // 対象にテンプレートが設定されていないときのデフォルトテンプレート。
        private const string DefaultTemplateUp = "{name} 復旧";
        private const string DefaultTemplateDown = "{name} ダウン";

        private readonly SpeechEngine _engine;
        private readonly GlobalConfig _global;
        private readonly ILogger _logger;

        public StateChangeToSpeechAdapter(SpeechEngine engine, GlobalConfig global, ILogger logger)
        {
            if (engine == null) throw new ArgumentNullException("engine");
            if (logger == null) throw new ArgumentNullException("logger");
            _engine = engine;
            // A null config falls back to a new GlobalConfig, so _global is never null in the
            // handler.
            _global = global ?? new GlobalConfig();
            _logger = logger;
        }

        /// <summary>StateManager.StateChanged にこのアダプタのハンドラをつなぐ。</summary>
        public void Attach(StateManager state)
        {
            if (state == null) throw new ArgumentNullException("state");
            state.StateChanged += OnStateChanged;
        }

        /// <summary>Attach の対。ハンドラを外す。</summary>
        public void Detach(StateManager state)
        {
            if (state == null) throw new ArgumentNullException("state");
            // Each Attach adds a separate subscription that would queue a duplicate request per
            // change, so every Attach needs its own Detach.
            state.StateChanged -= OnStateChanged;
        }

        private void OnStateChanged(object sender, StateChangedEventArgs e)
        {
            using (CorrelationContext.BeginScope(null))
            {
                _logger.Trace("speech.adapter.entry", "speech",
                    null, new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "target_id", e.Target.Id },
                        { "from", e.From.ToString() },
                        { "to", e.To.ToString() },
                        { "is_initial", e.IsInitial },
                    });

                // SpeakInitialState=false なら初回状態確定は要求に載せない。
                if (e.IsInitial && !_global.SpeakInitialState)
                {
                    _logger.Trace("speech.adapter.suppressed-initial", "speech",
                        null, new System.Collections.Generic.Dictionary<string, object>
                        {
                            { "target_id", e.Target.Id },
                        });
                    return;
                }

                // {name} プレースホルダ置換（状態でテンプレートを選び、対象名称で置換）。
                var template = (e.To == StateValue.Down) ? e.Target.TemplateDown : e.Target.TemplateUp;
                if (string.IsNullOrEmpty(template))
                {
                    // Any target state other than Down uses the Up template, and an unset or empty
                    // template falls back to the defaults.
                    template = (e.To == StateValue.Down) ? DefaultTemplateDown : DefaultTemplateUp;
                }
                // Every {name} is replaced; with TemplateDown unset, Name null and Id "sw1", the
                // text becomes "sw1 ダウン".
                var text = template.Replace("{name}", e.Target.Name ?? e.Target.Id);

                // EnqueuedAt is left unset here because SpeechQueue stamps it when it accepts the
                // request.
                var req = new SpeechRequest
                {
                    TargetId = e.Target.Id,
                    Text = text,
                    CorrelationId = CorrelationContext.Current.CorrelationId,
                    IsInitialState = e.IsInitial,
                };

                _engine.Enqueue(req);
            }
        }
    }
}
