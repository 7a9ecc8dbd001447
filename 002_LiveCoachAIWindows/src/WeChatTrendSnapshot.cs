/*
 * Immutable records hold one reading of live-stream statistics: the trend snapshot groups an
 * optional point per metric, and the message snapshot holds counts and totals.
 */
namespace LiveCoachAI.Windows;

internal sealed record WeChatTrendSnapshot(
    WeChatTrendPoint? OnlineWatchUv,
    WeChatTrendPoint? NewWatchUv,
    WeChatTrendPoint? LeavedWatchUv,
    WeChatTrendPoint? ImpressionUv,
    WeChatTrendPoint? NewFollowUv,
    WeChatTrendPoint? CommentUv,
    WeChatTrendPoint? CommentPv,
    WeChatTrendPoint? SharingUv,
    WeChatTrendPoint? SharingPv,
    WeChatTrendPoint? RewardUv,
    WeChatTrendPoint? HotQuota,
    WeChatTrendPoint? LikePv);

/// <summary>
/// Every field may be null, and the step length is kept as text rather than a number.
/// </summary>
internal sealed record WeChatTrendPoint(
    long? TimestampSeconds,
    int? Value,
    string? StepSeconds);

/// <summary>
/// The three counts and the participant count are always set, while the other values are nullable
/// and so can stay unset rather than zero.
/// </summary>
internal sealed record WeChatLiveMessageSnapshot(
    int MessageCount,
    int OnlineContactCount,
    string? LiveId,
    int? LiveStatus,
    int? LikeCount,
    int? HeatValue,
    int? LiveHeatValue,
    int? RewardTotalAmountInWecoin,
    int? RewardTotalAmountInHeat,
    int? CurrentParticipantCount,
    int? CurrentLikeCount,
    int NewPkMicInfoCount,
    int NewPkMicInfoForBoardCount);
