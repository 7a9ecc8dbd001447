/*
 * Immutable record holding the result of one analysis run over input windows, with model endpoint
 * details, counts, token usage, latency, averaged scores, top tags, advice and an optional error.
 */
namespace LiveCoachAI.Windows;

/// <summary>
/// Token counts, score averages, BaseUrl, Model and Error are nullable and may be absent, so
/// readers must check them, while the tag and advice lists are non-nullable.
/// </summary>
internal sealed record BehaviorReport(
    string Status,
    long CreatedTimestampMs,
    string? BaseUrl,
    string? Model,
    int InputWindowCount,
    int OutputWindowCount,
    int SuccessWindowCount,
    int FailedWindowCount,
    int? PromptTokens,
    int? CompletionTokens,
    int? TotalTokens,
    long LatencyMs,
    double? AverageInteractionScore,
    double? AverageEnergyLevel,
    double? AverageColdRisk,
    double? AverageFocusLevel,
    IReadOnlyList<string> TopBehaviorTags,
    IReadOnlyList<string> TopExpressionTags,
    IReadOnlyList<string> TopPerformanceTags,
    IReadOnlyList<string> TopPresentationTags,
    IReadOnlyList<string> Advice,
    string? Error);
