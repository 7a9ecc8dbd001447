/*
 * Declares immutable record types for parsed coaching advice, supplementary advice with reminder
 * directions, and a summary of repetition in recent comments.
 */
using System.Text.Json;

namespace LiveCoachAI.Windows;

/// <summary>
/// Confidence and ShouldInterrupt are nullable, so a missing value stays distinct from zero or
/// false; the last four text fields default to empty strings.
/// </summary>
internal sealed record FastCoachParsedAdvice(
    string Advice,
    string Reason,
    double? Confidence,
    string CooldownKey,
    string Scene,
    bool? ShouldInterrupt,
    string LiveRoomDiagnosis = "",
    string WhyItMatters = "",
    string NextMove = "",
    string TeleprompterLine = "");

internal sealed record FastCoachAuxiliaryAdvice(
    string ImmediateBenefit,
    string FollowUpDirection,
    string DeliveryCue,
    IReadOnlyList<ReminderDirectionPayload> Directions)
{
    /// <summary>
    /// One shared instance returned on every access, holding empty strings and an empty direction
    /// list.
    /// </summary>
    public static FastCoachAuxiliaryAdvice Empty { get; } = new(
        "",
        "",
        "",
        Array.Empty<ReminderDirectionPayload>());
}

internal sealed record FastCommentSignal(
    int RecentTotal,
    int UniqueMessageCount,
    string DominantMessage,
    int DominantCount,
    double DominantRatio,
    bool LikelyRepeatedPrompt,
    bool LikelyLotteryPrompt,
    double LotteryPromptConfidence,
    int CommandKeywordRepeatCount,
    string LotteryPromptReason,
    string Policy);
