/*
 * Holds one read of a live-stream dashboard as an immutable record, with every value set only
 * while the object is built through init accessors. Nullable numbers and flags keep a missing
 * value apart from zero or false, while text fields start as empty strings instead of null.
 */
namespace LiveCoachAI.Windows;

internal sealed record WeChatDashboardSnapshot
{
    /// <summary>
    /// Null here means the live state is unknown, which is a different case from false.
    /// </summary>
    public bool? IsLiving { get; init; }
    public string TagName { get; init; } = "";
    public bool? IsShoppingEnabled { get; init; }
    public int? FrontendVersion { get; init; }
    public string ExportId { get; init; } = "";
    public string LiveObjectId { get; init; } = "";
    public long? LiveCreateTime { get; init; }
    public long? LiveEndTime { get; init; }
    public string AnchorNickname { get; init; } = "";
    public string LiveDescription { get; init; } = "";
    public int? CumulativeAudienceCount { get; init; }
    public int? NewFollowCount { get; init; }
    public int? TotalPayUserCount { get; init; }
    public int? TotalPayOrderCount { get; init; }
    public int? TotalClickUserCount { get; init; }
    public int? TotalClickCount { get; init; }
    /// <summary>
    /// Money amounts use decimal for exact figures, while the ratio fields use double.
    /// </summary>
    public decimal? TotalGmv { get; init; }
    public decimal? EstimateCommission { get; init; }
    public decimal? ActualCommission { get; init; }
    public double? AudiencePayRatio { get; init; }
    public double? ClickPayRatio { get; init; }
    public decimal? CustomerPrice { get; init; }
    public double? RefundRate { get; init; }
    /// <summary>
    /// Each nested section stays null when it is absent.
    /// </summary>
    public WeChatDashboardOverview? Overview { get; init; }
    public WeChatTrendSnapshot? Trend { get; init; }
    public WeChatLiveMessageSnapshot? LiveMessage { get; init; }
    /// <summary>
    /// These four rates share one comparison type.
    /// </summary>
    public WeChatComparisonMetric? EffectiveEntryRate { get; init; }
    public WeChatComparisonMetric? AverageWatchSeconds { get; init; }
    public WeChatComparisonMetric? CommentRate { get; init; }
    public WeChatComparisonMetric? LikeRate { get; init; }
    /// <summary>
    /// Each count stays null until set, so null and zero mean different things.
    /// </summary>
    public int? AlertSourceMetricCount { get; init; }
    public int? AlertMetricCount { get; init; }
    public int? ViolationItemCount { get; init; }
    public int? PunishmentSuggestionCount { get; init; }
    public int? DashboardMarkerCount { get; init; }
    public int? LotteryCount { get; init; }
    public int? NotificationUnreadCount { get; init; }
    public int? NotificationCount { get; init; }
}
