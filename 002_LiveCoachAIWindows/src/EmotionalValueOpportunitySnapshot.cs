/*
 * Immutable snapshots of two analysis results: a possible emotional-value opportunity toward a
 * target, and coaching readiness with trust and resistance scores.
 */
namespace LiveCoachAI.Windows;

internal sealed record EmotionalValueOpportunitySnapshot(
    bool HasOpportunity,
    string TargetName,
    string TargetText,
    string ValueType,
    string Goal,
    string Intensity,
    string RiskBoundary,
    double Confidence,
    long LifetimeMs,
    IReadOnlyList<string> Evidence)
{
    /// <summary>
    /// Builds the no-opportunity case with the flag false, confidence and lifetime zero, one shared
    /// placeholder for ValueType and Intensity, and the reason as the only Evidence item.
    /// </summary>
    public static EmotionalValueOpportunitySnapshot None(string reason) => new(
        false,
        string.Empty,
        string.Empty,
        "无",
        string.Empty,
        "无",
        string.Empty,
        0,
        0,
        [reason]);
}

internal sealed record CoachReadinessSnapshot(
    string Timing,
    string ReminderDose,
    bool AllowInternalCoachCue,
    double TrustScore,
    string ResistanceRisk,
    IReadOnlyList<string> Evidence);
