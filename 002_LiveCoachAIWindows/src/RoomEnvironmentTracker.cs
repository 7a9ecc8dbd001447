/*
 * Keeps a rolling 90-second history of room snapshots and, when a high-value scene gate fires,
 * turns the event, its comments and frame metrics into a room-environment hint. Record and Analyze
 * share one queue under a lock; each prunes it against the timestamp of the frame it is given.
 * Analyze diffs the current frame against the oldest retained sample, then checks rules in a fixed
 * order, so the first match wins. An Empty insight with mode "ignore" comes back when nothing
 * matches.
 */
using System.Globalization;

namespace LiveCoachAI.Windows;

internal sealed class RoomEnvironmentTracker
{
    /// <summary>
    /// Samples older than this many milliseconds, measured from the newest timestamp seen, are
    /// discarded.
    /// </summary>
    private const long WindowMs = 90_000;
    private readonly object sync = new();
    private readonly Queue<RoomFrameSample> samples = new();

    public void Record(SignalFrame frame)
    {
        lock (sync)
        {
            samples.Enqueue(RoomFrameSample.From(frame));
            // Pruning uses the incoming frame's own timestamp, so the window follows frame time
            // rather than wall-clock time.
            Prune(frame.TimestampMs);
        }
    }

    public RoomEnvironmentInsight Analyze(SignalFrame currentFrame, HighValueSceneGateDecision decision)
    {
        RoomFrameSample[] values;
        lock (sync)
        {
            Prune(currentFrame.TimestampMs);
            // The queue is copied inside the lock, so the rest of the analysis works on a stable
            // snapshot without holding the lock.
            values = [.. samples];
        }

        if (values.Length == 0)
        {
            values = [RoomFrameSample.From(currentFrame)];
        }

        var current = RoomFrameSample.From(currentFrame);
        // The queue is oldest-first, so this picks the oldest sample still within 90 seconds of
        // the current frame. The deltas therefore span roughly the whole window.
        var reference = values.FirstOrDefault(sample => current.TimestampMs - sample.TimestampMs <= WindowMs) ?? values[0];
        // Viewer change may be negative. The three counters below are clamped at zero, so a reset
        // or a drop never reports a negative gain.
        var viewerDelta = current.ViewerCount - reference.ViewerCount;
        var commentDelta = Math.Max(0, current.CommentCount - reference.CommentCount);
        var likeDelta = Math.Max(0, current.LikeCount - reference.LikeCount);
        var giftDelta = Math.Max(0, current.GiftValue - reference.GiftValue);
        // These local builders capture the four deltas, so every returned insight carries them,
        // even when it is empty.
        RoomEnvironmentInsight Empty(string reason) => new(
            "none", "", "", "", reason, Array.Empty<string>(), 0,
            viewerDelta, commentDelta, likeDelta, giftDelta,
            0, 0.0, "", "", "", "",
            "ignore", "", 0, 0, "");
        RoomEnvironmentInsight Build(
            string code,
            string diagnosis,
            string mode,
            string secondaryGoal,
            int severity,
            int confidence,
            int relevance,
            string evidenceSummary) => new(
                code,
                diagnosis,
                secondaryGoal,
                secondaryGoal,
                "",
                Array.Empty<string>(),
                confidence,
                viewerDelta,
                commentDelta,
                likeDelta,
                giftDelta,
                0,
                0.0,
                "",
                "",
                "",
                "",
                mode,
                secondaryGoal,
                relevance,
                severity,
                evidenceSummary);

        // The target text is appended last, so phrase checks see the context comments and the
        // target together.
        var allComments = string.Join("\n", (decision.ContextComments ?? Array.Empty<string>()).Append(decision.TargetText));
        var trigger = decision.TriggerType ?? "";
        var giftEvent = trigger.Contains("gift", StringComparison.OrdinalIgnoreCase)
            || trigger.Contains("support", StringComparison.OrdinalIgnoreCase);
        var departureEvent = trigger.Contains("departure", StringComparison.OrdinalIgnoreCase);

        if (!decision.ShouldTrigger || departureEvent)
        {
            return Empty(departureEvent ? "departure event ignores unrelated room pain" : "no high-value event");
        }

        // A gift or support event whose comments contain any of these phrases, matched
        // case-insensitively as substrings, is treated as a request to skip drawn-out thanks.
        if (giftEvent && ContainsAny(allComments, "别谢", "不用谢", "别一直谢", "继续讲", "接着讲", "后面呢", "礼物收到就行"))
        {
            return Build("gift_content_continuity", "送礼人明确不希望感谢打断内容", "explicit", "轻接这次支持，马上回到对方正在追的内容主线", 88, 95, 100, "目标观众明确表示不希望感谢打断内容");
        }

        var newWatch = ReadInt(currentFrame, "wechat.trend.new_watch_1m");
        var leave = ReadInt(currentFrame, "wechat.trend.leave_1m");
        // Example: 8 new entrants give Ceiling(4.8) = 5, so 5 or more leaves count as a leak.
        // Missing keys read as 0, which never reaches the 5-entrant minimum.
        var leaking = newWatch >= 5 && leave >= Math.Ceiling(newWatch * 0.6);
        if (giftEvent && leaking)
        {
            return Build("traffic_leak_sidecar", "当前进房后的流失较明显", "side", "承接要短，接完立即回到一个不需要前情也能听懂的内容切口", 68, 82, 66, $"近1分钟新进{newWatch}人、离开{leave}人");
        }

        if (string.Equals(trigger, "high_value_question", StringComparison.Ordinal))
        {
            var averageWatch = ReadDouble(currentFrame, "wechat.content.average_watch_seconds_5m.last_window_float");
            var commentRate = ReadDouble(currentFrame, "wechat.content.comment_rate_5m.last_window_float");
            // Both metrics default to 0 when absent. A missing watch time therefore fails the
            // 60-second test, and this rule needs real data to fire.
            if (averageWatch >= 60 && commentRate >= 0 && commentRate <= 0.01)
            {
                return Build(
                    "quiet_watch_question_bridge",
                    "观众愿意停留但开口压力较高",
                    "side",
                    "回答目标问题后，把观点轻轻扩给全场，留一个低压力的参与入口",
                    58,
                    76,
                    72,
                    $"近5分钟平均停留{FormatSeconds(averageWatch)}、评论率{FormatPercent(commentRate)}");
            }
        }

        return Empty("room signal is weak or unrelated to this event");
    }

    private void Prune(long nowMs)
    {
        // Removal stops at the first sample from the front that is still inside the window.
        while (samples.Count > 0 && nowMs - samples.Peek().TimestampMs > WindowMs)
        {
            samples.Dequeue();
        }
        // A hard cap of 160 entries bounds memory even when frames arrive faster than the window
        // clears them.
        while (samples.Count > 160)
        {
            samples.Dequeue();
        }
    }

    private static bool ContainsAny(string text, params string[] terms) =>
        terms.Any(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Missing or unparsable values become 0, which callers treat as "no signal".
    /// </summary>
    private static int ReadInt(SignalFrame frame, string key) =>
        frame.KeywordMap.TryGetValue(key, out var raw) && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;

    private static double ReadDouble(SignalFrame frame, string key) =>
        frame.KeywordMap.TryGetValue(key, out var raw) && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;

    /// <summary>
    /// Example: 72.46 becomes "72.5秒" and 60.0 becomes "60秒".
    /// </summary>
    private static string FormatSeconds(double value) =>
        Math.Round(value, 1).ToString("0.#", CultureInfo.InvariantCulture) + "秒";

    /// <summary>
    /// The input is a fraction, so 0.005 becomes "0.5%".
    /// </summary>
    private static string FormatPercent(double value) =>
        (value * 100).ToString("0.#", CultureInfo.InvariantCulture) + "%";

    private sealed record RoomFrameSample(
        long TimestampMs,
        int ViewerCount,
        int CommentCount,
        int LikeCount,
        int GiftValue)
    {
        public static RoomFrameSample From(SignalFrame frame)
        {
            var commentCount = ReadInt(frame, "room.comment_count");
            var giftValue = ReadInt(frame, "metric.gift_wecoin");
            return new RoomFrameSample(
                frame.TimestampMs,
                frame.ViewerCount,
                commentCount > 0 ? commentCount : frame.CommentList.Count,
                frame.LikeCount,
                giftValue > 0 ? giftValue : frame.GiftCount);
        }
    }
}
