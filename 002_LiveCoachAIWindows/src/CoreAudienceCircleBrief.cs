/*
 * Turns a snapshot of a live room's core audience circle into dictionary payloads for an AI
 * prompt. The brief record holds room-level strategy strings and one member record per viewer. Its
 * two public methods trim the shared evidence list, choose a compact or full member view, and pass
 * both to a single builder. That builder puts everything under Chinese-labelled keys and drops
 * null top-level values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace LiveCoachAI.Windows
{
    internal sealed record CoreAudienceCircleBrief(
        string GroupState,
        string ActionMode,
        string RelationshipGoal,
        string ResponseShape,
        string AddressStrategy,
        string ActionSlogan,
        string ImmediateBenefitKeywords,
        string CommercialValueKeywords,
        string DeliveryKeywords,
        string BackendFollowUpStrategy,
        string ProhibitedPatterns,
        string StopCondition,
        string ConfidenceBoundary,
        IReadOnlyList<CoreAudienceMemberBrief> Members)
    {
        /// <summary>
        /// Main-prompt variant: keeps only the last 10 evidence lines, and compact mode also keeps
        /// only the last 3 of each member's evidence lines; shorter lists pass through whole.
        /// </summary>
        public object ToMainPromptPayload(
            IReadOnlyList<string> evidence,
            string anchorSemantic) =>
            BuildPayload(
                evidence.TakeLast(10).ToArray(),
                anchorSemantic,
                compact: true);

        /// <summary>
        /// Full variant: keeps the last 12 evidence lines and every member's complete evidence
        /// list.
        /// </summary>
        public object ToPromptPayload(
            IReadOnlyList<string> evidence,
            string anchorSemantic) =>
            BuildPayload(
                evidence.TakeLast(12).ToArray(),
                anchorSemantic,
                compact: false);

        private object BuildPayload(
            IReadOnlyList<string> evidence,
            string anchorSemantic,
            bool compact)
        {
            // Each member becomes its own dictionary, and ToArray builds the array once, when the
            // payload is created.
            var memberPayloads = Members.Select(member => new Dictionary<string, object?>
            {
                ["姓名（只作证据，不要求点名）"] = member.Name,
                ["等级（仅供后台分析，不得口播）"] = member.LevelNumber > 0
                    ? member.LevelNumber
                    : null,
                ["本场贡献热度（仅供后台分析，不得口播）"] = member
                    .SessionContributionHeat,
                ["连续直接发言数"] = member.DirectCommentCount,
                ["回复其他观众数"] = member.PeerReplyCount,
                ["本地观察角色"] = member.ObservedRole,
                ["关系状态假设（不得当事实念出）"] = member
                    .RelationshipHypothesis,
                ["最近证据"] = compact
                    ? member.RecentEvidence.TakeLast(3).ToArray()
                    : member.RecentEvidence
            }).ToArray();

            var payload = new Dictionary<string, object?>
            {
                ["房间关系状态"] = GroupState,
                ["当前阶段"] =
                    "从刺激发言转向准确理解、身份价值、共同记忆和内容共创",
                ["核心成员观察"] = memberPayloads,
                ["多成员真实互动证据"] = evidence,
                ["主播近期高置信度原话"] = string.IsNullOrWhiteSpace(
                    anchorSemantic)
                    ? null
                    : anchorSemantic,
                ["本轮唯一关系目标"] = RelationshipGoal,
                ["本轮动作模式"] = ActionMode,
                ["主提醒表达形态"] = ResponseShape,
                ["称呼策略"] = AddressStrategy,
                ["强制禁用"] = ProhibitedPatterns,
                ["商业价值链"] = CommercialValueKeywords,
                ["后台后续策略"] = BackendFollowUpStrategy,
                ["停止条件"] = StopCondition,
                ["判断边界"] = ConfidenceBoundary,
                ["期望观众感受"] =
                    "被准确理解、参与有价值、在房间有位置，但不被当成活跃工具或消费对象"
            };

            // Drops every top-level entry whose value is null, such as a blank anchor phrase or a
            // null strategy string; nested member dictionaries are left as built.
            return payload
                .Where(item => item.Value is not null)
                .ToDictionary(item => item.Key, item => item.Value!);
        }
    }

    /// <summary>
    /// Per-viewer facts read by the builder; in compact mode RecentEvidence is cut to its last
    /// three items.
    /// </summary>
    internal sealed record CoreAudienceMemberBrief(
        string Name,
        string RawLevel,
        int LevelNumber,
        int SessionContributionHeat,
        int DirectCommentCount,
        int PeerReplyCount,
        string ObservedRole,
        string RelationshipHypothesis,
        IReadOnlyList<string> RecentEvidence,
        long LastActiveTimestampMs);
}
