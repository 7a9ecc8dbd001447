/*
 * Two immutable records carry vision data: one holds layout cues (split screen, four panels,
 * separator scores) and PK badge flags, the other holds tag lists, confidence, a description and
 * summaries for a time window.
 */
using System.Collections.Generic;

namespace LiveCoachAI.Windows;

internal sealed record RealtimeVisualInspection(
    bool IsSplitScreen,
    bool IsFourPanel,
    bool HasPkUi,
    double Confidence,
    double VerticalSeparatorScore = 0d,
    double HorizontalSeparatorScore = 0d,
    bool HasPkTopBadge = false,
    bool HasPkRankHeatBadges = false,
    double BrightPixelRatio = 0d)
{
    /// <summary>
    /// Sets every flag false and every score zero; the same instance is returned on each access.
    /// </summary>
    public static RealtimeVisualInspection Empty { get; } = new(false, false, false, 0, 0, 0, false, false, 0);
}

internal sealed record VisionResult(
    string VisionResultId,
    long WindowStartMs,
    long WindowEndMs,
    long FirstTimestampMs,
    long LastTimestampMs,
    IReadOnlyList<string> BehaviorTags,
    IReadOnlyList<string> ExpressionTags,
    IReadOnlyList<string> PerformanceTags,
    IReadOnlyList<string> PresentationTags,
    double Confidence,
    string NeutralDescription,
    VisionFeatureSummary Features,
    VisionEventCorrelation EventCorrelation);
