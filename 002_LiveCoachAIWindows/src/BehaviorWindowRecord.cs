/*
 * Builds one flat record per analysed behaviour window, either from a successful model call or
 * from a failure. The success factory copies window identity and timing from the analysis input,
 * the model name from the config and every scored field from the parsed behaviour JSON. The
 * failure factory keeps the same shape but fills fixed placeholder values, so both outcomes can be
 * stored or serialised alike and told apart by Status and Error.
 */
using System.Text.Json;

namespace LiveCoachAI.Windows;

/// <summary>
/// Token counts and window bounds are nullable: the failure path always leaves the token counts
/// null, and leaves the window bounds null when no input object is available.
/// </summary>
internal sealed record BehaviorWindowRecord(
    string Status,
    string InputId,
    long? WindowStartMs,
    long? WindowEndMs,
    string Model,
    int? PromptTokens,
    int? CompletionTokens,
    int? TotalTokens,
    long LatencyMs,
    int InteractionScore,
    int EnergyLevel,
    int ColdRisk,
    int FocusLevel,
    string StageActivity,
    JsonElement ViewerResponse,
    IReadOnlyList<string> BehaviorTags,
    IReadOnlyList<string> ExpressionTags,
    IReadOnlyList<string> PerformanceTags,
    IReadOnlyList<string> PresentationTags,
    string ScreenLayout,
    string LiveScene,
    string DialogueState,
    string LiveEffect,
    IReadOnlyList<string> Advice,
    double Confidence,
    JsonElement Evidence,
    IReadOnlyList<string> InsufficientData,
    string RawDoubaoOutput,
    string Error)
{
    /// <summary>
    /// Error is set to an empty string here, so callers can treat a non-empty Error as the failure
    /// signal alongside Status.
    /// </summary>
    public static BehaviorWindowRecord CreateSuccess(
        AiAnalysisInput input,
        DoubaoBehaviorConfig config,
        BehaviorJson behavior,
        string rawOutput,
        int? promptTokens,
        int? completionTokens,
        int? totalTokens,
        long latencyMs)
    {
        return new BehaviorWindowRecord(
            Status: "Success",
            InputId: input.InputId,
            WindowStartMs: input.WindowStartMs,
            WindowEndMs: input.WindowEndMs,
            Model: config.Model,
            PromptTokens: promptTokens,
            CompletionTokens: completionTokens,
            TotalTokens: totalTokens,
            LatencyMs: latencyMs,
            InteractionScore: behavior.InteractionScore,
            EnergyLevel: behavior.EnergyLevel,
            ColdRisk: behavior.ColdRisk,
            FocusLevel: behavior.FocusLevel,
            StageActivity: behavior.StageActivity,
            ViewerResponse: behavior.ViewerResponse,
            BehaviorTags: behavior.BehaviorTags,
            ExpressionTags: behavior.ExpressionTags,
            PerformanceTags: behavior.PerformanceTags,
            PresentationTags: behavior.PresentationTags,
            ScreenLayout: behavior.ScreenLayout,
            LiveScene: behavior.LiveScene,
            DialogueState: behavior.DialogueState,
            LiveEffect: behavior.LiveEffect,
            Advice: behavior.Advice,
            Confidence: behavior.Confidence,
            Evidence: behavior.Evidence,
            InsufficientData: behavior.InsufficientData,
            RawDoubaoOutput: rawOutput,
            Error: "");
    }

    /// <summary>
    /// InputId is passed on its own because input may be null, so a failure can still be tied to
    /// its window id. Scores are zeroed, ColdRisk is set to 100, text fields become "unknown" or
    /// "insufficient_data", and the error text is repeated in InsufficientData.
    /// </summary>
    public static BehaviorWindowRecord CreateFailure(
        string inputId,
        AiAnalysisInput? input,
        DoubaoBehaviorConfig config,
        string error,
        long latencyMs,
        string rawOutput = "")
    {
        // The document is disposed when the method returns, so ViewerResponse must hold a Clone of
        // the root element. A plain RootElement would point into the disposed document's buffer.
        using var document = JsonDocument.Parse("{}");
        return new BehaviorWindowRecord(
            Status: "Failed",
            InputId: inputId,
            WindowStartMs: input?.WindowStartMs,
            WindowEndMs: input?.WindowEndMs,
            Model: config.Model,
            PromptTokens: null,
            CompletionTokens: null,
            TotalTokens: null,
            LatencyMs: latencyMs,
            InteractionScore: 0,
            EnergyLevel: 0,
            ColdRisk: 100,
            FocusLevel: 0,
            StageActivity: "insufficient_data",
            ViewerResponse: document.RootElement.Clone(),
            BehaviorTags: Array.Empty<string>(),
            ExpressionTags: Array.Empty<string>(),
            PerformanceTags: Array.Empty<string>(),
            PresentationTags: Array.Empty<string>(),
            ScreenLayout: "unknown",
            LiveScene: "unknown",
            DialogueState: "unknown",
            LiveEffect: "unknown",
            Advice: Array.Empty<string>(),
            Confidence: 0,
            Evidence: JsonSerializer.Deserialize<JsonElement>("""
            {"facts":[],"inferences":[],"limits":["analysis failed"]}
            """),
            InsufficientData: [error],
            RawDoubaoOutput: rawOutput,
            Error: error);
    }
}
