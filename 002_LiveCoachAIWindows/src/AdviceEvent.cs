/*
 * Defines an immutable record for one piece of advice, with its signal frame, timing, source and
 * optional reminder details.
 */
namespace LiveCoachAI.Windows;

/// <summary>
/// Only the first five values are required; the others default to empty strings, zero, phase
/// "main", version 1 and null Directions.
/// </summary>
internal sealed record AdviceEvent(
    string Advice,
    SignalFrame SignalFrame,
    long TimestampMs,
    long TimeBucket,
    string Source,
    string Diagnosis = "",
    string WhyItMatters = "",
    string NextMove = "",
    string TeleprompterLine = "",
    string MomentumPraise = "",
    string EventType = "",
    string ReminderId = "",
    string EventId = "",
    string TargetAudienceId = "",
    int Priority = 0,
    long ExpiresAtMs = 0,
    string ReminderPhase = "main",
    int ReminderVersion = 1,
    bool ExpectsDirections = false,
    IReadOnlyList<ReminderDirectionPayload>? Directions = null);
