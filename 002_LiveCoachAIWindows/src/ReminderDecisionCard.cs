using static LiveCoachAI.Windows.AudienceRelationshipCard;

namespace LiveCoachAI.Windows;

/// <summary>
/// Everything the model may use for one reminder, decided locally: the event, why now, the viewer's
/// own words, the question mode and the only facts the line may rely on.
/// </summary>
internal sealed class ReminderDecisionCard
{
    private readonly string sceneLabel;
    private readonly string roomHint;
    private readonly string anchorText;

    /// <param name="questionMode">known_fact, current_preference, general_explanation or
    /// open_boundary for a question; "" when the viewer's text is not a question.</param>
    /// <param name="availableFacts">The host's own recent words that answer a known_fact question.</param>
    public ReminderDecisionCard(HighValueSceneGateDecision decision, string eventLabel, string whyNow, string questionMode, string availableFacts,
        string sceneLabel, string roomHint, string anchorText)
    {
        Decision = decision;
        EventLabel = eventLabel;
        WhyNow = whyNow;
        QuestionMode = questionMode;
        AvailableFacts = availableFacts;
        this.sceneLabel = sceneLabel;
        this.roomHint = roomHint;
        this.anchorText = anchorText;
    }

    public string EventType => Decision.TriggerType;
    public string EventLabel { get; }
    public string WhyNow { get; }
    public HighValueSceneGateDecision Decision { get; }
    public string QuestionMode { get; }
    public string AvailableFacts { get; }
    public ReminderOpportunityAssessment? OpportunityAssessment => Decision.OpportunityAssessment;

    /// <summary>
    /// Empty values are left out. A masked viewer name is never given to the model.
    /// </summary>
    public object ToMainPromptPayload(IReadOnlyList<RecentReminderReference>? recentReminders = null, IReadOnlyList<string>? crossSessionExpressionSkeletons = null)
    {
        var d = Decision;
        var evidence = d.ContextComments ?? [];
        var action = d.RelationshipAction;
        var payload = new Dictionary<string, object?>
        {
            ["event_type"] = d.TriggerType,
            ["event_label"] = EventLabel,
            ["why_now"] = WhyNow,
            ["scene"] = sceneLabel,
            ["target_name"] = CommercialSignalClassifier.IsMaskedUserName(d.TargetName) ? "" : d.TargetName,
            ["audience_text"] = d.TargetText,
            ["question_mode"] = QuestionMode,
            ["question_text"] = QuestionMode.Length > 0 ? d.TargetText : "",
            ["available_facts"] = AvailableFacts,
            ["anchor_recent_speech"] = anchorText,
            ["room_hint"] = roomHint,
            ["recent_comments"] = evidence.Count > 0 ? evidence.TakeLast(6).ToArray() : null,
            ["relationship_action"] = action is null ? null : new Dictionary<string, object?>
            {
                ["level"] = action.AiRelationshipLevel,
                ["mode"] = action.ConversationMode,
                ["unique_goal"] = action.UniqueGoal,
                ["cannot_do"] = action.CurrentCannotDo,
                ["evidence"] = action.RecentEvidence.TakeLast(4).ToArray(),
            },
            ["high_potential"] = d.HighPotentialInteraction?.ToMainPromptPayload(evidence),
            ["low_density"] = d.LowDensityOpportunity?.ToMainPromptPayload(evidence),
            ["topic_evidence"] = d.TopicEvidence?.ToMainPromptPayload(),
            ["core_circle"] = d.CoreAudienceCircle?.ToMainPromptPayload(evidence, anchorText),
            ["opportunity"] = d.OpportunityAssessment is { ShouldIntervene: true } ? d.OpportunityAssessment.ToPromptPayload() : null,
            ["recent_reminders"] = recentReminders is { Count: > 0 }
                ? recentReminders.Select(item => new Dictionary<string, object?> { ["event_type"] = item.EventType, ["line"] = item.SpokenLine, ["state"] = item.ExecutionState }).ToArray()
                : null,
            ["avoid_expression_skeletons"] = crossSessionExpressionSkeletons is { Count: > 0 } ? crossSessionExpressionSkeletons : null,
        };
        return payload.Where(item => item.Value is not null and not "").ToDictionary(item => item.Key, item => item.Value);
    }

    /// <summary>
    /// Context for the directions request: at most one direction of the listed types, and only
    /// the same facts as the main line.
    /// </summary>
    public object ToAuxiliaryPromptPayload()
    {
        var payload = new Dictionary<string, object?>
        {
            ["event_type"] = EventType,
            ["event_label"] = EventLabel,
            ["scene"] = sceneLabel,
            ["audience_text"] = Decision.TargetText,
            ["question_mode"] = QuestionMode,
            ["available_facts"] = AvailableFacts,
            ["relationship_mode"] = Decision.RelationshipAction?.ConversationMode,
            ["cannot_do"] = Decision.RelationshipAction?.CurrentCannotDo ?? "不编造没有发生的事实",
            ["direction_types"] = new[] { "person_to_room", "one_to_one", "return_to_main" },
        };
        return payload.Where(item => item.Value is not null and not "").ToDictionary(item => item.Key, item => item.Value);
    }
}

internal static class ReminderDecisionBuilder
{
    private static readonly Dictionary<string, string> Labels = new(StringComparer.Ordinal)
    {
        ["major_fresh_gift"] = "刚收到高价值礼物", ["hidden_high_value_gift"] = "隐身观众高价值礼物",
        ["accumulated_high_value_gift"] = "短时累计高价值礼物", ["concentrated_high_value_support"] = "多人集中支持",
        ["gift_with_high_value_comment"] = "礼物加高价值弹幕", ["viewer_attention_boundary"] = "观众给出边界",
        ["core_fan_departure"] = "常来观众要离开", ["high_value_question"] = "观众认真提问",
        ["content_continuation"] = "观众想听后续", ["persona_evaluation"] = "观众评价主播",
        ["small_room_emotional_connection"] = "小房间情感连接", ["small_room_persona_recognition"] = "小房间人设认可",
        ["audio_failure"] = "声音故障", ["visual_failure"] = "画面故障", ["anchor_positive_momentum"] = "主播状态被肯定",
        ["high_potential_viewer_conversation"] = "高潜观众连续表达", ["low_density_audience_opportunity"] = "人少时的互动机会",
        ["core_audience_circle_active"] = "核心观众圈活跃", ["audience_relationship_step"] = "观众关系推进",
        ["solo_content_void"] = "单播内容停顿", ["link_mic_round_gap"] = "连麦回合空档",
    };

    public static ReminderDecisionCard Build(HighValueSceneGateDecision decision, SignalFrame frame, SceneStateCard? sceneState, RoomEnvironmentInsight? roomEnvironment, RealtimeSceneSnapshot? scene, AnchorSemanticSnapshot? semantic, ContentFlowSnapshot? flow)
    {
        var label = Labels.TryGetValue(decision.TriggerType, out var known) ? known : decision.TriggerType;
        var anchorText = semantic is { HasAnchorSpeech: true } ? semantic.LatestAnchorText : "";
        var mode = QuestionModeFor(decision.TargetText, anchorText);
        var why = $"{label}（{decision.Reason}）；在线{frame.ViewerCount}人"
            + (flow is null ? "" : $"；内容节奏{flow.Reason}")
            + (sceneState is null || string.IsNullOrWhiteSpace(sceneState.Guidance) ? "" : "；" + sceneState.Guidance);
        return new ReminderDecisionCard(decision, label, why, mode, mode == "known_fact" ? anchorText : "",
            (scene ?? RealtimeSceneSnapshot.Empty).Label, roomEnvironment?.ToPromptText() ?? "", anchorText);
    }

    /// <summary>
    /// A question not addressed to the host asks for a general explanation; one the host's recent
    /// words already answer (a shared phrase of three or more characters) is a known fact; "more /
    /// which do you like" asks for a current preference; anything else about the host is open.
    /// </summary>
    private static string QuestionModeFor(string text, string anchorText)
    {
        var normalized = Normalize(text);
        if (!HighValueSceneGate.IsQuestion(normalized))
        {
            return "";
        }
        if (!normalized.Contains("你") && !normalized.Contains("主播"))
        {
            return "general_explanation";
        }
        if (anchorText.Length > 0 && HighValueSceneGate.CommonTopic(normalized, anchorText).Length >= 3)
        {
            return "known_fact";
        }
        return ContainsAny(normalized, "更喜欢", "最喜欢", "哪种", "喜欢哪") ? "current_preference" : "open_boundary";
    }
}
