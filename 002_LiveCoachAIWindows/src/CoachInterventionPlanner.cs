using static LiveCoachAI.Windows.AudienceRelationshipCard;

namespace LiveCoachAI.Windows;

/// <summary>
/// Reads the host's state from the last 30 s of evidence. Energy, emotion, tension and recovery
/// count as high-confidence only with three or more host segments and a measured volume.
/// </summary>
internal sealed class AnchorStateTracker
{
    private static readonly string[] LowWords = ["累", "难过", "烦", "唉", "困", "不想", "算了"];
    private static readonly string[] BrightWords = ["哈哈", "开心", "好玩", "谢谢", "太好了", "喜欢"];

    public AnchorStateSnapshot Evaluate(CoachEvidenceSnapshot evidence, ContentFlowSnapshot? content, AnchorSemanticSnapshot? semantic, RealtimeSceneSnapshot? scene)
    {
        var text = evidence.RecentAnchorText30s ?? "";
        var load = scene?.IsPkActive == true || scene?.IsLinkMicActive == true || evidence.FreshComments30s >= 8 || evidence.OtherVoiceSegments30s >= 3
            ? "高"
            : evidence.FreshComments30s >= 3 ? "中" : "低";
        var willingness = evidence.AnchorChars30s >= 60 ? "高" : evidence.AnchorChars30s >= 15 ? "中" : "低";
        var energy = evidence.AverageAnchorRms30s switch { null => "未知", >= 0.08 => "高", >= 0.03 => "中", _ => "低" };
        var emotion = ContainsAny(text, LowWords) ? "低落" : ContainsAny(text, BrightWords) ? "积极" : "平稳";
        var tension = scene?.IsPkActive == true ? "偏高" : load == "高" ? "中" : "正常";
        var recovery = emotion == "低落" || energy == "低" ? "休息和被理解" : load == "高" ? "节奏支持" : "保持当前节奏";
        var confidence = Math.Round(Math.Min(1, evidence.AnchorSegments30s / 4.0) * (evidence.AverageAnchorRms30s is null ? 0.6 : 0.9), 2);
        var lines = new List<string> { $"30秒内主播{evidence.AnchorSegments30s}段{evidence.AnchorChars30s}字", $"30秒内弹幕{evidence.FreshComments30s}条" };
        if (semantic is { HasAnchorSpeech: true })
        {
            lines.Add("主播最近原话：" + semantic.LatestAnchorText);
        }
        if (content is not null)
        {
            lines.Add("内容节奏：" + content.Reason);
        }
        return new AnchorStateSnapshot(energy, emotion, tension, load, willingness, recovery, confidence,
            confidence >= 0.75 && evidence.AnchorSegments30s >= 3, lines, evidence.Reason);
    }
}

/// <summary>
/// Which feeling a triggered reminder can give the viewer (understood, seen, thanked, remembered,
/// answered); none for technical events, for a viewer's boundary, or when nothing triggered.
/// </summary>
internal sealed class EmotionalValueOpportunityTracker
{
    public EmotionalValueOpportunitySnapshot Evaluate(HighValueSceneGateDecision decision, SignalFrame frame)
    {
        if (!decision.ShouldTrigger)
        {
            return EmotionalValueOpportunitySnapshot.None("no_triggered_event");
        }
        if (decision.RelationshipAction?.CurrentCannotDo.Contains("边界") == true)
        {
            return EmotionalValueOpportunitySnapshot.None("viewer_boundary");
        }
        var (valueType, goal, intensity) = decision.TriggerType switch
        {
            "small_room_emotional_connection" => ("被理解", "接住观众的关心，让对方知道这份心意被收到", "中"),
            "persona_evaluation" or "small_room_persona_recognition" => ("被看见", "真诚接住评价，不自夸也不否认", "轻"),
            "major_fresh_gift" or "hidden_high_value_gift" or "accumulated_high_value_gift" or "concentrated_high_value_support" or "gift_with_high_value_comment"
                => ("被感谢", "让支持者感到心意被认真接住，不催下一次", "中"),
            "core_fan_departure" => ("被记得", "温暖道别，让对方知道下次来还被记得", "轻"),
            "anchor_positive_momentum" => ("被肯定", "把观众的肯定变成继续讲下去的劲头", "轻"),
            "high_value_question" or "content_continuation" or "high_potential_viewer_conversation" or "low_density_audience_opportunity"
                or "audience_relationship_step" or "core_audience_circle_active" => ("被认真回应", "认真接住观众的话，让对方愿意继续说", "轻"),
            _ => ("", "", ""),
        };
        if (valueType.Length == 0)
        {
            return EmotionalValueOpportunitySnapshot.None("no_emotional_value:" + decision.TriggerType);
        }
        // In a busy room the gesture stays light so it does not hold up everyone else.
        return new EmotionalValueOpportunitySnapshot(true, decision.TargetName, decision.TargetText, valueType, goal,
            frame.ViewerCount > 30 ? "轻" : intensity, "只用观众原话，不夸大关系，不提等级和消费", Math.Clamp(decision.Score / 100d, 0, 1), 25_000,
            decision.ContextComments?.TakeLast(3).ToArray() ?? [decision.TargetText]);
    }
}

/// <summary>
/// How much coaching the host will take now: unexecuted recent reminders raise resistance and lower
/// trust, and speech or a link-mic round moves the timing.
/// </summary>
internal sealed class CoachReadinessTracker
{
    public CoachReadinessSnapshot Evaluate(AnchorStateSnapshot anchorState, EmotionalValueOpportunitySnapshot opportunity, RealtimeSceneSnapshot? scene, AnchorSemanticSnapshot? semantic, IReadOnlyList<RecentReminderReference> recentReminders)
    {
        var executed = recentReminders.Count(item => item.ExecutionState == "已自然执行");
        var unexecuted = recentReminders.Count(item => item.ExecutionState.StartsWith("未观察到执行", StringComparison.Ordinal));
        var trust = Math.Round(Math.Clamp(0.5 + 0.1 * executed - 0.15 * unexecuted, 0, 1), 2);
        var resistance = unexecuted >= 2 ? "高" : unexecuted == 1 ? "中" : "低";
        var timing = semantic?.IsAnchorRecentlySpeaking == true ? "等主播说完这句"
            : scene?.IsPkActive == true || scene?.IsLinkMicActive == true ? "等回合间隙" : "现在";
        var dose = resistance == "高" || anchorState.CognitiveLoad == "高" ? "极简一句" : opportunity.HasOpportunity ? "一句提醒加一个方向" : "一句提醒";
        return new CoachReadinessSnapshot(timing, dose, anchorState.HasHighConfidencePsychologicalSignal && trust >= 0.6 && resistance != "高",
            trust, resistance, [$"最近提醒{recentReminders.Count}条，已执行{executed}条，未执行{unexecuted}条", $"认知负荷{anchorState.CognitiveLoad}"]);
    }
}

/// <summary>
/// Shapes the prompt only for a triggered event with an emotional opportunity and a host who has
/// not been ignoring recent reminders.
/// </summary>
internal sealed class CoachInterventionPlanner
{
    public EmotionalCoachPlan Build(HighValueSceneGateDecision decision, AnchorStateSnapshot anchorState, EmotionalValueOpportunitySnapshot opportunity, CoachReadinessSnapshot readiness)
    {
        if (!decision.ShouldTrigger)
        {
            return EmotionalCoachPlan.None("no_triggered_event");
        }
        if (!opportunity.HasOpportunity)
        {
            return EmotionalCoachPlan.None(opportunity.Evidence.FirstOrDefault() ?? "no_emotional_opportunity");
        }
        if (readiness.ResistanceRisk == "高")
        {
            return EmotionalCoachPlan.None("recent_reminders_not_executed");
        }
        return new EmotionalCoachPlan(true, anchorState.ToPromptSummary(), opportunity.Goal,
            readiness.AllowInternalCoachCue ? $"主播现在更需要{anchorState.RecoveryNeed}，提醒语气放稳" : "",
            opportunity.ValueType == "被看见" ? "真诚、有分寸" : "温暖、接得住", $"观众感到{opportunity.ValueType}",
            readiness.ReminderDose, readiness.Timing, "只用观众原话和已确认的事实", opportunity.RiskBoundary,
            Math.Round(Math.Min(opportunity.Confidence, Math.Max(anchorState.Confidence, readiness.TrustScore)), 2),
            [.. opportunity.Evidence, .. readiness.Evidence]);
    }
}
