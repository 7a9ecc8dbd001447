/*
 * Holds one set of dashboard counters as an immutable positional record.
 */
namespace LiveCoachAI.Windows;

/// <summary>
/// Each of the 21 values is a nullable int, so any metric can be absent on its own, and record
/// equality compares all 21, nulls included.
/// </summary>
internal sealed record WeChatDashboardOverview(
    int? CurrentOnlineWatchUv,
    int? CumulativeWatchUv,
    int? AverageWatchSecondsPerAudience,
    int? CumulativeWatchPv,
    int? AdsCumulativeWatchPv,
    int? PromotionCumulativeWatchPv,
    int? CumulativeNewFollowUv,
    int? CumulativeNewFansClubUv,
    int? CumulativeCommentUv,
    int? CumulativeCommentPv,
    int? CumulativeSharingUv,
    int? CumulativeSharingPv,
    int? CumulativeRewardUv,
    int? CumulativeHotQuota,
    int? CumulativeRewardAmountInHeatAnchor,
    int? CumulativeLikePv,
    int? PeakOnlineWatchUv,
    int? AverageOnlineWatchUvPerMinute,
    int? ImpressionUv,
    int? ImpressionPv,
    int? LikeUv);
