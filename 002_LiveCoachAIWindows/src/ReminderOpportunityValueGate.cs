namespace LiveCoachAI.Windows;

/// <summary>
/// Second opinion after the scene gate: does another reminder add value now? Failures, boundaries,
/// departures and gifts always do; every other event starts at 80 (the scene gate already found
/// it worth a reminder) and needs 60 after penalties for repeating a recent reminder type (40), an
/// unexecuted recent reminder (15) and a host who is speaking right now (10).
/// </summary>
internal sealed class ReminderOpportunityValueGate
{
    private const int Threshold = 60;
    private const long RepeatWindowMs = 120_000;
    private readonly Dictionary<string, (string Key, long AtMs)> lastIntervention = new(StringComparer.Ordinal);

    public ReminderOpportunityAssessment Evaluate(HighValueSceneGateDecision decision, SignalFrame frame, ContentFlowSnapshot? content, RealtimeSceneSnapshot? scene, AnchorSemanticSnapshot? semantic, IReadOnlyList<RecentReminderReference> recentReminders)
    {
        var type = decision.TriggerType;
        if (!decision.ShouldTrigger)
        {
            return ReminderOpportunityAssessment.Silent(type, "scene_gate_not_triggered", 0, Threshold);
        }
        var now = frame.TimestampMs;
        var urgent = type is "audio_failure" or "visual_failure" or "viewer_attention_boundary" or "core_fan_departure"
            || type.Contains("gift", StringComparison.Ordinal) || type.Contains("support", StringComparison.Ordinal);
        var score = 80;
        var reasons = new List<string>();
        // A repeat is the same kind of reminder for a different event: the published history, or
        // this gate's own earlier yes that has not reached the history yet.
        var repeated = recentReminders.Any(item => item.EventType == type && now - item.TimestampMs is >= 0 and <= RepeatWindowMs)
            || lastIntervention.TryGetValue(type, out var last) && last.Key != decision.CooldownKey && now - last.AtMs is >= 0 and <= RepeatWindowMs;
        if (repeated)
        {
            score -= 40;
            reasons.Add("repeat_of_recent_reminder");
        }
        if (recentReminders.Any(item => item.ExecutionState.StartsWith("未观察到执行", StringComparison.Ordinal)))
        {
            score -= 15;
            reasons.Add("recent_reminder_not_executed");
        }
        if (semantic?.IsAnchorRecentlySpeaking == true)
        {
            score -= 10;
            reasons.Add("anchor_speaking");
        }
        if (!urgent && score < Threshold)
        {
            return ReminderOpportunityAssessment.Silent(type, string.Join("+", reasons.DefaultIfEmpty("low_incremental_value")), score, Threshold);
        }
        lastIntervention[type] = (decision.CooldownKey, now);
        var strategy = StrategyFor(decision, content);
        var facts = new[] { decision.TargetText }.Concat(decision.ContextComments?.TakeLast(3) ?? [])
            .Where(item => !string.IsNullOrWhiteSpace(item)).Distinct().ToArray();
        return new ReminderOpportunityAssessment(true, type, score, urgent ? 0 : Threshold, urgent ? "urgent_event" : "incremental_value",
            strategy.OpportunityKind, facts, [$"在线{frame.ViewerCount}人", scene?.Label ?? RealtimeSceneSnapshot.Empty.Label, $"门控分{decision.Score}"],
            ["观众等级和消费档位", "没有证据的关系判断", "没有发生的礼物或事件"], strategy.Insight, strategy.Goal, strategy.ActionPlan,
            strategy.SuccessSignal, strategy.NoResponsePlan, strategy.DisplayCue, strategy.ShouldGenerateOptionalLine);
    }

    public void Reset() => lastIntervention.Clear();

    private static ReminderOpportunityStrategy StrategyFor(HighValueSceneGateDecision decision, ContentFlowSnapshot? content)
    {
        var said = string.IsNullOrWhiteSpace(decision.TargetText) ? "" : $"「{decision.TargetText}」";
        return decision.TriggerType switch
        {
            "audio_failure" or "visual_failure" => new("technical_fix", "观众在反馈直播故障" + said, "先把声音或画面修好",
                "先检查设备，再告诉观众正在处理", "观众说恢复了", "换一台设备或重开推流", "先修故障", false),
            "viewer_attention_boundary" => new("respect_boundary", "观众不想被点名或感谢" + said, "尊重边界，回到内容",
                "不点名，直接接着刚才的内容讲", "对方继续安静地看", "保持内容节奏，不再提对方", "接着讲", false),
            "core_fan_departure" => new("warm_farewell", "常来的观众要离开" + said, "让对方带着被记得的感觉离开",
                "一句温暖道别，约下次", "对方回一句再见", "不挽留，继续内容", "轻声道别", true),
            "solo_content_void" or "link_mic_round_gap" => new("content_rhythm", content?.Reason ?? "内容停住了", "接上内容节奏",
                "抛一个具体的小话题或接对方刚说的话", "有人接话或主播重新说起来", "换一个更轻的话题", "接上话题", true),
            var type when type.Contains("gift", StringComparison.Ordinal) || type.Contains("support", StringComparison.Ordinal)
                => new("support_acknowledgement", "观众刚给了支持" + said, "让支持者感到心意被接住",
                    "简短真诚地接住，再回到内容", "对方继续留言或停留", "不追着感谢，回到内容", "接住支持", true),
            _ => new("audience_conversation", "观众主动表达" + said, "认真接住这次表达",
                "用观众原话回应一句，再留一个能接的话口", "对方或其他观众接话", "不追问，回到当前内容", "接住这句", true),
        };
    }
}
