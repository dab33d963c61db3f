/*
 * Runs the monitor: Start loads the settings file (or an empty v1 config when it is missing),
 * rewrites a migrated v1 file in the profile format after backing up the original, and validates
 * it. Only then does it build the history store, state manager, speech chain, ping scheduler and
 * config watcher, in that order. Each state change from StateManager passes through OnStateChanged
 * into history and then out to StateChanged subscribers, while the speech adapter listens to the
 * state manager directly. File reloads and profile toggles both push the config into the scheduler
 * and raise ConfigReloaded. Stop tears the parts down and nulls them, after which Start may run
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SPING.Core.Config;
using SPING.Core.History;
using SPING.Core.Logging;
using SPING.Core.Paths;
using SPING.Core.Pinging;
using SPING.Core.Speech;
using SPING.Core.State;

namespace SPING.Core.Monitoring
{
    /// <summary>
    /// 監視本体 (スケジューラ + 状態管理 + 音声 + Hot Reload + History + Live Log) のオーケストレータ。
    /// </summary>
    public sealed class MonitoringService : IDisposable
    {
        private readonly Logging.ILogger _logger;
        private readonly Logging.LiveLogSink _liveLogSink;
        private readonly Logging.JsonLinesLogSink _fileLogSink;

        /// <summary>
        /// Set by Start: the argument, or the default path when that is null or empty.
        /// PersistAndApply and SaveConfig write to it, so before the first Start it is null.
        /// </summary>
        private string _configPath;
        /// <summary>
        /// Assigned only from a config that passed validation or from a reload. Profile toggles
        /// mutate this object in place, so CurrentConfig callers see the change at once.
        /// </summary>
        private SpingConfig _currentConfig;
        private StateManager _stateManager;
        private SpeechEngine _speechEngine;
        /// <summary>
        /// Holds the concrete synthesizer only while it initialised successfully, so Stop can
        /// dispose it. _synth points at it or at the silent fallback.
        /// </summary>
        private SapiSpeechSynthesizer _sapi;
        private ISpeechSynthesizer _synth;
        private StateChangeToSpeechAdapter _adapter;
        private Pinging.PingerFactory _pingerFactory;
        private PingScheduler _scheduler;
        private History.HistoryStore _history;
        private Config.ConfigWatcher _configWatcher;
        /// <summary>
        /// Makes a second Start throw and lets Stop run only once per Start.
        /// </summary>
        private bool _isRunning;
        private DateTimeOffset _startedAt;

        public MonitoringService(
            Logging.ILogger logger,
            Logging.LiveLogSink liveLogSink,
            Logging.JsonLinesLogSink fileLogSink)
        {
            // The constructor only stores the log targets; nothing is read or started until Start.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _liveLogSink = liveLogSink ?? throw new ArgumentNullException(nameof(liveLogSink));
            _fileLogSink = fileLogSink ?? throw new ArgumentNullException(nameof(fileLogSink));
        }

        /// <summary>
        /// Raised after the history append, even when that append failed.
        /// </summary>
        public event EventHandler<StateChangedEventArgs> StateChanged;
        /// <summary>
        /// Raised for watcher reloads and for profile toggles. A reload raises it even when
        /// applying the new config threw part way.
        /// </summary>
        public event EventHandler<Config.SpingConfig> ConfigReloaded;
        /// <summary>ミュート状態が変化したときに発火する。</summary>
        public event EventHandler<bool> MutedChanged;

        public bool IsRunning => _isRunning;
        public string ConfigPath => _configPath;
        public SpingConfig CurrentConfig => _currentConfig;
        public DateTimeOffset StartedAt => _startedAt;
        public LiveLogSink LiveLogSink => _liveLogSink;

        /// <summary>
        /// 音声ミュート状態を取得/設定する。
        /// 設定時は <c>MutedChanged</c> イベントを発火する。
        /// </summary>
        public bool Muted
        {
            // Reads false before Start and after Stop, because then there is no speech engine.
            get => _speechEngine != null && _speechEngine.Muted;
            set
            {
                // Without an engine the value is dropped and no event fires, so muting before
                // Start is lost; Start takes its initial state from global.Muted instead.
                if (_speechEngine == null) return;
                bool changed = _speechEngine.Muted != value;
                _speechEngine.Muted = value;
                // The event fires only on a real change: setting true twice raises it once.
                if (changed)
                {
                    MutedChanged?.Invoke(this, value);
                }
            }
        }

        /// <summary>
        /// 監視対象の現在の状態スナップショット。
        /// 全プロファイルをフラット化して返す (既存呼び出し互換)。ProfileId/ProfileName は <see cref="TargetSnapshot"/> に格納される。
        /// </summary>
        public IReadOnlyList<TargetSnapshot> SnapshotTargets()
        {
            // Before Start, or after a Start whose config was invalid, there is no state manager,
            // so the result is empty.
            if (_stateManager == null || _currentConfig == null)
            {
                return new List<TargetSnapshot>();
            }

            var states = _stateManager.Snapshot();
            // (ProfileId, TargetId) 複合キーで参照する。
            var byKey = new Dictionary<string, TargetState>(StringComparer.Ordinal);
            // States are keyed by profile and target id together. If two states share a key, the
            // later one wins.
            foreach (var s in states)
            {
                byKey[$"{s.ProfileId}\u001F{s.TargetId}"] = s;
            }

            var result = new List<TargetSnapshot>();
            foreach (var profile in _currentConfig.Profiles ?? new List<ProfileConfig>())
            {
                // Inactive profiles are left out here, unlike in SnapshotProfiles. Null entries
                // and targets without an id are skipped too.
                if (profile == null || !profile.Active) continue;
                foreach (var target in profile.Targets ?? new List<TargetConfig>())
                {
                    if (target == null || string.IsNullOrEmpty(target.Id)) continue;
                    // A target that has no recorded state yet still gets a snapshot, with a null
                    // State.
                    byKey.TryGetValue($"{profile.Id}\u001F{target.Id}", out var state);
                    result.Add(new TargetSnapshot(target, state, profile.Id ?? "", profile.Name ?? ""));
                }
            }
            return result;
        }

        /// <summary>
        /// 指定プロファイル配下の監視対象スナップショットを取得する。
        /// プロファイル未選択時は空リストを返す。
        /// </summary>
        public IReadOnlyList<TargetSnapshot> SnapshotTargetsFor(string profileId)
        {
            // Unlike SnapshotTargets, this needs only a config. Without a state manager every
            // target gets a null state, and the profile's Active flag is not checked.
            if (_currentConfig?.Profiles == null)
            {
                return new List<TargetSnapshot>();
            }
            // Takes the first profile whose Id matches ordinally, so the match is case-sensitive
            // and "Home" does not find "home".
            var profile = _currentConfig.Profiles
                .FirstOrDefault(x => x != null && string.Equals(x.Id, profileId, StringComparison.Ordinal));
            if (profile == null)
            {
                return new List<TargetSnapshot>();
            }
            var states = _stateManager?.Snapshot() ?? new List<TargetState>();
            var stateByKey = new Dictionary<string, TargetState>(StringComparer.Ordinal);
            foreach (var s in states)
            {
                stateByKey[$"{s.ProfileId}\u001F{s.TargetId}"] = s;
            }
            var result = new List<TargetSnapshot>();
            foreach (var target in profile.Targets ?? new List<TargetConfig>())
            {
                if (target == null || string.IsNullOrEmpty(target.Id)) continue;
                stateByKey.TryGetValue($"{profile.Id}\u001F{target.Id}", out var state);
                result.Add(new TargetSnapshot(target, state, profile.Id ?? "", profile.Name ?? ""));
            }
            return result;
        }

        /// <summary>
        /// プロファイルごとの監視対象スナップショット一覧を取得する。
        /// 全プロファイルを収集し、無効プロファイルも IsActive=false で含める。
        /// </summary>
        public IReadOnlyList<ProfileSnapshot> SnapshotProfiles()
        {
            if (_currentConfig == null)
            {
                return new List<ProfileSnapshot>();
            }
            // After Stop the state manager is null but the last config is kept, so profiles are
            // still listed, each with null target states.
            var states = _stateManager?.Snapshot() ?? new List<TargetState>();
            var byKey = new Dictionary<string, TargetState>(StringComparer.Ordinal);
            foreach (var s in states)
            {
                byKey[$"{s.ProfileId}\u001F{s.TargetId}"] = s;
            }
            var result = new List<ProfileSnapshot>();
            foreach (var profile in _currentConfig.Profiles ?? new List<ProfileConfig>())
            {
                // Inactive profiles stay in the list; callers tell them apart with IsActive.
                if (profile == null) continue;
                var snapshots = new List<TargetSnapshot>();
                foreach (var target in profile.Targets ?? new List<TargetConfig>())
                {
                    if (target == null || string.IsNullOrEmpty(target.Id)) continue;
                    byKey.TryGetValue($"{profile.Id}\u001F{target.Id}", out var state);
                    snapshots.Add(new TargetSnapshot(target, state, profile.Id ?? "", profile.Name ?? ""));
                }
                // IsActive copies Active when the snapshot is taken; a later toggle does not
                // change an existing snapshot.
                result.Add(new ProfileSnapshot(profile, profile.Active, snapshots));
            }
            return result;
        }

        /// <summary>
        /// 指定プロファイルを有効化する。
        /// 変更は config.json へ即時反映し、<see cref="PingScheduler.ApplyConfig"/> で polling に伝播する。
        /// </summary>
        public void ActivateProfile(string profileId)
        {
            var profile = FindProfile(profileId);
            // An unknown id, or a profile that is already active, returns without writing the file
            // or raising an event.
            if (profile == null || profile.Active) return;
            // The flag changes on the shared config before the write, so it stays changed in
            // memory even if persisting fails.
            profile.Active = true;
            PersistAndApply();
        }

        /// <summary>指定プロファイルを無効化する (即時反映)。</summary>
        public void DeactivateProfile(string profileId)
        {
            var profile = FindProfile(profileId);
            if (profile == null || !profile.Active) return;
            profile.Active = false;
            PersistAndApply();
        }

        private ProfileConfig FindProfile(string profileId)
        {
            if (_currentConfig?.Profiles == null) return null;
            foreach (var p in _currentConfig.Profiles)
            {
                if (p == null) continue;
                if (string.Equals(p.Id, profileId, StringComparison.Ordinal)) return p;
            }
            return null;
        }

        /// <summary>
        /// The file is written first. If the write throws, neither the scheduler nor ConfigReloaded
        /// subscribers see the change; the exception is logged and not rethrown.
        /// </summary>
        private void PersistAndApply()
        {
            try
            {
                new ConfigWriter().Write(_configPath, _currentConfig);
                _scheduler?.ApplyConfig(_currentConfig);
                ConfigReloaded?.Invoke(this, _currentConfig);
            }
            catch (Exception ex)
            {
                _logger.Error("config.persist.failure", "config", ex: ex);
            }
        }

        /// <summary>
        /// 監視を開始する。
        /// </summary>
        public ValidationResult Start(string configPath = null)
        {
            // Start is one-shot until Stop clears the flag.
            if (_isRunning)
            {
                throw new InvalidOperationException("MonitoringService already started");
            }

            // The data directories are created before any config, history or log file is touched.
            SpingPaths.EnsureAllDirectoriesExist();

            _configPath = string.IsNullOrEmpty(configPath) ? SpingPaths.DefaultConfigPath : configPath;
            _startedAt = DateTimeOffset.Now;

            _logger.Info(
                "monitor.start",
                "monitor",
                context: new Dictionary<string, object> { ["config_path"] = _configPath });

            var reader = new ConfigReader();
            var validator = new ConfigValidator();

            SpingConfig config;
            try
            {
                // Only a missing file is handled. Any other read error leaves Start by exception,
                // with _isRunning still false.
                config = reader.Read(_configPath);
            }
            catch (FileNotFoundException)
            {
                _logger.Warn(
                    "monitor.config.missing",
                    "monitor",
                    context: new Dictionary<string, object> { ["path"] = _configPath });
                // A missing file becomes an empty version-1 config and goes through the same
                // migrator as a loaded file, so the rest of Start handles both alike.
                config = new SpingConfig { Version = 1, Global = new GlobalConfig(), Targets = new List<TargetConfig>() };
                // v1: targets を移行する
                ConfigMigrator.MigrateIfNeeded(config);
            }

            // migration 結果が v1 (flat targets) であれば旧ファイルを .v1.bak に退避し、
            // 新形式の profiles に書き戻す。Validator に渡す前に実施して古いフォーマットの
            // validate エラーを回避する。
            if (config.WasMigratedFromV1)
            {
                try
                {
                    string backupPath = _configPath + ".v1.bak";
                    // The backup is made once: an existing .v1.bak is never overwritten, and there
                    // is none when the file did not exist. For "config.json" the backup is
                    // "config.json.v1.bak".
                    if (File.Exists(_configPath) && !File.Exists(backupPath))
                    {
                        File.Copy(_configPath, backupPath);
                    }
                    // The rewrite happens before validation. If it fails, only a warning is logged
                    // and Start goes on with the migrated config in memory.
                    new ConfigWriter().Write(_configPath, config);
                    _logger.Info(
                        "config.migration.v1_to_v2",
                        "config",
                        context: new Dictionary<string, object>
                        {
                            ["targets_count"] = config.Profiles?.FirstOrDefault()?.Targets?.Count ?? 0,
                            ["backup_path"] = backupPath
                        });
                }
                catch (Exception ex)
                {
                    _logger.Warn("config.migration.failure", "config", ex: ex);
                }
            }

            // Warnings are logged but do not stop startup; only errors do.
            ValidationResult result = validator.Validate(config);

            if (result.Warnings.Count > 0)
            {
                _logger.Warn(
                    "monitor.config.warnings",
                    "monitor",
                    context: new Dictionary<string, object> { ["warnings"] = result.Warnings.ToList() });
            }

            // An invalid config returns before any component is built, leaving _currentConfig
            // unchanged and the service stopped. _configPath and _startedAt are already updated,
            // and callers must check IsValid.
            if (!result.IsValid)
            {
                _logger.Error(
                    "monitor.config.invalid",
                    "monitor",
                    context: new Dictionary<string, object> { ["errors"] = result.Errors.ToList() });
                return result;
            }

            // Stored only once validation passes, so snapshots and profile toggles never see a
            // rejected config.
            _currentConfig = config;

            var global = config.Global ?? new GlobalConfig();
            // The total counts every entry, null ones included; the enabled count needs a non-null
            // target with Enabled set. For entries [enabled, disabled, null] this gives 3 and 1.
            int totalTargets = 0;
            int enabledCount = 0;
            foreach (var profile in config.Profiles ?? new List<ProfileConfig>())
            {
                foreach (var t in profile?.Targets ?? new List<TargetConfig>())
                {
                    totalTargets++;
                    if (t != null && t.Enabled) enabledCount++;
                }
            }

            // 既存ログファイルシンクをファイルログ設定に応じて更新する。
            _fileLogSink.UpdateRotationOptions(LogRotationOptions.FromConfig(global.Logging));

            // Sets the level globally; every Logger reads LogLevelManager on each call.
            LogLevelManager.Set(global.LogLevel);

            // Old records are purged at startup. A purge failure is swallowed so it cannot block
            // monitoring.
            _history = new HistoryStore(_logger, retentionDays: global.HistoryRetentionDays);
            try
            {
                _history.PurgeOld();
            }
            catch { }

            // The service subscribes before the scheduler starts, so no transition reaches the
            // state manager without also reaching history.
            _stateManager = new StateManager(_logger, global);
            _stateManager.StateChanged += OnStateChanged;

            // --- SpeechEngine / Adapter を StateChanged イベント前に必ず起動する。
            try
            {
                // Any exception while building SAPI or setting rate and volume switches to the
                // silent synthesizer. A failed voice selection alone is ignored and leaves the
                // default voice in place.
                _sapi = new SapiSpeechSynthesizer();
                if (!string.IsNullOrEmpty(global.Voice))
                {
                    try { _sapi.SelectVoice(global.Voice); } catch { }
                }
                _sapi.Rate = global.SpeechRate;
                _sapi.Volume = global.SpeechVolume;
                _synth = _sapi;
            }
            catch (Exception ex)
            {
                // A half-built synthesizer is disposed before the fallback replaces it.
                if (_sapi != null) { try { _sapi.Dispose(); } catch { } _sapi = null; }
                _logger.Warn(
                    "speech.engine.init.failure",
                    "speech",
                    context: new Dictionary<string, object> { ["fallback"] = "no-speech mode" },
                    ex: ex);
                _synth = new NullSpeechSynthesizer();
            }

            // The engine wraps whichever synthesizer survived, so the rest of the code needs no
            // check for the no-speech mode.
            _speechEngine = new SpeechEngine(_synth, _logger) { Muted = global.Muted };
            _adapter = new StateChangeToSpeechAdapter(_speechEngine, global, _logger);
            _adapter.Attach(_stateManager);

            // Used only for the start log: the configured voice, or else the first installed one.
            // It stays null if the voice list throws.
            string activeVoice = global.Voice;
            if (string.IsNullOrEmpty(activeVoice))
            {
                try { activeVoice = _synth.InstalledVoices().FirstOrDefault(); } catch { }
            }

            _logger.Info(
                "speech.engine.start",
                "speech",
                context: new Dictionary<string, object>
                {
                    ["voice"] = activeVoice,
                    ["rate"] = global.SpeechRate,
                    ["volume"] = global.SpeechVolume,
                    ["muted"] = global.Muted
                });

            _pingerFactory = new PingerFactory(_logger);
            _scheduler = new PingScheduler(_pingerFactory, _logger, _stateManager);
            // Polling begins only after state, history and speech are wired, so even the first
            // results are recorded and announced.
            _scheduler.Start(config);

            // The watcher is built last and gets the loaded config as its baseline; its reloads go
            // to OnConfigReloaded.
            _configWatcher = new ConfigWatcher(_configPath, reader, validator, _logger, config);
            _configWatcher.ConfigReloaded += OnConfigReloaded;

            // Set only after every component exists.
            _isRunning = true;

            _logger.Info(
                "monitor.start.done",
                "monitor",
                context: new Dictionary<string, object>
                {
                    ["targets_count"] = totalTargets,
                    ["enabled_count"] = enabledCount,
                    ["profiles_count"] = (config.Profiles ?? new List<ProfileConfig>()).Count,
                    ["active_profiles"] = (config.Profiles ?? new List<ProfileConfig>()).Count(p => p != null && p.Active)
                });

            return result;
        }

        /// <summary>
        /// 監視を停止する。
        /// </summary>
        public void Stop()
        {
            // A second call, or a call without a successful Start, does nothing.
            if (!_isRunning) return;
            _isRunning = false;

            // Uptime is truncated to whole seconds, so 59.9 seconds logs as 59.
            long uptimeSeconds = (long)(DateTimeOffset.Now - _startedAt).TotalSeconds;
            _logger.Info(
                "monitor.stop",
                "monitor",
                context: new Dictionary<string, object> { ["uptime_seconds"] = uptimeSeconds });

            // The watcher, scheduler and pingers that produce work stop before the speech parts
            // that consume their events. Each step has its own try so one failure cannot skip the
            // rest.
            try { _configWatcher?.Dispose(); } catch { }
            try { _scheduler?.Stop(); } catch { }
            try { _scheduler?.Dispose(); } catch { }
            try { _pingerFactory?.Dispose(); } catch { }
            try { _adapter?.Detach(_stateManager); } catch { }
            try { _speechEngine?.Dispose(); } catch { }
            try { _sapi?.Dispose(); } catch { }
            if (_stateManager != null)
            {
                _stateManager.StateChanged -= OnStateChanged;
            }

            // The config and path are kept, so CurrentConfig and the profile snapshots still
            // answer after Stop, while Muted reads false.
            _configWatcher = null;
            _scheduler = null;
            _adapter = null;
            _speechEngine = null;
            _sapi = null;
            _synth = null;
            _pingerFactory = null;
            _history = null;
            _stateManager = null;
        }

        public void Dispose()
        {
            // Disposing only stops, so a disposed service can still be started again.
            Stop();
        }

        /// <summary>設定を保存する（Save フロー用）。</summary>
        public ValidationResult SaveConfig(SpingConfig newConfig)
        {
            // The new config is validated and written to the current path. It is not applied to
            // the scheduler or CurrentConfig here, and write exceptions reach the caller.
            if (newConfig == null) throw new ArgumentNullException(nameof(newConfig));
            var validator = new ConfigValidator();
            var result = validator.Validate(newConfig);
            // A config with errors is never written; the caller gets the errors in the result.
            if (!result.IsValid) return result;

            var writer = new ConfigWriter();
            writer.Write(_configPath, newConfig);

            return result;
        }

        /// <summary>ログレベルを動的に変更する（指定 TTL は省略可）。</summary>
        public void SetLogLevel(LogLevel level, TimeSpan? ttl = null)
        {
            // A config reload calls LogLevelManager.Set again with the file's level.
            LogLevelManager.Set(level, ttl);
        }

        private void OnStateChanged(object sender, StateChangedEventArgs e)
        {
            try
            {
                // Looked up by both ids, since the same target id can exist under several
                // profiles.
                var state = _stateManager?.GetState(e.Target.Id, e.ProfileId);
                // ConsecutiveCount records the failure streak for a change to Down and the success
                // streak otherwise, or 0 without a state. A change to Down after 3 failed checks
                // stores 3.
                _history?.Append(new HistoryRecord
                {
                    Timestamp = DateTimeOffset.Now,
                    ProfileId = e.ProfileId,
                    TargetId = e.Target.Id,
                    TargetName = e.Target.Name ?? e.Target.Id,
                    FromState = e.From.ToString(),
                    ToState = e.To.ToString(),
                    Protocol = e.Target.EffectiveProtocol,
                    RttMs = state?.LastRttMs,
                    ConsecutiveCount = state != null
                        ? (e.To == StateValue.Down ? state.ConsecutiveFailure : state.ConsecutiveSuccess)
                        : 0
                });
            }
            catch (Exception ex)
            {
                // History errors are logged and swallowed, so a storage problem never stops the
                // event below.
                _logger.Warn(
                    "history.append.failure",
                    "history",
                    context: new Dictionary<string, object> { ["target_id"] = e.Target.Id },
                    ex: ex);
            }

            // Subscribers are notified whether or not the history write succeeded.
            StateChanged?.Invoke(this, e);
        }

        private void OnConfigReloaded(object sender, SpingConfig newCfg)
        {
            try
            {
                // The scheduler takes the new config before the field is swapped. If ApplyConfig
                // throws, CurrentConfig keeps the old config, yet subscribers still get the new
                // one below.
                _scheduler?.ApplyConfig(newCfg);
                _currentConfig = newCfg;

                var global = newCfg.Global;
                // Global settings are skipped when the config has no Global section, or when there
                // is no speech engine.
                if (global != null && _speechEngine != null)
                {
                    LogLevelManager.Set(global.LogLevel);

                    try
                    {
                        // An empty voice keeps the current voice rather than resetting it.
                        if (!string.IsNullOrEmpty(global.Voice))
                            _speechEngine.SelectVoice(global.Voice);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn(
                            "speech.voice.change.failure",
                            "speech",
                            context: new Dictionary<string, object> { ["voice"] = global.Voice },
                            ex: ex);
                    }
                    // Rate and volume are applied even when the voice change failed.
                    _speechEngine.Rate = global.SpeechRate;
                    _speechEngine.Volume = global.SpeechVolume;

                    // 既存ファイルシンクのロテーション設定を更新する。
                    _fileLogSink.UpdateRotationOptions(LogRotationOptions.FromConfig(global.Logging));
                }
            }
            catch (Exception ex)
            {
                _logger.Error("config.reload.apply.failure", "config", ex: ex);
            }

            // Raised after every reload, whether or not applying it succeeded.
            ConfigReloaded?.Invoke(this, newCfg);
        }
    }
}
