/*
 * Immutable records that carry a replay report's JSON, with each property bound to a snake_case
 * field name through System.Text.Json attributes. ReplayReport nests ReplayFacts, which holds a
 * list of status counts and one metric summary for each of viewers, comments, likes and gifts.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LiveCoachAI.Windows;

/// <summary>
/// The "property:" target puts each JsonPropertyName on the record's generated property, so JSON
/// uses the snake_case names, not the parameter names.
/// </summary>
internal sealed record ReplayReport(
    [property: JsonPropertyName("created_timestamp_ms")] long CreatedTimestampMs,
    [property: JsonPropertyName("analyzer")] string Analyzer,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("facts")] ReplayFacts Facts,
    [property: JsonPropertyName("inference")] ReplayInference Inference,
    [property: JsonPropertyName("insufficient")] ReplayInsufficient Insufficient);

/// <summary>
/// WindowStartMs and WindowEndMs are nullable, so a report can carry window bounds that hold no
/// value.
/// </summary>
internal sealed record ReplayFacts(
    [property: JsonPropertyName("total_windows")] int TotalWindows,
    [property: JsonPropertyName("window_start_ms")] long? WindowStartMs,
    [property: JsonPropertyName("window_end_ms")] long? WindowEndMs,
    [property: JsonPropertyName("live_status_overview")] IReadOnlyList<ReplayStatusCount> LiveStatusOverview,
    [property: JsonPropertyName("viewer_count")] ReplayMetricSummary ViewerCount,
    [property: JsonPropertyName("comment_count")] ReplayMetricSummary CommentCount,
    [property: JsonPropertyName("like_count")] ReplayMetricSummary LikeCount,
    [property: JsonPropertyName("gift_count")] ReplayMetricSummary GiftCount,
    [property: JsonPropertyName("audio")] ReplayAudioSummary Audio,
    [property: JsonPropertyName("screenshots")] ReplayScreenshotSummary Screenshots,
    [property: JsonPropertyName("vision")] ReplayVisionSummary Vision,
    [property: JsonPropertyName("completeness")] ReplayCompletenessSummary Completeness);

/// <summary>
/// One named status with its count, used as an entry of LiveStatusOverview.
/// </summary>
internal sealed record ReplayStatusCount(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("count")] int Count);

/// <summary>
/// SampleCount is never null, but First, Last, Min and Max are nullable, so a summary with zero
/// samples can hold nulls in those four.
/// </summary>
internal sealed record ReplayMetricSummary(
    [property: JsonPropertyName("sample_count")] int SampleCount,
    [property: JsonPropertyName("first")] int? First,
    [property: JsonPropertyName("last")] int? Last,
    [property: JsonPropertyName("min")] int? Min,
    [property: JsonPropertyName("max")] int? Max);
