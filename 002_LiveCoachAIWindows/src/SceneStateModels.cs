/*
 * Immutable positional records that bundle one scene-state snapshot: text labels, a confidence
 * value, window counters, string lists, PK-related fields and a nested score set.
 */
using System.Collections.Generic;

namespace LiveCoachAI.Windows;

/// <summary>
/// Record equality compares the list properties by reference, so two cards holding equal but
/// separate lists are not equal.
/// </summary>
internal sealed record SceneStateCard(
    string ActiveState,
    string CurrentWindowState,
    string Atmosphere,
    string AnchorLikelyState,
    string AudienceState,
    double Confidence,
    string ConfidenceLevel,
    int RecentWindowCount,
    int RecentPkOrLinkMicWindowCount,
    string LastPkOrLinkMicState,
    string LastPkOrLinkMicWindowId,
    long? LastPkOrLinkMicAgeMs,
    string LockState,
    string AudioAttributionPolicy,
    IReadOnlyList<string> Evidence,
    IReadOnlyList<string> WeakSignals,
    IReadOnlyList<string> CurrentWindowTags,
    IReadOnlyList<string> RecentKeywords,
    string PkPhase,
    string PkReminderDirection,
    string PkReminderDirectionLabel,
    string PkWeightPolicy,
    string PkOpportunity,
    string PkRecommendedMove,
    IReadOnlyList<string> PkEvidence,
    SceneStateScores Scores,
    string Guidance);

/// <summary>
/// Eight doubles with no range checks or normalization here.
/// </summary>
internal sealed record SceneStateScores(
    double LinkMic,
    double Pk,
    double Gift,
    double Comment,
    double RetentionPressure,
    double Visual,
    double Audio,
    double Metrics);
