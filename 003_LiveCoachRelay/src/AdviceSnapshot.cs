/*
 * Immutable record holding one advice update for a room: the advice text, live counts, timestamps
 * and a sequence number, plus reminder fields that fall back to defaults when left out.
 */
using System.Text.Json;

namespace LiveCoachRelay;

/// <summary>
/// Callers must pass the first fifteen values. Heat and RevenueYuan may be null, Directions is null
/// unless given, and revenue counts as estimated unless told otherwise.
/// </summary>
internal sealed record AdviceSnapshot(
    string Room,
    string Advice,
    string DeepStrategy,
    string Source,
    string LiveStatus,
    int Viewers,
    int Comments,
    int Likes,
    int Gifts,
    int? Heat,
    double? RevenueYuan,
    string RecentComment,
    long TimestampMs,
    DateTimeOffset UpdatedAtUtc,
    long Sequence,
    string Diagnosis = "",
    string WhyItMatters = "",
    string NextMove = "",
    string TeleprompterLine = "",
    string MomentumPraise = "",
    JsonElement? Visual = null,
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
    IReadOnlyList<ReminderDirectionSnapshot>? Directions = null,
    bool RevenueIsEstimated = true,
    string RevenueEstimateBasis = "estimate_non_settlement");
