/*
 * Immutable records carry a replay's summary counts and averages for audio, screenshots, vision
 * tags and data completeness, with per-category tallies held as ReplayStatusCount lists.
 */
using System.Collections.Generic;

namespace LiveCoachAI.Windows;

/// <summary>
/// Mock and real transcript counts sit beside a separate AllTranscriptsMock flag, and the averages
/// may hold no value.
/// </summary>
internal sealed record ReplayAudioSummary(
    int TotalSegments,
    double? AverageRmsVolume,
    double? AveragePeakVolume,
    double? AverageSilenceRatio,
    int SilenceCount,
    int NormalCount,
    int MockTranscriptCount,
    int RealTranscriptCount,
    bool AllTranscriptsMock,
    IReadOnlyList<ReplayStatusCount> EngineCounts);

internal sealed record ReplayScreenshotSummary(
    int TotalScreenshots,
    IReadOnlyList<ReplayStatusCount> ByType,
    IReadOnlyList<string> SampleImagePaths);

/// <summary>
/// Vision results are tallied in four tag lists with an optional average confidence.
/// </summary>
internal sealed record ReplayVisionSummary(
    int TotalResults,
    IReadOnlyList<ReplayStatusCount> BehaviorTags,
    IReadOnlyList<ReplayStatusCount> ExpressionTags,
    IReadOnlyList<ReplayStatusCount> PerformanceTags,
    IReadOnlyList<ReplayStatusCount> PresentationTags,
    double? AverageConfidence);

/// <summary>
/// Matched audio pairs are counted apart from orphan segments and orphan transcripts.
/// </summary>
internal sealed record ReplayCompletenessSummary(
    int SignalFrameCount,
    int ScreenshotCount,
    int AudioSegmentCount,
    int AudioTranscriptCount,
    int MatchedAudioPairCount,
    int OrphanAudioSegmentCount,
    int OrphanAudioTranscriptCount);
