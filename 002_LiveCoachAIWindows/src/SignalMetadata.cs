/*
 * Defines fixed string keys that name signals, six time-source labels and a nine-member state
 * enum, all as compile-time values with no behavior of their own. Signal keys are dotted lowercase
 * paths whose first segment groups them (system, room, comment, audio, provider, live, metric,
 * wechat, commerce), and the wechat keys add a second group segment such as api, live, overview,
 * trend, content or live_msg. Because these are const fields, each string is copied into every
 * place that reads it at compile time, so the text itself is the key's identity; every value here
 * is distinct.
 */
namespace LiveCoachAI.Windows;

internal static class SignalMetadata
{
    public const string Collecting = "system.collecting";
    /// <summary>
    /// The three room keys differ only in their last segment, so code that matches on the "room."
    /// prefix covers all of them.
    /// </summary>
    public const string CommentCount = "room.comment_count";
    public const string VisibleCommentCount = "room.visible_comment_count";
    public const string FreshCommentCount = "room.fresh_comment_count";
    /// <summary>
    /// This key, WeChatApiSnapshotJson and four of the five commerce keys end in _json; the suffix
    /// belongs to the key string and is not added or removed anywhere here.
    /// </summary>
    public const string CommentEventsJson = "comment.events_json";
    public const string HasAudioInput = "audio.has_input";
    public const string MicrophoneAvailable = "audio.microphone_available";
    public const string PageTitle = "provider.page_title";
    public const string ProviderError = "provider.error";
    public const string ProviderStatus = "provider.status";
    public const string RawEngagement = "provider.raw_engagement";
    public const string RawPageText = "provider.raw_page_text";
    public const string LiveSessionId = "live.session_id";
    public const string LiveTitle = "live.title";
    public const string LiveStartTime = "live.start_time";
    public const string LiveDuration = "live.duration";
    public const string LiveIdentity = "live.identity";
    public const string LiveChannelName = "live.channel_name";
    public const string LiveSessionChanged = "live.session_changed";
    public const string MetricTotalViewers = "metric.total_viewers";
    public const string MetricHeat = "metric.heat";
    public const string MetricGiftWecoin = "metric.gift_wecoin";
    public const string MetricEstimatedRevenueYuan = "metric.estimated_revenue_yuan";
    public const string MetricEstimatedRevenueBasis = "metric.estimated_revenue_basis";
    public const string WeChatApiStatus = "wechat.api.status";
    public const string WeChatApiRefreshing = "wechat.api.refreshing";
    /// <summary>
    /// The _ms suffix is part of the stored key, so renaming the constant leaves the key unchanged,
    /// while changing the string changes the key for every reader.
    /// </summary>
    public const string WeChatApiLastSuccessMs = "wechat.api.last_success_ms";
    public const string WeChatApiEndpointCount = "wechat.api.endpoint_count";
    public const string WeChatApiError = "wechat.api.error";
    public const string WeChatApiSnapshotJson = "wechat.api.snapshot_json";
    /// <summary>
    /// These six keys use the second segment "live", and the eight keys at WeChatLiveMsgCount use
    /// "live_msg"; a plain prefix test for "wechat.live" matches both sets, because
    /// "wechat.live_msg.like_count" starts with "wechat.live".
    /// </summary>
    public const string WeChatLiveObjectId = "wechat.live.object_id";
    public const string WeChatLiveId = "wechat.live.live_id";
    public const string WeChatAnchorNickname = "wechat.live.anchor_nickname";
    public const string WeChatLiveDescription = "wechat.live.description";
    public const string WeChatTagName = "wechat.live.tag_name";
    public const string WeChatIsShoppingEnabled = "wechat.live.is_shopping_enabled";
    /// <summary>
    /// The thirteen overview keys share the "wechat.overview." prefix and are told apart only by
    /// their last segment, for example current_online versus peak_online.
    /// </summary>
    public const string WeChatCurrentOnline = "wechat.overview.current_online";
    public const string WeChatCumulativeWatchUv = "wechat.overview.cumulative_watch_uv";
    public const string WeChatPeakOnline = "wechat.overview.peak_online";
    public const string WeChatAverageOnlinePerMinute = "wechat.overview.average_online_per_minute";
    public const string WeChatAverageWatchSeconds = "wechat.overview.average_watch_seconds";
    public const string WeChatImpressionUv = "wechat.overview.impression_uv";
    public const string WeChatImpressionPv = "wechat.overview.impression_pv";
    public const string WeChatCumulativeCommentPv = "wechat.overview.cumulative_comment_pv";
    public const string WeChatCumulativeCommentUv = "wechat.overview.cumulative_comment_uv";
    public const string WeChatCumulativeLikePv = "wechat.overview.cumulative_like_pv";
    public const string WeChatNewFollowUv = "wechat.overview.new_follow_uv";
    public const string WeChatRewardUv = "wechat.overview.reward_uv";
    public const string WeChatHotQuota = "wechat.overview.hot_quota";
    /// <summary>
    /// The _1m suffix on these six trend keys and the _5m suffix on the four content keys below are
    /// part of each key, so a metric taken over another window would need a new constant.
    /// </summary>
    public const string WeChatTrendOnline1m = "wechat.trend.online_1m";
    public const string WeChatTrendNewWatch1m = "wechat.trend.new_watch_1m";
    public const string WeChatTrendLeave1m = "wechat.trend.leave_1m";
    public const string WeChatTrendCommentUv1m = "wechat.trend.comment_uv_1m";
    public const string WeChatTrendLikePv1m = "wechat.trend.like_pv_1m";
    public const string WeChatTrendHotQuota1m = "wechat.trend.hot_quota_1m";
    public const string WeChatEffectiveEntryRate5m = "wechat.content.effective_entry_rate_5m";
    public const string WeChatAverageWatchSeconds5m = "wechat.content.average_watch_seconds_5m";
    public const string WeChatCommentRate5m = "wechat.content.comment_rate_5m";
    public const string WeChatLikeRate5m = "wechat.content.like_rate_5m";
    public const string WeChatLiveMsgCount = "wechat.live_msg.message_count";
    public const string WeChatLiveOnlineContactCount = "wechat.live_msg.online_contact_count";
    public const string WeChatLiveLikeCount = "wechat.live_msg.like_count";
    public const string WeChatLiveHeatValue = "wechat.live_msg.heat_value";
    public const string WeChatLiveRewardWecoin = "wechat.live_msg.reward_wecoin";
    public const string WeChatLiveRewardHeat = "wechat.live_msg.reward_heat";
    public const string WeChatLiveParticipantCount = "wechat.live_msg.participant_count";
    public const string WeChatPkBoardCount = "wechat.live_msg.pk_board_count";
    public const string CommercePanelText = "commerce.panel_text";
    public const string CommerceVisibleRankJson = "commerce.visible_rank_json";
    public const string CommerceRecentGiftsJson = "commerce.recent_gifts_json";
    public const string CommerceSessionGiftsJson = "commerce.session_gifts_json";
    public const string CommerceOnlineAudienceJson = "commerce.online_audience_json";

    /// <summary>
    /// These two audio keys are kept apart from HasAudioInput and MicrophoneAvailable, but they
    /// share the "audio." prefix, so a prefix match on "audio." returns all four.
    /// </summary>
    public const string SilentTooLong = "audio.silent_too_long";
    public const string VolumeLow = "audio.volume_low";
}

/// <summary>
/// Six short lowercase labels with no dotted segments; System holds "system", which equals the
/// first segment of the Collecting key but is a separate constant.
/// </summary>
internal static class TimeSources
{
    public const string Video = "video";
    public const string Audio = "audio";
    public const string Metrics = "metrics";
    public const string Window = "window";
    public const string Advice = "advice";
    public const string System = "system";
}

/// <summary>
/// Members take the implicit values 0 through 8 in declaration order, so Idle is the default of an
/// unset field, and inserting or reordering a member shifts the numbers of all members after it,
/// including ErrorOffline at 8.
/// </summary>
internal enum WarmLightSpiritState
{
    Idle,
    Receiving,
    Thinking,
    Remind,
    Combined,
    Praise,
    Urgent,
    Quiet,
    ErrorOffline
}
