/*
 * Immutable records carry coaching, persona and style data for prompts. EmotionalCoachPromptCard
 * copies ten values from an EmotionalCoachPlan and exposes them as a keyed dictionary for a prompt
 * payload; the other records only hold values.
 */
using System.Collections.Generic;

namespace LiveCoachAI.Windows;

internal sealed record EmotionalCoachPromptCard(
    string ObservedAnchorState,
    string EmotionalValueGoal,
    string InternalCoachGoal,
    string PersonaImpressionGoal,
    string ExpectedAudienceChange,
    string ReminderDose,
    string InsertionGuidance,
    string FixedFactRule,
    string RiskBoundary,
    double Confidence)
{
    /// <summary>
    /// Passes the plan members positionally in declaration order, so reordering the record's string
    /// parameters would silently swap values.
    /// </summary>
    public static EmotionalCoachPromptCard From(EmotionalCoachPlan plan) =>
        new(
            plan.ObservedAnchorState,
            plan.EmotionalValueGoal,
            plan.InternalCoachGoal,
            plan.PersonaImpressionGoal,
            plan.ExpectedAudienceChange,
            plan.ReminderDose,
            plan.InsertionGuidance,
            plan.FixedFactRule,
            plan.RiskBoundary,
            plan.Confidence);

    /// <summary>
    /// Builds a new dictionary on each call, keyed by fixed Chinese labels, one per property;
    /// Confidence stays a double, not text.
    /// </summary>
    public object ToPromptPayload()
    {
        return new Dictionary<string, object>
        {
            ["主播当前可观察状态"] = ObservedAnchorState,
            ["观众情绪价值目标"] = EmotionalValueGoal,
            ["内部心理目标（不得直接念给观众）"] = InternalCoachGoal,
            ["本轮人设印象目标"] = PersonaImpressionGoal,
            ["期望观众情绪变化"] = ExpectedAudienceChange,
            ["提醒剂量"] = ReminderDose,
            ["适合插入时机"] = InsertionGuidance,
            ["不可改事实规则"] = FixedFactRule,
            ["心理与关系边界"] = RiskBoundary,
            ["本地判断置信度"] = Confidence
        };
    }
}

/// <summary>
/// The list members are read-only views; the record does not copy them.
/// </summary>
internal sealed record ReminderPersonaProfile(
    string MainPersona,
    IReadOnlyList<string> SupportingTraits,
    string ContrastPoint,
    string RelationshipFeel,
    IReadOnlyList<string> InteractionModes,
    IReadOnlyList<string> SpeakingRhythms,
    IReadOnlyList<string> DislikedExpressions);

internal sealed record ContentPromptContext(
    string Source,
    string Evidence,
    string Constraint)
{
    /// <summary>
    /// A single shared instance with three empty strings, usable in place of null.
    /// </summary>
    public static ContentPromptContext Empty { get; } = new("", "", "");
}

internal sealed record QuestionStyleFingerprint(
    string Subtype,
    string FirstReaction,
    string ExpressionTechnique,
    string FactStance,
    string Action,
    string MicroState,
    string Tone,
    string ImmediateBenefitTarget,
    string FollowUpTarget);
