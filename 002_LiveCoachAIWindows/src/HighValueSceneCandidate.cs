/*
 * Immutable record describing one scored scene candidate, with its trigger type, cooldown key and
 * duration, reason, and optional target, event, comment and brief details; only the first five
 * values are required.
 */
using System.Collections.Generic;

namespace LiveCoachAI.Windows;

/// <summary>
/// Record equality compares every positional value, but the two list properties compare by
/// reference, not by contents.
/// </summary>
internal sealed record HighValueSceneCandidate(
    string TriggerType,
    string CooldownKey,
    int Score,
    long CooldownMs,
    string Reason,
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
    IReadOnlyList<string>? Evidence = null,
    long CommentReceivedAtMs = 0);
