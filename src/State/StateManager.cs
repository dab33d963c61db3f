/*
 * Turns a stream of single ping results into confirmed Up or Down states per target, keyed by
 * profile ID and target ID. ApplyResult updates consecutive success and failure counters under a
 * lock on the target's state object and switches the confirmed state once a counter reaches its
 * threshold. It raises StateChanged after leaving the lock, and the first confirmation from
 * Unknown is flagged as initial. State entries are created lazily, removal marks the key so that
 * later results are ignored, registration clears that mark, and readers get copies taken under the
 * same lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using SPING.Core.Config;
using SPING.Core.Logging;
using SPING.Core.Pinging;

namespace SPING.Core.State
{
    /// <summary>対象ごとの確定状態の保持単位。</summary>
    public sealed class TargetState
    {
        public string TargetId { get; }

        /// <summary>状態マップのキー分割に使うプロファイルID。</summary>
        public string ProfileId { get; internal set; }

        /// <summary>
        /// Starts as Unknown; ApplyResult only ever sets it to Up or Down.
        /// </summary>
        public StateValue Confirmed { get; internal set; }

        public int ConsecutiveSuccess { get; internal set; }

        public int ConsecutiveFailure { get; internal set; }

        public DateTimeOffset? LastResultAt { get; internal set; }

        /// <summary>
        /// Updated only on success, so during an outage it keeps the last successful round trip.
        /// </summary>
        public long? LastRttMs { get; internal set; }

        public TargetState(string targetId)
        {
            TargetId = targetId;
            ProfileId = "";
            Confirmed = StateValue.Unknown;
        }

        /// <summary>スナップショット返却用の浅いコピーを作る。</summary>
        internal TargetState Clone()
        {
            // Every copied property is a value or a string, so the copy shares nothing mutable
            // with the live state.
            return new TargetState(TargetId)
            {
                ProfileId = ProfileId,
                Confirmed = Confirmed,
                ConsecutiveSuccess = ConsecutiveSuccess,
                ConsecutiveFailure = ConsecutiveFailure,
                LastResultAt = LastResultAt,
                LastRttMs = LastRttMs,
            };
        }
    }

    /// <summary>
    /// 確定状態値が変化したときに伝えるイベント引数。
    /// </summary>
    public sealed class StateChangedEventArgs : EventArgs
    {
        public TargetConfig Target { get; }
        public StateValue From { get; }
        public StateValue To { get; }
        public bool IsInitial { get; }

        /// <summary>
        /// 変化した状態マップのキー（プロファイルID）。未指定なら ""。
        /// </summary>
        public string ProfileId { get; }

        public StateChangedEventArgs(TargetConfig target, StateValue from, StateValue to, bool isInitial)
            : this(target, from, to, isInitial, "")
        {
        }

        public StateChangedEventArgs(TargetConfig target, StateValue from, StateValue to, bool isInitial, string profileId)
        {
            Target = target;
            From = from;
            To = to;
            IsInitial = isInitial;
            // A null profile ID becomes an empty string, matching the key used by the overloads
            // without a profile.
            ProfileId = profileId ?? "";
        }
    }

    /// <summary>
    /// 連続回数ベースの状態機械。
    /// ApplyResult に渡された結果で対象ごとの連続成功/失敗回数を更新し、閾値到達で確定状態を変える。
    /// 状態マップは Concurrent コレクションで持ち、対象ごとの更新はその状態オブジェクトで lock する。
    /// </summary>
    public sealed class StateManager
    {
        /// <summary>
        /// This control character joins profile and target IDs into one key, so profile "a" with
        /// target "b" cannot collide with profile "" and target "ab" unless an ID itself contains
        /// the character.
        /// </summary>
        private const char Sep = '\u001F';

        private readonly ILogger _logger;
        private readonly GlobalConfig _global;

        // キー = プロファイルID + Sep + 対象ID。
        private readonly ConcurrentDictionary<string, TargetState> _states
            = new ConcurrentDictionary<string, TargetState>(StringComparer.Ordinal);

        // 削除済みキー。削除済みIDの ApplyResult を無動作にして、削除後に届いた古い結果による
        // 状態の再生成を防ぐ。
        private readonly ConcurrentDictionary<string, byte> _removed
            = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        public StateManager(ILogger logger, GlobalConfig global)
        {
            if (logger == null) throw new ArgumentNullException("logger");
            _logger = logger;
            _global = global ?? new GlobalConfig();
        }

        /// <summary>確定状態の値が変化したタイミングで発火する（起動直後の初回状態確定も含む）。</summary>
        public event EventHandler<StateChangedEventArgs> StateChanged;

        private static string ScopedKey(string profileId, string targetId)
        {
            // A null profile ID maps to the empty prefix, so the single-argument overloads and
            // profile "" share one namespace.
            return (profileId ?? "") + Sep + targetId;
        }

        /// <summary>対象IDを登録する（削除済みフラグを解除する）。</summary>
        public void AddTarget(string targetId)
        {
            AddTarget(targetId, null);
        }

        /// <summary>プロファイル付き対象登録。</summary>
        public void AddTarget(string targetId, string profileId)
        {
            if (string.IsNullOrEmpty(targetId))
            {
                throw new ArgumentException("targetId must not be empty", "targetId");
            }
            // 登録で削除済みフラグを解除する（削除後の再登録で結果を受理できるようにする）。
            byte _;
            // Registration creates no state; the entry appears on the first ApplyResult for this
            // key.
            _removed.TryRemove(ScopedKey(profileId, targetId), out _);
        }

        /// <summary>対象IDを解除し、削除済みIDの結果反映を無動作にする。</summary>
        public void RemoveTarget(string targetId)
        {
            RemoveTarget(targetId, null);
        }

        /// <summary>プロファイル付き対象解除。</summary>
        public void RemoveTarget(string targetId, string profileId)
        {
            if (string.IsNullOrEmpty(targetId))
            {
                throw new ArgumentException("targetId must not be empty", "targetId");
            }
            var key = ScopedKey(profileId, targetId);
            // The key is marked before the state is removed, so an ApplyResult that checks the
            // mark after this line cannot re-create the entry; the counters are discarded, so a
            // later re-registration starts again from Unknown.
            _removed[key] = 0;
            TargetState state;
            _states.TryRemove(key, out state);
        }

        /// <summary>
        /// 判定結果を反映して必要なら確定状態を更新するメソッド。
        /// 成功: success を加算し、failure=0、success>=threshold かつ confirmed!=Up なら確定して Up
        ///       （直前が Unknown なら初回、Down からなら復旧）。
        /// 失敗: failure を加算し、success=0、failure>=threshold かつ confirmed!=Down なら確定して Down。
        /// </summary>
        public void ApplyResult(TargetConfig target, PingResult result)
        {
            ApplyResult(target, result, null);
        }

        /// <summary>プロファイル付き結果反映（プロファイルIDで状態マップを分ける）。</summary>
        public void ApplyResult(TargetConfig target, PingResult result, string profileId)
        {
            if (target == null) throw new ArgumentNullException("target");
            if (result == null) throw new ArgumentNullException("result");
            if (string.IsNullOrEmpty(target.Id))
            {
                throw new ArgumentException("target.Id must not be empty", "target");
            }

            var scope = profileId ?? "";
            var stateKey = ScopedKey(scope, target.Id);

            // Results for a removed key are ignored, with only a trace entry, until AddTarget
            // clears the mark.
            if (_removed.ContainsKey(stateKey))
            {
                _logger.Trace("state.apply.ignored", "state", null,
                    new Dictionary<string, object>
                    {
                        { "target_id", target.Id },
                        { "profile_id", scope },
                        { "reason", "target removed" },
                    });
                return;
            }

            // GetOrAdd creates the entry on the first result, starting from Unknown with both
            // counters at zero.
            var state = _states.GetOrAdd(stateKey, _ => new TargetState(target.Id) { ProfileId = scope });
            // A RemoveTarget that marked the key between the check above and GetOrAdd may have
            // missed the entry just created, so it is taken out again here.
            if (_removed.ContainsKey(stateKey))
            {
                _states.TryRemove(stateKey, out state);
                return;
            }

            int successThreshold = target.SuccessThreshold ?? _global.DefaultSuccessThreshold;
            int failureThreshold = target.FailureThreshold ?? _global.DefaultFailureThreshold;

            StateChangedEventArgs change = null;

            // The change is decided inside the lock, so of two threads applying results for the
            // same target, only one can produce a given transition.
            lock (state)
            {
                state.LastResultAt = result.Timestamp;
                // Each result resets the opposite counter, so only an unbroken run reaches a
                // threshold.
                if (result.Success)
                {
                    state.LastRttMs = result.RttMs;
                    state.ConsecutiveSuccess += 1;
                    state.ConsecutiveFailure = 0;

                    // With a success threshold of 2 and a failure threshold of 3, starting from
                    // Unknown: three failures give failure 3 and a Down change flagged initial;
                    // one success then resets failure and sets success to 1, and a second success
                    // reaches 2 and changes Down to Up, not initial. The Confirmed check stops
                    // repeated events while the counter keeps climbing.
                    if (state.ConsecutiveSuccess >= successThreshold && state.Confirmed != StateValue.Up)
                    {
                        var from = state.Confirmed;
                        state.Confirmed = StateValue.Up;
                        change = new StateChangedEventArgs(target, from, StateValue.Up,
                            from == StateValue.Unknown, scope);
                    }
                }
                else
                {
                    state.ConsecutiveFailure += 1;
                    state.ConsecutiveSuccess = 0;

                    if (state.ConsecutiveFailure >= failureThreshold && state.Confirmed != StateValue.Down)
                    {
                        var from = state.Confirmed;
                        state.Confirmed = StateValue.Down;
                        change = new StateChangedEventArgs(target, from, StateValue.Down,
                            from == StateValue.Unknown, scope);
                    }
                }
            }

            // The event is raised after the lock is released, so handlers such as the speech
            // adapter never run while the state lock is held.
            if (change != null)
            {
                LogStateChanged(change, state);
                RaiseStateChanged(change);
            }
            else
            {
                _logger.Trace("state.unchanged", "state", null,
                    new Dictionary<string, object>
                    {
                        { "target_id", target.Id },
                        { "profile_id", scope },
                        { "confirmed", state.Confirmed.ToString() },
                        { "consecutive_success", state.ConsecutiveSuccess },
                        { "consecutive_failure", state.ConsecutiveFailure },
                    });
            }
        }

        /// <summary>指定IDの状態のコピーを返す。未登録なら null。</summary>
        public TargetState GetState(string targetId)
        {
            return GetState(targetId, null);
        }

        /// <summary>プロファイルの名前空間からIDの状態コピーを返す。</summary>
        public TargetState GetState(string targetId, string profileId)
        {
            TargetState state;
            if (!_states.TryGetValue(ScopedKey(profileId, targetId), out state))
            {
                return null;
            }

            // Cloning under the lock gives a copy whose counters and confirmed state all come from
            // the same update.
            lock (state)
            {
                return state.Clone();
            }
        }

        /// <summary>全対象の現状のコピーを返す（スナップショット用）。</summary>
        public IReadOnlyList<TargetState> Snapshot()
        {
            var targets = new List<TargetState>();
            // Each entry is locked and copied separately, so every copy is consistent in itself,
            // but the list does not capture all targets at one instant; entries added or removed
            // during the loop may or may not appear.
            foreach (var kvp in _states)
            {
                lock (kvp.Value)
                {
                    targets.Add(kvp.Value.Clone());
                }
            }

            return targets;
        }

        private void LogStateChanged(StateChangedEventArgs change, TargetState state)
        {
            var ctx = new Dictionary<string, object>
            {
                { "target_id", change.Target.Id },
                { "profile_id", change.ProfileId },
                { "from", change.From.ToString() },
                { "to", change.To.ToString() },
                { "is_initial", change.IsInitial },
            };

            // Changes to Down are logged at warning level, and all others at info level.
            if (change.To == StateValue.Down)
            {
                _logger.Warn("state.changed", "state", null, ctx);
            }
            else
            {
                _logger.Info("state.changed", "state", null, ctx);
            }
        }

        private void RaiseStateChanged(StateChangedEventArgs change)
        {
            // Copying the delegate first keeps an unsubscribe between the null check and the call
            // from causing a null reference.
            var handler = StateChanged;
            if (handler == null)
            {
                return;
            }

            try
            {
                handler(this, change);
            }
            catch (Exception ex)
            {
                // A throwing handler is logged and not rethrown, so ApplyResult still returns
                // normally; handlers later in the invocation list are not called for this change.
                _logger.Warn("state.changed.handler.failure", "state",
                    null, new Dictionary<string, object>
                    {
                        { "target_id", change.Target.Id },
                        { "profile_id", change.ProfileId },
                    }, ex);
            }
        }
    }
}
