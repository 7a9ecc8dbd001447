/*
 * Immutable records that hold one captured view of a live stream: its titles, counts, estimated
 * revenue, status and lists of comments, gifts and audience entries.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace LiveCoachAI.Windows;

internal sealed record ChromeSnapshot(
  string? Title,
  string? LiveTitle,
  string? LiveStartTime,
  string? LiveDuration,
  string? LiveIdentity,
  string? LiveChannelName,
  string? LiveMethod,
  string? LiveSessionId,
  string? Text,
  int ViewerCount,
  int TotalViewerCount,
  int LikeCount,
  int GiftCount,
  int HeatCount,
  double EstimatedRevenueYuan,
  string? LiveStatus,
  IReadOnlyList<LiveCommentSnapshot> Comments,
  IReadOnlyList<LiveGiftSnapshot> Gifts,
  string? CommercePanelText,
  IReadOnlyList<LiveGiftSnapshot> RecentGifts,
  IReadOnlyList<LiveGiftSnapshot> SessionGifts,
  IReadOnlyList<LiveGiftSnapshot> OnlineAudience);

internal sealed record LiveCommentSnapshot(string Key, string? UserName, string? Level, string? Badges, string? Content, long? TimestampMs = null)
{
  /// <summary>
  /// Level and Badges are each left out, along with their trailing space, when null or whitespace.
  /// For example, Level "3", no badges, user "u1" and content "hi" give "Lv3 u1: hi". UserName and
  /// Content are not checked, so a null user gives ": hi".
  /// </summary>
  public string DisplayText =>
    $"{(string.IsNullOrWhiteSpace(Level) ? "" : $"Lv{Level} ")}{(string.IsNullOrWhiteSpace(Badges) ? "" : $"[{Badges}] ")}{UserName}: {Content}";
}
