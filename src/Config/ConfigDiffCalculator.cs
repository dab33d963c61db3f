/*
 * Compares two configuration snapshots and returns a ConfigDiff listing added, removed and
 * modified enabled targets plus changed global settings. Compute turns null inputs into empty
 * lists and indexes the enabled targets by Id. It derives the added and removed sets from which
 * keys each side holds. For Ids present on both sides it asks DiffTargetFields for the names of
 * changed user fields, and DiffGlobalFields then builds old→new strings for global settings. The
 * class keeps no state, so every call stands alone and no call order matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SPING.Core.Config
{
    /// <summary>
    /// Pure computation of the difference between two
    /// SPING configuration snapshots.
    ///
    /// This is a stateless helper (static, no fields) that
    /// produces a <see cref="ConfigDiff"/>. Designed to be invoked
    /// before every hot-reload to let UIHost surface the change set
    /// to the user ("前回比 3 件") and let
    /// <c>SPING.exe</c> decide which targets need a graceful restart
    /// vs. a state-preserving metadata swap.
    ///
    /// Comparison semantics:
    ///
    /// - Identity is <see cref="TargetConfig.Id"/> only. Two targets
    ///   with the same Id but completely different host/url are still
    ///   considered the same target (the user is changing behavior of
    ///   one logical target). The caller (SPING.exe) decides whether
    ///   to recycle the underlying monitor thread based on the diff.
    /// - Only <b>Enabled</b> targets participate in the diff. Toggling
    ///   <c>enabled</c> from false → true maps to <see cref="ConfigDiff.Added"/>;
    ///   toggling true → false maps to <see cref="ConfigDiff.Removed"/>.
    ///   Sorting/order changes alone produce an empty Modified set.
    /// - Per-field change detection enumerates the 12 user-tunable
    ///   target fields. Settings (speech rate / volume / voice / mute)
    ///   live on GlobalConfig and produce keys like "speech_rate" in
    ///   <see cref="ConfigDiff.ChangedGlobalFields"/>.
    /// - The 5 SPING-managed fields (<c>LastState</c> /
    ///   <c>ConsecutiveSuccesses</c> / <c>ConsecutiveFailures</c> /
    ///   <c>LastTransitionAt</c> / <c>LastDisplayedIcon</c>) are
    ///   <b>never</b> compared or emitted. Their values legitimately
    ///   drift across multiple save calls (ULID regeneration,
    ///   transition timestamps, etc.) — surfacing them as "the user
    ///   modified this row" would be a lie.
    ///
    /// This class is intentionally side-effect free: no IDispatcher,
    /// no ILogger, no I/O. Tests can call <see cref="Compute"/> in
    /// isolation.
    /// </summary>
    public static class ConfigDiffCalculator
    {
        /// <summary>
        /// Compute the diff between <paramref name="oldCfg"/> and
        /// <paramref name="newCfg"/>. <paramref name="oldCfg"/> may be
        /// null (treated as "bootstrap from empty") in which case all
        /// new enabled targets are reported as <see cref="ConfigDiff.Added"/>.
        /// </summary>
        public static ConfigDiff Compute(SpingConfig oldCfg, SpingConfig newCfg)
        {
            // Only the new snapshot is required; a null old snapshot becomes an empty list below,
            // so every enabled new target counts as added.
            if (newCfg == null) throw new ArgumentNullException("newCfg");

            // A null old config and a null Targets list both become an empty list, so the LINQ
            // steps below need no null checks.
            IList<TargetConfig> oldTargets = (oldCfg != null && oldCfg.Targets != null)
                ? oldCfg.Targets
                : new List<TargetConfig>();
            IList<TargetConfig> newTargets = (newCfg.Targets != null)
                ? newCfg.Targets
                : new List<TargetConfig>();

            // Null entries, entries with an empty Id and disabled targets are dropped before
            // keying, so flipping the enabled flag shows up as an add or a remove. Ids compare
            // ordinally, so "A1" and "a1" are different targets. Two enabled entries sharing an Id
            // make ToDictionary throw ArgumentException, and Compute then fails for that input.
            Dictionary<string, TargetConfig> oldEnabled =
                oldTargets.Where(t => t != null && !string.IsNullOrEmpty(t.Id) && t.Enabled)
                          .ToDictionary(t => t.Id, t => t, StringComparer.Ordinal);
            Dictionary<string, TargetConfig> newEnabled =
                newTargets.Where(t => t != null && !string.IsNullOrEmpty(t.Id) && t.Enabled)
                          .ToDictionary(t => t.Id, t => t, StringComparer.Ordinal);

            // Added carries the new TargetConfig objects, while Removed below carries only the Id
            // strings.
            List<TargetConfig> added = newEnabled
                .Where(kv => !oldEnabled.ContainsKey(kv.Key))
                .Select(kv => kv.Value)
                .ToList();

            // Example: old enabled {a, b} and new enabled {b, c} give Added [c] and Removed [a],
            // and b goes on to the field comparison.
            List<string> removed = oldEnabled
                .Where(kv => !newEnabled.ContainsKey(kv.Key))
                .Select(kv => kv.Key)
                .ToList();

            List<TargetChange> modified = new List<TargetChange>();
            // Only Ids enabled in both snapshots reach this loop. A target whose fields all match
            // yields no TargetChange, so reordering the list alone produces nothing.
            foreach (KeyValuePair<string, TargetConfig> kv in newEnabled)
            {
                TargetConfig oldT;
                if (!oldEnabled.TryGetValue(kv.Key, out oldT)) continue;
                IReadOnlyList<string> changed = DiffTargetFields(oldT, kv.Value);
                if (changed.Count > 0)
                {
                    // Both the old and the new object are kept with the changed field names, so a
                    // consumer can act on the actual values rather than only the names.
                    modified.Add(new TargetChange(kv.Key, oldT, kv.Value, changed));
                }
            }

            // Global settings are compared even when oldCfg is null; DiffGlobalFields then swaps
            // the null for a default GlobalConfig.
            IReadOnlyDictionary<string, string> global = DiffGlobalFields(oldCfg != null ? oldCfg.Global : null, newCfg.Global);

            return new ConfigDiff(added, removed, modified, global);
        }

        /// <summary>
        /// Compares the 12 user-tunable fields. SPING-managed fields
        /// are intentionally NOT enumerated here.
        /// </summary>
        private static IReadOnlyList<string> DiffTargetFields(TargetConfig oldT, TargetConfig newT)
        {
            // Names are appended in a fixed order with snake_case keys, so the same edit always
            // gives the same list. For example, changing only port and timeout_ms gives ["port",
            // "timeout_ms"].
            List<string> diff = new List<string>();
            // String fields go through the ordinal Equal helper, where null and an empty string
            // count as different; numeric fields below use != directly.
            if (!Equal(oldT.Name, newT.Name)) diff.Add("name");
            if (!Equal(oldT.Host, newT.Host)) diff.Add("host");
            if (!Equal(oldT.Protocol, newT.Protocol)) diff.Add("protocol");
            if (oldT.Port != newT.Port) diff.Add("port");
            if (!Equal(oldT.Url, newT.Url)) diff.Add("url");
            if (!Equal(oldT.ExpectedStatus, newT.ExpectedStatus)) diff.Add("expected_status");
            if (oldT.IntervalMs != newT.IntervalMs) diff.Add("interval_ms");
            if (oldT.TimeoutMs != newT.TimeoutMs) diff.Add("timeout_ms");
            if (oldT.SuccessThreshold != newT.SuccessThreshold) diff.Add("success_threshold");
            if (oldT.FailureThreshold != newT.FailureThreshold) diff.Add("failure_threshold");
            if (!Equal(oldT.TemplateDown, newT.TemplateDown)) diff.Add("template_down");
            if (!Equal(oldT.TemplateUp, newT.TemplateUp)) diff.Add("template_up");
            return diff;
        }

        private static IReadOnlyDictionary<string, string> DiffGlobalFields(GlobalConfig oldG, GlobalConfig newG)
        {
            // Each value is an old→new string; for example, default_interval_ms going from 500 to
            // 1000 stores "500→1000".
            Dictionary<string, string> diff = new Dictionary<string, string>(StringComparer.Ordinal);
            // A missing new Global section yields no global changes at all, even when the old
            // section had values.
            if (newG == null) return diff;
            // A missing old Global is compared against a fresh GlobalConfig, so only settings that
            // differ from its default values are reported.
            if (oldG == null) oldG = new GlobalConfig();

            AddIf(diff, "default_interval_ms", oldG.DefaultIntervalMs != newG.DefaultIntervalMs, Fmt(oldG.DefaultIntervalMs, newG.DefaultIntervalMs));
            AddIf(diff, "default_timeout_ms", oldG.DefaultTimeoutMs != newG.DefaultTimeoutMs, Fmt(oldG.DefaultTimeoutMs, newG.DefaultTimeoutMs));
            AddIf(diff, "default_success_threshold", oldG.DefaultSuccessThreshold != newG.DefaultSuccessThreshold, Fmt(oldG.DefaultSuccessThreshold, newG.DefaultSuccessThreshold));
            AddIf(diff, "default_failure_threshold", oldG.DefaultFailureThreshold != newG.DefaultFailureThreshold, Fmt(oldG.DefaultFailureThreshold, newG.DefaultFailureThreshold));
            AddIf(diff, "speak_initial_state", oldG.SpeakInitialState != newG.SpeakInitialState, Fmt(oldG.SpeakInitialState, newG.SpeakInitialState));
            // Null voices are printed as (null), so a cleared voice reads as name→(null) rather
            // than ending in nothing.
            AddIf(diff, "voice", !Equal(oldG.Voice, newG.Voice), Fmt(oldG.Voice ?? "(null)", newG.Voice ?? "(null)"));
            AddIf(diff, "speech_rate", oldG.SpeechRate != newG.SpeechRate, Fmt(oldG.SpeechRate, newG.SpeechRate));
            AddIf(diff, "speech_volume", oldG.SpeechVolume != newG.SpeechVolume, Fmt(oldG.SpeechVolume, newG.SpeechVolume));
            AddIf(diff, "muted", oldG.Muted != newG.Muted, Fmt(oldG.Muted, newG.Muted));
            AddIf(diff, "log_level", oldG.LogLevel != newG.LogLevel, Fmt(oldG.LogLevel, newG.LogLevel));

            return diff;
        }

        private static bool Equal(string a, string b)
        {
            // Two nulls are equal, null differs from an empty string, and a change in letter case
            // counts as a change.
            return string.Equals(a, b, StringComparison.Ordinal);
        }

        private static void AddIf(Dictionary<string, string> d, string key, bool changed, string value)
        {
            // Unchanged settings add no key, so an empty dictionary means no global setting
            // changed.
            if (changed) d[key] = value;
        }

        private static string Fmt(object oldV, object newV)
        {
            // Each value is rendered through its ToString, so booleans give for example
            // "False→True". A null argument renders as empty, which is why voice nulls are
            // replaced before this call.
            return string.Format("{0}→{1}", oldV, newV);
        }
    }
}
