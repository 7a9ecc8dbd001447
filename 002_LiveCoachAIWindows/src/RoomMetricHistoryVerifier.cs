/*
 * Checks the room-metric history by feeding three made-up frames into a FastCoachAnalyzer, then
 * exporting the recent-changes window against a fourth frame and comparing the JSON fields to
 * hand-computed values. It prints a pass/fail summary and returns it as an exit code.
 */
using System.Text.Json;

namespace LiveCoachAI.Windows;

/// <summary>
/// Synthetic verification for the rolling room-metric history. It only feeds made-up frames
/// and never reads a live account or network capture.
/// </summary>
internal static class RoomMetricHistoryVerifier
{
    public static int Run()
    {
        // Timestamps are Unix milliseconds. The first frame sits exactly 300 seconds back, which
        // matches the expected window_seconds of 300.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var analyzer = new FastCoachAnalyzer(Path.Combine(Environment.CurrentDirectory, "outputs", "room-metric-history-verifier"), null);
        analyzer.ObserveRoomMetrics(Frame(now - 300_000, 12, 1_000, 2_000, 100, 3_000, 80, 5));
        analyzer.ObserveRoomMetrics(Frame(now - 180_000, 17, 1_060, 2_100, 100, 3_050, 82, 5));
        analyzer.ObserveRoomMetrics(Frame(now - 60_000, 23, 1_140, 2_300, 300, 3_180, 91, 6));
        // The export frame is the newest sample, so each delta is last minus first: online
        // 25−12=13, heat 2420−2000=420, gift heat 500−100=400, comments 97−80=17, follows 7−5=2.
        var json = analyzer.ExportRecentRoomChangesForVerification(Frame(now, 25, 1_180, 2_420, 500, 3_260, 97, 7));
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var delta = root.GetProperty("delta_since_baseline");
        var checks = new Dictionary<string, bool>
        {
            ["history_available"] = root.GetProperty("history_status").GetString() == "available",
            ["window_is_300_seconds"] = root.GetProperty("window_seconds").GetInt64() == 300,
            ["four_samples_retained"] = root.GetProperty("sample_count").GetInt32() == 4,
            ["online_delta_is_13"] = delta.GetProperty("realtime_viewers").GetInt32() == 13,
            ["heat_delta_is_420"] = delta.GetProperty("heat").GetInt32() == 420,
            ["gift_heat_delta_is_400"] = delta.GetProperty("session_gift_heat").GetInt32() == 400,
            ["comment_delta_is_17"] = delta.GetProperty("cumulative_comment_pv").GetInt32() == 17,
            ["follow_delta_is_2"] = delta.GetProperty("new_follow_uv").GetInt32() == 2
        };
        var passed = checks.Count(item => item.Value);
        Console.WriteLine(JsonSerializer.Serialize(new { passed, total = checks.Count, checks, window = JsonSerializer.Deserialize<object>(json) }));
        // The method returns 0 only when every check passes and 1 otherwise.
        return passed == checks.Count ? 0 : 1;
    }

    /// <summary>
    /// Online is written both to the frame's first argument and to the current_online field. Likes
    /// are only passed positionally, and the cumulative viewer count is never checked.
    /// </summary>
    private static SignalFrame Frame(long at, int online, int cumulative, int heat, int giftHeat, int likes, int comments, int follows)
    {
        var fields = new Dictionary<string, string>
        {
            ["live.session_id"] = "room-metric-history-verifier",
            ["wechat.overview.current_online"] = online.ToString(),
            ["wechat.overview.cumulative_watch_uv"] = cumulative.ToString(),
            ["wechat.overview.hot_quota"] = heat.ToString(),
            ["wechat.live_msg.reward_heat"] = giftHeat.ToString(),
            ["wechat.overview.cumulative_comment_pv"] = comments.ToString(),
            ["wechat.overview.new_follow_uv"] = follows.ToString()
        };
        // The time bucket comes from the same timestamp, so bucketing follows the synthetic clock.
        return new SignalFrame(
            online, Array.Empty<string>(), likes, 0, "直播中",
            fields, at, TimeSyncEngine.GetTimeBucket(at), "system", nameof(RoomMetricHistoryVerifier));
    }
}
