/*
 * Holds the outcome of comparing two settings versions: added targets in full, removed targets by
 * id only, and modified targets with their old and new objects and the names of the fields that
 * changed. Global changes are kept as a dictionary keyed by field. HasGlobalChanges is computed
 * once in the constructor from that dictionary, so a null or empty dictionary gives false.
 */
using System.Collections.Generic;
using SPING.Core.Logging;

namespace SPING.Core.Config
{
    public sealed class TargetChange
    {
        public string TargetId { get; }
        public TargetConfig OldValue { get; }
        public TargetConfig NewValue { get; }
        public IReadOnlyList<string> ChangedFields { get; }

        public TargetChange(string targetId, TargetConfig oldValue, TargetConfig newValue, IReadOnlyList<string> changedFields)
        {
            TargetId = targetId;
            OldValue = oldValue;
            NewValue = newValue;
            ChangedFields = changedFields;
        }
    }

    public sealed class ConfigDiff
    {
        public IReadOnlyList<TargetConfig> Added { get; }
        public IReadOnlyList<string> Removed { get; }
        public IReadOnlyList<TargetChange> Modified { get; }

        public bool HasGlobalChanges { get; }

        // Per-field record of which global fields changed.
        public IReadOnlyDictionary<string, string> ChangedGlobalFields { get; }

        public ConfigDiff(
            IReadOnlyList<TargetConfig> added,
            IReadOnlyList<string> removed,
            IReadOnlyList<TargetChange> modified,
            IReadOnlyDictionary<string, string> changedGlobalFields)
        {
            Added = added;
            Removed = removed;
            Modified = modified;
            ChangedGlobalFields = changedGlobalFields;
            HasGlobalChanges = changedGlobalFields != null && changedGlobalFields.Count > 0;
        }
    }
}
