/*
 * Defines an immutable record that carries coaching advice text, live-room counters and optional
 * reminder details as one value.
 */
using System.Collections.Generic;

namespace LiveCoachAI.Windows;

/// <summary>
/// Every parameter from MomentumPraise onward has a default, so callers need only the first
/// nineteen. Reminders then start as phase "main", version 1, with no directions.
/// </summary>
internal sealed record RemoteAdvicePayload(
    string Room,
    string Advice,
    string DeepStrategy,
    string Diagnosis,
    string WhyItMatters,
    string NextMove,
    string TeleprompterLine,
    string Source,
    string LiveStatus,
    int Viewers,
    int Comments,
    int Likes,
    int Gifts,
    int? Heat,
    double? RevenueYuan,
    bool RevenueIsEstimated,
    string RevenueEstimateBasis,
    string RecentComment,
    long TimestampMs,
    string MomentumPraise = "",
    CoachVisualState? Visual = null,
    string ReminderId = "",
    string EventId = "",
    string TargetAudienceId = "",
    string EventType = "",
    int Priority = 0,
    long CreatedAtMs = 0,
    long ExpiresAtMs = 0,
    string ReminderPhase = "main",
    int ReminderVersion = 1,
    bool ExpectsDirections = false,
    IReadOnlyList<ReminderDirectionPayload>? Directions = null);
