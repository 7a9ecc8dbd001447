/*
 * Holds one work-duration encouragement result: whether it changed, its text, hour, minutes and
 * reason.
 */
namespace LiveCoachAI.Windows;

internal sealed record WorkDurationEncouragementUpdate(
    bool Changed,
    string Text,
    int CompletedHour,
    double DurationMinutes,
    string Reason)
{
    /// <summary>
    /// Shared no-change value, built once, with Changed false and Reason "none".
    /// </summary>
    public static WorkDurationEncouragementUpdate None { get; } = new(
        false,
        "",
        0,
        0,
        "none");
}
