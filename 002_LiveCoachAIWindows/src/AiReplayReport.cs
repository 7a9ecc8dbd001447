/*
 * Immutable record of one replay analysis report: settings, input counts, latency, live context,
 * facts and Markdown analysis.
 */
using System.Text.Json.Serialization;

namespace LiveCoachAI.Windows;

/// <summary>
/// Window bounds and token counts are nullable, so each may be absent.
/// </summary>
internal sealed record AiReplayReport(
    string Status,
    long CreatedTimestampMs,
    string BaseUrl,
    string Model,
    int TotalInputCount,
    int SelectedInputCount,
    long? WindowStartMs,
    long? WindowEndMs,
    int? PromptTokens,
    int? CompletionTokens,
    int? TotalTokens,
    long LatencyMs,
    LiveContext Context,
    AiReplayFacts Facts,
    string AnalysisMarkdown,
    string Error);
