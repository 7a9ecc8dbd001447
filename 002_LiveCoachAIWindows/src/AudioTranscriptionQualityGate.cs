/*
 * Gates cloud transcription on both sides. TryCreatePreflightResult looks only at a segment's
 * audio statistics and, when it finds a rejection reason, builds an Empty result that callers can
 * use in place of a transcription. Sanitize takes a returned result and blanks known silence
 * hallucinations, output with no letters or digits, and music with too little CJK text. Otherwise
 * it strips the music markers and tidies the spacing. Both methods report through an out string,
 * where an empty string means the input passed, and they share no state.
 */
namespace LiveCoachAI.Windows;

/// <summary>
/// 端侧语音门禁：在云端识别前判断输入是否可信，在云端幻觉后过滤结果。
/// 规则刻意保守：明确的人声/铃声/欢呼不会被当成主播证据。
/// </summary>
internal static class AudioTranscriptionQualityGate
{
    /// <summary>
    /// Both sides are compared with everything except letters and digits removed, and only a
    /// whole-text match counts.
    /// </summary>
    private static readonly string[] ShortSilenceHallucinations =
    [
        "感谢观看",
        "谢谢观看",
        "感谢您的观看",
        "谢谢您的观看",
        "请不吝点赞订阅转发打赏支持"
    ];

    private static readonly string[] MusicMarkers = ["🎼", "🎵", "🎶", "<|music|>"];

    public static bool TryCreatePreflightResult(
        AudioSegmentRecord segment,
        out AudioTranscriptionResult result,
        out string reason)
    {
        // Both dry-microphone flags apply only to sources that AudioVoiceprintService reports as
        // explicit dry microphones.
        var dryMicrophoneBelowSpeechFloor =
            AudioVoiceprintService.IsExplicitDryMicrophoneSource(segment.Source) &&
            segment.RmsVolume < 0.010 &&
            segment.PeakVolume < 0.18;
        var shortDryMicrophoneTail =
            AudioVoiceprintService.IsExplicitDryMicrophoneSource(segment.Source) &&
            segment.DurationMs <= 1200 &&
            segment.RmsVolume < 0.018 &&
            segment.SilenceRatio > 0.6;
        // The first matching reason wins. A 400 ms segment reports segment_too_short even if it is
        // silent. A 900 ms dry-microphone segment with RMS 0.012 and silence ratio 0.7 reports
        // dry_microphone_short_tail.
        reason = segment.DurationMs < 500
            ? "segment_too_short"
            : string.Equals(segment.CaptureQuality, "silence", StringComparison.OrdinalIgnoreCase)
                ? "capture_quality_silence"
            : segment.RmsVolume <= 0.005
                ? "rms_below_speech_floor"
                : segment.SilenceRatio >= 0.97
                    ? "silence_ratio_too_high"
                    : shortDryMicrophoneTail
                        ? "dry_microphone_short_tail"
                        : dryMicrophoneBelowSpeechFloor
                            ? "dry_microphone_below_speech_floor"
                            : "";
        // On a pass the result is null despite its non-nullable type, so callers must check the
        // return value before using it.
        if (reason.Length == 0)
        {
            result = null!;
            return false;
        }

        result = new AudioTranscriptionResult("", "Empty", 0, "zh", "", "local-speech-gate");
        return true;
    }

    public static AudioTranscriptionResult Sanitize(AudioTranscriptionResult result, out string filterReason)
    {
        filterReason = "";
        // Failed or blank results come back unchanged, with an empty filterReason.
        if (!string.Equals(result.Status, "Success", StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(result.Text))
        {
            return result;
        }

        var clean = result.Text.ReplaceLineEndings(" ").Trim();
        if (IsLikelySilenceHallucination(clean))
        {
            filterReason = "known_silence_hallucination";
            return result with { Text = "", Status = "Empty" };
        }

        var hasMusic = MusicMarkers.Any(marker => clean.Contains(marker, StringComparison.OrdinalIgnoreCase));
        // Only the basic CJK Unified Ideographs block, U+4E00 to U+9FFF, is counted.
        var cjkCount = clean.Count(character => character is >= '\u4e00' and <= '\u9fff');
        // Text made only of the emoji markers has no letters or digits and gives
        // event_only_output. The tag form contains letters, so it reaches the music check instead.
        var hasText = clean.Count(char.IsLetterOrDigit) > 0;
        if (!hasText)
        {
            filterReason = "event_only_output";
            return result with { Text = "", Status = "Empty" };
        }

        // BGM/他人唱歌属于非说话上下文；丢弃歌词，避免变成主播误判。
        if (hasMusic && cjkCount < 4)
        {
            // A music marker with three CJK characters is dropped here. With four or more, the
            // text survives and only its markers are removed below.
            filterReason = "music_without_reliable_speech";
            return result with { Text = "", Status = "Empty" };
        }

        foreach (var marker in MusicMarkers)
        {
            clean = clean.Replace(marker, "", StringComparison.OrdinalIgnoreCase);
        }

        // This collapses the runs of spaces left behind where markers were deleted.
        clean = string.Join(" ", clean.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        return result with { Text = clean };
    }

    private static bool IsLikelySilenceHallucination(string text)
    {
        // Empty or punctuation-only text returns false here and is left to the letters-or-digits
        // check in Sanitize.
        if (text.Length == 0)
        {
            return false;
        }

        var compact = new string(text.Where(character => char.IsLetterOrDigit(character)).ToArray());
        if (compact.Length == 0)
        {
            return false;
        }

        // ASR 视频字幕模型在纯底噪/欢呼结尾常输出这类自创字幕。
        // 长度限制而不是仅精确匹配，兼容“字幕”前后的少量额外命名或数字。
        if (compact.Contains("字幕", StringComparison.OrdinalIgnoreCase) && compact.Length <= 48)
        {
            return true;
        }

        // Because equality is on the whole compacted text, a matching phrase inside longer speech
        // is not filtered.
        return ShortSilenceHallucinations.Any(marker =>
            compact.Equals(new string(marker.Where(char.IsLetterOrDigit).ToArray()), StringComparison.OrdinalIgnoreCase));
    }
}
