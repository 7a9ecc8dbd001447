/*
 * Holds the outcome of one coach analysis: status, model, advice, latency, token counts and error,
 * plus optional advice parts, directions, main and auxiliary stage results, arrival times and
 * display flags.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace LiveCoachAI.Windows;

/// <summary>
/// Every parameter after Error has a default, so a call may pass only the first nine values; token
/// counts stay null when none are given.
/// </summary>
internal sealed record FastCoachAnalyzeStats(
    string Status,
    string Model,
    string LatestAdviceInputId,
    string LatestAdvice,
    long LatencyMs,
    int? PromptTokens,
    int? CompletionTokens,
    int? TotalTokens,
    string Error,
    string LiveRoomDiagnosis = "",
    string WhyItMatters = "",
    string NextMove = "",
    string TeleprompterLine = "",
    long? FirstLineLatencyMs = null,
    IReadOnlyList<ReminderDirectionPayload>? Directions = null,
    string MainStatus = "",
    string MainError = "",
    long? MainElapsedMs = null,
    string AuxiliaryStatus = "",
    string AuxiliaryError = "",
    long? AuxiliaryElapsedMs = null,
    long? MainArrivalMs = null,
    long? DirectionArrivalMs = null,
    long? ReminderTotalAgeMs = null,
    bool StaleResultDiscarded = false,
    bool OverlayFullyDisplayed = false)
{
    /// <summary>
    /// Skipped puts the reason in Error and leaves the input id and advice empty.
    /// </summary>
    public static FastCoachAnalyzeStats Skipped(string reason, string model, long latencyMs)
        => new("Skipped", model, "", "", latencyMs, null, null, null, reason);

    /// <summary>
    /// Unlike Skipped, Failed keeps the input id; advice stays empty and all token counts null.
    /// </summary>
    public static FastCoachAnalyzeStats Failed(string model, string inputId, string error, long latencyMs)
        => new("Failed", model, inputId, "", latencyMs, null, null, null, error);
}
