/*
 * Immutable record holding one room-environment reading: diagnosis, focus and strategy text,
 * confidence, audience deltas, commenter statistics, optional stage fields, and a modifier mode
 * defaulting to "ignore". ToPromptText exposes only the secondary goal, while ToLogText flattens
 * the main fields into one key=value line.
 */
using System.Collections.Generic;

namespace LiveCoachAI.Windows
{
    /// <summary>
    /// 环境理解。
    /// </summary>
    internal sealed record RoomEnvironmentInsight(
        string FocusCode,
        string Diagnosis,
        string StrengthenDirection,
        string TalkStrategy,
        string PromptHint,
        IReadOnlyList<string> AvoidAngles,
        int Confidence,
        int ViewerDelta,
        int CommentDelta,
        int LikeDelta,
        int GiftDelta,
        int DistinctCommenters,
        double RepeatRatio,
        string StageCode = "",
        string StagePainCode = "",
        string StagePrimaryIntent = "",
        string StageObjective = "",
        string ModifierMode = "ignore",
        string SecondaryGoal = "",
        int Relevance = 0,
        int Severity = 0,
        string EvidenceSummary = "")
    {
        /// <summary>
        /// Constant false, whatever values the record holds.
        /// </summary>
        public bool AvoidGiftThanks => false;

        /// <summary>
        /// Blank goals collapse to "", so null or "  " both yield an empty string.
        /// </summary>
        public string ToPromptText() => !string.IsNullOrWhiteSpace(SecondaryGoal) ? SecondaryGoal : "";

        public string ToLogText()
        {
            // Only the free-text fields Diagnosis and SecondaryGoal go through
            // LiveSyncTestLog.Clean; numeric fields are written unchanged.
            return $"mode={ModifierMode} focus={FocusCode} confidence={Confidence} relevance={Relevance} severity={Severity} " +
                   $"diagnosis={LiveSyncTestLog.Clean(Diagnosis)} secondary={LiveSyncTestLog.Clean(SecondaryGoal)} " +
                   $"viewerDelta={ViewerDelta} commentDelta={CommentDelta} likeDelta={LikeDelta} giftDelta={GiftDelta}";
        }
    }
}
