/*
 * Holds one fast-coach advice result: which input window it came from, the model, the parsed
 * advice text, token counts, latency, the error and the raw response. CreateSuccess and
 * CreateFailure are the two builders, and each fills only a leading run of the positional
 * parameters. Status and the main/auxiliary status, error and timing members are redeclared with
 * setters so they can be updated after construction; every other member stays init-only.
 */
namespace LiveCoachAI.Windows;

/// <summary>
/// The optional parameters default to empty strings, null or false. CreateSuccess passes 24
/// arguments, ending at LiveSessionId, so Directions, the status and timing fields and both flags
/// keep their defaults. CreateFailure passes 19, ending at RawResponse, so LiveRoomDiagnosis onward
/// also keeps its defaults.
/// </summary>
internal sealed record FastCoachAdviceRecord(
    string Status,
    string InputId,
    string WindowId,
    long? WindowStartMs,
    long? WindowEndMs,
    long TimestampMs,
    string Model,
    string Advice,
    string Reason,
    double? Confidence,
    string CooldownKey,
    string Scene,
    bool? ShouldInterrupt,
    int? PromptTokens,
    int? CompletionTokens,
    int? TotalTokens,
    long LatencyMs,
    string Error,
    string RawResponse,
    string LiveRoomDiagnosis = "",
    string WhyItMatters = "",
    string NextMove = "",
    string TeleprompterLine = "",
    string LiveSessionId = "",
    string ExpressionSkeleton = "",
    IReadOnlyList<ReminderDirectionPayload>? Directions = null,
    string MainStatus = "",
    string MainError = "",
    long? MainElapsedMs = null,
    string AuxiliaryStatus = "",
    string AuxiliaryError = "",
    long? AuxiliaryElapsedMs = null,
    string OverallStatus = "",
    long? MainArrivalMs = null,
    long? DirectionArrivalMs = null,
    long? ReminderTotalAgeMs = null,
    bool StaleResultDiscarded = false,
    bool OverlayFullyDisplayed = false)
{
    // The analyzer settles these after the record is built, so they are settable.
    public string Status { get; set; } = Status;
    /// <summary>
    /// Redeclaring a positional property this way replaces the init-only one the record would
    /// generate. These properties still count in record equality and hashing, so changing one makes
    /// the record unequal to an earlier copy.
    /// </summary>
    public string OverallStatus { get; set; } = OverallStatus;
    public string MainStatus { get; set; } = MainStatus;
    public string MainError { get; set; } = MainError;
    public long? MainElapsedMs { get; set; } = MainElapsedMs;
    public string AuxiliaryStatus { get; set; } = AuxiliaryStatus;
    public string AuxiliaryError { get; set; } = AuxiliaryError;
    public long? AuxiliaryElapsedMs { get; set; } = AuxiliaryElapsedMs;
    public long? MainArrivalMs { get; set; } = MainArrivalMs;
    public long? DirectionArrivalMs { get; set; } = DirectionArrivalMs;
    public long? ReminderTotalAgeMs { get; set; } = ReminderTotalAgeMs;

    /// <summary>
    /// A null input leaves InputId, WindowId and LiveSessionId as empty strings and the window
    /// bounds null. The ?. chain stops before reading LiveMetrics, and Error is set to an empty
    /// string.
    /// </summary>
    public static FastCoachAdviceRecord CreateSuccess(
        AiAnalysisInput? input,
        DoubaoBehaviorConfig config,
        long timestampMs,
        FastCoachParsedAdvice parsedAdvice,
        string rawResponse,
        int? promptTokens,
        int? completionTokens,
        int? totalTokens,
        long latencyMs)
        => new(
            "Success",
            input?.InputId ?? "",
            input?.WindowId ?? "",
            input?.WindowStartMs,
            input?.WindowEndMs,
            timestampMs,
            config.Model,
            parsedAdvice.Advice,
            parsedAdvice.Reason,
            parsedAdvice.Confidence,
            parsedAdvice.CooldownKey,
            parsedAdvice.Scene,
            parsedAdvice.ShouldInterrupt,
            promptTokens,
            completionTokens,
            totalTokens,
            latencyMs,
            "",
            rawResponse,
            parsedAdvice.LiveRoomDiagnosis,
            parsedAdvice.WhyItMatters,
            parsedAdvice.NextMove,
            parsedAdvice.TeleprompterLine,
            input?.LiveMetrics.LiveSessionId ?? "");

    /// <summary>
    /// config must be non-null because config.Model is read. The advice strings are left empty, and
    /// Confidence, ShouldInterrupt and all token counts are null.
    /// </summary>
    public static FastCoachAdviceRecord CreateFailure(
        AiAnalysisInput? input,
        DoubaoBehaviorConfig config,
        long timestampMs,
        string error,
        long latencyMs,
        string rawResponse = "")
        => new(
            "Failed",
            input?.InputId ?? "",
            input?.WindowId ?? "",
            input?.WindowStartMs,
            input?.WindowEndMs,
            timestampMs,
            config.Model,
            "",
            "",
            null,
            "",
            "",
            null,
            null,
            null,
            null,
            latencyMs,
            error,
            rawResponse);
}
