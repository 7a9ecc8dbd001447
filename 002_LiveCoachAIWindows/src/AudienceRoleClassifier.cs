/*
 * Assigns an audience card a primary role, a secondary role, a confidence text and an
 * interaction-state text from its recent behaviour. Direct comments from the last ten minutes are
 * joined, normalized and keyword-matched, then combined with the card's counters into per-role
 * scores, and the top scores pick the roles.
 */
namespace LiveCoachAI.Windows;

internal sealed class AudienceRoleClassifier
{
    public void Classify(AudienceRelationshipCard card, long now)
    {
        // A boundary or continuation preference overrides all scoring, and this return leaves
        // InteractionState unchanged.
        if (card.BoundaryActive || card.ContentContinuationPreferred)
        {
            card.PrimaryRole = AudienceRoleKind.BoundarySensitive;
            card.SecondaryRole = AudienceRoleKind.Pending;
            card.RoleConfidence = "高：观众给出了明确边界原话";
            return;
        }
        // Keeps observations aged 0 to 600000 ms; a timestamp later than now gives a negative age
        // and is dropped.
        var recent = card.Observations.Where(item =>
        {
            var age = now - item.TimestampMs;
            return age >= 0 && age <= 600000L;
        }).ToArray();
        var normalized = AudienceRelationshipCard.Normalize(string.Join("|", recent.Where(item => item.Type == "direct_comment").Select(item => item.Text)));
        var scores = new Dictionary<AudienceRoleKind, int>
        {
            [AudienceRoleKind.ContentSeed] = card.DirectEffectiveCommentCount * 2 + (AudienceRelationshipCard.ContainsAny(normalized, "为什么", "怎么", "觉得", "经历", "故事", "我认为", "我遇到", "比如") ? 4 : 0),
            [AudienceRoleKind.EmotionalConnector] = AudienceRelationshipCard.ContainsAny(normalized, "加油", "支持你", "心疼", "辛苦", "喜欢你", "我懂", "别难过", "陪你") ? 7 : 0,
            [AudienceRoleKind.AtmosphereConnector] = card.PeerReplyCount * 3,
            [AudienceRoleKind.StableCompanion] = (now - card.FirstSeenMs >= 600000L ? 4 : 0) + (card.HasReturnedThisSession ? 4 : 0),
            [AudienceRoleKind.Supporter] = card.SessionGiftCount > 0 ? 6 : 0,
            [AudienceRoleKind.CoreCoCreator] = card.DirectEffectiveCommentCount >= 4 && card.PeerReplyCount >= 1 ? 8 : 0
        };
        // Equal scores fall back to enum order: four direct comments plus one peer reply give
        // ContentSeed 8 and CoreCoCreator 8, so the lower enum value wins.
        var ranked = scores.OrderByDescending(item => item.Value).ThenBy(item => item.Key).ToArray();
        if (ranked.Length == 0 || ranked[0].Value <= 0)
        {
            card.PrimaryRole = AudienceRoleKind.Pending;
            card.SecondaryRole = AudienceRoleKind.Pending;
            card.RoleConfidence = "低：有效证据不足，保持待观察";
            return;
        }
        card.PrimaryRole = ranked[0].Key;
        // Only a runner-up scoring at least 4 counts; otherwise FirstOrDefault yields a default
        // pair whose Key is the enum's default value.
        card.SecondaryRole = ranked.Skip(1).FirstOrDefault(item => item.Value >= 4).Key;
        if (card.SecondaryRole == AudienceRoleKind.Pending && ranked[0].Key != AudienceRoleKind.Pending)
        {
            card.SecondaryRole = AudienceRoleKind.Pending;
        }
        // A returning viewer first seen ten minutes ago scores 4 + 4 = 8 and gets the stronger
        // text.
        card.RoleConfidence = ranked[0].Value >= 8 ? "中高：多条本场行为证据一致" : "中等：仅用于选择本轮动作，不作为固定人格标签";
        card.InteractionState = card.RelationshipLevel switch
        {
            AudienceRelationshipLevel.R0 => "待观察",
            AudienceRelationshipLevel.R1 => "第一次有效表达",
            AudienceRelationshipLevel.R2 => "连续有效互动",
            AudienceRelationshipLevel.R3 => "出现初步偏爱或归属证据",
            AudienceRelationshipLevel.R4 => "正在发挥稳定功能价值",
            AudienceRelationshipLevel.R5 => "主播确认的核心关系",
            _ => "待观察"
        };
    }
}
