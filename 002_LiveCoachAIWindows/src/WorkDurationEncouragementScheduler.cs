/*
 * Emits a praise update once for each newly completed hour of a live session, and a clearing
 * update when the praise has shown for ten minutes or the session changes. Observe keeps the
 * session id, the highest hour praised and the show time between calls, and Reset clears them.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace LiveCoachAI.Windows;

/// <summary>
/// Praises each completed hour of the live session once, from the page's "live.duration" text
/// ("01:02:03", "62:03" or "1小时2分3秒"); the praise is cleared after ten minutes or when the
/// session changes.
/// </summary>
internal sealed class WorkDurationEncouragementScheduler
{
    /// <summary>
    /// 600,000 ms is ten minutes.
    /// </summary>
    private const long DisplayMs = 600_000;
    /// <summary>
    /// "62:03" gives minutes 62 and seconds 3; "01:02:03" adds one hour.
    /// </summary>
    private static readonly Regex Clock = new(@"^(?:(\d+):)?(\d+):(\d+)$", RegexOptions.Compiled);
    /// <summary>
    /// Every part is optional, so an empty string also matches.
    /// </summary>
    private static readonly Regex Chinese = new(@"^(?:(\d+)\s*(?:小时|时))?\s*(?:(\d+)\s*分(?:钟)?)?\s*(?:(\d+)\s*秒)?$", RegexOptions.Compiled);
    private string sessionId = "";
    private int praisedHour;
    private long shownAtMs;

    public WorkDurationEncouragementUpdate Observe(string liveSessionId, string liveDuration, long timestampMs)
    {
        if (!string.Equals(sessionId, liveSessionId ?? "", StringComparison.Ordinal))
        {
            // A session change returns a clearing update only when praise is on screen. Otherwise
            // this call goes on and can praise the new session at once.
            var wasShown = shownAtMs > 0;
            Reset();
            sessionId = liveSessionId ?? "";
            if (wasShown)
            {
                return new WorkDurationEncouragementUpdate(true, "", 0, 0, "session_changed");
            }
        }
        var minutes = ParseMinutes(liveDuration);
        var hour = (int)(minutes / 60);
        // An empty session id is never praised. A jump from 0 to 3 hours praises hour 3 once and
        // skips hours 1 and 2.
        if (sessionId.Length > 0 && hour >= 1 && hour > praisedHour)
        {
            praisedHour = hour;
            shownAtMs = timestampMs;
            return new WorkDurationEncouragementUpdate(true, $"已经连续直播{hour}小时了，辛苦了，状态一直在线", hour, minutes, "hour_completed");
        }
        // Expiry is checked only in calls that did not just praise.
        if (shownAtMs > 0 && timestampMs - shownAtMs >= DisplayMs)
        {
            shownAtMs = 0;
            return new WorkDurationEncouragementUpdate(true, "", praisedHour, minutes, "display_expired");
        }
        return WorkDurationEncouragementUpdate.None;
    }

    public void Reset()
    {
        sessionId = "";
        praisedHour = 0;
        shownAtMs = 0;
    }

    /// <summary>
    /// Unreadable text gives 0 minutes, which never praises.
    /// </summary>
    private static double ParseMinutes(string text)
    {
        var value = (text ?? "").Trim();
        var match = Clock.Match(value);
        if (!match.Success)
        {
            match = Chinese.Match(value);
        }
        // The empty-string check is needed because the Chinese pattern matches "".
        if (!match.Success || value.Length == 0)
        {
            return 0;
        }
        double Part(int index) => match.Groups[index].Success ? double.Parse(match.Groups[index].Value, CultureInfo.InvariantCulture) : 0;
        // "1小时2分3秒" gives 60 + 2 + 3/60 = 62.05 minutes, which is hour 1.
        return Part(1) * 60 + Part(2) + Part(3) / 60;
    }
}
