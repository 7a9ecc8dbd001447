
/*
 * Collects timestamped transcript, motion and room-signal evidence in three queues and condenses
 * it into a snapshot of recent activity. Each Observe method adds one entry under a shared lock,
 * then drops entries more than 120 seconds older than the newly observed timestamp. GetSnapshot
 * prunes against the caller's clock and mostly looks at the last 30 seconds. Pruning only removes
 * from the front of each queue, so it relies on entries arriving roughly in time order. Reset
 * empties all three queues.
 */
namespace LiveCoachAI.Windows;

internal sealed class CoachEvidenceWindow
{
    private readonly object sync = new();
    private readonly Queue<CoachAudioEvidence> audio = [];
    private readonly Queue<CoachMotionEvidence> motion = [];
    private readonly Queue<CoachRoomEvidence> room = [];
    /// <summary>
    /// All windows are in milliseconds: 120 s of retention, 30 s for "recent" figures, and 7 s for
    /// the speaking-now check.
    /// </summary>
    private const long RetentionMs = 120_000;
    private const long RecentMs = 30_000;
    private const long SpeakingNowMs = 7_000;

    public void Reset()
    {
        lock (sync)
        {
            audio.Clear();
            motion.Clear();
            room.Clear();
        }
    }

    public void ObserveTranscript(AudioTranscriptRecord record)
    {
        // Prefers the segment end time and falls back to the completion time. If neither is
        // positive, the record is dropped without being stored.
        var timestamp = record.SegmentEndTimestampMs > 0 ? record.SegmentEndTimestampMs : record.CompletedTimestampMs;
        if (timestamp <= 0) return;
        lock (sync)
        {
            audio.Enqueue(new CoachAudioEvidence(
                timestamp,
                record.TranscriptText?.Trim() ?? "",
                record.TranscriptStatus ?? "",
                record.SpeakerRole ?? "unknown",
                record.SpeakerRoleConfidence,
                record.VoiceprintSimilarity,
                record.SilenceRatio,
                record.RmsVolume,
                record.SegmentDurationMs));
            Prune(timestamp);
        }
    }

    public void ObserveHeartbeat(HeartbeatFrame frame)
    {
        lock (sync)
        {
            motion.Enqueue(new CoachMotionEvidence(frame.TimestampMs, frame.MotionLevel));
            Prune(frame.TimestampMs);
        }
    }

    public void ObserveSignalFrame(SignalFrame frame)
    {
        // Missing or unparsable keys give 0, so the comment list below can still supply the
        // counts.
        var freshComments = GetInt(frame, "room.fresh_comment_count");
        var visibleComments = GetInt(frame, "room.visible_comment_count");
        lock (sync)
        {
            // The comment list sets a floor for both counts. For example, with no keywords and 3
            // listed comments, this stores fresh = 1 and visible = 3.
            room.Enqueue(new CoachRoomEvidence(
                frame.TimestampMs,
                Math.Max(freshComments, frame.CommentList.Count > 0 ? 1 : 0),
                Math.Max(visibleComments, frame.CommentList.Count),
                frame.GiftCount,
                frame.ViewerCount));
            Prune(frame.TimestampMs);
        }
    }

    public CoachEvidenceSnapshot GetSnapshot(long now)
    {
        lock (sync)
        {
            Prune(now);
            // The window check also rejects entries stamped after now, because their age comes out
            // negative.
            var successful = audio
                .Where(item => now - item.TimestampMs is >= 0 and <= RecentMs)
                .Where(IsSuccessfulSpeech)
                .ToArray();
            var anchor = successful.Where(IsReliableAnchor).ToArray();
            var otherVoice = successful
                .Where(item => string.Equals(item.Role, "other_voice_like", StringComparison.OrdinalIgnoreCase))
                .Where(item => item.RoleConfidence >= 0.55)
                .ToArray();
            // The queue keeps arrival order, so the last anchor segment is the newest one that was
            // received.
            var latestSuccessful = anchor.LastOrDefault();
            var recentMotion = motion
                .Where(item => now - item.TimestampMs is >= 0 and <= RecentMs)
                .ToArray();
            var recentRoom = room.Where(item => now - item.TimestampMs is >= 0 and <= RecentMs).ToArray();
            var anchorLast30 = Trim(string.Join(" ", anchor.Select(item => item.Text)), 260);
            // The context text reaches back over the full 120 s retention window, not just the
            // recent 30 s, and is capped at 320 characters.
            var recentContext = Trim(string.Join(" ",
                audio.Where(item => now - item.TimestampMs is >= 0 and <= RetentionMs)
                    .Where(IsReliableAnchor)
                    .Select(item => item.Text)), 320);
            // Speaking-now is true only when the newest anchor segment ended within 7 s and its
            // silence ratio is below 0.62. Averages are null when there are no anchor segments or
            // no motion samples, but the summary string shows -1 in those cases.
            return new CoachEvidenceSnapshot(
                now,
                anchor.Length,
                anchor.Sum(item => item.Text.Length),
                anchor.Sum(item => Math.Max(0, item.DurationMs)),
                anchor.Length == 0 ? null : Math.Round(anchor.Average(item => item.SilenceRatio), 3),
                anchor.Length == 0 ? null : Math.Round(anchor.Average(item => item.RmsVolume), 4),
                latestSuccessful is not null && now - latestSuccessful.TimestampMs is >= 0 and <= SpeakingNowMs && latestSuccessful.SilenceRatio < 0.62,
                otherVoice.Length,
                recentRoom.Select(item => item.FreshComments).DefaultIfEmpty(0).Max(),
                recentRoom.Select(item => item.VisibleComments).DefaultIfEmpty(0).Max(),
                recentRoom.Select(item => item.GiftCount).DefaultIfEmpty(0).Max(),
                recentMotion.Length == 0 ? null : Math.Round(recentMotion.Average(item => item.MotionLevel), 3),
                anchorLast30,
                recentContext,
                $"anchorSegments={anchor.Length}; anchorChars={anchor.Sum(item => item.Text.Length)}; anchorSpeechMs={anchor.Sum(item => Math.Max(0, item.DurationMs))}; otherVoice={otherVoice.Length}; freshComments={recentRoom.Select(item => item.FreshComments).DefaultIfEmpty(0).Max()}; silence={(anchor.Length == 0 ? -1 : anchor.Average(item => item.SilenceRatio)):0.000}; motion={(recentMotion.Length == 0 ? -1 : recentMotion.Average(item => item.MotionLevel)):0.000}");
        }
    }

    /// <summary>
    /// Removes entries from the front until the first remaining entry is at most 120 s older than
    /// now. Anything queued behind an older entry survives until that entry is removed.
    /// </summary>
    private void Prune(long now)
    {
        while (audio.Count > 0 && now - audio.Peek().TimestampMs > RetentionMs) audio.Dequeue();
        while (motion.Count > 0 && now - motion.Peek().TimestampMs > RetentionMs) motion.Dequeue();
        while (room.Count > 0 && now - room.Peek().TimestampMs > RetentionMs) room.Dequeue();
    }

    /// <summary>
    /// The status must be exactly "Success" (case-sensitive), while the role check ignores case.
    /// </summary>
    private static bool IsSuccessfulSpeech(CoachAudioEvidence item)
    {
        return string.Equals(item.Status, "Success", StringComparison.Ordinal)
            && !string.Equals(item.Role, "not_speech", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null confidence or similarity compares false against its threshold, so such segments are
    /// never counted as anchor speech. Segments with one-character text are also rejected.
    /// </summary>
    private static bool IsReliableAnchor(CoachAudioEvidence item)
    {
        var anchorRole = string.Equals(item.Role, "anchor_like", StringComparison.OrdinalIgnoreCase);
        if (IsSuccessfulSpeech(item) && anchorRole)
        {
            return item.RoleConfidence >= 0.72 && item.VoiceprintSimilarity >= 0.91 && item.Text.Length >= 2;
        }
        return false;
    }

    private static int GetInt(SignalFrame frame, string key)
    {
        return frame.KeywordMap.TryGetValue(key, out var raw) && int.TryParse(raw, out var value) ? value : 0;
    }

    /// <summary>
    /// Line breaks become spaces before the text is cut. For example, a 300-character join trimmed
    /// to 260 keeps its first 260 characters.
    /// </summary>
    private static string Trim(string value, int maxLength)
    {
        var compact = (value ?? "").ReplaceLineEndings(" ").Trim();
        return compact.Length <= maxLength ? compact : compact[..maxLength];
    }

    /// <summary>
    /// Stores the transcript fields that the filters need, with a missing role already replaced by
    /// "unknown".
    /// </summary>
    private sealed record CoachAudioEvidence(
        long TimestampMs,
        string Text,
        string Status,
        string Role,
        double? RoleConfidence,
        double? VoiceprintSimilarity,
        double SilenceRatio,
        double RmsVolume,
        long DurationMs);

    private sealed record CoachMotionEvidence(long TimestampMs, double MotionLevel);

    /// <summary>
    /// The viewer count is stored but not used by the snapshot.
    /// </summary>
    private sealed record CoachRoomEvidence(long TimestampMs, int FreshComments, int VisibleComments, int GiftCount, int ViewerCount);
}
