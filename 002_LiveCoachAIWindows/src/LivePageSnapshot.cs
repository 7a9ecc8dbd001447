/*
 * Holds one mutable snapshot of a live page: readiness, counters, session details, page text, and
 * lists of comments, gifts and audience entries. It has no behavior of its own. Every string
 * starts empty except LiveStatus, and every list starts as a new empty list, so readers need no
 * null checks unless a caller assigns null.
 */
using System.Collections.Generic;

namespace LiveCoachAI.Windows;
internal sealed class LivePageSnapshot
{
    public bool LivePageReady { get; set; }
    public string Title { get; set; } = "";
    public int ViewerCount { get; set; }
    public int TotalViewerCount { get; set; }
    public int LikeCount { get; set; }
    public int GiftCount { get; set; }
    public int HeatCount { get; set; }
    public double EstimatedRevenueYuan { get; set; }
    public string LiveTitle { get; set; } = "";
    public string LiveStartTime { get; set; } = "";
    public string LiveDuration { get; set; } = "";
    public string LiveIdentity { get; set; } = "";
    public string LiveChannelName { get; set; } = "";
    public string LiveMethod { get; set; } = "";
    public string LiveSessionId { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>
    /// Stays "unknown" until a status is assigned.
    /// </summary>
    public string LiveStatus { get; set; } = "unknown";
    public List<LiveCommentSnapshot> Comments { get; set; } = new();
    public List<LiveGiftSnapshot> Gifts { get; set; } = new();
    public string CommercePanelText { get; set; } = "";
    public List<LiveGiftSnapshot> RecentGifts { get; set; } = new();
    public List<LiveGiftSnapshot> SessionGifts { get; set; } = new();
    /// <summary>
    /// Audience entries reuse the gift snapshot type.
    /// </summary>
    public List<LiveGiftSnapshot> OnlineAudience { get; set; } = new();
}
