/*
 * Immutable record of whether to step in with a reminder, holding scores, evidence and plan text,
 * with a factory for silent results and a prompt-payload mapping.
 */
namespace LiveCoachAI.Windows;

/// <summary>
/// CommercialContext defaults to null and then reaches the payload as a null commercial_context
/// value.
/// </summary>
internal sealed record ReminderOpportunityAssessment(
    bool ShouldIntervene,
    string TriggerType,
    int IncrementalValueScore,
    int RequiredThreshold,
    string Reason,
    string OpportunityKind,
    IReadOnlyList<string> EvidenceFacts,
    IReadOnlyList<string> DecisionOnlySignals,
    IReadOnlyList<string> ExcludedSignals,
    string Insight,
    string Goal,
    string ActionPlan,
    string SuccessSignal,
    string NoResponsePlan,
    string DisplayCue,
    bool ShouldGenerateOptionalLine,
    CommercialActionContext? CommercialContext = null)
{
    /// <summary>
    /// Keeps only trigger, reason, score and threshold; text becomes empty strings and lists empty
    /// arrays, so readers need no null checks.
    /// </summary>
    public static ReminderOpportunityAssessment Silent(string triggerType, string reason, int score, int threshold) =>
        new(false, triggerType, score, threshold, reason, "", Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), "", "", "", "", "", "", false);

    /// <summary>
    /// Renames some fields (DecisionOnlySignals to decision_context, ExcludedSignals to
    /// do_not_claim) and omits ShouldIntervene, TriggerType, Reason and RequiredThreshold.
    /// </summary>
    public object ToPromptPayload() => new Dictionary<string, object?>
    {
        ["opportunity_kind"] = OpportunityKind,
        ["incremental_value_score"] = IncrementalValueScore,
        ["evidence_facts"] = EvidenceFacts,
        ["insight"] = Insight,
        ["goal"] = Goal,
        ["action_plan"] = ActionPlan,
        ["success_signal"] = SuccessSignal,
        ["no_response_plan"] = NoResponsePlan,
        ["display_cue"] = DisplayCue,
        ["optional_spoken_line"] = ShouldGenerateOptionalLine,
        ["decision_context"] = DecisionOnlySignals,
        ["do_not_claim"] = ExcludedSignals,
        ["commercial_context"] = CommercialContext
    };
}
