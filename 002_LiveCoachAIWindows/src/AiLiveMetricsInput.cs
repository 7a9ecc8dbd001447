/*
 * Defines an immutable positional record that bundles one timestamped snapshot of live-session
 * counts, status text and four ranked lists into a single value.
 */
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Text.Json;

namespace LiveCoachAI.Windows;

/// <summary>
/// The counts and revenue estimate are nullable, so null stays distinct from zero. Record equality
/// compares members by value, but the four lists compare by reference.
/// </summary>
internal sealed record AiLiveMetricsInput(
    long TimestampMs,
    string Source,
    string SourceType,
    int? ViewerCount,
    int? TotalViewerCount,
    int? CommentCount,
    int? LikeCount,
    int? GiftCount,
    int? HeatCount,
    double? EstimatedRevenueYuan,
    string LiveStatus,
    string LiveSessionId,
    string LiveTitle,
    string LiveStartTime,
    string LiveDuration,
    string LiveIdentity,
    string LiveChannelName,
    string RawEngagement,
    string CommercePanelText,
    IReadOnlyList<AiCommercialRankInput> VisibleRank,
    IReadOnlyList<AiCommercialRankInput> RecentGifts,
    IReadOnlyList<AiCommercialRankInput> SessionGifts,
    IReadOnlyList<AiCommercialRankInput> OnlineAudience);
