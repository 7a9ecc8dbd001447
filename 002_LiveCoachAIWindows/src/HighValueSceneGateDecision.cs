/*
 * Carries one gate decision as an immutable record: whether to trigger, with its type, reason,
 * score and cooldown key, plus optional target, event and context details.
 */
using System.Collections.Generic;

namespace LiveCoachAI.Windows
{
    /// <summary>
    /// Only the first five values are required; the rest default to empty, zero, false or null.
    /// </summary>
    internal sealed record HighValueSceneGateDecision(
        bool ShouldTrigger,
        string TriggerType,
        string Reason,
        int Score,
        string CooldownKey,
        string TargetName = "",
        string TargetText = "",
        int EventValue = 0,
        int EventCount = 0,
        bool IsHiddenTarget = false,
        IReadOnlyList<string>? ContextComments = null,
        string TargetLevel = "",
        int SessionContribution = 0,
        HighPotentialInteractionBrief? HighPotentialInteraction = null,
        LowDensityOpportunityBrief? LowDensityOpportunity = null,
        TopicEvidenceBrief? TopicEvidence = null,
        CoreAudienceCircleBrief? CoreAudienceCircle = null,
        AudienceRelationshipActionBrief? RelationshipAction = null,
        long EventTimestampMs = 0,
        ReminderOpportunityAssessment? OpportunityAssessment = null);
}
