/*
 * Holds immutable records for a structured coaching decision with its scored interpretations, and
 * for the outcome of one advice request with latency and optional token counts.
 */
using System.Collections.Generic;

namespace LiveCoachAI.Windows;

/// <summary>
/// Record equality compares the Interpretations list by reference, not by its contents.
/// </summary>
internal sealed record CommercialActionDecision(
    string Decision,
    string ActionNow,
    string CurrentSituation,
    string HeatInterpretation,
    string CurrentBusinessObjective,
    string BusinessValue,
    string WhyThisAction,
    string RiskIfWrong,
    string ExecutionTiming,
    string SuccessSignal,
    string IfNoResponse,
    string DesiredViewerFeeling,
    string EmotionMode,
    int EmotionIntensity,
    string RelationshipDistance,
    string Pace,
    string BodyCue,
    string OptionalSpokenLine,
    bool ShouldInterrupt,
    string Uncertainty,
    IReadOnlyList<CommercialInterpretation> Interpretations);

/// <summary>
/// Confidence is a plain int, and no range is enforced here.
/// </summary>
internal sealed record CommercialInterpretation(
    string Meaning,
    string Evidence,
    int Confidence);

internal sealed record FastAdvicePartResult(
    bool Success,
    string Status,
    string Content,
    long LatencyMs,
    int? PromptTokens,
    int? CompletionTokens,
    int? TotalTokens,
    string Error)
{
    /// <summary>
    /// Leaves token counts null rather than zero, so callers can tell missing usage data from none
    /// used.
    /// </summary>
    public static FastAdvicePartResult Failed(string status, long latencyMs, string error) =>
        new(false, status, "", latencyMs, null, null, null, error);

    /// <summary>
    /// Marks a part that was never sent: zero latency, empty content and error.
    /// </summary>
    public static FastAdvicePartResult NotRequested() =>
        new(false, "not_requested", "", 0, null, null, null, "");
}
