/*
 * Holds one profile, whether it was active when captured, and its target snapshots. All three are
 * stored as given, so the list is not copied.
 */
using System.Collections.Generic;
using SPING.Core.Config;

namespace SPING.Core.Monitoring
{
    /// <summary>
    /// UI 用のプロファイルスナップショット。プロファイル 1 件と所属する監視対象スナップショット一覧を保持する。
    /// </summary>
    public sealed class ProfileSnapshot
    {
        public ProfileConfig Profile { get; }
        public bool IsActive { get; }
        public IReadOnlyList<TargetSnapshot> Targets { get; }

        public ProfileSnapshot(ProfileConfig profile, bool isActive, IReadOnlyList<TargetSnapshot> targets)
        {
            Profile = profile;
            IsActive = isActive;
            Targets = targets;
        }
    }
}
