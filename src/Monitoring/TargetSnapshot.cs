/*
 * Pairs one target's settings with its current state and its owning profile for display. State is
 * null when nothing has been recorded yet, and a null profile id or name becomes an empty string.
 * The two-argument form gives a snapshot with no profile.
 */
using SPING.Core.Config;
using SPING.Core.State;

namespace SPING.Core.Monitoring
{
    /// <summary>
    /// UI 用の監視対象 1 件のスナップショット（設定 + 現在状態）。
    /// プロファイル情報 (<see cref="ProfileId"/>, <see cref="ProfileName"/>) を保持する。
    /// </summary>
    public sealed class TargetSnapshot
    {
        public TargetConfig Target { get; }
        public TargetState State { get; }
        public string ProfileId { get; }
        public string ProfileName { get; }

        public TargetSnapshot(TargetConfig target, TargetState state)
            : this(target, state, string.Empty, string.Empty)
        {
        }

        public TargetSnapshot(TargetConfig target, TargetState state, string profileId, string profileName)
        {
            Target = target;
            State = state;
            ProfileId = profileId ?? string.Empty;
            ProfileName = profileName ?? string.Empty;
        }
    }
}
