/*
 * Carries one coaching advice message for a live room with its stream metrics and reminder
 * metadata, and picks which of several optional advice texts to display.
 */
using System.Text.Json;

namespace LiveCoachRelay;

/// <summary>
/// Unset reminder fields default to phase "main" and version 1, and revenue counts as estimated
/// unless the caller says otherwise.
/// </summary>
internal sealed record AdvicePublishRequest(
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
    string RevenueEstimateBasis = "estimate_non_settlement")
{
    /// <summary>
    /// Preference runs teleprompter line, advice, next move, then diagnosis; for example,
    /// TeleprompterLine "  " with Advice " Slow down " yields "Slow down".
    /// </summary>
    public string ResolvedAdvice => FirstNonEmpty(TeleprompterLine, Advice, NextMove, Diagnosis);

    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            // Whitespace-only values are skipped and the chosen one is trimmed, so all-blank input
            // returns "".
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }

        return "";
    }
}
