namespace LiveCoachAI.Windows;

/// <summary>
/// What the host said lately: any host speech in the last two minutes, the newest host line and
/// when it ended, and whether the host or another voice spoke within the last 3 s.
/// </summary>
internal sealed record AnchorSemanticSnapshot(
    bool HasAnchorSpeech,
    string LatestAnchorText,
    int RecentAnchorSegmentCount,
    long LatestAnchorSpeechMs,
    bool IsAnchorRecentlySpeaking,
    bool IsOtherVoiceRecentlySpeaking,
    double Confidence)
{
    public static AnchorSemanticSnapshot Empty { get; } = new(false, "", 0, 0, false, false, 0);
}

/// <summary>
/// Keeps ten minutes of classified transcripts and 30 s of picture motion, and reads from them
/// whether a solo room went quiet (content void) or speech stopped after a round (gap).
/// </summary>
internal sealed class ContentFlowTracker
{
    private const long WindowMs = 30_000;
    private const long MemoryMs = 600_000;
    private const long RecentSpeechMs = 3_000;
    private static readonly string[] ConfusionWords = ["什么意思", "听不懂", "没懂", "啥意思", "没听清"];
    private readonly object sync = new();
    private readonly List<Speech> speech = [];
    private readonly List<(long TimestampMs, double Motion)> motion = [];

    /// <summary>
    /// Host speech is what the classifier confirms as the host, or any speech from the host's own
    /// dry microphone; confirmed guests count as the other voice; songs and noise are ignored.
    /// </summary>
    public void ObserveTranscript(AudioTranscriptRecord record)
    {
        var kind = AudioContentKindClassifier.Classify(record);
        var anchor = kind == "anchor_speech" || kind == "uncertain_speech" && AudioVoiceprintService.IsExplicitDryMicrophoneSource(record.Source);
        if (!anchor && kind != "guest_speech")
        {
            return;
        }
        var end = record.SegmentEndTimestampMs > 0 ? record.SegmentEndTimestampMs : record.CompletedTimestampMs;
        lock (sync)
        {
            speech.Add(new Speech(end, anchor, record.TranscriptText.Trim(), record.SpeakerRoleConfidence ?? 0, record.SilenceRatio));
            speech.RemoveAll(item => end - item.EndMs > MemoryMs);
        }
    }

    public void ObserveHeartbeat(HeartbeatFrame frame)
    {
        lock (sync)
        {
            motion.Add((frame.TimestampMs, frame.MotionLevel));
            motion.RemoveAll(item => frame.TimestampMs - item.TimestampMs > WindowMs);
        }
    }

    /// <summary>
    /// A content void needs 20 s of picture, no other voice, at most 40 host characters and average
    /// motion under 0.08 over 30 s; a gap is 4 s of silence after speech inside the window.
    /// </summary>
    public ContentFlowSnapshot GetSnapshot(long nowMs)
    {
        lock (sync)
        {
            var recent = speech.Where(item => nowMs - item.EndMs is >= 0 and <= WindowMs).ToArray();
            var other = recent.Where(item => !item.Anchor).ToArray();
            var moves = motion.Where(item => nowMs - item.TimestampMs is >= 0 and <= WindowMs).ToArray();
            double? averageMotion = moves.Length == 0 ? null : moves.Average(item => item.Motion);
            double? averageSilence = recent.Length == 0 ? null : recent.Average(item => item.Silence);
            var anchorChars = recent.Where(item => item.Anchor).Sum(item => item.Text.Length);
            var solo = other.Length == 0;
            var contentVoid = solo && anchorChars <= 40 && averageMotion < 0.08 && nowMs - moves.Min(item => item.TimestampMs) >= 20_000;
            var gap = recent.Length > 0 && nowMs - recent.Max(item => item.EndMs) >= 4_000;
            return new ContentFlowSnapshot(contentVoid, solo, anchorChars, other.Length, averageMotion, averageSilence,
                recent.Any(item => AudienceRelationshipCard.ContainsAny(item.Text, ConfusionWords)), gap,
                string.Join(" ", other.Select(item => item.Text).TakeLast(2)),
                contentVoid ? "solo_quiet_low_motion" : gap ? solo ? "speech_paused" : "round_gap_after_other_voice" : "content_flowing");
        }
    }

    public AnchorSemanticSnapshot GetAnchorSemanticSnapshot(long nowMs)
    {
        lock (sync)
        {
            var anchor = speech.Where(item => item.Anchor && nowMs - item.EndMs is >= 0 and <= 120_000).ToArray();
            var otherSpeaking = speech.Any(item => !item.Anchor && nowMs - item.EndMs is >= 0 and <= RecentSpeechMs);
            if (anchor.Length == 0)
            {
                return AnchorSemanticSnapshot.Empty with { IsOtherVoiceRecentlySpeaking = otherSpeaking };
            }
            var latest = anchor.OrderBy(item => item.EndMs).Last();
            return new AnchorSemanticSnapshot(true, latest.Text, anchor.Count(item => nowMs - item.EndMs <= WindowMs), latest.EndMs,
                nowMs - latest.EndMs <= RecentSpeechMs, otherSpeaking, latest.Confidence);
        }
    }

    /// <summary>
    /// The host's last eight lines of the last ten minutes, oldest first.
    /// </summary>
    public AnchorTopicMemorySnapshot GetAnchorTopicMemorySnapshot(long nowMs)
    {
        lock (sync)
        {
            return new AnchorTopicMemorySnapshot(speech.Where(item => item.Anchor && nowMs - item.EndMs is >= 0 and <= MemoryMs)
                .OrderBy(item => item.EndMs).TakeLast(8).Select(item => new AnchorTopicMemoryItem(item.Text, item.EndMs, item.Confidence)).ToArray());
        }
    }

    public void Reset()
    {
        lock (sync)
        {
            speech.Clear();
            motion.Clear();
        }
    }

    private sealed record Speech(long EndMs, bool Anchor, string Text, double Confidence, double Silence);
}
