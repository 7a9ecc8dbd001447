/*
 * Immutable records that hold an emotional coaching plan and bundle it with evidence,
 * anchor-state, opportunity and readiness snapshots in one context value.
 */
namespace LiveCoachAI.Windows;

internal sealed record EmotionalCoachPlan(
    bool ShouldInfluencePrompt,
    string ObservedAnchorState,
    string EmotionalValueGoal,
    string InternalCoachGoal,
    string PersonaImpressionGoal,
    string ExpectedAudienceChange,
    string ReminderDose,
    string InsertionGuidance,
    string FixedFactRule,
    string RiskBoundary,
    double Confidence,
    IReadOnlyList<string> Evidence)
{
    /// <summary>
    /// Builds a plan that leaves the prompt unaffected, with every text field empty, confidence
    /// zero, and the given reason as its only evidence entry.
    /// </summary>
    public static EmotionalCoachPlan None(string reason)
        => new(false, "", "", "", "", "", "", "", "", "", 0, [reason]);
}

internal sealed record EmotionalCoachingContext(
    CoachEvidenceSnapshot Evidence,
    AnchorStateSnapshot AnchorState,
    EmotionalValueOpportunitySnapshot Opportunity,
    CoachReadinessSnapshot Readiness,
    EmotionalCoachPlan Plan);
