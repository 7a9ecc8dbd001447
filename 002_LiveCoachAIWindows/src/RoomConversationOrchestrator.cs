/*
 * Rates the room's conversational load on each frame and returns a conversation mode with a reason
 * text. The previous call's PK or link-mic state is remembered, so Assess must be called in time
 * order, and Reset clears it. Checks run in priority order: active PK or link-mic, the settle
 * window after one ends, then the high and medium thresholds on viewers or 30-second comment
 * count, else low.
 */
namespace LiveCoachAI.Windows;

internal sealed class RoomConversationOrchestrator
{
    private readonly AudienceRelationshipOptions options;
    /// <summary>
    /// PK or link-mic state from the previous Assess call, used to spot when one ends.
    /// </summary>
    private bool wasPkOrLinkMic;
    /// <summary>
    /// End time of the last PK or link-mic; 0 means none since construction or Reset.
    /// </summary>
    private long pkEndedAtMs;

    public RoomConversationOrchestrator(AudienceRelationshipOptions options)
    {
        this.options = options;
    }

    public void Reset()
    {
        wasPkOrLinkMic = false;
        pkEndedAtMs = 0;
    }

    public RoomConversationPlan Assess(SignalFrame frame, IReadOnlyCollection<AudienceRelationshipCard> cards, RealtimeSceneSnapshot? scene, long now)
    {
        var pkActive = scene?.IsPkActive == true;
        var linkActive = scene?.IsLinkMicActive == true;
        var special = pkActive || linkActive;
        // Only the special-to-normal transition stamps the time, so later normal frames keep it.
        if (wasPkOrLinkMic && !special)
        {
            pkEndedAtMs = now;
        }
        wasPkOrLinkMic = special;
        // Direct comments and peer replies from all cards within 30000 ms; future timestamps are
        // excluded.
        var effective = cards.Sum(card => card.Observations.Count(item => item.Type is "direct_comment" or "peer_reply" && now - item.TimestampMs is >= 0 and <= 30000L));
        if (special)
        {
            return new RoomConversationPlan(
                RoomConversationLoad.SpecialHigh,
                AudienceConversationMode.HighLoadOnly,
                effective,
                pkActive,
                linkActive,
                pkEndedAtMs,
                pkActive
                    ? "PK视觉硬证据成立，只处理允许的高优先事件"
                    : "连麦进行中，普通关系任务等待主播回合");
        }
        // With PkResultSettleMs 5000 and an end at 100000, frames up to 104999 stay
        // high-load-only.
        if (pkEndedAtMs > 0 && now - pkEndedAtMs < options.PkResultSettleMs)
        {
            return new RoomConversationPlan(
                RoomConversationLoad.SpecialHigh,
                AudienceConversationMode.HighLoadOnly,
                effective,
                false,
                false,
                pkEndedAtMs,
                "PK/连麦刚结束，先留出结果和主播情绪处理时间");
        }
        // Checked before the low thresholds, so a room exceeding both is High.
        if (frame.ViewerCount > options.MediumViewerMax || effective > options.MediumEffectiveComments30sMax)
        {
            return new RoomConversationPlan(
                RoomConversationLoad.High,
                AudienceConversationMode.RoomTopic,
                effective,
                false,
                false,
                pkEndedAtMs,
                "人数或30秒有效弹幕密度进入高负荷，默认转成全场内容");
        }
        if (frame.ViewerCount > options.LowViewerMax || effective > options.LowEffectiveComments30sMax)
        {
            return new RoomConversationPlan(
                RoomConversationLoad.Medium,
                AudienceConversationMode.PersonalToRoom,
                effective,
                false,
                false,
                pkEndedAtMs,
                "人数或30秒有效弹幕密度进入中负荷，默认个人起头、全场落地");
        }
        return new RoomConversationPlan(
            RoomConversationLoad.Low,
            AudienceConversationMode.OneToOne,
            effective,
            false,
            false,
            pkEndedAtMs,
            "低负荷房间，可准确接住一位观众，但同一人最多连续两轮");
    }
}
