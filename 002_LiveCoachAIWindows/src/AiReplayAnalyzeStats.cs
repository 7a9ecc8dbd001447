/*
 * Immutable record summarizing one replay analysis: input counts, status, model, optional token
 * counts, latency, report paths and error.
 */
namespace LiveCoachAI.Windows;

internal sealed record AiReplayAnalyzeStats(
    int TotalInputCount,
    int SelectedInputCount,
    string Status,
    string Model,
    int? PromptTokens,
    int? CompletionTokens,
    int? TotalTokens,
    long LatencyMs,
    string MarkdownReportPath,
    string JsonReportPath,
    string Error);
