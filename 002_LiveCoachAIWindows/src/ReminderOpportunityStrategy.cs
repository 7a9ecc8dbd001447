/*
 * Immutable record describing a reminder opportunity as text fields plus a flag for whether to
 * generate an optional line.
 */
namespace LiveCoachAI.Windows;

internal sealed record ReminderOpportunityStrategy(
    string OpportunityKind,
    string Insight,
    string Goal,
    string ActionPlan,
    string SuccessSignal,
    string NoResponsePlan,
    string DisplayCue,
    bool ShouldGenerateOptionalLine)
{
    /// <summary>
    /// Leaves every text field empty except Insight, which carries the reason, and sets the flag to
    /// false.
    /// </summary>
    public static ReminderOpportunityStrategy None(string reason)
        => new("", reason, "", "", "", "", "", false);
}
