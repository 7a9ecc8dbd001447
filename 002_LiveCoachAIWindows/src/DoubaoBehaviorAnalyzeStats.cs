/*
 * Immutable result summary carrying window counts, status, model, optional token counts, latency,
 * three file paths, an optional error, and the latest advice text with its input id.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LiveCoachAI.Windows;

/// <summary>
/// Positional record: equality compares all fifteen values, and only the token counts and Error may
/// be null.
/// </summary>
internal sealed record DoubaoBehaviorAnalyzeStats(
    int InputWindowCount,
    int SuccessWindowCount,
    int FailedWindowCount,
    string Status,
    string Model,
    int? PromptTokens,
    int? CompletionTokens,
    int? TotalTokens,
    long LatencyMs,
    string BehaviorWindowsPath,
    string MarkdownReportPath,
    string JsonReportPath,
    string? Error,
    string LatestAdviceInputId,
    string LatestAdvice);
