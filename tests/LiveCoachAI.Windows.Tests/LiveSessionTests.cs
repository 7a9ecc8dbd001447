/*
 * Checks LiveCoachSession's page-text parsing and frame building, plus the WeChat dashboard probe
 * and signal mapper, all from fixed text with no network. One console text drives the first two
 * tests. ParsePageText turns it into figures, comments, gifts and panels, and BuildFrame turns a
 * parsed page into a SignalFrame whose KeywordMap carries counts and JSON lists. The frame test
 * reuses one LiveCoachSession, so comment deduplication and session-change detection depend on
 * call order. The last test feeds raw response bodies, including one that is not JSON, to
 * ParseSnapshot and then AddSignals.
 */
using LiveCoachAI.Windows;

namespace LiveCoachAI.Windows.Tests;

public sealed class LiveSessionTests
{
    // Text of the live console as Runtime.evaluate returns document.body.innerText.
    private const string Page = """
        视频号直播控制台
        直播标题：没事儿就来看看我~
        直播状态：直播中
        场次ID：live_a
        直播时长：00:59:04
        在线人数：1.2万
        累计观看：3,400
        点赞：860
        热度：2150
        礼物：3
        评论
        Lv38 [粉丝团] 晚风姐姐：又来了：今天想听真实经历
        Lv18 小暖：666
        礼物消息
        晚风姐姐 Lv38 送出 星光×3 300
        礼物榜
        1 晚风姐姐 Lv38 300
        本场礼物
        晚风姐姐 Lv38 星光×3 300
        在线观众
        晚风姐姐 Lv38
        商品
        福袋 1 个
        数据大屏
        峰值在线 12
        """;

    /// <summary>
    /// An API cache status with nothing fetched; frames built with it report wechat.api.status as
    /// "waiting".
    /// </summary>
    private static readonly WeChatApiCacheStatus Idle = new(false, null, null, 0, "");

    [Fact]
    public void PageTextGivesFiguresCommentsAndGifts()
    {
        var page = LiveCoachSession.ParsePageText("console", Page);

        // Session id, status and duration are read from their labelled lines as text.
        Assert.Equal(("live_a", "直播中", "00:59:04"), (page.LiveSessionId, page.LiveStatus, page.LiveDuration));
        // Abbreviated and grouped figures are normalised: 1.2万 becomes 12000 and 3,400 becomes
        // 3400.
        Assert.Equal((12000, 3400, 860, 2150, 3), (page.ViewerCount, page.TotalViewerCount, page.LikeCount, page.HeatCount, page.GiftCount));
        // Display text puts an ASCII colon after the name, while the full-width colon inside the
        // message stays as typed, so only the separator after the name is rewritten.
        Assert.Equal(new[] { "Lv38 [粉丝团] 晚风姐姐: 又来了：今天想听真实经历", "Lv18 小暖: 666" }, page.Comments.Select(c => c.DisplayText));
        var gift = Assert.Single(page.RecentGifts);
        // The unit price of 100 is derived from the total of 300 divided by a quantity of 3.
        Assert.Equal(("晚风姐姐", "Lv38", "星光", 3, 100, 300, "comment_gift"), (gift.UserName, gift.Level, gift.GiftName, gift.Quantity, gift.UnitPrice, gift.Value, gift.Source));
        // The rank list, this session's gifts, the online audience and the commerce panel each
        // yield exactly one entry from their sections.
        Assert.Equal(1, Assert.Single(page.Gifts).Rank);
        Assert.Equal("星光", Assert.Single(page.SessionGifts).GiftName);
        Assert.Equal("Lv38", Assert.Single(page.OnlineAudience).Level);
        Assert.Equal("福袋 1 个", page.CommercePanelText);
    }

    [Fact]
    public void FramesCountEachCommentOnceAndStartOverOnANewSession()
    {
        // One session carries comment and gift history across the four BuildFrame calls, so their
        // order matters.
        var session = new LiveCoachSession();
        var first = session.BuildFrame(LiveCoachSession.ParsePageText("console", Page), null, Idle, 1_000);
        // The same list plus one more identical "666": only that one is fresh; the gift keeps its first time.
        var second = session.BuildFrame(LiveCoachSession.ParsePageText("console", Page.Replace("Lv18 小暖：666", "Lv18 小暖：666\nLv18 小暖：666")), null, Idle, 2_000);
        // Changing only the session id starts over, so the comment count drops back to 2.
        var next = session.BuildFrame(LiveCoachSession.ParsePageText("console", Page.Replace("live_a", "live_b")), null, Idle, 3_000);
        // A three-digit level must still parse; the rank JSON checks for level_number 300.
        var highLevel = session.BuildFrame(LiveCoachSession.ParsePageText("console", Page.Replace("Lv38", "Lv300")), null, Idle, 4_000);

        string Key(SignalFrame frame, string key) => frame.KeywordMap[key];
        // The first frame counts as a session change because no frame came before it, and both
        // comments are fresh.
        Assert.Equal(("True", "2", "2"), (Key(first, "live.session_changed"), Key(first, "room.comment_count"), Key(first, "room.fresh_comment_count")));
        // The second frame has three comments seen in total, one of them fresh, and three visible
        // on the page.
        Assert.Equal(("False", "3", "1", "3"), (Key(second, "live.session_changed"), Key(second, "room.comment_count"), Key(second, "room.fresh_comment_count"), Key(second, "room.visible_comment_count")));
        // The gift repeated in the second page keeps the 1000 ms time of its first sighting, while
        // the new comment is stamped 2000.
        Assert.Contains("\"timestamp_ms\":1000", Key(second, "commerce.recent_gifts_json"));
        Assert.Contains("\"timestamp_ms\":2000", Key(second, "comment.events_json"));
        Assert.Equal(("True", "2", "live_b"), (Key(next, "live.session_changed"), Key(next, "room.comment_count"), Key(next, "live.session_id")));

        // Frames built from page text report their source as "metrics" and their source type as
        // "DevTools".
        Assert.Equal((12000, 860, 3, "直播中", "metrics", "DevTools"), (first.ViewerCount, first.LikeCount, first.GiftCount, first.LiveStatus, first.Source, first.SourceType));
        Assert.Equal("Lv18 小暖: 666", first.CommentList[^1]);
        // Metric keys hold the figures as strings, taken from the gift total, heat and cumulative
        // viewers.
        Assert.Equal(("300", "2150", "3400"), (Key(first, "metric.gift_wecoin"), Key(first, "metric.heat"), Key(first, "metric.total_viewers")));
        Assert.Contains("\"rank\":1", Key(first, "commerce.visible_rank_json"));
        Assert.Contains("\"level_number\":300", Key(highLevel, "commerce.visible_rank_json"));
        Assert.Equal(("waiting", "福袋 1 个"), (Key(first, "wechat.api.status"), Key(first, "commerce.panel_text")));
    }

    [Fact]
    public void DashboardBodiesFillTheSnapshotAndTheWeChatKeys()
    {
        var bodies = new[]
        {
            """{"data":{"current_online_watch_uv":9,"impressionUv":900}}""",
            """{"errCode":0,"data":{"currentOnlineWatchUv":11,"cumulativeHotQuota":2600}}""",
            """{"data":{"stepSeconds":"60","newWatchUv":[{"timestampSeconds":60,"value":4},{"timestampSeconds":120,"value":7}],"impressionUv":[{"timestampSeconds":120,"value":30}]}}""",
            """{"data":{"commentRate":{"windowMinutes":5,"lastWindowValue":"0.8%"},"messageCount":5,"rewardTotalAmountInWecoin":820}}""",
            "not json"
        };

        // The body that is not JSON is skipped without failing the parse.
        var snapshot = WeChatDashboardApiProbe.ParseSnapshot(bodies);
        var map = new Dictionary<string, string>();
        // With this cache status the mapper reports "ok" rather than "waiting".
        WeChatDashboardSignalMapper.AddSignals(map, snapshot, new WeChatApiCacheStatus(false, 1, 2, 4, ""));

        Assert.Equal((900, 30, "60"), (snapshot.Overview?.ImpressionUv, snapshot.Trend?.ImpressionUv?.Value, snapshot.Trend?.NewWatchUv?.StepSeconds));
        Assert.Equal("ok", map["wechat.api.status"]);
        // Two bodies give a current online count, 9 and 11; the mapped value is 11, the one from
        // the body with errCode 0.
        Assert.Equal("11", map["wechat.overview.current_online"]);
        Assert.Equal("2600", map["wechat.overview.hot_quota"]);
        // The one-minute new-watch key takes the later trend point (7 at 120 s), not the earlier
        // one.
        Assert.Equal("7", map["wechat.trend.new_watch_1m"]);
        // The rate keeps its text form "0.8%" and also gets a numeric key holding 0.008.
        Assert.Equal(("0.8%", "0.008"), (map["wechat.content.comment_rate_5m"], map["wechat.content.comment_rate_5m.last_window_float"]));
        Assert.Equal(("5", "820"), (map["wechat.live_msg.message_count"], map["wechat.live_msg.reward_wecoin"]));
        // A metric absent from every body gets no key at all, rather than an empty value.
        Assert.False(map.ContainsKey("wechat.trend.leave_1m"));
    }
}
